using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// <summary>
/// The new-chat default folder's value, kept on the device per account and
/// profile.
/// </summary>
public static class DefaultProjectFolder
{
    /// <summary>
    /// The account of the live session. Volatile: the switcher writes it,
    /// and every create, on its own thread, reads it.
    /// </summary>
    private static volatile string _active;

    /// <summary>
    /// The on-device record. INJECTED, default null: reads and writes are
    /// no-ops without it, so a surface that binds none simply keeps
    /// gateway-only behaviour.
    /// </summary>
    public static IPreferences Store { get; set; }

    /// <summary>The on-device record's key for one account and profile.</summary>
    public static string Key(string account, string profile) =>
        "hqn.defaultProjectFolder." + account + "." + profile;

    /// <summary>
    /// This account + profile's own record, or null when none is stored.
    /// </summary>
    public static string Path(string account, string profile = "default") =>
        Store?.Get(Key(account, profile))?.Trim() is { Length: > 0 } folder ? folder : null;

    /// <summary>Record an already-validated folder for one account and profile.</summary>
    public static void Set(string path, string account, string profile = "default")
    {
        // Null is treated as empty, and surrounding whitespace is dropped.
        var folder = (path ?? "").Trim();
        // An empty folder writes null, so Path returns null and Current falls back to the
        // "default" profile.
        Store?.Set(Key(account, profile), folder.Length == 0 ? null : folder);
    }

    /// <summary>
    /// The account the live session belongs to. Any session switch must
    /// move this with it.
    /// </summary>
    public static string ActiveAccount
    {
        get => _active;
        set => _active = value;
    }

    /// <summary>
    /// "Where does a new chat on this account+profile default to?" The
    /// profile's own folder, else the account's "default" profile's folder,
    /// else null.
    /// </summary>
    public static string Current(string profile)
    {
        // Read once into a local, so both lookups below use the same account even if the switcher
        // changes it in between.
        var account = ActiveAccount;
        if (account is null) return null; // signed out: send none, server decides
        // When profile is already "default", the second lookup repeats the first and yields the
        // same null.
        return Path(account, profile) ?? Path(account, "default");
    }

    /// <summary>
    /// Whether listing a path actually found a folder: no error, and an
    /// entries list.
    /// </summary>
    public static bool IsFolder(JsonNode body) =>
        J.Str(body, "error") is not { Length: > 0 } && J.Arr(body, "entries") is not null;

    /// <summary>GET /api/fs/list decoded to the one question a browse asks: is it a folder.</summary>
    public static async Task<bool> ExistsAsync(GatewaySession session, string path,
        CancellationToken ct = default) =>
        IsFolder(await session.GetJsonAsync("/api/fs/list",
            new[] { new KeyValuePair<string, string>("path", path) },
            TimeSpan.FromSeconds(15), ct));
}

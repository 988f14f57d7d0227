using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Model;
using Taltedex.Core.Net;

namespace Taltedex.Core.Heads;

/// <summary>
/// Every bot's drawn head: read from its profile's <c>dispatch-head</c> ui_meta, written back with
/// the revision it was read at, and mirrored as the profile's avatar so other clients show it.
///
/// <para>A head this app just saved is held until the roster catches up with its revision, so a
/// face redrawn before the next profile list already shows it.</para>
/// </summary>
public static class HeadStore
{
    /// <summary>The ui_meta key (and revision key) a profile's head is stored under.</summary>
    public const string MetaKey = "dispatch-head";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    // Name to the head last saved here and the revision the gateway gave it.
    private static readonly ConcurrentDictionary<string, (JsonNode? Raw, int Revision)> Saved = new();

    /// <summary>A bot's head changed: saved here, or its portrait moved. Carries the profile name.</summary>
    public static event Action<string>? Changed;

    /// <summary>The stored head and its revision: the one saved here, until the roster holds one as new.</summary>
    private static (JsonNode? Raw, int Revision) Current(Bot bot) =>
        Saved.TryGetValue(bot.Name, out var held) && held.Revision > bot.HeadRevision ? held : (bot.HeadRaw, bot.HeadRevision);

    /// <summary>What the picker opens on for <paramref name="bot"/>.</summary>
    public static StoredHeadState State(Bot bot)
    {
        var (raw, revision) = Current(bot);
        return new StoredHeadState(raw is not null, raw, revision);
    }

    /// <summary>The head <paramref name="bot"/> wears: its stored head, or its profile's default.</summary>
    public static Head HeadOf(Bot bot) => Head.Resolve(Current(bot).Raw, bot.Name) ?? Head.DefaultHead(bot.Name);

    /// <summary>Drops every head held from saves, for a new client (another gateway or account).</summary>
    public static void Forget() => Saved.Clear();

    /// <summary>Tells every face of <paramref name="name"/> to draw again.</summary>
    public static void NotifyChanged(string name) => Changed?.Invoke(name);

    /// <summary>
    /// Writes <paramref name="record"/> (null removes the head) as <paramref name="name"/>'s head,
    /// expecting the gateway to hold <paramref name="revision"/>, and returns the revision it holds
    /// after. Throws <see cref="HeadSaveException"/> when the gateway refuses the write.
    /// </summary>
    public static async Task<int> SaveAsync(RpcCall rpc, string name, HeadRecord? record, int revision)
    {
        JsonNode? stored = record?.ForSaving.Stored();
        var parameters = new JsonObject
        {
            ["name"] = name,
            ["ui_meta"] = new JsonObject { [MetaKey] = stored?.DeepClone() },
            ["ui_meta_expected_revisions"] = new JsonObject { [MetaKey] = revision },
        };
        var result = await rpc("profiles.configure", parameters, Timeout, CancellationToken.None);
        if (BotStore.MetaOutcome(result) is { } failure)
        {
            // The profile row the gateway sends back carries the revision it holds, when it says.
            int? actual = J.Obj(result, "profile") is { } row && J.Obj(row, "ui_meta_revisions") is not null
                ? Bot.MetaRevision(row, MetaKey) : null;
            throw new HeadSaveException(failure, actual);
        }
        // A gateway that doesn't report revisions took the write over the one named.
        var next = J.Int(J.Obj(J.Obj(result, "applied"), "ui_meta_revisions"), MetaKey) is { } given
            ? (int)given : revision + 1;
        Saved[name] = (stored, next);
        NotifyChanged(name);
        return next;
    }

    /// <summary>
    /// Puts <paramref name="dataUrl"/> (a rendered head) as <paramref name="name"/>'s avatar, or takes a
    /// mirrored head away when it is null. A real photo is the user's own: it is never replaced or
    /// removed. A failure is dropped, since a missed mirror isn't a failed save.
    /// </summary>
    public static async Task MirrorAsync(RpcCall rpc, string name, string? dataUrl)
    {
        try
        {
            var asset = await rpc("profiles.get_asset",
                new JsonObject { ["name"] = name, ["asset"] = "avatar" }, Timeout, CancellationToken.None);
            bool found = J.Bool(asset, "found") == true;
            var verdict = BotPicture.Classify(found, J.Str(asset, "data")).Verdict;
            if (verdict == PhotoVerdict.Photo) return;
            // Nothing to take away.
            if (dataUrl is null && verdict == PhotoVerdict.None) return;
            await rpc("profiles.set_asset",
                new JsonObject { ["name"] = name, ["asset"] = "avatar", ["data"] = dataUrl }, Timeout, CancellationToken.None);
            // The portrait now on the gateway is this head's own mirror (or none): no photo to fetch.
            BotPhotos.Shared.HeadSaved(name);
        }
        catch (Exception e) when (e is GatewayException or OperationCanceledException) { }
    }

    /// <summary>
    /// The avatar data URL of a head rendered to <paramref name="png"/>. An ink head with no
    /// backdrop carries the dark-flip mark, so a dark page draws it light.
    /// </summary>
    public static string MirrorDataUrl(Head head, byte[] png)
    {
        var bytes = head.Tile == HeadTile.None && head.Color == HeadColor.Ink ? HeadRecord.WithDarkFlipMark(png) : png;
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }
}

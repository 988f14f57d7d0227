using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Net;

/// <summary>
/// Parameters for session.create, with the selectable default project folder.
///
/// A folder, whether passed in or the saved default, is sent as the cwd
/// and marked explicit with `cwd_explicit`.
/// </summary>
public static class SessionCreate
{
    /// <summary>
    /// Build session.create's parameters. <paramref name="folder"/> is the
    /// shell's currently-open folder; null (the default) resolves the user's
    /// saved default for <paramref name="profile"/>.
    /// </summary>
    public static JsonObject Params(JsonObject @base, string profile, string folder = null)
    {
        // Cloned so the caller's object is never changed, and so the retry can still send @base
        // without a cwd.
        var p = (JsonObject)@base.DeepClone();
        // A source the caller already set is kept.
        if (!p.ContainsKey("source")) p["source"] = "desktop";
        // A passed folder wins. The saved default is used only when folder is null. When both are
        // null, neither cwd key is sent.
        if ((folder ?? DefaultProjectFolder.Current(profile)) is { } chosen)
        {
            // cwd and cwd_explicit are always set together.
            p["cwd"] = chosen;
            p["cwd_explicit"] = true;
        }
        return p;
    }

    /// <summary>
    /// Create a session. When the saved default folder was sent and the call
    /// fails, it is tried once more without it.
    /// </summary>
    public static async Task<JsonNode> CallAsync(
        Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode>> call,
        JsonObject @base, string profile, TimeSpan timeout, string folder = null,
        CancellationToken ct = default)
    {
        // Params is built once, so the filter below can check whether a cwd was actually sent.
        var p = Params(@base, profile, folder);
        // Retries only when the cwd came from the saved default and the call was not cancelled.
        // Failures with a passed folder propagate as they are, and the single retry's own failure
        // propagates too.
        try { return await call("session.create", p, timeout, ct); }
        catch (Exception e) when (folder is null && p["cwd"] is not null
            && e is not OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A saved default folder must not stop a chat from starting.
            return await call("session.create", (JsonObject)@base.DeepClone(), timeout, ct);
        }
    }
}

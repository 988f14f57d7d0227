/*
 * Builds the parameters for client.hello and parses its reply. BuildParams sends capabilities plus
 * per-session resume state (sequence watermarks, session epochs and profiles) and an optional
 * replay epoch. Parse turns the reply into capabilities, a skin etag, replay windows and open
 * requests, and tolerates arrays that are absent.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Rpc;

/// <summary>
/// Result of <c>client.hello</c>: the effective capabilities, the skin etag, the per-session replay
/// windows and any requests still open on the bridge.
/// </summary>
public sealed record ClientHelloResult(
    ClientCapabilitiesSummary Capabilities,
    string? SkinEtag,
    IReadOnlyList<SessionReplayWindow> PerSessionReplay,
    IReadOnlyList<JsonNode> OpenRequests)
{
    public static ClientHelloResult? Parse(JsonNode? json)
    {
        // A reply that is not a JSON object, or whose capabilities_result lookup gives null,
        // yields null rather than a partly filled result.
        if (json is not JsonObject r || J.Get(r, "capabilities_result") is null)
            return null;
        // Absent arrays become empty lists, so callers never get null collections.
        var per = J.Arr(r, "per_session_replay") ?? [];
        var pending = J.Arr(r, "open_requests") ?? [];
        // OfType drops replay windows whose Parse returns null, and null elements of
        // open_requests.
        return new ClientHelloResult(
            ClientCapabilitiesSummary.Parse(J.Get(r, "capabilities_result")),
            J.Text(r, "skin_etag"),
            per.Select(SessionReplayWindow.Parse).OfType<SessionReplayWindow>().ToList(),
            pending.OfType<JsonNode>().ToList());
    }
}

/// <summary>Builds the <c>client.hello</c> parameters: capabilities plus the replay state
/// (`watermarks`, `session_epochs`, `session_profiles` and an optional `replay_epoch`).</summary>
public static class ClientHelloWire
{
    public static JsonObject BuildParams(
        bool serverRequests,
        ClientIdentity? client = null,
        JsonObject? device = null,
        string? replayEpoch = null,
        IReadOnlyDictionary<string, long>? watermarks = null,
        IReadOnlyDictionary<string, string>? sessionEpochs = null,
        IReadOnlyDictionary<string, string>? sessionProfiles = null)
    {
        var caps = new JsonObject
        {
            ["server_requests"] = serverRequests,
            ["client"] = (client ?? ClientIdentity.Current()).ToJson(),
        };
        // The node is cloned because a JsonNode may have only one parent, and attaching the
        // caller's node directly would throw if it already has one.
        if (device is not null) caps["device"] = device.DeepClone();
        var marks = new JsonObject();
        if (watermarks is not null)
            foreach (var (k, s) in watermarks) marks[k] = s;
        var epochs = new JsonObject();
        // Null or empty epochs and profiles are skipped, whereas every watermark is copied as
        // given.
        if (sessionEpochs is not null)
            foreach (var (k, e) in sessionEpochs)
                if (!string.IsNullOrEmpty(e)) epochs[k] = e;
        var profiles = new JsonObject();
        if (sessionProfiles is not null)
            foreach (var (k, p) in sessionProfiles)
                if (!string.IsNullOrEmpty(p)) profiles[k] = p;
        // The three maps are always sent, even when empty, while replay_epoch is added only when
        // non-empty.
        var result = new JsonObject
        {
            ["capabilities"] = caps, ["watermarks"] = marks, ["session_epochs"] = epochs,
            ["session_profiles"] = profiles,
        };
        if (!string.IsNullOrEmpty(replayEpoch)) result["replay_epoch"] = replayEpoch;
        return result;
    }
}

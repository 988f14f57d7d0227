/*
 * Builds and reads JSON-RPC payloads as immutable records. One record writes its fields to a
 * JsonObject for sending, and the other two are built from received JSON by static Parse methods.
 * Parse fills missing fields with defaults so callers always get a complete record. A non-object
 * payload gives null for a replay window and the shared Empty instance for capabilities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Rpc;

// ClientActivityReport is sent via the `client_activity.report` JSON-RPC
// method. `Basis` defaults to `page`.
// `Sessions` is bounded client-side: drop empty/oversized ids, cap at 16.
public sealed record ClientActivityReport(
    IReadOnlyList<string> Sessions,
    double IdleSeconds,
    ClientActivityBasis Basis = ClientActivityBasis.Page,
    bool CanAlert = true,
    bool Away = false)
{
    public JsonObject ToJson()
    {
        var arr = new JsonArray();
        // The filter runs before Take, so dropped ids don't count toward the cap: with 20 ids of
        // which 3 are empty, the first 16 of the remaining 17 are sent, in their original order.
        foreach (var s in Sessions.Where(s => !string.IsNullOrEmpty(s) && s.Length <= 256).Take(16))
        {
            arr.Add(s);
        }
        // A NaN or infinite idle time becomes 0 and a negative one is raised to 0, so -5 is sent
        // as 0. Any basis other than System is written as "page".
        return new JsonObject
        {
            ["sessions"] = arr,
            ["idle_seconds"] = Math.Max(0, double.IsFinite(IdleSeconds) ? IdleSeconds : 0),
            ["basis"] = Basis == ClientActivityBasis.System ? "system" : "page",
            ["can_alert"] = CanAlert,
            ["away"] = Away,
        };
    }
}

// SessionReplayWindow is the parsed value of `sessions.replay_window`.
// `last_sequence` falls back to `latest_seq`, and the two epoch fields
// fall back to each other.
public sealed record SessionReplayWindow(
    string SessionId,
    IReadOnlyList<JsonNode?> Events,
    long LatestSeq,
    long LastSequence,
    string Epoch,
    string ReplayEpoch,
    bool Truncated,
    bool SnapshotRequired,
    string? Error = null)
{
    public static SessionReplayWindow? Parse(JsonNode? json)
    {
        if (json is not JsonObject) return null;
        var sid = J.Text(json, "session_id");
        // The session id is the only required field, and without it the whole window is rejected.
        if (sid is null) return null;
        var events = (J.Arr(json, "events") ?? new JsonArray()).OfType<JsonNode?>().ToList();
        var latestSeq = J.Int(json, "latest_seq") ?? 0;
        // The epoch is resolved first so that replay_epoch can fall back to it, which means both
        // fields hold the same value when only one is present.
        var epoch = J.Str(json, "epoch") ?? J.Str(json, "replay_epoch") ?? "";
        return new SessionReplayWindow(
            sid,
            events,
            latestSeq,
            J.Int(json, "last_sequence") ?? latestSeq,
            epoch,
            J.Str(json, "replay_epoch") ?? epoch,
            J.Bool(json, "truncated") ?? false,
            J.Bool(json, "snapshot_required") ?? false,
            J.Text(json, "error"));
    }
}

// ClientCapabilitiesSummary describes the server's client capabilities shape
// plus the `server_requests` array. Discriminates which features a connected
// client supports (canonical clarify batch, device bridge, etc).
public sealed record ClientCapabilitiesSummary(
    IReadOnlyList<string> ServerRequests,
    bool DeclinesNotShown,
    bool CanonicalClarifyBatch,
    bool ClientActivity,
    bool ProjectSessionsPaging,
    bool DeviceBridge)
{
    /// <summary>
    /// Parse returns this instance for non-object payloads, so Parse never returns null.
    /// </summary>
    public static readonly ClientCapabilitiesSummary Empty = new(Array.Empty<string>(),
        false, false, false, false, false);

    // Returns Empty if the payload isn't a JsonObject. Missing flags
    // default to false.
    public static ClientCapabilitiesSummary Parse(JsonNode? json)
    {
        if (json is not JsonObject) return Empty;
        var requests = J.Arr(json, "server_requests") ?? new JsonArray();
        // Entries for which J.AsString yields null are dropped from the list rather than kept as
        // nulls.
        return new ClientCapabilitiesSummary(
            requests.Select(J.AsString).OfType<string>().ToList(),
            J.Bool(json, "declines_not_shown") ?? false,
            J.Bool(json, "canonical_clarify_batch") ?? false,
            J.Bool(json, "client_activity") ?? false,
            J.Bool(json, "project_sessions_paging") ?? false,
            J.Bool(json, "device_bridge") ?? false);
    }
}

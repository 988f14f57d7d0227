/*
 * Sends a session.prune request over JSON-RPC and turns its reply into counts. PruneAsync adds
 * only the criteria the caller supplies, so every null argument is left out of the request. It
 * then awaits the call with a 60-second timeout and parses whatever comes back.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Workspace;

/// <summary>Result of <c>session.prune</c>.</summary>
public sealed record SessionPruneResult(
    int Deleted,
    int? RoutingDeleted,
    int? Skipped,
    IReadOnlyList<string> SkippedIds)
{
    public static SessionPruneResult Read(JsonNode? node)
    {
        // A missing deleted count becomes 0 and a negative one is clamped, so -2 reads as 0; the
        // other counts stay null when absent.
        int deleted = (int)Math.Max(0L, J.Int(node, "deleted") ?? 0);
        int? routing = J.Int(node, "routing_deleted") is { } r ? (int)r : null;
        int? skipped = J.Int(node, "skipped") is { } s ? (int)s : null;
        IReadOnlyList<string> ids = [.. (J.Arr(node, "skipped_ids") ?? new JsonArray()).Select(J.AsString).OfType<string>()];
        return new SessionPruneResult(deleted, routing, skipped, ids);
    }
}

/// <summary><c>session.prune</c> JSON-RPC wrapper.</summary>
public sealed class SessionPruneApi
{
    private readonly Func<string, JsonObject?, TimeSpan, CancellationToken, Task<JsonNode?>> _call;

    /// <summary>
    /// Taking a delegate lets the request be supplied without an RpcConnection; the other
    /// constructor adapts one to this shape.
    /// </summary>
    public SessionPruneApi(
        Func<string, JsonObject?, TimeSpan, CancellationToken, Task<JsonNode?>> call) => _call = call;

    public SessionPruneApi(RpcConnection rpc)
        : this((m, p, t, c) => rpc.RequestAsync(m, p, t, c)) { }

    public async Task<SessionPruneResult> PruneAsync(
        IReadOnlyList<string>? ids = null,
        bool? empty = null,
        double? neverActiveDays = null,
        JsonObject? filters = null,
        CancellationToken ct = default)
    {
        JsonObject p = new();
        if (ids is not null)
        {
            p["ids"] = new JsonArray(ids.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray());
        }
        if (empty.HasValue)
        {
            p["empty"] = empty.Value;
        }
        if (neverActiveDays.HasValue)
        {
            p["never_active_days"] = neverActiveDays.Value;
        }
        if (filters is not null)
        {
            // The filters are cloned because a JsonNode can belong to only one parent; attaching
            // the caller's object directly would fail if it already had one.
            p["filters"] = filters.DeepClone();
        }

        JsonNode? result = await _call(
            "session.prune",
            p,
            TimeSpan.FromSeconds(60),
            ct).ConfigureAwait(false);
        return SessionPruneResult.Read(result);
    }
}

/*
 * Turns the JSON reply of a "delegation.status" RPC into typed records of running subagent spawns.
 * StatusAsync sends the request with the profile's params and a 15-second timeout.
 * DelegationStatus.Parse then hands each element of the "active" array to SpawnRecord.From and
 * drops the ones that yield null. SpawnRecord's static helpers coerce loosely typed column values:
 * PgString turns a value into text, Double into a number (numeric strings included), and IntOf and
 * Seconds narrow that number with range checks.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

public sealed record SpawnRecord(string Id,
    string? ParentId = null, int? Depth = null, string? Goal = null, string? Model = null,
    double? StartedAt = null, SpawnStatus Status = SpawnStatus.Running, int? ToolCount = null,
    string? OwnerSession = null)
{
    public static SpawnRecord? From(JsonNode? j)
    {
        if (j is not JsonObject)
        {
            return null;
        }
        // Only a present, non-empty subagent_id records; a numeric/bool id is stringified and records.
        // A JSON null drops the row.
        var id = PgString(J.Get(j, "subagent_id"));
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        var goalNode = J.Get(j, "goal") as JsonValue;
        // A whitespace-only goal becomes null, but a kept goal is not trimmed; model is rejected
        // only when empty.
        string? goal = goalNode != null && goalNode.TryGetValue<string>(out var gs) && gs.Trim().Length > 0 ? gs : null;
        var modelNode = J.Get(j, "model") as JsonValue;
        string? model = modelNode != null && modelNode.TryGetValue<string>(out var ms) && ms.Length > 0 ? ms : null;
        var statusNode = J.Get(j, "status") as JsonValue;
        string? status = statusNode != null && statusNode.TryGetValue<string>(out var ss) ? ss : null;
        // Empty parent and owner ids become null, and a negative tool_count is clamped to 0, e.g.
        // -3 → 0.
        return new SpawnRecord(
            id,
            PgString(J.Get(j, "parent_id")) is { Length: > 0 } p ? p : null,
            IntOf(J.Get(j, "depth")),
            goal,
            model,
            Seconds(J.Get(j, "started_at")),
            SpawnStatusWords.Parse(status),
            IntOf(J.Get(j, "tool_count")) is { } toolCount ? Math.Max(0, toolCount) : null,
            PgString(J.Get(j, "owner_agent_session_id")) is { Length: > 0 } o ? o : null);
    }

    /// <summary>Renders a column value as text — a string is itself, an integral number has no ".0",
    /// other numbers use the invariant culture, a bool renders "true"/"false"; anything else is null.</summary>
    internal static string? PgString(JsonNode? v)
    {
        if (v is not JsonValue jv)
        {
            return null;
        }
        if (jv.TryGetValue<string>(out var s))
        {
            return s;
        }
        var kind = jv.GetValueKind();
        if (kind == System.Text.Json.JsonValueKind.Number && jv.TryGetValue<double>(out var num))
        {
            // The 9.007e15 bound stays below 2^53, so casting to long is exact: 42.0 renders "42",
            // while 1.5 or 1e20 keep the double's own invariant formatting.
            return Math.Round(num) == num && Math.Abs(num) < 9.007e15
                ? ((long)num).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : num.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        if (kind == System.Text.Json.JsonValueKind.True)
        {
            return "true";
        }
        if (kind == System.Text.Json.JsonValueKind.False)
        {
            return "false";
        }
        return null;
    }

    /// <summary>Integer value of a current-state column — null/garbage → null (the nullable columns
    /// are genuinely NULL when not set).</summary>
    internal static int? IntOf(JsonNode? v)
    {
        var d = Double(v);
        // The 2e9 bound keeps the cast inside int range, and the cast truncates toward zero: 3.9 →
        // 3, -2.5 → -2; NaN, infinities and out-of-range values give null.
        return d is { } x && double.IsFinite(x) && Math.Abs(x) < 2e9 ? (int)x : null;
    }

    internal static double? Double(JsonNode? v)
    {
        if (v is not JsonValue jv)
        {
            return null;
        }
        if (jv.GetValueKind() == System.Text.Json.JsonValueKind.Number && jv.TryGetValue<double>(out var d))
        {
            return d;
        }
        // Strings are parsed with invariant culture and float style, so "12.5" → 12.5 and "1e3" →
        // 1000, but "1,5" fails and gives null.
        return jv.TryGetValue<string>(out var s) && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>Numeric epoch seconds when positive; ISO datetimes are not trusted (null).</summary>
    internal static double? Seconds(JsonNode? v)
    {
        var d = Double(v);
        // Zero, negatives, NaN and infinities give null, and an ISO date string fails the numeric
        // parse, so it is null too.
        return d is { } x && double.IsFinite(x) && x > 0 ? x : null;
    }
}

public sealed record DelegationStatus(
    IReadOnlyList<SpawnRecord> Active, bool Paused = false,
    int? MaxDepth = null, int? MaxChildren = null)
{
    public static DelegationStatus Parse(JsonNode j)
    {
        var active = new List<SpawnRecord>();
        // A missing "active" array gives an empty list; elements that are not objects or lack an
        // id are skipped.
        active.AddRange(J.Arr(j, "active")?.Select(SpawnRecord.From).OfType<SpawnRecord>() ?? []);
        // Paused is true only when the value reads as the boolean true; a missing key leaves it
        // false.
        var paused = J.Get(j, "paused") is JsonValue p && p.TryGetValue<bool>(out var b) && b;
        return new DelegationStatus(active.AsReadOnly(), paused,
            SpawnRecord.IntOf(J.Get(j, "max_spawn_depth")),
            SpawnRecord.IntOf(J.Get(j, "max_concurrent_children")));
    }
}

public static class SpawnTreeApi
{
    /// <summary>Fetches delegation.status for a profile.</summary>
    public static async Task<DelegationStatus> StatusAsync(TaltedexClient client, string profile, CancellationToken ct = default) =>
        DelegationStatus.Parse(await client.Rpc.RequestAsync(
            "delegation.status", InsightsWire.ProfileParams(profile), TimeSpan.FromSeconds(15), ct));
}

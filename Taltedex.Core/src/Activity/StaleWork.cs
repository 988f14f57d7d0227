/*
 * Reconciles recorded process claims against a sessions_list answer. RunningProcesses collects the
 * ids reported as running, DropProcesses removes running claims missing from that set, and
 * ClaimsRunning tells whether any running claim remains. BackgroundSessions separately collects
 * the sessions that report background work. A null set means the answer lacked that list, which
 * differs from an empty set meaning nothing qualifies.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Activity;

/// What sessions_list's `processes` answer says about the claims from last time: which recorded
/// foreground jobs are still running. Null when the answer has no process list at all.
public static class StaleWork
{
    /// Session ids that said status "running"; ids prefer `session_id` over `id`.
    public static HashSet<string>? RunningProcesses(JsonNode? answer)
    {
        // A missing or non-array "processes" gives null, not an empty set, so DropProcesses can be
        // skipped rather than clearing every running claim.
        if (J.Get(answer, "processes") is not JsonArray list) return null;
        var running = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in list)
        {
            if (row == null || ActivityJson.StrOrNull(J.Get(row, "status")) != "running") continue;
            // session_id is preferred over id; a row with neither is skipped.
            if ((J.Text(row, "session_id") ?? J.Text(row, "id")) is { } id) running.Add(id);
        }
        return running;
    }

    /// claims minus the recorded running processes the answer no longer lists as running. Only
    /// claims recorded as running are ever cleared; the others stay.
    /// Null when nothing was cleared.
    public static List<ActivityStore.ProcessClaim>? DropProcesses(
        IReadOnlyList<ActivityStore.ProcessClaim> claims, IReadOnlySet<string> running)
        => !claims.Any(c => c.Running && !running.Contains(c.Id)) ? null
            : claims.Where(c => !c.Running || running.Contains(c.Id)).ToList();

    public static bool ClaimsRunning(IEnumerable<ActivityStore.ProcessClaim> claims) => claims.Any(c => c.Running);

    /// Session ids whose sessions_list `sessions` row has a `background` value above zero;
    /// null when the answer has no sessions list.
    public static HashSet<string>? BackgroundSessions(JsonNode? answer)
    {
        if (J.Get(answer, "sessions") is not JsonArray rows) return null;
        var background = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
            if (row != null && J.Text(row, "session_id") is { } id &&
                ActivityJson.Num(J.Get(row, "background")) is > 0) background.Add(id);
        return background;
    }
}

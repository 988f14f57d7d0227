/*
 * Turns JSON task records into immutable Kanban records. KanbanTask.From reads each field of a
 * task node and hands each entry of its diagnostics array to KanbanDiagnostic.From, which builds
 * the diagnostic and its actions. Malformed parts are dropped rather than failing the whole parse:
 * a task without an id, a diagnostic that is not an object, and an action without a kind all
 * vanish. Same then compares two parsed tasks to tell whether anything changed.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Linq;

namespace Taltedex.Core.Kanban;

public sealed record KanbanDiagnostic(string Kind, string Severity, string Title, string Detail, int Count, double? LastSeenAt, IReadOnlyList<KanbanDiagnosticAction> Actions)
{
    public static KanbanDiagnostic? From(JsonNode? n)
    {
        // A non-object node yields null, which the task parser then filters out of its diagnostics
        // list.
        if (n is not JsonObject) return null;
        var actions = new List<KanbanDiagnosticAction>();
        foreach (var a in J.Arr(n, "actions") ?? new JsonArray())
        {
            var kind = J.Str(a, "kind");
            // Actions lacking a kind are skipped, the label falls back to the kind, and the
            // command is read from a nested payload object.
            if (kind != null) actions.Add(new KanbanDiagnosticAction(kind, J.Str(a, "label") ?? kind, J.Str(J.Obj(a, "payload"), "command")));
        }
        // Missing fields default to empty text, a severity of warning and a count of one.
        return new KanbanDiagnostic(
            J.Str(n, "kind") ?? "", J.Str(n, "severity") ?? "warning", J.Str(n, "title") ?? "", J.Str(n, "detail") ?? "",
            (int)(J.Int(n, "count") ?? 1), KanbanRest.Seconds(n, "last_seen_at"), actions);
    }
}

/// Taltedex's own per-task shape (`taltedex kanban list --json`).
public sealed record KanbanTask(string Id, string Title, string Status)
{
    public string? Assignee { get; init; }
    public int? Priority { get; init; }
    public double? CreatedAt { get; init; }
    public double? CompletedAt { get; init; }
    public double? StartedAt { get; init; }
    public double? CurrentRunStartedAt { get; init; }
    public string? BlockKind { get; init; }
    public int? CommentCount { get; init; }
    /// Operator-facing workflow context. May include the user's prompt and
    /// supplied workspace paths, so Fleet Console must treat it as sensitive.
    public string? Body { get; init; }
    public string? LatestSummary { get; init; }
    public string? Result { get; init; }
    public string? CreatedBy { get; init; }
    public string? WorkspacePath { get; init; }
    public string? WorkspaceKind { get; init; }
    public string? ModelOverride { get; init; }
    public string? ReasoningEffort { get; init; }
    public string? LastFailureError { get; init; }
    public int? ConsecutiveFailures { get; init; }
    public IReadOnlyList<KanbanDiagnostic>? Diagnostics { get; init; }
    public int EditToken { get; init; }

    public static KanbanTask? From(JsonNode? n)
    {
        var id = KanbanRest.Id(n, "id");
        // Without an id no task is built, so callers get null instead of a partial record.
        if (id == null) return null;
        return new KanbanTask(id, J.Str(n, "title") ?? "", J.Str(n, "status") ?? "todo")
        {
            Assignee = J.Str(n, "assignee") is { Length: > 0 } a ? a : null,
            Priority = (int?)J.Int(n, "priority"),
            CreatedAt = KanbanRest.Seconds(n, "created_at"),
            CompletedAt = KanbanRest.Seconds(n, "completed_at"),
            StartedAt = KanbanRest.Seconds(n, "started_at"),
            CurrentRunStartedAt = KanbanRest.Seconds(n, "current_run_started_at"),
            BlockKind = J.Str(n, "block_kind"),
            CommentCount = (int?)J.Int(n, "comment_count"),
            Body = J.Str(n, "body"),
            LatestSummary = J.Str(n, "latest_summary"),
            Result = J.Str(n, "result"),
            CreatedBy = J.Str(n, "created_by"),
            WorkspacePath = J.Str(n, "workspace_path"),
            WorkspaceKind = J.Str(n, "workspace_kind"),
            ModelOverride = J.Str(n, "model_override"),
            ReasoningEffort = J.Str(n, "reasoning_effort"),
            LastFailureError = J.Str(n, "last_failure_error"),
            ConsecutiveFailures = (int?)J.Int(n, "consecutive_failures"),
            Diagnostics = J.Arr(n, "diagnostics")?.Select(KanbanDiagnostic.From).OfType<KanbanDiagnostic>().ToList(),
        };
    }

    /// <summary>
    /// Record equality would compare the diagnostics lists by reference, so both sides drop them
    /// and only their counts are compared. A null list counts as -1, which keeps it apart from an
    /// empty one. Example: equal tasks holding different two-item lists are Same, but one with null
    /// and one with an empty list are not.
    /// </summary>
    public bool Same(KanbanTask? other) => other != null
        && this with { Diagnostics = null } == other with { Diagnostics = null }
        && (Diagnostics?.Count ?? -1) == (other.Diagnostics?.Count ?? -1);
}

public sealed record KanbanColumn(string Name, IReadOnlyList<KanbanTask> Tasks);

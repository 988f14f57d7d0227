/*
 * Builds immutable records from JSON nodes: a board's columns with their parsed tasks, its
 * assignees and its latest event id, plus the list of available boards and which one is current.
 * Columns without a name and boards without a slug are skipped, and an absent array is read as an
 * empty one.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;

public sealed record KanbanBoard(IReadOnlyList<KanbanColumn> Columns)
{
    public IReadOnlyList<string> Assignees { get; init; } = [];
    public long? LatestEventId { get; init; }

    public static KanbanBoard From(JsonNode? n)
    {
        var cols = new List<KanbanColumn>();
        foreach (var c in J.Arr(n, "columns") ?? new JsonArray())
        {
            // Columns without a string name are dropped, and any task node that KanbanTask.From
            // turns into null is filtered out by OfType.
            if (J.Str(c, "name") is not { } name) continue;
            cols.Add(new KanbanColumn(name, [.. (J.Arr(c, "tasks") ?? new JsonArray()).Select(KanbanTask.From).OfType<KanbanTask>()]));
        }
        return new KanbanBoard(cols)
        {
            Assignees = [.. (J.Arr(n, "assignees") ?? new JsonArray()).Select(J.AsString).OfType<string>()],
            LatestEventId = J.Int(n, "latest_event_id"),
        };
    }

    public IEnumerable<KanbanTask> AllTasks => Columns.SelectMany(c => c.Tasks);
    /// <summary>
    /// Searches columns in order and returns the first task with that id, or null; a duplicate id
    /// in a later column is never reached.
    /// </summary>
    public KanbanTask? Task(string id) => AllTasks.FirstOrDefault(t => t.Id == id);

    /// <summary>Each task's id, status and edit token in its current column, flattened into one string.</summary>
    public string Signature => string.Join("|",
        Columns.Select(c => c.Name + ":" + string.Join(",", c.Tasks.Select(t => t.Id + "/" + t.Status + "/" + t.EditToken))));
}

/// <summary>One entry of the available boards.</summary>
public sealed record KanbanBoardMeta(string Slug, string? Name, int? Total, bool IsCurrent);

public sealed record KanbanBoards(IReadOnlyList<KanbanBoardMeta> Boards, string Current)
{
    public static KanbanBoards From(JsonNode? n)
    {
        var list = new List<KanbanBoardMeta>();
        foreach (var b in J.Arr(n, "boards") ?? new JsonArray())
        {
            if (J.Str(b, "slug") is not { } slug) continue;
            list.Add(new KanbanBoardMeta(slug, J.Str(b, "name"), J.Int(b, "total") is { } t ? (int)t : null, J.Bool(b, "is_current") == true));
        }
        // Uses the "current" field first, then the first entry flagged as current, and falls back
        // to an empty string when neither exists.
        return new KanbanBoards(list, J.Str(n, "current") ?? list.FirstOrDefault(b => b.IsCurrent)?.Slug ?? "");
    }
    /// <summary>
    /// Boards without a total count as zero.
    /// </summary>
    public int TaskCount => Boards.Sum(b => b.Total ?? 0);
}

public sealed record KanbanProfile(string Name, bool IsDefault);

public sealed record KanbanComment(string Id, string? Author, string? Body, double? CreatedAt);

public sealed record KanbanEvent(string Id, string Kind, JsonNode? Payload, double? CreatedAt);

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;

/// <summary>
/// A single run of a task; Status becomes "" when the source omits it, while Profile, Outcome,
/// Summary, Error and both timestamps stay null when absent.
/// </summary>
public sealed record KanbanTaskRun(
    string Id,
    string? Profile,
    string Status,
    string? Outcome,
    string? Summary,
    string? Error,
    double? StartedAt,
    double? EndedAt);

/// <summary>
/// Size stays null when no size is given, and Filename falls back to the Id when the entry has no
/// filename.
/// </summary>
public sealed record KanbanAttachment(string Id, string Filename, long? Size);

/// <summary>Full detail of one task: task + thread + history + runs + attachments + links.</summary>
public sealed record KanbanTaskDetail(
    KanbanTask Task,
    IReadOnlyList<KanbanComment> Comments,
    IReadOnlyList<KanbanEvent> Events,
    IReadOnlyList<KanbanTaskRun> Runs,
    IReadOnlyList<KanbanAttachment>? Attachments,
    IReadOnlyList<string> Parents,
    IReadOnlyList<string> Children,
    IReadOnlyDictionary<string, string> LinkTitles)
{
    /// <summary>
    /// Returns null only when the "task" member does not parse. Any list entry without an id is
    /// dropped rather than failing the whole detail.
    /// </summary>
    public static KanbanTaskDetail? From(JsonNode? n)
    {
        var task = KanbanTask.From(J.Get(n, "task"));
        if (task is null) return null;

        var comments = new List<KanbanComment>();
        // A missing "comments" array is read as empty, and a missing author or body becomes "".
        foreach (var c in J.Arr(n, "comments") ?? new JsonArray())
        {
            if (c is null) continue;
            var id = KanbanRest.Id(c, "id");
            if (id is null) continue;
            comments.Add(new KanbanComment(id, J.Str(c, "author") ?? "", J.Str(c, "body") ?? "",
                                           KanbanRest.Seconds(c, "created_at")));
        }

        var events = new List<KanbanEvent>();
        foreach (var e in J.Arr(n, "events") ?? new JsonArray())
        {
            if (e is null) continue;
            var id = KanbanRest.Id(e, "id");
            if (id is null) continue;
            // The payload is deep-cloned so the event holds its own node, detached from the parsed
            // response tree.
            events.Add(new KanbanEvent(id, J.Str(e, "kind") ?? "", J.Get(e, "payload")?.DeepClone(),
                                       KanbanRest.Seconds(e, "created_at")));
        }

        var runs = new List<KanbanTaskRun>();
        foreach (var r in J.Arr(n, "runs") ?? new JsonArray())
        {
            if (r is null) continue;
            var id = KanbanRest.Id(r, "id");
            if (id is null) continue;
            runs.Add(new KanbanTaskRun(id, J.Str(r, "profile"), J.Str(r, "status") ?? "",
                                       J.Str(r, "outcome"), J.Str(r, "summary"), J.Str(r, "error"),
                                       KanbanRest.Seconds(r, "started_at"), KanbanRest.Seconds(r, "ended_at")));
        }

        List<KanbanAttachment>? attachments = null;
        var attNode = J.Get(n, "attachments");
        // An absent or JSON-null "attachments" leaves Attachments null, which keeps it distinct
        // from an empty list; a present value that is not an array yields an empty list.
        if (attNode is not null && attNode.GetValueKind() != System.Text.Json.JsonValueKind.Null)
        {
            var att = attNode as JsonArray ?? new JsonArray();
            attachments = new List<KanbanAttachment>();
            foreach (var a in att)
            {
                if (a is null) continue;
                var id = KanbanRest.Id(a, "id");
                if (id is null) continue;
                attachments.Add(new KanbanAttachment(id, J.Str(a, "filename") ?? id, J.Int(a, "size")));
            }
        }

        var titles = new Dictionary<string, string>();
        // Only entries with both an id and a title are kept, and a repeated id keeps the last
        // title seen.
        foreach (var l in J.Arr(n, "link_tasks") ?? new JsonArray())
        {
            var id = KanbanRest.Id(l, "id");
            if (id is not null && J.Str(l, "title") is { } title) titles[id] = title;
        }

        var links = J.Obj(n, "links");
        // Parent and child ids that J.AsString cannot turn into a string are filtered out by
        // OfType.
        return new KanbanTaskDetail(task, comments, events, runs, attachments,
            (J.Arr(links, "parents") ?? new JsonArray()).Select(J.AsString).OfType<string>().ToList(),
            (J.Arr(links, "children") ?? new JsonArray()).Select(J.AsString).OfType<string>().ToList(),
            titles);
    }
}

internal static class KanbanNumbers
{
    /// <summary>
    /// Whole numbers below about 2^53 in magnitude print without a fraction or exponent, for
    /// example 42.0 gives "42" and -0.0 gives "0". Other values use the default form: 2.5 gives
    /// "2.5", 1e16 gives "1E+16", and NaN gives "NaN".
    /// </summary>
    public static string Plain(double n) =>
        n == System.Math.Round(n) && System.Math.Abs(n) < 9.007e15
            ? ((long)n).ToString(CultureInfo.InvariantCulture)
            : n.ToString(CultureInfo.InvariantCulture);
}

using System.Text.Json.Nodes;

namespace Taltedex.Core.Activity;

/// <summary>Taltedex's TODO tool, read off a tool event: what list to render and what the list becomes after each call.</summary>
public static class TodoRules
{
    /// <summary>How long "all tasks complete" lingers before the checklist is dropped (~4s).</summary>
    public const double FinishedLinger = 4.0;

    /// <summary>Taltedex's to-do tool.</summary>
    public static bool IsTodoTool(string name) => name is "todo" or "todo_list";

    /// <summary>True while anything in the list is still pending or in progress.</summary>
    public static bool Active(IEnumerable<TodoItem> todos) =>
        todos.Any(t => t.Status is TodoStatus.Pending or TodoStatus.InProgress);

    /// <summary>
    /// An unrecognised or missing status comes back null, and both parsers skip such an entry
    /// rather than guess one.
    /// </summary>
    private static TodoStatus? Status(JsonNode? value) => TodoStatusExtensions.Parse(ActivityJson.StrOrNull(value));

    private static string Text(JsonNode? value)
    {
        // Objects, arrays and JSON null read as empty text, the same as an absent field, so the
        // callers' length checks drop them.
        if (value is not JsonValue v) return "";
        // Numbers and booleans are written out as text rather than lost, so an id sent as a number
        // still names an item.
        return v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            System.Text.Json.JsonValueKind.Number => ActivityJson.Num(v) is { } n ? ActivityJson.JsNumber(n) : "",
            System.Text.Json.JsonValueKind.True => "true",
            System.Text.Json.JsonValueKind.False => "false",
            _ => "",
        };
    }

    private static List<TodoItem> ParseArray(JsonArray values)
    {
        var items = new List<TodoItem>();
        foreach (var node in values)
        {
            if (node is not JsonObject obj) continue;
            if (Status(obj["status"]) is not { } status) continue;
            var id = Text(obj["id"]).Trim();
            var content = Text(obj["content"]).Trim();
            // `parent` nests a child under the item it started within.
            // A self-parent is dropped like a bad status is.
            var parent = Text(obj["parent"]).Trim();
            // An item needs both an id and content. Duplicate ids are kept here; Tree shows only
            // the first one it reaches, and Merge edits the last.
            if (id.Length > 0 && content.Length > 0) items.Add(new TodoItem(id, content, status, parent.Length == 0 || parent == id ? null : parent));
        }
        return items;
    }

    /// <summary>The same `{id, status, content?}` shape but partial — an update names items to fold in, never the ones
    /// it leaves alone. An item without a status is malformed and dropped, or a typo becomes "pending".</summary>
    private static List<TodoPatch> ParsePatchArray(JsonArray values)
    {
        var updates = new List<TodoPatch>();
        foreach (var node in values)
        {
            if (node is not JsonObject obj) continue;
            if (Status(obj["status"]) is not { } status) continue;
            var id = Text(obj["id"]).Trim();
            // Unlike a full item, content is optional here. Null content tells Merge to keep the
            // text already shown.
            if (id.Length == 0) continue;
            var content = Text(obj["content"]).Trim();
            updates.Add(new TodoPatch(id, content.Length == 0 ? null : content, status));
        }
        return updates;
    }

    /// <summary>The full list a payload carries: an array of items, a string to re-parse, or an object nesting one under
    /// `todos`. `null` when none of those hold.</summary>
    public static List<TodoItem>? ParseTodos(JsonNode? value, int depth = 0)
    {
        if (depth > 2 || value is null) return null;
        switch (value)
        {
            case JsonArray arr:
                return ParseArray(arr);
            case JsonValue sv:
            {
                // Blank text, or text that does not parse, means no list rather than an empty one.
                if (ActivityJson.StrOrNull(sv) is not { } text || text.Trim().Length == 0 || J.Parse(text) is not { } inner) return null;
                return ParseTodos(inner, depth + 1);
            }
            case JsonObject obj:
            {
                if (!obj.TryGetPropertyValue("todos", out var nested) || nested is null) return null;
                return ParseTodos(nested, depth + 1);
            }
            default:
                return null;
        }
    }

    /// <summary>The same payload shapes <see cref="ParseTodos"/> takes, read as an update rather than a replacement.</summary>
    public static List<TodoPatch>? ParsePatch(JsonNode? value, int depth = 0)
    {
        if (depth > 2 || value is null) return null;
        switch (value)
        {
            case JsonArray arr:
                return ParsePatchArray(arr);
            case JsonValue sv:
            {
                if (ActivityJson.StrOrNull(sv) is not { } text || text.Trim().Length == 0 || J.Parse(text) is not { } inner) return null;
                return ParsePatch(inner, depth + 1);
            }
            case JsonObject obj:
            {
                if (!obj.TryGetPropertyValue("todos", out var nested) || nested is null) return null;
                return ParsePatch(nested, depth + 1);
            }
            default:
                return null;
        }
    }

    /// <summary>Accepts an object carrying `revision` itself, a string to re-parse, or a result wrapper that nests one.
    /// `null` when there is no non-negative numeric `revision` at any of those levels.</summary>
    public static int? ParseRevision(JsonNode? value, int depth = 0)
    {
        if (depth > 2 || value is null) return null;
        switch (value)
        {
            case JsonValue sv:
            {
                if (ActivityJson.StrOrNull(sv) is not { } text || text.Trim().Length == 0 || J.Parse(text) is not { } inner) return null;
                return ParseRevision(inner, depth + 1);
            }
            case JsonObject obj:
            {
                // A negative or non-numeric revision is passed over, and the nested `result` is
                // tried instead.
                if (ActivityJson.Int(obj["revision"]) is { } revision && revision >= 0) return revision;
                if (!obj.TryGetPropertyValue("result", out var nested) || nested is null) return null;
                return ParseRevision(nested, depth + 1);
            }
            default:
                return null;
        }
    }

    /// <summary>The list nested under the item that started it, with each row's depth. Rows whose named parent is not in
    /// the list fall back to the top level rather than vanish, and an item naming itself as its own parent stays at the
    /// top level.</summary>
    public static List<(TodoItem Item, int Depth)> Tree(IReadOnlyList<TodoItem> todos)
    {
        // Only ids in this list count as parents. A child of a missing parent goes to the top
        // level.
        var ids = new HashSet<string>(todos.Select(t => t.Id), StringComparer.Ordinal);
        var kids = new Dictionary<string, List<TodoItem>>(StringComparer.Ordinal);
        var top = new List<TodoItem>();
        foreach (var t in todos)
        {
            var parent = t.Parent;
            // The self-parent check also covers items that did not come through ParseArray.
            if (parent is not null && ids.Contains(parent) && parent != t.Id)
            {
                if (!kids.TryGetValue(parent, out var siblings)) kids[parent] = siblings = new List<TodoItem>();
                siblings.Add(t);
            }
            else top.Add(t);
        }
        var output = new List<(TodoItem, int)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Walk(TodoItem item, int depth)
        {
            // This guards against cycles and duplicate ids: each id is emitted once, at its first
            // reached position.
            if (!seen.Add(item.Id)) return;
            output.Add((item, depth));
            // Children keep their order from the list.
            foreach (var kid in kids.GetValueOrDefault(item.Id) ?? [])
                Walk(kid, depth + 1);
        }
        foreach (var item in top) Walk(item, 0);
        // A parent cycle hides behind itself — every member of it names another member, so none of them are at the top
        // and none are reachable through the nesting. Anything the walk did not reach comes back as its own row.
        foreach (var t in todos) if (seen.Add(t.Id)) output.Add((t, 0));
        return output;
    }

    /// <summary>Folds an update into the live list in place, by id. A missing content edits the row already shown — the
    /// model is only changing what it says about the item, not what the item is.</summary>
    public static List<TodoItem> Merge(IReadOnlyList<TodoItem> current, IReadOnlyList<TodoPatch> patch)
    {
        var merged = current.ToList();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // With duplicate ids the later index overwrites the earlier one, so updates land on the
        // last row.
        for (var i = 0; i < merged.Count; i++) index[merged[i].Id] = i;
        foreach (var update in patch)
        {
            if (index.TryGetValue(update.Id, out var i))
            {
                var row = merged[i];
                // Empty or null content leaves the existing text. The status is always replaced.
                if (!string.IsNullOrEmpty(update.Content)) row = row with { Content = update.Content };
                merged[i] = row with { Status = update.Status };
            }
            else
            {
                var content = update.Content?.Trim() ?? "";
                // An unknown id is appended at the end, at the top level, with a placeholder when
                // it has no text.
                merged.Add(new TodoItem(update.Id, content.Length == 0 ? "(no description)" : content, update.Status, null));
                // Indexing the new row makes a later update with the same id in this patch edit it
                // instead of appending a second row.
                index[update.Id] = merged.Count - 1;
            }
        }
        return merged;
    }

    /// <summary>The list a todo tool event leaves behind — its own report, since the model does not send the list again.</summary>
    public static List<TodoItem>? NextTodos(IReadOnlyList<TodoItem> current, JsonNode payload)
    {
        if ((ParseTodos(J.Get(payload, "todos")) ?? ParseTodos(J.Get(payload, "result"))) is { } replaced) return replaced;
        // No list in the report — the call itself. A true `merge` flag edits the existing list by id, anything else
        // puts the call's own list down.
        var args = ActivityJson.Has(payload, "args") ? J.Get(payload, "args") : J.Get(payload, "arguments");
        if (args is JsonObject obj && ActivityJson.IsBool(obj["merge"], true))
            return ParsePatch(args) is { Count: > 0 } patch ? Merge(current, patch) : null;
        return ParseTodos(args);
    }

    public static string ChipWords(IReadOnlyCollection<TodoItem> todos, bool previous)
    {
        var done = todos.Count(t => t.Status == TodoStatus.Completed);
        // Only Completed items count as done, e.g. 2 of 5 reads "Tasks 2/5". An empty list reads
        // "Tasks 0/0".
        return $"{(previous ? "Previous tasks" : "Tasks")} {done}/{todos.Count}";
    }
}

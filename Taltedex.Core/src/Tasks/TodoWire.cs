using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// Wire shapes that are not a single task (add).
public static class TodoWire
{
    public static JsonArray Steps(IEnumerable<TodoStep> steps)
    {
        var a = new JsonArray();
        // Steps keep their given order; no steps gives an empty array.
        foreach (var node in steps.Select(s => s.Wire())) a.Add(node);
        return a;
    }

    /// A new task from the app, in the field names the server takes.
    public static JsonObject NewTask(
        string title, TodoWho who, string? bot, string? due,
        string? repeatRule, bool prep, string? notes = "",
        IEnumerable<TodoStep>? steps = null,
        string sourceKind = "app",
        bool fields = false,
        string? goal = null,
        string? milestone = null)
    {
        var o = new JsonObject
        {
            ["title"] = title,
            ["who"] = who switch { TodoWho.Bot => "bot", TodoWho.Together => "together", _ => "me" },
            ["notes"] = notes,
        };
        // Prep can only be true when who is not Me; a Me task always sends false.
        o["prep"] = prep && who != TodoWho.Me;
        // Always present, as [] when there are no steps.
        o["steps"] = Steps(steps ?? System.Array.Empty<TodoStep>());
        o["due"] = due;
        // Repeat is kept only for Me tasks and bot only for the others, where a missing bot
        // becomes "default". The dropped key is still sent, as JSON null.
        o["repeat"] = who == TodoWho.Me ? repeatRule : null;
        o["bot"] = who != TodoWho.Me ? (bot ?? "default") : null;
        o["source"] = new JsonObject { ["kind"] = sourceKind };
        // A gateway that keeps structured fields gets them from the start, empty.
        if (fields)
        {
            o["priority"] = 0;
            o["tags"] = new JsonArray();
        }
        // Filed under a goal, and under one of its milestones, only when named.
        if (goal is not null) o["goal"] = goal;
        if (milestone is not null) o["milestone"] = milestone;
        return o;
    }
}

/// Applying a bundled edit — held apart from `TodoClient` so the client keeps one job
/// (talking to the server) and this stays a plain function of (fields, task).
public static class TodoEdits
{
    /// Parses a node back into a node of its own type. `JsonNode` cannot be added to a
    /// document that already has a parent, so a node composed out of others has to be
    /// re-read before it can be sent.
    public static JsonNode? Reparse(JsonNode node) => JsonNode.Parse(node.ToJsonString());

    /// <summary>
    /// The task an edit produces — its fields laid over its own raw JSON, then read
    /// back. The bundled row's JSON *is* the wire shape, so a field this edit does not
    /// name still travels intact.
    ///
    /// <para>The base is whatever <paramref name="task"/> carries — its raw JSON when it
    /// has any, or otherwise its id, rev, title, status and who.</para>
    /// </summary>
    public static TodoTask Applying(JsonObject fields, TodoTask task)
    {
        // Cloned so the edit never changes task.Raw.
        var body = (JsonObject)task.Raw.DeepClone();
        if (body.Count == 0)
        {
            body["id"] = task.Id;
            body["rev"] = task.Rev;
            body["title"] = task.Title;
            body["status"] = task.Status;
            body["who"] = task.Who;
        }
        // Each value is cloned because a node can have only one parent. A null value writes JSON
        // null rather than removing the key.
        foreach (var (key, value) in fields) body[key] = value?.DeepClone();
        return TodoTask.From(Reparse(body))!;
    }

    /// <summary>
    /// A field as text, for telling whether something else wrote it since. Serialised, so
    /// two values the app reads the same way — a flag, a number — compare as the same.
    /// </summary>
    public static string ValueOf(string key, TodoTask task)
        => J.Get(task.Raw, key)?.ToJsonString() ?? "null";

    /// <summary>
    /// Whether a bundled edit can still be applied without stomping on anything: every
    /// field it writes must still say in <paramref name="current"/> what it said in
    /// <paramref name="base"/>. Fields the edit does not name — and <c>rev</c> — are
    /// left out of the comparison, and the edit is applied to what is there now.
    /// </summary>
    /// <returns>The revision of the version to apply it to, or <c>null</c> if something
    /// else wrote a field this edit also wants to write.</returns>
    public static int? Resolve(TodoTask @base, TodoTask current, JsonObject fields)
    {
        // A missing field and an explicit null both read as "null", so they count as unchanged.
        // rev is skipped because it differs between any two versions.
        foreach (var (key, _) in fields)
            if (key != "rev" && ValueOf(key, @base) != ValueOf(key, current)) return null;
        // An edit with no fields always resolves to the current revision.
        return current.Rev;
    }
}

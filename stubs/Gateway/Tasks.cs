// Stand-in for the gateway server's task board (the push plugin's /tasks and /goals routes): todos, lists,
// goals and board settings kept in memory. Every task or goal write names the revision it was read at; a
// stale one is refused with the row as it now stands. A read that names the board's current revision is
// answered "unchanged". Files attached to a task land in the workspace. Every write is told on the RPC socket
// as "tasks.changed". Ideas are made from the board and the chats; a task handed to a bot and left working is
// worked at once and waits for you to close it, with a close offer in the board's offers.
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const string TasksBase = "/api/plugins/ixdazo-push/tasks", GoalsBase = "/api/plugins/ixdazo-push/goals";
    readonly List<JsonObject> _todos = [], _todoGoals = [], _todoIdeas = [], _todoIdeasAside = [], _todoOffers = [];
    string? _todoIdeasRanAt;
    JsonArray _todoSections = [];
    JsonObject _todoSettings = new() { ["enabled"] = true, ["capture"] = "ask", ["sort"] = "smart" };
    int _todoRev = 1;

    static string TodoStamp => DateTimeOffset.UtcNow.ToString("o");

    static JsonArray TodoClones(IEnumerable<JsonObject> rows) => new([.. rows.Select(r => r.DeepClone())]);

    /// <summary>The whole board, as a read that is not up to date gets it.</summary>
    JsonObject TodoBoard() => new()
    {
        ["rev"] = _todoRev, ["tasks"] = TodoClones(_todos), ["goals"] = TodoClones(_todoGoals),
        ["sections"] = _todoSections.DeepClone(), ["settings"] = _todoSettings.DeepClone(),
        ["fields"] = true, ["files"] = true, ["lists"] = true, ["pages"] = true, ["goal_bots"] = true, ["ideas_count"] = _todoIdeas.Count,
        // Waiting offers whose task still waits to be closed, and answers that can still be undone.
        ["offers"] = TodoClones(_todoOffers.Where(o => Bool(o, "undoable") == true || Str(o, "status") == "waiting"
            && Todo(Str(o, "task")!) is { } t && Str(t, "status") != "done" && Bool(t["offer"], "kept") == false)),
    };

    /// <summary>The board moved on: a new revision, told to every open socket.</summary>
    void TodoChanged() => Broadcast("tasks.changed", new JsonObject { ["rev"] = ++_todoRev });

    /// <summary>Lays a write's fields over a row (never its id or revision) and bumps the row's and the board's revision.</summary>
    void TodoWrite(JsonObject row, JsonObject fields)
    {
        foreach (var (key, value) in fields)
            if (key is not ("id" or "rev")) row[key] = value?.DeepClone();
        row["rev"] = (Long(row, "rev") ?? 0) + 1;
        row["updated_at"] = TodoStamp;
        TodoChanged();
    }

    /// <summary>A new task or goal: its fields, a fresh id, revision 1.</summary>
    JsonObject TodoNew(string id, JsonObject fields, Action<JsonObject> defaults)
    {
        var row = new JsonObject { ["id"] = id, ["rev"] = 0, ["created_at"] = TodoStamp };
        defaults(row);
        TodoWrite(row, fields);
        return row;
    }

    static IResult TodoAnswer(string key, JsonObject row) => Json(new JsonObject { ["ok"] = true, [key] = row.DeepClone() });

    /// <summary>A write against a revision that is no longer the row's: 409, carrying the row as it stands.</summary>
    static IResult TodoStale(string key, JsonObject row) =>
        Json(new JsonObject { ["detail"] = "This changed since you read it.", [key] = row.DeepClone() }, 409);

    JsonObject? Todo(string id) => _todos.FirstOrDefault(t => Str(t, "id") == id);
    JsonObject? TodoGoal(string id) => _todoGoals.FirstOrDefault(g => Str(g, "id") == id);

    /// <summary>A task handed to a bot and left working is worked at once: the bot's answer is made for it, and it
    /// waits for you to close it, with a close offer on the task and in the board's offers.</summary>
    void TodoWork(JsonObject task)
    {
        if (Str(task, "who") is not ("bot" or "together") || Str(task, "status") != "working" || FindProfile(Str(task, "bot")) is not { } bot) return;
        var close = new JsonObject { ["by"] = bot.Name, ["text"] = "Its answer is attached.", ["at"] = TodoStamp, ["kept"] = false };
        var made = (task["made"] as JsonArray)?.DeepClone() as JsonArray ?? [];
        made.Add(new JsonObject { ["id"] = NewId(6), ["title"] = "Answer", ["kind"] = "note", ["ref"] = Reply(Str(task, "title") ?? ""), ["by"] = bot.Name });
        _todoOffers.Add(new JsonObject
        {
            ["id"] = "of_" + NewId(4), ["kind"] = "close", ["by"] = bot.Name, ["task"] = Str(task, "id"), ["close"] = close.DeepClone(),
            ["title"] = $"Close “{Str(task, "title")}”?", ["summary"] = $"{bot.Name} finished it.", ["status"] = "waiting", ["at"] = TodoStamp,
        });
        TodoWrite(task, new JsonObject { ["status"] = "ready", ["made"] = made, ["offer"] = close });
    }

    /// <summary>A fresh set of ideas: a first step for each active goal no task serves yet, then a follow-up on the
    /// last prompt of each recent chat (while chats are a source); none that is a task or set aside already, at most
    /// the board's max.</summary>
    void TodoRunIdeas()
    {
        var have = _todos.Concat(_todoIdeasAside).Select(t => Str(t, "title")).ToHashSet();
        var goals = _todoGoals.Where(g => Str(g, "status") == "active" && !_todos.Any(t => Str(t, "goal") == Str(g, "id"))).Select(g => new JsonObject
        {
            ["title"] = $"Take a first step toward {Str(g, "title")}", ["why"] = "No task serves this goal yet.", ["goal"] = Str(g, "id"),
            ["bot"] = Str(g, "lead") ?? "default", ["source"] = "Goals",
        });
        var chats = Bool(_todoSettings["ideas_sources"], "chats") == false ? [] : _sessions.Values.Where(s => s.Source == "desktop")
            .OrderByDescending(s => s.LastActive).Select(s => (s, prompt: Str(s.Rows.LastOrDefault(r => Str(r, "role") == "user"), "content")))
            .Where(c => c.prompt is { Length: > 0 }).Select(c => new JsonObject
            {
                ["title"] = $"Follow up on “{c.prompt!.Split('\n')[0].Trim()}”", ["why"] = $"You asked {c.s.Profile} about it in “{c.s.Title}”.",
                ["bot"] = c.s.Profile, ["help"] = $"{c.s.Profile} can look into it.", ["source"] = "Chats",
            });
        _todoIdeas.Clear();
        _todoIdeas.AddRange(goals.Concat(chats).Where(i => !have.Contains(Str(i, "title"))).DistinctBy(i => Str(i, "title"))
            .Take((int)(Long(_todoSettings, "ideas_max") ?? 3)));
        foreach (var idea in _todoIdeas) { idea["id"] = "idea_" + NewId(4); idea["created_at"] = TodoStamp; }
        _todoIdeasRanAt = TodoStamp;
        TodoChanged();
    }

    /// <summary>A task's page: its notes, steps and what was made for it.</summary>
    static string TodoPage(JsonObject t)
    {
        var page = new StringBuilder($"# {Str(t, "title")}\n");
        if (Str(t, "notes") is { Length: > 0 } notes) page.Append('\n').Append(notes).Append('\n');
        foreach (var step in t["steps"] as JsonArray ?? [])
            page.Append($"\n- [{(Bool(step, "done") == true ? "x" : " ")}] {Str(step, "title")}");
        foreach (var made in t["made"] as JsonArray ?? [])
            page.Append($"\n- {Str(made, "kind")}: {Str(made, "title")} ({Str(made, "ref")})");
        return page.ToString().TrimEnd() + "\n";
    }

    void MapTasks(WebApplication app)
    {
        app.MapGet(TasksBase, (HttpRequest r) =>
        {
            lock (_gate)
            {
                // A snoozed offer whose hour is up waits again.
                var woken = _todoOffers.Where(o => Str(o, "status") == "snoozed" && string.CompareOrdinal(Str(o, "until"), TodoStamp) <= 0).ToList();
                foreach (var offer in woken) offer["status"] = "waiting";
                if (woken.Count > 0) TodoChanged();
                return Json(int.TryParse(r.Query["since"], out var since) && since == _todoRev
                    ? new JsonObject { ["rev"] = _todoRev, ["unchanged"] = true }
                    : TodoBoard());
            }
        });
        app.MapPost(TasksBase, async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Str(body, "title")?.Trim() is not { Length: > 0 }) return Detail(400, "A task needs a title.");
            lock (_gate)
            {
                var task = TodoNew(NewId(16), body, t =>
                {
                    t["status"] = "open";
                    t["who"] = "me";
                    t["created_by"] = User;
                });
                _todos.Add(task);
                TodoWork(task);
                return TodoAnswer("task", task);
            }
        });
        app.MapMethods(TasksBase + "/{id}", ["PATCH"], async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Todo(id) is not { } task) return Detail(404, "No such task.");
                if (Long(body, "rev") != Long(task, "rev")) return TodoStale("task", task);
                if (Str(body, "status") is { } status && status != Str(task, "status"))
                    body["done_at"] = status == "done" ? TodoStamp : null;
                TodoWrite(task, body);
                TodoWork(task);
                return TodoAnswer("task", task);
            }
        });
        app.MapDelete(TasksBase + "/{id}", (string id) =>
        {
            lock (_gate)
            {
                if (_todos.RemoveAll(t => Str(t, "id") == id) == 0) return Detail(404, "No such task.");
                TodoChanged();
                return Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapGet(TasksBase + "/{id}/page", (string id) =>
        {
            lock (_gate) return Todo(id) is { } task ? Json(new JsonObject { ["markdown"] = TodoPage(task) }) : Detail(404, "No such task.");
        });
        app.MapPost(TasksBase + "/{id}/attach", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            JsonObject made;
            if (Str(body, "kind") == "link")
            {
                if (Str(body, "url") is not { Length: > 0 } url) return Detail(400, "A link needs its address.");
                made = new JsonObject { ["title"] = Str(body, "title") ?? url, ["kind"] = "link", ["ref"] = url };
            }
            else
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(Str(body, "data") ?? ""); }
                catch (FormatException) { return Detail(400, "The file's data isn't base64."); }
                var name = Path.GetFileName(Str(body, "name") ?? "");
                if (name.Length == 0) return Detail(400, "A file needs a name.");
                var file = Path.Combine(Workspace, "made", id, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllBytesAsync(file, bytes);
                made = new JsonObject { ["title"] = name, ["kind"] = "file", ["ref"] = file };
            }
            lock (_gate)
            {
                if (Todo(id) is not { } task) return Detail(404, "No such task.");
                made["id"] = NewId(6);
                made["by"] = "you";
                var list = (task["made"] as JsonArray)?.DeepClone() as JsonArray ?? [];
                list.Add(made);
                TodoWrite(task, new JsonObject { ["made"] = list });
                return TodoAnswer("task", task);
            }
        });
        app.MapDelete(TasksBase + "/{id}/made/{made}", (string id, string made) =>
        {
            lock (_gate)
            {
                if (Todo(id) is not { } task) return Detail(404, "No such task.");
                var list = new JsonArray([.. (task["made"] as JsonArray ?? []).Where(m => Str(m, "id") != made).Select(m => m!.DeepClone())]);
                if (list.Count == (task["made"] as JsonArray)?.Count) return Detail(404, "Nothing by that id was made for this task.");
                TodoWrite(task, new JsonObject { ["made"] = list });
                return TodoAnswer("task", task);
            }
        });
        app.MapPost(TasksBase + "/{id}/keep-open", (string id) =>
        {
            lock (_gate)
            {
                if (Todo(id) is not { } task) return Detail(404, "No such task.");
                var fields = new JsonObject { ["keep_open"] = true };
                if (task["offer"] is JsonObject offer)
                {
                    var kept = (JsonObject)offer.DeepClone();
                    kept["kept"] = true;
                    fields["offer"] = kept;
                }
                TodoWrite(task, fields);
                return TodoAnswer("task", task);
            }
        });
        // A close offer's answer: accept closes its task, decline keeps it open, snooze asks again in an hour, undo
        // puts the task back as the offer found it.
        app.MapPost(TasksBase + "/offers/{id}", async (string id, HttpRequest r) =>
        {
            var action = Str(await Body(r), "action");
            lock (_gate)
            {
                if (_todoOffers.FirstOrDefault(o => Str(o, "id") == id) is not { } offer || Todo(Str(offer, "task")!) is not { } task)
                    return Detail(404, "No such offer.");
                var kept = (JsonObject)offer["close"]!.DeepClone();
                kept["kept"] = true;
                JsonObject? fields = action switch
                {
                    "accept" or "accept_no_list" => new() { ["status"] = "done", ["done_at"] = TodoStamp, ["offer"] = null },
                    "decline" => new() { ["status"] = "open", ["keep_open"] = true, ["offer"] = kept },
                    "undo" => new() { ["status"] = "ready", ["done_at"] = null, ["keep_open"] = false, ["offer"] = offer["close"]!.DeepClone() },
                    "snooze" => new(),
                    _ => null,
                };
                if (fields is null) return Detail(400, "Answer with accept, decline, snooze or undo.");
                offer["status"] = action switch { "decline" => "declined", "snooze" => "snoozed", "undo" => "waiting", _ => "accepted" };
                offer["undoable"] = action is not ("snooze" or "undo");
                if (action == "snooze") offer["until"] = DateTimeOffset.UtcNow.AddHours(1).ToString("o");
                if (fields.Count > 0) TodoWrite(task, fields); else TodoChanged();
                return Json(new JsonObject { ["ok"] = true, ["offer"] = offer.DeepClone(), ["tasks"] = new JsonArray(task.DeepClone()) });
            }
        });
        app.MapGet(TasksBase + "/ideas", () =>
        {
            lock (_gate)
                return Json(new JsonObject
                {
                    ["on"] = Bool(_todoSettings, "ideas") == true, ["bot"] = Str(_todoSettings, "ideas_bot") ?? "default",
                    ["at"] = Str(_todoSettings, "ideas_at"), ["max"] = Long(_todoSettings, "ideas_max") ?? 3, ["running"] = false,
                    ["last_run_at"] = _todoIdeasRanAt, ["ideas"] = TodoClones(_todoIdeas),
                    ["sources"] = _todoSettings["ideas_sources"]?.DeepClone(), ["note"] = Str(_todoSettings, "ideas_note"),
                });
        });
        // What ideas could be looked for in: the apps connected here, and the bots.
        app.MapGet(TasksBase + "/ideas/sources", () =>
        {
            lock (_gate)
                return Json(new JsonObject
                {
                    ["connectors"] = new JsonArray([.. _accounts.Where(a => Str(a, "status") == "active").Select(a => Str(a, "connector")).Distinct()
                        .Select(c => new JsonObject { ["id"] = c, ["kind"] = "composio" })]),
                    ["bots"] = new JsonArray([.. _profiles.Select(p => (JsonNode)p.Name)]),
                });
        });
        app.MapPost(TasksBase + "/ideas/run", () =>
        {
            lock (_gate)
            {
                TodoRunIdeas();
                return Json(new JsonObject { ["ok"] = true, ["ideas"] = TodoClones(_todoIdeas) });
            }
        });
        // An idea added becomes a task (the idea's bot's, started, when asked); added or dismissed, it is set aside,
        // and restoring it brings it back (and takes back the task it became).
        app.MapPost(TasksBase + "/ideas/{id}/{action}", async (string id, string action, HttpRequest r) =>
        {
            var start = Bool(await Body(r), "start") == true;
            lock (_gate)
            {
                var at = _todoIdeas.FindIndex(i => Str(i, "id") == id);
                switch (action)
                {
                    case "add" when at >= 0:
                        var idea = _todoIdeas[at];
                        _todoIdeas.RemoveAt(at);
                        var task = TodoNew(NewId(16), new JsonObject
                        {
                            ["title"] = Str(idea, "title"), ["notes"] = Str(idea, "why"), ["goal"] = Str(idea, "goal"),
                            ["who"] = start ? "bot" : "me", ["bot"] = start ? Str(idea, "bot") : null, ["status"] = start ? "working" : "open",
                        }, t => t["created_by"] = User);
                        _todos.Add(task);
                        TodoWork(task);
                        idea["task"] = Str(task, "id");
                        _todoIdeasAside.Add(idea);
                        return TodoAnswer("task", task);
                    case "dismiss" when at >= 0:
                        _todoIdeasAside.Add(_todoIdeas[at]);
                        _todoIdeas.RemoveAt(at);
                        TodoChanged();
                        return Json(new JsonObject { ["ok"] = true });
                    case "restore" when _todoIdeasAside.FirstOrDefault(i => Str(i, "id") == id) is { } aside:
                        _todoIdeasAside.Remove(aside);
                        _todos.RemoveAll(t => Str(t, "id") == Str(aside, "task"));
                        aside.Remove("task");
                        _todoIdeas.Insert(0, aside);
                        TodoChanged();
                        return Json(new JsonObject { ["ok"] = true });
                    default: return Detail(404, "No such idea.");
                }
            }
        });
        app.MapPut(TasksBase + "/settings", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                foreach (var (key, value) in body) _todoSettings[key] = value?.DeepClone();
                TodoChanged();
                return Json(_todoSettings.DeepClone());
            }
        });
        // The lists are saved whole: a list sent without an id is new; a task in a list that is gone leaves it.
        app.MapPut(TasksBase + "/sections", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (body["sections"] is not JsonArray sent || sent.Any(s => Str(s, "name")?.Trim() is not { Length: > 0 }))
                return Detail(400, "Every list needs a name.");
            lock (_gate)
            {
                _todoSections = new JsonArray([.. sent.Select(s =>
                {
                    var list = (JsonObject)s!.DeepClone();
                    if (Str(list, "id") is not { Length: > 0 }) list["id"] = "ls_" + NewId(4);
                    return list;
                })]);
                var ids = _todoSections.Select(s => Str(s, "id")).ToHashSet();
                foreach (var task in _todos.Where(t => Str(t, "section") is { Length: > 0 } s && !ids.Contains(s)).ToList())
                    TodoWrite(task, new JsonObject { ["section"] = null });
                TodoChanged();
                return Json(new JsonObject { ["sections"] = _todoSections.DeepClone() });
            }
        });
        app.MapPost(GoalsBase, async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Str(body, "title")?.Trim() is not { Length: > 0 }) return Detail(400, "A goal needs a title.");
            lock (_gate)
            {
                var goal = TodoNew("g_" + NewId(3), body, g => g["status"] = "active");
                _todoGoals.Add(goal);
                return TodoAnswer("goal", goal);
            }
        });
        app.MapMethods(GoalsBase + "/{id}", ["PATCH"], async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (TodoGoal(id) is not { } goal) return Detail(404, "No such goal.");
                if (Long(body, "rev") != Long(goal, "rev")) return TodoStale("goal", goal);
                if (Str(body, "status") is { } status && status != Str(goal, "status")) body["status_at"] = TodoStamp;
                TodoWrite(goal, body);
                return TodoAnswer("goal", goal);
            }
        });
        // A goal that goes takes its name off the tasks that served it.
        app.MapDelete(GoalsBase + "/{id}", (string id) =>
        {
            lock (_gate)
            {
                if (_todoGoals.RemoveAll(g => Str(g, "id") == id) == 0) return Detail(404, "No such goal.");
                foreach (var task in _todos.Where(t => Str(t, "goal") == id).ToList())
                    TodoWrite(task, new JsonObject { ["goal"] = null, ["milestone"] = null });
                TodoChanged();
                return Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapGet(GoalsBase + "/{id}/page", (string id) =>
        {
            lock (_gate)
            {
                if (TodoGoal(id) is not { } goal) return Detail(404, "No such goal.");
                var tasks = _todos.Where(t => Str(t, "goal") == id).ToList();
                var page = $"# {Str(goal, "title")}\n\n{Str(goal, "why")}\n\n{tasks.Count(t => Str(t, "status") == "done")} of {tasks.Count} tasks done\n"
                    + string.Concat(tasks.Select(t => $"\n- [{(Str(t, "status") == "done" ? "x" : " ")}] {Str(t, "title")}"));
                return Json(new JsonObject { ["markdown"] = page });
            }
        });
    }
}

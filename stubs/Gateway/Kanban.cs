// Stand-in for the gateway's kanban plugin: boards of task cards in status columns, comments, attachments,
// numbered board events pushed on a ticketed socket (replayed from a cursor), and a dispatch that has each
// ready card's bot answer it (the reply computed from the card) and moves the card to done.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const string KanbanBase = "/api/plugins/kanban";
    static readonly string[] Columns = ["blocked", "triage", "todo", "scheduled", "ready", "running", "review", "done"];

    sealed class Board(string slug)
    {
        public readonly string Slug = slug;
        public string Name = slug;
        public readonly List<JsonObject> Tasks = [], Events = [];
    }

    readonly Dictionary<string, Board> _boards = new() { ["default"] = new Board("default") { Name = "Default" } };
    readonly Dictionary<string, List<JsonObject>> _comments = [];
    readonly Dictionary<string, (string Task, string Name, byte[] Bytes)> _cardFiles = [];
    readonly ConcurrentDictionary<Conn, string> _boardConns = new();
    long _boardSeq;

    Board? BoardOf(HttpRequest r, bool make = false)
    {
        var slug = r.Query["board"].ToString() is { Length: > 0 } b ? b : "default";
        return _boards.TryGetValue(slug, out var board) ? board : make ? _boards[slug] = new Board(slug) : null;
    }

    JsonObject? Card(Board? board, string id) => board?.Tasks.FirstOrDefault(t => Str(t, "id") == id);

    /// <summary>Numbers one board event and pushes it to the board's sockets.</summary>
    void BoardEvent(Board board, string? task, string kind)
    {
        var e = new JsonObject { ["id"] = ++_boardSeq, ["task_id"] = task, ["kind"] = kind, ["created_at"] = Now };
        board.Events.Add(e);
        foreach (var (c, slug) in _boardConns)
            if (slug == board.Slug) c.Post(new JsonObject { ["events"] = new JsonArray(e.DeepClone()), ["cursor"] = _boardSeq });
    }

    JsonObject BoardJson(Board board) => new()
    {
        ["columns"] = new JsonArray([.. Columns.Select(c => new JsonObject
            { ["name"] = c, ["tasks"] = new JsonArray([.. board.Tasks.Where(t => Str(t, "status") == c).Select(t => t.DeepClone())]) })]),
        ["assignees"] = new JsonArray([.. _profiles.Select(p => (JsonNode)p.Name)]),
        ["latest_event_id"] = board.Events.Count > 0 ? Long(board.Events[^1], "id") : null,
    };

    void MapKanban(WebApplication app)
    {
        IResult Locked(Func<IResult> f) { lock (_gate) return f(); }
        IResult Missing() => Detail(404, "not found");
        app.MapGet(KanbanBase + "/boards", () => Locked(() => Json(new JsonObject
        {
            ["boards"] = new JsonArray([.. _boards.Values.Select(b => new JsonObject
                { ["slug"] = b.Slug, ["name"] = b.Name, ["total"] = b.Tasks.Count, ["is_current"] = b.Slug == "default" })]),
            ["current"] = "default",
        })));
        app.MapGet(KanbanBase + "/board", (HttpRequest r) => Locked(() => BoardOf(r) is { } b ? Json(BoardJson(b)) : Missing()));
        app.MapMethods(KanbanBase + "/boards/{slug}", ["PATCH"], async (string slug, HttpRequest r) =>
        {
            var body = await Body(r);
            return Locked(() =>
            {
                if (!_boards.TryGetValue(slug, out var b)) return Missing();
                b.Name = Str(body, "name") is { Length: > 0 } n ? n : b.Name;
                return Json(new JsonObject { ["ok"] = true, ["slug"] = slug, ["name"] = b.Name });
            });
        });
        app.MapDelete(KanbanBase + "/boards/{slug}", (string slug) => Locked(() =>
            slug != "default" && _boards.Remove(slug) ? Json(new JsonObject { ["ok"] = true }) : Detail(400, "That board can't be deleted.")));
        app.MapGet(KanbanBase + "/profiles", () => Locked(() => Json(new JsonObject
            { ["profiles"] = new JsonArray([.. _profiles.Select(p => new JsonObject { ["name"] = p.Name, ["is_default"] = p.IsDefault })]) })));
        app.MapGet(KanbanBase + "/orchestration", () => Json(new JsonObject { ["default_assignee"] = "", ["resolved_default_assignee"] = "default" }));
        app.MapPost(KanbanBase + "/tasks", async (HttpRequest r) =>
        {
            var body = await Body(r);
            return Locked(() =>
            {
                if (Str(body, "title")?.Trim() is not { Length: > 0 } title) return Detail(400, "A task needs a title.");
                var b = BoardOf(r, make: true)!;
                var status = Str(body, "status") is { } s && Columns.Contains(s) ? s : Str(body, "assignee") is { Length: > 0 } ? "ready" : "todo";
                var task = new JsonObject
                {
                    ["id"] = "t_" + NewId(4), ["title"] = title, ["status"] = status, ["body"] = Str(body, "body"),
                    ["assignee"] = Str(body, "assignee"), ["priority"] = Long(body, "priority") ?? 0, ["created_at"] = Now,
                    ["created_by"] = "desktop", ["comment_count"] = 0,
                };
                b.Tasks.Add(task);
                BoardEvent(b, Str(task, "id"), "created");
                return Json(new JsonObject { ["task"] = task.DeepClone() });
            });
        });
        app.MapGet(KanbanBase + "/tasks/{id}", (string id, HttpRequest r) => Locked(() =>
        {
            if (Card(BoardOf(r), id) is not { } task) return Missing();
            return Json(new JsonObject
            {
                ["task"] = task.DeepClone(),
                ["comments"] = new JsonArray([.. _comments.GetValueOrDefault(id, []).Select(c => c.DeepClone())]),
                ["events"] = new JsonArray([.. BoardOf(r)!.Events.Where(e => Str(e, "task_id") == id).Select(e => e.DeepClone())]),
                ["runs"] = new JsonArray(),
                ["attachments"] = new JsonArray([.. _cardFiles.Where(f => f.Value.Task == id).Select(f => new JsonObject
                    { ["id"] = f.Key, ["filename"] = f.Value.Name, ["size"] = f.Value.Bytes.Length })]),
            });
        }));
        app.MapGet(KanbanBase + "/tasks/{id}/log", (string id, HttpRequest r) => Locked(() =>
        {
            if (Card(BoardOf(r), id) is null) return Missing();
            var lines = BoardOf(r)!.Events.Where(e => Str(e, "task_id") == id)
                .Select(e => $"{DateTimeOffset.FromUnixTimeSeconds(Long(e, "created_at") ?? 0):u} {Str(e, "kind")}").ToList();
            return Json(new JsonObject { ["exists"] = lines.Count > 0, ["content"] = string.Join("\n", lines) });
        }));
        // A move, edit or reassignment of one card.
        app.MapMethods(KanbanBase + "/tasks/{id}", ["PATCH"], async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            return Locked(() =>
            {
                if (BoardOf(r) is not { } b || Card(b, id) is not { } task) return Missing();
                if (Str(body, "status") is { } status)
                {
                    if (!Columns.Contains(status)) return Detail(400, "No such column: " + status);
                    task["status"] = status;
                    task["completed_at"] = status == "done" ? Now : null;
                    BoardEvent(b, id, status == "done" ? "completed" : "moved");
                }
                foreach (var key in new[] { "title", "body", "assignee", "priority" })
                    if (body.ContainsKey(key)) { task[key] = body[key]?.DeepClone(); BoardEvent(b, id, key == "priority" ? "reprioritized" : "edited"); }
                return Json(new JsonObject { ["task"] = task.DeepClone() });
            });
        });
        app.MapDelete(KanbanBase + "/tasks/{id}", (string id, HttpRequest r) => Locked(() =>
        {
            if (BoardOf(r) is not { } b || Card(b, id) is not { } task) return Missing();
            b.Tasks.Remove(task);
            BoardEvent(b, id, "deleted");
            return Json(new JsonObject { ["ok"] = true });
        }));
        app.MapPost(KanbanBase + "/tasks/{id}/{action}", async (string id, string action, HttpRequest r) =>
        {
            if (action == "attachments")
            {
                if (!r.HasFormContentType || (await r.ReadFormAsync()).Files.GetFile("file") is not { } upload) return Detail(400, "No file in the upload.");
                using var bytes = new MemoryStream();
                await upload.CopyToAsync(bytes);
                return Locked(() =>
                {
                    if (Card(BoardOf(r), id) is null) return Missing();
                    var fileId = "a_" + NewId(4);
                    _cardFiles[fileId] = (id, upload.FileName, bytes.ToArray());
                    return Json(new JsonObject { ["attachment"] = new JsonObject { ["id"] = fileId, ["filename"] = upload.FileName, ["size"] = bytes.Length } });
                });
            }
            var body = await Body(r);
            return Locked(() =>
            {
                if (BoardOf(r) is not { } b || Card(b, id) is not { } task) return Missing();
                switch (action)
                {
                    case "comments":
                        if (Str(body, "body")?.Trim() is not { Length: > 0 } text) return Detail(400, "A comment needs text.");
                        (_comments.TryGetValue(id, out var list) ? list : _comments[id] = []).Add(new JsonObject
                            { ["id"] = "c_" + NewId(4), ["author"] = Str(body, "author") ?? "desktop", ["body"] = text, ["created_at"] = Now });
                        task["comment_count"] = _comments[id].Count;
                        BoardEvent(b, id, "commented");
                        return Json(new JsonObject { ["ok"] = true });
                    case "reassign":
                        if (FindProfile(Str(body, "profile")) is null) return Detail(400, "No bot named " + Str(body, "profile"));
                        task["assignee"] = Str(body, "profile");
                        if (Str(task, "status") == "running") task["status"] = "ready";
                        BoardEvent(b, id, "assigned");
                        return Json(new JsonObject { ["ok"] = true, ["task"] = task.DeepClone() });
                    case "reclaim":
                        if (Str(task, "status") == "running") task["status"] = "ready";
                        BoardEvent(b, id, "reclaimed");
                        return Json(new JsonObject { ["ok"] = true, ["task"] = task.DeepClone() });
                    case "estimate":
                        var words = WordCount($"{Str(task, "title")} {Str(task, "body")}");
                        return Json(new JsonObject { ["ok"] = true, ["est_tokens"] = words * 400, ["complexity"] = words > 40 ? "large" : words > 12 ? "medium" : "small" });
                    default: return Missing();
                }
            });
        });
        app.MapGet(KanbanBase + "/attachments/{id}", (string id) => Locked(() =>
            _cardFiles.TryGetValue(id, out var f) ? Results.File(f.Bytes, Mime(f.Name), f.Name) : Missing()));
        // Each ready card with a bot gets its answer now.
        app.MapPost(KanbanBase + "/dispatch", (HttpRequest r) => Locked(() =>
        {
            var b = BoardOf(r, make: true)!;
            var ready = b.Tasks.Where(t => Str(t, "status") == "ready" && FindProfile(Str(t, "assignee")) is not null).ToList();
            foreach (var task in ready)
            {
                task["started_at"] = Now;
                task["result"] = Reply($"{Str(task, "title")}\n{Str(task, "body")}");
                task["latest_summary"] = "Answered by " + Str(task, "assignee");
                task["status"] = "done";
                task["completed_at"] = Now;
                BoardEvent(b, Str(task, "id"), "completed");
            }
            return Json(new JsonObject { ["ok"] = true, ["dispatched"] = ready.Count });
        }));
        app.Map(KanbanBase + "/events", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (!SocketAllowed(ctx)) { ctx.Response.StatusCode = 401; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new Conn(ws);
            long.TryParse(ctx.Request.Query["since"], out var since);
            lock (_gate)
            {
                var board = BoardOf(ctx.Request, make: true)!;
                conn.Post(new JsonObject
                {
                    ["events"] = new JsonArray([.. board.Events.Where(e => Long(e, "id") > since).Select(e => e.DeepClone())]),
                    ["cursor"] = Math.Max(since, _boardSeq),
                });
                _boardConns[conn] = board.Slug;
            }
            var pump = conn.PumpAsync();
            try { await ReadAsync(conn); }
            catch (Exception e) when (e is System.Net.WebSockets.WebSocketException or OperationCanceledException) { }
            finally
            {
                _boardConns.TryRemove(conn, out _);
                conn.Close();
                try { await pump; } catch (Exception e) when (e is System.Net.WebSockets.WebSocketException or ObjectDisposedException) { }
            }
        });
    }
}

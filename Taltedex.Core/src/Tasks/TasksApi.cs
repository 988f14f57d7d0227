using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using Taltedex.Core.Kanban;
using Taltedex.Core.Net;

namespace Taltedex.Core.Tasks;

/// <summary>The task-list endpoints. Every mutation carries the task's rev, and a 409 answer can be
/// read back as the server's current task through <see cref="Conflict"/>.
/// Every call goes through `IPagesRest.JsonAsync`.</summary>
public sealed class TasksApi
{
    public IPagesRest Rest { get; }
    public TasksApi(IPagesRest rest) => Rest = rest;

    public const string Route = "/api/plugins/ixdazo-push";
    public const string Base = Route + "/tasks";

    private static string PathOf(string id) => Base + "/" + KanbanRest.Segment(id);

    /// <summary>
    /// A null since sends no "since" parameter at all.
    /// </summary>
    public async Task<TodoListAnswer> ListAsync(int? since, CancellationToken ct = default)
        => TodoListAnswer.From(await Rest.JsonAsync(HttpMethod.Get, Base, since is { } s ? new[] { new KeyValuePair<string, string>("since", s.ToString()) } : null, ct: ct));

    public async Task<TodoTask> CreateAsync(JsonObject fields, CancellationToken ct = default)
        => TaskOf(await Rest.JsonAsync(HttpMethod.Post, Base, body: fields, ct: ct));

    public async Task<TodoTask> PatchAsync(string id, int rev, JsonObject fields, CancellationToken ct = default)
    {
        // The clone leaves the caller's object untouched so it can be reused. A "rev" already in
        // fields is overwritten by the one passed in.
        var body = (JsonObject)fields.DeepClone();
        body["rev"] = rev;
        return TaskOf(await Rest.JsonAsync(HttpMethod.Patch, PathOf(id), body: body, ct: ct));
    }

    public Task DeleteAsync(string id, CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Delete, PathOf(id), ct: ct);

    /// <summary>GET the task's Page through the plugin's own endpoint, the same auth path as every
    /// other /tasks call. The body is handed over verbatim.</summary>
    public async Task<string?> GetTaskPageHtmlAsync(string taskId, CancellationToken ct = default)
    {
        var raw = await Rest.JsonAsync(HttpMethod.Get, PathOf(taskId) + "/page", ct: ct);
        // Takes the first of the "html", "markdown" or "text" fields that is present.
        return J.Str(raw, "html") ?? J.Str(raw, "markdown") ?? J.Str(raw, "text");
    }

    /// <summary>GET a goal's Page — same contract as the task's.</summary>
    public async Task<string?> GetGoalPageHtmlAsync(string goalId, CancellationToken ct = default)
    {
        var raw = await Rest.JsonAsync(HttpMethod.Get, Route + "/goals/" + KanbanRest.Segment(goalId) + "/page", ct: ct);
        return J.Str(raw, "html") ?? J.Str(raw, "markdown") ?? J.Str(raw, "text");
    }

    public async Task<TodoSettings> SaveSettingsAsync(TodoSettings settings, CancellationToken ct = default)
        => await Rest.JsonAsync(HttpMethod.Put, Base + "/settings", body: settings.Wire(), ct: ct) is JsonObject o ? TodoSettings.From(o) : settings;

    public async Task<IReadOnlyList<TodoUserSection>> SaveSectionsAsync(IReadOnlyList<TodoUserSection> sections, CancellationToken ct = default)
    {
        var data = J.Arr(await Rest.JsonAsync(HttpMethod.Put, Base + "/sections", body: new JsonObject { ["sections"] = new JsonArray(sections.Select(s => (JsonNode?)s.Wire()).ToArray()) }, ct: ct), "sections")
                   ?? throw new PagesMessageException("The gateway sent lists this app can’t read.");
        var parsed = new List<TodoUserSection>();
        parsed.AddRange(data.Select(TodoUserSection.From).OfType<TodoUserSection>());
        return parsed;
    }

    /// <summary>The goals API (envelope `{ok, goal}`; detail adds `child_tasks`).</summary>
    public async Task<Goal> CreateGoalAsync(JsonObject fields, CancellationToken ct = default)
        => GoalOf(await Rest.JsonAsync(HttpMethod.Post, Route + "/goals", body: fields, ct: ct));

    public async Task<Goal> PatchGoalAsync(string goalId, int rev, JsonObject fields, CancellationToken ct = default)
    {
        // As in PatchAsync, the fields are cloned so the caller's object stays as it was, and rev
        // is set last.
        var body = (JsonObject)fields.DeepClone();
        body["rev"] = rev;
        return GoalOf(await Rest.JsonAsync(HttpMethod.Patch, Route + "/goals/" + KanbanRest.Segment(goalId), body: body, ct: ct));
    }

    public Task DeleteGoalAsync(string goalId, CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Delete, Route + "/goals/" + KanbanRest.Segment(goalId), ct: ct);

    /// <summary>Attaching is a POST of one made item; the answer is the updated task.</summary>
    public async Task<TodoTask> AttachFileAsync(string taskId, string fileName, byte[] bytes, CancellationToken ct = default)
        => TaskOf(await Rest.JsonAsync(HttpMethod.Post, PathOf(taskId) + "/attach",
            body: new JsonObject { ["kind"] = "file", ["name"] = fileName, ["data"] = Convert.ToBase64String(bytes) }, ct: ct));

    public async Task<TodoTask> AttachLinkAsync(string taskId, string title, string url, CancellationToken ct = default)
        => TaskOf(await Rest.JsonAsync(HttpMethod.Post, PathOf(taskId) + "/attach",
            body: new JsonObject { ["kind"] = "link", ["title"] = title, ["url"] = url }, ct: ct));

    public async Task<TodoTask> DetachMadeAsync(string taskId, string madeId, CancellationToken ct = default)
        => TaskOf(await Rest.JsonAsync(HttpMethod.Delete, PathOf(taskId) + "/made/" + KanbanRest.Segment(madeId), ct: ct));

    /// <summary>Standing per-task "keep it open", server-persisted so one tap quiets every future
    /// close offer.</summary>
    public async Task<TodoTask> KeepTaskOpenAsync(string taskId, CancellationToken ct = default)
        => TaskOf(await Rest.JsonAsync(HttpMethod.Post, PathOf(taskId) + "/keep-open", body: new JsonObject(), ct: ct));

    /// <summary>Answer / dismiss / snooze a close offer. The request sends exactly {action}.</summary>
    public async Task<TodoOfferAnswer> AnswerOfferAsync(string offerId, string action, CancellationToken ct = default)
        => TodoOfferAnswer.From(await Rest.JsonAsync(HttpMethod.Post, Base + "/offers/" + KanbanRest.Segment(offerId),
            body: new JsonObject { ["action"] = action }, ct: ct));

    /// <summary>The filed ideas: how many there are and what they say. [TaskIdeasPage.From] reads the
    /// envelope.</summary>
    public async Task<TaskIdeasPage> GetIdeasAsync(CancellationToken ct = default)
        => TaskIdeasPage.From(await GetIdeasJsonAsync(ct));

    /// <summary>The ideas envelope as sent, for a copy kept on disk.</summary>
    public Task<JsonNode> GetIdeasJsonAsync(CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Get, Base + "/ideas", ct: ct);

    /// <summary>What the idea sources picker can offer: the connectors set up and the bots.</summary>
    public async Task<TaskIdeasAvailableSources> GetIdeasSourcesAsync(CancellationToken ct = default)
        => TaskIdeasAvailableSources.From(await Rest.JsonAsync(HttpMethod.Get, Base + "/ideas/sources", ct: ct));

    /// <summary>Make an idea a real task through the gateway's own promote route. Returns the new task,
    /// read either from the answer itself or from its `task` field.</summary>
    public async Task<TodoTask?> AddIdeaAsync(string ideaId, bool letBotStart = false, CancellationToken ct = default)
    {
        // "start" tells the gateway whether the bot may begin the new task. The result is null
        // when neither the answer nor its "task" field reads as a task.
        var dyn = await Rest.JsonAsync(HttpMethod.Post, Base + "/ideas/" + KanbanRest.Segment(ideaId) + "/add", body: new JsonObject { ["start"] = letBotStart }, ct: ct);
        return TodoTask.From(dyn) ?? TodoTask.From(J.Get(dyn, "task"));
    }

    public Task DismissIdeaAsync(string ideaId, CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Post, Base + "/ideas/" + KanbanRest.Segment(ideaId) + "/dismiss", body: new JsonObject(), ct: ct);

    /// <summary>The one undo for both calls above.</summary>
    public Task RestoreIdeaAsync(string ideaId, CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Post, Base + "/ideas/" + KanbanRest.Segment(ideaId) + "/restore", body: new JsonObject(), ct: ct);

    public Task LookForIdeasAsync(CancellationToken ct = default)
        => Rest.JsonAsync(HttpMethod.Post, Base + "/ideas/run", body: new JsonObject(), ct: ct);

    /// <summary>
    /// A bare goal, a {goal} envelope or {detail: {goal}} is accepted, tried in that order;
    /// anything else throws.
    /// </summary>
    public static Goal GoalOf(JsonNode? json)
        => Goal.From(json) ?? Goal.From(J.Get(json, "goal")) ?? Goal.From(J.Get(J.Obj(json, "detail"), "goal"))
           ?? throw new PagesMessageException("The gateway sent a goal this app can’t read.");

    public static Goal? GoalConflict(Exception e)
    {
        // Only an HTTP 409 counts as a conflict; every other error gives null.
        if (e is not GatewayException { Code: "http", Status: 409 } g) return null;
        var body = J.Parse(g.Body ?? "");
        if (body is null) return null;
        // A 409 body that holds no readable goal gives null instead of a second exception.
        try { return GoalOf(body); } catch (PagesMessageException) { return null; }
    }

    /// <summary>Whether the plugin serves the task endpoints: GET /status carries an explicit
    /// `"tasks": true` when it does. `null` = can't tell this time; false = the status answer has no
    /// such flag or the gateway answered with an HTTP error.</summary>
    public async Task<bool?> AddOnServesTasksAsync(CancellationToken ct = default)
    {
        // The catch order matters. An HTTP error means the plugin answered and is read as false.
        // Anything else, including a timeout, a network failure or cancellation, gives null, so
        // cancelling ct never throws out of this method.
        try
        {
            // The probe is capped at 15 seconds.
            var status = await Rest.JsonAsync(HttpMethod.Get,
                Route + "/status", timeout: TimeSpan.FromSeconds(15), ct: ct);
            // A status answer without a "tasks" flag counts as no.
            return J.Bool(status, "tasks") ?? false;
        }
        catch (GatewayException g) when (g.Code == "http") { return false; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Same three shapes as GoalOf, with "task" in place of "goal".
    /// </summary>
    public static TodoTask TaskOf(JsonNode? json)
        => TodoTask.From(json) ?? TodoTask.From(J.Get(json, "task")) ?? TodoTask.From(J.Get(J.Obj(json, "detail"), "task"))
           ?? throw new PagesMessageException("The gateway sent a task this app can’t read.");

    public static TodoTask? Conflict(Exception e)
    {
        if (e is not GatewayException { Code: "http", Status: 409 } g) return null;
        // A null body is parsed as empty text; when that yields no JSON, the conflict is reported
        // as null.
        var body = J.Parse(g.Body ?? "");
        if (body is null) return null;
        try { return TaskOf(body); } catch (PagesMessageException) { return null; }
    }
}

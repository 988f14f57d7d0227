using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>
/// A **proposed todo item** the agent offers to add to the user's to-do
/// list. The user decides whether to accept or skip it.
///
/// <para>Wire shape: a simple <see cref="JsonObject"/> with a required
/// <c>title</c> and optional <c>who</c>, <c>bot</c>, <c>due</c>,
/// <c>milestone</c> and <c>notes</c>.</para>
/// </summary>
public sealed record TodoOfferTask(
    string Title,
    string? Who = null,
    string? Bot = null,
    string? Due = null,
    string? Milestone = null,
    string? Notes = null)
{
    /// <summary>The bot that would take the task: its own, else the offering bot; none for yours.</summary>
    public string? BotFor(TodoOffer offer) => Who == "me" ? null : Bot ?? offer.By;

    public static TodoOfferTask? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        var title = J.Text(n, "title");
        // An item without a title is rejected outright, whatever else it carries.
        if (title is null) return null;
        return new TodoOfferTask(title, J.Text(n, "who"), J.Text(n, "bot"), J.Text(n, "due"), J.Text(n, "milestone"), J.Text(n, "notes"));
    }
}

/// <summary>
/// A milestone the agent proposes when offering to set up a goal —
/// a checkpoint along the way. Title is required; <see cref="Due"/> is the
/// date the agent estimates for this checkpoint.
/// </summary>
public sealed record GoalOfferMilestone(string Title, string? Due = null)
{
    public static GoalOfferMilestone? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        var title = J.Text(n, "title");
        return title is null ? null : new GoalOfferMilestone(title, J.Text(n, "due"));
    }
}

/// <summary>
/// How the goal is measured — a unit, the baseline, a target, and the
/// current value. A missing current value falls back to the baseline.
/// </summary>
public sealed record GoalOfferMeasure(string Unit, double Start, double Target, double Now)
{
    public static GoalOfferMeasure? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        // Missing start and target become 0, but a missing now falls back to start, so
        // {"start":5,"target":10} gives Now 5, not 0.
        var start = J.Num(n, "start") ?? 0;
        return new GoalOfferMeasure(J.Str(n, "unit") ?? "", start,
            J.Num(n, "target") ?? 0, J.Num(n, "now") ?? start);
    }
}

/// <summary>
/// A goal **plan** the agent proposes: a name, a **why** that grounds
/// it, a date, milestones along the way, the things worth doing, and
/// how progress will be measured.
/// </summary>
public sealed record GoalPlanSetup(
    string? Name,
    string? Why,
    string? Due,
    GoalOfferMeasure? Measure,
    IReadOnlyList<GoalOfferMilestone> Milestones,
    IReadOnlyList<TodoOfferTask> Tasks,
    // What the plan is built on; an empty list is fine.
    IReadOnlyList<string> BuiltOn)
{
    public static GoalPlanSetup? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        // Elements that are not objects or lack a title are dropped rather than failing the whole
        // plan.
        var milestones = J.Arr(n, "milestones")?.Select(GoalOfferMilestone.From).OfType<GoalOfferMilestone>().ToList() ?? new List<GoalOfferMilestone>();
        var tasks = J.Arr(n, "tasks")?.Select(TodoOfferTask.From).OfType<TodoOfferTask>().ToList() ?? new List<TodoOfferTask>();
        // Entries are trimmed and blank ones dropped, so ["  a ", " "] becomes ["a"]; a missing
        // array gives an empty list, never null.
        var builtOn = J.Arr(n, "built_on")?.Select(J.AsString).OfType<string>().Select(s => s.Trim()).Where(s => s.Length > 0).ToList() ?? new List<string>();
        // "name" wins when present; "title" is only the fallback.
        var name = J.Text(n, "name") ?? J.Text(n, "title");
        var why = J.Text(n, "why");
        var due = J.Text(n, "due");
        var measure = GoalOfferMeasure.From(J.Get(n, "measure"));
        // Only the name, why, due, measure, milestones and tasks count as content, so a plan with
        // nothing but built_on entries is rejected.
        if (name is null && why is null && due is null && measure is null && milestones.Count == 0 && tasks.Count == 0) return null;
        return new GoalPlanSetup(name, why, due, measure, milestones, tasks, builtOn);
    }
}

/// <summary>
/// A command to **move** an existing task from one section to another.
///
/// <para><see cref="TaskId"/> is the required handle of the task to move;
/// <see cref="Title"/> is just the label shown for it.</para>
/// </summary>
public sealed record TodoOfferMove(string TaskId, string Title, string? FromSection, string? ToSection)
{
    public static TodoOfferMove? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        // Without task_id there is nothing to move, so the whole command is rejected; a missing
        // title becomes an empty label.
        var taskId = J.Text(n, "task_id"); if (taskId is null) return null;
        return new TodoOfferMove(taskId, J.Text(n, "title") ?? "", J.Text(n, "from"), J.Text(n, "to"));
    }
}

using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>
/// The edits the task pane and the list's menus make beyond single fields: a task's steps, its
/// due day and priority in bulk, a copy of it, a suggested title taken, and a goal's milestones
/// renamed, re-dated or moved. Each goes through the one write it amounts to.
/// </summary>
public sealed partial class TasksStore
{
    /// <summary>Custom repeat rules are offered when the gateway records structured fields.</summary>
    public bool CustomRepeatSupported => FieldsSupported;

    /// <summary>A goal's own page is served where task pages are.</summary>
    public bool GoalPagesSupported => PagesSupported && GoalsSupported;

    /// <summary>Gives each task a new due day (or none). With the time kept, a timed due keeps its
    /// clock on the new day; otherwise the day goes bare. A step carries no date, so steps come
    /// along whatever <paramref name="includeSubtasks"/> says. True when every write went.</summary>
    public async Task<bool> RescheduleAsync(IReadOnlyList<string> ids, DateTimeOffset? day, bool includeSubtasks,
        bool preserveTime, TimeZoneInfo? tz)
    {
        var zone = tz ?? TimeZoneInfo.Local;
        var all = true;
        foreach (var id in ids)
        {
            if (Find(id) is not { } task) { all = false; continue; }
            string? due = null;
            if (day is { } d)
            {
                var on = TodoDates.LocalDay(d, zone);
                due = preserveTime && TodoDates.Due(task.Due, zone) is { HasTime: true } was
                    ? TodoDates.Wire(TodoDates.StartOfDay(on, zone) + TimeZoneInfo.ConvertTime(was.Date, zone).TimeOfDay, true, zone)
                    : TodoViews.DayKey(on);
            }
            all &= await PatchAsync(id, new JsonObject { ["due"] = due });
        }
        return all;
    }

    /// <summary>Sets one priority on every task named; 0 takes it off.</summary>
    public async Task<bool> SetPriorityAsync(IReadOnlyList<string> ids, int priority)
    {
        var all = true;
        foreach (var id in ids) all &= await PatchAsync(id, new JsonObject { ["priority"] = priority });
        return all;
    }

    /// <summary>A new task with the task's title, notes, who, due, repeat, tags, list and steps
    /// (the steps open again); null when it couldn't be added.</summary>
    public Task<TodoTask?> DuplicateAsync(string id)
    {
        if (Find(id) is not { } task) return Task.FromResult<TodoTask?>(null);
        var fields = TodoWire.NewTask(task.Title, task.WhoKind, task.Bot, task.Due, task.RepeatRule, task.Prep,
            task.Notes, task.Steps.Select(s => s with { Id = TodoIds.Make(), Done = false }));
        if (task.Section is { } section) fields["section"] = section;
        if (task.Tags.Count > 0) fields["tags"] = new JsonArray([.. task.Tags.Select(t => (JsonNode)t)]);
        if (task.Priority > 0) fields["priority"] = task.Priority;
        return AddAsync(fields);
    }

    /// <summary>Takes the suggested title, unless the title changed since it was suggested.</summary>
    public Task<bool> AcceptSuggestedTitleAsync(string id, string suggested, string current)
        => Find(id) is { } task && task.Title == current
            ? PatchAsync(id, new JsonObject { ["title"] = suggested.Trim(), ["suggested_title"] = null })
            : Task.FromResult(false);

    public Task<bool> EditStepAsync(string taskId, string stepId, string title)
        => title.Trim() is { Length: > 0 } text
            ? WriteSteps(taskId, steps => steps.Select(s => s.Id == stepId ? s with { Title = text } : s).ToList())
            : Task.FromResult(false);

    /// <summary>Hands a step to "me" or "bot".</summary>
    public Task<bool> SetStepWhoAsync(string taskId, string stepId, string who)
        => WriteSteps(taskId, steps => steps.Select(s => s.Id == stepId ? s with { Who = who } : s).ToList());

    public Task<bool> DeleteStepAsync(string taskId, string stepId)
        => WriteSteps(taskId, steps => steps.Where(s => s.Id != stepId).ToList());

    /// <summary>Moves a step one place up (-1) or down (+1); at an end it stays.</summary>
    public Task<bool> MoveStepAsync(string taskId, string stepId, int offset)
        => WriteSteps(taskId, steps =>
        {
            var at = steps.FindIndex(s => s.Id == stepId);
            var to = at + offset;
            if (at < 0 || to < 0 || to >= steps.Count) return null;
            (steps[at], steps[to]) = (steps[to], steps[at]);
            return steps;
        });

    /// <summary>Puts a dragged step where another one stands.</summary>
    public Task<bool> ReorderStepAsync(string taskId, string stepId, string targetId)
        => WriteSteps(taskId, steps =>
        {
            var from = steps.FindIndex(s => s.Id == stepId);
            var to = steps.FindIndex(s => s.Id == targetId);
            if (from < 0 || to < 0 || from == to) return null;
            var step = steps[from];
            steps.RemoveAt(from);
            steps.Insert(to, step);
            return steps;
        });

    /// <summary>A step becomes a task of its own, in the same list and hands, and leaves the
    /// checklist; null when it couldn't be added.</summary>
    public async Task<TodoTask?> PromoteStepAsync(string taskId, string stepId)
    {
        if (Find(taskId) is not { } task || task.Steps.FirstOrDefault(s => s.Id == stepId) is not { } step) return null;
        var who = step.Who == "bot" && task.WhoKind != TodoWho.Me ? task.WhoKind : TodoWho.Me;
        var fields = TodoWire.NewTask(step.Title, who, task.Bot, null, null, false);
        if (task.Section is { } section) fields["section"] = section;
        if (await AddAsync(fields) is not { } made) return null;
        await DeleteStepAsync(taskId, stepId);
        return made;
    }

    /// <summary>Writes the checklist as <paramref name="change"/> makes it; a null change writes
    /// nothing.</summary>
    Task<bool> WriteSteps(string taskId, Func<List<TodoStep>, List<TodoStep>?> change)
        => Find(taskId) is { } row && change(row.Steps.ToList()) is { } steps
            ? PatchAsync(taskId, new JsonObject { ["steps"] = TodoWire.Steps(steps) })
            : Task.FromResult(false);

    /// <summary>Renames a milestone, gives it a due day, or clears its due day; null leaves a
    /// part as it is.</summary>
    public Task<bool> EditGoalMilestoneAsync(string goalId, string milestoneId, string? title, string? due, bool clearDue)
    {
        if (FindGoal(goalId) is not { } goal) return Task.FromResult(false);
        var milestones = goal.Milestones.Select(m => m.Id != milestoneId ? m : m with
        {
            Title = title?.Trim() is { Length: > 0 } t ? t : m.Title,
            Due = clearDue ? null : due ?? m.Due,
        });
        return PatchGoalAsync(goalId, new JsonObject { ["milestones"] = GoalWire.Milestones(milestones) });
    }

    /// <summary>Moves a milestone one place up (-1) or down (+1).</summary>
    public Task<bool> MoveGoalMilestoneAsync(string goalId, string milestoneId, int offset)
    {
        if (FindGoal(goalId) is not { } goal) return Task.FromResult(false);
        var list = goal.Milestones.ToList();
        var at = list.FindIndex(m => m.Id == milestoneId);
        var to = at + offset;
        if (at < 0 || to < 0 || to >= list.Count) return Task.FromResult(false);
        (list[at], list[to]) = (list[to], list[at]);
        return PatchGoalAsync(goalId, new JsonObject { ["milestones"] = GoalWire.Milestones(list) });
    }
}

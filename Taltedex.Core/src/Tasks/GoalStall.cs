using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Tasks;

/// <summary>Decides when an active goal has gone quiet enough for the card's stall word. The
/// clock is injected so tests don't sleep.</summary>
public static class GoalStall
{
    /// <summary>How long with nothing on a goal before the card starts pulling on its owner's sleeve.</summary>
    public static readonly TimeSpan Threshold = TimeSpan.FromDays(14);

    /// <summary>True when an active goal has had no evidence of life in the threshold — no check-in,
    /// none of its tasks completed or worked on, no milestone reached.</summary>
    public static bool IsStalled(Goal goal, IReadOnlyList<TodoTask> tasks, DateTimeOffset now)
    {
        // Only an active goal can stall; every other state answers false before any dates are
        // read.
        if (goal.State != GoalState.Active) return false;
        var latest = LatestActivity(goal, tasks);
        // With no dated activity at all, the goal is never called stalled. At exactly 14 days
        // since the latest moment, it counts as stalled.
        return latest is { } a && now - a >= Threshold;
    }

    /// <summary>The most recent of the goal's own moments — when it was kept, updated or created,
    /// when its number was taken, when it last stood, when it was checked in on, its milestones,
    /// and its attached tasks. Null when none of those carries a clock.</summary>
    public static DateTimeOffset? LatestActivity(Goal goal, IReadOnlyList<TodoTask> tasks)
    {
        // Entries may be null when a date is missing or gives no moment; they are dropped when the
        // latest is picked.
        var moments = new List<DateTimeOffset?>
        {
            TodoDates.Moment(goal.KeptAt), TodoDates.Moment(goal.UpdatedAt), TodoDates.Moment(goal.CreatedAt),
            TodoDates.Moment(goal.Measure?.At), TodoDates.Moment(goal.Stands?.At), TodoDates.Moment(goal.Checkin?.At),
        };
        foreach (var m in goal.Milestones)
            moments.Add(TodoDates.Moment(m.DoneAt));
        // Each task adds one moment: when it was done, or if not done, when it was updated, or
        // failing that, when it was created. A done task therefore counts from its DoneAt even if
        // it was updated later.
        foreach (var t in GoalViews.TasksOf(goal, tasks))
            moments.Add(TodoDates.Moment(t.DoneAt) ?? TodoDates.Moment(t.UpdatedAt)
                ?? TodoDates.Moment(t.CreatedAt));
        // With no moments, FirstOrDefault gives default(DateTimeOffset).
        var latest = moments.OfType<DateTimeOffset>().OrderByDescending(d => d).FirstOrDefault();
        // That default becomes null, so "no moments" reads as no clock; a real moment equal to
        // that default would read the same way.
        return latest == default ? null : latest;
    }

    /// <summary>The card's own sentence — how long the goal has been quiet and how to answer. The
    /// inactive days are floored at the threshold.</summary>
    public static string Message(Goal goal, IReadOnlyList<TodoTask> tasks, DateTimeOffset now)
    {
        var latest = LatestActivity(goal, tasks);
        // Whole days are rounded down and never shown below the threshold. Quiet for 20.7 days
        // reads "20 days"; quiet for 10 days, or with no dates at all, reads "14 days".
        int days = latest is { } l ? Math.Max((int)Threshold.TotalDays, (int)Math.Floor((now - l).TotalDays)) : (int)Threshold.TotalDays;
        return $"No activity on “{goal.Shown}” for {days} days. Keep it going, pause it for someday, or let it go.";
    }
}

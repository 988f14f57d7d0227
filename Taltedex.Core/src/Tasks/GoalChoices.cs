using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Tasks;

/// <summary>
/// One row of the Add to Goal menu.
/// </summary>
public sealed record GoalChoice(GoalChoiceKind Kind, string Title, bool Ticked, string? Goal,
    string? Milestone, IReadOnlyList<GoalChoice> Children);

/// <summary>
/// What the Add to Goal menu offers.
/// </summary>
public static class GoalChoices
{
    /// <summary>
    /// The submenu's title.
    /// </summary>
    public const string Title = "Add to Goal";

    /// <summary>
    /// Clears a task's milestone and keeps it on its goal.
    /// </summary>
    public const string NoMilestone = "No Milestone";

    /// <summary>
    /// Takes a task off its goal.
    /// </summary>
    public const string NoGoal = "No Goal";

    /// <summary>
    /// Opens a task's goal.
    /// </summary>
    public const string OpenGoal = "Open Goal";

    /// <summary>
    /// Stable id of the submenu node, so the page can open it.
    /// </summary>
    public const string MenuId = "tasks.add-to-goal";

    /// <summary>
    /// Every active goal to file a task under: one with milestones expands to
    /// No Milestone plus a row per milestone. Done milestones appear only when
    /// the task is already on them. No Goal and Open Goal follow when the task
    /// has a goal. Null when goals are unsupported or nothing is offered.
    /// </summary>
    public static IReadOnlyList<GoalChoice>? Menu(TodoTask task, IEnumerable<Goal> goals,
        bool goalsSupported)
    {
        if (!goalsSupported)
        {
            return null;
        }

        var menu = new List<GoalChoice>();
        foreach (var goal in GoalViews.Groups(goals).Active)
        {
            // Whether the task is already filed under this goal; every tick below depends on it.
            var here = task.Goal == goal.Id;
            if (goal.Milestones.Count == 0)
            {
                // A goal without milestones is a single leaf row, ticked when the task is on it.
                menu.Add(new GoalChoice(GoalChoiceKind.Goal, goal.Title, here, goal.Id, null, Array.Empty<GoalChoice>()));
                continue;
            }

            // No Milestone always leads the submenu, ticked only when the task is on this goal
            // with no milestone.
            var children = new List<GoalChoice>
            {
                new(GoalChoiceKind.NoMilestone, NoMilestone, here && task.Milestone == null, goal.Id, null,
                    Array.Empty<GoalChoice>()),
            };
            // Done milestones stay only while the task sits on one, so its current filing still
            // shows.
            children.AddRange(goal.Milestones
                .Where(m => !m.Done || task.Milestone == m.Id)
                .Select(m => new GoalChoice(GoalChoiceKind.Milestone, m.Title, here && task.Milestone == m.Id,
                    goal.Id, m.Id, Array.Empty<GoalChoice>())));
            // The parent row is never ticked; the tick lives on one of its children.
            menu.Add(new GoalChoice(GoalChoiceKind.Goal, goal.Title, false, goal.Id, null, children));
        }
        if (task.Goal != null)
        {
            menu.Add(new GoalChoice(GoalChoiceKind.NoGoal, NoGoal, false, null, null, Array.Empty<GoalChoice>()));
            menu.Add(new GoalChoice(GoalChoiceKind.OpenGoal, OpenGoal, false, task.Goal, null, Array.Empty<GoalChoice>()));
        }

        // An empty menu (no active goals and no goal on the task) becomes null, so no submenu is
        // shown.
        return menu.Count == 0 ? null : menu;
    }
}

/*
 * Builds the wording and menu entries for the goal popover. GoalMenuItem pairs a title with an
 * optional RPC method, a destructive flag and an optional GoalConfirm prompt. Menu picks its
 * entries from the goal's status and wait barrier, and attaches the ClearGoal prompt to the
 * destructive clear entry. RemoveCriterion builds a prompt for one criterion that quotes a
 * shortened copy of its text.
 */
using System.Collections.Generic;

namespace Taltedex.Core.Activity;

/// <summary>One entry in the goal menu, with an optional RPC method and confirmation.</summary>
public sealed record GoalMenuItem(
    string Title,
    string? Action,
    bool Destructive = false,
    GoalConfirm? Confirm = null);

/// <summary>Wording for a confirmation prompt.</summary>
public sealed record GoalConfirm(string Title, string Message, string Action);

/// <summary>Goal menus, confirmation copy, and read-only details.</summary>
public static class GoalWords
{
    /// <summary>
    /// ViewDetails and AddCriterion also serve as the titles of the matching Menu entries, which
    /// carry no RPC method.
    /// </summary>
    public const string ViewDetails = "View Details";
    public const string AddCriterion = "Add Criterion";
    public const string ClearAllCriteria = "Clear All Criteria";
    public const string CriterionPlaceholder = "Enter criterion text…";
    public const string DetailsTitle = "Goal Details";

    /// <summary>Section heading with the criterion count.</summary>
    public static string CriteriaHeader(int count) => $"Criteria · {count}";

    /// <summary>Destructive confirmation for removing one criterion by number.</summary>
    public static GoalConfirm RemoveCriterion(GoalSnapshot goal, int index)
    {
        // The index is 1-based. An index outside the list gives empty text, so the prompt falls
        // back to generic wording instead of throwing. For example, index 3 with two subgoals
        // gives "".
        var text = index >= 1 && index <= goal.Subgoals.Count
            ? goal.Subgoals[index - 1].Trim()
            : "";
        // Text longer than 80 by ActivityJson.Length is cut to its 80-length prefix plus an
        // ellipsis. Shorter text is quoted whole.
        var preview = ActivityJson.Length(text) > 80 ? ActivityJson.Prefix(text, 80) + "…" : text;
        return new GoalConfirm(
            $"Remove Criterion {index}?",
            preview.Length == 0
                ? "It is removed from this goal."
                : $"“{preview}” is removed from this goal.",
            $"Remove Criterion {index}");
    }

    /// <summary>Menu shown from the goal popover.</summary>
    public static List<GoalMenuItem> Menu(GoalSnapshot goal)
    {
        // Entries appear in the order of the checks below.
        var items = new List<GoalMenuItem>();
        if (ControlRules.HasDetails(goal))
        {
            items.Add(new GoalMenuItem(ViewDetails, null));
        }

        if (goal.Status != GoalStatus.Done)
        {
            items.Add(new GoalMenuItem(AddCriterion, null));
        }

        // A wait barrier takes precedence over status, offering both resume-now and pause. Without
        // one, only Active gets pause and only Paused gets resume, so Done gets neither.
        if (goal.WaitBarrier is not null)
        {
            items.Add(new GoalMenuItem("Resume Now", "goal.unwait"));
            items.Add(new GoalMenuItem("Pause Goal", "goal.pause"));
        }
        else if (goal.Status == GoalStatus.Active)
        {
            items.Add(new GoalMenuItem("Pause Goal", "goal.pause"));
        }
        else if (goal.Status == GoalStatus.Paused)
        {
            items.Add(new GoalMenuItem("Resume Goal", "goal.resume"));
        }

        if (goal.Status == GoalStatus.Done)
        {
            items.Add(new GoalMenuItem("Hide Goal", null));
        }

        // Clear Goal is added in every case, always last, and is the only entry marked
        // destructive.
        items.Add(new GoalMenuItem("Clear Goal", "goal.clear", true, ClearGoal));
        return items;
    }

    /// <summary>Destructive confirmation for clearing the goal.</summary>
    public static readonly GoalConfirm ClearGoal = new(
        "Clear Goal?",
        "The goal and its criteria are removed. This can’t be undone.",
        "Clear Goal");

    /// <summary>Destructive confirmation for clearing all criteria.</summary>
    public static readonly GoalConfirm ClearCriteria = new(
        "Clear All Criteria?",
        "Every criterion is removed from this goal.",
        "Clear All Criteria");
}

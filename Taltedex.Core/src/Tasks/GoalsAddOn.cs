using System.Collections.Generic;

namespace Taltedex.Core.Tasks;

/// <summary>
/// What the Goals view says, draws and offers while the PC's IxdaZo add-on is
/// too old: the card that tells you to update it, its button label, the Add
/// menu's, and the New Goal / New Task split.
/// </summary>
public static class GoalsAddOn
{
    /// <summary>
    /// The empty state's title.
    /// </summary>
    public const string StateTitle = "Goals Need a Newer Add-on";

    /// <summary>
    /// The card's button and the Add menu's first entry.
    /// </summary>
    public const string UpdateButton = "Update Add-on";

    /// <summary>
    /// The button while the update runs.
    /// </summary>
    public const string UpdatingButton = "Updating…";

    /// <summary>
    /// Stable id of the card, so the page knows it is on screen.
    /// </summary>
    public const string StateId = "goals.need-addon";

    /// <summary>
    /// The card's line, named by where the add-on lives.
    /// </summary>
    public static string StateText(string host) =>
        $"Update {"IxdaZo Add-on"} on {host} to set goals, milestones and the tasks under them.";

    /// <summary>
    /// True when the list is open, the add-on is behind and goals are unsupported.
    /// </summary>
    public static bool NeedsAddOn(bool hasList, bool needsAddOn, bool goalsSupported) =>
        hasList && needsAddOn && !goalsSupported;

    /// <summary>
    /// The Goals pill: until the add-on lands it asks to update rather than counting
    /// goals the screen can't show.
    /// </summary>
    public static (bool Available, int? Count) Pill(bool goalsSupported, bool goalsNeedAddOn,
        IEnumerable<Goal> goals) =>
        goalsSupported ? (true, GoalViews.ActiveCount(goals)) :
        goalsNeedAddOn ? (true, null) : (false, null);

    /// <summary>
    /// Its name, with its count when it has one.
    /// </summary>
    public static string PillName(int? count) => TasksCopy.PillName("Goals", count);

    /// <summary>
    /// True when Goals is showing but goals are unsupported and no add-on update
    /// would help, so the view steps back to Tasks.
    /// </summary>
    public static bool FallsBack(TodoView view, bool goalsSupported, bool goalsNeedAddOn) =>
        view == TodoView.Goals && !goalsSupported && !goalsNeedAddOn;

    /// <summary>
    /// True when the Tasks ⇄ Goals switch should sit off: on the Goals screen,
    /// while not searching, when goals are unsupported.
    /// </summary>
    public static bool Locked(TodoView view, bool searching, bool goalsSupported) =>
        view == TodoView.Goals && !searching && !goalsSupported;

    /// <summary>
    /// The Add button's text: New Task outside Goals, Update Add-on when the add-on
    /// is behind, else New Goal.
    /// </summary>
    public static string AddLabel(TodoView view, bool goalsNeedAddOn) =>
        view != TodoView.Goals ? "New Task" :
        goalsNeedAddOn ? UpdateButton : "New Goal";

    /// <summary>
    /// What Add does. Tasks and search always make a task; on Goals it updates the
    /// add-on when that is behind, else makes a goal where goals are supported and
    /// a task where not.
    /// </summary>
    public static GoalsAddAction AddAction(TodoView view, bool searching, bool goalsSupported, bool goalsNeedAddOn) =>
        view != TodoView.Goals || searching ? GoalsAddAction.NewTask :
        goalsNeedAddOn ? GoalsAddAction.UpdateAddOn :
        goalsSupported ? GoalsAddAction.NewGoal : GoalsAddAction.NewTask;
}

namespace Taltedex.Core.Tasks;

/// <summary>
/// The words a person reads on the Tasks page.
/// One voice, and one word for each thing: "Give to <bot>" is the bot's generic word for a
/// hand-off; "assign" and "dispatch" stay out of sight.
/// This is the Grammar's job (docs/interface-plan.md · Grammar).
/// </summary>
public static class TasksCopy
{
    /// <summary>
    /// This heading is the one string in the file that reads as "need a newer add-on", so it
    /// differs from UpdateAddOn, which is the button wording.
    /// </summary>
    public const string GoalsNeedAddOn = "Goals Need a Newer Add-on";

    public const string Title = "Tasks";
    public const string SearchPlaceholder = "Search Tasks";
    public const string NewTask = "New Task";

    // Groups (docs/migration.md): the lists that replace the old tab bar. Today and Upcoming are
    // the day split the spec fixes — Today is the day from midnight; Upcoming is everything after.
    public const string Today = "Today";
    public const string Upcoming = "Upcoming";
    // The plain list — everything with no date.
    public const string Inbox = "Inbox";
    public const string Bots = "Bots";

    public const string NoTasks = "No Tasks";
    public const string NothingText = "Add what you need to do. Bots add tasks from your chats too, and get their part ready for you.";

    public const string CouldNotLoad = "Couldn’t Load Tasks";
    public const string UpdateAddOn = "Update the Add-on";
    public const string AddOnName = "IxdaZo Add-on";
    public static string UpdateAddOnText(string host)
        => $"Tasks needs {AddOnName} 0.9.32 or later on {host}.";
    public const string TryAgain = "Try Again";

    public const string OpenTask = "Open Task";
    public const string MarkDone = "Mark Done";
    public const string MarkNotDone = "Mark Not Done";
    public const string MoveTo = "Move To";
    public const string NoList = "No List";
    public const string Delete = "Delete";
    public const string DeleteTask = "Delete Task";
    public const string Cancel = "Cancel";
    public const string Untitled = "Untitled Task";
    public const string DeleteMessage = "It goes from the list for you and your bots.";
    public const string ThisTaskWasDeleted = "This task was deleted.";
    /// <summary>
    /// The title sits between curly quotes as given, so an empty title gives "Delete “”?". Untitled
    /// is a separate constant and is not applied here.
    /// </summary>
    public static string DeleteTitle(string title) => "Delete “" + title + "”?";

    public const string NoDate = "No date";
    public const string NoDueDate = "No Due Date";
    public const string ChooseDate = "Choose Date…";
    public const string Tomorrow = "Tomorrow";
    public const string NextWeek = "Next Week";
    // "Give to <bot>" — the bot's own generic word for a hand-off (interface-plan.md · Grammar).
    public static string GiveTo(string bot) => "Give to " + bot;
    public static string Added(string title) => "Added “" + title + "”";
    public static string StartsRightAway(string bot) => bot + "’s chat opens and it starts on the task right away.";

    /// <summary>
    /// The reason follows after one space, so it should be a whole sentence, such as the failure
    /// lines below. CouldNotSave(CheckConnection) gives "Couldn’t save the change. Check your
    /// connection, then try again."
    /// </summary>
    public static string CouldNotAdd(string reason) => "Couldn’t add the task. " + reason;
    public static string CouldNotSave(string reason) => "Couldn’t save the change. " + reason;
    public static string CouldNotDelete(string reason) => "Couldn’t delete the task. " + reason;
    public static string CouldNotSaveSettings(string reason) => "Couldn’t save Tasks settings. " + reason;

    public const string Assign = "Assign";
    public const string JustMe = "Just Me";
    public const string WithMe = "With Me";
    public const string ByItself = "By Itself";              // the task's coordination word
    public const string You = "You";
    public const string Notes = "Notes";
    public const string Steps = "Steps";
    public const string AddStep = "Add step";
    public const string DeleteStep = "Delete Step";
    public const string PlusNotes = "+ Notes";
    public const string PlusRepeat = "+ Repeat";
    public const string PlusPriority = "+ Priority";
    public const string PlusTags = "+ Tags";
    public const string NoPriority = "No Priority";
    public const string DontRepeat = "Don’t Repeat";
    public const string Done = "Done";

    // The task sheet.
    public const string Save = "Save";
    public const string Add = "Add";
    public const string WhatNeedsToBeDone = "What needs to be done?";
    public const string TaskTitle = "Task title";
    public const string WhosInvolved = "Who's involved";
    public const string WorkTogether = "Work together";
    public const string Details = "Details";
    public const string DetailsFooter = "Notes, date, priority and list";
    public const string Date = "Date";
    public const string Priority = "Priority";
    public const string List = "List";

    // What a failed change means, in words a person uses.
    public const string CheckConnection = "Check your connection, then try again.";
    /// <summary>
    /// Each of these lines is a complete sentence with its own full stop, so it can be the reason
    /// passed to the CouldNot… texts.
    /// </summary>
    public const string StillBeingAdded = "This task is still being added. Try again in a moment.";
    public const string ChangedElsewhere = "This task changed somewhere else. Showing the latest.";
    public const string DeletedElsewhere = "This task was deleted somewhere else.";

    // A drawer card's detail: the count, or nothing; and its name, with the count when there is one.
    public static string PillDetail(int? count)
        => count is > 0 ? count.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Counts at or below zero, or null, give the bare title. ("Today", 1) gives "Today, 1 task"
    /// and ("Today", 3) gives "Today, 3 tasks".
    /// </summary>
    public static string PillName(string title, int? count)
        => count is > 0 ? $"{title}, {count.Value} {(count.Value == 1 ? "task" : "tasks")}" : title;
}

namespace Taltedex.Core.Kanban;

/// <summary>
/// Every word of copy the Kanban board and task detail draw, owned here so the desktop, web, phone, glass and
/// character-cell shells can’t drift apart. American English: titles and buttons in title case, sentences and
/// help in sentence case. The literal strings first, then the few small functions that put a title, a name or a
/// count into the sentences around them.
/// </summary>
public static class KanbanCopy
{
    // The board.
    public const string Title = "Kanban";
    /// <summary>
    /// A field placeholder, so it follows the title-case rule for titles rather than sentence case.
    /// </summary>
    public const string SearchPlaceholder = "Search Tasks";

    /// <summary>The help entry that explains Kanban, drawn exactly the way Usage and the other help entries draw.</summary>
    public const string HowKanbanWorks = "How Kanban Works";

    /// <summary>The primary new-task action, drawn wherever the board lets you add one.</summary>
    public const string NewTask = "New Task";

    /// <summary>The menu item that carries the same action, reading as the ellipsis means it opens something to finish.</summary>
    public const string NewTaskEllipsis = "New Task…";
    /// <summary>
    /// Sentence case, unlike NoTasksYet below, which is drawn as a title with NoTasksYetHelp under
    /// it.
    /// </summary>
    public const string NoTasks = "No tasks";
    public const string NoTasksYet = "No Tasks Yet";
    public const string NoTasksYetHelp = "Tasks you and your bots add to this board show here.";
    public const string CouldNotLoadBoard = "Couldn’t Load the Board";
    public const string TryAgain = "Try Again";
    public const string Trying = "Trying…";
    public const string Loading = "Loading…";
    /// <summary>
    /// Two sentences, so sentence case and a full stop. The board keeps showing the saved tasks
    /// rather than emptying.
    /// </summary>
    public const string CouldNotRefresh = "Couldn’t refresh. Showing what was saved.";

    /// <summary>The boards menu title, where the board offers more than the one.</summary>
    public const string Boards = "Boards";

    // Task-card context menu (GlassLandscapeKanban · PortraitKanban).
    public const string OpenTask = "Open Task";
    public const string MoveTo = "Move To";
    public const string AssignTo = "Assign To";
    public const string Archive = "Archive";
    /// <summary>
    /// The ellipsis marks that it opens the DeleteThisTask confirmation before anything is deleted.
    /// </summary>
    public const string DeleteTaskEllipsis = "Delete Task…";

    /// <summary>The confirmation title, and the confirm button every shell draws the same.</summary>
    public const string DeleteThisTask = "Delete This Task?";
    public const string DeleteTask = "Delete Task";
    public const string Delete = "Delete";
    public const string Cancel = "Cancel";

    /// <summary>The delete confirmation message, the same sentence in every shell.</summary>
    public static string DeleteMessage(string title) =>
        "“" + title + "” is deleted for every bot and device. This can’t be undone.";

    // The toolbar filter.
    public const string Archived = "Archived";
    public const string ArchivedDetail = "Archived tasks are on the desktop board.";
    public const string Undo = "Undo";
    public const string TryAnotherWord = "Try another word.";

    /// <summary>
    /// The query sits inside curly quotes as passed in. JobBlueprintPicker.List builds the same
    /// wording on its own, so changing one won't change the other.
    /// </summary>
    public static string NoResults(string query) => "No Results for “" + query + "”";

    /// <summary>“3 tasks” / “1 task”.</summary>
    public static string TaskCount(int total) => $"{total} {(total == 1 ? "task" : "tasks")}";

    /// <summary>“Rook is working on it”, or “A bot is working on it” when no one is assigned.</summary>
    public static string WorkingOnIt(string? bot) => bot is null ? "A bot is working on it" : bot + " is working on it";

    /// <summary>The running panel under the title – “3 min so far”, or “Started just now” when there’s no age yet.</summary>
    public static string SoFar(string running) => running.Length > 0 ? running + " so far" : StartedJustNow;

    /// <summary>The segment title with its comment count – “Comments 3”, plain when there are none.</summary>
    public static string CommentsTab(int count) => count != 0 ? "Comments " + count : Comments;

    // Task detail.
    public const string AboutIntro = "You don’t run the tasks; your bots do. Put a task in Ready with someone assigned and that bot picks it up within a minute.";
    /// <summary>
    /// The hyphen in "Right‑click" is a non-breaking one, so the word never splits across two
    /// lines.
    /// </summary>
    public const string AboutGestures = "Right‑click a task for Move To, Assign To and Delete.";
    public const string Task = "Task";
    public const string CloseTask = "Close Task";
    public const string More = "More";
    public const string CopyTitle = "Copy Title";
    /// <summary>
    /// Copied takes the thing copied, so copying the ID reads "Copied Task ID".
    /// </summary>
    public const string CopyTaskId = "Copy Task ID";

    /// <summary>“Copied Title”.</summary>
    public static string Copied(string what) => "Copied " + what;

    public const string CouldNotLoadTask = "Couldn’t Load This Task";
    public const string CheckConnection = "Check your connection, then try again.";
    /// <summary>
    /// The failure text follows a full stop and a space, so it should read as its own sentence:
    /// "Couldn't Add the Task. " + failure.
    /// </summary>
    public static string CouldNotAdd(string failure) => "Couldn’t Add the Task. " + failure;
    public const string WaitingOn = "Waiting On";
    public const string HoldingUp = "Holding Up";
    public const string Result = "Result";
    public const string LatestUpdate = "Latest Update";
    public const string LastError = "Last Error";
    public const string Attachments = "Attachments";
    public const string AttachmentsFooter = "Files you add here go to the bot with the task.";
    public const string AddAttachment = "Add Attachment";
    public const string ChooseFile = "Choose File";
    public const string PhotoLibrary = "Photo Library";
    public const string Adding = "Adding…";
    public const string AttachmentAdded = "Attachment Added";
    public const string EstimateEffort = "Estimate Effort";
    public const string Estimating = "Estimating…";
    public const string EstimateFooter = "Asks a model for a rough size of the work.";
    public const string Details = "Details";
    public const string Created = "Created";
    public const string CreatedBy = "Created By";
    public const string Finished = "Finished";
    public const string FailedRuns = "Failed Runs in a Row";
    public const string Model = "Model";
    public const string BotsOwnModel = "The bot’s own";
    public const string Workspace = "Workspace";
    public const string TaskId = "Task ID";
    public const string Description = "Description";
    public const string AddDescription = "Add a Description";
    public const string Edit = "Edit";
    public const string Save = "Save";
    /// <summary>
    /// CommentsTab shows this bare word when the count is zero.
    /// </summary>
    public const string Comments = "Comments";
    public const string Activity = "Activity";
    public const string Runs = "Runs";
    public const string Log = "Log";
    public const string CommentsFooter = "Comments are part of what the bot reads when it picks this up.";
    /// <summary>
    /// The footer used while the bot is running, in place of CommentsFooter.
    /// </summary>
    public const string CommentsFooterRunning = "The bot reads new comments while it works.";
    public const string AddComment = "Add a comment";
    public const string MessageWorker = "Message the bot working on this";
    public const string PostAndStartOver = "Post and Start Over";
    public const string NotePosted = "Note posted. The task starts again with it.";
    public const string You = "You";
    public const string Moving = "Moving…";
    public const string AssignedTo = "Assigned To";
    public const string Priority = "Priority";
    /// <summary>
    /// The middle dot joins the menu title to its rule, matching PriorityPrompt and
    /// HigherGoesFirst.
    /// </summary>
    public const string PriorityMenu = "Priority · Higher Goes First";
    public const string OtherNumber = "Other Number…";
    public const string PriorityPrompt = "Higher numbers are picked up first.";
    /// <summary>
    /// Worded around the rule the priority field keeps: a whole number, 0 or more.
    /// </summary>
    public const string PriorityWhole = "Priority is a whole number, 0 or more";
    public const string Set = "Set";
    public const string None = "None";
    /// <summary>
    /// SoFar falls back to this when the running age is empty.
    /// </summary>
    public const string StartedJustNow = "Started just now";
    public const string BlockedDetail = "The bot stopped and is waiting. Add a comment with what it needs, then unblock it.";
    public const string WontRunYet = "Won’t Run Yet";
    /// <summary>
    /// The detail-page form of the card's "No one assigned, won't run" bit. Both appear when a
    /// ready task has no assignee and the board has no default bot.
    /// </summary>
    public const string WontRunDetail = "No one is assigned and this board has no default bot. Assign it to a bot below.";
    public const string ShowMore = "Show More";
    public const string ShowLess = "Show Less";

    // Compose a new task.
    public const string Add = "Add";
    public const string WhatNeedsDoing = "What needs doing?";
    public const string DetailsOptional = "Details (optional)";
    public const string WhoDoesIt = "Who Does It";
    public const string NoOneYet = "No One Yet";
    public const string WaitsUntilAssigned = "The task waits until you assign it.";
    public const string StartIn = "Start In";
    public const string MoreOptions = "More Options";
    public const string HigherGoesFirst = "Higher goes first.";
    public const string Skills = "Skills";
    /// <summary>
    /// Example skills written the way SkillsHelp asks: separated by commas.
    /// </summary>
    public const string SkillsPlaceholder = "translation, github";
    public const string SkillsHelp = "Skills the bot loads for this task, separated by commas.";
    public const string GoalMode = "Goal Mode";
    public const string GoalModeHelp = "The bot keeps working until a judge agrees the task is done.";
    /// <summary>
    /// The compose form sets neither workspace nor model, which is why this note sends people to
    /// the desktop board.
    /// </summary>
    public const string BoardSettingsNote = "The task uses this board’s workspace and the bot’s own model. Change those on the desktop board.";
}

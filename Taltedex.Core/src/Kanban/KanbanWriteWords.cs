namespace Taltedex.Core.Kanban;

/// <summary>
/// The few words and action keys the whole Kanban surface reuses. Each shell owns the wording of its own
/// messages, but it must keep the key the page’s command endpoint expects.
/// </summary>
public static class KanbanWriteWords
{
    /// <summary>The action key that un-archives a task.</summary>
    public const string UndoArchive = "unarchive";
    /// <summary>
    /// The action key that starts a task again. FailureTitle matches on this constant, so changing
    /// the value changes both the key sent and the key that gets its title.
    /// </summary>
    public const string Restart = "restart";

    /// <summary>The title on every page when a change could not be saved and no more specific one applies.</summary>
    public const string FallbackTitle = "Couldn’t Save the Change";

    /// <summary>
    /// The title for a change that could not be saved, by its API action key; null for any other key, so the
    /// caller falls back to <see cref="FallbackTitle"/>.
    /// </summary>
    public static string? FailureTitle(string key) => key switch
    {
        "move" => "Couldn’t Move the Task",
        "assign" => "Couldn’t Assign the Task",
        "priority" => "Couldn’t Set the Priority",
        "body" => "Couldn’t Save the Description",
        "comment" or "requeue" => "Couldn’t Post the Comment",
        Restart => "Couldn’t Start the Task Again",
        "archive" => "Couldn’t Archive the Task",
        UndoArchive => "Couldn’t Undo the Archive",
        "delete" => "Couldn’t Delete the Task",
        _ => null
    };
}

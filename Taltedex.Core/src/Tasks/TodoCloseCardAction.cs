/*
 * Lists what closing a To-Do AI card can lead to once its animation ends; the shell maps each
 * outcome to its own message calls.
 */
namespace Taltedex.Core.Tasks;

/// <summary>The three things closing a To-Do AI card can do, once the close animation is done --
/// the shell turns these into its own AddTodoAiMessage/UpdateTodoAiOperation/RemoveTodoAiOperation
/// calls; nothing here constructs message text itself.</summary>
public enum TodoCloseCardAction
{
    /// <summary>
    /// Ends the card as finished, with no live follow-up left to keep it open or running.
    /// </summary>
    MarkDone,
    /// <summary><c>appendContinuationMessage</c>: a live queued follow-up replaces the frozen mapping.</summary>
    KeepOpen,
    /// <summary><c>restoreRunningCard</c>: the live queued follow-up appended after the frozen snapshot
    /// keeps the block running instead of pretending work is done.</summary>
    Reopen
}

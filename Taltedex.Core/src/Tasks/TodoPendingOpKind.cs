/*
 * Enumerates the writes a to-do pending op can carry, matching the kinds the desktop drain
 * dispatches on. Each kind fixes its own payload shape: a full new task, an id plus only the
 * changed fields, a whole replacement section list, or an answer to a queued clarifying question.
 * Adding a kind here also needs a matching branch in that drain.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>What kind of write a pending op represents. Closed on purpose -- the desktop's
/// drain (<c>_drainTodoPendingOps</c> in tasks-todo.js) dispatches on exactly these.</summary>
public enum TodoPendingOpKind
{
    /// <summary>Queue a brand-new task. Payload is the full title/body/sections object.</summary>
    Add,
    /// <summary>Patch any subset of a task's title/body/done. Payload carries an <c>id</c>
    /// plus only the fields being changed.</summary>
    Patch,
    Delete,
    /// <summary>Replace a task's section grid wholesale -- payload's <c>sections</c> list, not
    /// a positional row patch (the daemon's own todo_tasks command rejects anything but a full
    /// replacement).</summary>
    SaveSections,
    /// <summary>Answer a queued AI clarifying question, committing the result as its own
    /// independent pending op -- the question is already answered on screen (collapsed to
    /// a compact prompt), so unlike an add/edit it has no card left to keep alive.</summary>
    AnswerOffer
}

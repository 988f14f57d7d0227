using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Taltedex.Core.Kanban;

/// <summary>
/// The state of the new-task sheet. Imports nothing of any UI toolkit.
/// </summary>
public sealed class KanbanNewTaskDraft
{
    /// <summary>
    /// Why the sheet is closing: dismissed, or another number was pressed.
    /// </summary>
    public enum CloseReason { Dismiss, OtherNumber }

    /// <summary>
    /// Title, Details and Skills start empty, so a fresh draft has no changes. The prefilled Who
    /// and Start never count as changes.
    /// </summary>
    public KanbanNewTaskDraft(string board, string who, string start)
    {
        Board   = board;
        Title   = "";
        Details = "";
        Who     = who;
        Start   = start;
        Skills  = "";
    }

    public string Board   { get; }
    public string Title   { get; set; }
    public string Details { get; set; }
    public string Who     { get; set; }
    public string Start   { get; set; }
    public int    Priority { get; set; }
    public string Skills  { get; set; }
    public bool   GoalMode { get; set; }

    public bool Saving  { get; private set; }
    public string? Failure { get; private set; }

    // Only written words count as changes; priority and goal mode alone do not.
    public bool HasChanges =>
        (Title + Details + Skills).Trim().Length > 0;

    // Closing while saving holds; pressing another number always closes; otherwise the
    // student is asked only when something written would be lost.
    public CloseDecision Close(CloseReason reason)
    {
        // Holding while saving comes first, even when another number was pressed.
        if (Saving)                              return CloseDecision.Hold;
        if (reason == CloseReason.OtherNumber)   return CloseDecision.Close;
        if (!HasChanges)                         return CloseDecision.Close;
        return CloseDecision.AskToDiscard;
    }

    /// <summary>The student's answer to losing what they wrote.</summary>
    public bool ConfirmDiscard(bool discardChosen) => discardChosen && !Saving;

    public enum CloseDecision { Close, AskToDiscard, Hold }

    public const string DiscardTitle   = "Discard Changes?";
    public const string DiscardConfirm = "Discard Changes";
    public const string DiscardKeep    = "Keep Editing";

    /// <summary>
    /// "a, ,b," gives ["a", "b"], and an empty Skills gives an empty list.
    /// </summary>
    public IReadOnlyList<string> SkillList => Skills.Split(',')
        .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    /// <summary>
    /// A title of only spaces cannot be added.
    /// </summary>
    public bool CanAdd => Title.Trim().Length > 0 && !Saving;

    /// <summary>
    /// Creates the task once, straight through. While Saving no second Add can start; a
    /// failure keeps its reason in Failure and leaves Add enabled again.
    /// </summary>
    public async Task<(AddResult Result, string Uploads)> AddAsync(
        Func<KanbanNewTaskDraft, Task<string>> create,
        Func<Exception, string> reason)
    {
        // Uploads is null unless Result is Added, so check Result before using it.
        if (!CanAdd) return (AddResult.Ignored, null!);
        // Saving is set before the first await, so a second AddAsync started meanwhile sees CanAdd
        // false and is Ignored. The old Failure is cleared so it does not outlive a retry.
        Saving  = true;
        Failure = null;
        try
        {
            var uploads = await create(this);
            return (AddResult.Added, uploads);
        }
        catch (Exception e)
        {
            // reason runs while Saving is still true. The finally block clears it afterwards on
            // every path.
            Failure = reason(e);
            return (AddResult.Failed, null!);
        }
        finally { Saving = false; }
    }

    /// <summary>The one way a task is turned into the store's write.</summary>
    public Task<(AddResult Result, string Uploads)> AddAsync(KanbanStore store) =>
        AddAsync(
            d => store.CreateAsync(d.Title, d.Details, d.Who.Length == 0 ? null : d.Who,
                d.Priority, d.SkillList, d.Start, d.GoalMode, d.Board),
            KanbanRest.Reason);

    public enum AddResult { Added, Failed, Ignored }
}

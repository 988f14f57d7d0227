namespace Taltedex.Core.Tasks;

/// <summary>What a task's close card shows right now, derived from the task and what this session
/// already did (the locally-done flag covers the gap where the task still reads open).</summary>
public static class TodoCloseCards
{
    /// <param name="locallyReopened">The user reopened the task here — the card shows as reopened
    /// while the task reads open.</param>
    public static TodoCloseCardState StateOf(TodoTask? task, bool locallyMarkedDone = false, bool locallyKept = false, bool locallyReopened = false)
    {
        // A missing task means the card is gone, whatever this session did.
        if (task == null) return TodoCloseCardState.Gone;
        if (locallyReopened && !task.IsDone) return TodoCloseCardState.Reopened;
        // A done task shows as Done only if this session closed it; otherwise it shows as Settled.
        if (task.IsDone) return locallyMarkedDone ? TodoCloseCardState.Done : TodoCloseCardState.Settled;
        if (locallyKept || task.Offer?.Kept == true) return TodoCloseCardState.Kept;
        // A task without any offer has nothing to answer, so it shows as Settled.
        return task.Offer is { Kept: false } ? TodoCloseCardState.Waiting : TodoCloseCardState.Settled;
    }
}

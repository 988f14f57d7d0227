namespace Taltedex.Core.Composer;

public enum EmptyReturn
{
    /// <summary>Nothing queued, parked, or not allowed to act: a plain empty send, the original path.</summary>
    Nothing,
    /// <summary>Idle with messages waiting: send the next queued message.</summary>
    SendNext,
    /// <summary>Streaming with messages waiting: the head goes now, the "Send Queued Message Now" send.</summary>
    SendNowHead
}

/// <summary>
/// THE decision, pure so a test covers every combination.
/// </summary>
public static class EmptyReturnRule
{
    /// <summary>
    /// One rule for every Enter path (acted on through <c>ComposerQueue.EmptyReturnNow</c>): a queue waiting
    /// outranks a stray empty Enter, sending the head when idle and sending it now while a reply runs.
    /// <paramref name="canAct"/> is the caller's own affordance check.
    /// </summary>
    public static EmptyReturn Decide(bool running, int waiting, bool paused, bool canAct)
    {
        // Vetoes win before running is considered. Decide(true, 2, false, true) gives SendNowHead,
        // and Decide(false, 2, true, true) gives Nothing.
        if (!canAct || waiting <= 0 || paused) return EmptyReturn.Nothing;
        return running ? EmptyReturn.SendNowHead : EmptyReturn.SendNext;
    }
}

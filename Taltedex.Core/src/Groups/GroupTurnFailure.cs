namespace Taltedex.Core.Groups;

/// <summary>How a member's turn failed; <see cref="GroupTurnException.Reason"/> words it.</summary>
public enum GroupTurnFailure
{
    /// <summary>The prompt never reached the member's session.</summary>
    NotSent,
    /// <summary>The member's session could not be checked, so no new one was started.</summary>
    Check,
    Failed,
    TimedOut,
    Cancelled
}

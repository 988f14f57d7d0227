namespace Taltedex.Core.Groups;

/// <summary>What one <see cref="GroupActivityEvent"/> records; <see cref="GroupRowWords.Activity"/>
/// words each.</summary>
public enum GroupActivityKind
{
    /// <summary>The user's message was queued for a round.</summary>
    Queued,
    Working,
    Replied,
    Passed,
    TimedOut,
    Failed,
    Succeeded,
    /// <summary>A newer message interrupted the turn.</summary>
    Cancelled,
    Settled,
    Capped,
    /// <summary>A late reply was collected.</summary>
    Delivered,
    Held,
    /// <summary>The user stopped the room.</summary>
    Stopped
}

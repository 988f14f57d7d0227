namespace Taltedex.Core.Voice;

/// <summary>
/// Immutable snapshot of a press-and-hold memo recording gesture.
/// </summary>
public sealed record MemoGestureState
{
    /// <summary>
    /// Shared start state. Records are immutable, so callers derive new states with
    /// with-expressions instead of changing this one.
    /// </summary>
    public static readonly MemoGestureState Idle = new();

    public MemoPhase Phase { get; init; } = MemoPhase.Idle;
    public double DownAt { get; init; }
    public double? StartedAt { get; init; }

    /// The bubble's width when the gesture started, so the scrub
    /// measures against it rather than a re-laid-out width.
    public double Width { get; init; }
    public double DX { get; init; }
    public double DY { get; init; }
    public bool Released { get; init; }
    public bool Canceled { get; init; }
    public bool CancelArmed { get; init; }

    /// Whether the finger is near the lock threshold.
    public bool LockNear { get; init; }
    public bool TapLocked { get; init; }

    /// Set while a delete is awaiting confirmation.
    public bool ConfirmingDelete { get; init; }
    public double Seconds { get; init; }

    /// Non-null once the gesture has ended with an action still to be
    /// carried out.
    public MemoEndAction? Ending { get; init; }

    /// <summary>
    /// Locked counts as recording too, so callers need not check both phases.
    /// </summary>
    public bool IsRecording => Phase is MemoPhase.Holding or MemoPhase.Locked;
}

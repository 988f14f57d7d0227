namespace Taltedex.Core.Bots;

/// <summary>What is holding an undo pill's countdown: each one freezes the
/// <see cref="UndoPillClock"/> until released.</summary>
public enum UndoPillHold
{
    /// <summary>The pointer rests over the pill.</summary>
    Pointer,
    /// <summary>A press (touch or button) is down on the pill.</summary>
    Pressed,
    /// <summary>The pill has keyboard focus.</summary>
    Focus,
    /// <summary>The pill has captured the pointer.</summary>
    CapturedCursor
}

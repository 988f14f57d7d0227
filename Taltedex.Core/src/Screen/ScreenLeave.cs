namespace Taltedex.Core.Screen;

/// What to release when you step away from a computer.
///
/// This is not what to do when a session closes. A session that ends releases
/// nothing.
///
/// Each way of stepping away is one case here.
public abstract record ScreenLeave
{
    /// <summary>
    /// The private constructor keeps the set of cases closed, so only the records nested here can
    /// derive from ScreenLeave.
    /// </summary>
    private ScreenLeave() { }

    /// The human has been holding and the stream is open. Close the stream and
    /// hand the input back.
    public sealed record CloseHandsBack : ScreenLeave;

    /// Release the viewer with this id.
    public sealed record Release(string Id) : ScreenLeave;

    /// Nothing, because nothing of ours is held.
    public sealed record Nothing : ScreenLeave;
}

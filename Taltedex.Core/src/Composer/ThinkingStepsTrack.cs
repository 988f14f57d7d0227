namespace Taltedex.Core.Composer;

/// <summary>Behaviour of the thinking control: detent positions with the
/// current one kept readable while the drag eases to it.</summary>
public sealed class ThinkingStepsTrack
{
    public IReadOnlyList<string> Stops { get; private set; } = Array.Empty<string>();
    public int Stop { get; private set; }
    public bool Enabled { get; set; } = true;
    public bool Dragging { get; private set; }

    /// <summary>The effort at the stop the knob has reached, or null when there
    /// are no stops.</summary>
    public string? Level => Stop >= 0 && Stop < Stops.Count ? Stops[Stop] : null;

    public void Set(IReadOnlyList<string> stops, int stop)
    {
        Stops = stops;
        // With no stops this clamps to 0, and Level is then null because the index is out of
        // range.
        Stop = Math.Max(0, Math.Min(stop, stops.Count - 1));
    }

    public bool Press(double fraction)
    {
        // A single stop gives nothing to choose, so no drag starts.
        if (!Enabled || Stops.Count < 2) return false;
        Dragging = true;
        return Follow(fraction);
    }

    /// <summary>
    /// A move counts only after a press has started a drag.
    /// </summary>
    public bool Move(double fraction) => Dragging && Follow(fraction);

    /// <summary>Ends a drag with the level the knob is resting at, changed or
    /// not; null when no drag was under way.</summary>
    public string? Release()
    {
        if (!Dragging) return null;
        Dragging = false;
        return Level;
    }

    /// <summary>
    /// The stop the drag already reached is kept, not restored.
    /// </summary>
    public void Cancel() => Dragging = false;

    /// <summary>One step towards the new end, and only where that is a change.</summary>
    public bool Step(int by)
    {
        var next = Math.Max(0, Math.Min(Stops.Count - 1, Stop + by));
        // This also refuses to move past either end, returning false rather than clamping
        // silently.
        if (!Enabled || next == Stop || Stops.Count == 0) return false;
        Stop = next;
        return true;
    }

    private bool Follow(double fraction)
    {
        var stop = ThinkingSteps.Nearest(fraction, Stops.Count);
        if (stop == Stop) return false;
        Stop = stop;
        return true;
    }
}

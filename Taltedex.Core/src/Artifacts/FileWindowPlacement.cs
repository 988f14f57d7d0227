namespace Taltedex.Core.Artifacts;

/// <summary>
/// Where a file's own window lands: inset from the main window, sized between fixed bounds,
/// kept inside the visible screen, and stepped down and across past any window already
/// standing at that spot, so several windows never stack exactly on one another.
/// </summary>
public static class FileWindowPlacement
{
    /// <summary>The smallest size a file's own window takes.</summary>
    public const double MinimumWidth = 520;
    public const double MinimumHeight = 420;

    /// <summary>The first open's frame, in <paramref name="main"/>'s coordinates, moved to the
    /// first free step of the cascade. <paramref name="scale"/> multiplies the inset, the size
    /// bounds and the step; 1 is unscaled.</summary>
    public static WindowFrame Frame(WindowFrame main, IEnumerable<(double X, double Y)> taken, WindowFrame? visible, double scale = 1)
    {
        // At scale 1, an 1800-wide main gives 1720, capped at 1400. An 800-wide main gives 720,
        // raised to 900, wider than the main itself.
        double width = Math.Min(Math.Max(main.Width - 80 * scale, 900 * scale), 1400 * scale);
        double height = Math.Min(Math.Max(main.Height - 60 * scale, 680 * scale), 1000 * scale);
        // The window is inset 40 across and 30 down, and the cascade steps by 28, all times scale.
        return Cascaded(
            new WindowFrame(main.X + 40 * scale, main.Y + 30 * scale, width, height),
            [.. taken], visible, 28 * scale);
    }

    /// <summary>Fits <paramref name="frame"/> inside the visible screen: its size shrunk to the
    /// screen's and its corner clamped in. Without a measurable screen the frame is kept.</summary>
    public static WindowFrame Inside(WindowFrame frame, WindowFrame? visible)
    {
        // With no screen, or an empty one, the frame comes back unchanged.
        if (visible is not { IsEmpty: false } area) return frame;
        double width = Math.Min(frame.Width, area.Width);
        double height = Math.Min(frame.Height, area.Height);
        // The size is fitted first, so area.Right - width never falls left of area.X and the clamp
        // keeps the whole frame on screen.
        return new WindowFrame(
            Math.Min(Math.Max(frame.X, area.X), area.Right - width),
            Math.Min(Math.Max(frame.Y, area.Y), area.Bottom - height),
            width, height);
    }

    /// <summary>
    /// The cascade's arithmetic: <paramref name="frame"/> fitted to the visible screen
    /// (<see cref="Inside"/>), then stepped down and across while its spot is
    /// <paramref name="taken"/>. A step that would leave the screen restarts the cascade one
    /// <paramref name="step"/> in from the screen's corner, once; a second such step stops it.
    /// </summary>
    public static WindowFrame Cascaded(WindowFrame frame, IReadOnlyList<(double X, double Y)> taken, WindowFrame? visible, double step = 28)
    {
        // A window within 4 units on both axes counts as the same spot, which absorbs rounding in
        // platform coordinates.
        bool IsTaken(WindowFrame r) => taken.Any(t => Math.Abs(t.X - r.X) < 4 && Math.Abs(t.Y - r.Y) < 4);
        var candidate = Inside(frame, visible);
        bool restarted = false;
        // After 40 steps the loop stops, and the result may still sit on a taken spot.
        for (int n = 0; n < 40 && IsTaken(candidate); n++)
        {
            var next = candidate with { X = candidate.X + step, Y = candidate.Y + step };
            // The half-unit slack keeps float rounding from counting as leaving the screen.
            if (visible is { IsEmpty: false } area && (next.Right > area.Right + 0.5 || next.Bottom > area.Bottom + 0.5))
            {
                if (restarted) break;
                restarted = true;
                // The restart keeps the candidate's size and refits it, in case the screen is
                // smaller.
                candidate = Inside(new WindowFrame(area.X + step, area.Y + step, candidate.Width, candidate.Height), visible);
            }
            else candidate = next;
        }
        return candidate;
    }
}

namespace Taltedex.Core.Shell;

/// <summary>
/// Where the undo pill goes, and what "sitting right" measures. Every number that says where
/// the pill goes is here, and the measurement uses the same rectangles the picture was drawn
/// from.
/// </summary>
public static class UndoPillPlacement
{
    /// <summary>The pill's space from the pane's left and right edges.</summary>
    public const double Inset = 16d;

    /// The gap between the pill's foot and what it sits above.
    public const double Above = 8d;

    /// The width the pill is drawn at: the pane inside its insets on both sides, or 0 when it doesn't fit.
    public static double WrapWidth(double paneWidth) =>
        !double.IsFinite(paneWidth) || paneWidth <= 2 * Inset ? 0 : paneWidth - 2 * Inset;

    /// <summary>
    /// How far the pill's foot stands above the pane's foot. When the message bar's top is known
    /// and inside the pane, the pill rests <see cref="Above"/> over it; otherwise it rests
    /// <see cref="Above"/> over the pane's foot.
    /// </summary>
    public static double Lift(double paneHeight, double? messageBarTop) =>
        messageBarTop is double top && double.IsFinite(top) && double.IsFinite(paneHeight) && top < paneHeight
            ? Math.Max(0, paneHeight - Math.Max(0, top)) + Above
            : Above;

    /// <summary>
    /// null when the pill's rectangle has a size, stays off the sidebar, sits inside the pane's
    /// insets and above its foot, and its label fits — otherwise one short line of why it doesn't.
    /// </summary>
    public static string? Misplaced((double Left, double Top, double Width, double Height) pill,
        (double Left, double Top, double Width, double Height) pane,
        (double Left, double Top, double Width, double Height) sidebar, bool labelTrimmed)
    {
        // A rectangle with no size could still pass every bounds check below, so it is refused
        // first.
        if (pill.Width <= 0 || pill.Height <= 0) return "the pill has no size";
        // A one-unit slack on each side lets edges that touch, or are less than a unit apart,
        // pass. For a sidebar at 0…240, a pill starting at 239.5 passes and one starting at 238
        // fails.
        if (pill.Left < sidebar.Left + sidebar.Width - 1 && pill.Left + pill.Width > sidebar.Left + 1)
            return $"the pill ({pill.Left:0}…{pill.Left + pill.Width:0}) is over the sidebar ({sidebar.Left:0}…{sidebar.Left + sidebar.Width:0})";
        // For a pane at 240…1040 the pill must lie within 255…1025: the 16 inset, give or take one
        // unit.
        if (pill.Left < pane.Left + Inset - 1 || pill.Left + pill.Width > pane.Left + pane.Width - Inset + 1)
            return $"the pill ({pill.Left:0}…{pill.Left + pill.Width:0}) isn't {Inset:0} in from the pane ({pane.Left:0}…{pane.Left + pane.Width:0})";
        // For a pane at 0…600 the pill's foot may reach 593: the 8 gap less one unit of slack.
        if (pill.Top < pane.Top - 1 || pill.Top + pill.Height > pane.Top + pane.Height - Above + 1)
            return $"the pill ({pill.Top:0}…{pill.Top + pill.Height:0}) isn't {Above:0} above the pane's foot ({pane.Top + pane.Height:0})";
        // Only the first failing check is reported, so a position fault hides cut-short words.
        if (labelTrimmed) return "the pill's words are cut short";
        return null;
    }
}

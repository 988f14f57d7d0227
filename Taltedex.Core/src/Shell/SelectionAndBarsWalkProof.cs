using Taltedex.Core.Settings;

namespace Taltedex.Core.Shell;

/// <summary>
/// Checks for the desktop's selection marks and page bars.
/// </summary>
public static class SelectionAndBarsWalkProof
{
    /// <summary>Half of one 8-bit channel step.</summary>
    const double Tolerance = 0.5 / 255.0;

    /// <summary>frames: the marked row's fill is the grey its label rests on
    /// (`Grey`) or, when emphasized, the chosen row's accent (`Accent`).</summary>
    public static string? MarkFill(Rgba shown, Rgba chosenRow, Rgba label, bool dark, bool emphasized)
    {
        // An emphasized row expects the accent derived from the chosen row. Any other row expects
        // the grey derived from its label. Both depend on dark.
        var expected = emphasized ? DesktopLook.Accent(chosenRow, dark) : DesktopLook.Grey(label, dark);
        return Close(shown, expected)
            ? null
            : $"the marked row is {Describe(shown)}, not the Mac's {(emphasized ? "accent" : "grey")} {Describe(expected)}";
    }

    /// <summary>The mark is the Mac's drawn shape: the row's own corner and a fixed
    /// 2 pt inset over and under, and no leading bar of any kind.</summary>
    public static string? MarkShape(bool leadingBar, double radius, double insetTop, double insetBottom, bool desktopLook)
    {
        // A leading bar fails before the corner or insets are measured.
        if (leadingBar) return "the marked row has a leading accent bar (the Mac's mark is the box alone)";
        if (Math.Abs(radius - DesktopLook.MarkRadius(desktopLook)) > 0.01)
            return $"the mark's corner is {radius}, not {DesktopLook.MarkRadius(desktopLook)}";
        // The 2 pt inset is fixed on both sides, unlike the radius, which depends on desktopLook.
        if (Math.Abs(insetTop - 2.0) > 0.01 || Math.Abs(insetBottom - 2.0) > 0.01)
            return $"the mark is inset {insetTop} over and {insetBottom} under, not {2.0} and {2.0}";
        return null;
    }

    /// <summary>One page's bar: the title's size and 600 weight, and its
    /// controls in the Mac's own order.</summary>
    public static string? Bar(string page, double titleSize, int titleWeight,
        IReadOnlyList<string> shown, IReadOnlyList<string> expected, bool desktopLook)
    {
        if (Math.Abs(titleSize - DesktopLook.PageTitleSize(desktopLook)) > 0.01)
            return $"{page}'s title is {titleSize} pt, not {DesktopLook.PageTitleSize(desktopLook)}";
        if (titleWeight != 600)
            return $"{page}'s title weighs {titleWeight}, not {600}";
        // The expected list goes through BarOrder first. The bar must match its result in both
        // order and length.
        var want = DesktopLook.BarOrder(expected);
        return shown.SequenceEqual(want)
            ? null
            : $"{page}'s bar reads {string.Join(" · ", shown)}, not {string.Join(" · ", want)}";
    }

    /// <summary>
    /// Colour channels must agree within half an 8-bit step (0.5/255, about 0.002). Alpha gets the
    /// looser 0.01.
    /// </summary>
    static bool Close(Rgba a, Rgba b) =>
        Math.Abs(a.R - b.R) <= Tolerance && Math.Abs(a.G - b.G) <= Tolerance
        && Math.Abs(a.B - b.B) <= Tolerance && Math.Abs(a.A - b.A) <= 0.01;

    static string Describe(Rgba c) => $"rgba({Rgba.Byte(c.R)},{Rgba.Byte(c.G)},{Rgba.Byte(c.B)},{c.A:0.##})";

    // ── each page's bar, in order ────────────────────────────────────────────

    public static readonly string[] SessionsBar = ["sessions.filter", "sessions.compose", "sessions.search"];
    /// <summary>
    /// These lists are passed through DesktopLook.BarOrder before comparison. The order the bar
    /// must show is BarOrder's result, not necessarily the order written here.
    /// </summary>
    public static readonly string[] TasksBar = ["tasks.more", "tasks.new", "tasks.search"];
    public static readonly string[] JobsBar = ["jobs.scope", "jobs.new", "jobs.search"];
    public static readonly string[] KanbanBar = ["kanban.about", "kanban.new", "kanban.search"];
}

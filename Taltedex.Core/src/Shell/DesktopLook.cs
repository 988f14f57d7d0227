using Taltedex.Core.Settings;

namespace Taltedex.Core.Shell;

/// <summary>
/// The windows desktop look, as one pure table: what the standard desktop surfaces and controls look
/// like and how they behave, plus the decision rules, so the rendering can be checked without drawing
/// anything.
/// </summary>
public static class DesktopLook
{
    /// <summary>
    /// Where the underline mark sits inside its row, each line an exact distance from that row's
    /// edge: 2 from top and bottom, 8 from each side.
    /// </summary>
    public const double MarkInsetTop = 2;
    /// <summary>
    /// A row's mark rectangle is its row shrunk by these insets. For example, a 300×36 row gives a
    /// 284×32 mark.
    /// </summary>
    public const double MarkInsetSide = 8;
    public const double MarkInsetBottom = 2;
    /// <summary>Whether the underline mark leads its row; it does not.</summary>
    public const bool LeadingIndicator = false;
    /// <summary>
    /// The accent's alpha against the chosen row's colour: light 0.24, dark 0.42
    /// (see <see cref="InkDarkShare"/> for a near-neutral row in dark).
    /// </summary>
    public const double AccentShareLight = 0.24;
    /// <summary>
    /// This is an alpha multiplier on the chosen row's colour, not a blend ratio. The dark value is
    /// higher so the mark still reads on a dark background.
    /// </summary>
    public const double AccentShareDark = 0.42;
    /// <summary>The dark accent share for a chosen row whose own colour is near-neutral (<see cref="InkTint"/>).</summary>
    public const double InkDarkShare = 0.20;
    /// <summary>The unselected members' grey: an alpha over the label colour, light 9% and dark 14%.</summary>
    public const double GreyShareLight = 0.09;
    /// <summary>
    /// The grey is also an alpha over the label colour, so it follows the label when the theme
    /// changes.
    /// </summary>
    public const double GreyShareDark = 0.14;
    /// <summary>Which pane holds focus when a window's list has none of its own chosen.</summary>
    public const Pane FirstFocus = Pane.Sidebar;
    /// <summary>The weight the page's own title carries, above its subtitle's regular.</summary>
    public const int PageTitleWeight = 600;
    /// <summary>
    /// The tab bar draws no hairline under itself: the content starts right under the tabs.
    /// </summary>
    public const bool BarHairline = false;
    /// <summary>The bar's own glyph size.</summary>
    public const double BarGlyph = 15;
    /// <summary>The bar's own item cell: 44 pt high and 6 pt in from each of its side edges.</summary>
    public const double BarItem = 44;
    /// <summary>
    /// For example, a 44-wide cell leaves 32 for the glyph between the two 6-point gutters, which
    /// fits the 15-point BarGlyph.
    /// </summary>
    public const double BarItemGlyphSide = 6;
    /// <summary>The page-list row's leading inset, shared so it never carries separate literals.</summary>
    public const double PageSide = 20;
    /// <summary>The chrome band's own real height.</summary>
    public const double BarHeight = 50;

    /// <summary>The mark's corner rounding: 4 in desktop look, 8 otherwise.</summary>
    public static double MarkRadius(bool desktopLook) => desktopLook ? 4 : 8;

    /// <summary>
    /// Whether a colour is near-neutral and light: its saturation under 0.12 and its brightness
    /// over 0.75.
    /// </summary>
    public static bool InkTint(Rgba c)
    {
        // Saturation here is (max − min) / max. For example, (0.9, 0.85, 0.8) gives 0.1/0.9 ≈
        // 0.111, which is under 0.12, and max 0.9 is over 0.75, so the colour is a tint.
        double max = Math.Max(c.R, Math.Max(c.G, c.B)), min = Math.Min(c.R, Math.Min(c.G, c.B));
        // The max <= 0 guard avoids dividing by zero for black. Black then fails max > 0.75, so it
        // is never an ink tint.
        double saturation = max <= 0 ? 0 : (max - min) / max;
        return saturation < 0.12 && max > 0.75;
    }

    /// <summary>
    /// The accent: the chosen row's colour at the share above — light 0.24, dark 0.42, or
    /// <see cref="InkDarkShare"/> in dark for a near-neutral row.
    /// </summary>
    public static Rgba Accent(Rgba chosenRow, bool dark)
        => chosenRow.Alpha(dark ? (InkTint(chosenRow) ? InkDarkShare : AccentShareDark)
                                : AccentShareLight);

    /// <summary>The grey: the label at 9% light and 14% dark.</summary>
    public static Rgba Grey(Rgba label, bool dark)
        => label.Alpha(dark ? GreyShareDark : GreyShareLight);

    /// <summary>
    /// Whether the window can emphasize a given pane right now: active, and that pane holds focus.
    /// A pane that is chosen but not focused, or a window that is active but not that pane, is drawn
    /// in the grey member only — never the accent.
    /// </summary>
    public static bool Emphasized(Pane pane, Pane focus, bool windowActive)
        => windowActive && focus == pane;

    /// <summary>
    /// The fill a row's mark takes: a selected row the accent when emphasized and the grey
    /// otherwise, a pressed row the grey, any other row none.
    /// </summary>
    public static Mark Fill(bool selected, bool pressed, Pane pane, Pane focus, bool windowActive)
    {
        // Selection is checked before press, so a pressed row that is also selected still follows
        // the emphasis rule rather than always going grey.
        if (selected) return Emphasized(pane, focus, windowActive) ? Mark.Accent : Mark.Grey;
        if (pressed) return Mark.Grey;
        return Mark.None;
    }

    /// <summary>The page's own title size: 15 in desktop look, 17 otherwise.</summary>
    public static double PageTitleSize(bool desktopLook) => desktopLook ? 15 : 17;

    /// <summary>The subtitle's own size under the same title: 12.5 in desktop look, 13 otherwise.</summary>
    public static double PageSubtitleSize(bool desktopLook) => desktopLook ? 12.5 : 13;

    /// <summary>The tab bar's own end gutter: 26 minus the top/bottom gutter (20.5).</summary>
    public static double BarTrailingPad => Math.Max(0, 26 - 20.5);

    /// <summary>
    /// The pages that do not take the page bar: the chat page, which lays out its own rail,
    /// transcript and footer, and group rooms, which keep their own custom header.
    /// </summary>
    public static bool TakesPageBar(string place) => place != "chat" && place != "group-room";

    /// <summary>
    /// Every page's own bar order: the search place, when present and not already last, moves
    /// to the end; every other page keeps its order.
    /// </summary>
    public static IReadOnlyList<string> BarOrder(IEnumerable<string> pageOrder)
    {
        // The input is copied, so the caller's sequence is never reordered.
        var ids = pageOrder.ToList();
        // The match is ordinal and case-sensitive on the ".search" suffix, and only the first
        // matching id moves.
        int settings = ids.FindIndex(i => i.EndsWith(".search", StringComparison.Ordinal));
        // If there is no match, or the match is already last, the copy comes back unchanged.
        // Otherwise [a.search, b, c] becomes [b, c, a.search].
        if (settings < 0 || settings == ids.Count - 1) return ids;
        string moved = ids[settings];
        ids.RemoveAt(settings);
        ids.Add(moved);
        return ids;
    }

    /// <summary>Each page that takes the page bar, with the source file its content comes from.</summary>
    public static readonly IReadOnlyDictionary<string, string> PageBarSources = new Dictionary<string, string>
    {
        ["sessions"] = "Pages/SessionsPage.xaml.cs",
        ["tasks"] = "Features/Tasks/TasksPage.cs",
        ["jobs"] = "Features/Jobs/JobsPage.cs",
        ["artifacts"] = "Features/Artifacts/ArtifactsPage.cs",
        ["files"] = "Features/Workspace/WorkspaceListPage.cs",
        ["review"] = "Features/Workspace/WorkspaceListPage.cs",
        ["terminal"] = "Features/Workspace/TerminalPage.cs",
        ["kanban"] = "Features/Kanban/KanbanPage.cs",
        ["tiles"] = "Features/Insights/InsightsKit.cs",
        ["command-center"] = "Features/Insights/InsightsKit.cs",
        ["usage"] = "Features/Insights/InsightsKit.cs",
        ["spawn-tree"] = "Features/Insights/InsightsKit.cs",
        ["star-map"] = "Features/Insights/InsightsKit.cs",
        ["capabilities"] = "Features/Capabilities/StackHost.cs",
        ["marketplace"] = "Features/Capabilities/StackHost.cs",
        ["profiles"] = "Features/BotPages/PageHost.cs",
        ["messaging"] = "Features/BotPages/PageHost.cs",
        ["webhooks"] = "Features/BotPages/PageHost.cs",
        ["import-sessions"] = "Features/BotPages/PageHost.cs",
        ["quick-actions"] = "Features/QuickActions/QuickActionsPage.cs",
    };

    /// <summary>The fill a row's mark takes: none, the accent, or the grey.</summary>
    public enum Mark { None, Accent, Grey }

    /// <summary>Which pane a list's own focus lives in: the sidebar, the list, or the detail pane.</summary>
    public enum Pane { Sidebar, List, Detail }
}

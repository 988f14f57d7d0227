namespace Taltedex.Core.Shell;

/// <summary>
/// What the sidebar's two buttons say and how the glyphs are drawn: one
/// source for the tooltips and for what the two buttons share.
/// </summary>
/// <remarks>
/// The tooltip a person reads carries the keyboard chord
/// <see cref="ShellKeys"/> declares once, whichever bar happens to be on screen.
/// </remarks>
public static class SidebarSearch
{
    /// <summary>
    /// Automation ids are matched as exact strings; changing one breaks any lookup that finds the
    /// button by it.
    /// </summary>
    public const string ToolsAutomationId = "shell.tools";
    public const string SearchAutomationId = "shell.search";
    public const string ComposeAutomationId = "shell.compose";
    public const string SearchName = "Search";
    public const string ComposeName = "New Chat";

    /// <summary>
    /// The scale from the design's points to the screen.
    /// </summary>
    public const double MacScale = 0.77;

    /// <summary>
    /// The open bar's spacing: the gap between the search button and the
    /// next item, and the row's top and bottom padding.
    /// </summary>
    public const double OpenGap = 6;
    public const double OpenTop = 2;
    public const double OpenBottom = 6;

    /// <summary>The hint word's margin short of the trailing edge.</summary>
    public const double HintTrailing = 10;

    /// <summary>
    /// The hint's gap from the pencil well.
    /// </summary>
    public const double HintGap = 6;

    /// <summary>
    /// The gap between the buttons in the rail.
    /// </summary>
    public const double RailGap = 2;

    /// <summary>
    /// The contrast rule between the search button and the pencil: its gap,
    /// inset and bottom margin.
    /// </summary>
    public const double RuleGap = 7;
    public const double RuleInset = 2;
    public const double RuleBottom = 8;

    /// <summary>How far toward the quiet ink a pressed button fades its glyph.</summary>
    public const double PressedInk = 0.5;

    /// <summary>
    /// The ink a button's rest or hover state sits at, against the
    /// places' full ink.
    /// </summary>
    public const double QuietInk = 0.5;

    /// <summary>The hint word's chord display, straight from <see cref="ShellKeys"/>.</summary>
    public static string SearchHint => ShellKeys.OpenQuickly.Display;

    /// <summary>The search button's tooltip, defined once so the window mode can't drift.</summary>
    public static string SearchToolTip => "Search or jump to… (" + SearchHint + ")";

    /// <summary>The compose button's tooltip, defined once so the window mode can't drift.</summary>
    public static string ComposeToolTip => "New Chat (" + ShellKeys.NewChat.Display + ")";

    /// <summary>Design points on screen, rounded to the nearest half pixel.</summary>
    public static double OnScreen(double macPoints) => Math.Round(macPoints * MacScale * 2, MidpointRounding.AwayFromZero) / 2;

    /// <summary>The title word's size on screen.</summary>
    public static double WordSize => 13.09;
    /// <summary>
    /// Both text sizes are design points times MacScale, left unrounded: 17 × 0.77 = 13.09 and 15 ×
    /// 0.77 = 11.55. The glyph and button sizes go through OnScreen and land on half pixels.
    /// </summary>
    public static double HintSize => 11.55;

    /// <summary>The search glyph's size in the open bar.</summary>
    public static double GlassSize => OnScreen(17);

    /// <summary>The compose glyph's size, smaller in the rail.</summary>
    public static double ComposeGlyphSize(bool rail) => OnScreen(rail ? 17 : 19);

    /// <summary>The search glyph's size in the rail.</summary>
    public static double RailGlassSize => OnScreen(17);

    /// <summary>Each button's side in the open bar.</summary>
    public static double OpenSide => OnScreen(34);

    /// <summary>The well's corner radius.</summary>
    public static double WellCorner => OnScreen(9);

    /// <summary>Each button's side in the rail, the same as in the open bar.</summary>
    public static double RailSide => OpenSide;

    /// <summary>The well's fill in each mode.</summary>
    public static double WellAlpha(bool dark) => dark ? 0.08 : 0.06;

    /// <summary>The well's fill on hover in each mode.</summary>
    public static double WellHoverAlpha(bool dark) => dark ? 0.13 : 0.10;

    /// <summary>The contrast rule's fill in each mode.</summary>
    public static double RuleAlpha(bool dark) => dark ? 0.14 : 0.12;

    /// <summary>Which arrangement the bar draws: side by side with a rule in the rail, search then compose when open.</summary>
    public static Arrangement Layout(bool rail) => rail ? Arrangement.SideBySideWithRule : Arrangement.SearchThenCompose;

    /// <summary>
    /// The rail row's width: two buttons and the gap between them.
    /// </summary>
    public static double RailRowWidth => RailSide * 2 + 2;

    /// <summary>How the two buttons sit.</summary>
    public enum Arrangement
    {
        /// <summary>
        /// The open bar draws compose at OnScreen(19) = 14.5: 19 × 0.77 = 14.63, doubled 29.26,
        /// rounded 29, halved. The rail draws it at 13.
        /// </summary>
        SearchThenCompose,
        /// <summary>
        /// In the rail each side is OnScreen(34): 34 × 0.77 = 26.18, doubled 52.36, rounded 52,
        /// halved 26. So RailRowWidth is 26 × 2 + 2 = 54.
        /// </summary>
        SideBySideWithRule,
    }
}

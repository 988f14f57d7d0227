namespace Taltedex.Core.Settings;

/// The sizes Compact density switches to.
public static class DensitySizes
{
    public sealed record SidebarSizes(double Face, double BotRow, double Name, double PlaceRow, double ChatRow, double ChatTitle);

    public sealed record SessionSizes(double Row, double Pad, double Face);

    public sealed record ProjectSizes(double Pad, double Folder, double Name, double Gap);

    /// <summary>
    /// Both sidebar size sets are built once, when the type initializes.
    /// </summary>
    static readonly SidebarSizes SidebarStandard = ChatVisualTokens.Sidebar(false);
    static readonly SidebarSizes SidebarCompact = ChatVisualTokens.Sidebar(true);

    public static SidebarSizes Sidebar(bool compact) => compact ? SidebarCompact : SidebarStandard;

    // Sessions rows: the Mac's sizes set the compact ratio for the Windows standard sizes.
    const double MacSessionRow = 36, MacSessionRowCompact = 32;
    const double MacSessionPad = 6, MacSessionPadCompact = 5;
    const double MacSessionFace = 22, MacSessionFaceCompact = 18;
    /// <summary>
    /// The Windows standard row is 34 and the pad is 5. The face reuses the Mac's 22, so its
    /// compact size is exactly 18.
    /// </summary>
    public static readonly SessionSizes SessionsStandard = new(34, 5, MacSessionFace);

    public static SessionSizes Sessions(bool compact)
    {
        var standard = SessionsStandard;
        if (!compact) return standard;
        // Compact gives Row 34×32/36 ≈ 30.2, which becomes 30, and Pad 5×5/6 ≈ 4.17, which becomes
        // 4.
        return new SessionSizes(
            Row:  Step(standard.Row,  MacSessionRow,   MacSessionRowCompact),
            Pad:  Step(standard.Pad,  MacSessionPad,   MacSessionPadCompact),
            Face: Step(standard.Face, MacSessionFace,  MacSessionFaceCompact));
    }

    // ----- Projects list -----
    // Standard: 6px padding, 16px folder glyph, 15px name, 10px gap.
    const double MacProjectRow = 36, MacProjectRowCompact = 32;
    const double MacProjectFace = 28, MacProjectFaceCompact = 22;   // glyph size
    const double MacBody = 17, MacCallout = 16, MacColumnGap = 12, MacColumnGapCompact = 10;

    public static readonly ProjectSizes ProjectStandard = new(6, 16, 15, 10);

    public static ProjectSizes Project(bool compact)
    {
        var standard = ProjectStandard;
        if (!compact) return standard;
        // Compact gives Pad 5.5, Folder 12.5 (16×22/28 ≈ 12.57), Name 14 and Gap 8.5 (10×10/12 ≈
        // 8.33).
        return new ProjectSizes(
            Pad:    Step(standard.Pad,    MacProjectRow,   MacProjectRowCompact),
            Folder: Step(standard.Folder, MacProjectFace,  MacProjectFaceCompact),
            Name:   Step(standard.Name,   MacBody,         MacCallout),
            Gap:    Step(standard.Gap,    MacColumnGap,    MacColumnGapCompact));
    }

    // ----- Header-above reading column (Appearance + onboarding) -----
    const double MacBreakAbove = 20, MacBreakAboveCompact = 12;
    // 10px is the Standard break above a header.
    public const double HeaderAboveStandard = 10;

    /// <summary>
    /// Compact gives 10×12/20 = 6.
    /// </summary>
    public static double HeaderAbove(bool compact)
        => compact ? Step(HeaderAboveStandard, MacBreakAbove, MacBreakAboveCompact) : HeaderAboveStandard;

    /// First-run model names are two lines in Standard, one in Compact.
    public static int DescriptionLines(bool compact) => compact ? 1 : 2;

    /// Scales a Windows standard size by the Mac's compact/standard ratio, rounded to the
    /// nearest half unit.
    public static double Step(double size, double macStandard, double macCompact)
        => Math.Round(size * macCompact / macStandard * 2, MidpointRounding.AwayFromZero) / 2;

    /// Raised when the density changes, so views rendered once can re-render live.
    public static event Action? Changed;

    /// Raises Changed only on an actual density change; true when it fired.
    public static bool Notify(ThemeState was, ThemeState now)
    {
        // Theme changes that leave Compact unchanged don't trigger a re-render.
        if (was.Compact == now.Compact) return false;
        Changed?.Invoke();
        return true;
    }
}

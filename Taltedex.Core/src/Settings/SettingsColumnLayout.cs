namespace Taltedex.Core.Settings;

using System;
using Taltedex.Core.Shell;
using Taltedex.Core.Transcripts;

/// <summary>
/// Measures of the settings category column and its form, in points scaled by the UI scale
/// and the 0.77 Catalyst factor.
/// </summary>
public readonly record struct SettingsColumnLayout(ThemeState State)
{
    /// <summary>
    /// The other constants are point sizes already times 0.77: 12 → 9.24, 20 → 15.4, 14 → 10.78
    /// (the long tail is floating-point residue).
    /// </summary>
    const double Catalyst = 0.77;
    public const double ColumnInset = 9.24;
    public const double TopInset = 15.4;
    public const double BottomInset = 10.780000000000001;
    public const double RowSide = 7.7;
    public const double RowVertical = 6.16;
    public const double RowGap = 1.54;
    public const double IconSlot = 23.1;
    public const double IconGap = 7.7;
    public const double BlockGap = 7.7;
    public const double FieldSide = 6.16;
    public const double FieldVertical = 4.62;
    public const double FieldGap = 4.62;
    public const double FieldRadius = 6.16;
    public const double WordGap = 0.77;
    public const double FormGutter = 15.4;
    /// <summary>
    /// With AwayFromZero, 2.5 becomes 3, not 2.
    /// </summary>
    static double Round(double n) => Math.Round(n, MidpointRounding.AwayFromZero);  // .NET rounds to even
    static double Half(double n) => Round(n * 2) / 2;                              // to the nearest half
    /// <summary>
    /// A DPI that is zero, negative, NaN or infinite counts as 1, so widths and hairlines stay
    /// finite.
    /// </summary>
    private static double Dpi(double dpi) => double.IsFinite(dpi) && dpi > 0 ? dpi : 1;

    /// <summary>270 points × the UI scale × 0.77, snapped to whole device pixels and returned in DIPs.</summary>
    public double ColumnWidth(double dpi) => Round(Round(270 * State.UiScalePercent / 100) * Catalyst * Dpi(dpi)) / Dpi(dpi);
    /// <summary>One device pixel in DIPs.</summary>
    public static double Hairline(double dpi) => 1 / Dpi(dpi);
    /// <summary>The readable form width: 720 points × the UI scale × the standard type base.</summary>
    double ReadablePoints => Round(720 * State.UiScalePercent / 100 * ChatStyle.MacBase(false));
    /// <summary>The form's side margin in a viewport: half of what exceeds the readable width,
    /// at least 15.4.</summary>
    public double FormSide(double viewport) => Math.Max(FormGutter, Round((viewport / Catalyst - ReadablePoints) / 2) * Catalyst);

    /// <summary>
    /// Type sizes follow State.Scale, while the column and form widths follow UiScalePercent.
    /// </summary>
    private double TypeScale => State.Scale * ChatStyle.MacBase(State.DesktopLook);
    /// <summary>
    /// On the desktop look, sizes never go below 15 half-points before the 0.77 factor: 15 × 0.9 =
    /// 13.5 becomes 15, then 11.55.
    /// </summary>
    private double Style(double standard, double desktop)
        => Catalyst * (State.DesktopLook ? Math.Max(15, Half(desktop * TypeScale)) : Half(standard * TypeScale));
    /// <summary>Body 17 (15 on the desktop look) and search icon 15 (13.5), scaled to half points.</summary>
    public double Body => Style(17, 15);
    /// <summary>
    /// At a type scale of 1, the desktop 13.5 is raised to the 15 floor.
    /// </summary>
    public double SearchIcon => Style(15, 13.5);
    /// <summary>The notice font size and the gateway icon (20 points), scaled.</summary>
    public double Footnote => Catalyst * ChatStyle.NoticePoints(State.DesktopLook, State.UiScalePercent, 1);
    /// <summary>
    /// The gateway icon has no desktop floor.
    /// </summary>
    public double GatewayIcon => Catalyst * Half(20 * TypeScale);
    /// <summary>The tile corner radius.</summary>
    public double MarkRadius => Catalyst * DesktopLook.MarkRadius(State.DesktopLook);
    /// <summary>The pane's lines: fixed hairlines on the desktop look, the tokens' separator otherwise.</summary>
    public static Rgba PaneLine(ThemeTokens tokens, bool desktop, bool dark)
        => desktop ? (dark ? Rgba.White.Alpha(0.10) : Rgba.Black.Alpha(0.12)) : tokens.Separator;
    /// <summary>The selected row, or -1 while the gateway or a search is shown.</summary>
    public static int SelectedIndex(SettingsCategory category, bool gateway, bool searching)
        => gateway || searching ? -1 : Array.IndexOf(SettingsCategories.All, category);
}

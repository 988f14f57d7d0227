namespace Taltedex.Core.Settings;

/// <summary>
/// Appearance state. Nothing here paints.
/// </summary>
public sealed record ThemeState
{
    public static readonly ThemeState Default = new();
    /// <summary>
    /// StepScale walks these in ascending order. A scale between presets is placed by the preset
    /// just below it.
    /// </summary>
    public static readonly int[] ScalePresets = { 90, 100, 110, 125, 150 };
    public const int DefaultBubbleCorners = 12, DefaultDesktopCorners = 4;
    /// <summary>
    /// Bounds for both radii. The store clamps what it writes and falls back to the standard when a
    /// stored value is outside them.
    /// </summary>
    public const int MinCorners = 0, MaxCorners = 24;

    public string SkinId { get; init; } = "quavavan";
    public bool DesktopLook { get; init; }
    public bool HighContrast { get; init; }
    public int UiScalePercent { get; init; } = 100;
    /// <summary>The bubble corner radius, 0..24.</summary>
    public int BubbleCorners { get; init; } = DefaultBubbleCorners;
    /// <summary>The corner radius used under the desktop look.</summary>
    public int DesktopCorners { get; init; } = 4;
    public bool PlainReplies { get; init; }
    public ListDensity Density { get; init; } = ListDensity.Standard;
    public TopEdge TopEdge { get; init; } = TopEdge.Hard;
    public BubbleStyle BubbleStyle { get; init; } = BubbleStyle.Solid;

    public Skin Skin => SkinCatalog.Resolved(SkinId);
    /// <summary>
    /// High contrast counts only under the desktop look. Without it the flag is kept but has no
    /// effect.
    /// </summary>
    public bool ContrastApplies => DesktopLook && HighContrast;
    /// <summary>
    /// The desktop look ignores the density setting.
    /// </summary>
    public bool Compact => !DesktopLook && Density == ListDensity.Compact;
    /// <summary>
    /// For example, 125 percent gives 1.25.
    /// </summary>
    public double Scale => UiScalePercent / 100.0;

    /// <summary>The corner radius every bubble uses: the bubble corners, or the desktop corners
    /// when the desktop look is on.
    /// </summary>
    public int AppliedBubbleCorners => DesktopLook ? DesktopCorners : BubbleCorners;

    /// <summary>
    /// Under the desktop look replies are plain unless high contrast is on. Otherwise the stored
    /// choice applies.
    /// </summary>
    public bool AppliedPlainReplies => DesktopLook ? !ContrastApplies : PlainReplies;

    /// <summary>The bubble style normalises under the desktop look.</summary>
    public BubbleStyle AppliedBubbleStyle => DesktopLook ? BubbleStyle.Solid : BubbleStyle;

    /// <summary>
    /// The corner radius a shape of <paramref name="role"/> uses, given its standard radius: under
    /// the desktop look every shape follows the desktop corners in proportion (the default desktop
    /// corners keep the standard), otherwise the standard stands.
    /// </summary>
    public double ShapeRadius(ShapeRole role, double standard) =>
        DesktopLook ? standard * DesktopCorners / DefaultDesktopCorners : standard;
}

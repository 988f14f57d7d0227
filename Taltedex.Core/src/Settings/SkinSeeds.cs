namespace Taltedex.Core.Settings;

/// <summary>
/// The authoring tokens of a skin: the base colours a skin is authored from
/// (Background, Primary, Destructive and the rest), with optional accents that
/// fall back when a skin declares none.
/// </summary>
public sealed record SkinSeeds(
    Rgba Background,
    Rgba Foreground,
    Rgba Card,
    Rgba Muted,
    Rgba MutedForeground,
    Rgba Popover,
    Rgba Primary,
    Rgba Secondary,
    Rgba Accent,
    Rgba Border,
    Rgba Input,
    Rgba Ring,
    Rgba? Midground,
    Rgba? ComposerRing,
    Rgba Destructive,
    Rgba? SidebarBackground,
    Rgba? SidebarBorder,
    Rgba? UserBubble,
    Rgba? UserBubbleBorder)
{
    /// <summary>
    /// The atmosphere colour: Midground, else Ring.
    /// </summary>
    public Rgba Brand => Midground ?? Ring;

    /// <summary>
    /// Decides dark-vs-light from the page background's luminance rather than
    /// trusting the skin's declared colour scheme - a skin can say "dark" and
    /// ship a washed-out pale background.
    /// </summary>
    public bool RendersDark =>
        0.2126 * Background.R + 0.7152 * Background.G + 0.0722 * Background.B <= 0.5;
}

namespace Taltedex.Core.Screen;

public static class ScreenStageMotion
{
    // the caption settles at the frame, not at the preview: the image is already
    // shown there, so only the resize needs to read as motion
    public const double ViewSeconds = 0.22;
    // how long the pointer mark may stay after its press
    public const double RingFadeSeconds = 0.3;
    // the mark sits at 0.9 while held rather than the full ring color: at 1 its
    // stroke is masked whenever the inner fill is opaque, leaving only the glow
    public const double RingOpacity = 0.9;
    public const double RingDiameter = 14;
    // the mark's stroke: rgba(255,255,255,0.6)
    public const byte RingStrokeAlpha = 153;
    // the stage's dimmer scrim: rgba(9,15,26,0.4)
    public const byte DimAlpha = 102;

    // the rule's 1px line is device pixels; in the detached window a DIP is not
    public static double Hairline(double rasterizationScale)
    {
        // A scale of 1.5 gives a 0.667 DIP line. A zero or negative scale falls back to 1.
        return rasterizationScale > 0 ? 1 / rasterizationScale : 1;
    }

    // the accessibility setting stops the motion, it doesn't delay it
    public static bool Animates(bool animated, bool animationsEnabled)
    {
        return animated && animationsEnabled;
    }

    // a press springs the mark in immediately; a release holds it the 300ms fade
    public static (double Opacity, double FadeSeconds) Ring(bool on, bool animationsEnabled)
    {
        return on ? (RingOpacity, 0) : (0, animationsEnabled ? RingFadeSeconds : 0);
    }

    // the told-frame to shown-frame mapping both frames share
    public static (double ScaleX, double ScaleY, double TranslateX, double TranslateY) From(ScreenRect from, ScreenRect to)
    {
        // A degenerate rect on either side gives the identity instead of dividing by zero.
        if (to.Width <= 0 || to.Height <= 0 || from.Width <= 0 || from.Height <= 0)
        {
            return (1, 1, 0, 0);
        }
        // Scale is from over to, so a from-width of 200 against a to-width of 400 gives 0.5. The
        // offset is from's origin minus to's.
        return (from.Width / to.Width, from.Height / to.Height, from.X - to.X, from.Y - to.Y);
    }

    // WinUI draws the 14px mark around its top-left corner
    public static ScreenPoint RingOrigin(ScreenPoint point)
    {
        // Shifts by 7 on each axis so the mark is centered on the point.
        return new ScreenPoint(point.X - RingDiameter / 2, point.Y - RingDiameter / 2);
    }
}

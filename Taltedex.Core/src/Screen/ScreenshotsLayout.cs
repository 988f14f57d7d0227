/*
 * Sizes the screenshot frame: aspects are height over width, clamped to 0.3–2.2, and FrameHeight
 * uses the room left below the frame top only when no aspect is known.
 */
namespace Taltedex.Core.Screen;

public static class ScreenshotsLayout
{
    public const double EmptyAspect = 0.625;
    public const double MinAspect = 0.3;
    public const double MaxAspect = 2.2;
    public const double StatusInset = 14;
    public const double Side = 16;
    public const double Top = 8;
    public const double Bottom = 24;
    public const double FrameGap = 12;

    public static double Aspect(double width, double height)
    {
        if (width <= 0 || height <= 0)
        {
            return EmptyAspect;
        }
        // Example: 1000 wide by 500 high gives 0.5; 100 by 400 gives 4, clamped to 2.2.
        return Math.Min(MaxAspect, Math.Max(MinAspect, height / width));
    }

    public static double Room(double viewport, double frameTop, double frameToButtons)
    {
        return viewport - frameTop - frameToButtons - Bottom;
    }

    public static double FrameHeight(double width, double? aspect, double room, double statusHeight)
    {
        if (width <= 0)
        {
            return 0;
        }
        if (aspect is { } shape)
        {
            return width * Math.Min(MaxAspect, Math.Max(MinAspect, shape));
        }
        // Example: width 320, room 150, status 40 gives min(200, 150) = 150, above the floor of
        // 68.
        return Math.Max(Math.Max(0, statusHeight) + 28, Math.Min(width * EmptyAspect, room));
    }
}

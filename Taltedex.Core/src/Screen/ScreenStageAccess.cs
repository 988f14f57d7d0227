using System;
using System.Linq;
namespace Taltedex.Core.Screen;
/// <summary>
/// The wire vocabulary for screen stage actions: the numbers the controls send
/// and the translation from their argument to an act. Hosts still own turning
/// an act into interaction and rendering the result, so the hosts agree by
/// construction on what each number means.
/// </summary>
public static class ScreenStageAccess
{
    /// <summary>
    /// Scroll argument: a large decrement (page up).
    /// </summary>
    public const int ScrollLargeDecrement = 0;
    /// <summary>
    /// Scroll argument: a small decrement (up one line).
    /// </summary>
    public const int ScrollSmallDecrement = 1;
    /// <summary>
    /// Scroll argument: no amount.
    /// </summary>
    public const int ScrollNoAmount = 2;
    /// <summary>
    /// Scroll argument: a large increment (page down).
    /// </summary>
    public const int ScrollLargeIncrement = 3;
    /// <summary>
    /// Scroll argument: a small increment (down one line).
    /// </summary>
    public const int ScrollSmallIncrement = 4;
    /// <summary>
    /// Zoom argument: no amount.
    /// </summary>
    public const int ZoomNoAmount = 0;
    /// <summary>
    /// Zoom argument: a large step out.
    /// </summary>
    public const int ZoomLargeDecrement = 1;
    /// <summary>
    /// Zoom argument: a small step out.
    /// </summary>
    public const int ZoomSmallDecrement = 2;
    /// <summary>
    /// Zoom argument: a large step in.
    /// </summary>
    public const int ZoomLargeIncrement = 3;
    /// <summary>
    /// Zoom argument: a small step in.
    /// </summary>
    public const int ZoomSmallIncrement = 4;
    /// <summary>
    /// Act for an invoke control.
    /// </summary>
    public static ScreenStageAct Invoke => ScreenStageAct.Click;
    /// <summary>
    /// Act for a scroll control; any argument that names neither direction
    /// means nothing and is ignored rather than guessed.
    /// </summary>
    public static ScreenStageAct? Scroll(int vertical) => vertical switch
    {
        ScrollLargeDecrement or ScrollSmallDecrement => ScreenStageAct.ScrollUp,
        ScrollLargeIncrement or ScrollSmallIncrement => ScreenStageAct.ScrollDown,
        _ => null,
    };
    /// <summary>
    /// Act for a step-in or step-out control.
    /// </summary>
    public static ScreenStageAct? ZoomUnit(int unit) => unit switch
    {
        ZoomLargeDecrement or ZoomSmallDecrement => ScreenStageAct.ZoomOut,
        ZoomLargeIncrement or ZoomSmallIncrement => ScreenStageAct.ZoomIn,
        _ => null,
    };
    /// <summary>
    /// Act that moves a display toward a requested zoom level: fitting at or
    /// below a level of one, otherwise in or out by the difference from its
    /// current level.
    /// </summary>
    public static ScreenStageAct? ZoomTo(double level, double current)
    {
        // Tolerance that absorbs floating-point drift in the levels. With current 2.0, a request
        // of 2.0008 returns null rather than a step in, and 2.5 returns ZoomIn.
        const double dead = 0.001;
        // This is checked first, so a request at or below about one always fits, even when the
        // display is already at one. A request of 1.0005 still counts as one.
        if (level <= 1.0 + dead) return ScreenStageAct.Fit;
        // A NaN level fails every comparison and yields null. A NaN current still allows Fit
        // above.
        if (level > current + dead) return ScreenStageAct.ZoomIn;
        if (level < current - dead) return ScreenStageAct.ZoomOut;
        // Within the band around the current level nothing changes, so repeated requests for the
        // same level do not keep stepping.
        return null;
    }
    /// <summary>
    /// Whether a stage offers an act at all.
    /// </summary>
    public static bool Offers(ScreenStageState stage, ScreenStageAct act)
        => System.Linq.Enumerable.Contains(stage.Acts, act);
    /// <summary>
    /// Runs an act the stage still offers; an absent or unoffered act is
    /// ignored.
    /// </summary>
    public static bool Run(ScreenStageState stage, ScreenStageAct? act)
        => act is { } named && Offers(stage, named) && stage.Act(named);
}

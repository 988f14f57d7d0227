namespace Taltedex.Core.Browser;

/// <summary>
/// What the stage draws, in client pixels: a zoom, where its page sits and the page's basic size.
/// </summary>
public readonly record struct BrowserStageViewRect(double Zoom = 1, double X = 0, double Y = 0, double Width = 0, double Height = 0)
{
    /// <summary>What the page is drawn at: its basic size times the zoom.</summary>
    public BrowserSize DrawnSize => new(Width * Zoom, Height * Zoom);

    /// <summary>Where the drawn page sits, in client pixels.</summary>
    public BrowserRect Frame => new(X, Y, Width * Zoom, Height * Zoom);
}

/// <summary>The gestures of the trackpad viewer: cursor-anchored zoom and pin-at-fingertip drags.</summary>
public static class BrowserTrackpadMath
{
    public const double TapSlop = 8;
    public const double DirectDragSlop = 4;
    public const double HoldSeconds = 0.45;
    public const double DoubleTapSeconds = 0.32;
    public const double DoubleTapDragSeconds = 0.28;
    public const double DoubleTapDragReach = 36;
    public const double MaxZoom = 4;
    public const double DoubleTapZoom = 2.5;
    public const double PinchStart = 0.06;
    public const double FlingDecay = 0.92;
    public const double FlingStop = 0.40;
    public const double Edge = 28;
    public const double PixelsPerWheelPoint = 4;

    /// <summary>
    /// The view for a zoom kept between 1 and 4: the page keeps its shape; along each axis it is
    /// centred while it fits, otherwise it sits at <paramref name="x"/>, <paramref name="y"/>, clamped
    /// so that no empty space shows beside it.
    /// </summary>
    public static BrowserStageViewRect Place(BrowserSize stage, BrowserSize? page, double zoom, double x, double y)
    {
        // Uses the page's shape when it has both sides above zero, otherwise the stage's own;
        // Math.Max keeps a zero-height stage from dividing by zero.
        double ratio = page is { Width: > 0, Height: > 0 } size ? size.Width / size.Height : stage.Width / Math.Max(1, stage.Height);
        // Fits the base page inside the stage with that shape. For example, a 800x600 stage and a
        // 1000x500 page give ratio 2, base 800x400.
        double baseWidth = Math.Min(stage.Width, stage.Height * ratio), baseHeight = baseWidth / Math.Max(ratio, 0.0001);
        double clamped = Math.Min(MaxZoom, Math.Max(1, zoom));
        // Centres a page that fits; otherwise keeps the offset within room - drawn..0 so no gap
        // shows. For example, drawn 1600 in room 800 allows offsets -800..0.
        static double Along(double offset, double drawn, double room) => drawn <= room ? (room - drawn) / 2 : Math.Min(0, Math.Max(room - drawn, offset));
        return new BrowserStageViewRect(clamped, Along(x, baseWidth * clamped, stage.Width), Along(y, baseHeight * clamped, stage.Height), baseWidth, baseHeight);
    }

    /// <summary>
    /// Zooms by <paramref name="factor"/> keeping the point under <paramref name="at"/> where it was
    /// (the cursor for a trackpad, the centroid of the two fingers for pinch and scroll).
    /// </summary>
    public static BrowserStageViewRect Zoom(BrowserStageViewRect view, double factor, BrowserPoint at, BrowserSize stage, BrowserSize? page)
    {
        // The ratio below uses the clamped zoom, so the anchor still holds when a factor would
        // pass 1 or MaxZoom.
        double applied = Math.Min(MaxZoom, Math.Max(1, view.Zoom * factor));
        double ratio = applied / view.Zoom;
        // Keeps the page point under the anchor fixed. For example, X 0 at zoom 1, anchor 400 and
        // factor 2 give X = 400 - 400 * 2 = -400. Place may still shift the result to close a gap.
        return Place(stage, page, applied, at.X - (at.X - view.X) * ratio, at.Y - (at.Y - view.Y) * ratio);
    }

    /// <summary>
    /// The pointer after the fingers moved: in the remote page's own space, so zoom and pan follow
    /// the gesture on their own; clamped to the edge so the remote cursor never leaves the page.
    /// </summary>
    public static BrowserPoint Move(BrowserPoint pointer, double dx, double dy, BrowserSize drawn) =>
        drawn.Width <= 0 || drawn.Height <= 0 ? pointer
                                              : new BrowserPoint(Math.Min(1, Math.Max(0, pointer.X + dx / drawn.Width)), Math.Min(1, Math.Max(0, pointer.Y + dy / drawn.Height)));

    /// <summary>
    /// The two-finger scroll for a move of the fingers: natural, pulling the content along like a
    /// trackpad. No page is treated as one client pixel for one page pixel.
    /// </summary>
    public static BrowserVector ScrollDelta(double dx, double dy, BrowserSize drawn, BrowserSize? page) =>
        new(-dx * (page is { } wide && drawn.Width > 0 ? wide.Width / drawn.Width : 1),
            -dy * (page is { } tall && drawn.Height > 0 ? tall.Height / drawn.Height : 1));

    /// <summary>The point as fractions of the drawn page, clamped to 0..1; null while the view draws nothing.</summary>
    public static BrowserPoint? Clamped(BrowserPoint point, BrowserStageViewRect view)
    {
        BrowserSize drawn = view.DrawnSize;
        return drawn.Width <= 0 || drawn.Height <= 0
            ? null
            : new BrowserPoint(Math.Min(1, Math.Max(0, (point.X - view.X) / drawn.Width)), Math.Min(1, Math.Max(0, (point.Y - view.Y) / drawn.Height)));
    }

    /// <summary>
    /// Where a tap lands: which fractions of the page it is on, or null off it.
    /// </summary>
    public static BrowserPoint? Fraction(BrowserPoint point, BrowserStageViewRect view)
    {
        BrowserSize drawn = view.DrawnSize;
        if (drawn.Width <= 0 || drawn.Height <= 0)
        {
            return null;
        }
        double across = (point.X - view.X) / drawn.Width, down = (point.Y - view.Y) / drawn.Height;
        return across is >= 0 and <= 1 && down is >= 0 and <= 1 ? new BrowserPoint(across, down) : null;
    }

    /// <summary>
    /// The shift that brings the pointer of a zoomed view back within a band of the stage edge;
    /// zero at zoom 1 or while the pointer is inside the band.
    /// </summary>
    public static BrowserVector Follow(BrowserPoint pointer, BrowserStageViewRect view, BrowserSize stage)
    {
        if (view.Zoom <= 1)
        {
            return BrowserVector.Zero;
        }
        BrowserSize drawn = view.DrawnSize;
        // Pointer fractions turned back into client pixels.
        double where = view.X + pointer.X * drawn.Width, down = view.Y + pointer.Y * drawn.Height;
        // The shift moves the pointer back to Edge pixels from the stage side. For example, a
        // pointer at client x 10 gives dx 18.
        double dx = where < Edge ? Edge - where : where > stage.Width - Edge ? stage.Width - Edge - where : 0,
               dy = down < Edge ? Edge - down : down > stage.Height - Edge ? stage.Height - Edge - down : 0;
        return new BrowserVector(dx, dy);
    }

    /// <summary>
    /// A tap that starts quickly and close to where the last one was (within the margin).
    /// </summary>
    public static bool IsDoubleTapDrag((double At, BrowserPoint At2)? previous, BrowserPoint at, double now)
    {
        // A null previous tap fails this pattern, so it never counts as a double tap.
        if (previous is not var (previousAt, previousPoint))
        {
            return false;
        }

        // A negative elapsed time, with the previous tap after now, is rejected below.
        double elapsed = now - previousAt;
        return elapsed >= 0 && elapsed <= DoubleTapDragSeconds && Hypot(at.X - previousPoint.X, at.Y - previousPoint.Y) <= DoubleTapDragReach;
    }

    public static double Hypot(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);
}

/// <summary>What one finger asks of the remote page.</summary>
public abstract record BrowserOneFingerOut
{
    /// <summary>
    /// The private constructor limits the subtypes to the nested records.
    /// </summary>
    private BrowserOneFingerOut() { }

    /// <summary>Shows the cursor as pressed or released.</summary>
    public sealed record Look(bool Pressed) : BrowserOneFingerOut;

    /// <summary>A light vibration.</summary>
    public sealed record Haptic : BrowserOneFingerOut
    {
        public static readonly Haptic Instance = new();
    }

    public sealed record Down : BrowserOneFingerOut
    {
        public static readonly Down Instance = new();
    }

    public sealed record Up : BrowserOneFingerOut
    {
        public static readonly Up Instance = new();
    }

    /// <summary>The finger lifted without moving.</summary>
    public sealed record Tap : BrowserOneFingerOut
    {
        public static readonly Tap Instance = new();
    }
}

/// <summary>
/// One finger on the surface: direct touch is armed at once, other profiles when asked or after a
/// hold; an armed finger presses the button when it moves, and lifting releases it.
/// </summary>
public struct BrowserOneFinger : IEquatable<BrowserOneFinger>
{
    /// <summary>
    /// Held, Travelled, Lifted and Cancelled change this struct in place. Call them on the stored
    /// variable, because a copy taken from a property or a readonly field keeps the changes to
    /// itself.
    /// </summary>
    public BrowserOneFingerKind Kind { get; }
    public bool Armed { get; private set; }
    public bool Moved { get; private set; }
    public bool ButtonDown { get; private set; }

    public BrowserOneFinger(BrowserOneFingerKind kind, bool armed = false)
    {
        Kind = kind;
        // Direct touch is always armed, whatever armed says.
        Armed = kind == BrowserOneFingerKind.Direct || armed;
    }

    /// <summary>A hold before moving: arms the finger and presses the button, with a vibration except for direct touch.</summary>
    public IReadOnlyList<BrowserOneFingerOut> Held()
    {
        // A hold after moving, or a second hold, sends nothing.
        if (Moved || ButtonDown)
        {
            return [];
        }
        Armed = true;
        ButtonDown = true;
        return Kind == BrowserOneFingerKind.Direct
            ? [new BrowserOneFingerOut.Look(true), BrowserOneFingerOut.Down.Instance]
            : [new BrowserOneFingerOut.Look(true), BrowserOneFingerOut.Haptic.Instance, BrowserOneFingerOut.Down.Instance];
    }

    /// <summary>
    /// Movement past the slop: an armed finger whose button is still up presses it at once, so the
    /// press and the drag after it are one gesture; a vibration goes with it except for direct touch.
    /// </summary>
    public IReadOnlyList<BrowserOneFingerOut> Travelled()
    {
        if (Moved)
        {
            return [];
        }
        // Moved is set before the armed check, so only the first call past the slop can press.
        Moved = true;
        // An unarmed finger only moves the pointer, and lifting it later sends nothing.
        if (!Armed || ButtonDown)
        {
            return [];
        }
        ButtonDown = true;
        return Kind == BrowserOneFingerKind.Direct
            ? [new BrowserOneFingerOut.Look(true), BrowserOneFingerOut.Down.Instance]
            : [new BrowserOneFingerOut.Look(true), BrowserOneFingerOut.Haptic.Instance, BrowserOneFingerOut.Down.Instance];
    }

    /// <summary>Lifting: ends a held button, or completes a tap when the finger never moved.</summary>
    public IReadOnlyList<BrowserOneFingerOut> Lifted()
    {
        Armed = false;
        if (ButtonDown)
        {
            ButtonDown = false;
            // Up comes before the released look, the reverse of the press order.
            return [BrowserOneFingerOut.Up.Instance, new BrowserOneFingerOut.Look(false)];
        }
        if (Moved)
        {
            return [];
        }
        return [BrowserOneFingerOut.Tap.Instance];
    }

    /// <summary>The gesture changed shape (a second finger came down): ends a held button, says nothing otherwise.</summary>
    public IReadOnlyList<BrowserOneFingerOut> Cancelled()
    {
        // Unlike Lifted, this never sends Tap.
        Armed = false;
        if (ButtonDown)
        {
            ButtonDown = false;
            return [BrowserOneFingerOut.Up.Instance, new BrowserOneFingerOut.Look(false)];
        }
        return [];
    }

    public bool Equals(BrowserOneFinger other) => Kind == other.Kind && Armed == other.Armed && Moved == other.Moved && ButtonDown == other.ButtonDown;

    public override bool Equals(object? obj) => obj is BrowserOneFinger other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Kind, Armed, Moved, ButtonDown);
}

using System;

namespace Taltedex.Core.Screen;

// The remote screen is one framebuffer the client shows at fit-to-view zoom.
// Pure geometry, no device: view values only, no device handles.

/// <summary>A screen rectangle in view coordinates (CSS pixels): origin plus size.</summary>
public readonly record struct ScreenRect(double X, double Y, double Width, double Height)
{
    public double MinX => Math.Min(X, X + Width);
    public double MinY => Math.Min(Y, Y + Height);
    public double MaxX => Math.Max(X, X + Width);
    public double MaxY => Math.Max(Y, Y + Height);
    public ScreenSize Size => new(Width, Height);

    public static readonly ScreenRect Zero = new(0, 0, 0, 0);
}

/// <summary>
/// The pan/zoom the client last sent: what the pointer mapping unwinds. Fit
/// (zoom 1) is the whole desktop letterboxed.
/// </summary>
public sealed record ScreenView(double Zoom = 1, double X = 0, double Y = 0)
{
    public static readonly ScreenView Fit = new();
}

/// <summary>
/// View math as pure values: same view and gesture, same result.
/// </summary>
public static class ScreenViewMath
{
    public const double TapSlop = 10.0;
    public const double LongPress = 0.55;
    public const double DoubleTap = 0.32;
    public const double DoubleTapReach = 30.0;
    public const double MaxZoom = 5.0;
    public const double DoubleTapZoom = 2.5;
    public const double WheelTravel = 24.0;
    public const double KeepClear = 40.0;

    /// <summary>
    /// These helpers return the first argument when the second is NaN, so a NaN zoom or offset
    /// passed second collapses to the bound; Math.Min and Math.Max would return NaN instead.
    /// </summary>
    private static double Min(double a, double b) => b < a ? b : a;

    private static double Max(double a, double b) => b > a ? b : a;

    /// <summary>
    /// Clamps the zoom to 1..MaxZoom and each offset so the zoomed stage keeps
    /// covering the stage.
    /// </summary>
    public static ScreenView ClampView(ScreenView view, double width, double height)
    {
        var z = Min(MaxZoom, Max(1.0, view.Zoom));
        // The offset range is [size - size*z, 0]: at width 800 and zoom 2, X stays in -800..0, so
        // no gap opens at either edge.
        double Clamp(double v, double size) => Min(0, Max(size - size * z, v));
        return new ScreenView(z, Clamp(view.X, width), Clamp(view.Y, height));
    }

    /// <summary>Zoom by a factor about a screen point, clamped at both ends.</summary>
    public static ScreenView ZoomAbout(ScreenView view, double factor, ScreenPoint at, double width, double height)
    {
        var zoom = Min(MaxZoom, Max(1.0, view.Zoom * factor));
        // The ratio uses the zoom after clamping, so at either limit the view does not shift; the
        // content under the point stays fixed.
        var ratio = zoom / view.Zoom;
        return ClampView(
            new ScreenView(zoom, at.X - (at.X - view.X) * ratio, at.Y - (at.Y - view.Y) * ratio),
            width, height);
    }

    /// <summary>
    /// Clamps the view, then per axis: where the scaled desktop fills the
    /// stage it is kept against its edges; where it does not, it is centred.
    /// </summary>
    public static ScreenView ClampToDesktop(ScreenView view, double width, double height, double aspect)
    {
        var v = ClampView(view, width, height);
        // Without a positive aspect and stage only the plain clamp applies; the negated tests also
        // reject NaN.
        if (!(aspect > 0) || !(width > 0) || !(height > 0)) return v;
        var z = v.Zoom;
        var contentW = Min(width, height * aspect) * z;
        var contentH = Min(height, width / aspect) * z;
        // insetLeft is the fitted desktop's left gap inside the zoomed stage, so the drawn left
        // edge is X + insetLeft. Stage 1000×500, aspect 1, zoom 2: content 1000, inset 500, so X
        // is pinned at -500.
        var insetLeft = (width * z - contentW) / 2.0;
        // Free room centres the desktop.
        var x = contentW >= width
            ? Min(-insetLeft, Max(width - insetLeft - contentW, view.X))
            : (width - contentW) / 2.0 - insetLeft;
        // No inset on y: the fitted desktop sits at the stage's top, matching Drawn, which adds no
        // vertical offset.
        var y = contentH >= height
            ? Min(0, Max(height - contentH, view.Y))
            : (height - contentH) / 2.0;
        return new ScreenView(z, double.IsFinite(x) ? x : 0, double.IsFinite(y) ? y : 0);
    }

    /// <summary>
    /// The desktop at fit-to-view (zoom 1): the largest rectangle of the
    /// aspect inside the stage. Empty with no aspect yet.
    /// </summary>
    public static ScreenSize Fitted(double width, double height, double aspect)
    {
        if (!(aspect > 0) || !(width > 0) || !(height > 0)) return ScreenSize.Zero;
        return new ScreenSize(Min(width, height * aspect), Min(height, width / aspect));
    }

    /// <summary>
    /// The drawn picture's rect under a view: the fitted rect scaled by the
    /// clamped view's zoom and placed at its offset.
    /// </summary>
    public static ScreenRect Drawn(ScreenSize stage, double aspect, ScreenView view)
    {
        var fitted = Fitted(stage.Width, stage.Height, aspect);
        if (!(fitted.Width > 0)) return ScreenRect.Zero;
        var clamped = ClampToDesktop(view, stage.Width, stage.Height, aspect);
        return new ScreenRect(
            clamped.X + clamped.Zoom * (stage.Width - fitted.Width) / 2.0,
            clamped.Y,
            fitted.Width * clamped.Zoom,
            fitted.Height * clamped.Zoom);
    }

    /// <summary>
    /// Double-tap zoom: the zoom at which the fitted desktop fills the stage,
    /// up to the maximum; with little to gain, or no live fitted rect, 2.5×.
    /// </summary>
    public static double FillZoom(double width, double height, ScreenSize? fitted)
    {
        if (fitted is not { Width: > 0, Height: > 0 } f) return DoubleTapZoom;
        // The fitted rect meets the stage on one axis, so fill is the letterbox ratio of the
        // other: a 1000×500 stage with fitted 889×500 gives 1.125, under 1.15, so 2.5× is used.
        var fill = Max(width / f.Width, height / f.Height);
        if (!(fill > 1.15)) return DoubleTapZoom;
        return Min(MaxZoom, fill);
    }

    /// <summary>A soft keyboard covering the screen in a phone's landscape.</summary>
    public static bool CompactTyping(bool typing, ScreenSize? visible) =>
        typing && visible is { Width: > 0, Height: > 0 } v && v.Height < 500 && v.Width > v.Height;

    /// <summary>
    /// The width-filling view: zoom so the desktop's width spans the stage
    /// (at most 5×), fy the focused control's height fraction.
    /// Null: the whole desktop is already width-bound, or no aspect yet.
    /// </summary>
    public static ScreenView? FillWidthView(double width, double height, double aspect, double? fy)
    {
        if (!(aspect > 0) || !(width > 0) || !(height > 0)) return null;
        // When the fitted width already equals the stage width the zoom is 1, and the 1.05 test
        // returns null.
        var zoom = Min(MaxZoom, width / Min(width, height * aspect));
        if (!(zoom >= 1.05)) return null;
        // The offset puts the fy point on the stage's vertical midline: fitted height 500 at zoom
        // 2 on a 500-high stage, fy 0.5, gives Y = 250 - 500 = -250.
        var drawnH = Min(height, width / aspect) * zoom;
        // Focused control centred at fy of its height, then clamped.
        return ClampToDesktop(
            new ScreenView(zoom, 0, height / 2.0 - (fy ?? 0.5) * drawnH),
            width, height, aspect);
    }

    /// <summary>Pan vertically so a drawn point stays at least <paramref name="margin"/> from the stage's top and bottom edges.</summary>
    public static ScreenView KeepVisible(ScreenView view, double pointY, double width, double height, double margin = KeepClear)
    {
        // Capped at half the height so the top and bottom bands never overlap.
        margin = Min(margin, height / 2.0);
        var delta = pointY > height - margin
            ? height - margin - pointY
            : pointY < margin ? margin - pointY : 0.0;
        // ClampView may stop the pan short, leaving the point inside the margin; with no change
        // the same instance is returned.
        return delta == 0.0 ? view : ClampView(view with { Y = view.Y + delta }, width, height);
    }

    /// <summary>
    /// The turn-sideways hint: only for a phone in portrait that has not seen
    /// it yet. The caller passes both flags and owns the persistence.
    /// </summary>
    public static bool WantsRotateHint(bool seen, bool portrait, bool phone) =>
        phone && portrait && !seen;
}

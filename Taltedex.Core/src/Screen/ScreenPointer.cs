using System;

namespace Taltedex.Core.Screen;

/// <summary>
/// The absolute device's cursor as normalized device coordinates: 0..1 across
/// the drawn picture, travel clamped so the pointer stops exactly at the
/// framebuffer's last pixel (1 - 1/W), both extremes reachable.
/// </summary>
public record struct ScreenPointer : System.IEquatable<ScreenPointer>
{
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.5;
    /// <summary>
    /// Needed for the 0.5 initializers to run; default(ScreenPointer) is still 0, 0.
    /// </summary>
    public ScreenPointer() { }
    public ScreenPointer(double x, double y) => (X, Y) = (x, y);

    /// <summary>Move by a screen-point delta over the drawn picture, axis travel clamped to the framebuffer.</summary>
    public void Move(double dx, double dy, ScreenSize drawn, (int Width, int Height) framebuffer)
    {
        // A zero or NaN drawn size would divide by zero, so the move is dropped.
        if (!(drawn.Width > 0 && drawn.Height > 0)) return;
        // 1 - 1/W makes X·W top out at W - 1, the last pixel: W 1920 gives 1919. With no
        // framebuffer size the drawn size takes its place.
        var maxX = framebuffer.Width > 0 ? 1 - 1.0 / framebuffer.Width : 1 - 1.0 / drawn.Width;
        var maxY = framebuffer.Height > 0 ? 1 - 1.0 / framebuffer.Height : 1 - 1.0 / drawn.Height;
        X = Math.Max(0, Math.Min(maxX, X + dx / drawn.Width));
        Y = Math.Max(0, Math.Min(maxY, Y + dy / drawn.Height));
    }

    /// <summary>The framebuffer pixel under the cursor.</summary>
    public readonly (int X, int Y) Pixel((int Width, int Height) framebuffer) => (
        Math.Max(0, Math.Min(framebuffer.Width - 1, (int)Math.Round(X * framebuffer.Width, MidpointRounding.AwayFromZero))),
        Math.Max(0, Math.Min(framebuffer.Height - 1, (int)Math.Round(Y * framebuffer.Height, MidpointRounding.AwayFromZero))));

    /// <summary>The cursor's screen point inside a drawn rect in view coordinates.</summary>
    public readonly ScreenPoint Point(ScreenRect rect) =>
        new(rect.MinX + X * rect.Width, rect.MinY + Y * rect.Height);
}

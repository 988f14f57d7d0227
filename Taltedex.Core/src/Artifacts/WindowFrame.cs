/*
 * Holds a window's corner and size as one immutable value, with derived far edges.
 */
namespace Taltedex.Core.Artifacts;

/// <summary>A window's position and size.</summary>
public readonly record struct WindowFrame(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    /// <summary>
    /// A zero or negative side counts as empty, so placement code treats that screen as
    /// unmeasurable.
    /// </summary>
    public bool IsEmpty => Width <= 0d || Height <= 0d;
}

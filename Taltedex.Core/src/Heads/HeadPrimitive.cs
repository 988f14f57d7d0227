namespace Taltedex.Core.Heads;

/// <summary>
/// A typed SVG shape of a head drawing. This discriminated union gives the
/// renderer explicit geometry per shape kind rather than a free-form path string.
/// </summary>
public abstract record HeadPrimitive
{
    /// <summary>
    /// Inline vector path (<c>&lt;path&gt;</c> element). <paramref name="D"/>
    /// is the raw SVG path data string (e.g., <c>"M 10 0 L -5.3 -4.3 ..."</c>).
    /// </summary>
    public sealed record PathData(string D) : HeadPrimitive;

    /// <summary>
    /// Rectangle (<c>&lt;rect&gt;</c> element). Coordinates are in source-SVG
    /// units. <paramref name="Rx"/> is the radius of rounded corners and is
    /// <c>0</c> for sharp-cornered rects.
    /// </summary>
    public sealed record Rect(double X, double Y, double Width, double Height, double Rx) : HeadPrimitive;

    /// <summary>
    /// Circle (<c>&lt;circle&gt;</c> element). Coordinates and radius are in
    /// source-SVG units.
    /// </summary>
    public sealed record Circle(double Cx, double Cy, double R) : HeadPrimitive;

    /// <summary>
    /// Ellipse (<c>&lt;ellipse&gt;</c> element). <paramref name="Rx"/> and
    /// <paramref name="Ry"/> are independent x/y radii.
    /// </summary>
    public sealed record Ellipse(double Cx, double Cy, double Rx, double Ry) : HeadPrimitive;
}

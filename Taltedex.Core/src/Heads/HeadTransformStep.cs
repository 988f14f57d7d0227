namespace Taltedex.Core.Heads;

/// <summary>
/// A composable transform step applied to a head shape. The transform side is
/// pure data; each step carries typed parameters so the transform chain is
/// exhaustively switchable at the renderer boundary.
/// </summary>
public abstract record HeadTransformStep
{
    /// <summary>
    /// Translate the head geometry by <paramref name="X"/>/<paramref name="Y"/>
    /// source-SVG units.
    /// </summary>
    public sealed record Translate(double X, double Y) : HeadTransformStep;

    /// <summary>
    /// Scale the head geometry by a uniform factor <paramref name="K"/>.
    /// </summary>
    public sealed record Scale(double K) : HeadTransformStep;

    /// <summary>
    /// Rotate the head geometry by <paramref name="Degrees"/> around
    /// <paramref name="Cx"/>/<paramref name="Cy"/>.
    /// </summary>
    public sealed record Rotate(double Degrees, double Cx, double Cy) : HeadTransformStep;
}

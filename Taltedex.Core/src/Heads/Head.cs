namespace Taltedex.Core.Heads;
/// <summary>
/// A 2D affine transform represented as 2x3 (non-perspective) matrix.
/// Row vector convention: P' = P · M.
/// </summary>
public readonly record struct HeadMatrix(
    Double M11, Double M12, Double M21, Double M22, Double OffsetX, Double OffsetY)
{
    public static readonly HeadMatrix Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>Compose: first apply <c>this</c>, then <paramref name="n"/> (outer ∘ inner).</summary>
    public HeadMatrix Then(HeadMatrix n) => new(
        M11 * n.M11 + M12 * n.M21,
        M11 * n.M12 + M12 * n.M22,
        M21 * n.M11 + M22 * n.M21,
        M21 * n.M12 + M22 * n.M22,
        OffsetX * n.M11 + OffsetY * n.M21 + n.OffsetX,
        OffsetX * n.M12 + OffsetY * n.M22 + n.OffsetY);

    public P Apply(P p) => new(M11 * p.X + M21 * p.Y + OffsetX, M12 * p.X + M22 * p.Y + OffsetY);

    public static HeadMatrix Of(IEnumerable<HeadTransformStep> steps)
    {
        var m = Identity;
        foreach (var s in steps)
        {
            HeadMatrix step =
                s is HeadTransformStep.Translate t ? new(1, 0, 0, 1, t.X, t.Y)
              : s is HeadTransformStep.Scale z ? new(z.K, 0, 0, z.K, 0, 0)
              : s is HeadTransformStep.Rotate r ? Rotation(r.Degrees, r.Cx, r.Cy)
              : Identity; // unknown step kind: transparent by design
            // Each new step is composed inside the steps before it, so the last listed step acts
            // on points first. For example, [Translate(10,0), Scale(2)] maps (1,0) to (2,0) and
            // then to (12,0).
            m = step.Then(m);
        }
        return m;
    }

    public static HeadMatrix Rotation(Double degrees, Double cx, Double cy)
    {
        var θ = degrees * Math.PI / 180.0;
        var c = Math.Cos(θ);
        var s = Math.Sin(θ);
        // The offset keeps (cx, cy) fixed. For 90° about (1,0), c=0 and s=1, so the offset is
        // (1,-1) and (1,0) maps back to (1,0).
        return new HeadMatrix(c, s, -s, c, cx - c * cx + s * cy, cy - s * cx - c * cy);
    }
}

/// <summary>SVG presentation attributes.</summary>
public sealed record HeadStyle
{
    public HeadRgb? Fill { get; init; } = null;
    public Double FillOpacity { get; init; } = 1;
    public HeadRgb? Stroke { get; init; } = null;
    public Double StrokeWidth { get; init; } = 0;
    public Double StrokeOpacity { get; init; } = 1;
    public Double Opacity { get; init; } = 1;
    public Boolean RoundCap { get; init; } = false;
    public Boolean RoundJoin { get; init; } = false;

    public static HeadStyle Filled(HeadRgb c) => new() { Fill = c };
    /// <summary>
    /// Round caps are on unless turned off, while a default HeadStyle has them off.
    /// </summary>
    public static HeadStyle Stroked(HeadRgb c, Double width, Boolean cap = true, Boolean join = false) =>
        new() { Stroke = c, StrokeWidth = width, RoundCap = cap, RoundJoin = join };
}

/// <summary>
/// One mark of a head: a primitive, its local transform steps and its style.
/// </summary>
public sealed record HeadMark(
    HeadPrimitive Primitive,
    System.Collections.Generic.IReadOnlyList<HeadTransformStep> Transform,
    HeadStyle Style)
{
    /// <summary>
    /// With no steps, Matrix is Identity.
    /// </summary>
    public HeadMark(HeadPrimitive primitive, HeadStyle style)
        : this(primitive, Array.Empty<HeadTransformStep>(), style) { }

    /// <summary>Local mark → atlas-canvas transform (step list folded into one matrix).</summary>
    public HeadMatrix Matrix => HeadMatrix.Of(Transform);

    /// <summary>
    /// Compares the step lists element by element rather than by reference, so separately built
    /// lists with the same steps count as equal.
    /// </summary>
    public Boolean Equals(HeadMark? other) =>
        other is not null && Primitive == other.Primitive && Style == other.Style
        && Transform.SequenceEqual(other.Transform);

    /// <summary>
    /// Uses only Count, so marks that are equal under SequenceEqual always hash the same.
    /// </summary>
    public override Int32 GetHashCode() => HashCode.Combine(Primitive, Style, Transform.Count);
}

/// <summary>
/// Conformal placement from real viewport to native canvas: p_native = K·p_real + (Tx, Ty).
/// K &gt; 0 → positively-similar (handedness preserved); K &lt; 0 → mirrored (reflection).
/// </summary>
public readonly record struct HeadPlacement(Double K, Double Tx, Double Ty);

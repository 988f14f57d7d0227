using System.Collections.Generic;

namespace Taltedex.Core.Heads;

/// <summary>The polygonal layout behind one shape head.</summary>
public sealed record ShapeHeadLayout(
    IReadOnlyList<P> Outline,
    string OutlinePath,
    HeadRgb Fill,
    HeadRgb? Rim,
    HeadRgb EyeColor,
    HeadPlacement? Placement,
    IReadOnlyList<HeadMark> Under,
    IReadOnlyList<HeadMark> Face,
    (HeadRgb Outer, HeadRgb Face)? Board,
    P FaceCentre)
{
    /// <summary>Outline edges as (from, control, to), for curved drawing.</summary>
    public IReadOnlyList<(P From, P Ctrl, P To)> Segments => HeadGeometry.Spline(Outline).Item1;
}

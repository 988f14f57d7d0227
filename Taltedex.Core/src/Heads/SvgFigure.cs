using System.Collections.Generic;

namespace Taltedex.Core.Heads;

/// <summary>One open or closed figure of an SVG path: first point plus commands.</summary>
public sealed record SvgFigure(P Start, List<SvgSegment> Segments, bool Closed);

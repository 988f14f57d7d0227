namespace Taltedex.Core.Transcripts;

/// <summary>
/// A formula picture's box about its baseline, y running up: <see cref="Y"/> is the bottom edge, the depth below the
/// baseline negated, so the baseline lies <c>Height + Y</c> below the top edge.
/// </summary>
public readonly record struct MathBounds(double Y, double Width, double Height);

namespace Taltedex.Core.Transcripts;

/// <summary>
/// One formula fitted to its size limits (<see cref="MathTypeset.Fit"/>): the LaTeX, the CSS font size it is set at,
/// whether it is a display, and its picture's bounds in CSS pixels - all that drawing it again needs.
/// </summary>
public sealed record MathFit(string Latex, double Size, bool Block, MathBounds Bounds);

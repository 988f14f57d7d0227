using System.Collections.Generic;
using System.Drawing;

namespace Taltedex.Core.Shell;

/// <summary>
/// Whether a task pill's fill is still visible inside its viewports.
/// The fill is clipped by each boundary on the walk from the pill to its
/// window, nearest first. The walk must be made of content viewports each
/// framed by a scroll viewer, and must end at the root; anything else leaves
/// the answer unknown.
/// </summary>
public static class TaskPillViewportProof
{
    /// <summary>What a viewport boundary on the walk from a fill to its window is: contents scroll within it, it frames such contents, or it is the window's root.</summary>
    public enum Boundary { ContentViewport, ScrollViewer, Root }

    /// <summary>
    /// True when some of the fill is left after clipping by every boundary,
    /// false when nothing is. Null when the fill or a bound is unmeasurable,
    /// the boundaries come out of order, or the root is never reached.
    /// </summary>
    public static bool? InView(RectangleF fill, IEnumerable<(Boundary Kind, RectangleF OnScreen)> ancestors)
    {
        // NaN and infinite edges fail IsFinite; a zero-width rectangle still counts as measured.
        static bool Measured(RectangleF r) =>
            float.IsFinite(r.Left) && float.IsFinite(r.Top)
            && float.IsFinite(r.Right) && float.IsFinite(r.Bottom)
            && r.Width >= 0 && r.Height >= 0;
        // RectangleF is a struct, so narrowing fill below never changes the caller's rectangle.
        if (!Measured(fill)) return null;
        var sawContent = false;
        var sawScrollViewer = false;
        foreach (var (kind, onScreen) in ancestors)
        {
            if (!Measured(onScreen)) return null; // Unmeasurable: no answer.
            // A disjoint bound leaves the fill empty.
            fill.Intersect(onScreen);
            // Each content viewport must be closed by a scroll viewer before the next one or the
            // root. Content, ScrollViewer, Root passes; Content, Root gives null.
            switch (kind)
            {
                case Boundary.ContentViewport when !sawContent: sawContent = true; break;
                case Boundary.ScrollViewer when sawContent:
                    sawContent = false;
                    sawScrollViewer = true; break;
                case Boundary.Root when sawScrollViewer && !sawContent:
                    // A zero-width or zero-height remainder, as left by disjoint or touching
                    // bounds, counts as out of view.
                    return fill.Width > 0 && fill.Height > 0;
                default:
                    return null;
            }
        }
        return null; // The root was never reached.
    }
}

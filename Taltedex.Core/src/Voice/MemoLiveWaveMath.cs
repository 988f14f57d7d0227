using System;
using System.Collections.Generic;

namespace Taltedex.Core.Voice;

// Pure shaping of normalised live mic levels (0…1) into an idle-floored,
// right-anchored bar profile of bounded heights.
public static class MemoLiveWaveMath
{
    /// <summary>
    /// levels must be non-null. The newest levels sit at the right: 10 levels on 4 bars show the
    /// last 4, and 2 levels on 4 bars show two floor bars first.
    /// </summary>
    public static double[] Shape(IReadOnlyList<double> levels, int visibleBars, double minHeight = 3d, double maxHeight = 26d)
    {
        var barCount = Math.Max(1, visibleBars);
        var heights = new double[barCount];
        var range = Math.Max(0d, maxHeight - minHeight);
        var skip = Math.Max(0, levels.Count - barCount);
        // Fewer levels than bars leaves the leading bars flat at the floor.
        var lead = Math.Max(0, barCount - levels.Count);
        for (var i = 0; i < barCount; i++)
        {
            if (i < lead)
            {
                heights[i] = minHeight;
            }
            else
            {
                var level = Math.Clamp(levels[skip + (i - lead)], 0d, 1d);
                // Exponent 0.75 lifts mid levels: 0.5 gives 3 + 0.59 × 23 ≈ 16.68.
                heights[i] = Math.Round(minHeight + Math.Pow(level, 0.75) * range, 2);
            }
        }

        return heights;
    }
}

using System;

namespace Taltedex.Core.Voice;

// DictationBarsMath — the dictation dock's mic-orb meter, pure data so the
// view only paints the heights.
public static class DictationBarsMath
{
    /// <summary>
    /// Level is clamped to 0…1. At level 0 every bar sits at minHeight whatever the phase, because
    /// the wobble only scales the level term. The wobble spans 0.82–1.0.
    /// </summary>
    public static double[] Heights(double level, double phaseSeconds = 0d, double minHeight = 4d, double maxHeight = 20d)
    {
        var clamped = Math.Clamp(level, 0d, 1d);
        var range = Math.Max(0d, maxHeight - minHeight);
        var heights = new double[Weights.Length];
        for (var i = 0; i < Weights.Length; i++)
        {
            var wobble = 0.82 + 0.18 * Math.Sin(phaseSeconds * 7d + i * 1.15);
            var height = minHeight + range * clamped * Weights[i] * wobble;
            heights[i] = Math.Round(Math.Clamp(height, minHeight, maxHeight), 2);
        }

        return heights;
    }

    // Centre column is tallest.
    private static readonly double[] Weights = [0.55, 0.85, 1d, 0.8, 0.5];
}

/*
 * Turns a mic level and an animation phase into five bar heights for the conversation meter, and a
 * phase alone into pulsing dot opacities, returned as plain arrays for the view to draw.
 */
using System;

namespace Taltedex.Core.Voice;

// TalkVisualMath — the conversation meter profile. Pure data.
public static class TalkVisualMath
{
    public static double[] BarHeights(double level, double phaseSeconds, double minHeight = 4d, double maxHeight = 24d)
    {
        var clamped = Math.Clamp(level, 0d, 1d);
        var range = Math.Max(0d, maxHeight - minHeight);
        var heights = new double[Profile.Length];
        for (var i = 0; i < Profile.Length; i++)
        {
            var wobble = 0.75 + 0.25 * Math.Sin(phaseSeconds * 6.5 + i * 1.1);
            // A floor of 0.14 keeps the bars moving during silence: level 0 with full wobble gives
            // 4 + 20 × 0.14 × 1 = 6.8 for the centre bar.
            var effective = Math.Max(0.14, clamped);
            heights[i] = Math.Round(Math.Clamp(minHeight + range * effective * Profile[i] * wobble, minHeight, maxHeight), 2);
        }

        return heights;
    }

    public static double[] DotOpacities(double phaseSeconds, int count = 3)
    {
        var dotCount = Math.Max(1, count);
        var opacities = new double[dotCount];
        for (var i = 0; i < dotCount; i++)
        {
            // Opacity swings between 0.35 and 1, and each later dot lags 0.9 radians, so the pulse
            // runs along the row.
            var opacity = 0.35 + 0.65 * (0.5 + 0.5 * Math.Sin(phaseSeconds * 5d - i * 0.9));
            opacities[i] = Math.Round(opacity, 3);
        }

        return opacities;
    }

    private static readonly double[] Profile = [0.52, 0.82, 1d, 0.84, 0.56];
}

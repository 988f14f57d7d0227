namespace Taltedex.Core.Groups;

using System;
using System.Collections.Generic;

/// <summary>
/// The three small dots a agent's avatar carries while it is composing a room reply. A wave
/// crosses the marks in turn, each one swelling up and settling again, then a rest.
///
/// Held apart from the drawing so the schedule can be tested with nothing under it: where a dot
/// is at any instant, how far apart the wave sits, and what an animations-off window gets
/// instead of the motion.
/// </summary>
public static class TypingDots
{
    /// <summary>The marks in the pattern.</summary>
    public const int Count = 3;

    /// <summary>One full wave across the marks and the rest after them, in seconds.</summary>
    public const double Period = 1.2;

    /// <summary>How far apart the marks peak — the wave sits the same distance from each one to
    /// the next.</summary>
    public const double Stagger = 0.2;

    /// <summary>How opaque the marks stand when animations are off — the still state drawn
    /// instead of the motion.</summary>
    public const double StillOpacity = 0.6;

    /// <summary>How wide and tall each mark is, in logical pixels.</summary>
    public const double Side = 6;

    /// <summary>Whether the marks move. Switching animations off leaves the three marks standing
    /// still rather than removing the indicator — which would read as the agent having stopped.</summary>
    public static bool Animates(bool animationsEnabled) => animationsEnabled;

    /// <summary>Where mark <paramref name="index"/> is in its turn at a moment: how far into the
    /// period it is, in seconds, so every mark shares the one cycle but not the same instant.</summary>
    public static double Offset(int index, double nowSeconds)
    {
        // Mark i starts its turn i × Stagger later. At 0 s, mark 2 is (0 - 0.4 + 1.2) % 1.2 = 0.8
        // s in. Adding Period first covers small negatives.
        double t = (nowSeconds - index * Stagger + Period) % Period;
        // % keeps the dividend's sign, so a time more than a period before the stagger is still
        // negative here.
        if (t < 0) t += Period;
        // fmod can hand back the period itself rather than zero — same spot as the start.
        if (Math.Abs(t - Period) < 1e-9) t = 0;
        return t;
    }

    /// <summary>How opaque mark <paramref name="index"/> is at a moment — it follows
    /// <see cref="Keys"/> along <see cref="Curves"/>. With <paramref name="animationsEnabled"/>
    /// off it holds <see cref="StillOpacity"/> all of the time.</summary>
    public static double Opacity(int index, double nowSeconds, bool animationsEnabled)
    {
        if (!Animates(animationsEnabled)) return StillOpacity;

        double x = Offset(index, nowSeconds) / Period;
        for (int i = 1; i < Keys.Count; i++)
        {
            var (x0, y0) = Keys[i - 1];
            var (x1, y1) = Keys[i];
            // Stretches that end before x are skipped, but the last stretch never is, so an x past
            // the last key still lands on it.
            if (x > x1 && i < Keys.Count - 1) continue;

            // A zero-length stretch jumps straight to its end value. At 0.15 s, mark 0 is at x =
            // 0.125 and u = 0.5, eased to 0.5, so its opacity is 0.3 + 0.7 × 0.5 = 0.65.
            double u = x1 > x0 ? Math.Clamp((x - x0) / (x1 - x0), 0, 1) : 1;
            // Curves[i - 1] belongs to the stretch ending at Keys[i], so Curves needs one entry
            // fewer than Keys.
            double w = Curves[i - 1] == Curve.EaseInEaseOut ? Ease(u) : u;
            return y0 + (y1 - y0) * w;
        }
        return Keys[^1].Y;
    }

    /// <summary>The <see cref="EaseInEaseOut"/> cubic-bezier curve: for a fraction of the way
    /// through, how far the animation has travelled, solved by bisection rather than assumed
    /// straight between the two ends.</summary>
    public static double Ease(double x)
    {
        static double Bezier(double t, double j, double k)
            => 3 * (1 - t) * (1 - t) * t * j + 3 * (1 - t) * t * t * k + t * t * t;

        x = Math.Clamp(x, 0, 1);
        var (x1, y1, x2, y2) = EaseInEaseOut;
        double lo = 0, hi = 1, t = x;
        // x(t) only rises while both x control points lie in 0–1, so halving the range finds the t
        // that gives x, and 60 halvings are finer than a double. At x = 0.5, t is 0.5 and the
        // result is 0.5.
        for (int i = 0; i < 60; i++)
        {
            t = (lo + hi) / 2;
            if (Bezier(t, x1, x2) < x) lo = t; else hi = t;
        }
        return Bezier(t, y1, y2);
    }

    /// <summary>The opacity at each fraction of the way through one mark's turn, as
    /// <c>(fraction, opacity)</c>: rising to full, falling away again, then resting.</summary>
    public static readonly IReadOnlyList<(double X, double Y)> Keys =
    [
        (0.00, 0.30),
        (0.25, 1.00),
        (0.50, 0.30),
        (1.00, 0.30),
    ];

    /// <summary>The curve each stretch between two <see cref="Keys"/> follows — ease-in-ease-out
    /// for the swell and the settle, straight for the rest.</summary>
    public static readonly IReadOnlyList<Curve> Curves =
    [
        Curve.EaseInEaseOut, Curve.EaseInEaseOut, Curve.Linear,
    ];

    /// <summary>The curve one stretch between keyframes follows.</summary>
    public enum Curve { EaseInEaseOut, Linear }

    /// <summary>The two points of the <c>cubic-bezier(0.42, 0, 0.58, 1)</c> used for both the
    /// swell and the settle.</summary>
    public static readonly (double X1, double Y1, double X2, double Y2) EaseInEaseOut = (0.42, 0, 0.58, 1);
}

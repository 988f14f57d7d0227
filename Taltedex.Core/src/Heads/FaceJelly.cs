/*
 * Turns sampled body motion into a per-sample jelly wobble of the face, made of a squash and a
 * lean. It can then read that wobble back at any time, and it measures how far the face's bounds
 * can move inside a room outline. Follow takes rates over the gaps between samples, smooths them,
 * and drives two damped springs through them. Its output is index-aligned with the samples, and
 * Interpolated relies on that, returning rest when the counts differ. Room works on its own: it
 * crosses horizontal and vertical lines with the splined outline to find the free space on each
 * side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Heads;

/// <summary>How hard the board snaps back after the body moves: a damped spring trailing the
/// body's motion.</summary>
/// <param name="Squash">Vertical snap.</param>
/// <param name="Lean">Rotational snap, in radians.</param>
public readonly record struct FaceJelly(double Squash = 0, double Lean = 0)
{
    /// <summary>No wobble at all.</summary>
    public static readonly FaceJelly Rest;

    /// <summary>The spring's damping ratio.</summary>
    public const double Damping = 0.82;

    /// <summary>The wobble along <paramref name="samples"/>, one value per sample.
    /// <paramref name="period"/> is the cycle length — or the remaining time, when
    /// <paramref name="once"/> is set and the wobble winds down within it.
    ///
    /// The body's rates of motion are taken per gap between samples, smoothed over the
    /// neighbouring gaps, and a damped spring on the offset chases them. Loops are run
    /// through a lead-in first so the wrap starts from a settled state; a one-off fades to rest
    /// over its last 0.4 of time.</summary>
    public static List<FaceJelly> Follow(IReadOnlyList<FaceSample> samples,
        double period, bool once)
    {
        // With zero or one sample there is no gap to take a rate over, so every sample gets Rest;
        // an empty list gives an empty result.
        if (samples.Count <= 1) return samples.Select(_ => Rest).ToList();

        // Soft clamp that passes small values almost unchanged and approaches ±most without
        // reaching it; e.g. most 0.2, cx 0.2 gives 0.2·tanh 1 ≈ 0.152.
        double Limit(double cx, double most) => most * Math.Tanh(cx / most);

        const double Omega = 4 * Math.PI;

        // Number of gaps between samples; it is at least 1 here, and every per-gap array below has
        // this length.
        int closed = samples.Count - 1;

        // Rates of the body's motion over each gap: the vertical target, and the bulge, sideways
        // and roll speeds that kick the spring.
        (double sy, double bulge, double twist, double sway)[] tangent = new (double, double, double, double)[closed];
        for (int m = 0; m < closed; m++)
        {
            var (a, b) = (samples[m], samples[m + 1]);
            // The 1e-6 floor keeps duplicate or reversed timestamps from dividing by zero or
            // flipping the rate's sign.
            double gap = Math.Max(b.At - a.At, 1e-6);
            double rate = (b.Body.Y - a.Body.Y) / gap;
            // Vertical target that is zero when the body is still and drops as it moves either
            // way: rate 0 gives -0.075·(0.1-0.1) = 0, rate ±1 gives -0.075·(1.005-0.1) ≈ -0.068.
            double yStill = -0.075 * (Math.Sqrt(rate * rate + 0.01) - 0.1);
            // Tip is taken in degrees and converted to radians before weighting; squash changes
            // weigh more.
            double bulge_ = ((b.Body.Squash - a.Body.Squash) * 1.45
                + (b.Body.Tip - a.Body.Tip) * (Math.PI / 180) * 0.55) / gap;
            double twist_ = (b.Body.X - a.Body.X) * 4.5 / gap;
            // Roll and turn are both taken in degrees, weighted, then converted to radians
            // together.
            double sway_ = ((b.Body.Roll - a.Body.Roll) * 2.2
                + (b.Body.Turn - a.Body.Turn) * 1.05) * (Math.PI / 180) / gap;
            tangent[m] = (yStill, bulge_, twist_, sway_);
        }

        // Each gap's speed is averaged with its neighbours (¼, ½, ¼); a loop wraps around,
        // a one-off repeats its end gaps.
        (double sy, double bulge, double twist, double sway)[] speeds = new (double, double, double, double)[closed];
        for (int m = 0; m < closed; m++)
        {
            // A one-off clamps the neighbour index at 0 and closed-1, so an end gap counts itself
            // twice; a loop wraps index -1 to closed-1. With a single gap all three are the same.
            var forward = tangent[once ? Math.Max(0, m - 1) : (m - 1 + closed) % closed];
            var here = tangent[m];
            var backward = tangent[once ? Math.Min(closed - 1, m + 1) : (m + 1) % closed];
            speeds[m] = (0.25 * forward.sy + 0.5 * here.sy + 0.25 * backward.sy,
                0.25 * forward.bulge + 0.5 * here.bulge + 0.25 * backward.bulge,
                0.25 * forward.twist + 0.5 * here.twist + 0.25 * backward.twist,
                0.25 * forward.sway + 0.5 * here.sway + 0.25 * backward.sway);
        }

        // A damped spring at 2 Hz with the damping ratio above.
        double squashAt = 0, squashSpeed = 0, leanAt = 0, leanSpeed = 0;
        (double sy, double bulge, double twist, double sway) before = once
            ? (0, 0, 0, 0)
            : speeds[closed - 1];

        // Moves both springs across gap idx. It first applies the impulse from the change in
        // speed, then integrates with semi-implicit Euler, updating speed before position. It
        // shares the squash, lean and before state with every caller, so calls must come in gap
        // order. A loop seeds before with the last gap so the first impulse is the change across
        // the wrap. A one-off starts from zero, so its first impulse is the whole first speed.
        void Advance(int idx)
        {
            var s = speeds[idx];

            // The impulse at this leg's start: the offset accelerates against the change in speed.
            squashSpeed -= s.bulge - before.bulge;
            // Sideways motion and roll both kick the lean. The squash spring pulls toward s.sy,
            // while the lean spring always pulls toward 0.
            leanSpeed -= s.twist - before.twist + (s.sway - before.sway);
            before = s;

            double gap = samples[idx + 1].At - samples[idx].At;
            // About 120 substeps per second of gap, at least one; e.g. a 0.25 s gap gives 30 steps
            // of dt ≈ 0.00833. The gap is not clamped here, so a zero gap gives one step with dt
            // 0.
            int steps = Math.Max(1, (int)Math.Ceiling(gap * 120));

            double dt = gap / steps;
            for (int step = 0; step < steps; step++)
            {
                squashSpeed += (-Omega * Omega * (squashAt - s.sy)
                    - 2 * Damping * Omega * squashSpeed) * dt;
                squashAt += squashSpeed * dt;
                leanSpeed += (-Omega * Omega * leanAt
                    - 2 * Damping * Omega * leanSpeed) * dt;
                leanAt += leanSpeed * dt;
            }
        }

        // A loop first runs through a lead-in before cycle zero, so the wrap starts settled.
        if (!once)
        {
            // The lead-in is at most 4.2 s. first becomes the first sample at or after period
            // minus lead-in, so the springs run through the cycle's tail before index 0; it stays
            // 0 if no sample qualifies.
            double leadIn = Math.Min(period, 4.2);
            int first = 0;
            for (int m = 0; m < samples.Count; m++)
                if (samples[m].At >= period - leadIn) { first = m; break; }

            // Starting at the final sample would leave no gap to advance through, so it falls back
            // to running the whole cycle.
            if (first >= closed)
                first = 0;
            // Seeds before with the gap just before first, wrapping, so the first impulse is taken
            // as in a loop.
            before = speeds[((first - 1 + closed) % closed)];
            for (int m = first; m < closed; m++) Advance(m);
            // A short period's tail cannot fill 4.2 s, so one full extra cycle follows. E.g.
            // period 2 gives leadIn 2 and first 0, so the springs run the cycle twice before
            // anything is recorded.
            if (period < 4.2)
                for (int m = 0; m < closed; m++) Advance(m);
        }

        var wobble = new FaceJelly[samples.Count];
        // Records the state at the start of each gap before advancing through it, so wobble[m] is
        // the value at sample m.
        for (int m = 0; m < closed; m++)
        {
            wobble[m] = new FaceJelly(squashAt, leanAt);
            Advance(m);
        }
        // Loops: the final sample repeats the first.
        wobble[closed] = once ? new FaceJelly(squashAt, leanAt) : wobble[0];

        // Decaying on the one-off's strength so it lands on rest exactly as it ends, and
        // limited softly in each direction.
        var result = new List<FaceJelly>(samples.Count);
        for (int m = 0; m < samples.Count; m++)
        {
            // For a one-off the argument falls from period/0.4 at the first sample to 0 at time
            // period; loops keep full strength.
            double strength = once ? FaceBody.Quintic((period - samples[m].At) / 0.4) : 1;
            var tip = wobble[m];
            // Squash is limited more tightly downward (0.16) than upward (0.2); lean is limited to
            // ±0.14 either way.
            result.Add(new FaceJelly(Limit(tip.Squash, tip.Squash < 0 ? 0.16 : 0.2) * strength,
                Limit(tip.Lean, 0.14) * strength));
        }
        if (!once && result.Count > 1) result[^1] = result[0];
        return result;
    }

    /// <summary>The face's wobble at <paramref name="t"/>, interpolated between the samples
    /// <see cref="Follow"/> returned alongside <paramref name="samples"/> — or rest when the
    /// two do not match or are empty. A loop wraps <paramref name="t"/> by
    /// <paramref name="period"/>; a one-off clamps it.</summary>
    public static FaceJelly Interpolated(IReadOnlyList<FaceJelly> wobble,
        IReadOnlyList<FaceSample> samples, double t, double period, bool once)
    {
        // A different count means the wobble was not made from these samples.
        if (wobble.Count != samples.Count || wobble.Count == 0) return Rest;
        if (wobble.Count == 1 || period <= 0) return wobble[0];

        // C# % keeps the sign of t, so a negative t leaves a negative remainder that the next line
        // shifts into range; e.g. t -1 with period 3 gives -1, then 2.
        double time = once ? Math.Clamp(t, 0, period) : t % period;
        if (time < 0) time += period;
        // Times before the first sample or after the last hold the end values.
        if (time <= samples[0].At) return wobble[0];
        int last = samples.Count - 1;
        if (time >= samples[last].At) return wobble[last];

        // Binary search keeping samples[low].At ≤ time < samples[high].At until the two are
        // adjacent; it assumes At ascends.
        int low = 0, high = last;
        while (low + 1 < high)
        {
            int mid = (low + high) >> 1;
            if (samples[mid].At <= time) low = mid; else high = mid;
        }
        double gap = samples[high].At - samples[low].At;
        // A zero-length gap takes the lower sample.
        double fraction = gap > 1e-12 ? (time - samples[low].At) / gap : 0;
        var a = wobble[low];
        var b = wobble[high];
        return new FaceJelly(a.Squash + (b.Squash - a.Squash) * fraction,
            a.Lean + (b.Lean - a.Lean) * fraction);
    }

    /// <summary>How far the face's bounds can be pushed to each side before they meet the
    /// room's <paramref name="outline"/>, less <paramref name="margin"/>, as
    /// (left, right, up, down). Left and right are measured along the bounds' top, middle and
    /// bottom rows, up and down along their left, middle and right columns; each side takes
    /// the tightest of its three.</summary>
    public static (double Left, double Right, double Up, double Down) Room(double minX,
        double minY, double maxX, double maxY, IReadOnlyList<P> outline, double margin)
    {
        // Two or fewer points enclose nothing, so there is no room on any side.
        if (outline.Count <= 2) return (0, 0, 0, 0);

        // The third item of the spline result is walked as a closed loop: the last point joins
        // back to the first.
        var edge = HeadGeometry.Spline(outline).Item3;
        if (edge.Count <= 2) return (0, 0, 0, 0);

        // The bounds' middle splits the crossings into the near side and the far side.
        double midX = (minX + maxX) * .5, midY = (minY + maxY) * .5;

        // X positions where each edge segment meets the horizontal line y. Horizontal segments and
        // those wholly above or below give NaN and are dropped. An endpoint lying exactly on y
        // counts, so a vertex shared by two segments can appear twice.
        List<double> Crossings(double y) => [.. edge.Select((p, idx) =>
        {
            var q = edge[(idx + 1) % edge.Count];
            return p.Y == q.Y || (p.Y - y) * (q.Y - y) > 0
                ? double.NaN
                : p.X + (y - p.Y) / (q.Y - p.Y) * (q.X - p.X);
        }).Where(value => !double.IsNaN(value))];
        // The same as Crossings, but for the vertical line x, returning Y positions.
        List<double> CrossingsX(double x) => [.. edge.Select((p, idx) =>
        {
            var q = edge[(idx + 1) % edge.Count];
            return p.X == q.X || (p.X - x) * (q.X - x) > 0
                ? double.NaN
                : p.Y + (x - p.X) / (q.X - p.X) * (q.Y - p.Y);
        }).Where(value => !double.IsNaN(value))];

        double[] rows = [minY, midY, maxY];
        double[] columns = [minX, midX, maxX];

        // Nearest crossing right of the middle, minus maxX; with no crossing the default of maxX
        // gives 0. The tightest of the three rows wins; e.g. crossings at 120, 110 and 130 with
        // maxX 100 give right 10.
        double right = rows.Min(y => Crossings(y).Where(x => x > midX).DefaultIfEmpty(maxX).Min() - maxX);
        double left = rows.Min(y => minX - Crossings(y).Where(x => x < midX).DefaultIfEmpty(minX).Max());
        double up = columns.Min(x => minY - CrossingsX(x).Where(y => y < midY).DefaultIfEmpty(minY).Max());
        double down = columns.Min(x => CrossingsX(x).Where(y => y > midY).DefaultIfEmpty(maxY).Min() - maxY);

        // The margin is taken off, and negative room, as when the bounds already pass the outline,
        // becomes 0.
        return (Math.Max(left - margin, 0), Math.Max(right - margin, 0),
            Math.Max(up - margin, 0), Math.Max(down - margin, 0));
    }
}

/*
 * Builds a puffed 3D solid from a 2D face outline and answers two questions with it. The first is
 * how far the drawn edge reaches along each of 72 rays once the solid is turned and tipped; the
 * second is where a point on the surface lands. The constructor thins the outline around its
 * vertex mean, stacks 25 scaled rings in depth and records the untilted reach. Reach rotates and
 * projects every ring, then marks each ring segment and each link to the next ring onto the rays,
 * keeping the farthest crossing. Edge turns a reach array back into points, and Seat places a
 * point under the same rotation and perspective.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Heads;

/// <summary>The face's outline as a puffed solid: rings of the outline stacked in depth, so that
/// turning and tipping it shows how far its edge reaches along each ray, and where a point on
/// its surface lands.</summary>
public sealed class FaceSolid
{
    /// <summary>How many rays the outline is sampled over — 5° apiece.</summary>
    public const int Bins = 72;

    /// <summary>Unit direction of each ray, starting at angle 0.</summary>
    private static readonly (double X, double Y)[] Rays = [.. Enumerable.Range(0, Bins)
        .Select(bin => { double c = 2 * Math.PI * bin / Bins; return (Math.Cos(c), Math.Sin(c)); })];

    /// <summary>How squared the cross-section's corners stay.</summary>
    private const double Fullness = .72;

    /// <summary>
    /// Entry [stack][i] is outline offset i at that ring. Every ring has the same count and order,
    /// which Reach relies on to link point i of one ring to point i of the next.
    /// </summary>
    private readonly (double X, double Y, double Z)[][] _rings;
    /// <summary>
    /// Sets the perspective: a point at depth z is drawn at 1/(1 - z/(2.5·_side)). The constructor
    /// floors it at 1.
    /// </summary>
    private readonly double _side;

    /// <summary>The clay's middle, the origin of every radius below.</summary>
    public P Middle { get; }

    /// <summary>The solid's half-depth: 0.6 of the outline's mean radius.</summary>
    public double Depth { get; }

    /// <summary>The untilted edge's reach along each ray, starting at angle 0°.</summary>
    public double[] Rest { get; }

    /// <summary>The outline stacked into 25 rings from back to front, each scaled by its
    /// height on the cross-section.</summary>
    /// <param name="outline">The face's outline.</param>
    /// <param name="side">The face's size, which sets how strongly depth is foreshortened.</param>
    public FaceSolid(IReadOnlyList<P> outline, double side)
    {
        // The count is floored at 1 so an empty outline gives Middle (0, 0) rather than NaN.
        int count = Math.Max(outline.Count, 1);
        Middle = new P(outline.Sum(p => p.X) / count, outline.Sum(p => p.Y) / count);

        // Outlines of two or fewer points are used as given; longer ones are splined first.
        var points = outline.Count <= 2 ? outline
            : HeadGeometry.Spline(outline).Item3;
        // Thins to about 72 points; e.g. 300 spline points give step 4 and 75 offsets.
        int step = Math.Max(1, points.Count / 72);
        var offset = new List<(double X, double Y)>();
        for (int idx = 0; idx < points.Count; idx += step)
            offset.Add((points[idx].X - Middle.X, points[idx].Y - Middle.Y));

        // An empty outline keeps mean 1, so Depth is 0.6.
        double mean = offset.Count > 0
            ? offset.Average(p => Math.Sqrt(p.X * p.X + p.Y * p.Y)) : 1;
        Depth = 0.6 * mean;

        _side = Math.Max(side, 1);
        _rings = new (double X, double Y, double Z)[25][];

        // Each ring scales by cos-to-the-Fullness of its angle on the cross-section and sits at
        // the sine of it in depth; the widest ring as shown sets the untilted edge.
        double maxM = 1;
        for (int stack = 0; stack <= 24; stack++)
        {
            // theta runs from -π/2 to π/2 in 7.5° steps. Stack 0 is the back tip (scale ≈ 0, z =
            // -Depth), stack 12 is the full-size ring at z = 0, and stack 24 is the front tip.
            double theta = -Math.PI / 2 + (Math.PI * stack / 24);
            // A Fullness below 1 fattens the profile: at theta 60° the cosine is 0.5 and the scale
            // is 0.5^0.72 ≈ 0.607.
            double scale = Math.Pow(Math.Max(Math.Cos(theta), 0), Fullness);
            double z = Depth * Math.Sin(theta);
            _rings[stack] = [.. offset.Select(p => (p.X * scale, p.Y * scale, z))];

            // This ring's drawn scale; rings with positive z are drawn larger, so maxM can exceed
            // 1. Starting maxM at 1 keeps it from falling below the middle ring.
            double shown = scale / Math.Max(0.2, 1 - z / (_side * 2.5));
            if (shown > maxM) maxM = shown;
        }

        (double X, double Y, double Theta)[] widest =
            [.. offset.Select(p => (p.X * maxM, p.Y * maxM, Math.Atan2(p.Y, p.X)))];
        // The untilted edge comes from the flat outline scaled by maxM, marked ray by ray and then
        // gap-filled.
        var rest = new double[Bins];
        for (int idx = 0; idx < widest.Length; idx++)
            MarkSegment(widest[idx], widest[(idx + 1) % widest.Length], 2 * Math.PI / Bins, rest);
        FillGaps(rest);
        Rest = rest;
    }

    /// <summary>Rotates <paramref name="p"/> by the tip about X, then by the turn about Y.</summary>
    private static (double X, double Y, double Z) Turned((double X, double Y, double Z) p,
        (double CosTip, double SinTip, double CosTurn, double SinTurn) c)
    {
        double y = p.Y * c.CosTip + p.Z * c.SinTip;
        double z = -p.Y * c.SinTip + p.Z * c.CosTip;
        return (p.X * c.CosTurn + z * c.SinTurn, y, -p.X * c.SinTurn + z * c.CosTurn);
    }

    /// <summary>The cosines and sines of the turn and tip, given in degrees.</summary>
    private static (double CosTip, double SinTip, double CosTurn, double SinTurn) Turning(double turn, double tip) =>
        (Math.Cos(tip * (Math.PI / 180)), Math.Sin(tip * (Math.PI / 180)),
         Math.Cos(turn * (Math.PI / 180)), Math.Sin(turn * (Math.PI / 180)));

    /// <summary>A point as drawn: nearer points are shown larger.</summary>
    private (double X, double Y) Shown((double X, double Y, double Z) p)
    {
        // The 0.2 floor keeps the denominator positive as z nears 2.5·_side, so the scale never
        // exceeds 5; e.g. _side 100 and z 50 give 1/(1-0.2) = 1.25.
        double scale = 1 / Math.Max(0.2, 1 - p.Z / (_side * 2.5));
        return (p.X * scale, p.Y * scale);
    }

    /// <summary>Widens <paramref name="reach"/> on every ray the segment from
    /// <paramref name="a"/> to <paramref name="b"/> crosses to where it crosses.</summary>
    private static void MarkSegment((double X, double Y, double Theta) a, (double X, double Y, double Theta) b,
        double step, double[] reach)
    {
        // The angle span is wrapped into [-π, π] so a segment crossing the ±π seam sweeps the
        // short way.
        double span = b.Theta - a.Theta;
        if (span > Math.PI) span -= 2 * Math.PI;
        else if (span < -Math.PI) span += 2 * Math.PI;

        // Orders the endpoints counter-clockwise so first..last are the ray indices inside the
        // sweep. k may be negative or past Bins and is wrapped below.
        var from = span >= 0 ? a : b;
        var to = span >= 0 ? b : a;
        int first = (int)Math.Ceiling(from.Theta / step);
        int last = (int)Math.Floor((from.Theta + Math.Abs(span)) / step);
        if (first > last) return;

        // The ray r meets the segment from + t·d at distance (from × to)/(r × d); rays parallel to
        // the segment are skipped.
        double cross = from.X * to.Y - from.Y * to.X;
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        for (int k = first; k <= last; k++)
        {
            int bin = (k % Bins + Bins) % Bins;
            var ray = Rays[bin];
            double denominator = ray.X * dy - ray.Y * dx;
            if (Math.Abs(denominator) <= 1e-9) continue;
            double distance = cross / denominator;
            // Keeps only the farthest crossing, so each bin holds the outermost edge. Bins start
            // at 0, so negative distances are never stored.
            if (distance > reach[bin]) reach[bin] = distance;
        }
    }

    /// <summary>Rays no segment reached take the larger of their neighbours.</summary>
    private static void FillGaps(double[] reach)
    {
        // A single pass in bin order, so an empty bin filled here can pass its value on to the
        // following empty bin. Bin 0 reads bin 71 before the pass reaches it.
        for (int bin = 0; bin < Bins; bin++)
            if (reach[bin] <= 0)
                reach[bin] = Math.Max(reach[(bin + Bins - 1) % Bins], reach[(bin + 1) % Bins]);
    }

    /// <summary>The edge's reach along each ray with the solid turned and tipped by the given
    /// degrees; <see cref="Rest"/> when both are negligible.</summary>
    public double[] Reach(double turn, double tip)
    {
        // Returns the same array as Rest, not a copy.
        if (Math.Abs(turn) < 0.01 && Math.Abs(tip) < 0.01) return Rest;

        var turning = Turning(turn, tip);
        var shown = new (double X, double Y, double Theta)[_rings.Length][];
        // Every ring point is rotated, then projected, with its drawn angle kept for MarkSegment.
        for (int stack = 0; stack < _rings.Length; stack++)
        {
            var ring = _rings[stack];
            var placed = new (double X, double Y, double Theta)[ring.Length];
            for (int idx = 0; idx < ring.Length; idx++)
            {
                var point = Shown(Turned(ring[idx], turning));
                placed[idx] = (point.X, point.Y, Math.Atan2(point.Y, point.X));
            }
            shown[stack] = placed;
        }

        var reach = new double[Bins];
        for (int stack = 0; stack < shown.Length; stack++)
        {
            var ring = shown[stack];
            for (int idx = 0; idx < ring.Length; idx++)
            {
                // Marks each ring's own loop and the links between neighbouring rings at the same
                // index, so the sides between rings reach the edge once tipping exposes them.
                MarkSegment(ring[idx], ring[(idx + 1) % ring.Length], 2 * Math.PI / Bins, reach);
                if (stack + 1 < shown.Length)
                    MarkSegment(ring[idx], shown[stack + 1][idx], 2 * Math.PI / Bins, reach);
            }
        }
        FillGaps(reach);
        return reach;
    }

    /// <summary>The edge's points, one per ray of <paramref name="reach"/>.</summary>
    public P[] Edge(IReadOnlyList<double> reach)
    {
        // Ray spacing comes from reach.Count, so any count works; 72 gives 5° rays starting along
        // +X.
        double step = 2 * Math.PI / reach.Count;
        var edge = new P[reach.Count];
        for (int ray = 0; ray < reach.Count; ray++)
        {
            double angle = ray * step;
            edge[ray] = new P(Middle.X + reach[ray] * Math.Cos(angle), Middle.Y + reach[ray] * Math.Sin(angle));
        }
        return edge;
    }

    /// <summary>Where a point on the face's surface goes when the solid is turned and tipped:
    /// its shift as drawn, how much the surface there is foreshortened along X and Y, how far
    /// its normal faces the viewer, and its change in drawn size.</summary>
    public (double DX, double DY, double ScaleX, double ScaleY, double Facing, double Size) Seat(P point,
        double turn, double tip)
    {
        double dx = point.X - Middle.X;
        double dy = point.Y - Middle.Y;
        // Fractional bin of the point's angle, with negative atan2 results shifted up by a full
        // turn. E.g. an angle of 92.5° gives bin 18.5, halfway between Rest[18] and Rest[19].
        double bin = Math.Atan2(dy, dx) / (2 * Math.PI) * Rest.Length;
        if (bin < 0) bin += Rest.Length;
        int low = (int)bin % Rest.Length;
        double fraction = bin - (int)bin;
        double rim = Math.Max(Rest[low] * (1 - fraction) + Rest[(low + 1) % Rest.Length] * fraction, 1e-6);
        // Radius relative to the rim, capped at 0.95 so points at the edge keep some depth. z is
        // then Depth·√(1 - along^2.78); e.g. along 0.5 gives about 0.924·Depth.
        double along = Math.Min(Math.Sqrt(dx * dx + dy * dy) / rim, 0.95);
        (double X, double Y, double Z) surface =
            (dx, dy, Depth * Math.Sqrt(Math.Max(0, 1 - Math.Pow(along, 2.7777777777777777))));

        var turning = Turning(turn, tip);
        var turned = Turned(surface, turning);
        var moved = Shown(turned);
        var still = Shown(surface);
        // size is the drawn scale after turning divided by the scale before, clamped to 0.78–1.18.
        double near = 1 / Math.Max(0.2, 1 - surface.Z / (_side * 2.5));
        double size = Math.Clamp(1 / Math.Max(0.2, 1 - turned.Z / (_side * 2.5)) / near, 0.78, 1.18);

        // The normal is the gradient of x²/rim² + y²/rim² + z²/Depth² at the point, normalised.
        double gx = dx / (rim * rim);
        double gy = dy / (rim * rim);
        double gz = surface.Z / Math.Max(Depth * Depth, 1e-9);
        double length = Math.Max(Math.Sqrt(gx * gx + gy * gy + gz * gz), 1e-12);
        (double X, double Y, double Z) normal = (gx / length, gy / length, gz / length);

        // Tangents along X and Y in the plane normal to that direction; once turned, their X and Y
        // components give the foreshortening. The 1e-6 floor keeps an edge-on normal from dividing
        // by zero.
        var acrossX = Turned((1, 0, -normal.X / Math.Max(Math.Abs(normal.Z), 1e-6)), turning);
        var acrossY = Turned((0, 1, -normal.Y / Math.Max(Math.Abs(normal.Z), 1e-6)), turning);
        // Facing is the turned normal's Z, so 1 when it points straight at the viewer, the +Z side
        // that Shown draws larger.
        return (moved.X - still.X, moved.Y - still.Y, Math.Abs(acrossX.X), Math.Abs(acrossY.Y),
            Turned(normal, turning).Z, size);
    }
}

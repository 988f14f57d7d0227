/*
 * Geometry helpers for heads: they generate outlines in shape space, where one unit is Unit canvas
 * units about the centre 512, smooth them into a path, and fit them with an optional hat into the
 * canvas. Numbers are rounded and printed to match JavaScript's rounding and number formatting, so
 * the path strings come out in that form. Eye wraps feature marks in a translate-and-scale step,
 * and every feature in Layout is placed through it.
 */
using System.Globalization;

namespace Taltedex.Core.Heads;

public static partial class HeadGeometry
{
    public const double Unit = 300;
    const double Tau = 2 * Math.PI;

    public const string Frame = "M350 0h324c101 0 151 0 205 17 60 22 106 68 128 128 17 54 17 104 17 205v324c0 101 0 151-17 205-22 60-68 106-128 128-54 17-104 17-205 17h-324c-101 0-151 0-205-17-60-22-106-68-128-128-17-54-17-104-17-205v-324c0-101 0-151 17-205 22-60 68-106 128-128 54-17 104-17 205-17z";
    public const string PanelPath = "M322 54h380c77 0 116 0 157 13 46 17 81 52 98 98 13 41 13 80 13 157v380c0 77 0 116-13 157-17 46-52 81-98 98-41 13-80 13-157 13h-380c-77 0-116 0-157-13-46-17-81-52-98-98-13-41-13-80-13-157v-380c0-77 0-116 13-157 17-46 52-81 98-98 41-13 80-13 157-13z";

    // JS's Math.round for the non-negative, non-NaN values used in this file.
    public static double JsRound(double v) => Math.Floor(v + 0.5);

    // Rounding to 0.1 and to 0.001.
    public static double N1(double v) => JsRound(v * 10) / 10;
    /// <summary>
    /// N3(0.81234) is 0.812, and N1(102.46) is 102.5.
    /// </summary>
    public static double N3(double v) => JsRound(v * 1000) / 1000;

    // JS number-to-string: integers print without '.0', everything else round-trips.
    public static string Js(double v)
    {
        // -0.0 equals 0 here too, so it also prints "0".
        if (v == 0) return "0";
        var r = Math.Round(v, MidpointRounding.AwayFromZero);
        // Whole values below 1e15 print through long, so 3.0 becomes "3"; other values use the
        // round-trip format.
        if (v == r && Math.Abs(v) < 1e15) return ((long)v).ToString(CultureInfo.InvariantCulture);
        return v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sampling starts at -π/2, which in y-down coordinates is the top point (0, -1), and goes
    /// clockwise.
    /// </summary>
    static P[] Around(int count, Func<double, P> at) =>
        [.. Enumerable.Range(0, count).Select(i => at(i / (double)count * Tau - Math.PI / 2))];

    static P[] Sampled(int count, Func<double, P> at) =>
        [.. Enumerable.Range(0, count).Select(i => at(i / (double)count * Tau))];

    /// <summary>
    /// reach gives each vertex its own radius, so alternating values make a star; dy shifts the
    /// whole ring down.
    /// </summary>
    static P[] Ring(int count, Func<int, double> reach, double dy = 0) => [.. Enumerable.Range(0, count)
        .Select(i => { var a = -Math.PI / 2 + i * Tau / count; return new P(Math.Cos(a) * reach(i), Math.Sin(a) * reach(i) + dy); })];

    /// <summary>
    /// Each corner becomes two points cut a fraction toward each neighbour, doubling the count; a
    /// triangle gives six points, and the spline then rounds the corners.
    /// </summary>
    static P[] Rounded(P[] corners, double cut) => [.. corners.SelectMany((p, i) =>
    {
        var prev = corners[(i + corners.Length - 1) % corners.Length]; var next = corners[(i + 1) % corners.Length];
        return new[] { new P(p.X + (prev.X - p.X) * cut, p.Y + (prev.Y - p.Y) * cut), new P(p.X + (next.X - p.X) * cut, p.Y + (next.Y - p.Y) * cut) };
    })];

    /// <summary>
    /// Powers below 1 push the points toward the box corners; 0.30 makes Square nearly square.
    /// </summary>
    static P[] Superellipse(double w, double h, double power, int count = 40) => Around(count, t =>
    {
        double a = Math.Cos(t), b = Math.Sin(t);
        return new P(Math.Sign(a) * Math.Pow(Math.Abs(a), power) * w, Math.Sign(b) * Math.Pow(Math.Abs(b), power) * h);
    });

    static P[] Wobble(P[] points, int seed, double amount)
    {
        // The seed only sets two phases, so equal seeds give identical wobbles.
        double p = seed % 997 / 997.0 * Tau, q = seed % 613 / 613.0 * Tau;
        return [.. points.Select(pt =>
        {
            double a = Math.Atan2(pt.Y, pt.X);
            // The radial factor stays within 1 ± amount, because the weights 0.6 and 0.4 add up to
            // 1.
            double w = 1 + amount * (Math.Sin(3 * a + p) * 0.6 + Math.Sin(5 * a + q) * 0.4);
            return new P(pt.X * w, pt.Y * w);
        })];
    }

    // A field of circles unioned by sampling the support function: at every angle the hull reaches
    // the farthest any puff is through.  No paths, no boolean ops.
    internal static P[] Cloud()
    {
        // Each puff is (centre x, centre y, radius) in shape units.
        var puffs = new[] { (-0.58, -0.02, 0.44), (-0.14, -0.36, 0.50), (0.40, -0.26, 0.44), (0.72, 0.08, 0.36) };
        var origin = new P(0, 0.12);
        return Around(72, t =>
        {
            double dx = Math.Cos(t), dy = Math.Sin(t);
            // The base reach lies on an ellipse with semi-axes 0.98 and 0.40 about the origin, and
            // it fills in between the puffs.
            double reach = 1 / Math.Sqrt(dx / 0.98 * (dx / 0.98) + dy / 0.40 * (dy / 0.40));
            foreach (var (x, y, rad) in puffs)
            {
                double px = x - origin.X, py = y - origin.Y, along = dx * px + dy * py;
                // This is the ray–circle discriminant: when it is negative the ray misses that
                // puff, and otherwise along + √under is the far crossing.
                double under = along * along - (px * px + py * py - rad * rad);
                if (under >= 0) reach = Math.Max(reach, along + Math.Sqrt(under));
            }
            return new P(origin.X + dx * reach, origin.Y + dy * reach);
        });
    }

    // A closed uniform cubic B-spline, flattened to polygon corners with 6 segments per patch.
    // Tangents at every corner follow from the corner's neighbours alone.
    public static (List<(P, P, P)> Handles, string Path, List<P> Poly) Spline(IReadOnlyList<P> p)
    {
        string R(double v) => Js(JsRound(v));
        int n = p.Count;
        var handles = new List<(P, P, P)>();
        var poly = new List<P>();
        // Each segment i runs from p[i] to p[i+1] with Catmull-Rom-style handles, so the path
        // starts at p[0] and the last segment closes back onto it.
        var d = new System.Text.StringBuilder($"M{R(p[0].X)} {R(p[0].Y)}");
        for (int i = 0; i < n; i++)
        {
            var A = p[(i - 1 + n) % n]; var B = p[i]; var C = p[(i + 1) % n]; var D = p[(i + 2) % n];
            var c1 = new P(B.X + (C.X - A.X) / 6, B.Y + (C.Y - A.Y) / 6);
            var c2 = new P(C.X - (D.X - B.X) / 6, C.Y - (D.Y - B.Y) / 6);
            d.Append($"C{R(c1.X)} {R(c1.Y)} {R(c2.X)} {R(c2.Y)} {R(C.X)} {R(C.Y)}");
            handles.Add((c1, c2, C));
            // t runs from 0 to 5/6 only, because t = 1 is the next segment's start; Poly therefore
            // holds 6 * n points.
            for (int j = 0; j < 6; j++)
            {
                double t = j / 6.0, s = 1 - t;
                poly.Add(new P(s * s * s * B.X + 3 * s * s * t * c1.X + 3 * s * t * t * c2.X + t * t * t * C.X,
                               s * s * s * B.Y + 3 * s * s * t * c1.Y + 3 * s * t * t * c2.Y + t * t * t * C.Y));
            }
        }
        return (handles, d + "Z", poly);
    }

    // The form table.  Each entry gives the outline, the rest offset, and the eye scale.
    public static (P[] Shape, (double GapDx, double GapDy, double Scale) Seat) Form(HeadForm form, int seed) => form switch
    {
        HeadForm.Round => (Around(40, t => new P(Math.Cos(t), Math.Sin(t))), (0, -0.04, 1)),
        HeadForm.Blob => (Wobble(Around(40, t => new P(Math.Cos(t) * 1.05, Math.Sin(t) * 0.9 + 0.03)), seed, 0.08), (0, -0.04, 1)),
        HeadForm.Square => (Superellipse(0.93, 0.93, 0.30, 48), (0, -0.04, 1)),
        HeadForm.Pill => ([.. new[] { -1.0, 1.0 }.SelectMany(side => Enumerable.Range(0, 13).Select(i =>
        {
            // side -1 gives the right cap centred at x = 0.42, and side +1 the left cap at -0.42,
            // with 13 points each.
            double a = side * Math.PI / 2 + i * Math.PI / 12;
            return new P(-side * 0.42 + Math.Cos(a) * 0.66, Math.Sin(a) * 0.66);
        }))], (0, -0.02, 0.92)),
        HeadForm.Triangle => (Rounded([new P(0, -1.04), new P(1.06, 0.78), new P(-1.06, 0.78)], 0.24), (0, 0.30, 0.86)),
        HeadForm.Hex => (Rounded(Ring(6, _ => 1), 0.20), (0, -0.02, 1)),
        HeadForm.Cloud => (Cloud().Select(p => new P(p.X * 1.04 - 0.06, p.Y * 1.04 + 0.14)).ToArray(), (-0.02, 0.10, 0.92)),
        HeadForm.Drop => (Sampled(48, t => new P(1.04 * Math.Sin(t) * Math.Pow(Math.Sin(t / 2), 0.8), -Math.Cos(t) * 1.06 - 0.08)), (0, 0.34, 0.9)),
        HeadForm.Star => (Rounded(Ring(10, i => i % 2 == 1 ? 0.58 : 1.08, 0.08), 0.18), (0, 0.12, 0.78)),
        _ => (Sampled(48, t => { double s = Math.Sin(t); return new P(s * s * s * 1.02, -(13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t)) / 16 - 0.12); }), (-0.04, 0.08, 0.9)),
    };

    // Per-state pose: the eyes' offset, and each eye's turn in degrees.
    static ((double, double), (double, double)) Pose(HeadState state) => state switch
    {
        HeadState.Idle => ((0.30, -0.28), (-20, -20)),
        HeadState.Thinking or HeadState.Speaking => ((0, 0.02), (0, 0)),
        HeadState.Done => ((0, -0.08), (24, -24)),
        _ => ((0, 0.10), (90, 90)),
    };

    /// <summary>
    /// Corner offsets from the hat seat: (X, Y) marks one corner and W the other corner's x.
    /// Besides Beanie, which is computed from the seat width, only the hats listed here have a box,
    /// and HatBox[hat] throws for any other.
    /// </summary>
    static readonly Dictionary<HeadHat, (double X, double Y, double W)> HatBox = new()
    {
        [HeadHat.Crown] = (-186, -197, 163),
        [HeadHat.Halo] = (-179, -154, 179),
        [HeadHat.Sprout] = (-131, -178, 154),
        [HeadHat.Party] = (-114, -307, 178),
        [HeadHat.Bow] = (-59, -64, 206),
    };

    // y is the top of the outline near the rest offset; k follows the outline's width 0.3 below
    // that top, clamped to 130..190.  The Bow is shifted along that width.
    public static (double X, double Y, double K) HatSeat(Head head, IReadOnlyList<P> points)
    {
        double fx = Form(head.Form, head.Seed).Seat.GapDx;
        // The top is searched only among points near the form's seat x, so a side lobe cannot be
        // taken for it; if none are near, all points are used.
        var near = points.Where(p => Math.Abs(p.X - fx) < 0.35).ToList();
        var pool = near.Count == 0 ? points.ToList() : near;
        var top = pool.Skip(1).Aggregate(pool[0], (best, p) => p.Y < best.Y ? p : best);
        var rim = points.Where(p => Math.Abs(p.Y - (top.Y + 0.3)) < 0.12).ToList();
        // The half-width is in canvas units and defaults to 160; K clamps it to 130..190, so 160
        // gives 1.0 and 190 gives 1.19.
        double half = rim.Count == 0 ? 160 : rim.Max(p => Math.Abs(p.X - top.X)) * Unit;
        return (512 + top.X * Unit + (head.Hat == HeadHat.Bow ? half * 0.45 - 74 : 0),
                512 + top.Y * Unit,
                JsRound(Math.Max(130, Math.Min(190, half)) / 1.6) / 100);
    }

    // Fits the outline, with the hat's box if any, into 984 units about the centre.
    public static HeadPlacement? Placement(Head head, IReadOnlyList<P> points, bool withHat)
    {
        var hat = withHat ? head.Hat : HeadHat.None;
        // A tiled head gets a fixed fit only when it wears a hat: scale 0.8 with x 102.4 keeps it
        // centred, since 512 - 0.8 * 512 = 102.4.
        if (head.Tile != HeadTile.None) return hat == HeadHat.None ? null : new(0.8, 102.4, 160);
        var measured = Spline(points).Poly.Select(p => new P(512 + p.X * Unit, 512 + p.Y * Unit)).ToList();
        if (hat != HeadHat.None)
        {
            var (seatX, seatY, width) = HatSeat(head, points);
            var (dx, dy, w) = hat == HeadHat.Beanie ? (-170 * width, -136.0, 170 * width) : HatBox[hat];
            measured.Add(new(seatX + dx, seatY + dy));
            measured.Add(new(seatX + w, seatY));
        }
        double minX = measured.Min(p => p.X), maxX = measured.Max(p => p.X), minY = measured.Min(p => p.Y), maxY = measured.Max(p => p.Y);
        // The scale fits the wider span into 984, leaving a margin of 20 on each side; a bare
        // Round spans about 600, so the scale is about 1.64.
        double s = Math.Min(984.0 / (maxX - minX), 984.0 / (maxY - minY));
        return new(N3(s), N1(512 - s * (minX + maxX) / 2), N1(512 - s * (minY + maxY) / 2));
    }

    /// <summary>
    /// Straight segments through points rounded to 0.1.
    /// </summary>
    static string PathData(IEnumerable<P> points) => "M" + string.Join("L", points.Select(p => Js(N1(p.X)) + " " + Js(N1(p.Y)))) + "Z";

    /// <summary>
    /// Under the Matrix theme only Ink without blush qualifies; otherwise the head must also be
    /// unthemed and untiled, and have plain or Round specs and no hearts or googly eyes.
    /// </summary>
    public static bool InvertsOnDarkPage(Head head) => head.Theme == HeadTheme.Matrix
        ? head.Color == HeadColor.Ink && !head.Blush
        : head.Themed is null && head.Color == HeadColor.Ink && head.Tile == HeadTile.None && !head.Blush
            && head.Look is not HeadLook.Hearts and not HeadLook.Googly && (head.Specs == HeadSpecs.None || head.Specs == HeadSpecs.Round);

    public static readonly string Star = PathData(Enumerable.Range(0, 10).Select(i =>
    {
        // Ten points starting at the top, alternating between outer radius 54 and inner radius 24.
        double a = -Math.PI / 2 + i * Math.PI / 5, r = i % 2 == 1 ? 24.0 : 54.0;
        return new P(Math.Cos(a) * r, Math.Sin(a) * r);
    }));

    public static readonly string Heart = PathData(Sampled(28, t =>
    {
        double s = Math.Sin(t);
        // The same parametric heart curve as the default form outline, scaled by 51 and moved down
        // 3.
        return new P(s * s * s * 51, 3 - (13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t)) / 16 * 51);
    }));

    public static readonly HeadRgb Gold = new(0xF5C542);
    public static readonly HeadRgb White = new(0xFFFFFF);
    public static readonly HeadRgb DarkEye = new(0x1A1A1A);

    // Places a figure at x,y, scaled by k and turned by `turn` degrees, ahead of the figure's own
    // transform.  A turn of zero adds no step.
    internal static List<HeadMark> Eye(double x, double y, double k, List<HeadMark> body, double turn = 0)
    {
        // The turn rotates about the figure's local origin after rounding to 0.1.
        var steps = new List<HeadTransformStep> { new HeadTransformStep.Translate(N1(x), N1(y)), new HeadTransformStep.Scale(N3(k)) };
        if (turn != 0) steps.Add(new HeadTransformStep.Rotate(N1(turn), 0, 0));
        // Each mark is copied with `with`, so the marks passed in keep their own transforms.
        return [.. body.Select(m => m with { Transform = [.. steps, .. m.Transform] })];
    }
}

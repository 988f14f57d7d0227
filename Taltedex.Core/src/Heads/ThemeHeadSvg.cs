/*
 * Builds a complete SVG for a head on a 1024-unit tile, using one of the robot, dots, orb, pixel
 * or glyph themes. Svg resolves the head's colour to a Tone and works out how far the face rests
 * off centre. It then hands the head to one theme builder, which returns a Made: a frame colour, a
 * panel fill, defs and body markup. Svg wraps these in the shared Frame and Panel paths and clips
 * the body to the panel. Robot outlines are built from the Models table through a spline and
 * cached per shape or seed in GeometryCache. Every clip, gradient and filter id is prefixed with
 * the caller's id, and with d2d the blurs are replaced by radial gradients and the hook attributes
 * are stripped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Heads;

/// <summary>
/// The head themes (robot, orb, dots, pixel, glyph) as SVG on a 1024-unit grid.
/// The face and the tray icon share the same space.
///
/// The animations live in CSS and key on the class hooks; the markup carries
/// no SMIL, so it embeds cleanly as a data: URI.
/// </summary>
public static class ThemeHeadSvg
{
    // ==== geometry =========================================================

    private const double Tau = Math.PI * 2;

    /// <summary>
    /// Maps a colour name to its four shades, which fill Panel, Accent, Light and Deep in that
    /// order. Several names carry identical values, so two keys can render the same. ToneOf falls
    /// back to "mint" for any key not listed here.
    /// </summary>
    public static readonly Dictionary<string, Tone> Tones = new()
    {
        ["ink"]   = new("#F7F5F0", "#2EC4B6", "#A8F0E8", "#148F86"),
        ["mint"]  = new("#BDEEDF", "#078267", "#B4F8E4", "#045845"),
        ["teal"]  = new("#AEE6EE", "#057E93", "#B8F2FB", "#005564"),
        ["sky"]   = new("#BCD9FF", "#2770D9", "#CBE0FF", "#0048A2"),
        ["lilac"] = new("#D7CCFF", "#795CDF", "#DDD3FF", "#5321B5"),
        ["pink"]  = new("#FFC7E1", "#CC3582", "#FFD3E8", "#9C025D"),
        ["coral"] = new("#FFC4B6", "#CD422C", "#FFD5CB", "#9F1B04"),
        ["peach"] = new("#FFDAB6", "#C15003", "#FFE3C4", "#8E3901"),
        ["butter"] = new("#FFDAB6", "#C15003", "#FFE3C4", "#8E3901"),   // its old name
        ["lime"]  = new("#B3E8C6", "#03843C", "#C2ECD1", "#065B28"),
        ["paper"] = new("#E7E1D3", "#EFE9DB", "#FFFFFF", "#8F8672"),
        ["red"]   = new("#F9B8B7", "#DE2627", "#FAC6C5", "#9B1B1A"),
        ["grass"] = new("#B3E8C6", "#03843C", "#C2ECD1", "#065B28"),
        ["forest"] = new("#B0CEBF", "#23784E", "#BFD8CC", "#195437"),
        ["cobalt"] = new("#B4C4FF", "#2E5BFF", "#C2CFFF", "#2040B3"),
        ["denim"] = new("#B8C4E0", "#3A5BA8", "#C6CFE6", "#294076"),
        ["grape"] = new("#D0B8F9", "#7C3AED", "#D9C6FA", "#5729A6"),
        ["plum"] = new("#D5BAD9", "#8A3F96", "#DDC7E1", "#612C69"),
        ["magenta"] = new("#F4AFD5", "#D91585", "#F6BFDD", "#980F5C"),
        ["rose"] = new("#FFC7E1", "#CC3582", "#FFD3E8", "#9C025D"),
        ["wine"] = new("#E3B4C2", "#B03055", "#E8C3CE", "#7B223C"),
        ["caramel"] = new("#D5C2B7", "#8A5638", "#DDCEC5", "#613C27"),
        ["cocoa"] = new("#D5C2B7", "#8A5638", "#DDCEC5", "#613C27"),
        ["slate"] = new("#CACED4", "#6B7688", "#D4D7DC", "#4B535F"),
    };

    /// <summary>
    /// Panel fills the coloured tile and the robot's outline halo and antenna backs. Accent is the
    /// main fill, Light gives highlights and Deep gives the shaded edges, in every theme that reads
    /// a Tone.
    /// </summary>
    public sealed record Tone(string Panel, string Accent, string Light, string Deep);

    /// <summary>
    /// Only RobotMarkup builds a Paint, always with Ink as the ink and the tone's Panel as Paper.
    /// FaceMarkup and MouthMarkup read its Accent, Light and Deep.
    /// </summary>
    private sealed record Paint(string Ink, string Accent, string Light, string Deep, string Paper);

    /// <summary>
    /// The tile treatment chosen by GroundOf. Dark switches the themes between glows on dark tiles
    /// and shadows or backing on light ones. Defs holds any gradient that Panel refers to by url.
    /// </summary>
    private sealed record Ground(string Frame, string Panel, string Mark, bool Dark, string Defs);

    /// <summary>
    /// What each theme builder returns to Svg. Frame and Panel become the fills of the two tile
    /// paths, Defs goes inside the svg's defs, and Body is drawn clipped to the panel.
    /// </summary>
    private sealed record Made(string Frame, string Panel, string Defs, string Body);

    /// <summary>The ink every head is drawn in. One near-black, never a tinted one.</summary>
    public const string Ink = "#0A0A0A";

    /// <summary>
    /// The three stops of the chrome shell's gradient, top to bottom. ChromeTop also serves as the
    /// mark colour on dark tiles, and ChromeLow as the chrome shell's shade.
    /// </summary>
    private const string ChromeTop = "#FFFFFF";
    private const string ChromeMid = "#C9D0DA";
    private const string ChromeLow = "#7C8592";

    /// <summary>
    /// Frame covers the whole tile as a rounded square. Panel lies about 54 units inside it, and
    /// Svg clips all head markup to Panel, so anything that reaches past it, such as the shoulders
    /// that run to y=1034, is cut at the panel edge.
    /// </summary>
    public const string Frame = "M350 0h324c101 0 151 0 205 17 60 22 106 68 128 128 17 54 17 104 17 205v324c0 101 0 151-17 205-22 60-68 106-128 128-54 17-104 17-205 17h-324c-101 0-151 0-205-17-60-22-106-68-128-128-17-54-17-104-17-205v-324c0-101 0-151 17-205 22-60 68-106 128-128 54-17 104-17 205-17z";
    public const string Panel = "M322 54h380c77 0 116 0 157 13 46 17 81 52 98 98 13 41 13 80 13 157v380c0 77 0 116-13 157-17 46-52 81-98 98-41 13-80 13-157 13h-380c-77 0-116 0-157-13-46-17-81-52-98-98-13-41-13-80-13-157v-380c0-77 0-116 13-157 17-46 52-81 98-98 41-13 80-13 157-13z";
    // The default robot head's outline.
    private const string Dome = "M600 199c99 3 198 34 252 123 28 46 41 103 44 156 4 55-2 110-32 158-14 23-34 45-58 61-49 33-147 51-206 60-34 5-67 8-100 10-32 2-64 6-95 5-69-1-95-5-153-44-21-14-41-29-56-48-34-42-47-95-49-148-1-28 0-56 6-84 14-65 40-105 90-148 18-16 35-27 57-38 74-37 217-65 300-63z";
    /// <summary>
    /// Drawn in tile coordinates, so VisorMarkup wraps it in translate(-595 -534) to bring it into
    /// the face's coordinates, whose origin is the dome's face point (595, 534).
    /// </summary>
    private const string VisorPath = "M725 364c13-1 22-2 33-1 10 0 21 3 31 7 45 16 69 50 80 95 3 14 6 30 8 45 4 34-1 64-21 92-19 28-48 44-79 55-17 5-41 10-62 15-20 5-41 11-61 15-42 8-83 14-125 18-21 3-46 6-63 6-58 3-109-18-135-72-4-10-7-22-10-31-3-15-6-31-8-46-5-45 7-86 43-116 17-15 36-22 58-27 17-4 42-8 62-11 42-8 83-15 125-22 21-4 41-7 62-11 21-4 45-9 62-11z";
    /// <summary>
    /// Both reach below the tile. Torso draws Shoulders and Neck once unclipped, then draws Neck
    /// again through a band clip above the head fill.
    /// </summary>
    private const string Shoulders = "M205 1034l7-34c7-26 13-51 24-75 15-32 35-60 64-82 26-19 60-33 92-40 61-14 160-13 223-6 19 2 36 4 53 9 78 22 129 76 154 152 5 14 7 28 10 42l8 34z";
    private const string Neck = "M410 728c26-20 163-25 186-6 11 9 4 28 6 40 2 9 3 17 6 24 3 7 13 16 10 20-4 7-43-1-63 0-19 1-37 4-55 7-18 3-37 8-55 13-18 6-45 25-53 20-10-6 3-67 6-78 3-14 0-31 12-40z";
    private const string ShoulderLights = "M240 968c20-48 36-86 79-118 13-10 27-18 41-26-53 20-87 41-108 96-6 16-9 31-12 48zM352 858c64-25 136-50 205-54 23-1 47 1 71 2-24-4-47-8-71-8-24-1-48 3-72 8-49 11-89 28-133 52zM503 968c9-34 15-72 43-98 12-11 30-18 46-24 17-6 35-10 53-11 17-1 36 1 52 7 16 5 31 17 44 29 13 11 25 26 35 41 9 15 14 33 21 50-5-18-8-37-16-53-9-16-21-32-34-45-13-13-29-26-46-32-36-14-77-9-112 5-17 6-36 15-49 27-12 13-21 32-27 50-6 17-7 36-10 54z";
    private const string NeckLightA = "M522 772c9 1 17 1 26 0 41-1 35-9 49 32 1-4 2-9 2-13 0-29-16-30-39-27-13 2-25 4-38 8z";
    private const string NeckLightB = "M414 772c-9 14-13 30-11 46 10-14 15-29 11-46z";
    private const string Tuft = "M262 302l26-13 16-7 23-12 9-3 28-4-4-13 28 11 18 1-5-14 31 21 18 6 8 3-4-12 30 22 22 9 10 9 14 4 67 34 25 15-4 1-16-4-34 8 8-16-8-2-56 20 14-35-8-3-55 32 17-46-6-2-43 34 13-43-6-2-56 42 14-51-6-1-34 35 10-38-6-1-38 32 10-30-6 1-33 20 9-14-36 7z";
    private const string DomeLights = "M278 293c-7 4-15 7-22 11-36 20-66 55-82 93-6 15-9 32-12 48 6-15 12-31 19-45 22-43 61-76 97-107zM268 330c-9 7-18 14-26 22-22 27-32 61-38 94 13-30 26-61 45-89 6-9 13-18 19-27zM296 346c-32 26-50 57-62 96 20-33 41-64 62-96zM455 241c48-2 92-7 141 0 15 3 31 6 46 9-72-27-113-27-187-9zM566 252c39 10 77 18 115 33 9 4 18 8 27 12 9 4 18 9 26 14 18 9 34 21 50 33-15-14-29-27-46-39-9-5-18-10-27-15-52-28-87-33-145-38zM738 240c20 10 41 18 58 32 52 42 69 116 79 178 0-38-2-64-14-101-12-33-29-65-59-85-19-13-42-18-64-24zM860 634c-9 9-18 19-27 27-16 14-36 25-53 37 40-12 61-25 80-64z";
    /// <summary>
    /// Unit shapes spanning roughly -1..1. The eye code scales them, for example scale(88 98) for
    /// the heart, and uses them as both the clip and the fill.
    /// </summary>
    private const string HeartD = "M0 .8C-.6 .4-1 0-1-.35C-1-.75-.55-.95-.25-.8C-.1-.72 0-.6 0-.5C0-.6 .1-.72 .25-.8C.55-.95 1-.75 1-.35C1 0 .6 .4 0 .8Z";
    private const string SparkD = "M0-1Q.14-.14 1 0Q.14 .14 0 1Q-.14 .14-1 0Q-.14-.14 0-1Z";

    /// <summary>
    /// The two eye centres relative to the face origin. Pair draws the Left eye at scale 1 and the
    /// Right eye at 0.86.
    /// </summary>
    private static readonly (double x, double y) Left = (-115, 31), Right = (162, -18);

    /// <summary>
    /// A robot head outline. Points returns the outline in unit space, and Size times 370 gives its
    /// radius in tile units. At is its centre on the tile. Eyes.x is the unit-space row where the
    /// eyes sit and Eyes.y is the share of the outline's width there that the face may fill. Up is
    /// the direction of the antenna, Tilt is in degrees (-5 when null), and Soft adds a per-seed
    /// wobble.
    /// </summary>
    private sealed record Model(
        Func<(double x, double y)[]> Points,
        double Size,
        (double x, double y) At,
        (double x, double y) Eyes,
        (double x, double y)? Up = null,
        double? Tilt = null,
        bool Soft = false
    );

    /// <summary>
    /// Every shape must produce a closed outline of at least one point, because Spline reads p[0]
    /// and wraps indices around. Any shape name not listed here is drawn as the dome.
    /// </summary>
    private static readonly Dictionary<string, Model> Models = new()
    {
        // The classics first.
        ["blob"] = new(() => Around(40, t =>
        {
            // Two small sine terms vary the radius by at most 6.5%, and the x and y factors then
            // stretch the lumpy circle into a wide oval.
            double lump = 1 + 0.04 * Math.Sin(2 * t + 1.3) + 0.025 * Math.Sin(3 * t + 0.4);
            return (lump * Math.Cos(t) * 1.12, lump * Math.Sin(t) * 0.92);
        }), 0.86, (522, 486), (0.14, 0.78), Soft: true),
        ["puff"] = new(() => Superellipse(1.10, 0.86, 0.42, 48), 0.86, (522, 506), (0.10, 0.80)),
        ["pebble"] = new(() => Superellipse(1.20, 0.72, 0.60, 48), 0.86, (522, 548), (0.04, 0.78)),

        ["shield"] = new(() => Superellipse(1.0, 0.88, 0.40, 48)
            .Select(p => (p.x * (1 - 0.17 * p.y), p.y)).ToArray(), 0.88, (522, 500), (0.02, 0.78)),
        ["diamond"] = new(() => Corners(Around(6, t =>
            (Math.Cos(t + Math.PI / 2) * 1.08, Math.Sin(t + Math.PI / 2) * 0.98)), 0.22), 0.90, (522, 478), (0.06, 0.78)),
        ["cat"] = new(Eared, 0.80, (522, 526), (0.22, 0.78), Up: (0, -1)),
        ["ghost"] = new(() =>
        {
            // The ghost's crown: nine points on a half ellipse from angle π to 2π. Sin is negative
            // over that range, so they run over the top, and the whole crown is raised by 0.12.
            var list = new List<(double, double)>(Enumerable.Range(0, 9).Select(i =>
            {
                double a = Math.PI + (i / 8.0) * Math.PI;
                return (Math.Cos(a) * 0.90, Math.Sin(a) * 0.88 - 0.12);
            }));
            // The hem runs down the right side, zig-zags across the bottom and climbs the left
            // side back to the crown's first point. Together with the crown that makes 18 points.
            list.Add((0.92, 0.35)); list.Add((0.92, 0.86)); list.Add((0.61, 0.66)); list.Add((0.30, 0.90));
            list.Add((0.00, 0.70)); list.Add((-0.30, 0.90)); list.Add((-0.61, 0.66)); list.Add((-0.92, 0.86)); list.Add((-0.92, 0.35));
            return list.ToArray();
        }, 0.86, (522, 510), (-0.10, 0.78), Tilt: -3),
        ["cloud"] = new(Cloud, 0.94, (506, 524), (0.20, 0.70), Tilt: 0, Soft: true),
        ["heart"] = new(() => Around(48, t =>
        {
            // The classic heart curve, with y negated for SVG's downward y axis. With a = t + π/2,
            // the first point (a = 0) has x = 0 and y = -(13 - 5 - 2 - 1)/16 + 0.10 = -0.2125,
            // which is the notch at the top.
            double a = t + Math.PI / 2;
            return (Math.Pow(Math.Sin(a), 3) * 1.08, -(13 * Math.Cos(a) - 5 * Math.Cos(2 * a) - 2 * Math.Cos(3 * a) - Math.Cos(4 * a)) / 16 + 0.10);
        }), 0.90, (522, 474), (-0.22, 0.70), Tilt: 0),
        ["star"] = new(() => Around(10, t =>
        {
            // Around gives t = i/10·Tau - π/2, so this expression recovers the index i; Round
            // absorbs floating-point error. Odd indices take the inner radius 0.66 and even ones
            // the outer 1.10, which alternates the tips and the notches.
            double radius = ((int)Round((t + Math.PI / 2) / Tau * 10)) % 2 != 0 ? 0.66 : 1.10;
            return (Math.Cos(t) * radius, Math.Sin(t) * radius + 0.06);
        }), 0.86, (522, 548), (0.14, 0.78), Tilt: 0),
        ["drop"] = new(() => new[]
        {
            (0.0, -1.04), (0.30, -0.62), (0.70, -0.10), (0.86, 0.36),
            (0.64, 0.80), (0.0, 0.98), (-0.64, 0.80), (-0.86, 0.36),
            (-0.70, -0.10), (-0.30, -0.62)
        }, 0.80, (522, 540), (0.36, 0.80), Tilt: 0),
    };

    /// <summary>The themes that have their own markup; anything else is drawn as the robot.</summary>
    public static readonly HashSet<string> DrawnThemes = new() { "robot", "dots", "orb", "pixel", "glyph" };

    /// <summary>
    /// The orb's blob colours per theme: a base and two companions that sit
    /// well together.
    /// </summary>
    private static readonly Dictionary<string, string[]> Neighbour = new()
    {
        ["ink"] = new[] { "#2EC4B6", "#2770D9", "#795CDF" },
        ["mint"] = new[] { "#078267", "#2770D9", "#D7F36B" },
        ["teal"] = new[] { "#057E93", "#795CDF", "#6BF3C8" },
        ["sky"] = new[] { "#2770D9", "#795CDF", "#22D8C8" },
        ["lilac"] = new[] { "#795CDF", "#CC3582", "#2770D9" },
        ["pink"] = new[] { "#CC3582", "#C15003", "#795CDF" },
        ["coral"] = new[] { "#CD422C", "#C15003", "#CC3582" },
        ["peach"] = new[] { "#C15003", "#CC3582", "#FF8A3D" },
        ["butter"] = new[] { "#C15003", "#CC3582", "#FF8A3D" },
        ["paper"] = new[] { "#D9D2C2", "#FFFFFF", "#A39A86" },
    };

    // The pixel creature's body: half-widths down its rows, mirrored about the middle column.
    private static readonly int[][] Bodies =
    {
        [2, 3, 4, 4, 4, 4, 4, 3],        // round
        [3, 4, 4, 4, 4, 4, 4, 4],        // squarish
        [3, 4, 4, 4, 4, 4, 3],           // shoulders
        [3, 4, 5, 5, 5, 5, 4],           // broad
        [2, 3, 3, 3, 3, 3, 3, 3, 2],     // slim
    };

    // ==== helpers ==========================================================

    public static double Round(double v) => Math.Floor(v + 0.5);

    /// <summary>
    /// Formats a number compactly for SVG attributes. Whole values below 1e21 print as integers, so
    /// 12.0 gives "12" and -0.0 gives "0". Other values use round-trip formatting, so 0.85 gives
    /// "0.85". The invariant culture keeps '.' as the decimal point under any locale.
    /// </summary>
    public static string Js(double v) =>
        (v == Math.Round(v, MidpointRounding.AwayFromZero) && Math.Abs(v) < 1e21)
            ? ((long)v).ToString(CultureInfo.InvariantCulture)
            : v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// N rounds to a whole number with halves going up, so 2.5 gives "3" and -2.5 gives "-2". N1
    /// keeps one decimal: 35.26 gives 35.3.
    /// </summary>
    public static string N(double v) => Js(Round(v));
    public static double N1(double v) => Round(v * 10) / 10;

    /// <summary>
    /// Any name missing from Tones, including an empty one, is drawn in the mint tone.
    /// </summary>
    public static Tone ToneOf(string color) =>
        Tones.TryGetValue(color, out var tone) ? tone : Tones["mint"];

    /// <summary>
    /// Samples count points around a full turn, starting at -π/2, which is the top in SVG's
    /// downward y axis, and moving clockwise on screen. With count = 4 the angles are -90°, 0°, 90°
    /// and 180°.
    /// </summary>
    private static (double x, double y)[] Around(int count, Func<double, (double x, double y)> at) =>
        Enumerable.Range(0, count).Select(i => at((double)i / count * Tau - Math.PI / 2)).ToArray();

    /// <summary>
    /// Casts a ray from the origin at each of 72 angles. The ray starts at the flat base ellipse
    /// and is then pushed out to the far side of any puff circle it crosses, so the outline is the
    /// union of the ellipse and the four puffs as seen from the origin.
    /// </summary>
    private static (double x, double y)[] Cloud()
    {
        var puffs = new (double x, double y, double r)[]
        {
            (-0.58, -0.02, 0.44), (-0.14, -0.36, 0.50), (0.40, -0.26, 0.44), (0.72, 0.08, 0.36)
        };
        (double x, double y) origin = (0, 0.12);
        return Around(72, t =>
        {
            double cos = Math.Cos(t), sin = Math.Sin(t);
            // The distance along the ray to an ellipse with semi-axes 0.98 and 0.4, from
            // r²(cos²/a² + sin²/b²) = 1.
            double reach = 1 / Math.Sqrt(Math.Pow(cos / 0.98, 2) + Math.Pow(sin / 0.4, 2));
            foreach (var (px, py, pr) in puffs)
            {
                // Solves |origin + reach·dir - puff| = pr for reach. A negative discriminant means
                // the ray misses that puff, and the larger root is the far crossing.
                double dx = px - origin.x, dy = py - origin.y;
                double along = cos * dx + sin * dy;
                double disc = along * along - (dx * dx + dy * dy - pr * pr);
                if (disc >= 0)
                    reach = Math.Max(reach, along + Math.Sqrt(disc));
            }
            // The point is offset by the origin because every reach was measured from (0, 0.12),
            // not from (0, 0).
            return (origin.x + cos * reach, origin.y + sin * reach);
        });
    }

    /// <summary>
    /// Powers below 1 push the points towards the corners. At power 0.42, cos 45° ≈ 0.707 becomes
    /// 0.707^0.42 ≈ 0.86, which squares the outline off.
    /// </summary>
    private static (double x, double y)[] Superellipse(double w, double h, double power, int count = 40) =>
        Around(count, t =>
        {
            double cos = Math.Cos(t), sin = Math.Sin(t);
            return (Sign(cos) * Math.Pow(Math.Abs(cos), power) * w, Sign(sin) * Math.Pow(Math.Abs(sin), power) * h);
        });

    /// <summary>
    /// Returns v itself for zero, so a zero cosine or sine keeps the point on the axis instead of
    /// raising it to a power.
    /// </summary>
    private static double Sign(double v) => v > 0 ? 1 : v < 0 ? -1 : v;

    /// <summary>
    /// Scales each point's distance from the centre by 1 + amount·(0.6·sin 3θ + 0.4·sin 5θ), so the
    /// change never exceeds ±amount; with 0.02 that is ±2%. The two phases come from the seed, so
    /// the same seed always gives the same wobble.
    /// </summary>
    private static (double x, double y)[] Wobble((double x, double y)[] points, int seed, double amount)
    {
        // The seed is reduced modulo two different primes, so nearby seeds still land on quite
        // different phase pairs.
        double phaseA = seed % 997 / 997.0 * Tau;
        double phaseB = seed % 613 / 613.0 * Tau;
        return points.Select(p =>
        {
            double angle = Math.Atan2(p.y, p.x);
            double scale = 1 + amount * (Math.Sin(3 * angle + phaseA) * 0.6 + Math.Sin(5 * angle + phaseB) * 0.4);
            return (p.x * scale, p.y * scale);
        }).ToArray();
    }

    /// <summary>
    /// A closed Catmull-Rom curve through the points, as path data, with six
    /// samples per segment for placing things along it.
    /// </summary>
    private static (string Path, List<(double x, double y)> Dense) Spline(IReadOnlyList<(double x, double y)> p)
    {
        // Turns each segment into a cubic Bezier using the Catmull-Rom control points, cur + (next
        // - prev)/6 and next - (after - cur)/6. Indices wrap, so the curve closes smoothly through
        // p[0]. The path text is rounded to whole units, while the dense samples keep full
        // precision.
        int n = p.Count;
        var dense = new List<(double x, double y)>();
        var d = new StringBuilder("M" + N(p[0].x) + " " + N(p[0].y));
        for (int i = 0; i < n; i++)
        {
            // Adding n before taking the modulo keeps the index non-negative when i = 0.
            var prev = p[(i - 1 + n) % n];
            var cur = p[i];
            var next = p[(i + 1) % n];
            var after = p[(i + 2) % n];
            (double x, double y) c1 = (cur.x + (next.x - prev.x) / 6, cur.y + (next.y - prev.y) / 6);
            (double x, double y) c2 = (next.x - (after.x - cur.x) / 6, next.y - (after.y - cur.y) / 6);
            // Each segment ends at next, so after n segments the path is back at p[0] and the
            // final Z closes it without a gap.
            d.Append($"C{N(c1.x)} {N(c1.y)} {N(c2.x)} {N(c2.y)} {N(next.x)} {N(next.y)}");
            // Samples t = 0, 1/6, …, 5/6 on each segment and leaves out t = 1, because that point
            // is the first sample of the next segment. A curve through n points therefore gives
            // exactly 6n dense samples.
            for (int s = 0; s < 6; s++)
            {
                double t = s / 6.0, u = 1 - t;
                dense.Add((Math.Pow(u, 3) * cur.x + 3 * u * u * t * c1.x + 3 * u * t * t * c2.x + Math.Pow(t, 3) * next.x,
                           Math.Pow(u, 3) * cur.y + 3 * u * u * t * c1.y + 3 * u * t * t * c2.y + Math.Pow(t, 3) * next.y));
            }
        }
        // The StringBuilder is turned into a string by the concatenation.
        return (d + "Z", dense);
    }

    /// <summary>
    /// The smallest unsigned angle between two headings, in degrees from 0 to 180. Turned(-113,
    /// -134) gives ((21 % 360 + 540) % 360) - 180 = 21, and Turned(170, -170) gives 20 instead of
    /// 340.
    /// </summary>
    private static double Turned(double a, double b) => Math.Abs(((a - b) % 360 + 540) % 360 - 180);

    /// <summary>
    /// Converts radians to degrees. The angle keeps its sign and is not wrapped into any range.
    /// </summary>
    private static double Degrees(double t) => t * 180 / Math.PI;

    /// <summary>
    /// A 96-point outline that swells into two ears, each within 21° of -134° or -46°, which are
    /// the upper left and upper right on screen. At -134° exactly ear = 1, so x grows by 1.46 and y
    /// runs to 1.46; at -113° ear has fallen to 0.
    /// </summary>
    private static (double x, double y)[] Eared() =>
        Around(96, t =>
        {
            double deg = Degrees(t);
            double ear = Math.Max(0, 1 - Math.Min(Turned(deg, -134), Turned(deg, -46)) / 21);
            return (Math.Cos(t) * (1 + 0.46 * ear) * 1.06, Math.Sin(t) * (0.86 + 0.6 * ear) + 0.1);
        });

    /// <summary>
    /// Cuts every corner by replacing each point with two points a fraction cut along its edges to
    /// the neighbours on either side. Six points with cut = 0.22 become twelve, and each original
    /// vertex is bevelled.
    /// </summary>
    private static (double x, double y)[] Corners((double x, double y)[] list, double cut) =>
        list.SelectMany((p, i) =>
        {
            var prev = list[(i + list.Length - 1) % list.Length];
            var next = list[(i + 1) % list.Length];
            return new[]
            {
                (p.x + (prev.x - p.x) * cut, p.y + (prev.y - p.y) * cut),
                (p.x + (next.x - p.x) * cut, p.y + (next.y - p.y) * cut)
            };
        }).ToArray();

    // Attributes Direct2D has no use for: the CSS hooks, ARIA and inline styles.
    private static readonly Regex Hooks = new(" (?:class|data-[a-z]+|aria-hidden|style|shape-rendering)=\"[^\"]*\"", RegexOptions.CultureInvariant);

    /// <summary>A robot head's outline and where its parts attach.</summary>
    public record Geometry(
        string D, string Inset, string Lights,
        (double x, double y) Antenna, (double x, double y) Antenna2, (double x, double y) Ear,
        string TuftTransform, (double x, double y) At, double K);

    /// <summary>
    /// The geometry for any shape not in Models. Antenna and Ear are (0, 0), which Place treats as
    /// "do not translate" because the antenna and ear art is drawn for the dome already. Its face
    /// sits at (595, 534) at scale 1.
    /// </summary>
    private static readonly Geometry DomeGeometry = new(
        Dome, Dome, DomeLights, (0, 0), (742, 262), (0, 0), "", (595, 534), 1);

    /// <summary>
    /// Keyed "shape:seed" for soft shapes and "shape:0" for the rest, so entries grow with the
    /// number of distinct seeds used with soft shapes. GetOrAdd may run the factory more than once
    /// when callers race, but only one result is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Geometry> GeometryCache = new();

    /// <summary>
    /// Where a robot head sits. Shapes outside the model table share one dome;
    /// soft shapes are cached per seed, the rest once per shape.
    /// </summary>
    public static Geometry RobotGeometry(string shape, int seed)
    {
        // Unknown shapes skip both the cache and the spline work and share one instance.
        if (!Models.TryGetValue(shape, out var model))
            return DomeGeometry;
        // Non-soft shapes ignore the seed, so every seed maps to the same key and the same
        // geometry.
        return GeometryCache.GetOrAdd($"{shape}:{(model.Soft ? seed : 0)}",
            _ => MakeGeometry(model, seed));
    }

    /// <summary>
    /// Builds a shape's outline in tile units and finds where its parts go. The face row is
    /// measured on the untilted unit outline, and the tilted outline scaled by R and moved to At
    /// becomes both the path and the dense samples. Antennas, ear, tuft and highlight streaks are
    /// then placed against those samples.
    /// </summary>
    private static Geometry MakeGeometry(Model model, int seed)
    {
        // The radius in tile units; for the 0.86 shapes R = 318.2.
        double R = 370 * model.Size;
        double cx = model.At.x, cy = model.At.y;
        // Degrees to radians. A model with no Tilt leans -5°, while shapes that set Tilt: 0 stay
        // upright.
        double tilt = (model.Tilt ?? -5) * Math.PI / 180;

        (double x, double y) Turn((double x, double y) p) =>
            (p.x * Math.Cos(tilt) - p.y * Math.Sin(tilt), p.x * Math.Sin(tilt) + p.y * Math.Cos(tilt));

        // Points is called on every build, so generated shapes are recomputed for each cache key
        // rather than shared.
        var pts = model.Points();
        // Soft shapes get a seeded wobble.
        if (model.Soft)
            pts = Wobble(pts, seed, 0.02);

        // Only the dense samples are used here: they measure the width at the eye row and the
        // height, before any tilt.
        var rim = Spline(pts).Dense;

        // The face is sized to the width of the outline at the eye row.
        var eyeRow = rim.Where(p => Math.Abs(p.y - model.Eyes.x) < 0.1).Select(p => p.x).ToList();
        // Takes the samples within 0.1 unit of the eye row. If none fall there, left and right are
        // both 0, the width is 0 and zoom becomes 0.
        double left = eyeRow.Count > 0 ? eyeRow.Min() : 0;
        double right = eyeRow.Count > 0 ? eyeRow.Max() : 0;
        double height = rim.Max(p => p.y) - rim.Min(p => p.y);

        // The face is scaled to the smaller of two limits: the width share times R over 564, and
        // 60% of the height times R over 344. For example a width of 2 units at R = 318.2 with a
        // share of 0.78 gives 2·318.2·0.78/564 ≈ 0.88.
        double zoom = Math.Min((right - left) * R * model.Eyes.y / 564,
                               height * R * 0.6 / 344);
        // Places the face origin so the face's right edge sits 3.5% of the width in from the rim's
        // right side at the eye row. Half of 564·zoom is subtracted in unit space, then the result
        // is tilted like the outline.
        var eyes = Turn((right - (right - left) * 0.035 - 564 * zoom / R / 2, model.Eyes.x));

        // Tilting happens in unit space before scaling, so the rotation pivots on the shape's own
        // centre (cx, cy).
        var turned = pts.Select(Turn).ToList();
        // From here on dense is in tile coordinates, and every anchor below is measured from it.
        var (d, dense) = Spline([.. turned.Select(p => (cx + p.x * R, cy + p.y * R))]);

        (double x, double y) Inward((double x, double y) p, double by)
        {
            // Moves a point straight towards the centre by a given number of tile units. A point
            // exactly at the centre uses length 1 so the division cannot be by zero.
            double ox = p.x - cx, oy = p.y - cy;
            double length = Math.Sqrt(ox * ox + oy * oy);
            if (length == 0) length = 1;
            return (p.x - ox / length * by, p.y - oy / length * by);
        }

        // SVG's y axis points down, so positive angles turn clockwise on screen and -90° is
        // straight up.
        double Angle((double x, double y) p) => Degrees(Math.Atan2(p.y - cy, p.x - cx));

        (double x, double y) Farthest(double dx, double dy) =>
            dense.Skip(1).Aggregate(dense[0], (best, p) =>
                (p.x - cx) * dx + (p.y - cy) * dy > (best.x - cx) * dx + (best.y - cy) * dy ? p : best);

        // A highlight along the rim between two angles, thickest in its middle.
        string Streak(double from, double to, double gap, double thick)
        {
            // Keeps the samples whose angle falls within the span when measured clockwise from the
            // start, in 0..360. With from = -182, a sample at -150° gives 32 and is kept, one at
            // 178° wraps to 0 and is kept, and one at 170° gives 352 and is dropped.
            var arc = new List<(int index, (double x, double y) at, double turn)>();
            for (int i = 0; i < dense.Count; i++)
            {
                double turn = ((Angle(dense[i]) - from) % 360 + 360) % 360;
                if (turn <= to - from)
                    arc.Add((i, dense[i], turn));
            }
            // Sorting by that clockwise offset puts the samples in order along the arc. The index
            // breaks ties so the order stays stable.
            arc.Sort((a, b) => a.turn != b.turn ? a.turn.CompareTo(b.turn) : a.index.CompareTo(b.index));
            // Fewer than three samples cannot make a tapered band, so the streak is skipped and
            // adds no markup.
            if (arc.Count < 3)
                return "";
            var outer = arc.Select(s => Inward(s.at, gap)).ToList();
            var inner = new List<(double x, double y)>();
            for (int i = 0; i < arc.Count; i++)
            {
                // Swell runs from 0 at both ends to 1 in the middle, and the 0.6 power flattens
                // the peak. For five samples the middle one gets the full gap + thick and the ends
                // get just the gap.
                double swell = Math.Pow(Math.Max(0, Math.Sin(Math.PI * i / (arc.Count - 1))), 0.6);
                inner.Add(Inward(arc[i].at, gap + thick * swell));
            }
            // The inner edge is walked back the other way so the outer and inner edges join into
            // one closed outline.
            inner.Reverse();
            return "M" + string.Join("L", outer.Concat(inner).Select(p => N(p.x) + " " + N(p.y))) + "Z";
        }

        // Everything else is placed against the head's own silhouette, not
        // against fixed points that only fit the circle.
        string lights = Streak(-182, -132, 26, 26) + Streak(-172, -140, 66, 16) + Streak(-100, -66, 30, 15)
                      + Streak(-54, -8, 26, 28) + Streak(18, 54, 22, 14) + Streak(70, 112, 40, 9);
        // The antenna rises up and to the left unless the model sets Up; the cat uses straight up,
        // (0, -1).
        var up = model.Up ?? (-0.42, -0.9);
        var antenna = Inward(Farthest(up.x, up.y), 26);
        // The second antenna mirrors the first across the vertical. A straight-up direction has
        // nothing to mirror, so 0.42 is used to push it to the right.
        double flip = -up.x;
        var antenna2 = Inward(Farthest(flip == 0 ? 0.42 : flip, up.y), 26);
        // The ear goes on the rim point farthest to the left and slightly down. The tuft goes on
        // the point farthest towards the upper left.
        var ear = Farthest(-1, 0.25);
        var tuft = Farthest(-0.34, -0.94);

        // The same tilted outline pulled in to R - 24. RobotMarkup clips the tuft to it so the
        // tuft never spills over the edge.
        string inset = Spline([.. turned.Select(p => (cx + p.x * (R - 24), cy + p.y * (R - 24)))]).Path;
        // The offsets move fixed points of each piece of art onto the anchors. The antenna art's
        // point (362, 268), where the Stalk ends, lands on the antenna anchor. The ear art's point
        // (207, 598) lands 44 units inside the ear anchor. The tuft's point (392, 262) is scaled
        // by Size, rounded to hundredths, and placed 6 right of and 60 below its anchor.
        return new(d,
            inset,
            lights,
            (antenna.x - 362, antenna.y - 268),
            antenna2,
            (ear.x + 44 - 207, ear.y - 598),
            $"translate({N(tuft.x + 6)} {N(tuft.y + 60)}) scale({Js(Round(model.Size * 100) / 100)}) translate(-392 -262)",
            (cx + eyes.x * R, cy + eyes.y * R), zoom);
    }

    // ==== robot ============================================================

    private static string IconEyes(Paint c) =>
        $"<g transform=\"translate(-595 -534)\"><path d=\"M553 556a73 111-7 1 1-145 18 73 111-7 1 1 145-18z\" fill=\"{c.Accent}\"/><path d=\"M454 458a73 111-7 0 1 97 90 260 260 0 0 1-97-90z\" fill=\"{c.Light}\"/><path d=\"M554 584a73 111-7 1 1-142-70 73 111-7 0 0 142 70z\" fill=\"{c.Deep}\"/><ellipse cx=\"446\" cy=\"516\" rx=\"25\" ry=\"31\" fill=\"#FFF\"/><ellipse cx=\"480\" cy=\"554\" rx=\"10\" ry=\"11\" fill=\"#FFF\"/><ellipse cx=\"533\" cy=\"614\" rx=\"10\" ry=\"11\" fill=\"#FFF\"/><path d=\"M817 509a60 110-7 1 1-120 14 60 110-7 1 1 120-14z\" fill=\"{c.Accent}\"/><path d=\"M730 412a60 110-7 0 1 85 86 240 240 0 0 1-85-86z\" fill=\"{c.Light}\"/><path d=\"M818 543a60 110-7 1 1-117-86 60 110-7 0 0 117 86z\" fill=\"{c.Deep}\"/><ellipse cx=\"730\" cy=\"466\" rx=\"22\" ry=\"29\" fill=\"#FFF\"/><ellipse cx=\"763\" cy=\"504\" rx=\"9\" ry=\"10\" fill=\"#FFF\"/><ellipse cx=\"801\" cy=\"568\" rx=\"10\" ry=\"11\" fill=\"#FFF\"/></g>";

    /// <summary>
    /// Centred on the origin because every eye is drawn in a group already translated to its
    /// centre.
    /// </summary>
    private static string Oval(double rx, double ry) => $"<ellipse rx=\"{Js(rx)}\" ry=\"{Js(ry)}\"/>";

    /// <summary>
    /// Draws the same eye twice, the far one smaller. Each call to draw gets its own clip ids from
    /// the counter inside FaceMarkup.
    /// </summary>
    private static string Pair(Func<(double x, double y), double, string> draw) =>
        draw(Left, 1) + draw(Right, 0.86);

    /// <summary>
    /// The point (0, 0) means "leave in place" and adds no group, which is how the dome's antennas
    /// and ears stay where they are drawn.
    /// </summary>
    private static string Place((double x, double y) at, string inner) =>
        at.x == 0 && at.y == 0 ? inner : $"<g transform=\"translate({N(at.x)} {N(at.y)})\">{inner}</g>";

    /// <summary>
    /// Returns the eyes for a face name, in the face's own coordinates. Names without a case, such
    /// as "scanner", fall to one wide bar. The id must be unique in the page, because every clip
    /// path here is named from it plus a running counter.
    /// </summary>
    private static string FaceMarkup(string face, Paint c, string id)
    {
        // Increments once per Eye call, so Pair yields ids such as dh1e0 and dh1e1 and the two
        // eyes never share a clip.
        int serial = 0;
        // The heart eyes replace the theme colours with fixed pinks and keep the ink.
        var pinkish = c with { Accent = "#FF5C93", Light = "#FFC2D6", Deep = "#C92C62" };

        // A glossy eye: the shape clipped, shaded, lit, and with optional specks and a slanted lid.
        string Eye((double x, double y) at, double k, string shape, double w, double h,
                   Paint? paint = null, bool specks = true, double? lid = null)
        {
            paint ??= c;
            // The lid's clip reuses this id with "l" appended, so the counter must advance only
            // once for each eye.
            string clip = $"{id}e{serial}";
            serial++;
            // The lid keeps the half plane below the line y = -28 + slope·x. With slope 0.3 that
            // line runs from y = -88 at x = -200 to y = 32 at x = 200, which cuts off the upper
            // outer part of the eye.
            string lidClip = lid is double slope
                ? $"<clipPath id=\"{clip}l\"><path d=\"M-200 {Js(-28 - slope * 200)}L200 {Js(-28 + slope * 200)}V300H-200Z\"/></clipPath>"
                : "";
            var sb = new StringBuilder();
            // Inside the eye's clip, a Deep rectangle 20 units wider than the shape on every side
            // shows only as a rim at the lower left. The Accent copy is shifted right by 14% of
            // the width and up by 16% of the height, and a Light arc covers the upper right.
            sb.Append($"<g transform=\"translate({Js(at.x)} {Js(at.y)}) rotate(-7) scale({Js(k)})\">{lidClip}<g{(lid is null ? "" : " clip-path=\"url(#" + clip + "l)\"")}><clipPath id=\"{clip}\">{shape}</clipPath><g clip-path=\"url(#{clip})\"><rect x=\"{Js(-w - 20)}\" y=\"{Js(-h - 20)}\" width=\"{Js(2 * w + 40)}\" height=\"{Js(2 * h + 40)}\" fill=\"{paint.Deep}\"/><g transform=\"translate({N(w * 0.14)} {N(-h * 0.16)})\" fill=\"{paint.Accent}\">{shape}</g><path d=\"M{Js(-w * 0.4)} {Js(-h - 20)}H{Js(w + 20)}V{Js(h * 0.3)}A{Js(w * 3.2)} {Js(w * 3.2)} 0 0 1 {Js(-w * 0.4)} {Js(-h - 20)}Z\" fill=\"{paint.Light}\"/></g>");
            // Three white specks: an oval at the upper left, a small dot near the middle and
            // another at the lower right. The dots never shrink below a radius of 7.
            if (specks)
                sb.Append($"<ellipse cx=\"{N(-w * 0.42)}\" cy=\"{N(-h * 0.42)}\" rx=\"{N(Math.Min(w, h) * 0.32)}\" ry=\"{N(Math.Min(w, h) * 0.4)}\" fill=\"#FFF\"/><circle cx=\"{N(w * 0.02)}\" cy=\"{N(-h * 0.08)}\" r=\"{N(Math.Max(7, w * 0.13))}\" fill=\"#FFF\"/><circle cx=\"{N(w * 0.5)}\" cy=\"{N(h * 0.45)}\" r=\"{N(Math.Max(7, w * 0.13))}\" fill=\"#FFF\"/>");
            sb.Append("</g>");
            // The lid line lies along the same slope as its clip, but only 92 units to each side,
            // and sits outside the clipped group so it is not cut.
            if (lid is double lidSlope)
                sb.Append($"<path d=\"M-92 {N(-28 - lidSlope * 92)}L92 {N(-28 + lidSlope * 92)}\" stroke=\"{paint.Light}\" stroke-width=\"13\" stroke-linecap=\"round\"/>");
            return sb + "</g>";
        }

        // A stroked eye: shade, colour and a short highlight dash.
        string Stroke((double x, double y) at, double k, string d, double w = 36) =>
            $"<g transform=\"translate({Js(at.x)} {Js(at.y)}) rotate(-7) scale({Js(k)})\" fill=\"none\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"{d}\" stroke=\"{c.Deep}\" stroke-width=\"{Js(w)}\"/><path d=\"{d}\" transform=\"translate(3 -6)\" stroke=\"{c.Accent}\" stroke-width=\"{Js(w - 10)}\"/><path d=\"{d}\" transform=\"translate(5 -11)\" stroke=\"{c.Light}\" stroke-width=\"{N(w * 0.22)}\" stroke-dasharray=\"{Js(w * 1.6)} 999\"/></g>";

        // The face may already have been replaced by the robot's state, with "happy" for Done and
        // "sleepy" for Offline.
        switch (face)
        {
            case "visor":
                return IconEyes(c);
            case "pill":
                return Pair((a, k) => Eye(a, k, Oval(50, 104), 50, 104));
            case "dots":
                return Pair((a, k) => Eye(a, k, Oval(62, 62), 62, 62));
            case "surprised":
                return Pair((a, k) => Eye(a, k, Oval(86, 100), 86, 100));
            case "happy":
                return Pair((a, k) => Stroke(a, k, "M-70 38Q0 -96 70 38", 48));
            case "content":
                return Pair((a, k) => Stroke(a, k, "M-70 -30Q0 92 70 -30", 48));
            case "sleepy":
                // The sleepy face adds a small "z" stroke above the right eye, tilted like the
                // eyes.
                return Pair((a, k) => Stroke(a, k, "M-66 10H66", 44))
                    + "<path d=\"M196 -150h42l-42 46h42\" fill=\"none\" stroke=\"" + c.Light + "\" stroke-width=\"11\" stroke-linecap=\"round\" stroke-linejoin=\"round\" transform=\"rotate(-7)\"/>";
            case "wink":
                return Eye(Left, 1, Oval(62, 100), 62, 100) + Stroke(Right, 0.86, "M-70 38Q0 -96 70 38", 48);
            case "bars":
                return Pair((a, k) => Eye(a, k, "<rect x=\"-36\" y=\"-100\" width=\"72\" height=\"200\" rx=\"34\"/>", 36, 100));
            case "side":
                return Pair((a, k) => Eye((a.x + 34, a.y - 6), k, Oval(58, 98), 58, 98));
            case "angry":
                // Opposite lid slopes on the two eyes: angry slopes both down towards the middle
                // and worried the reverse.
                return Eye(Left, 1, Oval(70, 96), 70, 96, c, true, 0.3) + Eye(Right, 0.86, Oval(70, 96), 70, 96, c, true, -0.3);
            case "worried":
                return Eye(Left, 1, Oval(70, 96), 70, 96, c, true, -0.26) + Eye(Right, 0.86, Oval(70, 96), 70, 96, c, true, 0.26);
            case "heart":
                // The heart clip is scaled to 88 by 98, while the Eye's own boxes use a height of
                // 92.
                return Pair((a, k) => Eye(a, k, $"<path transform=\"scale(88 98)\" d=\"{HeartD}\"/>", 88, 92, pinkish));
            case "sparkle":
                // Specks are off for the sparkle; one white dot is added instead, offset from each
                // eye's centre and scaled by that eye's k.
                return Pair((a, k) => Eye(a, k, $"<path transform=\"scale(84 112)\" d=\"{SparkD}\"/>", 84, 112, c, false)
                    + $"<circle cx=\"{Js(a.x - 16 * k)}\" cy=\"{Js(a.y - 22 * k)}\" r=\"{Js(12 * k)}\" fill=\"#FFF\"/>");
            case "dizzy":
                return Pair((a, k) => Stroke(a, k, "M-56 -56L56 56M56 -56L-56 56", 42));
            // A single wide stroke centred a little right and below the origin, with a white dash
            // over its left half.
            default:
                return Stroke((22, 8), 1, "M-200 0H200", 62)
                    + "<path d=\"M-150 -6h120\" transform=\"rotate(-7)\" stroke=\"#FFF\" stroke-width=\"12\" stroke-linecap=\"round\"/>";
        }
    }

    /// <summary>
    /// Mouths sit at (26, 112) in the face's coordinates, under the eyes and tilted -7° with them.
    /// Any other name, including "none", draws no mouth.
    /// </summary>
    private static string MouthMarkup(string mouth, Paint c)
    {
        // Two strokes of the same path: a Deep one 19 wide, then a Light one 11 wide lifted by 3,
        // so the deep stroke shows as an outline.
        string Lit(string d) =>
            $"<g transform=\"translate(26 112) rotate(-7)\" fill=\"none\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"{d}\" stroke=\"{c.Deep}\" stroke-width=\"19\"/><path d=\"{d}\" transform=\"translate(1 -3)\" stroke=\"{c.Light}\" stroke-width=\"11\"/></g>";

        return mouth switch
        {
            "smile" => Lit("M-34 -8Q0 24 34 -8"),
            "open" => $"<g transform=\"translate(26 116) rotate(-7)\"><ellipse rx=\"20\" ry=\"24\" fill=\"{c.Deep}\"/><ellipse cx=\"2\" cy=\"-4\" rx=\"14\" ry=\"17\" fill=\"{c.Light}\"/></g>",
            "cat" => Lit("M-40 -8Q-20 22 0 -6Q20 22 40 -8"),
            "grille" => Lit("M-36 -12V14M-12 -12V14M12 -12V14M36 -12V14"),
            _ => "",
        };
    }

    /// <summary>
    /// The panel behind the eyes, in the face's coordinates. Line is the stroke width, passed in
    /// already divided by the face scale so that it keeps the same thickness on the tile. Any kind
    /// other than goggles, screen or none, including "band", draws the default visor path.
    /// </summary>
    private static string VisorMarkup(string kind, Tone tone, double line, string id)
    {
        // The ink fill with a white outline that the goggles' lenses and the screen share.
        string key = $"fill=\"{Ink}\" stroke=\"#FFF\" stroke-width=\"{Js(line)}\"";

        string Lens((double x, double y) at, double rx, double ry) =>
            $"<g transform=\"translate({Js(at.x)} {Js(at.y)}) rotate(-7)\"><ellipse rx=\"{Js(rx + 22)}\" ry=\"{Js(ry + 22)}\" {key}/><ellipse rx=\"{Js(rx)}\" ry=\"{Js(ry)}\" fill=\"{tone.Deep}\" opacity=\".36\"/><ellipse rx=\"{Js(rx)}\" ry=\"{Js(ry)}\" fill=\"none\" stroke=\"#FFF\" stroke-width=\"{N(line * 0.7)}\" opacity=\".55\"/><path d=\"M{Js(-rx * 0.8)} {Js(-ry * 0.2)}A{Js(rx)} {Js(ry)} 0 0 1 {Js(-rx * 0.1)} {Js(-ry * 0.92)}\" fill=\"none\" stroke=\"#FFF\" stroke-width=\"{Js(line * 1.4)}\" stroke-linecap=\"round\" opacity=\".5\"/></g>";

        // Goggles: a white band under an ink band joining the two eye centres, then one lens on
        // each centre, sized like Pair's eyes with the right one smaller.
        if (kind == "goggles")
            return $"<path d=\"M{Js(Left.x)} {Js(Left.y)}L{Js(Right.x)} {Js(Right.y)}\" stroke=\"#FFF\" stroke-width=\"{Js(46 + line * 2)}\"/><path d=\"M{Js(Left.x)} {Js(Left.y)}L{Js(Right.x)} {Js(Right.y)}\" stroke=\"{Ink}\" stroke-width=\"46\"/>"
                + Lens(Left, 104, 132) + Lens(Right, 90, 116);
        if (kind == "screen")
            return $"<g transform=\"rotate(-7)\"><rect x=\"-272\" y=\"-164\" width=\"544\" height=\"328\" rx=\"78\" {key}/><rect x=\"-246\" y=\"-138\" width=\"492\" height=\"276\" rx=\"54\" fill=\"{tone.Deep}\" opacity=\".4\"/><path d=\"M-246 -30L-96 -138H24L-246 60Z\" fill=\"#FFF\" opacity=\".1\"/></g>";
        if (kind == "none")
            return "";
        // The clip id ends in "g" and is built from the robot id, so it does not collide with the
        // dots' blur filter, which ends in "g" after the tile id.
        return $"<g transform=\"translate(-595 -534)\"><clipPath id=\"{id}g\"><path d=\"{VisorPath}\"/></clipPath><path d=\"{VisorPath}\" fill=\"{Ink}\"/><path d=\"M300 560L640 330H760L300 650Z\" fill=\"#FFF\" opacity=\".08\" clip-path=\"url(#{id}g)\"/><path d=\"{VisorPath}\" fill=\"none\" stroke=\"#FFF\" stroke-width=\"{Js(line)}\"/></g>";
    }

    /// <summary>
    /// Shifts the face sideways only; a zero offset writes no transform at all.
    /// </summary>
    private static string Shift(double x) => x != 0 ? " transform=\"translate(" + Js(x) + " 0)\"" : "";

    /// <summary>
    /// Draws the robot in back-to-front order: torso, shoulder highlights, then the dh-body group,
    /// which holds the antenna backs, the outline halo, the neck redrawn over the head, the shell,
    /// highlights, ears, the clipped face, and last of all a ring antenna. All ids come from id, so
    /// two robots in one page need different ids.
    /// </summary>
    private static string RobotMarkup(HeadRecord head, Tone tone, HeadState? state, string id, double look)
    {
        const string Stalk = "M284 160q56 26 78 108";
        const string Bolt = "M286 56L384 150L338 164L392 276L282 172L330 158Z";

        var geo = RobotGeometry(head.Shape, head.Seed);
        // Dome heads use the fixed tuft, the fixed highlights and an unclipped face; model shapes
        // get a clip and the computed highlights.
        bool dome = !Models.ContainsKey(head.Shape);
        var paint = new Paint(Ink, tone.Accent, tone.Light, tone.Deep, tone.Panel);
        // Shell "ink" draws a plain ink head. "duo" colours the head but leaves the torso ink,
        // "chrome" fills with a gradient, and any other value uses the tone's Accent.
        bool shelled = head.Shell != "ink";
        bool chrome = head.Shell == "chrome";
        string shellFill = chrome ? "url(#" + id + "m)" : tone.Accent;
        string shellShade = chrome ? ChromeLow : tone.Deep;
        // The torso takes the shell colour only for a coloured shell that is not duo; otherwise it
        // stays ink and gets no edge stroke.
        string coat = shelled && head.Shell != "duo" ? shellFill : Ink;

        // A band from y = 700 to 792. The neck is drawn a second time through this clip after the
        // head's halo, so the join below the chin stays on top of the halo while the rest of the
        // torso stays behind it.
        string defs = "<clipPath id=\"" + id + "n\"><rect y=\"700\" width=\"1024\" height=\"92\"/></clipPath>";
        if (chrome)
            defs += $"<linearGradient id=\"{id}m\" x1=\".2\" y1=\"0\" x2=\".7\" y2=\"1\"><stop offset=\"0\" stop-color=\"{ChromeTop}\"/><stop offset=\".5\" stop-color=\"{ChromeMid}\"/><stop offset=\"1\" stop-color=\"{ChromeLow}\"/></linearGradient>";
        if (shelled)
            defs += $"<clipPath id=\"{id}s\"><path d=\"{geo.D}\"/></clipPath>";

        string edge = "stroke=\"#0A0A0A\" stroke-width=\"14\" stroke-linejoin=\"round\"";

        // An empty clip draws shoulders and neck; a non-empty one draws the neck alone inside the
        // band.
        string Torso(string clip) =>
            $"<path d=\"{(clip.Length == 0 ? Shoulders + Neck : Neck)}\" fill=\"{coat}\"{(coat == Ink ? "" : " " + edge)}{clip}/>";

        // Only "twin" gets a second antenna. The mirrored scale(-.8 .8) maps the art's point (362,
        // 268) to (-289.6, 214.4), so adding 289.6 and subtracting 214.4 brings that point to
        // Antenna2.
        string Second(string inner) =>
            head.Antenna != "twin" ? ""
                : $"<g transform=\"translate({N(geo.Antenna2.x + 289.6)} {N(geo.Antenna2.y - 214.4)}) scale(-.8 .8)\">{inner}</g>";

        // A coloured shell is drawn three times: in the shade colour with an edge, then its fill
        // shifted up and left by (22, 28) inside the head clip so the shade shows as a lower-right
        // rim, then the edge again on top.
        string shell = !shelled
            ? $"<path d=\"{geo.D}\" fill=\"{Ink}\"/>"
            : $"<path d=\"{geo.D}\" fill=\"{shellShade}\" {edge}/><g clip-path=\"url(#{id}s)\"><path d=\"{geo.D}\" fill=\"{shellFill}\" transform=\"translate(-22 -28)\"/></g><path d=\"{geo.D}\" fill=\"none\" {edge}/>";

        // Each antenna: the outline behind the head, and the part drawn over it.
        var antennas = new Dictionary<string, (string back, string front)>
        {
            ["bulb"] = ($"<path d=\"{Stalk}\" fill=\"none\" stroke=\"{tone.Panel}\" stroke-width=\"56\" stroke-linecap=\"round\"/><circle cx=\"270\" cy=\"147\" r=\"62\" fill=\"{tone.Panel}\"/>",
                        $"<path d=\"{Stalk}\" fill=\"none\" stroke=\"{Ink}\" stroke-width=\"40\" stroke-linecap=\"round\"/><path d=\"M322 181q30 19 46 63\" fill=\"none\" stroke=\"#FFF\" stroke-width=\"9\" stroke-linecap=\"round\"/><circle cx=\"270\" cy=\"147\" r=\"54\" fill=\"{Ink}\"/><g class=\"dh-bulb\"><circle cx=\"270\" cy=\"147\" r=\"42\" fill=\"{tone.Accent}\"/><path d=\"M306 168a42 42 0 0 1-72 0a60 60 0 0 0 72 0z\" fill=\"{tone.Deep}\"/><circle cx=\"254\" cy=\"130\" r=\"11\" fill=\"#FFF\"/></g>"),
            ["bolt"] = ($"<path d=\"{Bolt}\" fill=\"{tone.Panel}\" stroke=\"{tone.Panel}\" stroke-width=\"44\" stroke-linejoin=\"round\"/>",
                        $"<path d=\"{Bolt}\" fill=\"{Ink}\" stroke=\"{Ink}\" stroke-width=\"28\" stroke-linejoin=\"round\"/><g class=\"dh-bulb\"><path d=\"{Bolt}\" fill=\"{tone.Accent}\"/><path d=\"M286 56L384 150L338 164L310 110Z\" fill=\"{tone.Light}\"/></g>"),
            ["ring"] = ("<ellipse cx=\"400\" cy=\"168\" rx=\"150\" ry=\"44\" transform=\"rotate(-9 400 168)\" fill=\"none\" stroke=\"" + tone.Panel + "\" stroke-width=\"58\"/>",
                        $"<g transform=\"rotate(-9 400 168)\" fill=\"none\"><ellipse cx=\"400\" cy=\"168\" rx=\"150\" ry=\"44\" stroke=\"{Ink}\" stroke-width=\"42\"/><g class=\"dh-bulb\"><ellipse cx=\"400\" cy=\"168\" rx=\"150\" ry=\"44\" stroke=\"{tone.Accent}\" stroke-width=\"22\"/><path d=\"M262 150a150 44 0 0 1 150-26\" stroke=\"{tone.Light}\" stroke-width=\"9\" stroke-linecap=\"round\"/></g></g>"),
        };
        // "twin" uses the bulb art. Any antenna name not in the table draws none.
        bool hasAntenna = antennas.TryGetValue(head.Antenna == "twin" ? "bulb" : head.Antenna, out var antenna);
        bool ring = head.Antenna == "ring";
        // Place moves each piece so its anchor lands on the computed rim point; for the dome the
        // anchor is (0, 0) and nothing moves.
        string behind = hasAntenna ? Place(geo.Antenna, antenna.back) + Second(antenna.back) : "";
        string before = hasAntenna ? Place(geo.Antenna, antenna.front) + Second(antenna.front) : "";

        var earKinds = new Dictionary<string, string>
        {
            ["headset"] = $"<path d=\"M246 594a58 95-4 1 1-116 8 58 95-4 1 1 116-8zm27 6a66 109 2 1 1-132-4 66 109 2 1 1 132 4z\" fill=\"{tone.Panel}\" stroke=\"{tone.Panel}\" stroke-width=\"16\" stroke-linejoin=\"round\"/><path d=\"M273 600a66 109 2 1 1-132-4 66 109 2 1 1 132 4z\" fill=\"{Ink}\"/><path d=\"M246 594a58 95-4 1 1-116 8 58 95-4 1 1 116-8z\" fill=\"{Ink}\"/><path d=\"M148 539a51 88-4 1 1 61 142 51 88-4 0 0-61-142z\" fill=\"#FFF\"/>",
            ["bolts"] = $"<g transform=\"rotate(-6 190 600)\"><rect x=\"118\" y=\"548\" width=\"112\" height=\"104\" rx=\"26\" fill=\"{tone.Panel}\" stroke=\"{tone.Panel}\" stroke-width=\"16\"/><rect x=\"118\" y=\"548\" width=\"112\" height=\"104\" rx=\"26\" fill=\"{Ink}\"/><rect x=\"96\" y=\"574\" width=\"46\" height=\"52\" rx=\"14\" fill=\"{Ink}\" stroke=\"{tone.Panel}\" stroke-width=\"8\"/><path d=\"M158 566v68M186 566v68\" stroke=\"#FFF\" stroke-width=\"9\" stroke-linecap=\"round\"/><circle cx=\"119\" cy=\"600\" r=\"9\" fill=\"{tone.Accent}\"/></g>",
            ["fins"] = $"<path d=\"M236 520L74 452Q116 596 226 676Z\" fill=\"{tone.Panel}\" stroke=\"{tone.Panel}\" stroke-width=\"30\" stroke-linejoin=\"round\"/><path d=\"M236 520L74 452Q116 596 226 676Z\" fill=\"{Ink}\" stroke=\"{Ink}\" stroke-width=\"12\" stroke-linejoin=\"round\"/><path d=\"M214 532L112 490Q140 572 206 636Z\" fill=\"{tone.Accent}\"/><path d=\"M196 528L118 494Q128 528 150 560Z\" fill=\"{tone.Light}\"/>",
        };
        // Ear names not in the table draw nothing.
        string ears = earKinds.TryGetValue(head.EarsKind, out var earMarkup) ? Place(geo.Ear, earMarkup) : "";

        string dim = shelled ? " opacity=\".85\"" : "";
        // Highlights are dimmed to 85% on coloured shells. The dome draws the tuft and highlights
        // as one path with no clip, because its tuft needs no transform.
        string lights = !dome
            ? $"<clipPath id=\"{id}h\"><path d=\"{geo.Inset}\"/></clipPath><path d=\"{geo.Lights}\" fill=\"#FFF\"{dim}/><g clip-path=\"url(#{id}h)\"{dim}><path d=\"{Tuft}\" transform=\"{geo.TuftTransform}\" fill=\"#FFF\"/></g>"
            : $"<path d=\"{Tuft}{geo.Lights}\" fill=\"#FFF\"{dim}/>";
        string blush = head.Blush
            ? "<g fill=\"#FF7FA8\" transform=\"rotate(-7)\"><ellipse cx=\"-222\" cy=\"104\" rx=\"30\" ry=\"17\"/><ellipse cx=\"258\" cy=\"104\" rx=\"24\" ry=\"15\"/></g>"
            : "";
        // Done and Offline replace the chosen face. Svg passes a null state for plain heads, so
        // those always keep their own face.
        string face = state == HeadState.Done ? "happy" : state == HeadState.Offline ? "sleepy" : head.Face;

        // Model shapes clip the face to the outline so it cannot spill past the rim. The dome's
        // face is placed to fit inside it.
        string open = !dome
            ? $"<clipPath id=\"{id}v\"><path d=\"{geo.D}\"/></clipPath><g clip-path=\"url(#{id}v)\">"
            : "<g>";
        // The same rounded K is used in RestLook, so the resting shift measured there matches what
        // is drawn here.
        string place = $"<g transform=\"translate({N(geo.At.x)} {N(geo.At.y)}) scale({Js(Round(geo.K * 100) / 100)})\">";
        // The scanner face swaps goggles for the default visor. Line is 8·1.15/K rounded: 9 at K =
        // 1 and 12 at K = 0.8, so after the scale the stroke stays about 9 units on the tile.
        string visor = VisorMarkup(face == "scanner" && head.Visor == "goggles" ? "band" : head.Visor, tone, Round(8 / geo.K * 1.15), id);
        string features = open + place + visor
            + $"<g class=\"dh-face\"{Shift(look)}>{FaceMarkup(face, paint, id)}</g>{MouthMarkup(head.Mouth, paint)}{blush}</g></g>";

        // The ring antenna's back and front are both held back and drawn after the features, so
        // the ring passes over the face; other antennas sit behind and in front of the halo only.
        return string.Concat(
            defs,
            Torso(""),
            $"<path d=\"{ShoulderLights}\" fill=\"#FFF\"{(shelled && head.Shell != "duo" ? " opacity=\".8\"" : "")}/>",
            $"<g class=\"dh-body\">{(ring ? "" : behind)}<path d=\"{geo.D}\" fill=\"{tone.Panel}\" stroke=\"{tone.Panel}\" stroke-width=\"{(shelled ? 30 : 16)}\" stroke-linejoin=\"round\"/>{(ring ? "" : before)}",
            Torso(" clip-path=\"url(#" + id + "n)\""),
            shell,
            $"<path d=\"{NeckLightA}\" fill=\"{(coat == Ink ? tone.Panel : "#FFF")}\"/><path d=\"{NeckLightB}\" fill=\"#FFF\"/>{lights}{ears}{features}{(ring ? behind + before : "")}</g>");
    }

    /// <summary>
    /// Any tile other than "light" or "color" gets the dark tile: a black frame, a radial gradient
    /// panel named id + "k", and chrome-white marks.
    /// </summary>
    private static Ground GroundOf(HeadRecord head, Tone tone, string id)
    {
        if (head.Tile == "light")
            return new(Ink, "#F7F5F0", Ink, false, "");
        if (head.Tile == "color")
            return new(Ink, tone.Panel, Ink, false, "");
        return new("#000", "url(#" + id + "k)", ChromeTop, true,
            "<radialGradient id=\"" + id + "k\" cx=\".5\" cy=\".12\" r=\"1\"><stop offset=\"0\" stop-color=\"#2B2B33\"/><stop offset=\".6\" stop-color=\"#121216\"/><stop offset=\"1\" stop-color=\"#08080A\"/></radialGradient>");
    }

    // ==== dots =============================================================

    /// <summary>A face on a lamp grid: '.' off, '1' lit, '2' dim, '3' dim pink, '4' lit pink.</summary>
    private static readonly Dictionary<string, (string full, string compact)> LampEyes = new()
    {
        ["visor"]     = (".........|.1111111.|.1111111.|.........|.........", ".....|11111|....."),
        ["pill"]      = (".........|..11.11..|..11.11..|..11.11..|.........", ".....|.1.1.|.1.1."),
        ["dots"]      = (".........|.........|..1...1..|.........|.........", ".....|.1.1.|....."),
        ["surprised"] = (".........|.111.111.|.111.111.|.111.111.|.........", "11.11|11.11|....."),
        ["happy"]     = (".........|..1...1..|.1.1.1.1.|.........|.........", ".1.1.|1.1.1|....."),
        ["content"]   = (".........|.........|.1.1.1.1.|..1...1..|.........", ".....|1.1.1|.1.1."),
        ["wink"]      = (".........|..11.....|..11.111.|..11.....|.........", ".....|.1...|.1.11"),
        ["sleepy"]    = (".........|.........|.........|.111.111.|.........", ".....|.....|11.11"),
        ["bars"]      = (".........|.........|.111.111.|.111.111.|.........", ".....|11.11|....."),
        ["side"]      = (".........|.111.111.|...1...1.|...1...1.|.........", "11.11|.1..1|....."),
        ["angry"]     = (".........|.1.....1.|.11...11.|.111.111.|.........", "1...1|11.11|....."),
        ["worried"]   = (".........|...1.1...|..11.11..|.111.111.|.........", ".1.1.|11.11|....."),
        ["heart"]     = (".........|.4.4.4.4.|.444.444.|..4...4..|.........", "4.4.4|44444|.4.4."),
        ["sparkle"]   = (".........|..1...1..|.111.111.|..1...1..|.........", ".1.1.|11111|.1.1."),
        ["dizzy"]     = (".........|.1.1.1.1.|..1...1..|.1.1.1.1.|.........", "1.1.1|.1.1.|1.1.1"),
        ["scanner"]   = (".........|.........|.2212222.|.........|.........", ".....|22122|.....")
    };
    /// <summary>
    /// Rows are matched to eyes by name. Each full entry has two rows of nine and each compact
    /// entry two rows of five, the same row counts as the eye rows need.
    /// </summary>
    private static readonly Dictionary<string, (string full, string compact)> LampMouths = new()
    {
        ["none"]  = (".........|.........", ".....|....."),
        ["smile"] = ("..2...2..|...222...", "2...2|.222."),
        ["open"]  = ("...222...|...222...", ".222.|.222."),
        ["cat"]   = (".2.2.2.2.|..2.2.2..", "2.2.2|.2.2."),
        ["grille"] = ("...222...|.........", ".222.|.....")
    };

    /// <summary>
    /// One lamp. V is brightness from 0 to 1, Hot sends the lamp to the bright group, Hole turns it
    /// into part of an eye bar, and Pink selects the pink groups.
    /// </summary>
    private struct Lamp
    {
        public double V;
        public bool Hot, Hole, Pink;
    }

    /// <summary>
    /// A head of lamps on a 9x9 grid, 5x5 when compact; the size of each lamp
    /// carries its brightness.
    /// </summary>
    private static Made Dots(HeadRecord head, Tone tone, string id, bool compact, HeadState? state,
                             double look = 0, bool d2d = false)
    {
        // Both grid sizes span the same area. Nine lamps 86 apart and five lamps 158 apart reach
        // about 688 and 632 units, so centres run from 168 to 856 or from 196 to 828.
        bool small = compact;                 // the compact tray size
        int grid = small ? 5 : 9;
        // Step makes the compact grid's coordinates run -4..4 like the full one, so every pattern
        // formula sees the same range: compact column 0 gives x = (0 - 2)·2 = -4.
        double dia = small ? 158 : 86, mid = (grid - 1) / 2.0, step = small ? 2 : 1;
        var ground = GroundOf(head, tone, id);
        // Phase and twist are always drawn first and the grid pattern's origin after them, so
        // changing the order of draws changes every seeded head.
        var random = new SeededRandom((uint)head.Seed);
        double phase = random.Next() * Math.PI * 2, twist = random.Next();

        // Ink and paper heads draw their marks in the ground's own colour;
        // the rest use the theme's colour.
        bool neutral = head.Color is "ink" or "paper";
        // Ink and paper heads mark in the ground's Mark colour. Other colours use Accent on a dark
        // tile and Deep on a light one.
        string dark = neutral ? ground.Mark
            : ground.Dark ? tone.Accent : tone.Deep;
        var lamp = new Lamp[grid, grid];
        // Only ring and bloom heads with eyes turned on get eye holes; other patterns ignore Eyes.
        bool face = head.Eyes && head.Pattern is "ring" or "bloom";

        List<string> Rows(Dictionary<string, (string full, string compact)> table, string key)
        {
            // Unknown names fall back to the first entry the dictionary yields.
            var rows = table.TryGetValue(key, out var found) ? found : table.Values.First();
            return (small ? rows.compact : rows.full).Split('|').ToList();
        }

        switch (head.Pattern)
        {
            // Brightness is 0.12 + 0.88·t, where t follows a cosine of the distance from a seeded
            // centre within ±2.5. Lamps turn hot where t is above 0.86.
            case "grid":                       // ripples spreading from a seeded point
                double ox = (random.Next() - 0.5) * 5, oy = (random.Next() - 0.5) * 5,
                       reach = 1.5 + twist * 1.6;
                Set((x, y, d, a) =>
                {
                    double dx = x - ox, dy = y - oy;
                    double t = 0.5 + 0.5 * Math.Cos(Math.Sqrt(dx * dx + dy * dy) / reach * Math.PI + phase);
                    return (0.12 + 0.88 * t, t > 0.86);
                });
                break;
            case "bloom":
                // Band is 1, 2 or 3 for twist values below 1. Lamps past a distance of 4.4 go
                // dark, and so does the eye area when eyes are shown; the rest fade as (1 -
                // d/4.8)^0.7, with those at rounded distance band turned hot when no eyes are
                // drawn.
                double band = 1 + Math.Floor(twist * 3);  // the hot ring's radius
                Set((x, y, d, a) => d > 4.4 || (face && Math.Abs(x) < 2.5 && Math.Abs(y) < 1.5)
                    ? (0, false) : (Math.Pow(1 - d / 4.8, 0.7), !face && Round(d) == band));
                break;
            case "ring":                       // one ring, brightening as it turns
                // Parameters b and c are not used; the ring depends only on distance and angle.
                Set((b, c, d, a) =>
                {
                    // The angle measured from the seeded phase, as a share of a full turn from 0
                    // to 1, so brightness rises all the way around the ring.
                    double cyan = ((a - phase) % Tau + Tau) % Tau / Tau;
                    // A Gaussian band centred at radius 3.4 and 0.62 wide on the full grid, or at
                    // 4 and 1.1 wide on the compact one. It is hot only in the last 14% of the
                    // turn where the band is strong.
                    double ring = Math.Exp(-Math.Pow((d - (small ? 4 : 3.4)) / (small ? 1.1 : 0.62), 2));
                    return (ring * (0.22 + 0.78 * cyan), ring > 0.5 && cyan > 0.86);
                });
                break;
            case "spark":                      // a soft disc, hot at its centre
                double sharp = 0.72 + twist * 0.14;
                // With d < 1.2, the full grid makes the centre lamp and its four direct
                // neighbours, at distance 1, hot. On the compact grid the neighbours lie at
                // distance 2, so only the centre is hot.
                Set((x, y, d, a) =>
                {
                    // Superellipse falloff: a soft disc.
                    double core = 1 - (Math.Pow(Math.Abs(x), sharp) + Math.Pow(Math.Abs(y), sharp)) / Math.Pow(4.4, sharp);
                    return (core <= 0 ? 0 : 0.2 + 0.8 * Math.Pow(core, 0.8), d < 1.2);
                });
                break;
            case "wave":                       // a wave of lit columns, the middle one hot
                Set((x, y, d, a) =>
                {
                    // The column height follows a seeded sine of x and shrinks by 10% per step out
                    // from the middle. Lamps below that height dim by 13% per step from the centre
                    // row.
                    double wave = 0.4 + 3.6 * Math.Abs(Math.Sin(x * (0.6 + twist * 0.5) + phase))
                                          * (1 - Math.Abs(x) * 0.1);
                    return (Math.Abs(y) <= wave ? 1 - Math.Abs(y) * 0.13 : 0, x == 0);
                });
                break;
            default:                           // face
                List<string> lampRows;
                if (!small)
                {
                    // One blank row, five eye rows, two mouth rows and one blank row make the nine
                    // rows the loop below reads.
                    lampRows = new List<string> { "........." }
                        .Concat(Rows(LampEyes, head.Face))
                        .Concat(Rows(LampMouths, head.Mouth))
                        .Append(".........")
                        .ToList();
                }
                else
                {
                    // The compact grid has no room for blank rows.
                    var e = Rows(LampEyes, head.Face);
                    // Three eye rows and two mouth rows make five.
                    var mouth = Rows(LampMouths, head.Mouth);
                    var joined = new List<string>(e.Count + mouth.Count);
                    joined.AddRange(e); joined.AddRange(mouth);
                    lampRows = joined;
                }
                // Cheeks go on the last eye row, at columns 1 and 7 on the full grid or at the
                // outer columns on the compact one. A cheek is added only where that lamp is off,
                // so it never covers an eye.
                if (head.Blush)               // a dim pink beside the eyes, where the lamp is off
                {
                    int[] cheeks = small ? new[] { 0, 4 } : new[] { 1, 7 };
                    foreach (int c in cheeks)
                    {
                        int row = small ? 2 : 5;
                        var chars = lampRows[row].ToCharArray();
                        if (chars[c] == '.') { chars[c] = '3'; lampRows[row] = new string(chars); }
                    }
                }
                // Reads exactly grid rows and grid characters from each row, so every table entry
                // must match those sizes.
                for (int r = 0; r < grid; r++)
                {
                    string line = lampRows[r];
                    for (int c = 0; c < grid; c++)
                    {
                        char at = line[c];
                        // '3' gives 0.5, '2' gives 0.62, '.' gives 0, and '1', '4' or any other
                        // character gives 1.
                        lamp[r, c].V = at switch { '3' => 0.5, '2' => 0.62, '.' => 0, _ => 1 };
                        lamp[r, c].Hot = at == '1' || at == '4';
                        // Only '3' and '4' compare above '2'; '.' sorts below the digits, so it is
                        // never pink.
                        lamp[r, c].Pink = at > '2';
                    }
                }
                break;
        }

        // Gives each lamp its grid coordinates, its distance from the centre and its angle, then
        // clamps the brightness to 0..1. The face tables bypass it and set lamps directly.
        void Set(Func<double, double, double, double, (double v, bool hot)> set)
        {
            for (int r = 0; r < grid; r++)
            {
                for (int c = 0; c < grid; c++)
                {
                    // Columns run along x and rows along y, centred on the middle lamp.
                    double x = (c - mid) * step, y = (r - mid) * step;
                    var (v, isHot) = set(x, y, Math.Sqrt(x * x + y * y), Math.Atan2(y, x));
                    lamp[r, c].V = Math.Max(0, Math.Min(1, v));
                    lamp[r, c].Hot = isHot;
                }
            }
        }

        // With eyes on a ring or bloom, the eye lamps become holes drawn as
        // tall rounded bars.
        int[] holes = small ? new[] { 2 } : new[] { 3, 4 };
        // The full grid marks columns 3 and 5 on rows 3 and 4 as holes, the compact grid columns 1
        // and 3 on row 2. The loop below draws one bar per column at the first hole row, tall
        // enough to cover every hole row.
        if (face)
        {
            int[] cols = small ? new[] { 1, 3 } : new[] { 3, 5 };
            foreach (int c in cols)
                foreach (int row in holes)
                    lamp[row, c].Hole = true;
        }

        // Thinking and Offline give lit lamps a --i style value; every other state writes none.
        bool thinking = state is HeadState.Thinking or HeadState.Offline;
        var rings = new StringBuilder();    // dim background
        var plain = new StringBuilder();    // lit
        var glyphs = new StringBuilder();   // eyes and hot lamps
        var pink = new StringBuilder();     // hot pink lamps
        var hot = new StringBuilder();      // dim pink lamps
        for (int row = 0; row < grid; row++)
        {
            for (int col = 0; col < grid; col++)
            {
                Lamp l = lamp[row, col];
                // The tile centre is 512, so the middle lamp sits at (512, 512).
                double cx = 512 + (col - mid) * dia, cy = 512 + (row - mid) * dia;
                // The bar is 0.64 of a pitch wide and spans the hole rows: on the full grid 86 +
                // 86·0.64 = 141 units tall. Other hole rows draw nothing.
                if (l.Hole) { if (row == holes[0]) glyphs.Append($"<rect x=\"{Js(cx - dia * 0.32)}\" y=\"{Js(cy - dia * 0.32)}\" width=\"{Js(N1(dia * 0.64))}\" height=\"{Js(N1(dia * (holes.Length - 1) + dia * 0.64))}\" rx=\"{Js(N1(dia * 0.32))}\"/>"); }
                else if (l.V < 0.06) rings.Append($"<circle cx=\"{Js(cx)}\" cy=\"{Js(cy)}\" r=\"{Js(N1(dia * 0.08))}\"/>");
                else
                {
                    // Thinking: lamps light as a ripple spreading from the middle,
                    // by distance in steps so most share a delay.
                    string delay = !thinking ? ""
                        : state == HeadState.Thinking
                            ? $" style=\"--i:{Js(Round(Math.Sqrt(
                                (col - mid) * (col - mid) + (row - mid) * (row - mid)) * step))}\""
                        : $" style=\"--i:{col}\"";
                    // Lamps whose brightness rounds to nothing are drawn as small rings. The rest
                    // have a radius of 0.15 to 0.41 of the pitch, so on the full grid V = 1 gives
                    // 35.3 and V = 0.5 gives 24.1.
                    var circle = $"<circle cx=\"{Js(cx)}\" cy=\"{Js(cy)}\" r=\"{Js(N1(dia * (0.15 + 0.26 * l.V)))}\"{delay}/>";
                    // Hot non-pink lamps join the eye group, which receives the face shift and the
                    // glow; dim lamps stay unshifted.
                    if (l.Pink) (l.Hot ? pink : hot).Append(circle);
                    else (l.Hot ? glyphs : plain).Append(circle);
                }
            }
        }
        // On a dark tile the eyes and hot lamps get a blurred glow behind them.
        string darkMatter = ground.Dark && !neutral && !d2d
            ? $"<g fill=\"{dark}\" filter=\"url(#{id}g)\" opacity=\".75\">{glyphs}</g>" : "";
        // Only the face pattern and eyed ring or bloom heads move their eyes with the look offset.
        bool interactive = face || head.Pattern is "face";
        // Off lamps are drawn faintly in the mark colour, at 16% on dark tiles and 13% on light
        // ones. The blurred glow copy goes between the plain lamps and the eye lamps so it sits
        // behind the eyes.
        string body = $"<g fill=\"{ground.Mark}\" opacity=\"{(ground.Dark ? "0.16" : "0.13")}\">{rings}</g>"
                    + $"<g class=\"dh-lamps\" fill=\"{ground.Mark}\">{plain}</g>{darkMatter}"
                    + $"<g class=\"dh-lamps{(interactive ? " dh-face" : "")}\" fill=\"{dark}\"{(interactive ? Shift(look) : "")}>{glyphs}</g>";
        // Pink groups are added only when a lamp uses them. The bright pink group shifts with the
        // face; the dim pink cheeks do not.
        if (hot.Length > 0) body += $"<g class=\"dh-lamps\" fill=\"#FF7FA8\">{hot}</g>";
        if (pink.Length > 0) body += $"<g class=\"dh-lamps dh-face\" fill=\"#FF4D8D\"{Shift(look)}>{pink}</g>";
        // The blur filter referenced by the glow is emitted only outside d2d, and the glow itself
        // is also left out under d2d.
        return new(ground.Frame, ground.Panel,
            ground.Defs + (d2d ? "" : $"<filter id=\"{id}g\" x=\"-20%\" y=\"-20%\" width=\"140%\" height=\"140%\"><feGaussianBlur stdDeviation=\"20\"/></filter>"), body);
    }

    /// <summary>Whether the head shows a face that can follow the pointer.</summary>
    public static bool HasFace(HeadRecord record) =>
        record.Theme switch
        {
            "robot" or "pixel" => true,
            "orb" => record.Eyes,
            "dots" => record.Pattern == "face" || (record.Eyes && record.Pattern is "ring" or "bloom"),
            _ => false,
        };

    /// <summary>
    /// How far the eyes sit off centre while the head rests. A whole number of
    /// pixels, so nothing blurs.
    /// </summary>
    public static double RestLook(HeadRecord head, bool compact) =>
        head.Theme switch
        {
            "robot" => 22 * Round(RobotGeometry(head.Shape, head.Seed).K * 100) / 100,
            "dots" => HasFace(head) ? (compact ? 158 : 86) : 0,
            "orb" => head.Eyes ? 34 : 0,
            _ => 0,
        };

    // ==== orb ==============================================================

    private static string Soft(string gid, string colour, double opacity, double inner) =>
        $"<radialGradient id=\"{gid}\"><stop offset=\"0\" stop-color=\"{colour}\" stop-opacity=\"{Js(opacity)}\"/><stop offset=\"{Js(inner)}\" stop-color=\"{colour}\" stop-opacity=\"{Js(opacity * 0.7)}\"/><stop offset=\"1\" stop-color=\"{colour}\" stop-opacity=\"0\"/></radialGradient>";

    /// <summary>
    /// A glassy orb filled with drifting, blurred colour blobs, optionally with
    /// two eyes.
    /// </summary>
    private static Made Orb(HeadRecord head, Tone tone, string id, bool plain, double look = 0, bool d2d = false)
    {
        // Two rounded bars whose centres lie at x = 439 and x = 585, evenly around the tile's
        // middle at 512. Dy and opacity let the same bars serve as the eyes' shadow.
        string Eye(string fill, double dy, double opacity) =>
            $"<g fill=\"{fill}\" opacity=\"{Js(opacity)}\" transform=\"translate(0 {Js(dy)})\"><rect x=\"412\" y=\"462\" width=\"54\" height=\"140\" rx=\"27\"/><rect x=\"558\" y=\"462\" width=\"54\" height=\"140\" rx=\"27\"/></g>";

        var ground = GroundOf(head, tone, id);
        var random = new SeededRandom((uint)head.Seed);
        // Colours not in Neighbour use the tone's Accent, Light and Deep. The first colour fills
        // the orb and the halo, and the other two alternate across the blobs.
        if (!Neighbour.TryGetValue(head.Color, out var colours))
            colours = new[] { tone.Accent, tone.Light, tone.Deep };
        var blobs = new StringBuilder();
        // The draws go in a fixed order, a base angle and then five per blob, so the same seed
        // always gives the same layout.
        double angle = random.Next() * Math.PI * 2;
        for (int i = 0; i < 4; i++)
        {
            // The blobs are spread a quarter turn apart from the seeded base angle, each nudged by
            // up to ±0.4 rad and set 150 to 280 units from the centre.
            double a = angle + i * Math.PI / 2 + (random.Next() - 0.5) * 0.8;
            double dist = 150 + random.Next() * 130;
            string x = Js(N1(512 + Math.Cos(a) * dist)), y = Js(N1(512 + Math.Sin(a) * dist));
            // Radii of 190 to 280 across and 140 to 210 down. In d2d mode each gets 90 more,
            // because a gradient fades to nothing at its edge where a blur would spread outwards.
            double rx = N1(190 + random.Next() * 90), ry = N1(140 + random.Next() * 70);
            string tilt = Js(N1(random.Next() * 180));
            // Direct2D has no blur: a soft radial gradient on a larger ellipse
            // stands in for it.
            if (d2d)
                blobs.Append($"<ellipse cx=\"{x}\" cy=\"{y}\" rx=\"{Js(rx + 90)}\" ry=\"{Js(ry + 90)}\" transform=\"rotate({tilt} 512 512)\" fill=\"url(#{id}q{1 + i % 2})\"/>");
            else
                blobs.Append($"<ellipse cx=\"{x}\" cy=\"{y}\" rx=\"{Js(rx)}\" ry=\"{Js(ry)}\" transform=\"rotate({tilt} 512 512)\" fill=\"{colours[1 + i % 2]}\" opacity=\".9\"/>");
        }

        // The orb's radius in tile units. The glass gradients and the clip all use it, centred on
        // (512, 512).
        const double Orb = 340;
        // Under d2d the gradients q1, q2, qw, qs and qh replace the three blur filters b, f and w.
        // Each Soft gradient runs from full opacity at the centre to 70% at the inner stop and to
        // clear at the edge.
        string defs = ground.Defs
            + $"<clipPath id=\"{id}c\"><circle cx=\"512\" cy=\"512\" r=\"{N(Orb)}\"/></clipPath>"
            + (d2d
                ? Soft($"{id}q1", colours[1], 0.9, 0.55) + Soft($"{id}q2", colours[2], 0.9, 0.55)
                  + Soft($"{id}qw", colours[0], 0.6, 0.7) + Soft($"{id}qs", Ink, 0.22, 0.5)
                  + Soft($"{id}qh", "#FFF", 0.85, 0.6)
                : $"<filter id=\"{id}b\" x=\"-60%\" y=\"-60%\" width=\"220%\" height=\"220%\"><feGaussianBlur stdDeviation=\"78\"/></filter>"
                  + $"<filter id=\"{id}f\" x=\"-60%\" y=\"-60%\" width=\"220%\" height=\"220%\"><feGaussianBlur stdDeviation=\"16\"/></filter>"
                  + $"<filter id=\"{id}w\" x=\"-60%\" y=\"-60%\" width=\"220%\" height=\"220%\"><feGaussianBlur stdDeviation=\"46\"/></filter>")
            + $"<radialGradient id=\"{id}e\" cx=\".4\" cy=\".34\" r=\".72\"><stop offset=\".62\" stop-color=\"#000\" stop-opacity=\"0\"/><stop offset=\"1\" stop-color=\"#000\" stop-opacity=\".5\"/></radialGradient>"
            + $"<radialGradient id=\"{id}r\" cx=\".36\" cy=\".3\" r=\".78\"><stop offset=\".8\" stop-color=\"#FFF\" stop-opacity=\"0\"/><stop offset=\".95\" stop-color=\"#FFF\" stop-opacity=\".5\"/><stop offset=\"1\" stop-color=\"#FFF\" stop-opacity=\".1\"/></radialGradient>";

        // On a dark tile the orb gets a coloured glow; on a light one a soft
        // shadow beneath it.
        string halo = ground.Dark
            ? d2d
                // No blur in Direct2D: a wider, softer falloff stands in for it.
                ? $"<circle cx=\"512\" cy=\"512\" r=\"440\" fill=\"url(#{id}qw)\"/>"
                : $"<circle cx=\"512\" cy=\"512\" r=\"350\" fill=\"{colours[0]}\" filter=\"url(#{id}w)\" opacity=\".6\"/>"
            : d2d
                ? $"<ellipse cx=\"512\" cy=\"892\" rx=\"282\" ry=\"62\" fill=\"url(#{id}qs)\"/>"
                : $"<ellipse cx=\"512\" cy=\"892\" rx=\"250\" ry=\"30\" fill=\"{Ink}\" filter=\"url(#{id}f)\" opacity=\".22\"/>";
        // Draws the orb's colour, the blobs, an edge darkening and a rim light, all inside the orb
        // clip, then a sharp highlight unclipped on top.
        string body = halo +
            $"<g clip-path=\"url(#{id}c)\"><rect width=\"1024\" height=\"1024\" fill=\"{colours[0]}\"/>"
            + (d2d ? $"<g>{blobs}</g>" : $"<g filter=\"url(#{id}b)\"><g class=\"dh-drift\">{blobs}</g></g>")
            + $"<circle cx=\"512\" cy=\"512\" r=\"{N(Orb)}\" fill=\"url(#{id}e)\"/><circle cx=\"512\" cy=\"512\" r=\"{N(Orb)}\" fill=\"url(#{id}r)\"/>"
            + (d2d ? $"<ellipse cx=\"408\" cy=\"330\" rx=\"182\" ry=\"106\" transform=\"rotate(-30 408 330)\" fill=\"url(#{id}qh)\"/></g>"
                   : $"<ellipse cx=\"408\" cy=\"330\" rx=\"150\" ry=\"74\" transform=\"rotate(-30 408 330)\" fill=\"#FFF\" filter=\"url(#{id}f)\" opacity=\".85\"/></g>")
            + $"<ellipse cx=\"372\" cy=\"322\" rx=\"46\" ry=\"26\" transform=\"rotate(-30 372 322)\" fill=\"#FFF\" opacity=\".95\"/>";

        // Eyes are added after the highlight, so they sit over the glass.
        if (head.Eyes)
        {
            // On the plain card the eyes' shadow moves with them; otherwise it stays put.
            body += plain
                ? $"<g class=\"dh-face\"{Shift(look)}>{Eye(Ink, 10, 0.22)}{Eye("#FFF", 0, 1)}</g>"
                : Eye(Ink, 10, 0.22) + $"<g class=\"dh-face\"{Shift(look)}>{Eye("#FFF", 0, 1)}</g>";
        }

        return new(ground.Frame, ground.Panel, defs, body);
    }

    // ==== pixel ============================================================

    /// <summary>
    /// A mirrored pixel creature: a seeded body with ears, tail and feet, two
    /// square eyes and a small mouth.
    /// </summary>
    private static Made Pixel(HeadRecord head, Tone tone, string id, bool plain)
    {
        // The seeded draws come in a fixed order: body, ears, tail, feet, tall eyes, mouth, nose
        // gap and cheeks. The plain overrides below are applied after the draws so that they do
        // not shift the sequence.
        var ground = GroundOf(head, tone, id);
        var random = new SeededRandom((uint)head.Seed);
        // 17 cells of 48 units take 816, so an origin of 104 leaves 104 units on each side and
        // centres the grid on the 1024 tile.
        const int gridSize = 17;
        const double pixel = 48, origin = 104;
        var on = new bool[gridSize, gridSize];
        // Assuming Next stays below 1, this returns 0..count-1.
        int Pick(int count) => (int)Math.Floor(random.Next() * count);
        void Fill(int row, int col)
        {
            // Col is a distance from the middle column 8. Fill sets both mirrored cells, col 0
            // sets the middle once, and cells outside the grid are ignored without error.
            if (row < 0 || row >= gridSize || col < 0 || col > gridSize / 2) return;
            on[row, gridSize / 2 - col] = true;
            on[row, gridSize / 2 + col] = true;
        }

        // The body starts on row 5. The nine-row body ends on row 13, which leaves room for feet
        // down to row 15.
        int[] body = Bodies[Pick(Bodies.Length)];
        int bodyTop = 5, bodyBottom = bodyTop + body.Length - 1;
        for (int i = 0; i < body.Length; i++)
            for (int x = 0; x <= body[i]; x++)
                Fill(bodyTop + i, x);

        // Ears, or none.
        int mid = body[1];
        // Five choices where the last draws no ears. Mid is the half-width of the body's second
        // row, so case 2 puts its ears on that row's outer edge.
        switch (Pick(5))
        {
            case 0: Fill(bodyTop - 1, 0); Fill(bodyTop - 2, 0); Fill(bodyTop - 3, 0); Fill(bodyTop - 3, 1); break;
            case 1: Fill(bodyTop - 1, 2); Fill(bodyTop - 2, 3); Fill(bodyTop - 3, 3); break;
            case 2: Fill(bodyTop - 1, mid); Fill(bodyTop - 1, mid - 1); Fill(bodyTop - 2, mid); break;
            case 3: Fill(bodyTop - 1, mid - 1); Fill(bodyTop - 1, mid - 2); Fill(bodyTop - 2, mid - 1); Fill(bodyTop - 2, mid - 2); break;
        }
        // A tail, or not.
        int tailRow = 9;
        int tm = body[4];
        // A tail beside the body on row 9, just past the half-width of the body's fifth row. Case
        // 3 draws no tail.
        switch (Pick(4))
        {
            case 0: Fill(tailRow, tm + 1); Fill(tailRow, tm + 2); break;
            case 1: Fill(tailRow, tm + 1); Fill(tailRow - 1, tm + 2); Fill(tailRow - 2, tm + 2); break;
            case 2: Fill(tailRow, tm + 1); Fill(tailRow + 1, tm + 2); break;
        }
        // Feet.
        int foot = body[body.Length - 1];
        // Case 1 puts a foot under every second column out to the bottom row's half-width; for a
        // half-width of 3 that means columns 0 and 2 and their mirrors.
        switch (Pick(4))
        {
            case 0: Fill(bodyBottom + 1, 1); Fill(bodyBottom + 2, 1); Fill(bodyBottom + 2, 2); break;
            case 1: for (int x = 0; x <= foot; x += 2) Fill(bodyBottom + 1, x); break;
            case 2: Fill(bodyBottom + 1, 0); Fill(bodyBottom + 1, 2); Fill(bodyBottom + 1, foot); Fill(bodyBottom + 2, foot); break;
            default: Fill(bodyBottom + 1, 2); Fill(bodyBottom + 1, 1); break;
        }

        // On a dark tile the creature's ink is pure black and the paper outline is left out.
        string inkColor = ground.Dark ? "#000" : Ink;
        string panelColor = tone.Accent;
        // Both draws happen even on the plain card, which keeps every later draw in place.
        bool tallEyes = random.Next() < 0.6;
        int mouth = Pick(3);
        bool noseGap = random.Next() < 0.5;
        // The plain card always gets tall eyes and no mouth, overriding the draws above.
        tallEyes |= plain;             // the directory card gets a clear face
        if (plain) mouth = 2;          // and no mouth

        var paper = new StringBuilder();
        var ink = new StringBuilder();
        var rim = new StringBuilder();   // the lit edge
        var shade = new StringBuilder(); // the shaded edge
        var gap = new StringBuilder();   // the nose gap
        string Square(int col, int row, double w = 1, double h = 1) =>
            $"M{Js(origin + col * pixel)} {Js(origin + row * pixel)}h{Js(pixel * w)}v{Js(pixel * h)}h{Js(-pixel * w)}z";
        // Cells outside the grid count as unlit, which is what lets the scan below run one cell
        // past every edge.
        bool Lit(int row, int col) => row >= 0 && row < gridSize && col >= 0 && col < gridSize && on[row, col];

        // Eyes sit on row 7, and tall eyes take rows 7 and 8. A 17-unit white glint sits 8 units
        // below the top: on the plain card it is drawn 8 units in from the cell's right edge,
        // otherwise 8 units in from the left.
        string Eye(int col) => $"<path d=\"{Square(col, 7, 1, tallEyes ? 2 : 1)}\" fill=\"{inkColor}\"/><rect x=\"{Js(plain ? origin + (col + 1) * pixel - 25 : origin + col * pixel + 8)}\" y=\"{Js(origin + 336 + 8)}\" width=\"17\" height=\"17\" fill=\"#FFF\"/>";

        // Runs from -1 to 17 so the one-cell paper outline can reach past the grid on every side.
        for (int row = -1; row <= 17; row++)
        {
            for (int col = -1; col <= 17; col++)
            {
                if (Lit(row, col))
                {
                    ink.Append(Square(col, row, 1, 1));
                    // Edge shading is only considered for inner cells: cells with both side
                    // neighbours lit, or with both vertical neighbours and at least one side
                    // neighbour lit.
                    if (Lit(row, col - 1) && Lit(row, col + 1) || (Lit(row - 1, col) && Lit(row + 1, col) && (Lit(row, col - 1) || Lit(row, col + 1))))
                    {
                        // A cell goes to the rim if it tops a column or sits on the left edge left
                        // of the middle. Otherwise it goes to the shade if it ends a column or
                        // sits on the right edge right of the middle. Otherwise it may join the
                        // nose gap, which needs the draw, a row between 10 and the last body row,
                        // and a column 7 to 9.
                        if (!Lit(row - 1, col) && Lit(row + 1, col) || (!Lit(row, col - 1) && col < 8 && Lit(row - 1, col)))
                            rim.Append(Square(col, row, 1, 1));
                        else if (!Lit(row + 1, col) && Lit(row - 1, col) || (!Lit(row, col + 1) && col > 8))
                            shade.Append(Square(col, row, 1, 1));
                        else if (noseGap && row > 9 && row < bodyBottom && Math.Abs(col - 8) <= 1)
                            gap.Append(Square(col, row, 1, 1));
                    }
                }
                else
                {
                    // An unlit cell that touches any lit cell, diagonals included, becomes paper,
                    // which outlines the creature one cell thick.
                    bool near = false;
                    for (int dr = -1; dr <= 1 && !near; dr++)
                        for (int dc = -1; dc <= 1 && !near; dc++)
                            if (Lit(row + dr, col + dc)) near = true;
                    if (near) paper.Append(Square(col, row, 1, 1));
                }
            }
        }

        // The mouth: a single pixel, a wide one, or none.
        string mouthPath = mouth switch
        {
            1 => Square(8, 10),
            0 => Square(7, 10, 3),
            _ => "",
        };

        // Next is drawn before the plain check, so the plain card consumes the same draw and
        // simply shows no cheeks.
        string cheeks = random.Next() < 0.4 && !plain
            ? "<path d=\"" + Square(4, 9) + Square(12, 9) + "\" fill=\"#FF7FA8\" opacity=\".85\"/>"
            : "";

        // Centre the creature vertically on the tile.
        var litRows = Enumerable.Range(0, gridSize).Where(r => Enumerable.Range(0, gridSize).Any(c => on[r, c])).ToList();
        // Shifts the creature so the middle of its lit rows lands on row 8.5. With rows 2 to 15
        // lit, (16 - 2 - 15)·48/2 = -24 moves it up 24 units.
        double height = (16 - litRows[0] - litRows[litRows.Count - 1]) * pixel / 2.0;

        // crispEdges keeps the cells from blurring at their edges. The ink body goes first, then
        // the rim and shade over it, then the nose gap, the cheeks and the face.
        var art = $"<g shape-rendering=\"crispEdges\" transform=\"translate(0 {Js(N1(height))})\">"
            + $"{(ground.Dark ? "" : $"<path d=\"{paper}\" fill=\"{inkColor}\"/>")}<path d=\"{ink}\" fill=\"{panelColor}\"/><path d=\"{rim}\" fill=\"{tone.Light}\" opacity=\".62\"/><path d=\"{shade}\" fill=\"{tone.Deep}\"/>"
            + $"<path d=\"{gap}\" fill=\"{tone.Light}\" opacity=\".7\"/>{cheeks}"
            + $"<g class=\"dh-face\">{Eye(6)}{Eye(10)}</g><path d=\"{mouthPath}\" fill=\"{inkColor}\"/></g>";

        return new(ground.Frame, ground.Panel, ground.Defs, art);
    }

    // ==== glyph ============================================================

    /// <summary>The glyph theme's label: its text or emoji, colour and size.</summary>
    public sealed record GlyphLabel(string Text, bool Emoji, string Fill, double FontSize,
                                    double CentreY, bool Bold);

    /// <summary>The label for a glyph head: an emoji, or the text in bold.</summary>
    public static GlyphLabel Label(HeadRecord head)
    {
        // GroundOf is called only for its Dark flag; the "x" id and the defs it builds are thrown
        // away.
        var tone = ToneOf(head.Color);
        var ground = GroundOf(head, tone, "x");
        string text = HeadRecord.CleanGlyph(head.Glyph);
        // Emoji are drawn at 520 and centred at y = 500, not bold; their fill stays Ink.
        if (HeadRecord.IsEmoji(text))
            return new(text, true, Ink, 520, 500, false);
        // Text on a dark tile is white for ink heads and Accent for every other colour; on light
        // or coloured tiles it is Ink.
        string fill = ground.Dark ? (head.Color == "ink" ? "#FFF" : tone.Accent) : Ink;
        // One text element is drawn at 560, and anything longer drops to 400 to stay inside the
        // tile.
        return new(text, false, fill,
            HeadRecord.TextElements(text).Count > 1 ? 400 : 560, 524, true);
    }

    /// <summary>
    /// Draws the tile backing and a shadow under the label. The label itself is a text element,
    /// added only outside d2d.
    /// </summary>
    private static Made Glyph(HeadRecord head, Tone tone, string id, bool d2d)
    {
        var ground = GroundOf(head, tone, id);
        var label = Label(head);

        // The backing gradient runs from Light to Accent on a coloured tile and from white to a
        // warm off-white otherwise. The shadow is a Soft gradient under d2d and a blur filter
        // elsewhere.
        var defs = ground.Defs
            + $"<linearGradient id=\"{id}t\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\"><stop offset=\"0\" stop-color=\"{(head.Tile == "color" ? tone.Light : ChromeTop)}\"/><stop offset=\"1\" stop-color=\"{(head.Tile == "color" ? tone.Accent : "#E9E4D8")}\"/></linearGradient>"
            + (d2d ? Soft($"{id}qs", "#000", ground.Dark ? 0.6 : 0.2, 0.5)
                   : $"<filter id=\"{id}s\" x=\"-50%\" y=\"-50%\" width=\"200%\" height=\"200%\"><feGaussianBlur stdDeviation=\"18\"/></filter>");

        // Dark tiles keep their panel gradient with no backing; on other tiles the gradient covers
        // the whole panel.
        string backing = ground.Dark ? "" : $"<rect width=\"1024\" height=\"1024\" fill=\"url(#{id}t)\"/>";
        string body = backing
            + (d2d ? $"<ellipse cx=\"512\" cy=\"838\" rx=\"256\" ry=\"62\" fill=\"url(#{id}qs)\"/>"
                   : $"<ellipse cx=\"512\" cy=\"838\" rx=\"220\" ry=\"26\" fill=\"#000\" filter=\"url(#{id}s)\" opacity=\"{(ground.Dark ? "0.6" : "0.2")}\"/>");
        if (!d2d)
        {
            // The label is drawn only for the browser; Direct2D gets the tile alone.
            body += label.Emoji
                ? $"<text x=\"512\" y=\"500\" text-anchor=\"middle\" dominant-baseline=\"central\" font-size=\"520\">{EscapeText(label.Text)}</text>"
                : $"<text x=\"512\" y=\"524\" text-anchor=\"middle\" dominant-baseline=\"central\" font-family=\"ui-rounded,-apple-system,system-ui,sans-serif\" font-weight=\"800\" font-size=\"{Js(label.FontSize)}\" letter-spacing=\"-12\" fill=\"{label.Fill}\">{EscapeText(label.Text)}</text>";
        }

        return new(ground.Frame, ground.Panel, defs, body);
    }

    /// <summary>Escape for XML that can then be embedded as a data: URI.</summary>
    public static string EscapeText(string text)
    {
        // An empty input gives an empty string.
        var sb = new StringBuilder();
        // Iterating by rune keeps surrogate pairs such as emoji whole, and a lone surrogate comes
        // out as U+FFFD. The five XML specials become numeric references, for example & becomes
        // &#38;, which is valid in text and attribute values alike.
        foreach (var rune in text.EnumerateRunes())
        {
            switch (rune.Value)
            {
                case '"' or '&' or '\'' or '<' or '>':
                    sb.Append($"&#{rune.Value};");
                    break;
                default:
                    sb.Append(rune.ToString());
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The whole head as one svg fragment, full colour, on the 1024 grid the
    /// tray icon and the page both use.
    ///
    /// With d2d the blurs become soft radial gradients and the CSS hooks are
    /// stripped, for drawing with Direct2D.
    /// </summary>
    public static string Svg(HeadRecord head, HeadState? state = null, bool compact = false,
                             string id = "dh1", string robotId = "rb1", bool plain = false,
                             bool restLook = false, bool d2d = false)
    {
        // Plain heads are drawn from head.Plain; everything below reads that copy.
        if (plain) head = head.Plain;
        var tone = ToneOf(head.Color);
        // The resting offset applies only when restLook is asked for and the head is idle or has
        // no state. The robot uses a fixed 22 in face units, which its face scale then reduces,
        // while dots and orb take RestLook's tile-unit value.
        double look = restLook && (state is null or HeadState.Idle)
            ? head.Theme switch
            {
                "robot" => 22,
                "dots" or "orb" => RestLook(head, compact),
                _ => 0,
            }
            : 0;
        // Any theme other than these four is drawn as the robot. The robot's ids come from
        // robotId, while the panel clip below uses id, so both need to be unique in a page.
        var made = head.Theme switch
        {
            "dots"  => Dots(head, tone, id, compact, state, look, d2d),
            "orb"   => Orb(head, tone, id, plain, look, d2d),
            "pixel" => Pixel(head, tone, id, plain),
            "glyph" => Glyph(head, tone, id, d2d),
            _       => new Made(Ink, tone.Panel, "", RobotMarkup(head, tone, plain ? null : state, robotId, look)),
        };

        // The robot's markup already opens its own dh-body group after the torso; the other themes
        // are wrapped whole here.
        string faceNow = head.Theme is "dots" or "orb" or "pixel" or "glyph"
            ? "<g class=\"dh-body\">" + made.Body + "</g>" : made.Body;
        // No data-state is written for an idle or null state.
        string stateAttr = state is null or HeadState.Idle
            ? "" : " data-state=\"" + HeadWire.Name(state.Value) + "\"";
        // Themes without their own markup are drawn as the robot.
        string theme = DrawnThemes.Contains(head.Theme) ? head.Theme : "robot";
        // The panel clip and the theme's defs share one defs block. The frame is drawn first, then
        // the panel, then the head clipped to the panel.
        string svg =
            $"<svg class=\"dh dh-icon\" data-theme=\"{theme}\"{stateAttr} xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1024 1024\" aria-hidden=\"true\">"
            + $"<defs><clipPath id=\"{id}p\"><path d=\"{Panel}\"/></clipPath>{made.Defs}</defs>"
            + $"<path d=\"{Frame}\" fill=\"{made.Frame}\"/>"
            + $"<path d=\"{Panel}\" fill=\"{made.Panel}\"/>"
            + $"<g clip-path=\"url(#{id}p)\">{faceNow}</g></svg>";
        // Stripping the attributes comes last, so it also removes the class and data-theme written
        // on the svg element itself.
        return d2d ? ForDirect2D(svg) : svg;
    }

    /// <summary>
    /// The same SVG without the class, data-, aria-hidden, style and
    /// shape-rendering attributes, which Direct2D has no use for.
    /// </summary>
    public static string ForDirect2D(string svg) => Hooks.Replace(svg, "");
}

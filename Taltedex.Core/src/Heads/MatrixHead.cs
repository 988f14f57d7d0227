using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Heads;

/// <summary>
/// A head drawn as one pool of LEDs on a 20x20 grid. A 15x15 silhouette drawing is traced up to the grid,
/// mirrored for the seed's facing, and a face (eye holes or googly eyes, a mouth, blush) is scaled onto it.
/// Every lit cell is shaded by a light placed relative to the head's own body.
/// </summary>
public static class MatrixHead
{
    public const int Grid = 20;
    public const int Drawn = 15;
    public const int ShownFacing = 1;

    /// The bounding box of the drawn body, in cell units (cell i spans i..(i+1)). Centre and half-extents.
    public readonly record struct Box(double Cx, double Cy, double Hw, double Hh);

    /// <summary>
    /// Cells are unit squares (cell i spans i..i+1). For example, lit columns 2..17 give Cx = (2 +
    /// 17 + 1) / 2 = 10 and Hw = 8. The body is taken as square: columns are counted up to the
    /// number of rows.
    /// </summary>
    public static Box BoxOf(bool[][] body)
    {
        int n = body.Length;
        var rows = Enumerable.Range(0, n).Where(r => body[r].Contains(true)).ToList();
        var cols = Enumerable.Range(0, n).Where(c => body.Any(row => row[c])).ToList();
        // An empty body gets a box at the grid centre with half-extents of 1, so callers that
        // divide by the extents never divide by zero.
        if (rows.Count == 0 || cols.Count == 0)
            return new Box(n / 2.0, n / 2.0, 1, 1);
        int top = rows[0], bottom = rows[^1], left = cols[0], right = cols[^1];
        return new Box((left + right + 1) / 2.0, (top + bottom + 1) / 2.0, (right - left + 1) / 2.0, (bottom - top + 1) / 2.0);
    }

    /// The facing a seed wears: bit 7 of the seed picks it.
    public static int Facing(int seed) => (seed >> 7 & 1) != 0 ? ShownFacing : -ShownFacing;

    /// The seed with its facing bit flipped; a result at or below zero falls back to 256.
    public static int Turned(int seed)
    {
        // For seed 128 the flip gives 0, and 256 is returned instead. Bit 7 of 256 is clear, so
        // that seed still turns. A negative seed also lands on 256, which always faces negative.
        int t = seed ^ (ShownFacing << 7);
        return t <= 0 ? ShownFacing << 8 : t;
    }

    /// The outline of a shape at a facing: the traced drawing, mirrored when facing is negative.
    public static Outline OutlineOf(MatrixSilhouette s, int facing) => facing >= 0 ? Outlines[s] : Outlines[s].Mirrored;

    public static Outline OutlineOf(MatrixDesign d) => OutlineOf(d.Silhouette, d.Facing);

    /// The shape's geometry — the body mask, the eye line and its span — derived from the same drawing the head
    /// is rendered from.
    public sealed class Outline
    {
        public bool[][] Body { get; init; } = Array.Empty<bool[]>();
        public int EyeRow { get; init; }
        public int Left { get; init; }
        public int Right { get; init; }

        /// <summary>
        /// This runs for every shape while the class initializes. Outlines is declared before
        /// Traced because Traced's initializer reads it through OutlineOf, and static initializers
        /// run in declaration order. Any character other than '.' is body, so eye cells are lit
        /// LEDs.
        /// </summary>
        public static Outline From(string[] drawing)
        {
            // Cells are collected row by row, left to right. So the first 'o' gives the eye row
            // and left anchor, and the last 'o' gives the right anchor. A drawing with no 'o'
            // falls back to row 7, columns 5 and 9.
            var eyes = drawing.SelectMany((line, row) => line.Select((ch, col) => (ch, col, row))
                                                             .Where(x => x.ch == 'o')
                                                             .Select(x => new Cell(x.col, x.row))).ToList();
            return new Outline
            {
                Body = drawing.Select(line => line.Select(ch => ch != '.').ToArray()).ToArray(),
                EyeRow = eyes.Count > 0 ? eyes[0].Row : 7,
                Left = eyes.Count > 0 ? eyes[0].Col : 5,
                Right = eyes.Count > 0 ? eyes[^1].Col : 9,
            };
        }
        /// The shape seen from the other side.
        public Outline Mirrored => new()
        {
            Body = Body.Select(r => r.Reverse().ToArray()).ToArray(),
            EyeRow = EyeRow, Left = 14 - Right, Right = 14 - Left,
        };
        /// Whether a cell's LED is lit. Outside the drawn 15x15 — the margin every shape leaves bare — is dark.
        public bool Contains(Cell c) => c.Row is >= 0 and < Drawn && c.Col is >= 0 and < Drawn && Body[c.Row][c.Col];
    }

    /// The 15x15 drawing of a shape, 'o' marking the eye positions. The drawing is the shape; everything else
    /// (the traced body, the face anchors) is derived from it.
    public static string[] Drawing(MatrixSilhouette s) => s switch
    {
        MatrixSilhouette.Round =>
        [
            ".....#####.....",
            "...#########...",
            "..###########..",
            ".#############.",
            ".#############.",
            "###############",
            "######o###o####",
            "###############",
            "###############",
            "###############",
            ".#############.",
            ".#############.",
            "..###########..",
            "...#########...",
            ".....#####.....",
        ],
        MatrixSilhouette.Square =>
        [
            "...............",
            "...#########...",
            "..###########..",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#####o###o###.",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#############.",
            "..###########..",
            "...#########...",
            "...............",
        ],
        MatrixSilhouette.Tall =>
        [
            "......###......",
            "....#######....",
            "...#########...",
            "...#########...",
            "..###########..",
            "..###########..",
            "..###########..",
            "..###o###o###..",
            "..###########..",
            "..###########..",
            "..###########..",
            "...#########...",
            "...#########...",
            "....#######....",
            "......###......",
        ],
        MatrixSilhouette.Wide =>
        [
            "...............",
            "...............",
            "....#######....",
            "..###########..",
            ".#############.",
            ".#############.",
            "#####o###o#####",
            "###############",
            "###############",
            ".#############.",
            ".#############.",
            "..###########..",
            "....#######....",
            "...............",
            "...............",
        ],
        MatrixSilhouette.Pebble =>
        [
            "...............",
            ".......#####...",
            ".....#########.",
            "...###########.",
            "..#############",
            ".##############",
            "######o###o####",
            "###############",
            "###############",
            "##############.",
            "#############..",
            ".###########...",
            "..#########....",
            "....#####......",
            "...............",
        ],
        MatrixSilhouette.Cloud =>
        [
            "...............",
            ".........####..",
            "..###...######.",
            ".#####.#######.",
            "###############",
            "###############",
            "###############",
            "######o###o####",
            "###############",
            "###############",
            "###############",
            "###############",
            ".#############.",
            "...#########...",
            "...............",
        ],
        MatrixSilhouette.Arch =>
        [
            ".....#####.....",
            "...#########...",
            "..###########..",
            "..###########..",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#####o###o###.",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#############.",
            "..###########..",
        ],
        MatrixSilhouette.Shield =>
        [
            ".#############.",
            "###############",
            "###############",
            "###############",
            "###############",
            "######o###o####",
            "###############",
            "###############",
            ".#############.",
            ".#############.",
            "..###########..",
            "...#########...",
            "....#######....",
            ".....#####.....",
            "......###......",
        ],
        MatrixSilhouette.Drop =>
        [
            ".......#.......",
            "......###......",
            ".....#####.....",
            "....#######....",
            "...#########...",
            "..###########..",
            ".#############.",
            ".#############.",
            "###############",
            "#####o###o#####",
            "###############",
            ".#############.",
            ".#############.",
            "..###########..",
            "....#######....",
        ],
        MatrixSilhouette.Leaf =>
        [
            "...............",
            "......########.",
            "....##########.",
            "...###########.",
            "..############.",
            "..############.",
            ".#####o###o###.",
            ".#############.",
            ".#############.",
            ".############..",
            ".############..",
            ".###########...",
            ".##########....",
            ".########......",
            "...............",
        ],
        MatrixSilhouette.Hex =>
        [
            ".......#.......",
            ".....#####.....",
            "...#########...",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#####o###o###.",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#############.",
            ".#############.",
            "...#########...",
            ".....#####.....",
            ".......#.......",
        ],
        MatrixSilhouette.Octagon =>
        [
            ".....#####.....",
            "....#######....",
            "...#########...",
            "..###########..",
            ".#############.",
            "###############",
            "###############",
            "######o###o####",
            "###############",
            "###############",
            ".#############.",
            "..###########..",
            "...#########...",
            "....#######....",
            ".....#####.....",
        ],
        _ =>
        [
            "...............",
            "..####...####..",
            ".######.######.",
            "###############",
            "###############",
            "###############",
            "#####o###o#####",
            ".#############.",
            ".#############.",
            "..###########..",
            "...#########...",
            "....#######....",
            ".....#####.....",
            "......###......",
            ".......#.......",
        ],
    };

    /// The body at facing: traced once (facing +1) and mirrored per seed, so every file looks the same.
    public static bool[][] Leds(MatrixSilhouette s, int facing) => facing >= 0
        ? Traced[s] : Traced[s].Select(r => r.Reverse().ToArray()).ToArray();

    /// <summary>
    /// At facing +1 this returns the cached arrays themselves, not a copy. Writing to them changes
    /// every later result for that shape.
    /// </summary>
    public static bool[][] Leds(MatrixDesign d) => Leds(d.Silhouette, d.Facing);

    /// The drawing traced onto the 20x20 grid: each cell sums the share of every lit drawing cell a Gaussian
    /// blur puts under it and is lit when that passes half. Then every lit cell with fewer than two lit
    /// 8-neighbours is pared, again and again until none is left.
    public static bool[][] Trace(Outline outline)
    {
        // A grid cell covers 0.75 drawing cells. A spread of 0.85·√2 inside Erf is a Gaussian blur
        // with a standard deviation of 0.85 drawing cells.
        double block = Drawn / (double)Grid, spread = 0.85 * Math.Sqrt(2);
        // This is the share of a Gaussian centred at x that falls in the drawing cell lo..lo+1.
        // Row and column shares multiply, because the blur is separable.
        double Share(double lo, double x) => 0.5 * (Erf((lo + 1 - x) / spread) - Erf((lo - x) / spread));
        var body = new bool[Grid][];
        for (int r = 0; r < Grid; r++)
        {
            body[r] = new bool[Grid];
            for (int c = 0; c < Grid; c++)
            {
                // Grid cell centres are mapped into drawing units. For example, grid cell 0
                // samples at 0.375 and grid cell 19 at 14.625.
                double cx = (c + 0.5) * block, cy = (r + 0.5) * block, lit = 0;
                // Three drawing cells on each side hold nearly all of the blur. Cells past the
                // drawing's edge are skipped, so they count as dark.
                for (int sr = Math.Max(0, (int)cy - 3); sr <= Math.Min(Drawn - 1, (int)cy + 3); sr++)
                {
                    double wy = Share(sr, cy);
                    for (int sc = Math.Max(0, (int)cx - 3); sc <= Math.Min(Drawn - 1, (int)cx + 3); sc++)
                        if (outline.Body[sr][sc]) lit += wy * Share(sc, cx);
                }
                // The cell is lit only when more than half of its blurred weight falls on lit
                // drawing cells.
                body[r][c] = lit > 0.5;
            }
        }
        // Cells only ever switch off, so this loop ends. Each pass removes lone cells and the tips
        // of one-cell spurs.
        bool changed = true;
        while (changed)
        {
            changed = false;
            // Removal is in place, so a cell cleared earlier in a pass already counts as dark for
            // later cells in the same pass.
            for (int r = 0; r < Grid; r++) for (int c = 0; c < Grid; c++)
            {
                if (!body[r][c]) continue;
                int neighbours = 0;
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        if (dr == 0 && dc == 0) continue;
                        int nr = r + dr, nc = c + dc;
                        if (nr >= 0 && nr < Grid && nc >= 0 && nc < Grid && body[nr][nc]) neighbours++;
                    }
                if (neighbours < 2)
                {
                    body[r][c] = false;
                    changed = true;
                }
            }
        }
        return body;
    }

    /// The error function, by its power series.
    public static double Erf(double x)
    {
        if (double.IsNaN(x)) return x;
        // erf is odd, and from 6 up it equals 1 in double precision.
        if (x < 0) return -Erf(-x);
        if (x > 6) return 1;
        // Every term of this series is positive, so there is no cancellation. With x capped at 6,
        // terms grow only until n ≈ 36 and then shrink, well inside the 500-step cap.
        double term = x, sum = x, x2 = x * x;
        for (int n = 1; n < 500; n++)
        {
            term *= 2 * x2 / (2 * n + 1);
            sum += term;
            if (term < sum * 1e-17) break;
        }
        return 2 / Math.Sqrt(Math.PI) * Math.Exp(-x2) * sum;
    }

    /// Every lit LED of a design at a pose, with its face role and its lighting.
    public static List<MatrixDot> Dots(MatrixDesign design, MatrixPose pose = default)
    {
        // Face cells that land on unlit LEDs are dropped, because only lit cells are visited. Lit
        // cells with no face role take the kind's default value.
        var leds = Leds(design);
        var box = BoxOf(leds);
        var face = FaceLeds(design, pose);
        var dots = new List<MatrixDot>();
        for (int row = 0; row < Grid; row++)
            for (int col = 0; col < Grid; col++)
            {
                if (!leds[row][col]) continue;
                // Light is sampled at the cell centre, in the same cell units as the box.
                var (saturation, value) = Lighting(design, box, col + 0.5, row + 0.5);
                dots.Add(new MatrixDot(col, row, face.TryGetValue(new Cell(col, row), out var kind) ? kind : default,
                                       saturation, value));
            }
        return dots;
    }

    /// Which LEDs carry a face role at a pose. A design facing away is drawn facing +1 with the pose mirrored,
    /// then mirrored across the grid. Where two parts claim a cell, the role earlier in <see cref="FaceOrder"/> wins.
    public static Dictionary<Cell, MatrixDotKind> FaceLeds(MatrixDesign design, MatrixPose pose)
    {
        // Mirroring maps column c to 19 − c, the same map Leds uses for the body. This keeps a
        // face drawn at +1 aligned with the mirrored body.
        if (design.Facing < 0)
            return FaceLeds(design with { Facing = ShownFacing }, pose.Mirrored)
                .ToDictionary(kv => new Cell(Grid - 1 - kv.Key.Col, kv.Key.Row), kv => kv.Value);
        // The design is at facing +1 here, so the outline is never mirrored.
        var face = FaceCells(design, OutlineOf(design), pose);
        var kinds = face.Kinds;
        var leds = new Dictionary<Cell, MatrixDotKind>();
        // A later part takes a cell only when its role comes earlier in FaceOrder: pupil, white,
        // hole, blush.
        foreach (var part in face.Parts)
            foreach (var (cell, kind) in Scaled(part, kinds, new Cell(pose.Gaze, pose.Lift)))
                if (!leds.TryGetValue(cell, out var held) || Array.IndexOf(FaceOrder, held) > Array.IndexOf(FaceOrder, kind))
                    leds[cell] = kind;
        return leds;
    }

    /// One face part scaled from the drawn 15x15 up to the 20x20 grid about its own centre, each grid cell
    /// taking the majority role of a 4x4 sample over the part, and kept only when most samples hit it.
    public static Dictionary<Cell, MatrixDotKind> Scaled(HashSet<Cell> part, Dictionary<Cell, MatrixDotKind> kinds, Cell moved)
    {
        // An empty part is skipped, because Min and Max would throw on it.
        if (part.Count == 0) return new Dictionary<Cell, MatrixDotKind>();
        int left = part.Min(c => c.Col), right = part.Max(c => c.Col);
        int top = part.Min(c => c.Row), bottom = part.Max(c => c.Row);
        double scale = (double)Grid / Drawn;
        // For an odd cell count, the scaled centre is snapped to a cell centre. For an even count,
        // it is snapped to a cell edge. For example, one cell at column 6: centre 6.5·4/3 ≈ 8.67,
        // round(8.17) + 0.5 − 0.5 gives column 8.
        int Start(int from, int span, int count)
        {
            double centre = (from + span / 2.0) * scale;
            return (int)((count % 2 == 1
                ? Math.Round(centre - 0.5, MidpointRounding.AwayFromZero) + 0.5
                : Math.Round(centre, MidpointRounding.AwayFromZero)) - count / 2.0);
        }
        int width = right - left + 1, height = bottom - top + 1;
        int scaledWidth = Math.Max(1, (int)Math.Round(width * scale, MidpointRounding.AwayFromZero));
        int scaledHeight = Math.Max(1, (int)Math.Round(height * scale, MidpointRounding.AwayFromZero));
        // The pose offset is taken out before scaling and added back unscaled. A one-cell gaze or
        // lift therefore moves the part exactly one grid cell, and its scaled pattern never
        // changes as it moves.
        int x0 = Start(left - moved.Col, width, scaledWidth) + moved.Col;
        int y0 = Start(top - moved.Row, height, scaledHeight) + moved.Row;
        var scaled = new Dictionary<Cell, MatrixDotKind>();
        for (int row = y0; row < y0 + scaledHeight; row++)
            for (int col = x0; col < x0 + scaledWidth; col++)
            {
                // Each grid cell takes 16 samples mapped back into the part's bounding box.
                // Samples that miss a part cell, such as the gap in a heart, cast no vote.
                var votes = new int[FaceOrder.Length];
                for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        double fx = (col - x0 + (sx + 0.5) / 4) / scaledWidth;
                        double fy = (row - y0 + (sy + 0.5) / 4) / scaledHeight;
                        var source = new Cell(left + (int)(fx * width), top + (int)(fy * height));
                        if (part.Contains(source) && kinds.TryGetValue(source, out var kind))
                            votes[Array.IndexOf(FaceOrder, kind)]++;
                    }
                // More than 8 of the 16 samples must hit. The role is the one with the most votes,
                // and a tie goes to the role earlier in FaceOrder.
                if (votes.Sum() * 2 > 16)
                    scaled[new Cell(col, row)] = FaceOrder[Array.IndexOf(votes, votes.Max())];
            }
        return scaled;
    }

    /// <summary>
    /// Smoothstep: 0 at or below a, 1 at or above b, 0.5 halfway.
    /// </summary>
    public static double Smooth(double a, double b, double x)
    { double t = Math.Max(0, Math.Min(1, (x - a) / (b - a))); return t * t * (3 - 2 * t); }

    /// Where the seed's light falls, relative to this head's own body — never the room.
    public static System.ValueTuple<double, double> Lighting(MatrixDesign design, Box box, double x, double y)
    {
        // u and v run from −1 to 1 across the body's box. Half-extents below 1 are raised to 1. u
        // appears only multiplied by the facing or squared, so a mirrored head gets mirrored
        // light.
        double hw = Math.Max(box.Hw, 1), hh = Math.Max(box.Hh, 1), fc = design.Facing;
        double u = (x - box.Cx) / hw, v = (y - box.Cy) / hh;
        double saturation = Smooth(0.25, 1.25, 0.6 * v - 0.38 * fc * u + 0.38 * (u * u + v * v));
        // Value is 1 at (0.32·facing, −0.5) and falls to 0 at a distance of 0.62. For example, at
        // facing +1 the box centre is about 0.59 away and gets a value of about 0.005.
        double valueBoost = Smooth(0.0, 0.62, Math.Sqrt((u - 0.32 * fc) * (u - 0.32 * fc) + (v + 0.5) * (v + 0.5)));
        return (1 - saturation, 1 - valueBoost);
    }

    /// The face of a design on an outline at a pose, in drawing cells: eyes (holes, or googly whites with a
    /// pupil), the mouth as holes, optional blush — each clipped to the body.
    public static Face FaceCells(MatrixDesign design, Outline outline, MatrixPose pose)
    {
        var face = new Face();
        var eyes = design.Eyes;
        int ey = outline.EyeRow + pose.Lift;
        int[] xs = [outline.Left + pose.Gaze, outline.Right + pose.Gaze];
        for (int side = 0; side < 2; side++)
        {
            int x = xs[side];
            // Two-wide eyes span x..x+1. Moving the left one a cell outward makes both eyes
            // symmetric about the anchors' midpoint. For example, anchors 6 and 10 give eyes at
            // 5–6 and 10–11.
            int outward = TwoWide(eyes) && side == 0 ? -1 : 0;
            var cells = EyeShape(eyes, pose.Lids).Select(d => new Cell(x + d.Item1 + outward, ey + d.Item2)).ToList();
            var part = cells.ToHashSet();
            if (eyes == MatrixEyes.Googly && pose.Lids == 0)
            {
                // The pupil follows gaze by at most one cell. It sits one row below the anchor
                // unless the lift is negative, and it exists only with open lids.
                var pupil = new Cell(x + Math.Max(-1, Math.Min(1, pose.Gaze)), ey + (pose.Lift >= 0 ? 1 : 0));
                cells.RemoveAll(c => c == pupil);
                face.Pupils.Add(pupil);
                part.Add(pupil);
            }
            if (eyes == MatrixEyes.Googly) face.Whites.UnionWith(cells);
            else face.Holes.UnionWith(cells);
            face.Parts.Add(part);
        }
        // The mouth sits three rows below the eye line. Its column is the anchors' midpoint, with
        // integer division truncating.
        int my = ey + 3, mx = (xs[0] + xs[1]) / 2;
        (int, int)[] mouth = design.Mouth switch
        {
            MatrixMouth.Smile => [(-2, 0), (-1, 1), (0, 1), (1, 1), (2, 0)],
            MatrixMouth.Open => [(0, 0), (0, 1)],
            MatrixMouth.Cat => [(-2, 0), (-1, 1), (0, 0), (1, 1), (2, 0)],
            MatrixMouth.Line => [(-1, 0), (0, 0), (1, 0)],
            _ => [],
        };
        foreach (var (dx, dy) in mouth) face.Holes.Add(new Cell(mx + dx, my + dy));
        // Mouth None gives an empty part, which the clipping below drops.
        face.Parts.Add(mouth.Select(m => new Cell(mx + m.Item1, my + m.Item2)).ToHashSet());
        if (design.Blush)
        {
            // Blush is one cell outside each eye anchor and two rows down. Each blush cell is its
            // own part.
            foreach (int x in new[] { xs[0] - 1, xs[1] + 1 })
            {
                face.Blush.Add(new Cell(x, ey + 2));
                face.Parts.Add(new HashSet<Cell> { new Cell(x, ey + 2) });
            }
        }
        // Everything is clipped to the 15x15 body, and parts left empty are discarded.
        face.Parts = face.Parts.Select(p => p.Where(outline.Contains).ToHashSet()).Where(p => p.Count > 0).ToList();
        face.Holes = face.Holes.Where(outline.Contains).ToHashSet();
        face.Whites = face.Whites.Where(outline.Contains).ToHashSet();
        face.Pupils = face.Pupils.Where(outline.Contains).ToHashSet();
        face.Blush = face.Blush.Where(outline.Contains).ToHashSet();
        // Pupils override holes and whites, and blush yields to both. This matches the precedence
        // in FaceOrder.
        face.Holes.ExceptWith(face.Pupils);
        face.Whites.ExceptWith(face.Pupils);
        face.Blush.ExceptWith(face.Holes.Union(face.Whites));
        return face;
    }

    /// Eyes two cells across, shifted one cell outward on the left side.
    public static bool TwoWide(MatrixEyes e) => e is MatrixEyes.Dots or MatrixEyes.Ovals;

    /// The cells of one eye, relative to its anchor; lids close it from the top, down to a single line.
    public static (int, int)[] EyeShape(MatrixEyes eyes, int lids)
    {
        (int, int)[] shape = eyes switch
        {
            MatrixEyes.Slits => [(0, -1), (0, 0), (0, 1)],
            MatrixEyes.Dots => [(0, 0), (1, 0), (0, 1), (1, 1)],
            MatrixEyes.Ovals => [(0, -1), (1, -1), (0, 0), (1, 0), (0, 1), (1, 1)],
            MatrixEyes.Googly => [(-1, -1), (0, -1), (1, -1), (-1, 0), (0, 0), (1, 0), (-1, 1), (0, 1), (1, 1)],
            MatrixEyes.Happy => [(-1, 1), (0, 0), (1, 1)],
            MatrixEyes.Sleepy => [(-1, 1), (0, 1), (1, 1)],
            MatrixEyes.Stars => [(0, -1), (-1, 0), (0, 0), (1, 0), (0, 1)],
            MatrixEyes.Hearts => [(-1, -1), (1, -1), (-1, 0), (0, 0), (1, 0), (0, 1)],
            _ => [(-1, -1), (1, -1), (0, 0), (-1, 1), (1, 1)],
        };
        // A lids value of zero or below keeps the eye open. Happy and Sleepy eyes only close at 2
        // or more, down to their bottom row.
        if (lids <= 0) return shape;
        int bottom = shape.Max(p => p.Item2), top = shape.Min(p => p.Item2);
        if (eyes is MatrixEyes.Happy or MatrixEyes.Sleepy)
            return lids < 2 ? shape : shape.Where(p => p.Item2 == bottom).ToArray();
        if (lids >= 2)
        {
            // The single line sits at or below the middle row. For example, Googly (rows −1..1)
            // closes on row 0, and Dots (rows 0..1) closes on row 1.
            int line = bottom - (bottom - top) / 2;
            return shape.Select(p => p.Item1).Distinct().Order().Select(x => (x, line)).ToArray();
        }
        // With one lid, only the top row is removed. For example, Slits keeps (0,0) and (0,1).
        return shape.Where(p => p.Item2 > top).ToArray();
    }

    /// Every shape's outline, traced once from its own drawing.
    static readonly Dictionary<MatrixSilhouette, Outline> Outlines =
        Enum.GetValues<MatrixSilhouette>().ToDictionary(s => s, s => Outline.From(Drawing(s)));

    /// One traced body per shape, at facing +1.
    static readonly Dictionary<MatrixSilhouette, bool[][]> Traced =
        Enum.GetValues<MatrixSilhouette>().ToDictionary(s => s, s => Trace(OutlineOf(s, ShownFacing)));

    /// The face roles in the order they win a shared cell: earlier wins.
    static readonly MatrixDotKind[] FaceOrder = [MatrixDotKind.Pupil, MatrixDotKind.White,
                                                 MatrixDotKind.Hole, MatrixDotKind.Blush];

    /// The painted cells of a face, by role, and the parts they are scaled in.
    public sealed class Face
    {
        /// Every painted cell with the role it is painted with. Blush is painted before holes and whites, and
        /// pupils last, so a later role takes a cell an earlier one shares.
        public Dictionary<Cell, MatrixDotKind> Kinds
        {
            // This is built fresh on each read, so it should be read once per use.
            get
            {
                var kinds = new Dictionary<Cell, MatrixDotKind>();
                var roles = new (HashSet<Cell> cells, MatrixDotKind role)[]
                {
                    (Blush, MatrixDotKind.Blush), (Holes, MatrixDotKind.Hole),
                    (Whites, MatrixDotKind.White), (Pupils, MatrixDotKind.Pupil),
                };
                foreach (var (cells, role) in roles)
                    foreach (var cell in cells) kinds[cell] = role;
                return kinds;
            }
        }

        public HashSet<Cell> Holes = new();
        public HashSet<Cell> Whites = new();
        public HashSet<Cell> Pupils = new();
        public HashSet<Cell> Blush = new();
        public List<HashSet<Cell>> Parts = new();
    }
}

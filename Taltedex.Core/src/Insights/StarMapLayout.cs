using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Taltedex.Core.Insights;

public sealed class StarMapLayout
{
    public sealed record Star(string Id, string Label, int Cluster, Pt Point, double Radius, bool Pinned, int UseCount);

    /// <summary>A category cluster whose stars started at the origin: <see cref="Center"/>
    /// is where it sits, <see cref="Box"/> its footprint including where its name goes.</summary>
    public sealed record Cluster(string Category, string Title, Pt Center, double Radius, int First, int Count, int Color, bool IsMemory, Pt LabelSide)
    {
        /// <summary>The point the cluster's name is written at, always just beyond the circle on its outward side.</summary>
        public Pt LabelPoint => new(Center.X + LabelSide.X * (Radius + 8), Center.Y + LabelSide.Y * (Radius + 8));
        /// <summary>Which point of the label sits on <see cref="LabelPoint"/>: the outward direction, inverted,
        /// so the label reads away from the cluster rather than straddling it.</summary>
        public Pt LabelAnchor => new(0.5 - LabelSide.X * 0.5, 0.5 - LabelSide.Y * 0.5);
        /// <summary>Width guessed rather than measured: the map has no text metrics.</summary>
        public Box LabelBox { get { var w = Title.Length * 7.5 + 10; var h = 20.0; var a = LabelAnchor; var p = LabelPoint; return new Box(p.X - w * a.X, p.Y - h * a.Y, w, h); } }
        public Box Box => new Box(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2).Union(LabelBox);
    }

    /// <summary>Two stars joined by a graph edge, as indices into <see cref="StarMapLayout.Stars"/>. No pair
    /// repeats, in either direction.</summary>
    public readonly record struct Edge(int A, int B);

    /// <summary>Spiral spacing between stars within a cluster, star diameter bounds, the gap kept around
    /// clusters on the ring, and the offset of a cluster's name from its circle.</summary>
    public const double Spacing = 11, MinDiameter = 4, MaxDiameter = 14, Gap = 30, LabelDrop = 8;
    /// <summary>Grid cell size for hit-testing.</summary>
    public const double Cell = 64;
    public const int PaletteCount = 12;

    public static readonly double GoldenAngle = Math.PI * (3 - Math.Sqrt(5));

    /// <summary>Sqrt, not linear, so heavily used stars don't dwarf the rest; capped at <see cref="MaxDiameter"/>.</summary>
    public static double Diameter(int useCount) => Math.Min(MaxDiameter, 4 + Math.Sqrt(Math.Max(0, useCount)) * 1.25);

    /// <summary>FNV-1a, so a placement survives the index being rebuilt; <c>GetHashCode</c> is seeded per process.</summary>
    public static ulong StableHash(string text)
    {
        const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
        ulong h = offset;
        foreach (var b in Encoding.UTF8.GetBytes(text)) h = unchecked((h ^ b) * prime);
        return h;
    }

    /// <summary>A hue per category, spread out so two adjacent ids don't read as the same colour. Walks
    /// the ids sorted, handing each the first free slot at or after its stable hash.</summary>
    public static Dictionary<string, int> Colors(IEnumerable<string> categories, int count = PaletteCount)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        var taken = new HashSet<int>();
        if (count <= 0) return result;
        // Deduplicated and sorted first, so each id's slot depends only on the set of ids, not
        // their order or repeats.
        foreach (var id in categories.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
        {
            int slot = (int)(StableHash(id) % (ulong)count);
            // Probing stops once every slot is taken, so with more categories than slots the later
            // ids keep their raw hash slot and share colours.
            if (taken.Count < count) while (taken.Contains(slot)) slot = (slot + 1) % count;
            taken.Add(slot); result[id] = slot;
        }
        return result;
    }

    public List<Star> Stars { get; } = new();
    public List<Cluster> Clusters { get; } = new();
    public List<Edge> Edges { get; } = new();
    public Box Bounds { get; private set; } = Box.Zero;
    readonly Dictionary<long, List<int>> _grid = new();

    public StarMapLayout() { }

    public StarMapLayout(IEnumerable<StarMapNode> nodes, IEnumerable<StarMapEdge>? edges = null, IReadOnlyDictionary<string, int>? colors = null)
    {
        var byCategory = new Dictionary<string, List<StarMapNode>>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in nodes)
            if (seen.Add(node.Id))
            {
                if (!byCategory.TryGetValue(node.Category, out var list)) byCategory[node.Category] = list = new();
                list.Add(node);
            }
        var categories = byCategory.ToList();
        // Largest clusters first, ties by ordinal name. This order is both the cluster index and
        // the ring order.
        categories.Sort((a, b) => a.Value.Count == b.Value.Count ? string.CompareOrdinal(a.Key, b.Key) : b.Value.Count.CompareTo(a.Value.Count));

        // Each cluster's stars start at the origin, sorted most-used-first so the busiest land in the
        // middle; the whole field is then laid out on a ring after.
        var placed = new List<(string Id, List<Star> Stars, double Radius, bool IsMemory)>();
        foreach (var (id, members) in categories)
        {
            var sorted = members.ToList();
            sorted.Sort((a, b) => a.UseCount == b.UseCount ? string.CompareOrdinal(a.Id, b.Id) : b.UseCount.CompareTo(a.UseCount));
            // A per-category starting turn in tenths of a degree, stable across rebuilds.
            var start = (StableHash(id) % 3600) / 3600.0 * 2 * Math.PI;
            var stars = new List<Star>();
            double extent = 0;
            for (int i = 0; i < sorted.Count; i++)
            {
                var node = sorted[i];
                // Sunflower spiral: reach grows with √i so density stays even. With Spacing 11,
                // i=0 gives about 7.8 and i=3 about 20.6. A lone star sits on the centre.
                double reach = sorted.Count == 1 ? 0 : Spacing * Math.Sqrt(i + 0.5);
                var angle = start + (i * GoldenAngle);
                var radius = Diameter(node.UseCount) / 2;
                stars.Add(new Star(node.Id, node.Label, placed.Count, new Pt(reach * Math.Cos(angle), reach * Math.Sin(angle)), radius, node.Pinned, node.UseCount));
                extent = Math.Max(extent, reach + radius);
            }
            // A floor of 12 keeps a cluster of one small star visibly round. IsMemory holds only
            // when every member is a memory.
            placed.Add((id, stars, Math.Max(extent, 12), sorted.All(n => n.Kind == StarMapKind.Memory)));
        }

        var reaches = placed.Select(b => b.Radius).ToList();
        var places = Ring(reaches);
        var assigned = new Dictionary<string, int>(StringComparer.Ordinal);
        Box whole = Box.Null;
        for (int i = 0; i < placed.Count; i++)
        {
            var (id, offsets, radius, isMemory) = placed[i];
            var place = places[i];
            var distance = Math.Sqrt((place.X * place.X) + (place.Y * place.Y));
            // This fallback skips the slot probing in Colors, so two categories can share a hue.
            var color = colors != null && colors.TryGetValue(id, out var c) ? c : (int)(StableHash(id) % PaletteCount);
            // LabelSide is the unit vector from the origin outward. A cluster at the origin has no
            // direction, so it takes (0, 1).
            var cluster = new Cluster(id, StarMapRules.CategoryTitle(id), place, radius, Stars.Count, offsets.Count, color, isMemory, distance > 0.5 ? new Pt(place.X / distance, place.Y / distance) : new Pt(0, 1));
            Clusters.Add(cluster);
            foreach (var offset in offsets)
            {
                var absolute = offset with { Point = new Pt(place.X + offset.Point.X, place.Y + offset.Point.Y) };
                assigned[absolute.Id] = Stars.Count;
                var cell = Key(absolute.Point); if (!_grid.TryGetValue(cell, out var bucket)) _grid[cell] = bucket = new();
                bucket.Add(Stars.Count); Stars.Add(absolute);
            }
            whole = whole.Union(cluster.Box);
        }
        Bounds = whole.IsNull ? Box.Zero : whole;
        var seenEdges = new HashSet<long>();
        foreach (var edge in edges ?? Array.Empty<StarMapEdge>())
            if (assigned.TryGetValue(edge.Source, out var a) && assigned.TryGetValue(edge.Target, out var b) && a != b
                && seenEdges.Add(((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b))) Edges.Add(new Edge(a, b));
    }

    /// <summary>Ring positions for clusters of the given radii. Each cluster gets an angular slot at least
    /// as wide as it is from end to end, plus half the gap either side; the ring's radius then goes to the
    /// smallest value where the slots actually fit, found by bisection rather than guessed.</summary>
    public static List<Pt> Ring(IReadOnlyList<double> radii)
    {
        // Zero or one cluster sits at the origin.
        if (radii.Count <= 1) return radii.Select(_ => Pt.Zero).ToList();
        var reach = radii.Select(r => r + Gap / 2).ToList();
        // A ring smaller than the widest reach would push Asin past 1. At the summed reach the
        // slots always fit, since 2·asin(x) ≤ π·x gives a total of at most π, so the bisection
        // starts with hi already fitting.
        double lo = reach.Max(), hi = Math.Max(lo, reach.Sum());
        double SlotsNeeded(double ring) => reach.Sum(r => 2 * Math.Asin(Math.Min(1, r / ring)));
        // If the slots fit even at the smallest usable ring, that ring is used as is.
        if (SlotsNeeded(lo) > Math.PI * 2)
            for (int i = 0; i < 48; i++) { var mid = (lo + hi) / 2; if (SlotsNeeded(mid) > Math.PI * 2) lo = mid; else hi = mid; }
        else hi = lo;
        var ringR = hi;
        var slots = reach.Select(r => 2 * Math.Asin(Math.Min(1, r / ringR))).ToList();
        var spare = Math.Max(0, Math.PI * 2 - slots.Sum()) / radii.Count;
        var angle = -Math.PI / 2;
        var places = new List<Pt>();
        for (int i = 0; i < slots.Count; i++)
        {
            // Stepping by half of each neighbouring slot makes the slots abut. The spare angle is
            // shared evenly, and the first cluster sits at -π/2.
            if (i > 0) angle += ((slots[i - 1]) + slots[i]) / 2 + spare;
            places.Add(new Pt(ringR * Math.Cos(angle), ringR * Math.Sin(angle)));
        }
        return places;
    }

    static long Key(Pt p) => Key((int)Math.Floor(p.X / Cell), (int)Math.Floor(p.Y / Cell));
    /// <summary>
    /// The uint cast stops a negative row from sign-extending over the column bits.
    /// </summary>
    static long Key(int column, int row) => ((long)column << 32) | (uint)row;

    /// <summary>Star indices intersecting <paramref name="rect"/>, ascending: whole cells, then an
    /// exact test. When the rect covers too many cells the answer is a linear scan instead.</summary>
    public List<int> StarsIn(Box rect)
    {
        if (Stars.Count == 0 || rect.IsEmpty) return new();
        int column0 = (int)Math.Floor(rect.MinX / Cell), column1 = (int)Math.Floor(rect.MaxX / Cell);
        int row0 = (int)Math.Floor(rect.MinY / Cell), row1 = (int)Math.Floor(rect.MaxY / Cell);
        // The product is taken in long so a huge rect can't overflow. Past max(64, half the star
        // count) cells, a scan is cheaper.
        if ((long)(column1 - column0 + 1) * (row1 - row0 + 1) > Math.Max(64, Stars.Count / 2))
        {
            var slow = new List<int>();
            for (int i = 0; i < Stars.Count; i++) if (rect.Contains(Stars[i].Point)) slow.Add(i);
            return slow;
        }
        var found = new List<int>();
        for (int column = column0; column <= column1; column++)
            for (int row = row0; row <= row1; row++)
                if (_grid.TryGetValue(Key(column, row), out var bucket))
                    foreach (var i in bucket) if (rect.Contains(Stars[i].Point)) found.Add(i);
        // Buckets are visited column by column, so the indices need sorting to come out ascending.
        found.Sort();
        return found;
    }

    /// <summary>The nearest star to <paramref name="point"/> within <paramref name="reach"/>. Ties go to
    /// the lowest index.</summary>
    public int? Hit(Pt point, double reach)
    {
        if (reach <= 0) return null;
        int? best = null; double bestDistance = 0;
        foreach (var i in StarsIn(new Box(point.X - reach, point.Y - reach, reach * 2, reach * 2)))
        {
            var star = Stars[i];
            var d = Math.Sqrt(((star.Point.X - point.X) * (star.Point.X - point.X)) + ((star.Point.Y - point.Y) * (star.Point.Y - point.Y)));
            if (d > reach) continue;
            // Candidates arrive ascending and only a strictly smaller distance replaces the best,
            // which gives ties to the lowest index.
            if (best == null || d < bestDistance) { best = i; bestDistance = d; }
        }
        return best;
    }

    /// <summary>The nearest cluster whose circle <paramref name="point"/> is within <paramref name="reach"/>
    /// of its edge (so zero when inside it). Used when a stretch of map has no star under it.</summary>
    public int? ClusterAt(Pt point, double reach)
    {
        int? best = null; double bestDistance = 0;
        for (int i = 0; i < Clusters.Count; i++)
        {
            var cl = Clusters[i];
            // Inside a circle d is negative, so among overlapping clusters the one the point is
            // deepest in wins.
            var d = Math.Sqrt(((cl.Center.X - point.X) * (cl.Center.X - point.X)) + ((cl.Center.Y - point.Y) * (cl.Center.Y - point.Y))) - cl.Radius;
            if (d > reach) continue;
            if (best == null || d < bestDistance) { best = i; bestDistance = d; }
        }
        return best;
    }

    /// <summary>The camera the renderer opens on: everything fitting, at no more than <paramref name="most"/>;
    /// when even that can't fit, the largest scale that does is found by bisection.
    /// <paramref name="margin"/> pads the framed bounds on each side past the exact fit.
    /// <paramref name="names"/> scales the cluster labels, which are drawn at a fixed size regardless of the
    /// camera; it is never taken below <c>1</c>.</summary>
    public StarMapCamera Whole(double width, double height, double most = 1, double margin = 12, double names = 1)
    {
        // The footprint includes where each cluster's name is written (see <see cref="Cluster.LabelBox"/>):
        // circles scale with the camera, labels keep their size.
        Box Extent(double scale)
        {
            var u = Box.Null;
            foreach (var c in Clusters)
            {
                var r = c.Radius * scale;
                u = u.Union(new Box((c.Center.X * scale) - r, (c.Center.Y * scale) - r, r * 2, r * 2));
                var b = c.LabelBox; var an = c.LabelAnchor;
                // Labels keep their size at any scale, and names below 1 count as 1.
                var labelW = b.Width * Math.Max(1, names); var labelH = b.Height * Math.Max(1, names);
                // The 8-unit gap stays unscaled, matching LabelPoint, while the radius scales.
                var lx = (c.Center.X * scale) + (c.LabelSide.X * (r + 8)); var ly = (c.Center.Y * scale) + (c.LabelSide.Y * (r + 8));
                u = u.Union(new Box(lx - (labelW * an.X), ly - (labelH * an.Y), labelW, labelH));
            }
            return u;
        }
        bool Fits(double scale) { var b = Extent(scale); return b.Width <= width - (margin * 2) && b.Height <= height - (margin * 2); }
        // No clusters or a viewport no wider than its margins gives the default camera.
        if (Clusters.Count == 0 || width <= margin * 2 || height <= margin * 2) return new();
        var scale = most;
        if (!Fits(most))
        {
            // The scale never drops below 0.02, even if that still overflows.
            double lo = 0.02, hi = most;
            for (int i = 0; i < 32; i++) { var mid = (lo + hi) / 2; if (Fits(mid)) lo = mid; else hi = mid; }
            scale = lo;
        }
        var bounds = Extent(scale);
        // The centre goes back to map units, because Extent works in scaled ones.
        return new StarMapCamera(scale, new Pt(bounds.MidX / scale, bounds.MidY / scale));
    }

    /// <summary>
    /// A 200×100 rect in 432×232 with margin 16 gives min(400/200, 200/100) = 2. An empty rect or a
    /// too-small viewport gives 1.
    /// </summary>
    public static double Fit(Box rect, double width, double height, double margin = 16)
        => rect.IsEmpty || width <= margin * 2 || height <= margin * 2 ? 1 : Math.Min((width - margin * 2) / rect.Width, (height - margin * 2) / rect.Height);
}

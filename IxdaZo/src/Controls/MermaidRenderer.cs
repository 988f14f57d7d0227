/*
 * Turns a parsed diagram into a fixed-size WinUI Canvas of shapes, paths and text blocks.
 * NaturalSize and RenderCanvas both branch on the diagram kind. Flowcharts and state diagrams
 * share one layered layout: ranks from MermaidLayoutMath, barycentre reordering in OrderedLayers,
 * then coordinates and subgraph boxes. DrawFlowchart paints that layout as subgraph boxes, then
 * edges, then nodes. Sequence diagrams get columns sized from their message labels, pies get
 * wedges and a legend, and every other kind gets a monospace listing. Text is never measured by
 * the framework; character-width estimates size nodes, gaps and labels, so every size is a pure
 * function of the input, and brushes are rebuilt from the current theme on each render call.
 */
using System;
using System.Collections.Generic;
using Taltedex.Core.Transcripts;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Globalization;
using System.Linq;

namespace IxdaZo.Controls;

/// <summary>
/// Native WinUI 3 renderer for parsed Mermaid diagrams: flowcharts
/// (TD/BT/LR/RL) with subgraphs, edge labels, self loops, parallel edges and
/// node shapes; state diagrams; sequence diagrams; pie charts; and a styled
/// source listing for every other kind.
///
/// Flowchart layout is a small deterministic layered (Sugiyama-style) layout:
/// longest-path ranks, barycentre ordering sweeps, then centred per-layer
/// coordinates. Edges whose straight chord would cross other nodes, and back
/// edges, are routed around the layout as arches.
/// </summary>
public static class MermaidRenderer
{
    /// <summary>
    /// Upper bounds on estimated node sizes; longer labels wrap, and the node's TextBlock trims
    /// them with an ellipsis.
    /// </summary>
    public const double MaxNodeWidth = 220;   // measurement cap per node
    public const double MaxNodeHeight = 150;  // measurement cap per node
    /// <summary>
    /// Horizontal padding between a node's edge and its label box; NodeSize and the drawing code
    /// subtract it twice, once per side.
    /// </summary>
    public const double LabelInset = 8;       // text inset inside a node
    /// <summary>
    /// Routed edges cycle through this many offset levels, ArchStep pixels apart, so apexes sit 0
    /// to 70 further out and the seventh routed edge reuses the first level.
    /// </summary>
    public const int ArchTiers = 6;
    /// <summary>
    /// Also reused as the skew cap for parallelogram nodes, the bottom padding of subgraph boxes
    /// and the gap taken off sequence header widths.
    /// </summary>
    public const double ArchStep = 14;

    /// <summary>
    /// Builds the brushes for the active Taltedex theme at render time.
    /// </summary>
    private static Palette CurrentPalette()
    {
        // The dark flag chooses between the paired literal colours below, so those fixed colours
        // reflect the theme active at call time.
        var dark = Features.Settings.ThemeService.Dark;
        var tint = Features.Settings.ThemeService.ToColor(Features.Settings.ThemeService.Tokens.Tint);
        // In system high-contrast mode, node interiors take the page brush instead of a fixed grey
        // or white fill.
        var nodeFill = Features.Settings.ThemeService.SystemHighContrast
            ? ThemeBrushes.Get("HQPageBrush")
            : new SolidColorBrush(dark ? Windows.UI.Color.FromArgb(255, 43, 45, 50) : Colors.White);
        // Subgraph fill and stroke reuse the tint's RGB at a low alpha (fill 26 dark or 15 light,
        // stroke 90 or 72, out of 255), so boxes read as a faint wash of the accent. Slice colours
        // start with the tint, followed by six hue pairs chosen per theme.
        return new Palette(
            NodeFill: nodeFill,
            NodeStroke: ThemeBrushes.Get("HQSeparatorBrush"),
            SubgraphFill: new SolidColorBrush(Windows.UI.Color.FromArgb(
                dark ? (byte)26 : (byte)15, tint.R, tint.G, tint.B)),
            SubgraphStroke: new SolidColorBrush(Windows.UI.Color.FromArgb(
                dark ? (byte)90 : (byte)72, tint.R, tint.G, tint.B)),
            EdgeBrush: ThemeBrushes.Get("HQLabel2Brush"),
            TextBrush: ThemeBrushes.Get("HQLabelBrush"),
            SecondaryTextBrush: ThemeBrushes.Get("HQLabel2Brush"),
            AccentBrush: ThemeBrushes.Get("HQTintBrush"),
            LabelPillFill: ThemeBrushes.Get("HQCodeFillBrush"),
            PieSeparatorBrush: ThemeBrushes.Get("HQCodeFillBrush"),
            SliceBrushes:
            [
                ThemeBrushes.Get("HQTintBrush"),
                new SolidColorBrush(dark
                    ? Windows.UI.Color.FromArgb(255, 45, 212, 191)
                    : Windows.UI.Color.FromArgb(255, 13, 148, 136)), // teal
                new SolidColorBrush(dark
                    ? Windows.UI.Color.FromArgb(255, 251, 146, 60)
                    : Windows.UI.Color.FromArgb(255, 234, 88, 12)), // orange
                new SolidColorBrush(dark
                    ? Windows.UI.Color.FromArgb(255, 192, 132, 252)
                    : Windows.UI.Color.FromArgb(255, 147, 51, 234)), // purple
                new SolidColorBrush(dark
                    ? Windows.UI.Color.FromArgb(255, 74, 222, 128)
                    : Windows.UI.Color.FromArgb(255, 22, 163, 74)), // green
                new SolidColorBrush(dark
                    ? Windows.UI.Color.FromArgb(255, 244, 114, 182)
                    : Windows.UI.Color.FromArgb(255, 219, 39, 119)), // pink
                new SolidColorBrush(dark
                    ? Windows.UI.Color.FromArgb(255, 129, 140, 248)
                    : Windows.UI.Color.FromArgb(255, 79, 70, 229)), // indigo
            ]);
    }

    /// <summary>
    /// Brushes passed to every draw routine. SliceBrushes is indexed modulo its count, so the
    /// eighth pie slice reuses the first colour.
    /// </summary>
    private sealed record Palette(
        Brush NodeFill,
        Brush NodeStroke,
        Brush SubgraphFill,
        Brush SubgraphStroke,
        Brush EdgeBrush,
        Brush TextBrush,
        Brush SecondaryTextBrush,
        Brush AccentBrush,
        Brush LabelPillFill,
        Brush PieSeparatorBrush,
        IReadOnlyList<Brush> SliceBrushes);

    /// <summary>Natural design size of a diagram (laid out, never scaled).</summary>
    public static Windows.Foundation.Size NaturalSize(MermaidDiagram diagram) =>
        diagram.Kind switch
        {
            MermaidKind.Flowchart flow => ComputeFlowLayout(flow.Direction, flow.Nodes, flow.Edges, flow.Subgraphs).Size,
            MermaidKind.State state => ComputeFlowLayout(MermaidDirection.TopDown, state.Nodes, state.Edges, Array.Empty<MermaidFlowSubgraph>()).Size,
            MermaidKind.Sequence sequence => ComputeSequenceLayout(sequence.Participants, sequence.Messages).Size,
            MermaidKind.Pie pie => new Windows.Foundation.Size(460, (string.IsNullOrEmpty(pie.Title) ? 28 : 54) + Math.Max(200, Math.Max(1, pie.Slices.Count) * 26 + 32)),
            MermaidKind.Generic generic => new Windows.Foundation.Size(420, 52 + Math.Max(1, generic.Lines.Count) * 22 + 16),
            _ => new Windows.Foundation.Size(240, 120),
        };

    /// <summary>Build the native vector canvas for a diagram.</summary>
    public static Canvas RenderCanvas(MermaidDiagram diagram, bool solidBackground = false)
    {
        var palette = CurrentPalette();
        // NaturalSize runs the same deterministic layout that the switch below computes again, so
        // the canvas dimensions match the drawn coordinates. Pie example: no title and three
        // slices give 460 wide by 28 + max(200, 3 * 26 + 32) = 228 high.
        var size = NaturalSize(diagram);
        // Without solidBackground the canvas is transparent and shows the surface hosting it; with
        // it, the code-fill brush paints the whole rectangle.
        var canvas = new Canvas
        {
            Width = size.Width,
            Height = size.Height,
            Background = solidBackground ? ThemeBrushes.Get("HQCodeFillBrush") : new SolidColorBrush(Colors.Transparent),
        };

        // Kinds outside these five cases leave the canvas empty at NaturalSize's 240 by 120
        // default.
        switch (diagram.Kind)
        {
            case MermaidKind.Flowchart flow:
                DrawFlowchart(canvas, ComputeFlowLayout(flow.Direction, flow.Nodes, flow.Edges, flow.Subgraphs), flow.Edges, palette);
                break;
            case MermaidKind.State state:
                // State diagrams reuse the flowchart pipeline, always top-down and with no
                // subgraphs.
                DrawFlowchart(canvas, ComputeFlowLayout(MermaidDirection.TopDown, state.Nodes, state.Edges, Array.Empty<MermaidFlowSubgraph>()), state.Edges, palette);
                break;
            case MermaidKind.Sequence sequence:
                DrawSequence(canvas, ComputeSequenceLayout(sequence.Participants, sequence.Messages), palette);
                break;
            case MermaidKind.Pie pie:
                DrawPie(canvas, pie.Title, pie.ShowData, pie.Slices, size, palette);
                break;
            case MermaidKind.Generic generic:
                DrawGeneric(canvas, generic.Title, generic.Lines, size, palette);
                break;
        }
        return canvas;
    }

    // ------------------------------------------------------------ Text

    private static double EstimateLineWidth(string line, double fontSize)
    {
        // Sums per-character widths in em units (fractions of fontSize) from a coarse table
        // instead of measuring text, so the same string always gives the same estimate.
        double width = 0;
        foreach (var character in line)
        {
            // Characters from U+2E80 upward count a full em. Thin letters and narrow punctuation
            // count 0.34, brackets and f/j/r/t 0.42, wide letters 0.86, other uppercase 0.68 and
            // everything else 0.56. Example: "Hi" at 13.5 is (0.68 + 0.34) * 13.5 = 13.77.
            width += character switch
            {
                >= '\u2E80' => 1.0,
                ' ' or 'I' or 'i' or 'l' or '`' or '|' or '\'' or ',' or '.' or ':' or ';' or '!' => 0.34,
                '-' or '[' or ']' or '(' or ')' or 'f' or 'j' or 'r' or 't' => 0.42,
                'M' or 'W' or 'm' or 'w' or '@' or '&' or '%' => 0.86,
                _ => char.IsUpper(character) ? 0.68 : 0.56,
            };
        }
        // Rounded up so estimates err wide; "Hi" becomes 14.
        return Math.Ceiling(width * fontSize);
    }

    private static (double width, double height) EstimateWrappedText(string text, double fontSize, double maxWidth)
    {
        // Line height is 1.32 em rounded up, so 13.5pt text gives ceil(17.82) = 18.
        var lineHeight = Math.Ceiling(fontSize * 1.32);
        // Explicit newlines always start a new row, and each logical line may wrap further.
        var logical = text.Split('\n');
        double maxLine = 0;
        int rows = 0;
        foreach (var line in logical)
        {
            var estimated = EstimateLineWidth(line, fontSize);
            // A maxWidth of 10 or less turns wrapping off, so each logical line counts as one row
            // at its full width.
            if (estimated <= maxWidth || maxWidth <= 10)
            {
                maxLine = Math.Max(maxLine, estimated);
                rows++;
            }
            else
            {
                maxLine = maxWidth;
                // Wrapping is approximated by dividing the width, not by breaking at words. An
                // estimated 300-wide line in a 140 limit counts as ceil(2.14) = 3 rows, and the
                // block's width becomes the limit.
                rows += Math.Max(1, (int)Math.Ceiling(estimated / maxWidth));
            }
        }
        // Height is at least one row, so an empty label still reserves 18 at 13.5pt.
        return (Math.Min(maxWidth, maxLine), Math.Max(lineHeight, rows * lineHeight));
    }

    // ------------------------------------------------------------ Flowchart layout

    private sealed record FlowLayout(
        Windows.Foundation.Size Size,
        MermaidDirection Direction,
        Dictionary<string, Windows.Foundation.Rect> NodeFrames,
        IReadOnlyList<MermaidFlowNode> Nodes,
        List<(string Title, Windows.Foundation.Rect Frame)> SubgraphBoxes);

    /// <summary>
    /// Builds all flowchart geometry in one pass: ranks, reflection for reversed directions, layer
    /// grouping and reordering, a count of routed edges, node sizes, gap widening for edge labels,
    /// then absolute frames along one axis and the subgraph boxes around them. Every coordinate
    /// comes only from the inputs, which is why NaturalSize and RenderCanvas can each call it and
    /// agree.
    /// </summary>
    private static FlowLayout ComputeFlowLayout(
        MermaidDirection direction,
        IReadOnlyList<MermaidFlowNode> nodes,
        IReadOnlyList<MermaidFlowEdge> edges,
        IReadOnlyList<MermaidFlowSubgraph> subgraphs)
    {
        // An empty diagram returns a blank 240 by 120 layout, so the rank and layer code below
        // always has nodes.
        if (nodes.Count == 0)
        {
            return new FlowLayout(new(240, 120), direction, new(), [], []);
        }

        var rank = MermaidLayoutMath.FlowRanks([.. nodes.Select(n => n.Id)], [.. edges.Select(e => (e.From, e.To))]);
        var maxRank = rank.Count > 0 ? rank.Values.Max() : 0;

        // Reflect ranks for RL/BT so nodes flow in the requested visual order.
        if (direction is MermaidDirection.RightLeft or MermaidDirection.BottomUp)
        {
            // ToList snapshots the keys because the loop writes back into the same dictionary.
            // Example: ranks 0, 1, 2 become 2, 1, 0, so the source node ends up at the far right
            // or bottom.
            foreach (var id in rank.Keys.ToList())
                rank[id] = maxRank - rank[id];
        }
        // Recomputed from the reflected values so that the layer count below matches them.
        maxRank = rank.Count > 0 ? rank.Values.Max() : 0;

        // Group nodes by rank, in source order.
        var layers = Enumerable.Range(0, maxRank + 1).Select(_ => new List<MermaidFlowNode>()).ToList();
        foreach (var node in nodes)
        {
            // Nodes missing from the rank map default to rank 0, and the clamp keeps an
            // out-of-range rank from indexing past the layer list. Within a layer, nodes keep
            // source order until OrderedLayers reorders them.
            var index = Math.Clamp(rank.GetValueOrDefault(node.Id), 0, maxRank);
            layers[index].Add(node);
        }

        // Barycentre sweeps reduce edge crossings within layers without
        // changing the deterministic natural sizes.
        layers = OrderedLayers(layers, edges);

        // LR/RL place layers along the horizontal axis; TD/BT along the
        // vertical one. The "flow" axis is the rank axis either way.
        var horizontal = direction is MermaidDirection.LeftRight or MermaidDirection.RightLeft;

        // Edges that skip ranks or run against the flow get routed as arches;
        // count them so the layout leaves room for the arch tiers.
        var loopCount = edges.Count(e =>
        {
            var rf = rank.GetValueOrDefault(e.From);
            var rt = rank.GetValueOrDefault(e.To);
            // Any edge that doesn't join adjacent ranks counts, including self loops (difference
            // 0) and edges that skip ranks. An edge between adjacent ranks counts only when it
            // points against the flow.
            var loop = Math.Abs(rt - rf) != 1;
            if (!loop)
            {
                // After reflection, RL and BT run from high rank to low, so a step up in rank is
                // the backward case there; TD and LR treat a step down as backward.
                loop = direction is MermaidDirection.BottomUp or MermaidDirection.RightLeft
                    ? rt > rf
                    : rt < rf;
            }
            return loop;
        });

        // Decides a node's width first from its widest line, then wraps the label to that width to
        // get its height, all at the 13.5pt estimate.
        Windows.Foundation.Size NodeSize(MermaidFlowNode n)
        {
            // Small DoubleCircle markers labelled Start, End or a dot are fixed 44 by 44 circles,
            // whatever their text.
            if (n.Shape == MermaidNodeShape.Circle && n.Label is "Start" or "End" or "●")
                return new Windows.Foundation.Size(44, 44);
            var lines = n.Label.Split('\n');
            var widest = lines.Length > 0 ? lines.Max(add => EstimateLineWidth(add, 13.5)) : 40;
            // Rhombus nodes get extra width because their text has to fit inside the diamond.
            var inset = n.Shape == MermaidNodeShape.Diamond ? 42.0 : 28.0;
            // Width is clamped to 76..220. Example: "Hi" estimates 14, plus a 28 inset gives 42,
            // which is raised to the 76 minimum.
            var width = Math.Min(MaxNodeWidth, Math.Max(76, widest + inset));
            // The wrap width is the node width minus both insets (and 20 more for a rhombus),
            // never below 24. For "Hi" it is 76 - 16 = 60.
            var textMax = Math.Max(24, width - LabelInset * 2 - (n.Shape == MermaidNodeShape.Diamond ? 20 : 0));
            var wrapped = EstimateWrappedText(n.Label, 13.5, textMax);
            // Height is the wrapped text plus vertical padding, clamped to 38..150. "Hi" gives 18
            // + 18 = 36, which is raised to 38.
            var height = Math.Min(MaxNodeHeight, Math.Max(38, wrapped.height + (n.Shape == MermaidNodeShape.Diamond ? 30 : 18)));
            return new Windows.Foundation.Size((float)width, (float)height);
        }

        var hasLoops = loopCount > 0;
        // Room reserved on the side the arches use: 58 plus one ArchStep for each arch tier after
        // the first, capped at six tiers. Three routed edges give 58 + 2 * 14 = 86. With none, the
        // plain 24 margin is used below.
        var topMargin = 58 + Math.Max(0, Math.Min(loopCount, ArchTiers) - 1) * ArchStep;
        // Spacing between consecutive ranks along the flow axis.
        var rankGap = horizontal ? 50.0 : 44.0;

        // Node sizes up front.
        var sizes = new Dictionary<string, Windows.Foundation.Size>(StringComparer.Ordinal);
        // Sizes are computed once and looked up by id; a duplicate id keeps the last node's size.
        foreach (var n in nodes)
            sizes[n.Id] = NodeSize(n);

        // Widen each column gap to fit the labels of edges that cross it.
        var gaps = Enumerable.Repeat(rankGap, layers.Count).ToArray();
        // gaps[i] is the space after layer i. Only horizontal flows widen it, because their
        // straight-edge labels sit at the chord midpoint, inside the gap between columns.
        if (horizontal)
        {
            foreach (var edge in edges)
            {
                if (string.IsNullOrEmpty(edge.Label) ||
                    !rank.TryGetValue(edge.From, out var rf) ||
                    !rank.TryGetValue(edge.To, out var rt))
                    continue;
                var lo = Math.Min(rf, rt);
                var hi = Math.Max(rf, rt);
                // Only labelled edges that join adjacent ranks widen their gap.
                if (hi - lo != 1 || lo < 0 || lo >= gaps.Length)
                    continue;
                var labelWidth = Math.Min(180, EstimateLineWidth(edge.Label, 11));
                // The gap grows to the label's estimated width (capped at 180) plus 46. Example:
                // "yes" at 11pt estimates ceil(1.68 * 11) = 19, so that gap becomes max(50, 65) =
                // 65.
                gaps[lo] = Math.Max(gaps[lo], labelWidth + 46);
            }
        }

        // Absolute node rectangles keyed by id, shared with ComputeSubgraphs and the drawing code.
        var frames = new Dictionary<string, Windows.Foundation.Rect>(StringComparer.Ordinal);

        if (horizontal)
        {
            // Ranks flow left-to-right; nodes within a rank stack vertically.
            double left = 24, next = rankGap;
            // When any edge is routed, columns start topMargin down, because horizontal arches
            // rise above the nodes.
            double top = hasLoops ? topMargin : 24;
            // A column's height is the sum of its node heights plus 22 between stacked nodes; a
            // missing size falls back to 40.
            var colHeights = layers.Select(layer =>
                layer.Sum(n => sizes.TryGetValue(n.Id, out var s) ? s.Height : 40.0)
                + Math.Max(0, layer.Count - 1) * 22.0).ToList();
            var tallest = colHeights.Count > 0 ? colHeights.Max() : 60;
            // Canvas height is the tallest column plus the top margin plus a 24 bottom margin.
            var canvasHeight = tallest + top + 24;

            // Each column is centred vertically against the tallest one.
            for (var c = 0; c < layers.Count; c++)
            {
                var layer = layers[c];
                if (layer.Count == 0) continue;
                var colWidth = layer.Max(n => sizes.TryGetValue(n.Id, out var s) ? s.Width : 90.0);
                // Shorter columns are centred: a 100-high column next to a 200-high one starts 50
                // below the top.
                var columnTop = top + (tallest - colHeights[c]) / 2.0;
                var y = columnTop;
                foreach (var n in layer)
                {
                    var s = sizes.TryGetValue(n.Id, out var size) ? size : new(90, 40);
                    // A node narrower than its column is centred horizontally in it.
                    frames[n.Id] = new Windows.Foundation.Rect(left + (colWidth - s.Width) / 2.0, y, s.Width, s.Height);
                    y += s.Height + 22;
                }
                // next keeps the last gap used, so the final width can take off the gap after the
                // last drawn column.
                next = gaps[c];
                left += colWidth + next;
            }
            // Width runs from the 24 left margin to the last column plus 24, and is never under
            // 240.
            var totalWidth = Math.Max(240, left - next + 24);

            var sgHorizontal = ComputeSubgraphs(subgraphs, nodes, frames);
            return new FlowLayout(new Windows.Foundation.Size(totalWidth, Math.Max(140, canvasHeight)), direction, frames, nodes, sgHorizontal);
        }
        else
        {
            // Ranks flow top-to-bottom; nodes within a rank spread horizontally.
            double top = 24;
            double x = 24, crossGap = rankGap;
            // In vertical flows the arches bypass to the right, so the extra margin widens the
            // canvas instead of pushing rows down; rows still start 24 from the left.
            var sideMargin = hasLoops ? topMargin : 24;
            // A row's width mirrors a column's height: node widths plus 22 between neighbours,
            // with 90 as the fallback width.
            var rowWidths = layers.Select(layer => layer.Sum(n => sizes.TryGetValue(n.Id, out var s) ? s.Width : 90.0) + Math.Max(0, layer.Count - 1) * 22.0).ToList();
            var widest = rowWidths.Count > 0 ? rowWidths.Max() : 200;
            var canvasWidth = Math.Max(260, widest + 24 + sideMargin);

            for (var r = 0; r < layers.Count; r++)
            {
                var layer = layers[r];
                if (layer.Count == 0) continue;
                var rowHeight = layer.Max(n => sizes.TryGetValue(n.Id, out var s) ? s.Height : 40.0);
                // Rows are centred against the widest row, just as columns are centred against the
                // tallest.
                var columnLeft = x + (widest - rowWidths[r]) / 2.0;
                var nodeX = columnLeft;
                foreach (var n in layer)
                {
                    var s = sizes.TryGetValue(n.Id, out var size) ? size : new(90, 40);
                    // A node shorter than its row is centred vertically within the row's height.
                    frames[n.Id] = new Windows.Foundation.Rect(nodeX, top + (rowHeight - s.Height) / 2.0, s.Width, s.Height);
                    nodeX += s.Width + 22;
                }
                // Empty layers were skipped above and add no gap. Each drawn row advances by its
                // tallest node plus rankGap.
                top += rowHeight + crossGap;
            }
            // Edges whose straight chord would touch another node are also drawn as arches to the
            // right, so the canvas makes room for them as well.
            bool ChordBlocked(MermaidFlowEdge e)
            {
                if (e.From == e.To || !frames.TryGetValue(e.From, out var a) || !frames.TryGetValue(e.To, out var b))
                    return false;
                var (p, q) = EdgeEndpoints(a, b, false);
                var chord = new Windows.Foundation.Rect(
                    Math.Min(p.X, q.X) - 2,
                    Math.Min(p.Y, q.Y) - 2,
                    Math.Abs(q.X - p.X) + 4,
                    Math.Abs(q.Y - p.Y) + 4);
                return frames.Any(f => f.Key != e.From && f.Key != e.To &&
                    Intersects(new Windows.Foundation.Rect(f.Value.Left - 4, f.Value.Top - 4, f.Value.Width + 8, f.Value.Height + 8), chord));
            }
            var blockedCount = edges.Count(ChordBlocked);
            if (blockedCount > 0)
                canvasWidth = Math.Max(canvasWidth, widest + 24 + 58 + Math.Max(0, Math.Min(loopCount + blockedCount, ArchTiers) - 1) * ArchStep);
            // The last rankGap is taken off and a 24 bottom margin added, with a 140 minimum.
            var canvasHeight = Math.Max(140, top - crossGap + 24);

            var sgVertical = ComputeSubgraphs(subgraphs, nodes, frames);
            return new FlowLayout(new Windows.Foundation.Size(canvasWidth, canvasHeight), direction, frames, nodes, sgVertical);
        }
    }

    /// <summary>
    /// Crossing reduction: order each layer by the mean slot of its
    /// neighbours in adjacent layers, keeping subgraph members in a
    /// contiguous run (so the boxes `ComputeSubgraphs` draws stay sane) while
    /// still ordering the runs — and the free nodes — by connectivity.
    /// </summary>
    private static List<List<MermaidFlowNode>> OrderedLayers(
        List<List<MermaidFlowNode>> layers,
        IReadOnlyList<MermaidFlowEdge> edges)
    {
        // With a single layer, or with no layer holding more than one node, there is nothing to
        // reorder, and the input list comes back unchanged.
        if (layers.Count <= 1 || !layers.Any(l => l.Count > 1))
        {
            return layers;
        }

        // The adjacency list is undirected: each edge is recorded from both ends. Parallel edges
        // appear more than once, so they weigh more in the averages.
        var neighbours = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            // Self loops say nothing about ordering and are left out.
            if (edge.From == edge.To) continue;
            if (!neighbours.TryGetValue(edge.From, out var fromList)) neighbours[edge.From] = fromList = [];
            if (!neighbours.TryGetValue(edge.To, out var toList)) neighbours[edge.To] = toList = [];
            fromList.Add(edge.To);
            toList.Add(edge.From);
        }

        // slot maps a node id to its relative position 0..1 in its current layer, so layers of
        // different lengths can be compared.
        var slot = new Dictionary<string, double>(StringComparer.Ordinal);
        void Normalise(List<MermaidFlowNode> layer)
        {
            for (var i = 0; i < layer.Count; i++)
            {
                // Example: a three-node layer gets 0, 0.5 and 1; a single node sits at 0.5.
                slot[layer[i].Id] = layer.Count == 1 ? 0.5 : (double)i / (layer.Count - 1);
            }
        }
        foreach (var layer in layers)
        {
            Normalise(layer);
        }

        // Reorders layer index against the already placed layer other, then refreshes the moved
        // nodes' slots so the next layer in the sweep sees the new order.
        void PlaceLayer(int index, int other)
        {
            var layer = layers[index];
            // Single-node layers and out-of-range reference layers are left as they are.
            if (layer.Count <= 1 || other < 0 || other >= layers.Count)
            {
                return;
            }

            // Only neighbours in the reference layer count; edges to any other layer are ignored
            // for this placement.
            var fixedIds = layers[other].Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
            var written = new Dictionary<string, int>(StringComparer.Ordinal);
            // Positions before reordering, used as the tie-breaker so nodes with equal anchors
            // keep their previous order.
            for (var i = 0; i < layer.Count; i++) written[layer[i].Id] = i;

            // A node's barycentre is the mean slot of its neighbours in the reference layer. A
            // node with no such neighbours keeps its own slot and tends to stay put. Example:
            // neighbours at slots 0 and 1 give 0.5.
            double AnchorOf(MermaidFlowNode n)
            {
                if (!neighbours.TryGetValue(n.Id, out var adjacent))
                {
                    return slot.GetValueOrDefault(n.Id, 0.5);
                }

                var anchored = adjacent.Where(fixedIds.Contains).Select(id => slot.GetValueOrDefault(id, 0.5)).ToList();
                return anchored.Count > 0 ? anchored.Average() : slot.GetValueOrDefault(n.Id, 0.5);
            }

            // All nodes of one subgraph in this layer form a single run, even if they weren't
            // adjacent; each free node is a run of one.
            var groups = new Dictionary<string, List<MermaidFlowNode>>(StringComparer.Ordinal);
            var groupOrder = new List<string>();
            foreach (var n in layer)
            {
                // The prefixes keep a subgraph id and a node id with the same text from landing in
                // one group.
                var key = n.Subgraph is { } sg ? "sg|" + sg : "n|" + n.Id;
                if (!groups.TryGetValue(key, out var run))
                {
                    groups[key] = run = [];
                    groupOrder.Add(key);
                }
                run.Add(n);
            }
            // Order of first appearance for each group, used as the tie-breaker when two groups
            // have equal anchors.
            var firstSeen = groupOrder.Select((k, idx) => (k, idx)).ToDictionary(x => x.k, x => x.idx, StringComparer.Ordinal);

            // Groups are ordered by their anchors. The tie-breakers make the unstable List.Sort
            // give the same order on every run.
            groupOrder.Sort((a, b) =>
            {
                var cmp = GroupAnchor(a).CompareTo(GroupAnchor(b));
                return cmp != 0 ? cmp : firstSeen[a].CompareTo(firstSeen[b]);
            });

            // A group's anchor is the plain mean of its members' barycentres, each member counting
            // once.
            double GroupAnchor(string key) => groups[key].Average(AnchorOf);

            var reordered = new List<MermaidFlowNode>(layer.Count);
            foreach (var key in groupOrder)
            {
                var run = groups[key];
                // Inside a run, members are ordered by their own anchors, with ties falling back
                // to their previous positions.
                run.Sort((a, b) =>
                {
                    var cmp = AnchorOf(a).CompareTo(AnchorOf(b));
                    return cmp != 0 ? cmp : written[a.Id].CompareTo(written[b.Id]);
                });
                reordered.AddRange(run);
            }
            // Writes the new order back into the shared list and renormalises, so later PlaceLayer
            // calls and the returned layers see it.
            layers[index] = reordered;
            Normalise(reordered);
        }

        // Two rounds, each a downward sweep (every layer against the one above) and then an upward
        // sweep (every layer against the one below). The fixed round count keeps the result
        // deterministic.
        for (var pass = 0; pass < 2; pass++)
        {
            for (var i = 1; i < layers.Count; i++) PlaceLayer(i, i - 1);
            for (var i = layers.Count - 2; i >= 0; i--) PlaceLayer(i, i + 1);
        }

        return layers;
    }

    /// <summary>
    /// Wraps each subgraph's placed members in a padded rectangle: 12 on the sides, 22 on top for
    /// the title drawn at Top + 4, and ArchStep below. Each box is at least 40 by 40, and a
    /// subgraph with no placed members gets no box.
    /// </summary>
    private static List<(string Title, Windows.Foundation.Rect Frame)> ComputeSubgraphs(
        IReadOnlyList<MermaidFlowSubgraph> subgraphs,
        IReadOnlyList<MermaidFlowNode> nodes,
        Dictionary<string, Windows.Foundation.Rect> frames)
    {
        var boxes = new List<(string Title, Windows.Foundation.Rect Frame)>();
        foreach (var sg in subgraphs)
        {
            // Membership is by each node's Subgraph value matched against this subgraph's Id.
            var members = nodes.Where(n => n.Subgraph == sg.Id && frames.ContainsKey(n.Id)).Select(n => frames[n.Id]).ToList();
            if (members.Count == 0) continue;
            var minX = members.Min(r => r.Left) - 12;
            var minY = members.Min(r => r.Top) - 22;
            var maxX = members.Max(r => r.Right) + 12;
            var maxY = members.Max(r => r.Bottom) + ArchStep;
            boxes.Add((sg.Title, new Windows.Foundation.Rect(minX, minY, Math.Max(40, maxX - minX), Math.Max(40, maxY - minY))));
        }
        return boxes;
    }

    // ------------------------------------------------------------ Flowchart drawing

    private static void DrawFlowchart(
        Canvas canvas,
        FlowLayout layout,
        IReadOnlyList<MermaidFlowEdge> edges,
        Palette palette)
    {
        // Subgraph boxes + titles
        foreach (var box in layout.SubgraphBoxes)
        {
            var (title, frame) = box;
            // Boxes are added first, so edges and nodes added later draw on top of them; a Canvas
            // paints its children in insertion order.
            var background = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = frame.Width,
                Height = frame.Height,
                RadiusX = 12,
                RadiusY = 12,
                Fill = palette.SubgraphFill,
                Stroke = palette.SubgraphStroke,
                StrokeThickness = 1.25,
                StrokeDashArray = [4, 3],
            };
            Canvas.SetLeft(background, frame.Left);
            Canvas.SetTop(background, frame.Top);
            canvas.Children.Add(background);

            // The title is trimmed with an ellipsis to the box width less 20, with a 40 minimum.
            var label = new TextBlock
            {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = palette.AccentBrush,
                MaxWidth = Math.Max(40, frame.Width - 20),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Canvas.SetLeft(label, frame.Left + 10);
            Canvas.SetTop(label, frame.Top + 4);
            canvas.Children.Add(label);
        }

        var horizontal = layout.Direction is MermaidDirection.LeftRight or MermaidDirection.RightLeft;

        // Edges (drawn below nodes)
        var edgeArchIndex = 0;
        // Remembers each drawn (from, to) pair, so a later reverse pair is treated as a back edge.
        var placedBackEdges = new HashSet<(string From, string To)>();
        foreach (var edge in edges)
        {
            // Edges that name an id without a frame are skipped silently.
            if (!layout.NodeFrames.TryGetValue(edge.From, out var fromFrame) ||
                !layout.NodeFrames.TryGetValue(edge.To, out var toFrame))
            {
                continue;
            }

            if (edge.From == edge.To)
            {
                DrawSelfLoop(canvas, edge, fromFrame, horizontal, palette);
                continue;
            }

            // Default endpoints sit on the facing sides of the two frames; arched routes replace
            // them below.
            var (start, end) = EdgeEndpoints(fromFrame, toFrame, horizontal);
            // forward is judged from the final frame centres, not from ranks: in a top-down chart,
            // an edge whose target centre lies higher is backward. Equal centres count as forward.
            var forward = layout.Direction switch
            {
                MermaidDirection.TopDown => MidY(toFrame) >= MidY(fromFrame),
                MermaidDirection.BottomUp => MidY(toFrame) <= MidY(fromFrame),
                MermaidDirection.LeftRight => MidX(toFrame) >= MidX(fromFrame),
                MermaidDirection.RightLeft => MidX(toFrame) <= MidX(fromFrame),
                _ => true,
            };
            // For A -> B followed by B -> A, the second edge finds (A, B) already recorded and is
            // arched, while the first stays straight, so the two lines don't overlap.
            var isBackEdge = placedBackEdges.Contains((edge.To, edge.From));
            placedBackEdges.Add((edge.From, edge.To));

            // Route around when the straight chord would pass through other
            // nodes: an arch above the row for horizontal flows, a bypass to
            // the right for vertical ones.
            var chord = new Windows.Foundation.Rect(
                Math.Min(start.X, end.X) - 2,
                Math.Min(start.Y, end.Y) - 2,
                Math.Abs(end.X - start.X) + 4,
                Math.Abs(end.Y - start.Y) + 4);
            // The chord box is the straight segment's bounding box grown by 2. Every other frame,
            // grown by 4, that touches it joins crossing, which ends up as the union of all such
            // blockers.
            Windows.Foundation.Rect? crossing = null;
            foreach (var (id, frame) in layout.NodeFrames)
            {
                if (id == edge.From || id == edge.To) continue;
                if (Intersects(new Windows.Foundation.Rect(frame.Left - 4, frame.Top - 4, frame.Width + 8, frame.Height + 8), chord))
                    crossing = crossing is { } c ? Union(c, frame) : frame;
            }

            // Back edges and reverse parallel edges are always routed around
            // both endpoints.
            if ((!forward || isBackEdge) && crossing == null)
                crossing = Union(fromFrame, toFrame);

            // An open, unfilled figure, so only the stroke is drawn.
            var path = new PathFigure { IsClosed = false, IsFilled = false };
            Windows.Foundation.Point labelPoint;
            Windows.Foundation.Point arrowTail;
            if (crossing is { } cr)
            {
                // Each routed edge takes the next tier in turn (0, 14 and so on up to 70 pixels
                // further out), then wraps, so neighbouring arches rarely share an apex.
                var arch = (edgeArchIndex++ % ArchTiers) * ArchStep;
                if (horizontal)
                {
                    start = new Windows.Foundation.Point(MidX(fromFrame), fromFrame.Top);
                    end = new Windows.Foundation.Point(MidX(toFrame), toFrame.Top);
                    // Horizontal flows leave and enter through the tops of both nodes and peak 42,
                    // plus the tier offset, above the highest of the endpoints and the blockers.
                    // Example: endpoints at y 50 and blockers whose top is 50 give an apex of 8 on
                    // tier 0.
                    var apex = Math.Min(Math.Min(start.Y, end.Y), cr.Top) - 42 - arch;
                    var mid = new Windows.Foundation.Point((start.X + end.X) / 2, apex);
                    path.StartPoint = start;
                    path.Segments.Add(new QuadraticBezierSegment { Point1 = mid, Point2 = end });
                    // Label sits on the curve at t = 0.5.
                    labelPoint = new Windows.Foundation.Point(
                        0.25 * start.X + 0.5 * mid.X + 0.25 * end.X,
                        0.25 * start.Y + 0.5 * mid.Y + 0.25 * end.Y);
                    // A quadratic's tangent at its end points back toward its control point, so
                    // the arrow head is aimed from mid. With start (100, 50), end (300, 50) and
                    // mid (200, 8), the label at t = 0.5 lands at (200, 29).
                    arrowTail = mid;
                }
                else
                {
                    // Vertical flows leave and enter through the right sides and bulge 44, plus
                    // the tier offset, past the rightmost of the endpoints and blockers;
                    // sideMargin reserved room for this.
                    start = new Windows.Foundation.Point(fromFrame.Right, MidY(fromFrame));
                    end = new Windows.Foundation.Point(toFrame.Right, MidY(toFrame));
                    var apex = Math.Max(Math.Max(start.X, end.X), cr.Right) + 44 + arch;
                    var mid = new Windows.Foundation.Point(apex, (start.Y + end.Y) / 2);
                    path.StartPoint = start;
                    path.Segments.Add(new QuadraticBezierSegment { Point1 = mid, Point2 = end });
                    labelPoint = new Windows.Foundation.Point(
                        0.25 * start.X + 0.5 * mid.X + 0.25 * end.X,
                        0.25 * start.Y + 0.5 * mid.Y + 0.25 * end.Y);
                    arrowTail = mid;
                }
            }
            else
            {
                // Unrouted edges use a cubic whose control points sit at the midpoint along the
                // flow axis, giving an S-curve that leaves and enters each node square to its
                // side.
                var mid = new Windows.Foundation.Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                path.StartPoint = start;
                if (horizontal)
                {
                    var c1 = new Windows.Foundation.Point(mid.X, start.Y);
                    var c2 = new Windows.Foundation.Point(mid.X, end.Y);
                    path.Segments.Add(new BezierSegment { Point1 = c1, Point2 = c2, Point3 = end });
                    // c2 shares end's vertical position, so in horizontal flows the arrow arrives
                    // level.
                    arrowTail = c2;
                }
                else
                {
                    var c1 = new Windows.Foundation.Point(start.X, mid.Y);
                    var c2 = new Windows.Foundation.Point(end.X, mid.Y);
                    path.Segments.Add(new BezierSegment { Point1 = c1, Point2 = c2, Point3 = end });
                    arrowTail = c2;
                }
                // The arrow head follows the cubic's last control point.
                labelPoint = mid;
            }

            // Thick edges are drawn at 2.5 px and others at 1.5; dotted edges add a 5-on, 4-off
            // dash.
            var line = new Microsoft.UI.Xaml.Shapes.Path
            {
                Stroke = palette.EdgeBrush,
                StrokeThickness = edge.Style == MermaidEdgeStyle.Thick ? 2.5 : 1.5,
                Data = new PathGeometry { Figures = { path } },
            };
            if (edge.Style == MermaidEdgeStyle.Dashed)
            {
                line.StrokeDashArray = [5, 4];
            }
            canvas.Children.Add(line);

            if (edge.Directed)
            {
                // If the aiming point coincides with the tip, the direction would be undefined, so
                // the start point is used instead. This happens when start and end share their
                // flow-axis coordinate, because c2 then equals end.
                var tail = (Math.Abs(arrowTail.X - end.X) < 0.1 && Math.Abs(arrowTail.Y - end.Y) < 0.1)
                    ? start
                    : arrowTail;
                DrawArrowHead(canvas, end, tail, palette.EdgeBrush, open: false);
            }

            // Labels draw above this edge's line but below the nodes, which are added later.
            if (!string.IsNullOrEmpty(edge.Label))
            {
                DrawEdgeLabel(canvas, edge.Label, labelPoint, palette);
            }
        }

        // Nodes (drawn above edges)
        foreach (var node in layout.Nodes)
        {
            if (!layout.NodeFrames.TryGetValue(node.Id, out var frame)) continue;
            // Rhombus and DoubleCircle nodes get the accent stroke at 1.6 px; all others get the
            // separator stroke at 1.25.
            var accent = node.Shape is MermaidNodeShape.Diamond or MermaidNodeShape.Circle;
            var shape = BuildNodeShape(node.Shape, frame, palette.NodeFill, accent ? palette.AccentBrush : palette.NodeStroke, accent ? 1.6 : 1.25);
            Canvas.SetLeft(shape, frame.Left);
            Canvas.SetTop(shape, frame.Top);
            canvas.Children.Add(shape);

            // Rhombus labels move in a further 10 on each side to stay within the diamond.
            var textInset = LabelInset + (node.Shape == MermaidNodeShape.Diamond ? 10 : 0);
            // The Grid is the frame less both insets, and 8 shorter, placed 4 down, so the centred
            // TextBlock sits in the node's middle. Real wrapping and trimming happen against this
            // box, not against the estimate.
            var textBox = new Grid
            {
                Width = Math.Max(16, frame.Width - textInset * 2),
                Height = Math.Max(16, frame.Height - 8),
            };
            textBox.Children.Add(new TextBlock
            {
                Text = node.Label,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Foreground = palette.TextBrush,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            Canvas.SetLeft(textBox, frame.Left + textInset);
            Canvas.SetTop(textBox, frame.Top + 4);
            canvas.Children.Add(textBox);
        }
    }

    /// <summary>
    /// Draws an edge from a node to itself as a small cubic loop on the same side the arches use:
    /// the top for horizontal flows, the right for vertical ones.
    /// </summary>
    private static void DrawSelfLoop(Canvas canvas, MermaidFlowEdge edge, Windows.Foundation.Rect r, bool horizontal, Palette palette)
    {
        // Loop out of the top (horizontal flows) or the right side (vertical flows) and back in.
        Windows.Foundation.Point a, b, c1, c2, labelPoint;
        if (horizontal)
        {
            // Both ends sit 10 either side of the top centre, with control points 28 out and 34
            // up. The loop peaks 0.75 * 34 = 25.5 above the top, and the label sits a little
            // higher, at 32.
            a = new(MidX(r) - 10, r.Top);
            b = new(MidX(r) + 10, r.Top);
            c1 = new(MidX(r) - 28, r.Top - 34);
            c2 = new(MidX(r) + 28, r.Top - 34);
            labelPoint = new(MidX(r), r.Top - 32);
        }
        else
        {
            // Vertical flows mirror this on the right side: ends 8 above and below the centre, and
            // control points 34 out.
            a = new(r.Right, MidY(r) - 8);
            b = new(r.Right, MidY(r) + 8);
            c1 = new(r.Right + 34, MidY(r) - 26);
            c2 = new(r.Right + 34, MidY(r) + 26);
            labelPoint = new(r.Right + 30, MidY(r));
        }

        var figure = new PathFigure { StartPoint = a, IsClosed = false, IsFilled = false };
        figure.Segments.Add(new BezierSegment { Point1 = c1, Point2 = c2, Point3 = b });
        var line = new Microsoft.UI.Xaml.Shapes.Path
        {
            Stroke = palette.EdgeBrush,
            StrokeThickness = edge.Style == MermaidEdgeStyle.Thick ? 2.5 : 1.5,
            Data = new PathGeometry { Figures = { figure } },
        };
        if (edge.Style == MermaidEdgeStyle.Dashed)
        {
            line.StrokeDashArray = [5, 4];
        }
        canvas.Children.Add(line);

        if (edge.Directed)
        {
            // Aimed from c2 so the head follows the curve's final direction into b.
            DrawArrowHead(canvas, b, tail: c2, palette.EdgeBrush);
        }
        if (!string.IsNullOrEmpty(edge.Label))
        {
            DrawEdgeLabel(canvas, edge.Label, labelPoint, palette);
        }
    }

    /// <summary>
    /// Centres a one-line pill on point. The width estimate (capped at 180, plus 12 for padding)
    /// only positions the pill. The Border's MaxWidth of 192 limits its real size, and longer text
    /// ends in an ellipsis. The top sits 10 above point, about half the pill's height.
    /// </summary>
    private static void DrawEdgeLabel(Canvas canvas, string label, Windows.Foundation.Point point, Palette palette)
    {
        var width = Math.Min(180, EstimateLineWidth(label, 11)) + 12;
        var pill = new Border
        {
            Background = palette.LabelPillFill,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 2, 5, 2),
            MaxWidth = 192,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                Foreground = palette.SecondaryTextBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            },
        };
        Canvas.SetLeft(pill, point.X - width / 2);
        Canvas.SetTop(pill, point.Y - 10);
        canvas.Children.Add(pill);
    }

    /// <summary>
    /// Returns a shape sized to the frame but not positioned; the caller sets its Canvas left and
    /// top. Coordinates are local to the shape, so polygon points run from 0 to w and from 0 to h.
    /// </summary>
    private static Microsoft.UI.Xaml.Shapes.Shape BuildNodeShape(
        MermaidNodeShape shape,
        Windows.Foundation.Rect frame,
        Brush fill,
        Brush stroke,
        double strokeThickness)
    {
        var w = frame.Width;
        var h = frame.Height;
        switch (shape)
        {
            case MermaidNodeShape.Circle:
            {
                return new Ellipse { Width = w, Height = h, Fill = fill, Stroke = stroke, StrokeThickness = strokeThickness };
            }
            case MermaidNodeShape.Diamond:
            {
                var polygon = new Polygon
                {
                    Fill = fill,
                    Stroke = stroke,
                    StrokeThickness = strokeThickness,
                    Points = new PointCollection
                    {
                        new(w / 2, 0), new(w, h / 2), new(w / 2, h), new(0, h / 2),
                    },
                };
                return polygon;
            }
            case MermaidNodeShape.Hexagon:
            {
                // A six-point outline whose corners are inset by skew, which is 16% of the width
                // capped at ArchStep. A 100-wide node gets 14, because 16 exceeds the cap.
                var skew = Math.Min(ArchStep, w * 0.16);
                var polygon = new Polygon
                {
                    Fill = fill,
                    Stroke = stroke,
                    StrokeThickness = strokeThickness,
                    Points = new PointCollection
                    {
                        new(skew, 0), new(w - skew, 0), new(w, h / 2), new(w - skew, h), new(skew, h), new(0, h / 2),
                    },
                };
                return polygon;
            }
            case MermaidNodeShape.Stadium:
            {
                // A corner radius of half the height turns the short ends into full semicircles.
                var r = h / 2;
                var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = w, Height = h, RadiusX = r, RadiusY = r, Fill = fill, Stroke = stroke, StrokeThickness = strokeThickness };
                return rect;
            }
            case MermaidNodeShape.Rounded:
            {
                // The radius is 35% of the height, capped at 16, so a 38-high node gets 13.3.
                var r = Math.Min(16, h * 0.35);
                var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = w, Height = h, RadiusX = r, RadiusY = r, Fill = fill, Stroke = stroke, StrokeThickness = strokeThickness };
                return rect;
            }
            case MermaidNodeShape.Cylinder:
            {
                var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = w, Height = h, RadiusX = 12, RadiusY = 12, Fill = fill, Stroke = stroke, StrokeThickness = strokeThickness };
                return rect;
            }
            // Every other shape is a rectangle with a corner radius of 6.
            default:
            {
                var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = w, Height = h, RadiusX = 6, RadiusY = 6, Fill = fill, Stroke = stroke, StrokeThickness = strokeThickness };
                return rect;
            }
        }
    }

    /// <summary>
    /// Draws a head at tip pointing away from tail. The two wing points lie 8 back along the tail
    /// direction, rotated 30 degrees to either side; only the direction of tail matters, not its
    /// distance. Example: tail (0, 0) and tip (10, 0) give wings at about (3.07, 4) and (3.07, -4).
    /// open draws a two-line chevron; otherwise the head is a filled triangle.
    /// </summary>
    private static void DrawArrowHead(Canvas canvas, Windows.Foundation.Point tip, Windows.Foundation.Point tail, Brush brush, bool open = false)
    {
        var angle = Math.Atan2(tip.Y - tail.Y, tip.X - tail.X);
        const double head = 8.0;
        const double spread = Math.PI / 6;
        var left = new Windows.Foundation.Point(tip.X - head * Math.Cos(angle - spread), tip.Y - head * Math.Sin(angle - spread));
        var right = new Windows.Foundation.Point(tip.X - head * Math.Cos(angle + spread), tip.Y - head * Math.Sin(angle + spread));

        if (open)
        {
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Polyline
            {
                Stroke = brush,
                StrokeThickness = 1.5,
                Points = [left, tip, right],
            });
        }
        else
        {
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Polygon { Fill = brush, Points = [tip, left, right] });
        }
    }

    /// <summary>
    /// Picks facing sides. Horizontal flows go from right side to left side when the target centre
    /// is to the right, otherwise from left side to right side. Vertical flows go from bottom to
    /// top when the target is lower. Equal centres take the first case.
    /// </summary>
    private static (Windows.Foundation.Point Start, Windows.Foundation.Point End) EdgeEndpoints(
        Windows.Foundation.Rect a,
        Windows.Foundation.Rect b,
        bool horizontal)
    {
        if (horizontal)
        {
            if (MidX(b) >= MidX(a))
            {
                return (new Windows.Foundation.Point(a.Right, MidY(a)), new Windows.Foundation.Point(b.Left, MidY(b)));
            }
            return (new Windows.Foundation.Point(a.Left, MidY(a)), new Windows.Foundation.Point(b.Right, MidY(b)));
        }
        if (MidY(b) >= MidY(a))
        {
            return (new Windows.Foundation.Point(MidX(a), a.Bottom), new Windows.Foundation.Point(MidX(b), b.Top));
        }
        return (new Windows.Foundation.Point(MidX(a), a.Top), new Windows.Foundation.Point(MidX(b), b.Bottom));
    }

    // ------------------------------------------------------------ Sequence diagrams (native)

    private sealed record SequenceLayout(
        Windows.Foundation.Size Size,
        IReadOnlyList<string> Participants,
        Dictionary<string, double> XForParticipant,
        IReadOnlyList<MermaidSequenceMessage> Messages,
        double HeaderHeight,
        double RowHeight,
        double ColumnSpacing);

    /// <summary>
    /// Spaces columns so that each message label fits its share of the gaps it spans.
    /// </summary>
    private static SequenceLayout ComputeSequenceLayout(
        IReadOnlyList<string> participants,
        IReadOnlyList<MermaidSequenceMessage> messages)
    {
        const double headerHeight = 34;
        const double rowHeight = 42;
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // A duplicated participant name keeps its last index.
        for (var i = 0; i < participants.Count; i++) index[participants[i]] = i;

        double maxGapLabel = 0;
        foreach (var message in messages)
        {
            // Messages without text, or with an unknown participant, don't affect spacing.
            if (string.IsNullOrEmpty(message.Text) ||
                !index.TryGetValue(message.From, out var fromIndex) ||
                !index.TryGetValue(message.To, out var toIndex))
                continue;
            // A label spanning several gaps is divided among them; self messages count as spanning
            // one.
            var span = Math.Max(1, Math.Abs(fromIndex - toIndex));
            maxGapLabel = Math.Max(maxGapLabel, EstimateLineWidth(message.Text, 11) / span);
        }
        // Spacing is the widest per-gap label share plus 28, clamped to 136..250. Example: a
        // 300-wide label across two gaps needs 150 each, so spacing is 178.
        var columnSpacing = Math.Min(250.0, Math.Max(136.0, maxGapLabel + 28.0));

        var xForParticipant = new Dictionary<string, double>(StringComparer.Ordinal);
        for (var i = 0; i < participants.Count; i++)
        {
            // A lifeline's x is its column centre: with spacing 178, participants sit at 113, 291
            // and 469.
            xForParticipant[participants[i]] = 24 + columnSpacing / 2 + i * columnSpacing;
        }

        // Width covers every column plus 24 on each side, with a 280 minimum; an empty participant
        // list still reserves one column.
        var width = Math.Max(280, 48 + Math.Max(1, participants.Count) * columnSpacing);
        // Height is 102 for the header and padding, 42 per message (at least one), plus 16. Three
        // messages give 102 + 126 + 16 = 244.
        var height = 102 + Math.Max(1, messages.Count) * rowHeight + 16;
        return new SequenceLayout(new Windows.Foundation.Size(width, height), participants, xForParticipant, messages, headerHeight, rowHeight, columnSpacing);
    }

    /// <summary>
    /// Draws dashed lifelines and header boxes first, then one row per message in list order. A
    /// message's row comes from its index, so a skipped message still takes its row.
    /// </summary>
    private static void DrawSequence(Canvas canvas, SequenceLayout layout, Palette palette)
    {
        const double topRow = 24;
        // Lifelines stop 24 above the bottom of the canvas.
        var bottom = layout.Size.Height - 24;

        // Header boxes + lifelines
        foreach (var participant in layout.Participants)
        {
            if (!layout.XForParticipant.TryGetValue(participant, out var x)) continue;
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = x, Y1 = topRow + layout.HeaderHeight, X2 = x, Y2 = bottom,
                Stroke = palette.NodeStroke,
                StrokeThickness = 1.25,
                StrokeDashArray = [4, 4],
            });

            // A header fits the name estimate plus 22, at least 108, but never wider than the
            // column less ArchStep, so neighbouring boxes keep a gap.
            var boxW = Math.Min(layout.ColumnSpacing - ArchStep, Math.Max(108.0, EstimateLineWidth(participant, 12) + 22));
            var box = new Border
            {
                Width = boxW,
                Height = layout.HeaderHeight,
                CornerRadius = new CornerRadius(8),
                Background = palette.NodeFill,
                BorderBrush = palette.AccentBrush,
                BorderThickness = new Thickness(1.4),
                Padding = new Thickness(6, 0, 6, 0),
                Child = new TextBlock
                {
                    Text = participant,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = palette.TextBrush,
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxLines = 1,
                },
            };
            Canvas.SetLeft(box, x - boxW / 2);
            Canvas.SetTop(box, topRow);
            canvas.Children.Add(box);
        }

        // Messages
        for (var i = 0; i < layout.Messages.Count; i++)
        {
            var message = layout.Messages[i];
            if (!layout.XForParticipant.TryGetValue(message.From, out var x1) ||
                !layout.XForParticipant.TryGetValue(message.To, out var x2))
                continue;

            // Row i sits at 24 + 34 + 28 + 42i, so the first arrow is 28 below the header boxes.
            var rowY = topRow + layout.HeaderHeight + 28 + i * layout.RowHeight;
            // From and To resolving to the same x marks a self message.
            var self = Math.Abs(x1 - x2) < 1;

            // A self message is a 30-wide, 18-high bracket to the right of the lifeline, starting
            // 6 above the row line.
            if (self)
            {
                // Little loop off to the right of the lifeline and back.
                var loop = new Microsoft.UI.Xaml.Shapes.Polyline
                {
                    Stroke = palette.EdgeBrush,
                    StrokeThickness = 1.5,
                    Points =
                    [
                        new(x1, rowY - 6), new(x1 + 30, rowY - 6),
                        new(x1 + 30, rowY + 18 - 6), new(x1, rowY + 18 - 6),
                    ],
                };
                if (message.Dashed)
                {
                    loop.StrokeDashArray = [5, 3];
                }
                canvas.Children.Add(loop);
                // The head points back into the lifeline at the bracket's lower end; OpenArrow
                // chooses the chevron form.
                DrawArrowHead(canvas, new(x1, rowY + 18 - 6), new(x1 + 30, rowY + 18 - 6), palette.EdgeBrush, message.OpenArrow);
            }
            else
            {
                var line = new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = x1, Y1 = rowY, X2 = x2, Y2 = rowY,
                    Stroke = palette.EdgeBrush,
                    StrokeThickness = 1.5,
                };
                if (message.Dashed)
                {
                    line.StrokeDashArray = [5, 3];
                }
                canvas.Children.Add(line);
                // With the tail at the sender's x, the head points at the receiver on whichever
                // side it is.
                DrawArrowHead(canvas, new(x2, rowY), new(x1, rowY), palette.EdgeBrush, message.OpenArrow);
            }

            if (!string.IsNullOrEmpty(message.Text))
            {
                double labelX;
                double labelMax;
                if (self)
                {
                    // Self messages put their text to the right of the loop,
                    // kept within one column.
                    labelX = x1 + 36;
                    // Self-message labels start 36 right of the lifeline. Their width is the
                    // smaller of one column and the room left before the right edge less 8, then
                    // minus 44, and at least 40.
                    labelMax = Math.Max(40, Math.Min(layout.ColumnSpacing, layout.Size.Width - x1 - 8) - 44);
                }
                else
                {
                    // Other labels span the arrow less 8 at each end, are centred over it and sit
                    // 18 above the line.
                    labelX = Math.Min(x1, x2) + 8;
                    labelMax = Math.Max(40, Math.Abs(x1 - x2) - 16);
                }
                var label = new TextBlock
                {
                    Text = message.Text,
                    Width = labelMax,
                    FontSize = 11,
                    FontWeight = FontWeights.Medium,
                    Foreground = palette.TextBrush,
                    TextAlignment = self ? TextAlignment.Left : TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                };
                var labelY = self ? rowY - 10 : rowY - 18;
                Canvas.SetLeft(label, labelX);
                Canvas.SetTop(label, labelY);
                canvas.Children.Add(label);
            }
        }
    }

    // ------------------------------------------------------------ Pie charts (native)

    private static void DrawPie(
        Canvas canvas,
        string title,
        bool showData,
        IReadOnlyList<MermaidPieSlice> slices,
        Windows.Foundation.Size size,
        Palette palette)
    {
        var total = slices.Sum(s => s.Value);
        // A zero, negative, infinite or NaN total draws nothing at all, not even the title or the
        // legend.
        if (total <= 0 || !double.IsFinite(total)) return;

        double top = 18;
        if (!string.IsNullOrEmpty(title))
        {
            var heading = new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = palette.TextBrush,
                MaxWidth = size.Width - 40,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Canvas.SetLeft(heading, 20);
            Canvas.SetTop(heading, top);
            canvas.Children.Add(heading);
            // A title pushes the pie and legend down by 28, matching the 54 versus 28 header
            // allowance in NaturalSize.
            top += 28;
        }

        // The disc centre is 102 from the left and radius + 10 below the current top.
        var center = new Windows.Foundation.Point(102, top + 78 + 10);
        const double radius = 78;

        // Angles start at the top (-pi/2 in screen space, where y grows downward) and increase
        // clockwise.
        var start = -Math.PI / 2; // 12 o'clock, clockwise
        for (var i = 0; i < slices.Count; i++)
        {
            var weight = slices[i].Value / total;
            // Example: values 1 and 3 give weights 0.25 and 0.75, so the first wedge spans pi/2,
            // from 12 to 3 o'clock.
            var delta = weight * Math.PI * 2;
            var end = start + delta;
            // The wedge colour is picked by slice index, the same way as its legend swatch below.
            var wedgeBrush = palette.SliceBrushes[i % palette.SliceBrushes.Count];

            // A lone or almost complete slice is drawn as a full circle, because an arc whose
            // start and end points coincide can't describe a whole disc.
            if (slices.Count == 1 || delta >= Math.PI * 2 - 1e-3)
            {
                var circle = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = wedgeBrush, Stroke = palette.PieSeparatorBrush, StrokeThickness = 1.5 };
                Canvas.SetLeft(circle, center.X - radius);
                Canvas.SetTop(circle, center.Y - radius);
                canvas.Children.Add(circle);
            }
            else if (delta > 0.0005)
            {
                // Wedges thinner than 0.0005 radians are not drawn but still advance the start
                // angle. p0 and p1 are the arc's end points on the rim.
                var p0 = new Windows.Foundation.Point(
                    center.X + radius * Math.Cos(start),
                    center.Y + radius * Math.Sin(start));
                var p1 = new Windows.Foundation.Point(
                    center.X + radius * Math.Cos(end),
                    center.Y + radius * Math.Sin(end));

                var figure = new PathFigure { StartPoint = center, IsClosed = true, IsFilled = true };
                figure.Segments.Add(new LineSegment { Point = p0 });
                // The path runs from the centre to p0, arcs clockwise to p1, then closes back to
                // the centre. IsLargeArc takes the longer of the two possible arcs once the wedge
                // passes pi, as a 0.75 weight does.
                figure.Segments.Add(new ArcSegment
                {
                    Point = p1,
                    Size = new Windows.Foundation.Size(radius, radius),
                    IsLargeArc = delta > Math.PI,
                    SweepDirection = SweepDirection.Clockwise,
                });
                var wedge = new Microsoft.UI.Xaml.Shapes.Path
                {
                    Fill = wedgeBrush,
                    Stroke = palette.PieSeparatorBrush,
                    StrokeThickness = 1.5,
                    Data = new PathGeometry { Figures = { figure } },
                };
                canvas.Children.Add(wedge);
            }
            // Carried into the next slice, so the wedges tile the circle without gaps.
            start = end;
        }

        // The legend column starts 28 right of the disc, with one 24-high row per slice.
        var legendX = center.X + radius + 28;
        var legendY = top + 14;
        for (var i = 0; i < slices.Count; i++)
        {
            var slice = slices[i];
            var swatch = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 12,
                Height = 12,
                RadiusX = 3,
                RadiusY = 3,
                Fill = palette.SliceBrushes[i % palette.SliceBrushes.Count],
            };
            Canvas.SetLeft(swatch, legendX);
            Canvas.SetTop(swatch, legendY + 2);
            canvas.Children.Add(swatch);

            var ratio = slice.Value / total;
            // The percentage is rounded half away from zero, so a weight of 0.125 shows 13%. The
            // rounded shares need not add up to 100.
            var percent = double.IsFinite(ratio)
                ? (int)Math.Round(ratio * 100, MidpointRounding.AwayFromZero)
                : 0;
            // showData puts the formatted raw value before the percentage, e.g. "Cats (3 · 75%)".
            var suffix = showData
                ? $" ({FormatNumber(slice.Value)} · {percent}%)"
                : $" ({percent}%)";
            var text = new TextBlock
            {
                Text = slice.Label + suffix,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = palette.TextBrush,
                MaxWidth = Math.Max(60, size.Width - legendX - 30),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            };
            Canvas.SetLeft(text, legendX + 18);
            Canvas.SetTop(text, legendY);
            canvas.Children.Add(text);
            legendY += 24;
        }
    }

    /// <summary>
    /// Whole numbers print without decimals in the invariant culture, so 3.0 becomes "3".
    /// Fractional values, and magnitudes of 1e15 or more, print with one decimal, so 2.5 stays
    /// "2.5".
    /// </summary>
    private static string FormatNumber(double value)
    {
        if (Math.Abs(Math.Round(value) - value) < 1e-9 && Math.Abs(value) < 1e15)
        {
            return ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        }
        return value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------ Generic / fallback diagrams

    /// <summary>
    /// Styled source listing for diagram kinds without a dedicated native visual:
    /// a title row and one monospace line per source line, matching the
    /// 420-wide / 52pt title + 22pt-row geometry of <see cref="NaturalSize"/>.
    /// </summary>
    private static void DrawGeneric(
        Canvas canvas,
        string title,
        IReadOnlyList<string> lines,
        Windows.Foundation.Size size,
        Palette palette)
    {
        // Untitled diagrams fall back to the heading "Mermaid Diagram".
        var heading = new TextBlock
        {
            Text = string.IsNullOrEmpty(title) ? "Mermaid Diagram" : title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = palette.AccentBrush,
        };
        Canvas.SetLeft(heading, 18);
        Canvas.SetTop(heading, 16);
        canvas.Children.Add(heading);

        // Uses the app's CodeFont resource when it exists and is a FontFamily, otherwise Consolas.
        var font = Application.Current.Resources.TryGetValue("CodeFont", out var codeFont) && codeFont is FontFamily family
            ? family
            : new FontFamily("Consolas");
        // Rows start at 42 and step by 22, so n lines fit inside NaturalSize's height of 52 + 22n
        // + 16.
        double lineY = 42;
        foreach (var line in lines)
        {
            var source = new TextBlock
            {
                Text = line,
                FontFamily = font,
                FontSize = 12,
                Foreground = palette.TextBrush,
                MaxWidth = Math.Max(60, size.Width - 32),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            };
            Canvas.SetLeft(source, 16);
            Canvas.SetTop(source, lineY);
            canvas.Children.Add(source);
            lineY += 22;
        }
    }

    /// <summary>
    /// Centre coordinates of a rectangle, used for endpoint, direction and arch calculations.
    /// </summary>
    private static double MidX(Windows.Foundation.Rect r) => r.Left + r.Width / 2;
    private static double MidY(Windows.Foundation.Rect r) => r.Top + r.Height / 2;
    /// <summary>
    /// The comparisons are strict, so rectangles that only touch along an edge don't intersect.
    /// </summary>
    private static bool Intersects(Windows.Foundation.Rect a, Windows.Foundation.Rect b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;
    /// <summary>
    /// The smallest rectangle that contains both inputs; the arch routing uses it to merge
    /// blockers.
    /// </summary>
    private static Windows.Foundation.Rect Union(Windows.Foundation.Rect a, Windows.Foundation.Rect b) =>
        new(
            Math.Min(a.Left, b.Left),
            Math.Min(a.Top, b.Top),
            Math.Max(a.Right, b.Right) - Math.Min(a.Left, b.Left),
            Math.Max(a.Bottom, b.Bottom) - Math.Min(a.Top, b.Top));
}

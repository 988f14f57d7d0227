/*
 * Renders one act pose of a matrix head as a square SVG card 1024 units wide. FaceLeds takes the
 * base face cells and, for a wide open mouth, adds hole dots just above and below the mouth. Svg
 * hands plain poses straight to MatrixHeadSvg.Svg. For other poses it builds one dot per head LED
 * and moves each dot sideways by its row's glitch shift. It then writes a glow layer on dark
 * cards, followed by one circle per dot. The local functions Fill, Radius and Center share the
 * palette and pitch between the glow pass and the dot pass.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Taltedex.Core.Heads;

/// <summary>
/// Which dots show the act pose, and how they land on the SVG card. The face comes from
/// <see cref="MatrixHead.FaceLeds"/>; the wide-mouth caps and the glitch are SVG-card details.
/// </summary>
public static class MatrixActSvg
{
    /// <summary>The dots an act lights on this head.</summary>
    public static Dictionary<Cell, MatrixDotKind> FaceLeds(MatrixDesign design, MatrixActPose pose)
    {
        var cells = MatrixHead.FaceLeds(design, pose.ToMatrixPose());
        // Wide mouth: cap the mouth's top and bottom rows with one more hole dot wherever the
        // head has an LED just above or below.
        if (pose.Wide && pose.Lids == 0 && cells.Count > 0)
        {
            var leds = MatrixHead.Leds(design);
            // Top and bottom are taken over all face cells, not just holes, so a hole gets a cap
            // only when it sits on the face's outermost row.
            int top = cells.Keys.Min(c => c.Row), bottom = cells.Keys.Max(c => c.Row);
            // Caps are gathered first because adding to the dictionary while it is being
            // enumerated would throw.
            var caps = new List<Cell>();
            foreach (var (c, kind) in cells)
                if (kind == MatrixDotKind.Hole)
                {
                    // The Row > 0 and Row + 1 < Grid checks keep the leds lookup inside the grid;
                    // leds is indexed row first, then column.
                    if (c.Row == top && c.Row > 0 && leds[c.Row - 1][c.Col]) caps.Add(new Cell(c.Col, c.Row - 1));
                    if (c.Row == bottom && c.Row + 1 < MatrixHead.Grid && leds[c.Row + 1][c.Col]) caps.Add(new Cell(c.Col, c.Row + 1));
                }
            // TryAdd keeps whatever kind an already-lit cell has, and it absorbs a cap that two
            // holes both asked for.
            foreach (var cap in caps) cells.TryAdd(cap, MatrixDotKind.Hole);
        }
        return cells;
    }

    /// <summary>The bad-connection shift: a few rows alternating a pixel or two off centre.</summary>
    private static int GlitchShift(int row, int glitch) => glitch switch
    {
        1 => row is >= 4 and <= 7 ? 2 : row is >= 12 and <= 15 ? -1 : 0,
        2 => row is >= 6 and <= 9 ? -2 : row is >= 13 and <= 16 ? 2 : 0,
        3 => row is >= 3 and <= 6 ? -1 : row is >= 9 and <= 12 ? 2 : 0,
        4 => row is >= 5 and <= 8 ? 1 : row is >= 11 and <= 14 ? -2 : 0,
        _ => 0,
    };

    private static string Hex(OkLab c) => c.ToRgb().ToString();
    /// <summary>
    /// Numbers are rounded to two places in invariant culture, so the SVG always uses '.' as the
    /// decimal separator, e.g. 42.6666 becomes "42.67".
    /// </summary>
    private static string F(double v) => Math.Round(v, 2).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The avatar as a 1024×1024 SVG card for an act. Without a wide mouth or a glitch this is
    /// <see cref="MatrixHeadSvg.Svg"/> verbatim; otherwise the face takes the act's adjustments,
    /// and on a dark card the head gets a soft glow.
    /// </summary>
    public static string Svg(Head head, double pointSide, bool dark, MatrixActPose pose)
    {
        // The glitch-free, narrow-mouth case returns the shared head card unchanged.
        if (!pose.Wide && pose.Glitch == 0) return MatrixHeadSvg.Svg(head, pointSide, dark, pose.ToMatrixPose());

        MatrixDesign design = MatrixDesign.Of(head);
        var leds = MatrixHead.Leds(design);
        var box = MatrixHead.BoxOf(leds);
        var cells = FaceLeds(design, pose);

        var palette = MatrixPalette.Make(design, dark);
        const double pitch = 1024.0 / MatrixHead.Grid;
        double full = MatrixHeadSvg.Fill(pointSide / MatrixHead.Grid);

        // The face, with the bad-connection shift applied to the cell each lit pixel lands on
        // (clamped to the grid).
        var dots = new List<MatrixDot>();
        for (int row = 0; row < MatrixHead.Grid; row++)
        {
            // For example, with glitch 1, row 5 shifts by 2 and row 13 by -1, so an LED in column
            // 10 draws in column 12 on row 5 and in column 9 on row 13.
            int shift = GlitchShift(row, pose.Glitch);
            for (int col = 0; col < MatrixHead.Grid; col++)
            {
                if (!leds[row][col]) continue;
                // Clamping can stack an edge dot onto column 0 or Grid-1 on top of another dot; both
                // are still drawn.
                int c = Math.Clamp(col + shift, 0, MatrixHead.Grid - 1);
                // Lighting and face kind are looked up at the unshifted column, so only the drawn
                // position moves.
                var (light, hot) = MatrixHead.Lighting(design, box, col + 0.5, row + 0.5);
                dots.Add(new MatrixDot(c, row, cells.TryGetValue(new Cell(col, row), out var k) ? k : MatrixDotKind.Body, light, hot));
            }
        }

        var sb = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1024 1024\">");

        // On a dark card: a plain radial glow around the act's origin, fading to nothing, then a
        // faint halo behind each glowing dot.
        if (dark)
        {
            // The glow's origin sits a tenth of the half-width towards Facing and 12% of the
            // half-height above the box centre, converted to card units.
            var (ox, oy) = (
                (box.Cx + design.Facing * box.Hw * 0.1) * pitch,
                (box.Cy - box.Hh * 0.12) * pitch);
            // The radius is the distance to the nearest card edge, so the gradient circle never
            // leaves the card.
            double rr = Math.Min(Math.Min(ox, 1024 - ox), Math.Min(oy, 1024 - oy));
            // Mono designs glow at peak 0.12 instead of 0.2, and the middle stop holds 45% of that
            // peak.
            double peak = design.Mono ? 0.12 : 0.2;
            string hex = Hex(palette.Lit);
            sb.Append($"<defs><radialGradient id=\"g\" gradientUnits=\"userSpaceOnUse\" cx=\"{F(ox)}\" cy=\"{F(oy)}\" r=\"{F(rr)}\">" +
                $"<stop offset=\"0\" stop-color=\"{hex}\" stop-opacity=\"{F(peak)}\"/><stop offset=\".55\" stop-color=\"{hex}\" stop-opacity=\"{F(peak * 0.45)}\"/>" +
                $"<stop offset=\"1\" stop-color=\"{hex}\" stop-opacity=\"0\"/></radialGradient></defs><rect width=\"1024\" height=\"1024\" fill=\"url(#g)\"/>");

            // Halos skip pupils and holes, and body dots with Light of 0.4 or less; White dots get
            // none either, because Fill returns null for them.
            foreach (var d in dots)
                if (d.Kind is not (MatrixDotKind.Pupil or MatrixDotKind.Hole) && (d.Kind != MatrixDotKind.Body || d.Light > 0.4))
                {
                    var col = Fill(d, ref palette);
                    if (col is { } hc)
                    {
                        var (cx, cy) = Center(d, pitch);
                        // The halo radius is at most 0.62 pitch and is also capped at the dot's
                        // distance to every card edge.
                        double rad = Math.Min(Math.Min(pitch * 0.62, Math.Min(cx, cy)), Math.Min(1024 - cx, 1024 - cy));
                        // Body halos fade with light, e.g. Light 0.5 gives opacity 0.08; every
                        // other kind uses a flat 0.22.
                        sb.Append($"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"{F(rad)}\" fill=\"{Hex(hc)}\" fill-opacity=\"{F(d.Kind == MatrixDotKind.Body ? 0.16 * d.Light : 0.22)}\"/>");
                    }
                }
        }

        // The second pass paints the dots over the glow; White dots draw nothing and leave the
        // background showing.
        foreach (var d in dots)
            if (Fill(d, ref palette) is { } f)
            {
                var (cx, cy) = Center(d, pitch);
                sb.Append($"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"{F(Radius(d, full, pitch))}\" fill=\"{Hex(f)}\"/>");
            }

        return sb + "</svg>";

        // A body dot blends from Shade to Unlit by Smooth over Light 0 to 0.5, then towards Lit
        // tinted by Hot (up to 80%) by Smooth over 0.1 to 1.
        OkLab? Fill(MatrixDot d, ref MatrixPalette palette) => d.Kind switch
        {
            MatrixDotKind.Body => palette.Shade
                .Mixed(palette.Unlit, MatrixHead.Smooth(0, 0.5, d.Light))
                .Mixed(palette.Lit.Mixed(palette.Hot, d.Hot * 0.8), MatrixHead.Smooth(0.1, 1, d.Light)),
            MatrixDotKind.Hole => palette.Hole,
            MatrixDotKind.White => null,
            MatrixDotKind.Blush => palette.Blush,
            _ => palette.Pupil,
        };

        // Body dots scale full by 0.8 plus 0.2 times Smooth(0, 0.6, Light), while other kinds use
        // full as it is; the product times pitch is halved to give a radius.
        double Radius(MatrixDot d, double full, double pitch) =>
            pitch * (d.Kind == MatrixDotKind.Body ? full * (0.8 + 0.2 * MatrixHead.Smooth(0, 0.6, d.Light)) : full) / 2;

        (double x, double y) Center(MatrixDot d, double pitch) => ((d.Col + 0.5) * pitch, (d.Row + 0.5) * pitch);
    }
}

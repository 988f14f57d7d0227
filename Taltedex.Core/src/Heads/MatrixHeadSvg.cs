/*
 * Builds static SVG previews of a dot-matrix head and the colours they use. OkLab converts colours
 * between sRGB and a perceptual space, and it interpolates between them there. MatrixPalette.Make
 * derives each role colour from the design's single colour by clamping lightness and flooring
 * chroma, or uses neutral greys for mono designs. MatrixHeadSvg.Svg asks MatrixHead for dots,
 * colours each dot from the palette and writes circles on a 1024-unit canvas. In dark mode it
 * first draws a radial backdrop and translucent glow circles, so the glows sit underneath the
 * dots.
 */
using System;
using System.Globalization;
using System.Text;

namespace Taltedex.Core.Heads;

/// <summary>OkLab coordinates; the matrix palette is computed in this perceptual space.</summary>
public readonly record struct OkLab(double L, double A, double B)
{
    public static OkLab FromRgb(HeadRgb rgb)
    {
        // Undoes the sRGB transfer curve: the linear segment applies up to 0.04045, and the power
        // curve applies above it.
        static double Linear(double g) => g <= 0.04045 ? g / 12.92 : Math.Pow((g + 0.055) / 1.055, 2.4);
        double r = Linear(rgb.R / 255.0), g = Linear(rgb.G / 255.0), b = Linear(rgb.B / 255.0);
        // Each channel is the cube root of a weighted sum of linear RGB, as in the forward OkLab
        // transform.
        var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        return new OkLab(
            0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
            1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
            0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
    }

    /// <summary>
    /// Linear interpolation per coordinate, not clamped: t = 0 gives this colour, t = 1 gives o,
    /// and t = 0.5 gives the midpoint.
    /// </summary>
    public OkLab Mixed(OkLab o, double t) => new(L + (o.L - L) * t, A + (o.A - A) * t, B + (o.B - B) * t);

    public (double R, double G, double B) Rgb
    {
        get
        {
            // Re-applies the sRGB curve and clamps to [0, 1], so out-of-gamut OkLab values cannot
            // produce channels outside 0..255 later.
            static double Gamma(double g) => Math.Clamp(
                g <= 0.003_130_8 ? 12.92 * g : 1.055 * Math.Pow(g, 1 / 2.4) - 0.055, 0, 1);
            var l = L + 0.3963377774 * A + 0.2158037573 * B;
            var m = L - 0.1055613458 * A - 0.0638541728 * B;
            var s = L - 0.0894841775 * A - 1.2914855480 * B;
            // Cubes the values to undo the cube root taken in FromRgb.
            var (lc, mc, sc) = (l * l * l, m * m * m, s * s * s);
            return (Gamma(+4.0767416621 * lc - 3.3077115913 * mc + 0.2309699292 * sc),
                    Gamma(-1.2684380046 * lc + 2.6097574011 * mc - 0.3413193965 * sc),
                    Gamma(-0.0041960863 * lc - 0.7034186147 * mc + 1.7076147010 * sc));
        }
    }

    public HeadRgb ToRgb()
    {
        // For example, 0.5 gives 127.5, which rounds away from zero to 128; the clamp in Gamma
        // keeps results within 0..255.
        static uint C(double v) => (uint)Math.Round(v * 255, MidpointRounding.AwayFromZero);
        var (r, g, b) = Rgb;
        // Packs the channels as red in bits 16–23, green in 8–15 and blue in 0–7.
        return new HeadRgb(C(r) << 16 | C(g) << 8 | C(b));
    }
}

/// <summary>The matrix pane's colours.</summary>
public sealed record MatrixPalette(
    OkLab Lit, OkLab Hot, OkLab Unlit, OkLab Shade, OkLab Blush, OkLab Pupil, OkLab? Hole)
{
    /// <summary>Full colour: lightness clamped to a band, chroma raised to a floor. Dark lifts
    /// the body and leaves out the hole colour.</summary>
    public static MatrixPalette Make(MatrixDesign design, bool dark)
    {
        if (design.Mono)
        {
            return Mono(dark);
        }

        var c = OkLab.FromRgb(new HeadRgb(design.Color));
        // Lightness is held in [0.68, 0.80] for dark and [0.55, 0.64] for light; for example, L
        // 0.3 in light mode becomes 0.55.
        c = c with { L = dark ? Math.Min(Math.Max(c.L, 0.68), 0.80) : Math.Min(Math.Max(c.L, 0.55), 0.64) };
        var chroma = Math.Sqrt(c.A * c.A + c.B * c.B);
        // Near-grey colours (chroma ≤ 0.02) keep their hue untouched; scaling them would amplify
        // noise into a strong tint.
        if (chroma > 0.02)
        {
            var floor = Math.Max(chroma, 0.11);
            // Scales a and b by floor/chroma, keeping the hue angle; chroma 0.05 is multiplied by
            // 2.2 up to 0.11, while chroma above 0.11 is left unchanged.
            c = c with { A = c.A * floor / chroma, B = c.B * floor / chroma };
        }
        var hot = new OkLab(Math.Min(0.97, c.L + (dark ? 0.15 : 0.10)), c.A * 0.62, c.B * 0.62);
        var unlit = new OkLab(dark ? 0.56 : 0.72, c.A * 0.14, c.B * 0.14);
        var shade = new OkLab(dark ? 0.44 : 0.78, c.A * 0.06, c.B * 0.06);
        var hole = new OkLab(0.24, c.A * 0.18, c.B * 0.18);
        return new MatrixPalette(
            c, hot, unlit, shade,
            Blush: new OkLab(dark ? 0.76 : 0.70, 0.15, 0.02),
            Pupil: dark ? new OkLab(0.99, 0, 0) : new OkLab(0.22, c.A * 0.15, c.B * 0.15),
            Hole: dark ? null : hole);
    }

    /// <summary>
    /// Neutral greys (a = b = 0) are used for every role except Blush; dark mode inverts the
    /// lightness order.
    /// </summary>
    public static MatrixPalette Mono(bool dark) => new(
        Lit: new OkLab(dark ? 0.94 : 0.25, 0, 0),
        Hot: new OkLab(dark ? 1.0 : 0.36, 0, 0),
        Unlit: new OkLab(dark ? 0.50 : 0.80, 0, 0),
        Shade: new OkLab(dark ? 0.38 : 0.88, 0, 0),
        Blush: new OkLab(dark ? 0.76 : 0.70, 0.15, 0.02), // the ONE colour every design keeps
        Pupil: new OkLab(dark ? 0.99 : 0.20, 0, 0),
        Hole: null);
}

/// <summary>Still previews: the matrix pane's body and dots as one viewBox 1024 SVG document,
/// colours mixed from the palette in OkLab.</summary>
public static class MatrixHeadSvg
{
    /// <summary>The fill factor at a dot pitch.</summary>
    public static double Fill(double pitch)
    {
        // The argument reaches 0 at pitch 44/15 ≈ 2.93 and rises as pitch shrinks; pitch 1.6 gives
        // (44 − 24) / 22 ≈ 0.91.
        return 0.74 + 0.16 * MatrixHead.Smooth(0, 1, (44.0 - pitch * 15.0) / 22.0);
    }

    private static string Hex(OkLab c) => c.ToRgb().ToString();

    private static string F(double v)
    {
        // Invariant culture keeps '.' as the decimal separator, which SVG attribute values
        // require.
        return Math.Round(v, 2).ToString(CultureInfo.InvariantCulture);
    }

    public static string Svg(Head head, double pointSide, bool dark, MatrixPose? pose = null)
    {
        var design = MatrixDesign.Of(head);
        var palette = MatrixPalette.Make(design, dark);
        // Size in canvas units of one grid cell; dot centres and radii are scaled by it.
        var px = 1024.0 / MatrixHead.Grid;
        var dots = MatrixHead.Dots(design, pose ?? MatrixPose.Look);
        // The fill factor uses the on-screen pitch (pointSide per cell), not the canvas pitch px.
        var fill = Fill(pointSide / MatrixHead.Grid);
        var s = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1024 1024\">");
        if (dark)
        {
            var leds = MatrixHead.Leds(design);
            var box = MatrixHead.BoxOf(leds);
            // The backdrop centre is nudged sideways by Facing and upward from the LED box centre.
            var centre = new P((box.Cx + design.Facing * box.Hw * 0.1) * px, (box.Cy - box.Hh * 0.12) * px);
            // The radius is the centre's distance to the nearest canvas edge, so the gradient
            // fades out before any side.
            var radius = Math.Min(Math.Min(centre.X, 1024 - centre.X), Math.Min(centre.Y, 1024 - centre.Y));
            var light = Hex(palette.Lit);
            var a = design.Mono ? 0.12 : 0.20;
            s.Append($"<defs><radialGradient id=\"g\" gradientUnits=\"userSpaceOnUse\" cx=\"{F(centre.X)}\" cy=\"{F(centre.Y)}\" r=\"{F(radius)}\">" +
                     $"<stop offset=\"0\" stop-color=\"{light}\" stop-opacity=\"{F(a)}\"/><stop offset=\".55\" stop-color=\"{light}\" stop-opacity=\"{F(a * 0.45)}\"/>" +
                     $"<stop offset=\"1\" stop-color=\"{light}\" stop-opacity=\"0\"/></radialGradient></defs><rect width=\"1024\" height=\"1024\" fill=\"url(#g)\"/>");
            foreach (var dot in dots)
            {
                if (dot.Kind is MatrixDotKind.Hole or MatrixDotKind.White) continue;
                // Dim body dots get no glow, and the glow opacity for brighter body dots scales
                // with Light.
                if (dot.Kind == MatrixDotKind.Body && dot.Light <= 0.4) continue; // no halo behind it
                var glow = Color(dot, palette);
                if (glow == null) continue;
                var o = Center(dot, px);
                // The glow radius is capped at 0.62 px and at the distance to each canvas edge, so
                // the circles are not clipped.
                var r = Math.Min(Math.Min(px * 0.62, Math.Min(o.X, o.Y)), Math.Min(1024 - o.X, 1024 - o.Y));
                s.Append($"<circle cx=\"{F(o.X)}\" cy=\"{F(o.Y)}\" r=\"{F(r)}\" fill=\"{Hex(glow.Value)}\" fill-opacity=\"{F(dot.Kind == MatrixDotKind.Body ? 0.16 * dot.Light : 0.22)}\"/>");
            }
        }
        // The dots are drawn after the glows so they paint on top; dots with a null colour (White,
        // and Hole in dark mode) are skipped.
        foreach (var dot in dots)
        {
            var color = Color(dot, palette);
            if (color == null) continue;
            var o = Center(dot, px);
            s.Append($"<circle cx=\"{F(o.X)}\" cy=\"{F(o.Y)}\" r=\"{F(Size(dot, px, fill))}\" fill=\"{Hex(color.Value)}\"/>");
        }
        return s + "</svg>";
    }

    private static OkLab? Color(MatrixDot dot, MatrixPalette palette) => dot.Kind switch
    {
        MatrixDotKind.Body => palette.Shade.Mixed(palette.Unlit, MatrixHead.Smooth(0, 0.5, dot.Light))
            .Mixed(palette.Lit.Mixed(palette.Hot, dot.Hot * 0.8), MatrixHead.Smooth(0.1, 1, dot.Light)),
        MatrixDotKind.Hole => palette.Hole,
        MatrixDotKind.White => null,
        MatrixDotKind.Blush => palette.Blush,
        _ => palette.Pupil,
    };

    private static double Size(MatrixDot d, double pitch, double full) =>
        pitch * (d.Kind == MatrixDotKind.Body ? full * (0.8 + 0.2 * MatrixHead.Smooth(0, 0.6, d.Light)) : full) / 2;

    private static P Center(MatrixDot d, double px) => new((d.Col + 0.5) * px, (d.Row + 0.5) * px);
}

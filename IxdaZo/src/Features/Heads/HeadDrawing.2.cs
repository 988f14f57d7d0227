/*
 * Builds WinUI element trees that show a head picture in a fixed 1024-unit square, which a Viewbox
 * then scales to the requested side. Shape layouts become native Path elements: an optional
 * two-layer board, then a body outline and marks inside an inner canvas that the layout's
 * placement scales and shifts. SVG markup is loaded asynchronously into an SvgImageSource
 * rasterised at the shown pixel size, kept in a static cache shared by all calls, with an optional
 * text label laid over it. Path data strings go through the core SvgPath parser, and each parsed
 * segment is mapped to a WinUI segment type.
 */
using IxdaZo.Services;
using Taltedex.Core.Heads;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;

namespace IxdaZo.Features.Heads;

/// <summary>
/// Draws a <see cref="HeadPicture"/> into the native profile-picture
/// control — core-rendered shapes as native paths, or SVG markup in the
/// 1024-unit space.
/// </summary>
/// <remarks>
/// SVG markup is rasterised by WinUI's SvgImageSource at the size it is
/// shown at; a text glyph label is laid over it as a native TextBlock.
/// Shape art stays native.
/// </remarks>
public static class HeadDrawing
{
    /// <summary>
    /// Everything is drawn in 1024 units and the Uniform Viewbox scales it to side by side, so
    /// callers never see the inner space. A picture that is neither Shapes nor Svg yields an empty
    /// canvas.
    /// </summary>
    public static UIElement Draw(HeadPicture picture, double side, double scale)
    {
        var canvas = new Canvas { Width = 1024, Height = 1024 };
        switch (picture)
        {
            case HeadPicture.Shapes shapes:
                DrawShapes(canvas, shapes.Layout);
                break;
            // The raster size is side times scale, rounded up and at least 16: side 40 at scale
            // 1.5 gives 60 pixels, and side 5 at scale 1 gives 16. The Image is stretched over all
            // 1024 units, so this size only sets sharpness.
            case HeadPicture.Svg svg:
                canvas.Children.Add(new Image
                {
                    Width = 1024,
                    Height = 1024,
                    Stretch = Stretch.Fill,
                    Source = SvgSource(
                        svg.Markup,
                        Math.Max(16, (int)Math.Ceiling((side) * scale))),
                });
                // Added after the image, so the label paints on top of it.
                if (svg.Label is { } label)
                    canvas.Children.Add(Label(label));
                break;
        }
        return new Viewbox
        {
            Width = side, Height = side, Stretch = Stretch.Uniform,
            Child = canvas,
        };
    }

    private static void DrawShapes(Canvas canvas, ShapeHeadLayout layout)
    {
        // The board is two filled rounded squares. The first spans 0 to 1024 and the second spans
        // 54 to 970, drawn over it, so h1 shows as a 54-unit border around h2.
        if (layout.Board is (var h1, var h2))
        {
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = Geometry("M350 0h324c101 0 151 0 205 17 60 22 106 68 128 128 17 54 17 104 17 205v324c0 101 0 151-17 205-22 60-68 106-128 128-54 17-104 17-205 17h-324c-101 0-151 0-205-17-60-22-106-68-128-128-17-54-17-104-17-205v-324c0-101 0-151 17-205 22-60 68-106 128-128 54-17 104-17 205-17z"),
                Fill = Brush(h1),
            });
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = Geometry("M322 54h380c77 0 116 0 157 13 46 17 81 52 98 98 13 41 13 80 13 157v380c0 77 0 116-13 157-17 46-52 81-98 98-41 13-80 13-157 13h-380c-77 0-116 0-157-13-46-17-81-52-98-98-13-41-13-80-13-157v-380c0-77 0-116 13-157 17-46 52-81 98-98 41-13 80-13 157-13z"),
                Fill = Brush(h2),
            });
        }

        // The body and marks share their own canvas, so the placement moves them together and
        // leaves the board alone. With K 0.5 and Tx 256, x 0 lands at 256 and x 1024 at 768.
        var ox = new Canvas { Width = 1024, Height = 1024 };
        if (layout.Placement is { } placement)
            ox.RenderTransform = new MatrixTransform
            {
                // Scale about the origin, then carry it in.
                Matrix = new Matrix(placement.K, 0, 0, placement.K, placement.Tx, placement.Ty),
            };
        var rim = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Outline(layout),
            Fill = Brush(layout.Fill),
        };
        // The rim stroke is drawn only when a rim colour is set, and it is centred on the outline,
        // so 7 of its 14 units fall outside the fill.
        if (layout.Rim is { } rimFill)
        {
            rim.Stroke = Brush(rimFill);
            rim.StrokeThickness = 14;
        }
        ox.Children.Add(rim);
        // Child order is paint order, so Under marks sit over the body and Face marks sit over
        // both.
        foreach (var mark in layout.Under.Concat(layout.Face))
            ox.Children.Add(Mark(mark));
        canvas.Children.Add(ox);
    }

    /// <summary>The body outline as one closed figure of cubic segments.</summary>
    private static PathGeometry Outline(ShapeHeadLayout layout)
    {
        // Outline[0] gives the start point, and each Segments tuple adds one cubic to it. Closing
        // the figure joins the last point back to that start.
        var figure = new PathFigure
        {
            StartPoint = Pt(layout.Outline[0]),
            IsClosed = true,
            IsFilled = true,
        };
        foreach (var (a, b, c) in layout.Segments)
            figure.Segments.Add(new BezierSegment { Point1 = Pt(a), Point2 = Pt(b), Point3 = Pt(c) });
        var path = new PathGeometry();
        path.Figures.Add(figure);
        return path;
    }

    /// <summary>One part, as a native path with its style and transform.</summary>
    private static Microsoft.UI.Xaml.Shapes.Path Mark(HeadMark mark)
    {
        // The corner radius is clamped to between 0 and half the shorter side: width 40, height 10
        // and Rx 8 give 5. An unknown primitive becomes an empty geometry, which draws nothing.
        var style = mark.Style;
        // Rect corners are clamped as SVG does it.
        Geometry data = mark.Primitive switch
        {
            HeadPrimitive.PathData p => Geometry(p.D),
            HeadPrimitive.Rect r =>
                RoundedRect(r.X, r.Y, r.Width, r.Height,
                    Math.Max(0, Math.Min(r.Rx, Math.Min(r.Width / 2, r.Height / 2)))),
            HeadPrimitive.Circle c => new EllipseGeometry
            {
                Center = new Point(c.Cx, c.Cy), RadiusX = c.R, RadiusY = c.R,
            },
            HeadPrimitive.Ellipse e => new EllipseGeometry
            {
                Center = new Point(e.Cx, e.Cy), RadiusX = e.Rx, RadiusY = e.Ry,
            },
            _ => new PathGeometry(),
        };

        // Element opacity multiplies with the separate fill and stroke alphas below.
        var path = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = data,
            Opacity = style.Opacity,
        };
        if (style.Fill is { } fill)
            path.Fill = Brush(fill, style.FillOpacity);
        // A stroke needs both a colour and a positive width. Caps apply to both ends, and any join
        // that is not round is mitred.
        if (style.Stroke is { } stroke && style.StrokeWidth > 0)
        {
            path.Stroke = Brush(stroke, style.StrokeOpacity);
            path.StrokeThickness = style.StrokeWidth;
            var cap = style.RoundCap ? PenLineCap.Round : PenLineCap.Flat;
            path.StrokeStartLineCap = cap;
            path.StrokeEndLineCap = cap;
            path.StrokeLineJoin = style.RoundJoin ? PenLineJoin.Round : PenLineJoin.Miter;
        }
        // A mark with no transforms keeps its identity transform. Otherwise its combined matrix is
        // copied entry by entry in the same order.
        if (mark.Transform.Count > 0)
        {
            var m = mark.Matrix;
            path.RenderTransform = new MatrixTransform
            {
                Matrix = new Matrix(m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY),
            };
        }
        return path;
    }

    /// <summary>
    /// Convert SVG path data into WinUI geometry, keeping the full path
    /// vocabulary including arcs.
    /// </summary>
    public static PathGeometry Geometry(string d)
    {
        // Each parsed figure becomes a filled PathFigure, closed only where the parser marked it
        // closed.
        var geometry = new PathGeometry();
        foreach (var fig in Taltedex.Core.Heads.SvgPath.Parse(d))
        {
            var figure = new PathFigure
            {
                StartPoint = Pt(fig.Start),
                IsClosed = fig.Closed,
                IsFilled = true,
            };
            // Segments map one-to-one, with the sweep flag set meaning Clockwise. Any unrecognised
            // segment becomes a line back to the figure's start.
            foreach (var seg in fig.Segments)
                figure.Segments.Add(seg switch
                {
                    SvgSegment.Line l => new LineSegment { Point = Pt(l.To) },
                    SvgSegment.Cubic c => new BezierSegment
                    {
                        Point1 = Pt(c.C1), Point2 = Pt(c.C2), Point3 = Pt(c.To),
                    },
                    SvgSegment.Quad q => new QuadraticBezierSegment
                    {
                        Point1 = Pt(q.C), Point2 = Pt(q.To),
                    },
                    // A degenerate (zero-radius) arc is a straight line, as SVG
                    // specifies.
                    SvgSegment.Arc arc when arc.Rx == 0 || arc.Ry == 0 =>
                        new LineSegment { Point = Pt(arc.To) },
                    SvgSegment.Arc arc => new ArcSegment
                    {
                        Point = Pt(arc.To), Size = new Size(arc.Rx, arc.Ry),
                        RotationAngle = arc.Rotation, IsLargeArc = arc.Large,
                        SweepDirection = arc.Sweep
                            ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                    },
                    _ => new LineSegment { Point = figure.StartPoint },
                });
            geometry.Figures.Add(figure);
        }
        return geometry;
    }

    private static PathGeometry RoundedRect(
        double x, double y, double w, double h, double r)
    {
        // The figure is traced clockwise from the end of the top-left corner. For x 0, y 0, w 100,
        // h 50 and r 10 it starts at (10,0), runs to (90,0) and arcs to (100,10). With r 0 every
        // arc is skipped and four lines make a plain rectangle.
        var figure = new PathFigure { StartPoint = new Point(x + r, y), IsClosed = true, IsFilled = true };
        void Line(double px, double py) => figure.Segments.Add(new LineSegment { Point = new Point(px, py) });
        void Arc(double px, double py) => figure.Segments.Add(new ArcSegment
        {
            Point = new Point(px, py), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise,
        });
        Line(x + w - r, y);
        if (r > 0) Arc(x + w, y + r);
        Line(x + w, y + h - r);
        if (r > 0) Arc(x + w - r, y + h);
        Line(x + r, y + h);
        if (r > 0) Arc(x, y + h - r);
        Line(x, y + r);
        if (r > 0) Arc(x + r, y);
        var path = new PathGeometry();
        path.Figures.Add(figure);
        return path;
    }

    private static Point Pt(P p) => new(p.X, p.Y);

    /// <summary>
    /// Alpha is clamped to 0..1 and scaled to a byte, so 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    public static Color ColorOf(HeadRgb rgb, double alpha = 1.0) =>
        Color.FromArgb(
            (byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255),
            rgb.R, rgb.G, rgb.B);

    public static SolidColorBrush Brush(HeadRgb rgb, double alpha = 1.0) => new(ColorOf(rgb, alpha));

    /// <summary>A #RGB or #RRGGBB string, for the few non-core callers.</summary>
    public static Color ColorOf(string hex)
    {
        // A three-digit form doubles each digit, so "#abc" becomes "aabbcc". Text that fails to
        // parse as hex gives opaque black.
        var h = hex.TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        if (!uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v))
            return Color.FromArgb(255, 0, 0, 0);
        return ColorOf(new HeadRgb(v));
    }

    /// <summary>Rasterised sources by pixel size and markup; cleared once
    /// the cache grows past 600 entries.</summary>
    private static readonly Dictionary<string, SvgImageSource> Sources = new();

    private static SvgImageSource SvgSource(string markup, int pixels)
    {
        // The same markup at the same pixel size reuses one source and its raster, while a new
        // size gets its own entry.
        var key = $"{pixels}|{markup.GetHashCode()}|{markup.Length}";
        if (Sources.TryGetValue(key, out var cached)) return cached;
        // Past 600 entries the whole dictionary is emptied and nothing is evicted one by one.
        // Images already showing a source keep their own reference to it.
        if (Sources.Count > 600) Sources.Clear();
        var source = new SvgImageSource
        {
            RasterizePixelWidth = pixels,
            RasterizePixelHeight = pixels,
        };
        Sources[key] = source;
        // The source is returned before it has loaded, and the Image shows the art once
        // SetSourceAsync completes. LoadAsync logs its own failures, so nothing awaits it.
        _ = LoadAsync(source, markup);
        return source;
    }

    private static async Task LoadAsync(SvgImageSource source, string markup)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            // Detaching the stream before the writer is disposed keeps the in-memory stream open.
            // Seek(0) then rewinds it, so the source reads the markup from the start.
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteString(markup);
                await writer.StoreAsync();
                await writer.FlushAsync();
                writer.DetachStream();
            }
            stream.Seek(0);
            var status = await source.SetSourceAsync(stream);
            // A failed status is logged and not thrown, and the Image then stays blank.
            if (status != SvgImageSourceLoadStatus.Success)
                AppLog.Note("heads", $"svg head: {status}");
        }
        catch (Exception ex)
        {
            AppLog.Error("heads", ex);
        }
    }

    /// <summary>
    /// The Grid matches the 1024 canvas so the text centres in it, and the translate then moves it
    /// by CentreY minus 512: CentreY 600 moves it down 88 units.
    /// </summary>
    private static UIElement Label(ThemeHeadSvg.GlyphLabel label) => new Grid
    {
        Width = 1024,
        Height = 1024,
        Children =
        {
            new TextBlock
            {
                // Font size is scaled by 0.8, so 100 becomes 80. Bold labels also get -24
                // character spacing, in thousandths of an em, and the Emoji flag picks the emoji
                // font.
                Text = label.Text,
                FontSize = label.FontSize * 0.8,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(ColorOf(label.Fill)),
                FontWeight = label.Bold ? Microsoft.UI.Text.FontWeights.ExtraBold : Microsoft.UI.Text.FontWeights.Normal,
                CharacterSpacing = label.Bold ? -24 : 0,
                FontFamily = new FontFamily(label.Emoji ? "Segoe UI Emoji" : "Segoe UI Variable Display, Segoe UI"),
            },
        },
        // Center a 1024-space text block inside a 1024-space Grid scaled
        // once by the enclosing Viewbox, then shift it to the label's centre.
        RenderTransform = new TranslateTransform { Y = label.CentreY - 512 },
    };
}

/*
 * Builds WinUI element trees for avatar heads on a fixed 1024-unit canvas, which a Viewbox then
 * scales uniformly to the requested side. A HeadPicture is either a shape layout or SVG markup.
 * Shape layouts become Path elements through Outline, Mark and Geometry. SVG markup is shown in an
 * Image whose source comes from the SvgSource cache and is filled asynchronously by LoadAsync.
 * Draw returns one flat tree; DrawLayered chooses the picture through HeadPicture.For and also
 * returns the transforms and overlay that the caller animates.
 */
using Taltedex.Core.Heads;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;

using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace IxdaZo.Features.Heads;

/// <summary>Turns the typed head layout into WinUI.</summary>
public static class HeadDrawing
{
    /// <summary>
    /// Path data parsed through Geometry and filled with the board's outer colour; it is added
    /// before InnerSquircle, which is filled with the inner colour, so the inner path paints over it.
    /// </summary>
    private const string Squircle = "M350 0h324c101 0 151 0 205 17 60 22 106 68 128 128 17 54 17 104 17 205v324c0 101 0 151-17 205-22 60-68 106-128 128-54 17-104 17-205 17h-324c-101 0-151 0-205-17-60-22-106-68-128-128-17-54-17-104-17-205v-324c0-101 0-151 17-205 22-60 68-106 128-128 54-17 104-17 205-17z";

    private const string InnerSquircle = "M322 54h380c77 0 116 0 157 13 46 17 81 52 98 98 13 41 13 80 13 157v380c0 77 0 116-13 157-17 46-52 81-98 98-41 13-80 13-157 13h-380c-77 0-116 0-157-13-46-17-81-52-98-98-13-41-13-80-13-157v-380c0-77 0-116 13-157 17-46 52-81 98-98 41-13 80-13 157-13z";

    /// <summary>Rasterised on first sight and kept: an SVG re-parsed on every poller tick
    /// would burn CPU.</summary>
    private static readonly Dictionary<string, SvgImageSource> Sources = new();

    /// <summary>
    /// The raster size is the on-screen pixel count, side times scale, rounded up and never below
    /// 16. For example, side 48 at scale 1.25 gives 60, and side 10 at scale 1 gives 16. Every
    /// layer is laid out in 1024 units whatever the side.
    /// </summary>
    public static UIElement Draw(HeadPicture picture, double side, double scale)
    {
        // All geometry, images and labels use 1024-unit coordinates; only the Viewbox below maps
        // them to the requested side.
        var canvas = new Canvas { Width = 1024, Height = 1024 };
        switch (picture)
        {
            case HeadPicture.Shapes shapes:
                DrawShapes(canvas, shapes.Layout);
                break;

            case HeadPicture.Svg themed:
                canvas.Children.Add(new Image
                {
                    Width = 1024,
                    Height = 1024,
                    Stretch = Stretch.Fill,
                    Source = SvgSource(themed.Markup, Math.Max(16, (int)Math.Ceiling(side * scale))),
                });
                // The glyph label is added after the image, so it draws on top of it.
                if (themed.Label is { } label)
                {
                    canvas.Children.Add(Label(label));
                }
                break;
        }

        // Uniform stretch on a square child keeps the 1024 canvas square at any side.
        return new Viewbox { Width = side, Height = side, Stretch = Stretch.Uniform, Child = canvas };
    }

    /// <summary>Shapes and Svg heads become layers about one centre, so the avatar can
    /// move and blink. The Glint overlay waits above them on the filter theme; the others
    /// leave it null.</summary>
    internal sealed class LayeredHead
    {
        /// <summary>
        /// Always a Viewbox that wraps the whole head; it is the only element meant to be placed in
        /// the tree.
        /// </summary>
        public required UIElement Root { get; init; }
        /// <summary>
        /// Always present, even when neither picture case matched and the body is empty.
        /// </summary>
        public required CompositeTransform BodyTransform { get; init; }
        /// <summary>
        /// Set only for shape heads; it moves the face marks independently of the rim and the Under
        /// marks.
        /// </summary>
        public CompositeTransform? EyesTransform { get; init; }
        /// <summary>
        /// Set only for SVG heads on the EmojiFilter theme, and it is the same Image that shows the
        /// markup.
        /// </summary>
        public Image? MatrixImage { get; init; }
        public CompositeTransform? GlintTransform { get; init; }
        /// <summary>
        /// Starts fully transparent, so it stays invisible until the caller animates its opacity.
        /// </summary>
        public FrameworkElement? GlintOverlay { get; init; }
    }

    internal static LayeredHead DrawLayered(Taltedex.Core.Heads.Head head, double side, double scale, bool? dark)
    {
        var canvas = new Canvas { Width = 1024, Height = 1024 };
        var bodyTr = new CompositeTransform();
        // Origin (0.5, 0.94) puts the body's pivot at about (512, 963) in canvas units, near the
        // bottom centre, so body scaling and rotation hinge there.
        var body = new Canvas { Width = 1024, Height = 1024, RenderTransformOrigin = new Point(0.5, 0.94), RenderTransform = bodyTr };
        CompositeTransform? eyesTr = null;
        Image? matrixImage = null;
        CompositeTransform? glintTr = null;
        FrameworkElement? glintLayer = null;
        switch (HeadPicture.For(head, side, dark))
        {
            // The board is added to the outer canvas rather than to body, so BodyTransform never
            // moves it.
            case HeadPicture.Shapes { Layout: var layout }:
                if (layout.Board is { } board)
                {
                    canvas.Children.Add(new Path { Data = Geometry(Squircle), Fill = Brush(board.Outer) });
                    canvas.Children.Add(new Path { Data = Geometry(InnerSquircle), Fill = Brush(board.Face) });
                }
                var flatten = new Canvas { Width = 1024, Height = 1024 };
                if (layout.Placement is { } placement)
                {
                    // Uniform scale K followed by offset (Tx, Ty). Rim, Under marks and face all
                    // sit inside flatten, so they share this placement.
                    flatten.RenderTransform = new MatrixTransform { Matrix = new Matrix(placement.K, 0, 0, placement.K, placement.Tx, placement.Ty) };
                }
                var rim = new Path { Data = Outline(layout), Fill = Brush(layout.Fill) };
                if (layout.Rim is { } rimRgb)
                {
                    rim.Stroke = Brush(rimRgb);
                    rim.StrokeThickness = 14;
                }
                flatten.Children.Add(rim);
                foreach (var mark in layout.Under)
                {
                    flatten.Children.Add(Mark(mark));
                }
                // Unlike Draw, the Face marks go into their own canvas above the Under marks, so
                // EyesTransform can move or scale them alone.
                eyesTr = new CompositeTransform();
                var face = new Canvas
                {
                    Width = 1024,
                    Height = 1024,
                    RenderTransformOrigin = new Point(
                        Math.Clamp(layout.FaceCentre.X / 1024, 0.1, 0.9),
                        Math.Clamp(layout.FaceCentre.Y / 1024, 0.1, 0.9)),
                    RenderTransform = eyesTr,
                };
                foreach (var mark in layout.Face)
                {
                    face.Children.Add(Mark(mark));
                }
                flatten.Children.Add(face);
                body.Children.Add(flatten);
                break;

            case HeadPicture.Svg themed:
                var raster = Math.Max(16, (int)Math.Ceiling(side * scale));
                var image = new Image
                {
                    Width = 1024, Height = 1024, Stretch = Stretch.Fill,
                    Source = SvgSource(themed.Markup, raster),
                };
                body.Children.Add(image);
                if (themed.Label is { } svgLabel)
                {
                    body.Children.Add(Label(svgLabel));
                }
                // Only this theme gets the image handle and the glint overlay; other SVG heads
                // leave all three null.
                if (head.Theme == Taltedex.Core.Heads.HeadTheme.Matrix)
                {
                    matrixImage = image;
                    glintTr = new CompositeTransform();
                    // Alpha at the gradient peak: 92 when dark is true, and 62 when it is false or
                    // null.
                    var peak = dark == true ? (byte)92 : (byte)62;
                    // The gradient runs diagonally from top-left to bottom-right: transparent,
                    // white at the peak alpha at 0.45, then transparent again.
                    var sweep = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(1, 1),
                    };
                    sweep.GradientStops.Add(new GradientStop { Color = Color.FromArgb(0, 255, 255, 255), Offset = 0 });
                    sweep.GradientStops.Add(new GradientStop { Color = Color.FromArgb(peak, 255, 255, 255), Offset = 0.45 });
                    sweep.GradientStops.Add(new GradientStop { Color = Color.FromArgb(0, 255, 255, 255), Offset = 1 });
                    // No Canvas position is set, so the ellipse sits at the body's top-left corner
                    // until GlintTransform moves it. Turning off hit testing lets pointer input
                    // reach the head underneath.
                    glintLayer = new Ellipse
                    {
                        Width = 560,
                        Height = 560,
                        Fill = sweep,
                        Opacity = 0,
                        IsHitTestVisible = false,
                        RenderTransform = glintTr,
                    };
                    body.Children.Add(glintLayer);
                }
                break;
        }
        canvas.Children.Add(body);
        return new LayeredHead
        {
            Root = new Viewbox { Width = side, Height = side, Stretch = Stretch.Uniform, Child = canvas },
            BodyTransform = bodyTr,
            EyesTransform = eyesTr,
            MatrixImage = matrixImage,
            GlintTransform = glintTr,
            GlintOverlay = glintLayer,
        };
    }

    /// <summary>
    /// Flat version of the shape case in DrawLayered. The rim, Under marks and Face marks all share
    /// one canvas and one placement transform, and nothing gets its own transform.
    /// </summary>
    private static void DrawShapes(Canvas canvas, ShapeHeadLayout layout)
    {
        if (layout.Board is { } board)
        {
            canvas.Children.Add(new Path { Data = Geometry(Squircle), Fill = Brush(board.Outer) });
            canvas.Children.Add(new Path { Data = Geometry(InnerSquircle), Fill = Brush(board.Face) });
        }

        var face = new Canvas { Width = 1024, Height = 1024 };
        if (layout.Placement is { } placement)
        {
            face.RenderTransform = new MatrixTransform
            {
                Matrix = new Matrix(placement.K, 0, 0, placement.K, placement.Tx, placement.Ty),
            };
        }

        var rim = new Path { Data = Outline(layout), Fill = Brush(layout.Fill) };
        if (layout.Rim is { } rimRgb)
        {
            rim.Stroke = Brush(rimRgb);
            rim.StrokeThickness = 14;
        }
        face.Children.Add(rim);
        // Under marks come first, so the Face marks paint over them.
        foreach (var mark in layout.Under.Concat(layout.Face))
        {
            face.Children.Add(Mark(mark));
        }
        canvas.Children.Add(face);
    }

    /// <summary>
    /// The figure starts at the first Outline point and then follows Segments as cubic Béziers, so
    /// Outline must hold at least one point. IsClosed adds the closing edge back to the start.
    /// </summary>
    private static PathGeometry Outline(ShapeHeadLayout layout)
    {
        var figure = new PathFigure { StartPoint = Pt(layout.Outline[0]), IsClosed = true, IsFilled = true };
        foreach (var (c1, c2, to) in layout.Segments)
        {
            figure.Segments.Add(new BezierSegment { Point1 = Pt(c1), Point2 = Pt(c2), Point3 = Pt(to) });
        }
        var path = new PathGeometry();
        path.Figures.Add(figure);
        return path;
    }

    private static Path Mark(HeadMark mark)
    {
        var style = mark.Style;
        // The rectangle corner radius is held between zero and half the shorter side. For example,
        // Rx 30 on a 40 × 100 rect gives 20, and a negative Rx gives 0. An unknown primitive
        // becomes an empty geometry that draws nothing.
        Geometry data = mark.Primitive switch
        {
            HeadPrimitive.PathData p => Geometry(p.D),
            HeadPrimitive.Rect r => RoundedRect(r.X, r.Y, r.Width, r.Height,
                Math.Max(0, Math.Min(r.Rx, Math.Min(r.Width / 2, r.Height / 2)))),
            HeadPrimitive.Circle c => new EllipseGeometry { Center = new Point(c.Cx, c.Cy), RadiusX = c.R, RadiusY = c.R },
            HeadPrimitive.Ellipse e => new EllipseGeometry { Center = new Point(e.Cx, e.Cy), RadiusX = e.Rx, RadiusY = e.Ry },
            _ => new PathGeometry(),
        };
        // Style.Opacity fades the whole mark, while FillOpacity and StrokeOpacity go into the
        // brush alpha, so the two multiply.
        var path = new Path { Data = data, Opacity = style.Opacity };
        if (style.Fill is { } fill)
        {
            path.Fill = Brush(fill, style.FillOpacity);
        }
        // A stroke is applied only when a colour is set and the width is positive; otherwise caps
        // and joins are left at their defaults.
        if (style.Stroke is { } stroke && style.StrokeWidth > 0)
        {
            path.Stroke = Brush(stroke, style.StrokeOpacity);
            path.StrokeThickness = style.StrokeWidth;
            var cap = style.RoundCap ? PenLineCap.Round : PenLineCap.Flat;
            path.StrokeStartLineCap = cap;
            path.StrokeEndLineCap = cap;
            path.StrokeLineJoin = style.RoundJoin ? PenLineJoin.Round : PenLineJoin.Miter;
        }
        // Marks with no transform entries get no RenderTransform. Otherwise the precomputed Matrix
        // is copied field by field in WinUI's (M11, M12, M21, M22, OffsetX, OffsetY) order.
        if (mark.Transform.Count > 0)
        {
            var m = mark.Matrix;
            path.RenderTransform = new MatrixTransform { Matrix = new Matrix(m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY) };
        }
        return path;
    }

    /// <summary>XAML path markup is the SVG 'd' grammar; WinUI 3's PathGeometry parser is not
    /// complete about it, so the figures are built in code from the parsed path.</summary>
    public static PathGeometry Geometry(string d)
    {
        var geometry = new PathGeometry();
        foreach (var contour in SvgPath.Parse(d))
        {
            // Each parsed contour becomes its own filled figure, and only contours marked closed
            // get the closing edge.
            var figure = new PathFigure { StartPoint = Pt(contour.Start), IsClosed = contour.Closed, IsFilled = true };
            foreach (var segment in contour.Segments)
            {
                // Following the SVG path rules, an arc with a zero radius on either axis is drawn
                // as a straight line to its end point. Sweep flag true maps to Clockwise. An
                // unrecognised segment draws a line back to the figure start.
                PathSegment piece = segment switch
                {
                    SvgSegment.Line l => new LineSegment { Point = Pt(l.To) },
                    SvgSegment.Cubic c => new BezierSegment { Point1 = Pt(c.C1), Point2 = Pt(c.C2), Point3 = Pt(c.To) },
                    SvgSegment.Quad q => new QuadraticBezierSegment { Point1 = Pt(q.C), Point2 = Pt(q.To) },
                    SvgSegment.Arc { Rx: 0 } a => new LineSegment { Point = Pt(a.To) },
                    SvgSegment.Arc { Ry: 0 } a => new LineSegment { Point = Pt(a.To) },
                    SvgSegment.Arc a => new ArcSegment
                    {
                        Point = Pt(a.To),
                        Size = new Size(a.Rx, a.Ry),
                        RotationAngle = a.Rotation,
                        IsLargeArc = a.Large,
                        SweepDirection = a.Sweep ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                    },
                    _ => new LineSegment { Point = figure.StartPoint },
                };
                figure.Segments.Add(piece);
            }
            geometry.Figures.Add(figure);
        }
        return geometry;
    }

    private static PathGeometry RoundedRect(double x, double y, double w, double h, double r)
    {
        // The outline runs clockwise from just right of the top-left corner: top edge, top-right
        // corner, right edge, and so on. With r = 0 the arcs are skipped and each line ends
        // exactly on a corner, giving a sharp rectangle.
        var figure = new PathFigure { StartPoint = new Point(x + r, y), IsClosed = true, IsFilled = true };
        void Line(double px, double py) => figure.Segments.Add(new LineSegment { Point = new Point(px, py) });
        // Each corner arc has radius r and IsLargeArc left false, so it is a quarter circle
        // joining the two edge endpoints.
        void Arc(double px, double py) => figure.Segments.Add(new ArcSegment { Point = new Point(px, py), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
        Line(x + w - r, y);
        if (r > 0) Arc(x + w, y + r);
        Line(x + w, y + h - r);
        if (r > 0) Arc(x + w - r, y + h);
        Line(x + r, y + h);
        if (r > 0) Arc(x, y + h - r);
        Line(x, y + r);
        if (r > 0) Arc(x + r, y);
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private static Point Pt(P p) => new(p.X, p.Y);

    /// <summary>
    /// Alpha is clamped to 0–1 and then scaled to a byte. For example, 0.5 gives Math.Round(127.5)
    /// = 128, and 2 gives 255.
    /// </summary>
    public static Color ColorOf(HeadRgb rgb, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), rgb.R, rgb.G, rgb.B);

    public static SolidColorBrush Brush(HeadRgb rgb, double alpha = 1) =>
        new(ColorOf(rgb, alpha));

    /// <summary>#RGB or #RRGGBB, opaque; black when the value is unreadable.</summary>
    public static Color ColorOf(string hex)
    {
        // A three-digit value is doubled character by character, so "#abc" becomes "aabbcc" before
        // parsing. Anything that fails hex parsing falls back to opaque black.
        var s = hex.TrimStart('#');
        if (s.Length == 3)
        {
            s = string.Concat(s.Select(c => $"{c}{c}"));
        }
        return uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v)
            ? ColorOf(new HeadRgb(v))
            : Color.FromArgb(255, 0, 0, 0);
    }

    private static async Task LoadAsync(SvgImageSource source, string markup)
    {
        try
        {
            // The markup is written into an in-memory stream because SetSourceAsync reads SVG from
            // a stream, not from a string.
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteString(markup);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching keeps the stream open when the writer is disposed at the end of this
                // block.
                writer.DetachStream();
            }
            // The write left the position at the end, so it goes back to zero for SetSourceAsync
            // to read from the start.
            stream.Seek(0);
            var loaded = await source.SetSourceAsync(stream);
            // Failed loads and exceptions are only logged, never rethrown. The source keeps its
            // empty state, so the image shows nothing.
            if (loaded != SvgImageSourceLoadStatus.Success)
            {
                Services.AppLog.Note("heads", $"svg head: {loaded}");
            }
        }
        catch (Exception e)
        {
            Services.AppLog.Error("heads", e);
        }
    }

    /// <summary>Created lazily and cached by (markup, pixels): SVG parse + rasterise is not
    /// free, and many heads do not each get to redo it every poll tick. The cache clears
    /// outright past 600 entries rather than threading an LRU through a view.</summary>
    internal static SvgImageSource SvgSource(string markup, int pixels)
    {
        // The key combines pixel size, string hash and length, so the same markup at two raster
        // sizes gets two entries. Sources has no lock, so calls are expected on a single thread.
        var key = $"{pixels}|{markup.GetHashCode()}|{markup.Length}";
        if (Sources.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // The check runs before the insert, so the cache holds up to 601 entries, and the next new
        // key clears it. Images already holding a cleared source keep showing it.
        if (Sources.Count > 600)
        {
            Sources.Clear();
        }
        var source = new SvgImageSource { RasterizePixelWidth = pixels, RasterizePixelHeight = pixels };
        Sources[key] = source;
        // The load is not awaited, so the source is returned empty and fills in once LoadAsync
        // finishes. Concurrent lookups for the same key reuse it in the meantime.
        _ = LoadAsync(source, markup);
        return source;
    }

    /// <summary>Emoji heads place their glyph from a label record: scaled 0.8 on view-box
    /// coordinates.</summary>
    private static UIElement Label(ThemeHeadSvg.GlyphLabel label) => new Grid
    {
        Width = 1024,
        Height = 1024,
        Children =
        {
            new TextBlock
            {
                // The 1024 grid centres the text, and the Y translation moves that centre to
                // CentreY. For example, CentreY 600 shifts it 88 units down. Bold labels use
                // ExtraBold with spacing tightened by 24 thousandths of an em.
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
        RenderTransform = new TranslateTransform { Y = label.CentreY - 512 },
    };
}

/*
 * Defines the shared annotation vocabulary for image attachments. It provides drawing tools and
 * colors with string, title, glyph and RGBA mappings. Points are stored as unit-clamped fractions
 * of the canvas. Strokes and numbered note pins are records, and each gets a fresh GUID id when
 * built through the shorter constructor.
 */
namespace Taltedex.Core.Attachments;

/// <summary>Shared drawing-markup vocabulary (platform-agnostic).</summary>

public enum ImageMarkupTool
{
    Pen,
    Highlighter,
    Arrow,
    Box,
    Pin,
}

public static class ImageMarkupTools
{
    /// <summary>
    /// Lists every tool in declaration order; Raw, Title and Glyph cover exactly these values.
    /// </summary>
    public static readonly ImageMarkupTool[] All =
    {
        ImageMarkupTool.Pen,
        ImageMarkupTool.Highlighter,
        ImageMarkupTool.Arrow,
        ImageMarkupTool.Box,
        ImageMarkupTool.Pin,
    };

    /// <summary>
    /// Each tool maps to a lowercase key. Any value outside the enum, such as a cast integer, falls
    /// back to the pen's key, as Title and Glyph also do.
    /// </summary>
    public static string Raw(this ImageMarkupTool tool) => tool switch
    {
        ImageMarkupTool.Pen => "pen",
        ImageMarkupTool.Highlighter => "highlighter",
        ImageMarkupTool.Arrow => "arrow",
        ImageMarkupTool.Box => "box",
        ImageMarkupTool.Pin => "pin",
        _ => "pen",
    };

    /// <summary>
    /// Display names match the enum except Pin, which is shown as "Pin Note".
    /// </summary>
    public static string Title(this ImageMarkupTool tool) => tool switch
    {
        ImageMarkupTool.Pen => "Pen",
        ImageMarkupTool.Highlighter => "Highlighter",
        ImageMarkupTool.Arrow => "Arrow",
        ImageMarkupTool.Box => "Box",
        ImageMarkupTool.Pin => "Pin Note",
        _ => "Pen",
    };

    /// <summary>
    /// Each tool maps to a single-character glyph string, and unknown values reuse the pen glyph.
    /// </summary>
    public static string Glyph(this ImageMarkupTool tool) => tool switch
    {
        ImageMarkupTool.Pen => "\uEE56",
        ImageMarkupTool.Highlighter => "\uE7E6",
        ImageMarkupTool.Arrow => "\uE72A",
        ImageMarkupTool.Box => "\uE739",
        ImageMarkupTool.Pin => "\uE718",
        _ => "\uEE56",
    };

    /// <summary>Default stroke weight as fraction of the long image edge.</summary>
    public static double DefaultWidthRatio(this ImageMarkupTool tool) => tool switch
    {
        ImageMarkupTool.Highlighter => 0.036,
        ImageMarkupTool.Arrow or ImageMarkupTool.Box => 0.011,
        _ => 0.01,
    };
}

/// <summary>Cross-platform color picks.</summary>
public enum ImageMarkupColor
{
    Red,
    Yellow,
    Blue,
    Green,
    White,
    Black,
}

public static class ImageMarkupColors
{
    public static readonly ImageMarkupColor[] All =
    {
        ImageMarkupColor.Red,
        ImageMarkupColor.Yellow,
        ImageMarkupColor.Blue,
        ImageMarkupColor.Green,
        ImageMarkupColor.White,
        ImageMarkupColor.Black,
    };

    /// <summary>
    /// Unknown color values fall back to red here, as they do in Title and Rgba.
    /// </summary>
    public static string Raw(this ImageMarkupColor color) => color switch
    {
        ImageMarkupColor.Red => "red",
        ImageMarkupColor.Yellow => "yellow",
        ImageMarkupColor.Blue => "blue",
        ImageMarkupColor.Green => "green",
        ImageMarkupColor.White => "white",
        ImageMarkupColor.Black => "black",
        _ => "red",
    };

    public static string Title(this ImageMarkupColor color) => color switch
    {
        ImageMarkupColor.Red => "Red",
        ImageMarkupColor.Yellow => "Yellow",
        ImageMarkupColor.Blue => "Blue",
        ImageMarkupColor.Green => "Green",
        ImageMarkupColor.White => "White",
        ImageMarkupColor.Black => "Black",
        _ => "Red",
    };

    /// <summary>
    /// Components run from 0 to 1, and every color is fully opaque; translucency is applied only
    /// through the opacity argument of Bytes.
    /// </summary>
    public static (double R, double G, double B, double A) Rgba(this ImageMarkupColor color) => color switch
    {
        ImageMarkupColor.Red => (0.96, 0.24, 0.22, 1.0),
        ImageMarkupColor.Yellow => (0.99, 0.80, 0.08, 1.0),
        ImageMarkupColor.Blue => (0.14, 0.52, 0.98, 1.0),
        ImageMarkupColor.Green => (0.18, 0.78, 0.35, 1.0),
        ImageMarkupColor.White => (1.0, 1.0, 1.0, 1.0),
        ImageMarkupColor.Black => (0.08, 0.08, 0.10, 1.0),
        _ => (0.96, 0.24, 0.22, 1.0),
    };

    /// <summary>RGBA byte tuple (opacity folded into alpha).</summary>
    public static (byte R, byte G, byte B, byte A) Bytes(this ImageMarkupColor color, double opacity = 1.0)
    {
        // For example, Red at opacity 0.38 gives R = round(0.96·255) = 245 and A = round(0.38·255)
        // = 97. Because of the clamp, an opacity above 1 still yields 255.
        var (r, g, b, a) = color.Rgba();
        return (
            (byte)Math.Round(Math.Clamp(r, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(g, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(b, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(a * opacity, 0, 1) * 255));
    }
}

/// <summary>Normalized 0…1 canvas coordinate — resolution independent for export.</summary>
public readonly record struct ImageMarkupPoint
{
    public double X { get; }

    public double Y { get; }

    /// <summary>
    /// Both coordinates are clamped on construction, so every instance lies in the unit square.
    /// </summary>
    public ImageMarkupPoint(double x, double y)
    {
        X = ClampUnit(x);
        Y = ClampUnit(y);
    }

    private static double ClampUnit(double v)
    {
        // NaN and infinities are mapped explicitly before Math.Clamp: NaN becomes 0, positive
        // infinity 1 and negative infinity 0.
        if (double.IsNaN(v)) return 0;
        if (double.IsPositiveInfinity(v)) return 1;
        if (double.IsNegativeInfinity(v)) return 0;
        return Math.Clamp(v, 0, 1);
    }

    /// <summary>
    /// Dividing by at least 1 avoids division by zero. For example, (50, 30) on a 200×100 canvas
    /// becomes (0.25, 0.3), and a zero-width canvas divides by 1 before clamping.
    /// </summary>
    public static ImageMarkupPoint FromCanvas(double px, double py, double width, double height)
        => new(px / Math.Max(1, width), py / Math.Max(1, height));

    /// <summary>
    /// Scales back without clamping the size, so a point round-trips through FromCanvas on the same
    /// positive canvas.
    /// </summary>
    public (double X, double Y) ToCanvas(double width, double height) => (X * width, Y * height);
}

/// <summary>One continuous drawn mark (freehand, arrow, or box outline).</summary>
public sealed record ImageMarkupStroke(
    string Id,
    ImageMarkupTool Tool,
    ImageMarkupColor Color,
    double WidthRatio,
    IReadOnlyList<ImageMarkupPoint> Points)
{
    /// <summary>
    /// Creates the stroke with a new hyphenated ("D" format) GUID id. The primary constructor
    /// accepts any id, such as one restored from storage.
    /// </summary>
    public ImageMarkupStroke(
        ImageMarkupTool tool,
        ImageMarkupColor color,
        double widthRatio,
        IReadOnlyList<ImageMarkupPoint> points)
        : this(Guid.NewGuid().ToString("D"), tool, color, widthRatio, points)
    {
    }

    /// <summary>Translucent highlighter passes; all other tools stay fully opaque.</summary>
    public double Opacity => Tool == ImageMarkupTool.Highlighter ? 0.38 : 1.0;
}

/// <summary>Numbered pin drop with a short user note.</summary>
public sealed record ImageMarkupPin(
    string Id,
    int Number,
    ImageMarkupPoint Point,
    ImageMarkupColor Color,
    string Note)
{
    /// <summary>
    /// Like the stroke constructor, this assigns a fresh "D" format GUID id. The number and note
    /// are stored exactly as given.
    /// </summary>
    public ImageMarkupPin(int number, ImageMarkupPoint point, ImageMarkupColor color, string note)
        : this(Guid.NewGuid().ToString("D"), number, point, color, note)
    {
    }
}

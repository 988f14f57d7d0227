namespace Taltedex.Core.Heads;

/// Shape or LL-rendered SVG heads. Matrix renders to Svg in HeadPicture.For
public abstract record HeadPicture
{
    /// Below this side a chat avatar is too small to detail: no face, no outlines, no moss
    public const double CompactBelow = 64;

    public sealed record Shapes(ShapeHeadLayout Layout) : HeadPicture;

    public sealed record Svg(string Markup, ThemeHeadSvg.GlyphLabel? Label) : HeadPicture;

    public static HeadPicture For(Head head, double side, bool? dark, HeadState state = HeadState.Idle)
    {
        // Drawing always uses the plain head, as Key does, so picture and key agree.
        head = head.Plain;
        var compact = side < CompactBelow;
        if (head.Themed is { } record)
            return new Svg(ThemeHeadSvg.Svg(record, state == HeadState.Idle ? null : state, compact), record.Theme == "glyph" ? ThemeHeadSvg.Label(record) : null);
        if (head.Theme == HeadTheme.Matrix)
            return new Svg(MatrixHeadSvg.Svg(head, side, dark ?? false, state == HeadState.Thinking ? new MatrixPose(1, -1, 0) : MatrixPose.Look), null);
        return new Shapes(HeadGeometry.Layout(head, state, compact, dark));
    }

    /// A cache key for [For](xref:Taltedex.Core.Heads.HeadPicture.For%2A): on the dimensions the picture
    /// depends on
    public static string Key(Head head, double side, bool? dark)
        => $"{head.Plain.CacheKey}|{(side < CompactBelow ? "c" : "f")}|{(head.Themed != null ? "-" : dark is null ? "u" : dark.Value ? "d" : "l")}"
            + (head.Theme == HeadTheme.Matrix ? $"|{Math.Round(side)}" : "");
}

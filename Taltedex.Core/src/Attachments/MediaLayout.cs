namespace Taltedex.Core.Attachments;

/// <summary>
/// Where a message's photos go: one photo at its own aspect within a width, or several as a grid of
/// at most four tiles, the last one carrying how many more there are.
/// </summary>
public static class MediaLayout
{
    /// <summary>The most tiles a grid shows; the rest are counted on the last tile.</summary>
    public const int MaxTiles = 4;
    /// <summary>The space between tiles.</summary>
    public const double Gap = 2;
    /// <summary>The smallest side a single photo is drawn at.</summary>
    public const double MinSide = 80;

    /// <summary>One tile's place on the grid's canvas.</summary>
    public sealed record Frame(double X, double Y, double Width, double Height);

    /// <summary>
    /// A single photo's size: never wider than <paramref name="maxWidth"/> or its own pixels, never
    /// taller than four thirds of the width allowed. A photo of unknown size gets a 4:3 box.
    /// </summary>
    public static (double Width, double Height) Single(double maxWidth, int? pixelWidth, int? pixelHeight)
    {
        if (pixelWidth is not > 0 || pixelHeight is not > 0) return (maxWidth, Math.Round(maxWidth * 0.75));
        double ratio = (double)pixelHeight.Value / pixelWidth.Value;
        double width = Math.Min(maxWidth, pixelWidth.Value);
        double height = width * ratio;
        double maxHeight = maxWidth * 4 / 3;
        // A tall photo is limited by its height, and narrows to keep its aspect.
        if (height > maxHeight) { height = maxHeight; width = height / ratio; }
        return (Math.Round(Math.Max(MinSide, width)), Math.Round(Math.Max(MinSide, height)));
    }

    /// <summary>
    /// The tiles for <paramref name="count"/> photos across <paramref name="width"/>: two side by
    /// side, three as one tall tile beside two stacked ones, four or more as two rows of two.
    /// <c>More</c> is how many photos got no tile.
    /// </summary>
    public static (IReadOnlyList<Frame> Frames, int More) Grid(double width, int count)
    {
        int shown = Math.Min(count, MaxTiles);
        double half = (width - Gap) / 2;
        List<Frame> frames = shown switch
        {
            <= 0 => [],
            1 => [new(0, 0, width, half)],
            2 => [new(0, 0, half, half), new(half + Gap, 0, half, half)],
            3 => [new(0, 0, half, width), new(half + Gap, 0, half, half), new(half + Gap, half + Gap, half, half)],
            _ => [new(0, 0, half, half), new(half + Gap, 0, half, half), new(0, half + Gap, half, half), new(half + Gap, half + Gap, half, half)],
        };
        return (frames, count - shown);
    }
}

/*
 * Sizes picture tiles for any surface. One overload works from a wide or stacked flag. The other
 * takes its column count from QuickTileBento.Columns on the width left after side margins, and its
 * spans from QuickTileSizes. Height then adds the name caption when names show.
 */
using System.Linq;

namespace Taltedex.Core.QuickActions;

/// <summary>
/// The shared size contract for image-only favorites. Every surface that shows
/// a picture tile sizes it through these methods.
/// </summary>
public static class FavoriteTileSize
{
    /// <summary>
    /// Clip size (width, height) of a picture tile. The full width is the
    /// surface width less <paramref name="side"/> on both sides. A wide or
    /// stacked tile takes that full width at half height. Any other tile is a
    /// half-width square.
    /// </summary>
    public static (double Width, double Height) Picture(
        double width, double side, double gap, bool wide, bool stacked)
    {
        // Example: width 400, side 16, gap 12 gives full 368 and half (368 - 12) / 2 = 178.
        double full = System.Math.Max(0, width - 2 * side);
        double half = System.Math.Max(0, (full - gap) / 2);
        if (!wide && !stacked) return (half, half);

        return (full, half);
    }

    /// <summary>
    /// The explicit-size variant. In a stacked or single-column layout the
    /// tile takes the full width, and each of its rows is half that width. In
    /// other layouts it spans its columns of the grid. A span of every column
    /// takes the full width. Each row is one cell tall, or at most 220pt
    /// (times <paramref name="scale"/>) when the grid has three or more
    /// columns.
    /// </summary>
    public static (double Width, double Height) Picture(
        double width, double side, double gap, QuickTileSize size, bool stacked, double scale = 1)
    {
        double full = System.Math.Max(0, width - 2 * side);
        // Columns sees the width after both side margins, so margins can lower the column count.
        int cols = QuickTileBento.Columns(full, gap, stacked, scale);
        if (stacked || cols <= 1)
        {
            double half = System.Math.Max(0, (full - gap) / 2);
            int rows = QuickTileSizes.RowSpan(size);
            // Rows here are half the full width tall, so a two-row size is twice that plus one
            // gap.
            return (full, rows * half + (rows - 1) * gap);
        }

        double wide = System.Math.Max(0, System.Math.Floor((full - (cols - 1) * gap) / cols));
        // Example: width 1000, side 20, gap 12 gives full 960 and 4 columns, wide = floor((960 -
        // 36) / 4) = 231 and tall = min(231, 220) = 220, so a Large tile is 2*231 + 12 = 474 wide
        // and 2*220 + 12 = 452 tall.
        double tall = cols <= 2 ? wide : System.Math.Min(wide, System.Math.Floor(220 * System.Math.Max(1, scale)));
        int colSpan = QuickTileSizes.ColSpan(size, cols);
        int rowSpan = QuickTileSizes.RowSpan(size);
        // A span of every column uses the exact full width, matching the packer's full-width rule.
        double w = colSpan == cols ? full : colSpan * wide + (colSpan - 1) * gap;
        double h = rowSpan * tall + (rowSpan - 1) * gap;
        return (w, h);
    }

    /// <summary>
    /// The clip height of a picture, plus the name caption when names show.
    /// </summary>
    public static double Height(double pictureHeight, bool showsNames, double nameHeight) =>
        pictureHeight + (showsNames ? nameHeight : 0);
}

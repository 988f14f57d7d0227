/*
 * Lays out quick tiles as a bento grid. Columns picks a column count for a width, and
 * NaturalHeight gives a tile's height from its kind, size and the metrics. Compute walks the tile
 * list once, and each pass packs one stretch of it as a full-width section, a run of consecutive
 * minis on a grid twice as dense, a two-row band led by a two-row tile narrower than the grid, or
 * a plain row. A shared y cursor moves down after every pass and always leaves one gap below it,
 * so the final height drops that trailing gap. Every placement keeps its tile's index, so results
 * map back to the input list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.QuickActions;

/// <summary>
/// The bento packing math for quick tiles. Given the tiles and the measured
/// metrics, <see cref="Compute"/> returns each tile's frame in a bento grid,
/// packed row by row.
/// </summary>
public static class QuickTileBento
{
    /// <summary>
    /// Column count for a bento width. A stacked layout has one column and a
    /// width below 620pt has two. Otherwise the count is how many 200pt columns
    /// fit, clamped to 2...5.
    ///
    /// <paramref name="scale"/> is the card's font scale, never taken below 1.
    /// It widens the 200pt floor, so fewer scaled cards fit across.
    /// </summary>
    public static int Columns(double width, double gap, bool stacked, double scale = 1)
    {
        if (stacked) return 1;
        // A non-finite width or one under 620 always gets two columns, so the division below only
        // ever sees widths of 620 or more.
        if (!double.IsFinite(width) || width < 620) return 2;
        // A non-finite gap falls back to 12 and a negative gap counts as 0; a non-finite scale
        // falls back to 1.
        double g = double.IsFinite(gap) ? System.Math.Max(0, gap) : 12;
        double s = double.IsFinite(scale) ? System.Math.Max(1, scale) : 1;
        double floorW = 200 * s;
        // n columns of floorW need n*floorW + (n-1)*g, and adding one g to both sides turns that
        // into a plain division. Example: width 1000, gap 12, scale 1 gives 1012 / 212 = 4.77,
        // truncated to 4; scale 1.5 gives 1012 / 312 = 3.24, so 3.
        int n = (int)((width + g) / (floorW + g));
        // A large scale can push n to 0 or 1, which is raised to 2; very wide surfaces are capped
        // at 5.
        return System.Math.Clamp(n, 2, 5);
    }

    /// <summary>
    /// A tile at its natural height. Sections use the section height and mini
    /// tiles the mini height. Pictures span their rows of units plus the name
    /// caption, and live cards span their rows. All other tiles use the short
    /// or tall action-card height.
    /// </summary>
    public static double NaturalHeight(QuickTile tile, QuickTileBentoMetrics metrics)
    {
        QuickTileKind known;
        // A tile with no known kind skips every kind rule and gets the action-card height chosen
        // by its Short flag.
        if (tile.Known is { } k) known = k;
        else return tile.Short ? metrics.ActionShortHeight : metrics.ActionTallHeight;
        // The section check comes before any size check, so a section's size never changes its
        // height.
        if (QuickTileKinds.IsSection(known)) return metrics.SectionHeight;
        var size = tile.EffectiveSize;
        // The mini check comes before the picture and live-card checks, so a mini picture is
        // MiniHeight with no caption.
        if (size == QuickTileSize.Mini) return metrics.MiniHeight;
        if (QuickTileKinds.IsPicture(known))
        {
            int rows = QuickTileSizes.RowSpan(size);
            // Example: a Large picture with UnitHeight 100, Gap 12 and DashboardNameHeight 20 is
            // 2*100 + 12 + 20 = 232.
            return rows * metrics.UnitHeight + (rows - 1) * metrics.Gap + metrics.DashboardNameHeight;
        }
        // Tall action cards fill their declared row span.
        if (QuickTileKinds.IsLiveCard(known))
        {
            int rows = QuickTileSizes.RowSpan(size);
            // Each row is at least ActionTallHeight, so a live card is never shorter per row than
            // a tall action card.
            double unit = System.Math.Max(metrics.UnitHeight, metrics.ActionTallHeight);
            return rows * unit + (rows - 1) * metrics.Gap;
        }
        return tile.Short ? metrics.ActionShortHeight : metrics.ActionTallHeight;
    }

    /// <summary>
    /// The bento packing. Tiles keep their order. Sections span the full width.
    /// Minis pack on a grid twice as dense. A two-row tile narrower than the
    /// grid starts a two-row band, and the tiles after it fill the free cells.
    /// The other tiles pack left to right into rows as tall as their tallest
    /// member.
    ///
    /// <paramref name="hasAddTile"/> appends the editor-only add tile last.
    /// </summary>
    public static QuickTileBentoResult Compute(
        IReadOnlyList<QuickTile> tiles,
        QuickTileBentoMetrics metrics,
        bool hasAddTile = false)
    {
        // Copies the input so appending the add tile leaves the caller's list untouched; the add
        // tile's index is tiles.Count.
        var working = tiles.ToList();
        if (hasAddTile)
            working.Add(QuickTile.Create(QuickTileKind.Page, "__add__"));
        // Columns and column width come from the metrics as given; Compute does not call Columns
        // itself.
        int cols = metrics.Columns;
        double colW = metrics.ColumnWidth;
        double gap = metrics.Gap;
        double unit = metrics.UnitHeight;
        // Empty input or an unusable width returns no placements and zero height, but still
        // reports the metrics' columns, column width and unit.
        if (working.Count == 0 || !double.IsFinite(metrics.Width) || metrics.Width <= 0)
            return new QuickTileBentoResult([], 0, cols, colW, unit);

        // A span is clamped to 1..cols. Spanning every column returns the exact surface width, so
        // full-width tiles absorb rounding in ColumnWidth; otherwise it is columns plus inner
        // gaps, e.g. colW 230, gap 12, span 2 gives 472.
        double TilesWidth(int colSpan)
        {
            int span = System.Math.Clamp(colSpan, 1, cols);
            return span == cols ? metrics.Width : span * colW + (span - 1) * gap;
        }

        // Left edge of a column, e.g. column 2 with colW 230 and gap 12 starts at 484.
        double ColLeft(int col) => col * (colW + gap);

        // With one column, every tile stacks at full width and natural height whatever its size,
        // and the trailing gap is removed from the total.
        if (cols <= 1)
        {
            double y = 0;
            var list = new List<QuickTilePlacement>(working.Count);
            for (int i = 0; i < working.Count; i++)
            {
                double h = NaturalHeight(working[i], metrics);
                list.Add(new QuickTilePlacement(i, new QuickTileRect(0, y, metrics.Width, h)));
                y += h + gap;
            }
            return new QuickTileBentoResult(list, System.Math.Max(0, y - gap), 1, metrics.Width, unit);
        }

        var result = new List<QuickTilePlacement>(working.Count);
        double yCursor = 0;
        int index = 0;
        // Each branch advances index itself and consumes at least one tile per pass, so the loop
        // always ends.
        while (index < working.Count)
        {
            var tile = working[index];

            // A section always takes the full width at SectionHeight and consumes exactly one
            // tile.
            if (tile.Known is QuickTileKind.Section)
            {
                double h = metrics.SectionHeight;
                // A section below earlier content gets 4 px of extra room above it.
                if (yCursor > 0) yCursor += 4;
                result.Add(new QuickTilePlacement(index, new QuickTileRect(0, yCursor, metrics.Width, h)));
                yCursor += h + gap;
                index++;
            }
            else if (tile.EffectiveSize == QuickTileSize.Mini)
            {
                // Minis pack on a denser grid with small gaps, ragged right:
                // never stretched, never wider than a normal column.
                int denseCols = cols * 2;
                // Example: width 1000 with 4 columns gives 8 dense columns, gap 12 becomes mGap
                // 10, and side = floor((1000 - 7*10) / 8) = floor(116.25) = 116; flooring keeps a
                // full row of squares within the width.
                double mGap = System.Math.Min(gap, 10);
                double side = System.Math.Max(0,
                    System.Math.Floor((metrics.Width - (denseCols - 1) * mGap) / denseCols));
                int miniCol = 0;
                // The run continues only while tiles are minis, so a section or any other size
                // ends it.
                while (index < working.Count && working[index].EffectiveSize == QuickTileSize.Mini)
                {
                    double left = miniCol * (side + mGap);
                    result.Add(new QuickTilePlacement(
                        index, new QuickTileRect(left, yCursor, side, metrics.MiniHeight)));
                    index++;
                    miniCol++;
                    // After the last dense column the cursor wraps to column 0 and moves down one
                    // mini row plus the small gap.
                    if (miniCol == denseCols)
                    {
                        miniCol = 0;
                        yCursor += metrics.MiniHeight + mGap;
                    }
                }

                // A run that ends on the last column has already added the
                // small gap, so swap it for the full gap. A ragged run still
                // has to add its last row and the full gap.
                if (miniCol > 0)
                    yCursor += metrics.MiniHeight + gap;
                else
                    yCursor += gap - mGap;
            }
            else
            {
                int span = QuickTileSizes.ColSpan(tile.EffectiveSize, cols);
                // Only a two-row tile narrower than the grid starts a band; a two-row tile
                // spanning every column goes to the plain-row branch and forms a row alone.
                if (QuickTileSizes.RowSpan(tile.EffectiveSize) == 2 && span < cols)
                {
                    // Two-row band: this tile and the tiles after it take the
                    // first free cells of a two-row grid until a tile no
                    // longer fits or the band is full.
                    var grid = new bool[2, cols];
                    // Band rows are at least ActionTallHeight, the same floor live cards use.
                    double actionUnit = System.Math.Max(unit, metrics.ActionTallHeight);
                    bool picture = tile.Known is { } known && QuickTileKinds.IsPicture(known);
                    // A band led by a picture adds half a name caption to each
                    // row. A two-row tile spans both rows and the gap between.
                    double rowUnit = actionUnit + (picture ? metrics.DashboardNameHeight : 0) / 2;
                    // A two-row cell covers both rows plus the gap between them.
                    var span2Band = rowUnit * 2 + metrics.Gap;
                    // hasPicture starts from the leader and turns true if any tile placed in the
                    // band is a picture.
                    bool hasPicture = picture;
                    var placed = new List<(int Index, int Col, int ColSpan, int RowSpan, int Row, bool Picture)>();

                    (int Col, int Row)? FirstAvailableCell(int cSpan, int rSpan)
                    {
                        // Scans row-major, the top row left to right and then the second, and
                        // returns the top-left cell of the first cSpan by rSpan block that is
                        // fully free; a two-row request only tries row 0, and null means nothing
                        // fits.
                        for (int row = 0; row <= 2 - rSpan; row++)
                        {
                            for (int col = 0; col <= cols - cSpan; col++)
                            {
                                bool free = true;
                                for (int r = row; r < row + rSpan && free; r++)
                                {
                                    for (int c = col; c < col + cSpan; c++)
                                    {
                                        if (grid[r, c])
                                        {
                                            free = false;
                                            break;
                                        }
                                    }
                                }
                                if (free) return (col, row);
                            }
                        }
                        return null;
                    }

                    // True only when all 2*cols cells are taken, which closes the band early.
                    bool RowIsPacked()
                    {
                        for (int r = 0; r < 2; r++)
                            for (int c = 0; c < cols; c++)
                                if (!grid[r, c]) return false;
                        return true;
                    }

                    // The leading tile is placed by this same loop, since index still points at
                    // it; on the empty grid it lands at column 0, row 0.
                    while (index < working.Count)
                    {
                        var partner = working[index];
                        // Sections and minis end the band without being consumed and start the
                        // next pass.
                        if (partner.Known is QuickTileKind.Section
                            || partner.EffectiveSize == QuickTileSize.Mini)
                            break;
                        int pSpan = QuickTileSizes.ColSpan(partner.EffectiveSize, cols);
                        int pRows = QuickTileSizes.RowSpan(partner.EffectiveSize);
                        // A tile that fits nowhere ends the band and is left for the next pass.
                        // Example with 4 columns: a Large at columns 0-1, then four Smalls fill
                        // columns 2-3 of both rows and pack the band; a Banner after the Large
                        // would need a whole free row and ends it.
                        if (FirstAvailableCell(pSpan, pRows) is not { } cell) break;
                        for (int r = cell.Row; r < cell.Row + pRows; r++)
                            for (int c = cell.Col; c < cell.Col + pSpan; c++)
                                grid[r, c] = true;
                        if (partner.Known is { } pk && QuickTileKinds.IsPicture(pk)) hasPicture = true;
                        placed.Add((index, cell.Col, pSpan, pRows,
                            cell.Row, partner.Known is { } pk2 && QuickTileKinds.IsPicture(pk2)));
                        index++;
                        if (RowIsPacked()) break;
                    }

                    foreach (var entry in placed)
                    {
                        double width = TilesWidth(entry.ColSpan);
                        double height = entry.RowSpan == 2 ? span2Band : rowUnit;
                        // The second row's top sits one rowUnit plus a gap below the first.
                        double top = yCursor + entry.Row * (rowUnit + gap);
                        result.Add(new QuickTilePlacement(
                            entry.Index, new QuickTileRect(ColLeft(entry.Col), top, width, height),
                            hasPicture && !entry.Picture));
                    }
                    // The band always advances by its full two-row height, even when its second
                    // row is empty.
                    yCursor += span2Band + gap;
                }
                else
                {
                    // Plain row: tiles pack left to right while they fit. A
                    // two-row tile ends the row. The row is as tall as its
                    // tallest member.
                    var row = new List<(int Index, int Col, int ColSpan, QuickTile Tile)>();
                    // The first tile of a pass is always taken, so each pass consumes at least one
                    // tile.
                    int col = 0;
                    while (index < working.Count)
                    {
                        var t = working[index];
                        if (t.Known == QuickTileKind.Section || t.EffectiveSize == QuickTileSize.Mini)
                            break;
                        int spanOf = QuickTileSizes.ColSpan(t.EffectiveSize, cols);
                        int rowSpanOf = QuickTileSizes.RowSpan(t.EffectiveSize);
                        // After the first tile, a two-row tile or one that would overflow the
                        // columns ends the row and waits for the next pass.
                        if (row.Count > 0 && (rowSpanOf == 2 || col + spanOf > cols))
                            break;
                        row.Add((index, col, spanOf, t));
                        col += spanOf;
                        index++;
                        // A two-row first tile closes the row alone, as does filling the last
                        // column. Example with 3 columns: a Small at column 0 and a Wide at column
                        // 1 bring col to 3, closing the row.
                        if (rowSpanOf == 2 || col == cols) break;
                    }

                    // The flag needs at least two tiles in the row, one of them with a widget
                    // kind.
                    bool rowHasPicture = row.Count > 1
                        && row.Any(e => e.Tile.Known is { } k2 && QuickTileKinds.IsWidget(k2));
                    // The row is as tall as the tallest natural height among its tiles.
                    double rowHeight = row.Count > 0
                        ? row.Max(e => NaturalHeight(e.Tile, metrics))
                        : metrics.ActionTallHeight;

                    foreach (var entry in row)
                    {
                        // pictureTile is true when the tile has no known kind or a non-widget
                        // kind.
                        bool pictureTile = entry.Tile.Known is not { } k2 || !QuickTileKinds.IsWidget(k2);
                        double width = TilesWidth(entry.ColSpan);
                        // A pictureTile marked Short keeps ActionShortHeight; every other tile
                        // stretches to the row height.
                        double height = pictureTile && entry.Tile.Short
                            ? metrics.ActionShortHeight
                            : rowHeight;
                        result.Add(new QuickTilePlacement(
                            entry.Index, new QuickTileRect(ColLeft(entry.Col), yCursor, width, height),
                            rowHasPicture && pictureTile && !entry.Tile.Short));
                    }
                    // The cursor advances by the full row height, even where short tiles leave
                    // room below them.
                    yCursor += rowHeight + gap;
                }
            }
        }

        // Runs are packed in grid order; restore source order.
        result.Sort((a, b) => a.Index.CompareTo(b.Index));
        // The trailing gap is dropped from the total height, floored at 0.
        return new QuickTileBentoResult(result, System.Math.Max(0, yCursor - gap), cols, colW, unit);
    }
}

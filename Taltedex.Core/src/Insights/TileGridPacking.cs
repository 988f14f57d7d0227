namespace Taltedex.Core.Insights;

/// <summary>
/// Places tiles of differing width onto a fixed column grid. A wide tile reserves
/// the columns beside it as well, so the next tile is slotted into that space
/// instead of opening a hole.
/// </summary>
public static class TileGridPacking
{
    public readonly record struct Cell(int Column, int Row, int Columns, int Rows);

    /// <summary>
    /// Places the tiles in order and returns where each one landed plus the total
    /// number of rows used.
    /// </summary>
    public static (List<Cell> Cells, int TotalRows) Place(IEnumerable<(int Columns, int Rows)> spans, int columns)
    {
        int width = Math.Max(1, columns);

        // taken[row][column], grown a row at a time as tiles are placed.
        var taken = new List<bool[]>();

        bool Free(int column, int row, int across, int down)
        {
            // Rows past the end of the grid count as free, so any row at or beyond taken.Count
            // always fits and the outer row loop always ends.
            for (int r = row; r < row + down && r < taken.Count; r++)
            {
                for (int c = column; c < column + across; c++)
                {
                    if (taken[r][c])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        var cells = new List<Cell>();

        foreach (var (tileColumns, tileRows) in spans)
        {
            // Clamping to the grid width keeps an over-wide tile placeable. It also lets the
            // column loop run at least once.
            int across = Math.Min(Math.Max(1, tileColumns), width);
            int down = Math.Max(1, tileRows);

            for (int row = 0; ; row++)
            {
                bool placed = false;

                // First fit scans rows top-down, then columns left-to-right. A later small tile
                // can fill a gap above an earlier wide one.
                for (int column = 0; column <= width - across; column++)
                {
                    if (!Free(column, row, across, down))
                    {
                        continue;
                    }

                    // Extend the grid with empty rows until this one exists.
                    while (taken.Count < row + down)
                    {
                        taken.Add(new bool[width]);
                    }

                    for (int r = row; r < row + down; r++)
                    {
                        for (int c = column; c < column + across; c++)
                        {
                            taken[r][c] = true;
                        }
                    }

                    cells.Add(new Cell(column, row, across, down));
                    placed = true;
                    break;
                }

                if (placed)
                {
                    break;
                }
            }
        }

        return (cells, taken.Count);
    }

    /// <summary>
    /// The column count and column width the runs board uses for a given viewport
    /// width, so the height it reports back can match the one it is drawn with.
    /// </summary>
    public static (int Columns, double ColumnWidth) Metrics(double width, double spacing, double scale = 1)
    {
        // The tile minimum is a density floor: keeping it constant lets the window
        // size set how many tiles fit. `scale` applies the display's own scale
        // factor so a high-DPI screen does not shrink the target.
        double minimumColumn = (width >= 560 ? 190 : 150) * Math.Max(1, scale);
        // Never fewer than two columns, even on a narrow viewport.
        int columns = Math.Max(2, (int)((width + spacing) / (minimumColumn + spacing)));
        // Example: width 800, spacing 10, scale 1 gives (810 / 200) = 4 columns, each floor(770 /
        // 4) = 192 wide.
        double columnWidth = Math.Floor((width - ((columns - 1) * spacing)) / columns);
        return (columns, columnWidth);
    }
}

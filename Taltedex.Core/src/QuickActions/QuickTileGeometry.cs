/*
 * Derives grid metrics from width, gap and scale, with the column count taken from QuickTileBento;
 * the result record carries placements alongside those metrics.
 */
namespace Taltedex.Core.QuickActions;

public readonly record struct QuickTileRect(double X, double Y, double Width, double Height);

public sealed record QuickTileBentoMetrics(
    double Width,
    double Gap,
    bool Stacked,
    double Scale = 1,
    double ActionTallHeight = 116,
    double ActionShortHeight = 58,
    double MiniHeight = 76,
    double SectionHeight = 32,
    double DashboardNameHeight = 22)
{
    public int Columns => QuickTileBento.Columns(Width, Gap, Stacked, Scale);

    public double ColumnWidth
    {
        get
        {
            var columns = Math.Max(1, Columns);
            // Gaps sit only between columns; e.g. width 400, gap 10, 3 columns gives floor(380/3)
            // = 126. Clamping to one column avoids dividing by zero.
            return Math.Max(0, Math.Floor((Width - ((columns - 1) * Gap)) / columns));
        }
    }

    /// <summary>
    /// Stacked rows are half the width less one gap. Up to two columns, tiles are square. Wider
    /// grids cap at 220 times scale, and scales below 1 count as 1.
    /// </summary>
    public double UnitHeight => Stacked
        ? Math.Max(0, Math.Floor((Width - Gap) / 2))
        : Columns <= 2
            ? ColumnWidth
            : Math.Min(ColumnWidth, Math.Floor(220 * Math.Max(1, Scale)));
}

public sealed record QuickTilePlacement(int Index, QuickTileRect Frame, bool FillsRow = false);

public sealed record QuickTileBentoResult(
    IReadOnlyList<QuickTilePlacement> Placements,
    double TotalHeight,
    int Columns,
    double ColumnWidth,
    double UnitHeight);

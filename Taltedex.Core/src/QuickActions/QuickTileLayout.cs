using Taltedex.Core.Bots;

namespace Taltedex.Core.QuickActions;

/// One cell's position after the layout has been worked out.
/// Column is where it starts; Span is what it takes up.
public sealed record QuickTileSlot(int Index, int Column, int Span);

/// One row exactly as it is to be rendered. A single column is exactly that:
/// one tile filling the width, whatever it is. With two columns a wide tile
/// spans both.
public sealed record QuickTileRow(int Columns, IReadOnlyList<QuickTileSlot> Slots);

/// Every measurement this layout is sized to, decided ONCE from the width
/// and the text size.
///
///  - WIDER THAN A PHONE gives the sides wider padding.
///  - Large accessibility text falls back to one column.
///  - Gap opens with the text.
///  - AddMinHeight tracks the text too.
///
/// Plain data. Everything rendered about the layout is read from this.
public sealed record QuickTileLayoutPlan(
    bool Stacked,
    double Side,
    double Top,
    double Bottom,
    double Gap,
    double AddMinHeight,
    IReadOnlyList<QuickTileRow> Rows)
{
    /// At accessibility text sizes the subtitle drops first, leaving the name its whole cell.
    public bool DropSubtitle => Stacked;

    /// A subtitle wraps to a second line once the text is scaled up, and keeps to one otherwise.
    public int SubtitleLines => Gap > QuickTileLayout.BaseGap ? 2 : 1;
}

/// Where the layout is broken. One rule, used by every place that needs it.
public static class QuickTileLayout
{
    public const double Breakpoint = 700;
    public const double NarrowSide = 16;
    public const double WideSide = 24;
    public const double Top = 12;
    public const double Bottom = 24;
    public const double BaseGap = 12;
    public const double BaseAddHeight = 104;
    public const double SmallestScale = 1.0;
    public const double LargestScale = 2.25;

    /// Stacked at accessibility text sizes.
    public static bool StackedAt(double textScaleFactor)
        => UndoPillClock.AccessibilityTextScale(Scale(textScaleFactor));

    /// The whole of the layout in one measured value, so the cell can be
    /// rebuilt when a FRACTION moves it where a whole step could not: split
    /// view changes the width across the phone breakpoint continuously, and
    /// every side and gap here is a hard step.
    public static (bool Stacked, double Side, double Gap) Key(double width, double textScaleFactor)
        => (StackedAt(textScaleFactor), Side(width), Gap(textScaleFactor));

    /// The bento grid's whole measure for a width and a text size: the layout key plus the column
    /// count and the whole-point column width, so a draw is redone only when a tile would move.
    public static (bool Stacked, double Side, double Gap, int Columns, int ColumnWidth) BentoKey(
        double width, double textScaleFactor)
    {
        var (stacked, side, gap) = Key(width, textScaleFactor);
        var metrics = new QuickTileBentoMetrics(Math.Max(0, width - 2 * side), gap, stacked, Scale(textScaleFactor));
        return (stacked, side, gap, metrics.Columns, (int)metrics.ColumnWidth);
    }

    /// The side margin at a width.
    public static double SideFor(double width) => Side(width);

    /// The text scale the layout sizes to, clamped to the range it supports.
    public static double ScaleFor(double textScaleFactor) => Scale(textScaleFactor);

    /// cells are the flat, ready-defaulted order, the add card already last.
    public static QuickTileLayoutPlan Fit(
        IReadOnlyList<QuickTile> cells, double width, double textScaleFactor)
    {
        // Taken from the clamped scale, so the rows and the Stacked flag always agree.
        bool stacked = StackedAt(textScaleFactor);
        var rows = new List<QuickTileRow>();
        foreach (var row in QuickTileGrid.Rows(cells, stacked ? 1 : 2))
        {
            if (stacked)
                rows.Add(new QuickTileRow(1, [new QuickTileSlot(row[0], 0, 1)]));
            else
            {
                var slots = new List<QuickTileSlot>();
                int start = 0;
                foreach (int index in row)
                {
                    // Column starts advance by span, so each slot starts where the previous one
                    // ended and a wide tile takes both columns.
                    int span = cells[index].Wide ? 2 : 1;
                    slots.Add(new QuickTileSlot(index, start, span));
                    start += span;
                }
                rows.Add(new QuickTileRow(2, slots));
            }
        }
        // AddMinHeight scales like the gap, so a factor of 1.5 gives 104 × 1.5 = 156.
        return new QuickTileLayoutPlan(
            stacked, Side(width), Top, Bottom, Gap(textScaleFactor), BaseAddHeight * Scale(textScaleFactor), rows);
    }

    /// <summary>
    /// Only widths strictly above the breakpoint widen the sides, so 700 gives 16 and 701 gives 24.
    /// NaN or infinite widths fall back to 16.
    /// </summary>
    static double Side(double width) => double.IsFinite(width) && width > Breakpoint ? WideSide : NarrowSide;
    static double Gap(double textScaleFactor) => BaseGap * Scale(textScaleFactor);
    /// <summary>
    /// Clamps to 1.0–2.25, and NaN or infinite factors count as 1.0. A factor of 3 gives a gap of
    /// 27, and 0.8 gives 12.
    /// </summary>
    static double Scale(double textScaleFactor) =>
        double.IsFinite(textScaleFactor) ? Math.Clamp(textScaleFactor, SmallestScale, LargestScale) : SmallestScale;
}

/// What a runtime knows of its gateway, so a tile that names something gone can say so. Every part
/// is null while it is unknown, and an unknown part never refuses a tile.
public sealed record QuickTileWorld(
    IReadOnlyDictionary<string, string>? Bots = null,
    IReadOnlySet<string>? Jobs = null,
    IReadOnlyDictionary<string, string>? Pages = null,
    IReadOnlyDictionary<string, string>? Pins = null,
    IReadOnlyDictionary<string, string>? Rooms = null,
    IReadOnlyDictionary<string, string>? Sessions = null,
    IReadOnlyDictionary<string, string>? Goals = null,
    IReadOnlyDictionary<string, string>? TaskLists = null,
    IReadOnlyDictionary<string, string>? DashboardPages = null,
    IReadOnlyDictionary<string, string>? Boards = null,
    bool? TasksEnabled = null,
    string? CurrentGatewayId = null);

namespace Taltedex.Core.Kanban;

/// <summary>
/// How the board's columns fit a window beneath their headers: one pure function of the
/// window's size and the column count.
/// </summary>
public static class KanbanBoardGeometry
{
    /// <summary>The spacing between columns.</summary>
    public const double Gap = 10;

    /// <summary>The margin at either side of the row and under the headers.</summary>
    public static double Side => 20;

    public const double Top = 4;
    /// <summary>
    /// The smallest column width. Below it, the row grows wider than the window.
    /// </summary>
    public const double Narrowest = 212;

    /// <summary>
    /// For width 1000, height 800 and 4 columns: room = 1000 − 40 − 30 = 930. Each column is
    /// floor(930 / 4) = 232, the row is 40 + 928 + 30 = 998, and the height left is 800 − 4 − 20 =
    /// 776.
    /// </summary>
    public static KanbanBoardLayout Fit(double width, double height, int count)
    {
        var total = Length(width);
        var vertical = Length(height);
        // The height left for the columns under the headers.
        var available = Math.Max(0, vertical - Top - Side);
        // A zero or negative count lays out no columns, and the row is as wide as the window.
        if (count <= 0) return new KanbanBoardLayout(0, 0, available, total, total);
        // The room can be negative in a tiny window. The Max with Narrowest below still gives a
        // usable width.
        var room = total - Side * 2 - Gap * (count - 1);
        // Columns never go below Narrowest; the row then grows past the window.
        var boxes = Math.Max(Narrowest, Math.Floor(room / count));
        // Because of the Floor, the row can fall short of the window by less than count pixels, as
        // in 998 of 1000.
        return new KanbanBoardLayout(count, boxes, available, Side * 2 + boxes * count + Gap * (count - 1), total);
    }

    /// <summary>A non-finite or non-positive axis is no measurement: it sizes nothing instead of producing NaN boxes or positive infinity.</summary>
    static double Length(double value) => double.IsFinite(value) && value > 0 ? value : 0;
}

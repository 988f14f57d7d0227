/*
 * Works out the horizontal scroll range and column positions for a row of equal-width columns
 * spaced 10 apart.
 */
namespace Taltedex.Core.Kanban;

public readonly record struct KanbanBoardLayout(
    int Count, double ColumnWidth, double ColumnHeight,
    double ContentWidth, double Viewport)
{
    public double Extent => Math.Max(ContentWidth, Viewport);
    public bool Scrolls => ContentWidth > Viewport;
    public double MostOffset => Math.Max(0, Extent - Viewport);
    /// <summary>
    /// Columns start Side from the edge, so with width 200, index 2 starts at Side + 420.
    /// </summary>
    public double Leading(int index) => KanbanBoardGeometry.Side + index * (ColumnWidth + 10);
    public double Trailing(int index) => Leading(index) + ColumnWidth;
    public double MirroredLeading(int index) => ContentWidth - Leading(index) - ColumnWidth;
}

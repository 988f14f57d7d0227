/*
 * Keeps a fixed set of board choices and the subset that matches the last search, which starts as
 * the full set.
 */
namespace Taltedex.Core.Kanban;

public sealed class KanbanBoardList
{
    public string Query { get; private set; } = "";
    public IReadOnlyList<KanbanBoardChoice> Shown { get; private set; }

    private readonly IReadOnlyList<KanbanBoardChoice> _all;

    public KanbanBoardList(IEnumerable<KanbanBoardMeta> boards, string? current)
    {
        _all = KanbanBoardPicker.Choices(boards, current);
        Shown = _all;
    }

    public string Title => "Boards";

    public bool HasSearch => KanbanBoardPicker.ListSearches(_all.Count);

    public void Search(string? words)
    {
        // A null query is stored as empty, which shows every choice again.
        Query = words ?? "";
        Shown = KanbanBoardPicker.Filter(_all, Query);
    }
}

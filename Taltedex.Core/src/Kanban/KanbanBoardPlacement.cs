using System;

namespace Taltedex.Core.Kanban;

/// <summary>
/// The two bars above the board: the search field and the add button.
/// </summary>
public readonly record struct KanbanBoardBar(bool SearchShown, bool AddShown)
{
    public static KanbanBoardBar Full => new(true, true);
}

/// <summary>
/// What the board shows for a query: its face, the trimmed search words, whether it offers a
/// new task (the empty, unfiltered board), and the bars.
/// </summary>
public sealed record KanbanSearchView(
    KanbanBoardFace Face, string Words, bool OffersNewTask, KanbanBoardBar Bar);

/// <summary>
/// Decides the board's face and bars from the board and the search query. An empty board
/// with no query offers to add the first task; a query that matches nothing shows "No results".
/// </summary>
public static class KanbanSearchState
{
    /// <summary>
    /// Null reads as empty, and outer spaces are dropped, so "  bug fix " gives "bug fix".
    /// </summary>
    public static string Words(string query) => (query ?? "").Trim();

    /// <summary>
    /// The board holds no tasks and the query is blank; null and blank are the same.
    /// </summary>
    public static bool BoardEmpty(KanbanBoard board, string query) =>
        board is not null && Words(query).Length == 0 &&
        System.Linq.Enumerable.All(board.Columns, static c => c.Tasks.Count == 0);

    /// <summary>
    /// While the search is being edited the bars stay as they were; otherwise both show
    /// unless the board is empty.
    /// </summary>
    public static KanbanBoardBar Bar(bool boardEmpty, bool searchEditing, KanbanBoardBar previous) =>
        searchEditing ? previous : new KanbanBoardBar(!boardEmpty, !boardEmpty);

    /// <summary>
    /// The face is picked in this order: no board gives Status, any matching task gives Columns, a
    /// query with no match gives NoResults, and only an empty board with a blank query offers a new
    /// task.
    /// </summary>
    public static KanbanSearchView Decide(
        KanbanBoard              board,
        string?                  query,
        bool                     searchEditing,
        KanbanBoardBar           previous)
    {
        var words = Words(query);
        // This runs before the null check. BoardEmpty is false for a null board, so the bars still
        // show unless search is being edited.
        var bar   = Bar(BoardEmpty(board, query), searchEditing, previous);
        if (board is null) return new(KanbanBoardFace.Status, words, false, bar);
        // Filter gets the untrimmed query, with null passed as "".
        if (System.Linq.Enumerable.Any(KanbanModel.Filter(board, query ?? "").Columns, static c => c.Tasks.Count > 0))
            return new(KanbanBoardFace.Columns, words, false, bar);
        if (words.Length > 0) return new(KanbanBoardFace.NoResults, words, false, bar);
        return new(KanbanBoardFace.NoTasksYet, words, true, bar);
    }
}

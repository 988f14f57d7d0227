/*
 * Turns board metadata into picker entries, chooses a menu or list style from the board count, and
 * filters entries by title.
 */
namespace Taltedex.Core.Kanban;

public static class KanbanBoardPicker
{
    public const int MostInMenu = 8;
    public const int MostWithoutSearch = 12;

    public static KanbanBoardPickerStyle StyleFor(int count)
    {
        return count <= MostInMenu
            ? KanbanBoardPickerStyle.Menu
            : KanbanBoardPickerStyle.List;
    }

    public static bool ListSearches(int count)
    {
        // With 8 as the menu limit, 9 to 12 boards show as a list without search, and search
        // starts at 13.
        return count > MostWithoutSearch;
    }

    public static IReadOnlyList<KanbanBoardChoice> Choices(
        IEnumerable<KanbanBoardMeta>? boards, string? current)
    {
        var list = new List<KanbanBoardChoice>();
        // A null source gives an empty list, and Subtitle holds a task count only when Total has a
        // value.
        list.AddRange((boards ?? Array.Empty<KanbanBoardMeta>()).Select(meta =>
            new KanbanBoardChoice(
                meta.Slug,
                KanbanModel.BoardTitle(meta.Slug, meta.Name),
                meta.Total is { } total ? KanbanCopy.TaskCount(total) : null,
                meta.Slug == current)));
        return list;
    }

    public static IReadOnlyList<KanbanBoardChoice> Choices(KanbanBoards? boards, string? current)
    {
        return Choices(boards?.Boards, current);
    }

    public static IReadOnlyList<KanbanBoardChoice> Filter(
        IReadOnlyList<KanbanBoardChoice> choices, string? words)
    {
        // Matching is a case-insensitive substring test on titles only, so " Dev " becomes "dev"
        // and keeps "Development"; blank input returns the same list unfiltered.
        var trimmed = (words ?? "").Trim().ToLowerInvariant();
        if (trimmed.Length == 0)
        {
            return choices;
        }

        var list = new List<KanbanBoardChoice>();
        list.AddRange(choices.Where(c =>
            c.Title.ToLowerInvariant().Contains(trimmed, StringComparison.Ordinal)));
        IReadOnlyList<KanbanBoardChoice> kept = list;
        return kept;
    }

    public static bool Switches(string slug, string? current)
    {
        return slug != current;
    }
}

using Taltedex.Core.BotPages;
using static Taltedex.Core.BotPages.MoreSearch;

namespace Taltedex.Core.Shell;

/// <summary>
/// What the Open Quickly panel is showing: the field’s text, the groups it searched (or its
/// recents), and which row is lit. Kept apart from the window so tests can drive it.
/// </summary>
public sealed class OpenQuicklyState
{
    private readonly Func<string, IReadOnlyList<Group>> _results;
    private readonly Func<IReadOnlyList<Group>> _recent;

    public OpenQuicklyState(Func<string, IReadOnlyList<Group>> results, Func<IReadOnlyList<Group>> recent)
    {
        _results = results;
        _recent = recent;
        // Before the first Type there are no groups, so MarkedRow is null and Move returns false
        // until something is typed.
        Text = "";
        Groups = [];
    }

    public string Text { get; private set; }

    public IReadOnlyList<Group> Groups { get; private set; }

    public (int Section, int Row) Marked { get; private set; }

    /// <summary>
    /// Takes the field’s new text, searches it (or shows the recents while it is blank) and lights
    /// the row the search starts on.
    /// </summary>
    public void Type(string text)
    {
        Text = text;
        var query = text.Trim();
        // Text is trimmed only to choose, so a field of spaces still shows the recents while Text
        // keeps the spaces.
        Groups = query.Length == 0 ? _recent() : _results(query);
        Marked = MoreSearch.StartRow(Groups, query);
    }

    public string Header(int section) => Text.Trim().Length == 0 ? "Recent" : MoreSearch.Title(Groups[section].Kind);

    /// <summary>
    /// The note showing while no rows show, or null while some do: “No recent chats” while the
    /// field is blank, and the no-results line for its text otherwise.
    /// </summary>
    public string? EmptyNote => Groups.Count > 0
        ? null
        : (Text.Trim() is [] ? "No recent chats" : OpenQuickly.NoResults(Text.Trim()));

    /// <summary>
    /// The section and row that Enter opens, or null while nothing’s lit.
    /// </summary>
    public (Kind Kind, Item Item)? MarkedRow =>
        Marked.Section < Groups.Count && Marked.Row < Groups[Marked.Section].Rows.Count
            ? (Groups[Marked.Section].Kind, Groups[Marked.Section].Rows[Marked.Row])
            : null;

    /// <summary>
    /// Up and down step over the sections as they show, in order, and stop at either end rather
    /// than wrapping, so the lit row says where the list ends. Returns false where there was
    /// nowhere to go.
    /// </summary>
    public bool Move(int step)
    {
        // Flattens the rows in section order. Sections of 2 and 3 rows give
        // (0,0),(0,1),(1,0),(1,1),(1,2), so Move(1) from (0,1) lands on (1,0).
        var flat = Groups
            .SelectMany((_, section) => Groups[section].Rows.Select((_, row) => (Section: section, Row: row)))
            .ToList();

        var at = flat.IndexOf(Marked);
        // Also covers an empty list. Without this return, Clamp would get a max of -1 below its
        // min of 0 and throw.
        if (at < 0)
        {
            return false;
        }

        // Clamping rather than wrapping means a step past either end lands on the end row. From
        // the last of 5 rows, Move(1) clamps back to it and returns false.
        var next = flat[Math.Clamp(at + step, 0, flat.Count - 1)];
        if (next.Section == Marked.Section && next.Row == Marked.Row)
        {
            return false;
        }

        Marked = next;
        return true;
    }

    /// <summary>
    /// Lights the given row, where it exists.
    /// </summary>
    public void Mark(int section, int row)
    {
        // An out-of-range section or row leaves the lit row unchanged rather than failing.
        if (section >= 0 && section < Groups.Count && row >= 0 && row < Groups[section].Rows.Count)
        {
            Marked = (section, row);
        }
    }
}

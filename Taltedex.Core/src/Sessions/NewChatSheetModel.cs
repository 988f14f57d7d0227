namespace Taltedex.Core.Sessions;

// The New Chat sheet's open: the bots it offers and the choices the last chat left. It holds the
// bot pick, answers the Bot field's keys and gives the spoken name of the Start button.
public sealed class NewChatSheetModel
{
    private readonly NewChatLast _last;
    private readonly Func<string, IEnumerable<string>> _recent;

    public IReadOnlyList<NewChatBot> Bots { get; }

    public NewChatSheetModel(
        IReadOnlyList<NewChatBot> bots,
        IReadOnlyList<NewChatEntry> projects,
        string? picked,
        NewChatLast last,
        Func<string, IEnumerable<string>>? recent = null)
    {
        _last = last;
        // A missing recent lookup becomes an empty sequence, so Layout can always call it.
        _recent = recent ?? (_ => []);

        // Bots must be set before Bot, because the opening pick is chosen among the offered ids.
        Bots = NewChatCompose.Offered(bots, picked);
        Projects = projects;
        Bot = NewChatLast.OpensOn(picked, last.Bot, Bots.Select(b => b.Id).ToList());
    }

    public IReadOnlyList<NewChatEntry> Projects { get; }
    public string Bot { get; set; }

    /// <summary>
    /// A pick outside the offered bots falls back to "Taltedex", so the Start button always has a
    /// name.
    /// </summary>
    public string BotName => Bots.FirstOrDefault(b => b.Id == Bot)?.Name ?? "Taltedex";

    // Space picks an offered bot, Enter starts; any other key is not the field's to swallow.
    public NewChatKeyAction PillKey(string bot, NewChatKey key)
    {
        switch (key)
        {
            case NewChatKey.Space when Bots.Any(b => b.Id == bot):
                Bot = bot;
                return NewChatKeyAction.Select;
            case NewChatKey.Enter:
                return NewChatKeyAction.Start;
            default:
                return NewChatKeyAction.None;
        }
    }

    /// <summary>
    /// Only Left and Right releases are swallowed; every other key's release goes on.
    /// </summary>
    public static bool SwallowsRelease(NewChatKey key) => key is NewChatKey.Left or NewChatKey.Right;

    // The button names what it does.
    public string StartSpoken => NewChatText.StartSpoken(BotName);

    public NewChatLayout Layout()
    {
        var last = _last.Project(Bot);
        var (shown, folded) = NewChatLast.Shown(Projects.Select(p => p.Key).ToList(), _recent(Bot));
        // Every key that Shown returns must name an entry in Projects, or First throws.
        Func<string, NewChatRow> row = key => new NewChatRow(Projects.First(p => p.Key == key), NewChatLast.Marks(last, key));

        var folderKeys = Projects.Where(p => p.IsFolder).Select(p => p.Key).ToHashSet();
        var projects = shown.Where(k => !folderKeys.Contains(k)).Select(row).ToList();
        var folders = shown.Where(folderKeys.Contains).Select(row).ToList();

        // NewProjectInProjects is the negation, so it holds only when no entry is a project,
        // including when there are no entries at all.
        var appendNew = Projects.Count > folderKeys.Count;

        // The All entry appears only when the list is folded. It goes under the folders when any
        // folder row is shown, and under the projects otherwise.
        return new NewChatLayout(
            projects, folders,
            folded && folders.Count == 0, folded && folders.Count > 0,
            !appendNew, NewChatText.AllTitle(Projects), Projects.Count);
    }

    public (IReadOnlyList<NewChatRow> Projects, IReadOnlyList<NewChatRow> Folders, string? Empty) All(string query)
    {
        var last = _last.Project(Bot);
        var words = query.Trim();
        // Rows are sorted by label before filtering. A blank or whitespace-only query keeps every
        // row.
        var rows = Projects
            .OrderBy(p => p.Label, StringComparer.CurrentCultureIgnoreCase)
            .Where(p => words.Length == 0 || p.Label.Contains(words, StringComparison.CurrentCultureIgnoreCase))
            .Select(p => new NewChatRow(p, NewChatLast.Marks(last, p.Key)))
            .ToList();
        // The wording depends on whether any folder exists at all, not on what matched.
        var empty = rows.Count is 0
            ? Projects.Any(p => p.IsFolder) ? "Nothing matches." : "No projects match."
            : null;
        return (rows.Where(r => !r.Entry.IsFolder).ToList(), rows.Where(r => r.Entry.IsFolder).ToList(), empty);
    }

    // The row the user just picked is where the next chat wants to start. New Project keeps the
    // project already noted, and an empty one is noted as none.
    public void Note(string project)
    {
        if (project == "\u001Fnew-project")
        {
            var current = _last.Project(Bot);
            _last.Note(Bot, current == "" ? null : current);
        }
        else
        {
            _last.Note(Bot, project);
        }
    }
}

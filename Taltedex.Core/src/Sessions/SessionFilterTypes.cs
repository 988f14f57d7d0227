namespace Taltedex.Core.Sessions;

// The words the sheet writes.
public static class SessionFilterWords
{
    /// <summary>
    /// In each switch the discard arm gives the last word, so any unnamed value reads as that word.
    /// </summary>
    public static string Name(SessionSortBy sort) => sort switch
    {
        SessionSortBy.Updated => "Updated",
        SessionSortBy.Created => "Created",
        SessionSortBy.Status => "Status",
        SessionSortBy.Tokens => "Tokens",
        _ => "Cost",
    };

    public static string Name(SessionGroupBy group) => group switch
    {
        SessionGroupBy.Date => "Recent",
        SessionGroupBy.Project => "Project",
        SessionGroupBy.Bot => "Bot",
        _ => "Status",
    };

    public static string Name(SessionRowDetail detail) => detail switch
    {
        SessionRowDetail.Time => "Time",
        SessionRowDetail.Preview => "Preview",
        SessionRowDetail.Tokens => "Tokens",
        _ => "Cost",
    };

    public static string Name(SessionStatus status) => status switch
    {
        SessionStatus.NeedsInput => "Needs Input",
        SessionStatus.Working => "Working",
        SessionStatus.Unread => "Unread",
        SessionStatus.Draft => "Draft",
        _ => "Idle",
    };

    // The project filter limited to the projects still on offer. A stale key stays in the prefs.
    public static HashSet<string> EffectiveProjects(SessionFilterState state) =>
        state.Prefs.ProjectFilter.Intersect(state.Projects.Select(p => p.Key)).ToHashSet();

    // The project choices that count as filters — none while the pills show the projects.
    public static HashSet<string> CountedProjects(SessionFilterState state) =>
        state.Prefs.Pills == SessionPills.Projects ? [] : EffectiveProjects(state);

    /// <summary>
    /// The bot filter is not counted, and project keys no longer on offer are not counted either.
    /// </summary>
    public static int FilterCount(SessionFilterState state) =>
        state.Prefs.StatusFilter.Count + CountedProjects(state).Count;

    /// <summary>
    /// This can be true while FilterCount is 0. For example, with the pills showing projects and
    /// one project filtered, the count is 0 but filters are still active.
    /// </summary>
    public static bool FiltersActive(SessionFilterState state) =>
        FilterCount(state) > 0 || state.BotFilter is not null || EffectiveProjects(state).Count > 0;

    // The masthead control says how much is filtered.
    public static string ButtonLabel(SessionFilterState state)
    {
        var n = FilterCount(state);
        // For example, n = 1 gives "Filter and Sort, 1 filter on", and n = 3 gives "… 3 filters
        // on".
        return n == 0 ? "Filter and Sort" : $"Filter and Sort, {n} {(n == 1 ? "filter" : "filters")} on";
    }

    // What the masthead says while something narrows what is shown — two filters by name and
    // past that just the count. null when nothing does.
    public static string? StripText(SessionFilterState state)
    {
        var projects = CountedProjects(state).Count;
        // Statuses come in enum order, not in the order they were chosen.
        var words = Enum.GetValues<SessionStatus>()
            .Where(state.Prefs.StatusFilter.Contains)
            .Select(Name)
            .ToList();

        if (projects > 0)
        {
            // The projects add a single word, placed last.
            words.Add(projects == 1 ? "Project" : $"{projects} Projects");
        }

        // For example, Unread plus one project gives "Unread · Project", while Unread, Draft and
        // two projects give "3 Filters".
        return words.Count switch
        {
            0 => null,
            > 2 => $"{words.Count} Filters",
            _ => string.Join(" · ", words),
        };
    }

    // What a picker's subtitle says: the names up to two, a count past that.
    public static string Picked(IReadOnlyList<string> names, string none = "Any") =>
        names.Count == 0 ? none : names.Count <= 2 ? string.Join(", ", names) : $"{names.Count} Selected";

    // The detail choices on offer — Cost only once a chat has run up a bill or it is already
    // chosen. Held once so the rows and the subtitle agree.
    public static List<SessionRowDetail> DetailOptions(SessionFilterState state) =>
        Enum.GetValues<SessionRowDetail>()
            .Where(d => d != SessionRowDetail.Cost || state.AnySpend || state.Prefs.RowDetail.Contains(d))
            .ToList();

    // The Cost sort is offered only once a chat has run up a bill or it is already the sort.
    public static List<SessionSortBy> SortOptions(SessionFilterState state) =>
        Enum.GetValues<SessionSortBy>()
            .Where(o => o != SessionSortBy.Cost || state.AnySpend || state.Prefs.SortBy == SessionSortBy.Cost)
            .ToList();

    // Project grouping needs projects and Bot grouping more than one bot, unless already chosen.
    public static List<SessionGroupBy> GroupOptions(SessionFilterState state) =>
        Enum.GetValues<SessionGroupBy>()
            .Where(o => o switch
            {
                SessionGroupBy.Project => state.Projects.Count > 0 || state.Prefs.GroupBy == SessionGroupBy.Project,
                SessionGroupBy.Bot => state.BotCount > 1 || state.Prefs.GroupBy == SessionGroupBy.Bot,
                _ => true,
            })
            .ToList();

    /// <summary>
    /// Only details still on offer are named, so a hidden Cost is left out of the subtitle.
    /// </summary>
    public static string DetailSubtitle(SessionFilterState state) =>
        Picked(DetailOptions(state).Where(state.Prefs.ShownDetail.Contains).Select(Name).ToList(), "None");

    public static string StatusSubtitle(SessionFilterState state) =>
        Picked(Enum.GetValues<SessionStatus>().Where(state.Prefs.StatusFilter.Contains).Select(Name).ToList());

    /// <summary>
    /// Returns null when there are no projects. Labels follow list order, and stale keys add
    /// nothing.
    /// </summary>
    public static string? ProjectSubtitle(SessionFilterState state) => state.Projects.Count == 0
        ? null
        : Picked(state.Projects.Where(p => state.Prefs.ProjectFilter.Contains(p.Key)).Select(p => p.Label).ToList());

    public static string ShowSubtitle(SessionFilterState state)
    {
        var words = new[]
        {
            state.ShowBackgroundRuns ? "Background Runs" : null,
            state.Prefs.ShowArchived ? "Archived" : null,
        }.OfType<string>().ToList();
        // With both shown, each word is cut to its first word: "Background, Archived". With
        // neither shown, the subtitle is "Chats".
        return words.Count > 1 ? string.Join(", ", words.Select(w => w.Split(' ')[0])) : words.FirstOrDefault() ?? "Chats";
    }

    // None once nothing splits the list.
    public static string GroupSubtitle(SessionFilterState state) =>
        SessionListPipeline.IsFlat(state.Prefs) ? "None" : Name(state.Prefs.GroupBy);
}

// One thing the sheet hands back: what kind of change and its value.
public sealed record SessionFilterAction(SessionFilterActionKind Kind, object? Value = null);

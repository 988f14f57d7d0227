namespace Taltedex.Core.Sessions;

// What the Filter and Sort sheet reads, off the page's filter state.
public sealed class SessionFilterState
{
    // The projects on offer.
    public List<SessionProjectEntry> Projects { get; set; } = [];
    // How many bots there are.
    public int BotCount { get; set; } = 1;
    /// <summary>
    /// Sorting, grouping, row details and the status and project filters are all read through here.
    /// </summary>
    public SessionsViewPrefs Prefs { get; set; } = new();
    public bool ShowBackgroundRuns { get; set; }
    // The bot filter is a name or nothing.
    public string? BotFilter { get; set; }
    // Whether any chat has run up a bill — what puts Cost among the row details and the sorts.
    public bool AnySpend { get; set; }

    public bool HasUnread { get; set; }
}

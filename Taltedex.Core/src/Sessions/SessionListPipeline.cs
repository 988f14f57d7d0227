namespace Taltedex.Core.Sessions;

// The list as the sidebar renders it: filtering, grouping, status chips, sorting, folding.
// Kept free of UI state so it can be tested on its own and shared by every screen that
// shows the list.
//
// A session id is only unique per profile, so every key here pairs the profile with the id.
public static class SessionListPipeline
{
    // Group ids and row limits shared by everything that renders the list.
    public const string FlatId = "all";
    public const int ProjectFirstRows = 5;
    public const string NewId = "new", NewTitle = "New for You";
    public const int NewFirstRows = 3;
    public const string RecentId = "recent", RecentTitle = "Recent", RecentOlderId = "recent-older";
    public static readonly (string Id, string Title)[] RecentParts =
        [("today", "Today"), ("yesterday", "Yesterday"), ("week", "This Week"), ("older", "Older")];
    public const int ProjectLiveRows = 3;
    public const int FreshPinnedRows = 3;
    public const int FreshProjectRows = 2;
    public const string ProjectsId = "projects";
    public const string ChipId = "chip";
    public const string PageId = "page";
    public const string StatePrefix = "state-";
    public const int PageFirstRows = 15;

    // A project group's id is `ProjectPrefix + key`; a bot group's is `BotPrefix + profile`.
    // Callers strip the prefixes through ProjectKey and BotProfile rather than by hand.
    public const string ProjectPrefix = "project-", BotPrefix = "bot-";
    public const string ProjectsTitle = "Projects";

    /// <summary>
    /// The unit separator keeps the two parts apart. Profile "ab" with id "c" gives a different key
    /// from profile "a" with id "bc".
    /// </summary>
    public static string Key(SessionSummary s) => s.Profile + "\u001f" + s.Id;

    // Sorting by tokens or cost has no time to group by, so the list stays one flat run.
    public static bool IsFlat(SessionsViewPrefs p) =>
        p.SortBy is SessionSortBy.Tokens or SessionSortBy.Cost;

    // Grouped by date and not flat: project shortcuts sit above the Recent bands.
    public static bool IsFresh(SessionsViewPrefs p) => p.GroupBy == SessionGroupBy.Date && !IsFlat(p);
    /// <summary>
    /// Matches the plain Recent group and every dated band, including "recent-older".
    /// </summary>
    public static bool IsRecent(string id) => id == RecentId || id.StartsWith("recent-");
    public static bool IsProject(string id) => id.StartsWith(ProjectPrefix);
    public static string? ProjectKey(string id) => IsProject(id) ? id[ProjectPrefix.Length..] : null;
    public static string? BotProfile(string id) => id.StartsWith(BotPrefix) ? id[BotPrefix.Length..] : null;
    public static bool IsPageSection(string id) => id.StartsWith(StatePrefix);

    // A chat is new when it is unread, open, or kept new by the caller; never when archived.
    public static bool IsNew(SessionSummary s, IReadOnlySet<string>? keep = null)
    {
        // Archived is checked first, so an archived chat is never new, even when it is unread or
        // kept new.
        if (s is { Archived: true }) return false;
        return s.Unread || s.Status == SessionStatus.Open || (keep is not null && keep.Contains(Key(s)));
    }

    // The New chip takes the new chats; the Working chip takes unarchived running ones.
    public static bool Matches(SessionStatusChip chip, SessionSummary s, IReadOnlySet<string>? keep = null)
    {
        // Every chip other than New is treated as the Working chip.
        return chip == SessionStatusChip.New
            ? IsNew(s, keep)
            : !s.Archived && (s.IsRunning || s.Status == SessionStatus.Working);
    }

    // Counts per chip over the live chats, narrowed by the bot filter and the scoped
    // projects, so a chip's number is what turning it on shows.
    public static Dictionary<SessionStatusChip, int> ChipCounts(SessionListInput input)
    {
        var counts = new Dictionary<SessionStatusChip, int>
        {
            [SessionStatusChip.New] = 0,
            [SessionStatusChip.Working] = 0,
        };
        // Filter keys that name no known project are dropped. If none remain, the chips are not
        // narrowed by project.
        var scopedKeys = input.Prefs.Pills == SessionPills.Projects
            ? input.Projects.Select(p => p.Key).Intersect(input.Prefs.ProjectFilter).ToHashSet()
            : [];
        foreach (var s in input.Live)
        {
            if (input.BotFilter is not null && s.Profile != input.BotFilter) continue;
            if (scopedKeys.Count > 0 &&
                !scopedKeys.Contains(SessionProjects.KeyOf(s.Cwd, s.Profile, input.ProjectsByProfile))) continue;
            // One chat can count toward several chips.
            foreach (var chip in Enum.GetValues<SessionStatusChip>())
                if (Matches(chip, s, input.KeepNew)) counts[chip]++;
        }
        return counts;
    }

    // Counted on the live chats alone, narrowed by the bot filter.
    public static (int Needs, int Ready, int Busy) StateCounts(SessionListInput input)
    {
        var needs = 0;
        var ready = 0;
        var busy = 0;
        foreach (var s in input.Live)
        {
            if (input.BotFilter is not null && s.Profile != input.BotFilter) continue;
            // Quiet chats, or any other state, count toward none of the three.
            switch (SessionProjects.StateOf(s))
            {
                case SessionProjectState.NeedsYou: needs++; break;
                case SessionProjectState.Ready: ready++; break;
                case SessionProjectState.Working: busy++; break;
            }
        }
        return (needs, ready, busy);
    }

    public static List<SessionGroup> Groups(SessionListInput input) => Folded(Listed(input), input);

    private static List<SessionGroup> Listed(SessionListInput input)
    {
        var prefs = input.Prefs;
        var projectKeys = prefs.ProjectFilter.Intersect(input.Projects.Select(p => p.Key)).ToHashSet();
        // Live chats come before archived ones, so when a chat is in both lists, the dedupe below
        // keeps the live copy.
        var sessions = prefs.ShowArchived ? input.Live.Concat(input.Archived).ToList() : input.Live.ToList();
        // Scoped to exactly one project: that project's page, which shows its archived
        // chats too.
        var scopedArchived = prefs.Pills == SessionPills.Projects && projectKeys.Count == 1
            && !IsFlat(prefs);
        // When ShowArchived is on, the archived chats are already in the list, so they are added
        // only once.
        if (scopedArchived && !prefs.ShowArchived) sessions.AddRange(input.Archived);
        // Project keys are only worked out when something below filters or groups by them.
        var needsKeys = projectKeys.Count > 0 || (IsFresh(prefs) || (prefs.GroupBy == SessionGroupBy.Project && !IsFlat(prefs)));
        var projectOf = new Dictionary<string, string>();

        var seen = new HashSet<string>();
        var list = new List<SessionSummary>(sessions.Count);
        foreach (var s in sessions)
        {
            if (input.BotFilter is not null && s.Profile != input.BotFilter) continue;
            // An empty status filter lets every status through.
            if (prefs.StatusFilter.Count > 0 && !prefs.StatusFilter.Contains(s.Status)) continue;
            if (needsKeys)
            {
                var key = SessionProjects.KeyOf(s.Cwd, s.Profile, input.ProjectsByProfile);
                if (projectKeys.Count > 0 && !projectKeys.Contains(key)) continue;
                projectOf[Key(s)] = key;
            }
            // Duplicates by profile and id keep their first occurrence.
            if (seen.Add(Key(s))) list.Add(s);
        }
        // The project page comes before the chip view; ProjectPage applies the chip itself.
        if (scopedArchived) return ProjectPage(projectKeys.First(), list, input);
        // The chip view ignores the sort preference, pinning and grouping.
        if (input.StatusChip is { } chip)
        {
            // A status chip shows one list of the matching chats, most recently updated first.
            var rows = list.Where(s => Matches(chip, s, input.KeepNew)).ToList();
            return rows.Count == 0
                ? []
                : [new SessionGroup { Id = ChipId, Sessions = Sort(rows, SessionSortBy.Updated) }];
        }
        if (list.Count == 0) return [];
        var sorted = Sort(list, prefs.SortBy);
        // The New section lifts new chats above the rest, except in flat, status-filtered
        // or fresh layouts.
        var markQuiet = !IsFlat(prefs) && prefs.StatusFilter.Count == 0 && !IsFresh(prefs)
            ? Sort(list.Where(s => IsNew(s, input.KeepNew)), SessionSortBy.Updated)
            : [];
        var lifted = markQuiet.Select(Key).ToHashSet();
        // A pinned chat already in New is not repeated under Pinned.
        var lifting = sorted.Where(s => s.Pinned && !lifted.Contains(Key(s))).ToList();
        // Under project grouping, new chats stay in the rest of the list as well as in New.
        var keepsNew = prefs.GroupBy == SessionGroupBy.Project;
        var kept = sorted.Where(s => !s.Pinned && (keepsNew || !lifted.Contains(Key(s)))).ToList();
        var grouped = new List<SessionGroup>();
        if (markQuiet.Count > 0)
            grouped.Add(new SessionGroup { Id = NewId, Title = NewTitle, Sessions = markQuiet });
        if (lifting.Count > 0) grouped.Add(new SessionGroup { Id = "pinned", Title = "Pinned", Sessions = lifting });
        // FLAT: no grouping, no project section — one run in sort order.
        if (IsFlat(prefs))
        {
            return kept.Count == 0 ? grouped : [.. grouped, new SessionGroup { Id = FlatId, Sessions = kept }];
        }
        // Pinned chats inside a project also show under it; pinned Home chats only in Pinned.
        var rest = sorted.Where(s =>
            s.Pinned ? projectOf.GetValueOrDefault(Key(s), "home") != "home" && (keepsNew || !lifted.Contains(Key(s)))
                     : keepsNew || !lifted.Contains(Key(s))).ToList();
        switch (prefs.GroupBy)
        {
            case SessionGroupBy.Date:
            {
                // Project shortcuts above Recent: at most two when unfiltered, then Home.
                var projectGroups = prefs.ShowProjects
                    ? ProjectGroups(rest).Where(g => g.Id != "project-home").ToList()
                    : [];
                // The cap of two applies only with no status or project filter, and the Home
                // shortcut is added under the same condition.
                if (projectGroups.Count > 0 && prefs.StatusFilter.Count == 0 && projectKeys.Count == 0)
                    projectGroups = projectGroups.Take(2).ToList();
                grouped.AddRange(projectGroups);
                var shownProjects = projectGroups.Select(g => ProjectKey(g.Id)).ToHashSet();
                if (projectGroups.Count > 0 && prefs.StatusFilter.Count == 0 && projectKeys.Count == 0)
                {
                    // Home is drawn from the full sorted list, so its pinned and new chats appear
                    // in it too.
                    var home = sorted.Where(s => projectOf.GetValueOrDefault(Key(s), "home") == "home").ToList();
                    if (home.Count > 0)
                        grouped.Add(new SessionGroup { Id = "project-home", Title = "Home", Sessions = home });
                }
                // Unless ProjectChatsInRecent is set, chats of the shown project shortcuts are
                // left out of the date bands.
                var dated = Sort(prefs.ProjectChatsInRecent ? kept : kept.Where(s => !shownProjects.Contains(projectOf.GetValueOrDefault(Key(s), "home"))).ToList(), prefs.SortBy);
                if (prefs.SortBy is SessionSortBy.Updated or SessionSortBy.Created)
                {
                    // Days are counted between calendar dates in the caller's zone, not in 24-hour
                    // spans. For example, with Now at 00:30, a chat at 23:50 the evening before is
                    // one day back and goes under "yesterday".
                    var today = TimeZoneInfo.ConvertTime(input.Now, input.Zone).Date;
                    var buckets = new Dictionary<string, List<SessionSummary>>();
                    foreach (var s in dated)
                    {
                        var when = prefs.SortBy == SessionSortBy.Created
                            ? s.StartedAt ?? s.LastActive
                            : s.LastActive ?? s.StartedAt;
                        // A missing time, or one at or before the Unix epoch, becomes int.MaxValue
                        // and lands in Older.
                        var days = when is { } w && w.ToUnixTimeSeconds() > 0
                            ? (today - TimeZoneInfo.ConvertTime(w, input.Zone).Date).Days
                            : int.MaxValue;
                        // Zero or less (a future time included) is today, 1 is yesterday, 2 to 6
                        // is this week, and 7 or more is older.
                        var key = days <= 0 ? "today" : days == 1 ? "yesterday" : days < 7 ? "week" : "older";
                        if (!buckets.TryGetValue(key, out var bucket)) buckets[key] = bucket = [];
                        bucket.Add(s);
                    }
                    // Bands come out in RecentParts order, and empty bands are skipped.
                    grouped.AddRange(RecentParts
                        .Where(p => buckets.ContainsKey(p.Id))
                        .Select(p => new SessionGroup { Id = "recent-" + p.Id, Title = p.Title, Sessions = buckets[p.Id] }));
                }
                else if (dated.Count > 0)
                {
                    grouped.Add(new SessionGroup { Id = RecentId, Title = RecentTitle, Sessions = dated });
                }
                break;
            }
            case SessionGroupBy.Status:
            {
                // This split counts Open and Background chats as working, which is not the test
                // the Working chip uses.
                var working = kept.Where(s => s.Status is SessionStatus.Open or SessionStatus.Background).ToList();
                var done = kept.Where(s => s.Status is not (SessionStatus.Open or SessionStatus.Background)).ToList();
                if (working.Count > 0) grouped.Add(new SessionGroup { Id = "status-working", Title = "Working", Sessions = working });
                if (done.Count > 0) grouped.Add(new SessionGroup { Id = "status-done", Title = "Done", Sessions = done });
                break;
            }
            case SessionGroupBy.Project:
            {
                // Projects first, Home last; then the project whose chats most need attention.
                var home = "project-home";
                // OrderBy is stable. Ties keep ProjectGroups' order, which puts the most recently
                // active group first.
                grouped.AddRange(ProjectGroups(sorted)
                    .Select((g, i) => (G: g, I: i))
                    .OrderBy(x => x.G.Id == home ? 1 : 0)
                    .ThenBy(x => BestState(x.G))
                    .ThenBy(x => x.I)
                    .Select(x => x.G));
                break;
            }
            case SessionGroupBy.Bot:
            {
                // A bot's display name falls back to its profile. Groups are ordered by their
                // newest chat, and ties keep first-appearance order.
                var m = Bucketed(kept, s => (BotPrefix + s.Profile,
                    input.BotNames.GetValueOrDefault(s.Profile, s.Profile)));
                grouped.AddRange(m
                    .Select((g, i) => (G: g, I: i))
                    .OrderByDescending(x => x.G.Sessions.Count == 0 ? double.NegativeInfinity
                        : x.G.Sessions.Max(Recency))
                    .ThenBy(x => x.I)
                    .Select(x => x.G));
                break;
            }
        }
        return grouped;

        // Project buckets, Home last, then the most recently active first.
        List<SessionGroup> ProjectGroups(List<SessionSummary> rows)
        {
            // When two projects share a key, the first one's label is used.
            var labels = input.Projects.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Label);
            return Bucketed(rows, s => (ProjectPrefix + projectOf.GetValueOrDefault(Key(s), "home"),
                    labels.GetValueOrDefault(projectOf.GetValueOrDefault(Key(s), "home"), "Home")))
                .Select((g, i) => (G: g, I: i))
                .OrderBy(x => x.G.Id == "project-home" ? 1 : 0)
                .ThenByDescending(x => x.G.Sessions.Count == 0 ? double.NegativeInfinity : x.G.Sessions.Max(Recency))
                .ThenBy(x => x.I)
                .Select(x => x.G)
                .ToList();
        }
    }

    // One project's page: a header group, then Pinned, Active and Done sections.
    public static List<SessionGroup> ProjectPage(string key, List<SessionSummary> rows, SessionListInput input)
    {
        // Done is the archived chats with nothing left to do; everything else is live.
        var done = rows.Where(s => SessionProjects.StateOf(s) == SessionProjectState.Quiet && s.Archived).ToList();
        var doneKeys = done.Select(Key).ToHashSet();
        var live = rows.Where(s => !doneKeys.Contains(Key(s))).ToList();
        var label = input.Projects.FirstOrDefault(p => p.Key == key)?.Label ?? key;
        var all = Sort(live, SessionSortBy.Updated);
        // One count per state, so adding a state is one place.
        var counts = live.GroupBy(SessionProjects.StateOf).ToDictionary(g => g.Key, g => g.Count());
        var group = new SessionGroup
        {
            Id = PageId, PageKey = key, LatestTitle = label,
            Newest = all.FirstOrDefault() is { } first ? first.LastActive ?? first.StartedAt : null,
            Branch = all.Select(s => s.Branch).FirstOrDefault(b => b is not null),
            Profiles = all.Select(s => s.Profile).Distinct().ToList(),
            Needs = counts.GetValueOrDefault(SessionProjectState.NeedsYou),
            Ready = counts.GetValueOrDefault(SessionProjectState.Ready),
            Busy = counts.GetValueOrDefault(SessionProjectState.Working),
            Total = live.Count,
        };
        var grouped = new List<SessionGroup> { group };
        // Ordered by state, with quiet chats kept new ranked beside the ready ones.
        var shown = Sort(live, input.Prefs.SortBy)
            .OrderBy(s => SessionProjects.StateOf(s) is SessionProjectState.Quiet && input.KeepNew.Contains(Key(s))
                ? 1 : (int)SessionProjects.StateOf(s))
            .ToList();
        // On the project page, the New chip means NeedsYou, Ready or kept new, not IsNew.
        var chipRows = input.StatusChip is { } chip
            ? shown.Where(s => chip == SessionStatusChip.New
                ? SessionProjects.StateOf(s) is SessionProjectState.NeedsYou or SessionProjectState.Ready
                    || input.KeepNew.Contains(Key(s))
                : SessionProjects.StateOf(s) == SessionProjectState.Working).ToList()
            : shown;
        // Done is left out under a status chip.
        var sections = new (string Id, string Title, List<SessionSummary> Rows, bool Capped)[]
        {
            ("pinned", "Pinned", chipRows.Where(s => s.Pinned || s.ProjectPinned).ToList(), false),
            ("active", "Active", chipRows.Where(s => !s.Pinned && !s.ProjectPinned).ToList(), true),
            ("done", "Done", input.StatusChip is null ? Sort(done, SessionSortBy.Updated) : [], true),
        };
        // Under a status filter or chip, sections are never collapsed or capped.
        var filtered = input.Prefs.StatusFilter.Count > 0 || input.StatusChip is not null;
        foreach (var (id, title, sorted, capped) in sections)
        {
            if (sorted.Count == 0) continue;
            var section = new SessionGroup
            {
                Id = StatePrefix + id, Title = title, Sessions = sorted,
                Total = sorted.Count, Unread = sorted.Count(s => s.Unread),
            };
            if (filtered) { grouped.Add(section); continue; }
            // Done starts closed; the other sections start open.
            var isDone = id == "done";
            // CollapsedGroups wins over OpenGroups, so Done stays closed if it is listed in both.
            if (input.CollapsedGroups.Contains(section.Id) || (isDone && !input.OpenGroups.Contains(section.Id)))
            {
                grouped.Add(section with { Collapsed = true, Sessions = [] }); continue;
            }
            // Sections are capped only above PageFirstRows + 1 rows. A 16-row section shows in
            // full, and a 17-row one shows 15 with More = 2.
            if (capped && sorted.Count > PageFirstRows + 1)
            {
                if (!input.ExpandedGroups.Contains(section.Id))
                {
                    grouped.Add(section with { More = sorted.Count - PageFirstRows, Sessions = sorted.Take(PageFirstRows).ToList() });
                    continue;
                }
                grouped.Add(section with { Expanded = true }); continue;
            }
            grouped.Add(section);
        }
        return grouped;
    }

    /// <summary>
    /// Untitled groups, such as the flat run and the chip list, never fold.
    /// </summary>
    public static bool Folds(SessionGroup g) => g.Title.Length > 0 &&
        (g.Id is NewId or "pinned" || IsRecent(g.Id) || g.Id is ProjectsId ||
         IsPageSection(g.Id) || g.Id.StartsWith("status-") || IsProject(g.Id) || g.Id.StartsWith(BotPrefix));

    // A status or project filter already narrows which rows exist, so nothing folds then.
    private static List<SessionGroup> Folded(List<SessionGroup> groups, SessionListInput input)
    {
        // A project filter counts as a filter only when it names a known project.
        var filtered = input.Prefs.StatusFilter.Count > 0
            || input.Prefs.ProjectFilter.Intersect(input.Projects.Select(p => p.Key)).Any();
        // Older starts closed only when other Recent bands are there.
        var olderStartsClosed = groups.Any(g => IsRecent(g.Id) && g.Id != RecentOlderId);
        return groups.Select(group =>
        {
            // Page sections were already folded by ProjectPage. Untitled groups pass through
            // without totals.
            if (group.Title.Length == 0 || IsPageSection(group.Id)) return group;
            // Totals are taken before the caps below hide any rows.
            group = group with
            {
                Total = group.Sessions.Count,
                Unread = group.Sessions.Count(s => s.Unread),
            };
            if (IsProject(group.Id))
            {
                // MaxBy gives null on an empty group, and the ?. accesses then leave these fields
                // null.
                var newest = group.Sessions.MaxBy(Recency);
                group = group with
                {
                    Newest = newest?.LastActive ?? newest?.StartedAt,
                    LatestTitle = newest?.Title,
                    Profiles = group.Sessions.OrderByDescending(Recency)
                        .Select(s => s.Profile).Distinct().ToList(),
                    Working = group.Sessions.Any(s => s.IsRunning || s.Status is SessionStatus.Open or SessionStatus.Background),
                };
            }
            if (filtered) return group;
            var arriving = IsFresh(input.Prefs) && group.Id == "pinned";
            // Projects start closed until opened. Older starts closed when other bands exist, and
            // CollapsedGroups can still close it after it is opened. Every other group starts
            // open.
            var collapsed = IsProject(group.Id) ? !input.OpenGroups.Contains(group.Id)
                : group.Id == RecentOlderId && olderStartsClosed
                    ? !input.OpenGroups.Contains(group.Id) || input.CollapsedGroups.Contains(group.Id)
                    : input.CollapsedGroups.Contains(group.Id);
            // New is 3, pinned is 3, project sections are 2.
            var limit = group.Id == NewId ? NewFirstRows : arriving ? FreshPinnedRows : FreshProjectRows;
            if (Folds(group) && collapsed)
            {
                // A collapsed project keeps its working chats visible. Busy first.
                if (input.LiveUnderProjects && IsProject(group.Id) && input.Prefs.GroupBy == SessionGroupBy.Project)
                {
                    // Chats with at least one state stay visible, ordered by state and then by
                    // recency, up to ProjectLiveRows.
                    var live = group.Sessions.Where(s => SessionProjects.StatesOf(s).Count > 0)
                        .Select((s, i) => (S: s, I: i))
                        .OrderBy(x => SessionProjects.StateOf(x.S)).ThenByDescending(x => Recency(x.S)).ThenBy(x => x.I)
                        .Select(x => x.S).Take(ProjectLiveRows).ToList();
                    return group with { Collapsed = true, Sessions = live };
                }
                return group with { Collapsed = true, Sessions = [] };
            }
            // Unlike the project page, one extra row is already cut here: a project with 3 chats
            // shows 2, with More = 1.
            if (Folds(group) && (IsProject(group.Id) || group.Id.StartsWith(BotPrefix) || group.Id == NewId
                || (arriving && group.Sessions.Count > limit)) && group.Sessions.Count > limit)
            {
                return input.ExpandedGroups.Contains(group.Id)
                    ? group with { Expanded = true }
                    : group with { More = group.Sessions.Count - limit, Sessions = group.Sessions.Take(limit).ToList() };
            }
            return group;
        }).ToList();
    }

    // Order-preserving bucket by label, keyed (Id, Title).
    private static List<SessionGroup> Bucketed(List<SessionSummary> rows,
        Func<SessionSummary, (string Id, string Title)> label)
    {
        // Buckets keep first-appearance order, and each bucket takes its title from its first row.
        var buckets = new List<SessionGroup>();
        var index = new Dictionary<string, int>();
        foreach (var s in rows)
        {
            var (id, title) = label(s);
            if (index.TryGetValue(id, out var at)) buckets[at].Sessions.Add(s);
            else { index[id] = buckets.Count; buckets.Add(new SessionGroup { Id = id, Title = title, Sessions = [s] }); }
        }
        return buckets;
    }

    /// <summary>
    /// Seconds with millisecond precision. A chat with neither time scores negative infinity, so it
    /// sorts last under descending order.
    /// </summary>
    public static double Recency(SessionSummary s) => (s.LastActive ?? s.StartedAt)?.ToUnixTimeMilliseconds() / 1000.0 ?? double.NegativeInfinity;

    // Creation time, falling back to the last activity.
    public static double Created(SessionSummary s) => (s.StartedAt ?? s.LastActive)?.ToUnixTimeMilliseconds() / 1000.0 ?? double.NegativeInfinity;

    // Ties fall back to recency, then to id and profile, so the order is stable.
    public static List<SessionSummary> Sort(IEnumerable<SessionSummary> rows, SessionSortBy by) =>
        rows.Select(s => (Primary: CompareBy(by, s), Rec: Recency(s), S: s))
            .OrderBy(x => double.IsNaN(x.Primary) ? 0 : x.Primary)
            .ThenByDescending(x => x.Rec)
            .ThenBy(x => x.S.Id, StringComparer.Ordinal).ThenBy(x => x.S.Profile, StringComparer.Ordinal)
            .Select(x => x.S).ToList();

    /// <summary>
    /// Status sorts by ascending enum value. A NaN or infinite cost counts as 0.
    /// </summary>
    private static double CompareBy(SessionSortBy by, SessionSummary s) => by switch
    {
        SessionSortBy.Created => -Created(s),
        SessionSortBy.Status => (int)s.Status,
        SessionSortBy.Tokens => -(double)s.Tokens,
        SessionSortBy.Cost => -(double.IsFinite(s.Cost) ? s.Cost : 0),
        _ => 0,
    };

    // The most urgent state any chat in the group is in; Quiet when none.
    internal static int BestState(SessionGroup g)
    {
        // This relies on SessionProjectState being declared in order of urgency. The first
        // declared state that any chat holds is the result.
        var states = g.Sessions.SelectMany(s => SessionProjects.StatesOf(s)).ToHashSet();
        return (int)Enum.GetValues<SessionProjectState>().FirstOrDefault(states.Contains, SessionProjectState.Quiet);
    }
}

using System.Globalization;
using System.Text;
using Taltedex.Core.Settings;

namespace Taltedex.Core.BotPages;

/// Pure search engine behind the More Search panel. Ranks destinations, bots,
/// sessions, setting rows and device actions with deterministic text matching
/// (no semantic model needed: every surface involved is small and local).
public static class MoreSearch
{
    public const int Limit = 6;
    public const string Placeholder = "Search Sessions, Pages and Actions";
    public const string FieldPlaceholder = "Sessions, Pages and Actions";

    public enum Kind
    {
        GoTo,
        Bots,
        Sessions,
        Settings,
        Actions,
    }

    public sealed record Item(
        string Id, string Title, string Detail = "",
        IReadOnlyList<string>? Keywords = null, string? Glyph = null)
    {
        /// <summary>
        /// Never null, so scoring and keyword concatenation need no null checks.
        /// </summary>
        public IReadOnlyList<string> Words => Keywords ?? Array.Empty<string>();
    }

    public sealed record Group(Kind Kind, IReadOnlyList<Item> Rows, int Total)
    {
        /// Footer label for a sessions group that matched more sessions than
        /// it shows; null otherwise.
        public string? ShowAll =>
            Kind == Kind.Sessions && Total > Rows.Count ? $"Show All {Total}" : null;
    }

    /// Destination-only vocabulary for the static pages (their titles alone
    /// mostly cannot carry searches like "billing" or "phone").
    public static readonly IReadOnlyDictionary<string, string[]> PageKeywords =
        new Dictionary<string, string[]>
        {
            ["files"] = new[] { "files", "browse", "folder", "documents" },
            ["favorites"] = new[] { "favorites", "favourites", "starred", "shortcuts", "pinned pages", "quick access" },
            ["review"] = new[] { "review", "changes", "diff", "git" },
            ["command-center"] = new[] { "command center", "system", "status", "maintenance" },
            ["usage"] = new[] { "usage", "tokens", "cost" },
            ["passwords"] = new[] { "passwords", "logins", "cards", "addresses", "keys", "vault", "keychain", "1password", "bitwarden" },
            ["composio"] = new[] { "composio", "connect apps", "api key", "gmail", "slack", "apps" },
            ["webhooks"] = new[] { "webhooks", "hooks", "triggers" },
            ["import-sessions"] = new[] { "import", "claude", "codex", "conversation", "sessions" },
        };

    public static readonly IReadOnlyDictionary<string, string[]> MorePageWords =
        new Dictionary<string, string[]>
        {
            ["profiles"] = new[] { "profiles", "soul", "bots" },
            ["messaging"] = new[] { "telegram", "discord", "slack", "platforms", "pairing" },
            ["files"] = new[] { "files", "browse", "folder", "documents" },
            ["review"] = new[] { "review", "changes", "diff", "git" },
            ["tasks"] = new[] { "tasks", "to do", "todo", "reminders", "checklist", "list" },
            ["terminal"] = new[] { "terminal", "shell", "command line", "console", "ssh", "bash", "zsh" },
            ["command-center"] = new[] { "command center", "system", "status", "maintenance", "logs", "doctor" },
            ["usage"] = new[] { "usage", "tokens", "cost", "spend", "analytics" },
            ["spawn-tree"] = new[] { "subagents", "agents", "helpers", "delegation" },
            ["star-map"] = new[] { "memory", "graph", "skills", "learning" },
            ["webhooks"] = new[] { "webhooks", "hooks", "triggers" },
            ["import-sessions"] = new[] { "import", "claude", "codex", "conversation", "sessions" },
        };

    public static string Title(Kind kind) => kind switch
    {
        Kind.GoTo => "Go To",
        Kind.Bots => "Bots",
        Kind.Sessions => "Sessions",
        Kind.Settings => "Settings",
        _ => "Actions",
    };

    /// Lowercased, diacritic-free, whitespace-collapsed form used for matching.
    public static string Normalize(string text)
    {
        // Decomposing first splits accented letters into base letter plus combining mark, so
        // dropping the marks turns "Café" into "cafe".
        string decomposed = text.Normalize(NormalizationForm.FormD);
        var withoutMarks = new StringBuilder();
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                withoutMarks.Append(c);
        }

        string composed = withoutMarks.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        // A null separator splits on any whitespace and RemoveEmptyEntries drops the runs, so "
        // New\tChat " becomes "new chat" and blank input becomes "".
        return string.Join(" ", composed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// Null when the item does not match at all; otherwise 0 (title starts
    /// with the query) / 1 (some word starts with a token) / 2 (contained
    /// anywhere) / 3 (only matches through its keyword/detail alias).
    public static int? Score(string query, string title, IReadOnlyList<string>? keywords = null, string detail = "")
    {
        string q = Normalize(query);
        string[] tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return null;

        string normalizedTitle = Normalize(title);
        var searchable = Normalize(string.Join(
            " ", new[] { title, detail }.Concat(keywords ?? Array.Empty<string>())));

        // Every token must occur as a substring somewhere in title, detail or keywords. The pieces
        // are joined with spaces and tokens hold none, so no token can match across two pieces.
        if (!tokens.All(searchable.Contains))
            return null;

        // This compares the whole query, spaces included: "new c" against "New Chat" scores 0.
        if (normalizedTitle.StartsWith(q, StringComparison.Ordinal))
            return 0;

        var words = normalizedTitle.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each token must prefix some title word, in any order: "chat new" against "New Chat"
        // scores 1.
        if (tokens.All(t => words.Any(w => w.StartsWith(t, StringComparison.Ordinal))))
            return 1;

        // 3 means at least one token was found only in the detail or keywords, not in the title.
        return tokens.All(normalizedTitle.Contains) ? 2 : 3;
    }

    /// Stable dedupe by id, then best score first (ties keep input order).
    public static IReadOnlyList<Item> Rank(IEnumerable<Item> items, string query)
    {
        // The first item with a given id wins, even if a later duplicate would score better. Ids
        // compare case-sensitively.
        var seen = new HashSet<string>();
        return items
            .Select((item, index) => (item, index))
            .Where(x => seen.Add(x.item.Id))
            .Select(x => (score: Score(query, x.item.Title, x.item.Words, x.item.Detail), x.index, x.item))
            .Where(x => x.score is not null)
            .OrderBy(x => x.score)
            .ThenBy(x => x.index)
            .Select(x => x.item)
            .ToList();
    }

    /// All non-empty groups in panel order (Go To, Bots, Sessions, Settings,
    /// Actions); sessions show up to 6 rows unless `allSessions` asks for every
    /// match (footer click). Empty for blank queries.
    public static IReadOnlyList<Group> Results(
        string query,
        IEnumerable<Item> pages,
        IEnumerable<Item> bots,
        IEnumerable<Item> sessions,
        IEnumerable<SettingsSearchEntry> settings,
        IEnumerable<Item> actions,
        bool allSessions = false)
    {
        if (Normalize(query).Length == 0) return Array.Empty<Group>();
        var groups = new List<Group>();
        void add(Kind kind, IEnumerable<Item> items, int cap = Limit)
        {
            // Ranking runs over every item, so Total counts all matches while Rows holds at most
            // cap of them.
            var ranked = Rank(items, query);
            if (ranked.Count > 0)
                groups.Add(new Group(kind, ranked.Take(cap).ToList(), ranked.Count));
        }

        // The `with` copy appends the page's extra vocabulary to its own words. Pages with no
        // PageKeywords entry keep just their own.
        add(Kind.GoTo, pages.Select(p => p with
        {
            Keywords = p.Words.Concat(PageKeywords.TryGetValue(p.Id, out var kw) ? kw : Array.Empty<string>()).ToList(),
        }));
        add(Kind.Bots, bots);
        // int.MaxValue makes Take return every ranked session, so ShowAll goes null once the
        // footer has been used.
        add(Kind.Sessions, sessions, allSessions ? int.MaxValue : Limit);

        // Total here is the returned row count, not a full match count. ShowAll only ever applies
        // to sessions anyway.
        var settingRows = SettingsSearch.Results(query, settings, limit: Limit);
        if (settingRows.Count > 0)
        {
            // The order of these add calls is the panel order. Callers index groups by position
            // via StartRow and First.
            groups.Add(new Group(
                Kind.Settings,
                settingRows.Select(SettingsItem).ToList(),
                settingRows.Count));
        }

        add(Kind.Actions, actions);
        return groups;
    }

    public static Item SettingsItem(SettingsSearchEntry e) =>
        new(e.Id, e.Label, e.Context.Length == 0 ? "Settings" : "Settings › " + e.Context);

    /// Rows the panel may ever show (action rows search but draw no row).
    public static IReadOnlyList<SettingsSearchEntry> SettingsShown(IEnumerable<SettingsSearchEntry> index) =>
        index.Where(e => SettingsSearch.ActionId(e.Target) is null).ToList();

    /// Selection start (normalized exact-title row wins over insertion order),
    /// as (group index, row index) into `groups`.
    public static (int group, int row) StartRow(IReadOnlyList<Group> groups, string query)
    {
        string q = Normalize(query);
        for (int gi = 0; gi < groups.Count; gi++)
        {
            for (int ri = 0; ri < groups[gi].Rows.Count; ri++)
            {
                // The first exact title match in panel order wins. A later group's exact match
                // never beats an earlier one.
                if (Normalize(groups[gi].Rows[ri].Title) == q)
                    return (gi, ri);
            }
        }
        // (0, 0) is returned even when groups is empty, so callers must check the count before
        // indexing.
        return (0, 0);
    }

    /// The first row of the first non-empty group, with its group kind.
    public static (Kind kind, Item item)? First(IReadOnlyList<Group> groups)
    {
        // Results never adds empty groups, but lists built elsewhere may contain them, so they are
        // skipped here.
        var g = groups.FirstOrDefault(g => g.Rows.Count > 0);
        if (g is null) return null;
        return (g.Kind, g.Rows[0]);
    }

    /// The newest upstream release's semantic part only (`0.15.0+b941f08a8 …` →
    /// `0.15.0`, `v2.0.1-rc.1 …` → `2.0.1`); the dialog shows `Taltedex 0.15.0`.
    public static string ShortVersion(string version)
    {
        string v = version.Trim();
        // Only one leading "v" is removed.
        if (v.StartsWith('v') || v.StartsWith('V'))
            v = v[1..];
        // Everything from the first '+' or '-' is cut. A string starting with one of them yields
        // "". Text after a space survives unless one of them precedes it.
        int cut = v.IndexOfAny(new[] { '+', '-' });
        return cut < 0 ? v : v[..cut];
    }

    /// What the connected gateway supports, gating which action rows appear.
    public sealed record ActionFacts(bool Writable = true, bool Kanban = false, bool CommandCenter = false, string? Version = null);

    public static IReadOnlyList<Item> Actions(ActionFacts facts)
    {
        var items = new List<Item>();
        // A read-only gateway gets only the performance-logs row.
        if (facts.Writable)
        {
            items.Add(new Item("new-chat", "New Chat", Keywords: new[] { "chat", "message", "start", "compose" }, Glyph: "\uE70F"));
            items.Add(new Item("new-bot", "New Bot", Keywords: new[] { "bot", "profile", "create", "add" }, Glyph: "\uE710"));
            if (facts.Kanban)
                items.Add(new Item("new-task", "New Kanban Task", Keywords: new[] { "kanban", "task", "card", "add" }, Glyph: "\uE710"));
            if (facts.CommandCenter)
            {
                items.Add(new Item("restart-gateway", "Restart Gateway", Keywords: new[] { "restart", "reboot", "gateway" }, Glyph: "\uE72C"));
                // The version line is part of the searchable text, so "taltedex 0.15" also finds
                // this row. With no version the detail stays "".
                string shortVersion = facts.Version is { } v ? ShortVersion(v) : "";
                items.Add(new Item("update-taltedex", "Update Taltedex",
                    Detail: shortVersion.Length > 0 ? "Taltedex " + shortVersion : "", Keywords: new[] { "update", "upgrade", "version" }, Glyph: "\uE896"));
            }
        }

        items.Add(new Item("perf-logs", "Send Performance Logs", "Settings › About",
            new[] { "performance", "logs", "diagnostics", "janky" }, "\uE9D9"));
        return items;
    }

    /// Detail line for a bot row; the default bot and bots whose name equals
    /// their id show just `Bot`.
    public static string BotDetail(string id, string name)
    {
        // The comparison is ordinal and case-sensitive, so a name differing from the id only in
        // case still shows the id.
        return id == "default" || id == name ? "Bot" : "Bot · " + id;
    }

    /// Same normalization the sessions page applies to fresh gateway snapshots.
    public static string SessionTitle(string? title)
    {
        string? trimmed = title?.Trim();
        // Null, empty and whitespace-only titles all become "Untitled Chat".
        return trimmed is { Length: > 0 } ? trimmed : "Untitled Chat";
    }

    /// Utility sessions that the session list hides.
    public static bool HiddenSession(string title) =>
        title == "Bot Chat" || (title ?? "").StartsWith("Group: ", StringComparison.Ordinal);
}

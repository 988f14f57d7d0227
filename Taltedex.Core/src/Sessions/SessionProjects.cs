namespace Taltedex.Core.Sessions;

/// <summary>
/// Project keys, the project menu's entries, and the states shared by each session's dot and the
/// header's summary.
/// </summary>
public static class SessionProjects
{
    public const string HomeKey = "home";
    public const string HomeLabel = "Home";

    /// <summary>
    /// Trailing slashes are dropped so "/a/b/" and "/a/b" share a key, but a lone "/" is kept. An
    /// empty root falls back to profile and id, which keeps rootless projects apart across
    /// profiles.
    /// </summary>
    public static string KeyOf(SessionProject project, string profile)
    {
        var root = project.Root.Trim();
        while (root.Length > 1 && root.EndsWith('/')) root = root[..^1];
        return root.Length == 0 ? $"id:{profile}/{project.Id}" : root;
    }

    /// Every project targeted anywhere, first sighting wins: profiles named in `order` first,
    /// then the rest by name. The result is sorted by label, digit runs by value.
    public static List<SessionProjectEntry> Entries(
        IReadOnlyDictionary<string, List<SessionProject>> byProfile,
        IReadOnlyList<string> order)
    {
        var seen = new HashSet<string>();
        var result = new List<SessionProjectEntry>();
        // Profiles listed in `order` that exist come first, in that order, and the rest follow by
        // name. A profile named twice in `order` only revisits projects that `seen` rejects.
        foreach (var profile in order.Where(byProfile.ContainsKey).Concat(byProfile.Keys.Where(k => !order.Contains(k)).Order()))
            foreach (var project in byProfile[profile])
                if (seen.Add(KeyOf(project, profile)))
                    result.Add(new(KeyOf(project, profile), project.Label));
        // The label comparer can call two labels equal, e.g. "A01" and "a1", so the ordinal key
        // tie-break keeps the order fixed.
        return result.OrderBy(e => e.Label, NumericComparer.Instance).ThenBy(e => e.Key, StringComparer.Ordinal).ToList();
    }

    /// The menu's entries: every targeted project plus Home — but only once one exists, so a
    /// list still waiting on its first remote pull doesn't offer an empty filter.
    public static List<SessionProjectEntry> MenuEntries(
        IReadOnlyDictionary<string, List<SessionProject>> byProfile,
        IReadOnlyList<string> order)
    {
        var entries = Entries(byProfile, order);
        // Home is added after sorting, so it is always last whatever its label.
        if (entries.Count > 0) entries.Add(new(HomeKey, HomeLabel));
        return entries;
    }

    /// Which project a session belongs to. A cwd under no project's root is Home.
    public static string KeyOf(string cwd, string profile, IReadOnlyDictionary<string, List<SessionProject>> byProfile)
    {
        // A missing profile, an empty project list, no owner, or an owner id that matches none of
        // the projects all fall through to Home.
        if (byProfile.TryGetValue(profile, out var projects) && projects.Count > 0
            && SessionProject.OwnerOf(cwd, projects) is { } id
            && projects.FirstOrDefault(p => p.Id == id) is { } project) return KeyOf(project, profile);
        return HomeKey;
    }

    /// The event states a session's flags carry together — one truth behind both its dot and
    /// the header's counts, so the two can never disagree about what's true.
    public static HashSet<SessionProjectState> StatesOf(SessionSummary s)
    {
        // A session can hold several states at once, and nothing here ranks them.
        var states = new HashSet<SessionProjectState>();
        if (s.Status == SessionStatus.NeedsAttention) states.Add(SessionProjectState.NeedsYou);
        if (s.Unread) states.Add(SessionProjectState.Ready);
        if (s.IsRunning || s.Status == SessionStatus.Working) states.Add(SessionProjectState.Working);
        return states;
    }

    /// The most urgent state — its dot's colour.
    public static SessionProjectState StateOf(SessionSummary s) =>
        Enum.GetValues<SessionProjectState>().FirstOrDefault(StatesOf(s).Contains, SessionProjectState.Quiet);

    public static string? StateWords(IEnumerable<SessionSummary> sessions)
    {
        // Archived sessions never count. The words keep a fixed order, e.g. "Needs you · New", and
        // null means there is nothing to show.
        var states = sessions.Where(s => !s.Archived).SelectMany(StatesOf).ToHashSet();
        var words = new List<string>();
        if (states.Contains(SessionProjectState.NeedsYou)) words.Add("Needs you");
        if (states.Contains(SessionProjectState.Working)) words.Add("Working");
        if (states.Contains(SessionProjectState.Ready)) words.Add("New");
        return words.Count == 0 ? null : string.Join(" · ", words);
    }
}

/// Case-blind, with digit runs compared by value, so 1_2 < 1_9 < 1_10.
public sealed class NumericComparer : IComparer<string>
{
    public static readonly NumericComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        // Null compares as empty, so it sorts before any non-empty string.
        x ??= ""; y ??= "";
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int i0 = i, j0 = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // With leading zeros dropped, "007" and "7" tie, and a longer run is the bigger
                // number. Comparing digit strings rather than parsed ints means no run is too
                // long.
                var a = x[i0..i].TrimStart('0');
                var b = y[j0..j].TrimStart('0');
                if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
                int byValue = string.CompareOrdinal(a, b);
                if (byValue != 0) return byValue;
            }
            else
            {
                // Other characters compare one at a time by char code after ToLowerInvariant, not
                // by culture.
                int byChar = char.ToLowerInvariant(x[i]).CompareTo(char.ToLowerInvariant(y[j]));
                if (byChar != 0) return byChar;
                i++; j++;
            }
        }
        // When one side runs out, the side with less left is smaller, so "a" < "a1".
        return (x.Length - i).CompareTo(y.Length - j);
    }
}

/*
 * Reads each profile's plugin pages with limited concurrency, then folds the per-profile lists
 * into one list keyed by page name. ReadPagesAsync produces the dictionary that Merge consumes.
 * Merge also takes the profile order separately, because that order decides which copy of a page
 * wins. IsDue, with ReconnectGap, gates when the read runs again.
 */
namespace Taltedex.Core.Capabilities;

/// <summary>
/// Merges per-profile plugin-page reads into one by-name list across the fleet, and decides when the
/// page catalog is read again.
/// </summary>
public static class DashboardPagesMerge {
    /// <summary>
    /// The most profile reads in flight at once during the catalog's load, so a fleet-wide read cannot
    /// open many connections to a single gateway at the same instant.
    /// </summary>
    public const int ReadWidth = 2;

    /// <summary>
    /// The gap after which a page catalog is read again on reconnect. Kept here beside the merge so the
    /// time-throttle is checkable without waiting.
    /// </summary>
    public static readonly TimeSpan ReconnectGap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// True when a catalog read should run: there has been none yet, or the last one is now at least
    /// <see cref="ReconnectGap"/> old.
    /// </summary>
    public static bool IsDue(DateTimeOffset? lastRead, DateTimeOffset now) =>
        !lastRead.HasValue || now - lastRead.Value >= ReconnectGap;

    /// <summary>
    /// One merged list, ordered by a case insensitive comparison of the human labels in the current
    /// culture. Iteration follows <paramref name="bots"/>, so the order the lists arrive in decides which
    /// copy of a name that page keeps and the order of the profiles it records.
    /// </summary>
    public static List<PluginPageListed> Merge(
        IReadOnlyDictionary<string, IReadOnlyList<PluginDashboardPage>> byBot,
        IReadOnlyList<string> bots) {
        // Keys are ordinal, so "Notes" and "notes" are two separate pages.
        var byName = new Dictionary<string, (PluginDashboardPage Page, List<string> Profiles)>(StringComparer.Ordinal);
        foreach (var bot in bots) {
            // A profile in the order list that has no read result is skipped.
            if (!byBot.TryGetValue(bot, out var pages)) continue;
            foreach (var page in pages) {
                // The first profile that lists a name fixes which page copy is kept; later copies
                // only add their profile. Example: bots ["a","b"] both listing "notes" give one
                // entry with a's page and profiles [a, b].
                if (!byName.TryGetValue(page.Name, out var entry)) {
                    entry = (page, new List<string>());
                    byName[page.Name] = entry;
                }
                // Keeps a profile named twice in bots from being recorded twice.
                if (!entry.Profiles.Contains(bot)) entry.Profiles.Add(bot);
            }
        }
        // Sorting is by label, not name, so two differently named pages with the same label both
        // stay in the list.
        return byName.Values
            .OrderBy(e => e.Page.Label, StringComparer.CurrentCultureIgnoreCase)
            .Select(e => new PluginPageListed(e.Page, e.Profiles))
            .ToList();
    }

    /// <summary>
    /// Reads the plugin pages of each profile through <paramref name="fetch"/>, with at most
    /// <paramref name="width"/> reads in flight at once. Returns the profile-to-pages dictionary; a
    /// profile whose read returned null, or was skipped on cancellation, is left out.
    /// </summary>
    public static async Task<Dictionary<string, IReadOnlyList<PluginDashboardPage>>> ReadPagesAsync(
        IReadOnlyList<string> profiles,
        Func<string, Task<IReadOnlyList<PluginDashboardPage>?>> fetch,
        int width = ReadWidth,
        CancellationToken ct = default) {
        var results = new Dictionary<string, IReadOnlyList<PluginDashboardPage>>(StringComparer.Ordinal);
        // An empty profile list or a non-positive width returns an empty dictionary without
        // calling fetch.
        if (profiles.Count == 0 || width <= 0) return results;
        using var gate = new SemaphoreSlim(width, width);
        // Run is started for every profile at once below, but each call waits on the gate first.
        // With 5 profiles and width 2, at most two fetches run together.
        async Task<(string Profile, IReadOnlyList<PluginDashboardPage>? Result)> Run(string profile) {
            try { await gate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return (profile, null); }
            try {
                // A read that gets a slot after cancellation returns null without calling fetch,
                // and is then left out of the results.
                if (ct.IsCancellationRequested) return (profile, null);
                var pages = await fetch(profile).ConfigureAwait(false);
                return (profile, pages);
            } finally {
                // The slot is released in finally, so a fetch that throws still frees it for the
                // others.
                gate.Release();
            }
        }
        // WhenAll returns answers in profile order and rethrows if any Run failed.
        var answers = await Task.WhenAll(profiles.Select(Run).ToList()).ConfigureAwait(false);
        foreach (var answer in answers) {
            if (answer.Result is not { } pages) continue;
            // A profile listed twice keeps the later answer.
            results[answer.Profile] = pages;
        }
        return results;
    }
}

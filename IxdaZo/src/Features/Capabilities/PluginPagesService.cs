/*
 * Keeps a cache of plugin dashboard pages per account and per profile, and builds the merged page
 * list and the open targets from that cache. Register adds the place and follows account switches.
 * Use moves the roster and reconnect handlers to the new client and starts Refresh. Refresh reads
 * every profile on a background task and folds the results into PagesByAccount, raising Changed
 * only when a list differs. Note pushes a page list that was read elsewhere into the same cache.
 * PagesByAccount and LastRead are only touched while holding Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// What to open the plugin-page place on: which plugin page, where it came from
/// (<see cref="Profile"/> — so the fetch lands on the bot that serves it), the
/// roster's display name for that bot, and the bots that serve the same plugin.
/// </summary>
public sealed record PluginPageTarget(
    PluginDashboardPage Page,
    string Profile,
    string BotName,
    IReadOnlyList<(string Profile, string DisplayName)> OtherBots);

/// <summary>
/// Discovers the plugin dashboard pages served by the active account's bots and opens
/// them in the plugin-page place.
/// </summary>
public static class PluginPagesService
{
    /// <summary>
    /// The same id names the entry in Places.All, the registered viewer and the Navigator.Open
    /// target, so all three stay in step.
    /// </summary>
    public const string PlaceId = "plugin-page";
    /// <summary>Tile colour (RGB) of the plugin-page place.</summary>
    public const uint TileRgb = 0x00C7BE;

    /// <summary>
    /// Guards both dictionaries, which caller threads read and the background read in Refresh
    /// writes.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Pages read, per account, per profile.</summary>
    private static readonly Dictionary<string, Dictionary<string, IReadOnlyList<PluginDashboardPage>>>
        PagesByAccount = new(StringComparer.Ordinal);

    /// <summary>When each account was last read — reconnects that are not due skip the read.</summary>
    private static readonly Dictionary<string, DateTimeOffset> LastRead =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Belongs to the latest Refresh; a new Refresh or an account switch cancels it, so a stale
    /// read is dropped instead of stored.
    /// </summary>
    private static CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Kept so Use can unhook exactly the handlers it hooked.
    /// </summary>
    private static TaltedexClient? _client;
    private static bool _registered;

    /// <summary>The served pages of the active account changed — the nav rebuilds.</summary>
    public static event Action? Changed;

    /// <summary>Register the viewer once; safe to call from several features.</summary>
    public static void Register()
    {
        // Repeated calls return here, so handlers are never subscribed twice.
        if (_registered) { return; }
        _registered = true;
        // The place for plugin pages is added here, then registered like any other.
        if (Places.All.All(p => p.Id != PlaceId))
        {
            // Added only when no place in Places.All already has this id, so the list never holds
            // a duplicate.
            Places.All.Add(new Place(PlaceId, "Plugin Page", "\uF0E2", "tools", typeof(PluginWebPage),
                new[] { "plugin", "page", "dashboard", "wiki" }));
        }
        Places.Register(PlaceId, typeof(PluginWebPage));
        // The handler is subscribed before the current client is checked, so an account that is
        // already signed in is picked up now and later switches arrive through ClientChanged.
        AppState.ClientChanged += Use;
        if (AppState.Client is { } c) { Use(c); }
    }

    /// <summary>The active account changed.</summary>
    private static void Use(TaltedexClient? client)
    {
        // The old client is unhooked first, so its late events cannot start a Refresh for the
        // wrong account.
        if (_client is not null)
        {
            _client.BotsChanged -= OnBotsChanged;
            _client.Rpc.Reconnected -= OnReconnected;
        }
        _refreshCts?.Cancel();
        _refreshCts = null;
        _client = client;
        if (client is not null)
        {
            client.BotsChanged += OnBotsChanged;
            client.Rpc.Reconnected += OnReconnected;
            // Without a loaded roster Refresh would return early, so the read waits for
            // BotsChanged.
            if (client.Bots is not null) { Refresh(); }
        }
        // Raised even for a null client, because Listed then returns empty and the nav must drop
        // the old account's pages.
        Changed?.Invoke();
    }

    private static void OnBotsChanged() => Refresh();
    /// <summary>
    /// The reconnect flag is ignored; every reconnect goes through the throttle.
    /// </summary>
    private static void OnReconnected(bool _) => Refresh(reconnect: true);

    /// <summary>Every plugin page of the signed-in account, merged across profiles.</summary>
    public static IReadOnlyList<PluginPageListed> Listed()
    {
        var account = AppState.Client;
        if (account is null) { return Array.Empty<PluginPageListed>(); }
        var profiles = CapabilitiesServices.Bots().Select(b => b.Name).ToList();
        // With no bots, "default" still gives Merge a profile order.
        if (profiles.Count == 0) { profiles = new List<string> { "default" }; }
        Dictionary<string, IReadOnlyList<PluginDashboardPage>> byProfile;
        lock (Gate)
        {
            if (!PagesByAccount.TryGetValue(account.AccountId, out var got)) { return Array.Empty<PluginPageListed>(); }
            // The outer map is copied so Merge runs outside the lock; the inner lists are shared,
            // and this class only ever replaces them, never mutates them.
            byProfile = new Dictionary<string, IReadOnlyList<PluginDashboardPage>>(got, StringComparer.Ordinal);
        }
        return DashboardPagesMerge.Merge(byProfile, profiles);
    }

    /// <summary>The served page, or null if it is not known for that profile.</summary>
    public static PluginDashboardPage? PageFor(string name, string profile)
    {
        var id = AppState.Client?.AccountId;
        if (string.IsNullOrEmpty(id)) { return null; }
        lock (Gate)
        {
            // Null when the account, the profile or a page with that name is missing; the first
            // match wins.
            return PagesByAccount.TryGetValue(id, out var got) && got.TryGetValue(profile, out var pages)
                ? pages.FirstOrDefault(p => p.Name == name) : null;
        }
    }

    /// <summary>Adopt a roster just read out-of-band without re-reading: a page can land
    /// between polls, and browse must list it before the next read.</summary>
    public static void Note(IReadOnlyList<PluginDashboardPage> pages, string profile)
    {
        var id = AppState.Client?.AccountId;
        if (string.IsNullOrEmpty(id)) { return; }
        var changed = false;
        lock (Gate)
        {
            if (!PagesByAccount.TryGetValue(id, out var byProfile))
            { PagesByAccount[id] = byProfile = new Dictionary<string, IReadOnlyList<PluginDashboardPage>>(StringComparer.Ordinal); }
            // An identical list is not stored again and raises no Changed, so polling the same
            // roster does not rebuild the nav.
            if (!byProfile.TryGetValue(profile, out var prev) || !prev.SequenceEqual(pages))
            {
                // The spread copies the pages, so a later change to the caller's list cannot alter
                // the cache.
                byProfile[profile] = [.. pages];
                changed = true;
            }
        }
        // Raised after the lock is released, so handlers run without holding Gate.
        if (changed) { Changed?.Invoke(); }
    }

    /// <param name="reconnect">The transport just came up — reads that are not due are
    /// skipped (a reconnect storm is not a refresh button).</param>
    public static void Refresh(bool reconnect = false)
    {
        var client = AppState.Client;
        if (client is null) { return; }
        var account = client.AccountId;
        var profiles = CapabilitiesServices.Bots().Select(b => b.Name).ToList();
        if (profiles.Count == 0) { return; }   // fleet not loaded — the next roster change tries again
        var now = DateTimeOffset.UtcNow;
        lock (Gate)
        {
            // Only reconnects are throttled; a roster change always reads. The timestamp is
            // written before the read starts, so reconnects that follow within the window skip.
            if (reconnect && LastRead.TryGetValue(account, out var at) && !DashboardPagesMerge.IsDue(at, now))
            { return; }
            LastRead[account] = now;
        }
        _refreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        // Bound to the session of the client captured above, so the read stays on that account
        // even if the active client changes.
        var api = new DashboardPagesApi(client.Session);
        _ = Task.Run(async () =>
        {
            try
            {
                // Per profile: a failed read is absent, not "no pages" (a failing profile must
                // not wipe another profile's page from the nav).
                var byProfile = await DashboardPagesMerge.ReadPagesAsync(profiles, async profile =>
                {
                    try { return await api.ListAsync(profile, cts.Token).ConfigureAwait(false); }
                    catch (Exception) { return null; }
                }, 2, cts.Token).ConfigureAwait(false);
                // The result is dropped if a newer Refresh took over or the account switched while
                // the read was in flight.
                if (cts.IsCancellationRequested || AppState.Client?.AccountId != account) { return; }
                if (byProfile.Count == 0)
                {
                    // Nothing read this cycle (whole fleet failing). Allow the NEXT bot-roster
                    // change to refresh within the throttle window, while keeping the
                    // last-known pages.
                    lock (Gate) { LastRead.Remove(account); }
                    return;
                }
                // Only profiles read in this cycle are written; a profile that failed keeps its
                // last-known pages.
                bool any = false;
                lock (Gate)
                {
                    if (!PagesByAccount.TryGetValue(account, out var storedByProfile))
                    { PagesByAccount[account] = storedByProfile = new Dictionary<string, IReadOnlyList<PluginDashboardPage>>(StringComparer.Ordinal); }
                    foreach (var (profile, pages) in byProfile)
                    {
                        if (!storedByProfile.TryGetValue(profile, out var old) || !old.SequenceEqual(pages))
                        { storedByProfile[profile] = pages; any = true; }
                    }
                }
                // Raised once per cycle, and only if some profile's list changed.
                if (any) { Changed?.Invoke(); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLog.Note("plugin-pages", "discovery failed: " + ex.GetType().Name); }
        }, cts.Token);
    }

    /// <summary>Open the plugin-page place at one page parked in its argument.</summary>
    public static void Open(PluginDashboardPage page, string? profile = null)
    {
        // Makes Open work even when no feature has registered the place yet.
        Register();
        var target = BuildTarget(page, profile);
        Navigator.Open(PlaceId, target);
    }

    /// <summary>Resolve what the place was launched with — a bare page is resolved
    /// to a target.</summary>
    public static PluginPageTarget? ResolveTarget(object? argument) => argument switch
    {
        PluginPageTarget t => t,
        PluginDashboardPage p => BuildTarget(p, null),
        _ => null,
    };

    /// <summary>The profiles from the merged page list, else the requested one (or the
    /// default).</summary>
    private static PluginPageTarget BuildTarget(PluginDashboardPage page, string? requestedProfile)
    {
        // Null when the merged list has no page by this name, for example before the first read
        // lands.
        var served = Listed().FirstOrDefault(x => x.Page.Name == page.Name)?.Profiles;
        var profiles = served ?? new[] { requestedProfile ?? "default" };
        // A requested profile always wins, even one that is not listed; for example, a request for
        // "work" with served ["home"] gives "work". Without a request the first served profile is
        // used, then "default".
        var profile = requestedProfile is not null && profiles.Contains(requestedProfile)
            ? requestedProfile
            : requestedProfile ?? profiles.FirstOrDefault() ?? "default";
        // Prefer a profile-specific page the native viewer can switch to.
        var forProfile = PageFor(page.Name, profile) ?? page;
        // Holds every serving profile, the chosen one included, but only when there are at least
        // two; with one there is nothing to switch to, so it stays empty.
        var others = profiles.Count > 1
            ? profiles.Select(p => (p, CapabilitiesServices.BotName(p))).ToList()
            : new List<(string, string)>();
        return new PluginPageTarget(forProfile, profile, CapabilitiesServices.BotName(profile), others);
    }
}

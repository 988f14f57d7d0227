namespace IxdaZo.Features.Capabilities;

using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using IxdaZo.Services;

// The one place Capabilities/ServerIssues is handed the client. Keeps the tile informed about a
// server failure that lives outside an open conversation:
//   - the sweep: every non-hidden bot's servers, two profiles at a time, when the bot list changes,
//     plus a slow poll (a connector that goes down mid-session); after a failure it reads again
//     once the connector's retries are over
//   - connection.update: a connector's runtime turned up or vanished, handed to the managed states
internal static class CapabilitiesServices
{
    /// <summary>
    /// At most one sweep loop runs at a time: Sweep leaves the running loop alone while its profile
    /// list is unchanged, otherwise cancels it before it starts its own, and Use cancels it so the
    /// next client can start its own.
    /// </summary>
    static CancellationTokenSource _sweep;

    // The running loop's profile list.
    static List<string> _sweepProfiles;

    static readonly Dictionary<string, ManagedAppsState> ManagedStates = [];

    static readonly Dictionary<string, QuavavanAccount> QuavavanAccounts = [];

    public static TaltedexClient Client { get; private set; }

    public static CapabilitiesApi Api { get; private set; }

    public static ManagedConnectorsApi Managed { get; private set; }

    // A connector's runtime turned up or vanished (connection.update). The Connections page
    // subscribes while it is open.
    public static event Action ManagedChanged;

    public static void Use(TaltedexClient client)
    {
        // Unhook the previous client first, or its events and bot changes keep reaching this class
        // after the switch.
        if (Client is not null)
        {
            Client.Rpc.Event -= OnEvent;
        }

        if (Client is not null)
        {
            Client.BotsChanged -= Sweep;
        }

        // Cancelling also aborts the reads in flight, since each one is given this token.
        _sweep?.Cancel();
        Client = client;

        // These states and accounts were built on the previous client's connection, so none of
        // them may outlive it. Both dictionaries share this one lock.
        lock (ManagedStates)
        {
            ManagedStates.Clear();
            QuavavanAccounts.Clear();
        }

        // With no client the issues are scoped to the empty account id.
        Issues.Use(client?.AccountId ?? "");

        if (client is null)
        {
            Api = null;
            Managed = null;
            return;
        }

        Api = new CapabilitiesApi(client.Session, client.Rpc);
        Managed = new ManagedConnectorsApi(client.Rpc);
        client.Rpc.Event += OnEvent;
        client.BotsChanged += Sweep;
        // Before the bot list has arrived there is nothing to sweep; BotsChanged starts the sweep
        // once it does.
        if (client.Bots is not null)
        {
            Sweep();
        }
    }

    public static ManagedAppsState ManagedFor(string profile)
    {
        lock (ManagedStates)
        {
            if (!ManagedStates.TryGetValue(profile, out var state))
            {
                ManagedStates[profile] = state = new ManagedAppsState(Managed, profile);
            }

            return state;
        }
    }

    // The Quavavan account this machine has for the profile: signed in with somebody's
    // subscription, or not, auto-reload switched on. The home page shows it under Models; the
    // Providers page offers to set it up. One per profile, because each profile has its own
    // connector.
    //
    // Wired here rather than left to QuavavanAccount's defaults: it opens sign-ins and links the
    // built-in browser, and the defaults do neither (a null Accepts refuses every link, a null
    // Open reports that nothing would open it).
    public static QuavavanAccount QuavavanFor(string profile)
    {
        lock (ManagedStates)
        {
            if (!QuavavanAccounts.TryGetValue(profile, out var account))
            {
                QuavavanAccounts[profile] = account = new QuavavanAccount(Client.Session)
                {
                    // Only our links, only entire: a portal URL names the account behind it.
                    // Loopback counts if the app came up against one (a dev sandbox), as the
                    // other loopback carve-outs in this app count. A link Kit.SafeLink rejects
                    // is not one of ours, and not something to open in the browser either.
                    Accepts = link =>
                    {
                        Uri url = Kit.SafeLink(link);
                        return url is not null && (url.Scheme == Uri.UriSchemeHttps || LoopbackGateway)
                            ? url
                            : null;
                    },
                    Open = url =>
                    {
                        Kit.Open(url.ToString());
                        return true;
                    }
                };

                // ContinueWith runs whether or not the reload succeeded, so the Connections page
                // is told either way.
                account.SignedIn += () => ManagedFor(profile).ReloadAsync().ContinueWith(_ => ManagedChanged?.Invoke());
            }

            return account;
        }
    }

    // True when this machine's app talks to a gateway on loopback: a development sandbox. The
    // portal of such a gateway is on the loopback too, and a link to it must open, where a link
    // to the public portal must not.
    public static bool LoopbackGateway => Client?.Session.Address is { } address && address.Base.IsLoopback;

    /// <summary>
    /// Every profile's state sees the payload and reports whether it changed anything. The event is
    /// raised once, after the lock is released.
    /// </summary>
    static void OnEvent(RpcEvent ev)
    {
        if (ev.Type != "connection.update")
        {
            return;
        }

        bool any = false;
        lock (ManagedStates)
        {
            foreach (ManagedAppsState state in ManagedStates.Values)
            {
                any |= state.Apply(ev.Payload);
            }
        }

        if (any)
        {
            ManagedChanged?.Invoke();
        }
    }

    static void Sweep()
    {
        IReadOnlyList<Bot> bots = Client?.Bots;
        if (bots is null || Api is not { } api)
        {
            return;
        }

        // The profile list is fixed when the loop starts.
        List<string> profiles = ServerIssues.SweepOrder(bots.Where(b => !b.Hidden).Select(b => b.Name));
        // BotsChanged fires after every read of the bot list, so a live loop is restarted only when
        // the list it sweeps changed.
        if (_sweep is { IsCancellationRequested: false } && profiles.SequenceEqual(_sweepProfiles))
        {
            return;
        }

        _sweep?.Cancel();
        _sweepProfiles = profiles;

        // The loop keeps its own source, so it keeps checking its own cancellation after _sweep is
        // replaced.
        CancellationTokenSource cts = _sweep = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                bool sawFailure = false;
                // Two profiles are read at a time, so a slow gateway never gets more than two
                // requests from this loop.
                for (int i = 0; i < profiles.Count && !cts.IsCancellationRequested; i += 2)
                {
                    var pair = await Task.WhenAll(profiles.Skip(i).Take(2).Select(async p =>
                    {
                        // A failed or cancelled read leaves that profile out of this round, and
                        // its last report stays as it was; the other profile is unaffected.
                        try { return (profile: p, servers: await api.ServersWithStatusAsync(p, cts.Token)); }
                        catch (Exception) { return (profile: p, servers: (List<McpServer>)null); }
                    }));
                    foreach ((string profile, List<McpServer> servers) in pair)
                    {
                        if (servers is not null)
                        {
                            // Only an enabled server marked "failed" triggers the quick recheck.
                            sawFailure |= servers.Any(s => s.Enabled && s.Status == "failed");
                            Issues.Report(profile, servers);
                        }
                    }
                }

                // A dead connector runs its bounded retries before the last read sees it, so check
                // again once they are over; otherwise a fresh failure does not show until the next poll.
                int delay = sawFailure
                    ? (int)(ServerIssues.Debounce + TimeSpan.FromSeconds(2)).TotalMilliseconds
                    : 10 * 60_000; // picks up a connector that goes down mid-session
                // Cancellation ends the loop; otherwise the list is read again after the delay:
                // 600,000 ms (ten minutes) normally, or Debounce plus two seconds after a failure.
                try { await Task.Delay(delay, cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    // "default" first, then the display name A-Z: the order the bot switcher in the title bar keeps,
    // so Preferences reads the same.
    public static List<Bot> Bots() =>
        Client?.Bots is { } bots
            ? bots.Where(b => !b.Hidden).OrderBy(b => b.Name == "default" ? 0 : 1)
                .ThenBy(b => b.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList()
            : [];

    /// <summary>
    /// A profile missing from the bot list still gets a name: "default" reads as "Taltedex", any
    /// other is passed to DisplayName.Title.
    /// </summary>
    public static string BotName(string profile) =>
        Client?.Bots?.FirstOrDefault(b => b.Name == profile)?.DisplayName
        ?? (profile == "default" ? "Taltedex" : DisplayName.Title(profile));

    public static Microsoft.UI.Dispatching.DispatcherQueue Ui { get; set; }

    // Which connectors cannot reach their server right now, and when each one was first seen
    // failing (per profile). Drives the alert dot on Capabilities, the Connections entry and the
    // matching app icon, and keeps the tile honest about an outage outside an open conversation.
    // capabilities.json in the app's data folder (per account: the same connector name can mean two
    // different servers).
    public static ServerIssues Issues { get; } =
        new ServerIssues(new JsonFileStore(Path.Combine(AppPaths.Root, "capabilities.json")));

    // The MCP servers published in the registries MarketCatalogs reads, cached on disk in the
    // catalogs folder.
    public static WebCatalog<PluginCatalogEntry> PluginCatalog { get; } =
        MarketCatalogs.Plugins(Path.Combine(AppPaths.Root, "catalogs"));

    // The skills market, cached on disk in the same catalogs folder.
    public static WebCatalog<MarketSkill> SkillCatalog { get; } =
        MarketCatalogs.Skills(Path.Combine(AppPaths.Root, "catalogs"));
}

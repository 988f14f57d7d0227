/*
 * Talks to a browser plugin through a gateway. It finds which of two plugin base paths answers a
 * health check, caches a ready answer for a limited time, and builds the cloud, choice,
 * Chrome-profile and own-browser requests on that result. Every request method first awaits
 * PluginAsync, so they all share the resolved base path and its health. Connection states from the
 * gateway subscription pass through Post, and a restored link reaches each live, weakly held watch
 * session and the activity channel. Shutdown disposes the subscription, shuts sessions down and
 * clears the cache, and later restores are ignored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using Taltedex.Core.Screen;

namespace Taltedex.Core.Browser;

public sealed class BrowserService
{
    public IBrowserGateway   Gateway  { get; }
    public IKeyValueStore    Prefs    { get; }
    public BrowserLastPages? LastPages { get; set; }
    /// <summary>
    /// Set at construction from the gateway's base URL. When true, PluginAsync may post hosted=true
    /// to the plugin's cloud endpoint.
    /// </summary>
    public bool HostedGateway { get; set; }
    public IBrowserImageDecoder ImageDecoder { get; set; } = ManagedBrowserImageDecoder.Instance;
    public string AccountId { get; set; }

    public bool IsShutDown { get; private set; }
    public Action<string>? Note { get; set; }

    /// <summary>
    /// Captured from the constructing thread and null when that thread had no context. When it is
    /// null, Post runs work inline on whatever thread calls it.
    /// </summary>
    readonly SynchronizationContext? _main;
    /// <summary>
    /// Guards _watchers, _ready and _base. PluginAsync continuations use ConfigureAwait(false) and
    /// can touch these from any thread.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Weak references, so registering a session does not keep it alive. Dead entries are pruned in
    /// LiveWatchers.
    /// </summary>
    readonly List<WeakReference<BrowserWatchSession>> _watchers = new();
    readonly IDisposable _states;
    /// <summary>
    /// The base path tried first. PluginAsync overwrites it with whichever candidate answered
    /// health, so the next lookup starts there.
    /// </summary>
    string _base = "/api/plugins/ixdazo-browser";

    public BrowserService(IBrowserGateway gateway, IKeyValueStore? prefs = null)
    {
        Gateway   = gateway;
        Prefs     = prefs ?? new MemoryStore();
        AccountId = gateway.AccountId;
        HostedGateway = BrowserWire.IsCloudHost(gateway.BaseUrl);
        _main = SynchronizationContext.Current;
        // Each state is routed through Post, so _lastState is read and written under the same
        // thread rule without the lock. The subscription is disposed in Shutdown.
        _states = gateway.ConnectionStates(state => Post(() => HandleConnectionState(state)));
    }

    /// <summary>
    /// Null until the first notification, so the first state can never count as a restore.
    /// </summary>
    ConnectionState? _lastState;

    public static BrowserService For(TaltedexClient client, IKeyValueStore prefs,
                                     BrowserLastPages? lastPages = null,
                                     IBrowserImageDecoder? imageDecoder = null) =>
        new(new ClientBrowserGateway(client), prefs) { LastPages = lastPages,
                                                      ImageDecoder = imageDecoder ?? ManagedBrowserImageDecoder.Instance };

    // Public for the native shell: one post door on this service's own
    // thread rule. No PostToMain means same thread, or the captured
    // owner; a shell that owns a loop can send its closures back onto
    // it, which is what keeps browsing free of any assumption about
    // where a session is driven from.
    public Action<Action>? PostToMain { get; set; }

    // The one activity channel, created on first use and reused,
    // every session riding it.
    BrowserActivityChannel? _activity;
    public BrowserActivityChannel? Activity =>
        _activity ??= new BrowserActivityChannel(this);

    /// <summary>
    /// PostToMain wins when set. Otherwise work runs inline with no captured context or when
    /// already on it, and is queued without waiting in every other case.
    /// </summary>
    internal void Post(Action work)
    {
        if (PostToMain is { } post) { post(work); return; }
        if (_main == null || SynchronizationContext.Current == _main)
        {
            work();
        }
        else
        {
            _main.Post(_ => work(), null);
        }
    }

    void HandleConnectionState(ConnectionState state)
    {
        // The old value is read and the new one stored before the check, so each transition is
        // compared once. For example, A then B then C compares (A,B) and then (B,C).
        var last = _lastState;
        _lastState = state;
        if (last is { } before && BrowserLinkRule.Restored(before, state))
            LinkRestored();
    }

    public void Register(BrowserWatchSession session)
    {
        // Registering the same session twice adds two entries, so it would receive each
        // notification twice.
        lock (_gate) _watchers.Add(new WeakReference<BrowserWatchSession>(session));
    }

    List<BrowserWatchSession> LiveWatchers()
    {
        lock (_gate)
        {
            // Pruning and snapshotting under the lock lets callers call into sessions outside it.
            // A target collected between RemoveAll and Select yields null, which OfType drops.
            _watchers.RemoveAll(w => !w.TryGetTarget(out _));
            return _watchers.Select(w => w.TryGetTarget(out var s) ? s : null)
                            .OfType<BrowserWatchSession>().ToList();
        }
    }

    /// <summary>
    /// Reading this also prunes dead entries as a side effect.
    /// </summary>
    internal int DebugWatcherCount => LiveWatchers().Count;

    public void Shutdown()
    {
        // A second call returns at once. Restores already queued before this point still reach
        // LinkRestored, which then returns early.
        if (IsShutDown) return;
        IsShutDown = true;
        _states.Dispose();
        foreach (var session in LiveWatchers()) session.ShutDown();
        lock (_gate)
        {
            _watchers.Clear();
            // Clearing the cache under the same lock forces the next PluginAsync to query health
            // again.
            _ready = null;
        }
        _activity?.Shutdown();
    }

    public void LinkRestored()
    {
        if (IsShutDown) return;
        foreach (var session in LiveWatchers()) session.LinkRestored();
        _activity?.LinkRestored();
    }

    // A health answer is fine for five minutes. Shaking the plugin up
    // on every picker open, settings visit and pane build was loading
    // the link for nothing: caching it gives all those paths one fresh
    // answer, and every real state change forgets it on its own.
    public static readonly TimeSpan HealthReuse = TimeSpan.FromMinutes(5);
    (BrowserPluginInfo Info, DateTimeOffset Checked)? _ready;

    public BrowserPluginInfo? CachedPlugin
    {
        get
        {
            lock (_gate)
            {
                // For example, an answer checked four minutes ago is returned, and one checked six
                // minutes ago gives null. Only Ready answers are ever stored.
                if (_ready is { } cached && DateTimeOffset.UtcNow - cached.Checked < HealthReuse)
                    return cached.Info;
                return null;
            }
        }
    }

    public void ForgetPlugin() { lock (_gate) _ready = null; }

    /// <summary>
    /// Only a GatewayException with status 404 counts, and it is used to treat an absent endpoint
    /// as a missing feature.
    /// </summary>
    public static bool IsMissing(Exception error) => error is GatewayException { Status: 404 };

    public async Task<BrowserPluginInfo> PluginAsync(bool fresh = false, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // With fresh set, the cache is skipped, but a successful lookup still rewrites it.
        if (!fresh && CachedPlugin is { } cached) return cached;

        string first, other;
        lock (_gate)
        {
            first = _base;
        }

        // _base only ever holds one of the two known paths, so other is always the remaining one.
        // If first is the ixdazo path, other is the dispatch path, and the reverse.
        other = first == "/api/plugins/ixdazo-browser" ? "/api/plugins/dispatch-browser"
                                                          : "/api/plugins/ixdazo-browser";
        // The limit applies to each request, and the hosted repair can add two more requests with
        // the same limit.
        var limit = timeout ?? TimeSpan.FromSeconds(8);
        foreach (var candidate in new[] { first, other })
        {
            try
            {
                var health = await Gateway.JsonAsync("GET", candidate + "/health", timeout: limit, ct: ct).ConfigureAwait(false);
                lock (_gate)
                {
                    // The base is remembered as soon as health answers, even when setup is not
                    // Ready.
                    _base = candidate;
                }
                // If the bundled surface drifted to a desktop gateway,
                // retell it where the OS pointer is.
                if (HostedGateway && BrowserHealth.KnowsHosted(health) && !BrowserHealth.Hosted(health))
                {
                    // Failures in the repair are swallowed. If the POST or the second GET fails,
                    // the first health answer stands.
                    try
                    {
                        await Gateway.JsonAsync("POST", candidate + "/cloud",
                            body: new JsonObject { ["hosted"] = true },
                            timeout: limit, ct: ct).ConfigureAwait(false);
                        health = await Gateway.JsonAsync("GET", candidate + "/health",
                            timeout: limit, ct: ct).ConfigureAwait(false);
                    }
                    catch { }
                }
                // The third argument is true only when the answer came from the dispatch path.
                var info = new BrowserPluginInfo(candidate, health,
                    candidate == "/api/plugins/dispatch-browser");
                lock (_gate)
                {
                    // A non-ready answer clears the cache rather than keeping an older ready one,
                    // so callers keep asking.
                    _ready = info.Setup == BrowserSetup.Ready
                        ? (info, DateTimeOffset.UtcNow)
                        : null;
                }
                return info;
            }
            catch (GatewayException error) when (error.Status == 404)
            {
                // A 404 on the first path falls through to the other. A 404 on the second clears
                // the cache and rethrows. Other errors, including timeouts and cancellation,
                // propagate at once without trying the other path or clearing the cache.
                if (candidate == first) continue;
                ForgetPlugin();
                throw;
            }
        }
        ForgetPlugin();
        throw new GatewayException("http", "The gateway answered 404.", 404);
    }

    public async Task<OwnBrowser?> OwnBrowserAsync(string profile, CancellationToken ct = default)
    {
        var plugin = await PluginAsync(ct: ct).ConfigureAwait(false);
        // Only the /bots call is covered. A 404 from PluginAsync itself still propagates.
        try
        {
            return OwnBrowser.Parse(await Gateway.JsonAsync("GET", plugin.Base + "/bots", ct: ct).ConfigureAwait(false), profile);
        }
        catch (Exception error) when (IsMissing(error))
        {
            // An old bundled surface has no own-browser notion.
            return null;
        }
    }

    public async Task<BrowserChoice?> ChoiceAsync(string profile, CancellationToken ct = default)
    {
        var plugin = await PluginAsync(ct: ct).ConfigureAwait(false);
        // Returns null when setup is not Ready or when health offers neither a choice nor cloud.
        // The profile travels as a query parameter.
        if (plugin.Setup != BrowserSetup.Ready ||
            (!BrowserHealth.OffersChoice(plugin.Health) && !BrowserHealth.OffersCloud(plugin.Health)))
        {
            return null;
        }

        return BrowserChoice.Parse(await Gateway.JsonAsync("GET", plugin.Base + "/choice",
            new[] { new KeyValuePair<string, string>("profile", profile) }, ct: ct).ConfigureAwait(false));
    }

    public async Task<BrowserCloud?> CloudAsync(CancellationToken ct = default)
    {
        var plugin = await PluginAsync(ct: ct).ConfigureAwait(false);
        if (plugin.Setup != BrowserSetup.Ready || !BrowserHealth.OffersCloud(plugin.Health)) return null;
        return BrowserCloud.Parse(await Gateway.JsonAsync("GET", plugin.Base + "/cloud", ct: ct).ConfigureAwait(false));
    }

    public async Task<BrowserCloud> SaveCloudKeyAsync(string key, CancellationToken ct = default)
    {
        var plugin = await PluginAsync(ct: ct).ConfigureAwait(false);
        // A null parse result becomes a GatewayException, so callers get a value or an exception.
        // This request allows 30 seconds.
        return BrowserCloud.Parse(await Gateway.JsonAsync("POST", plugin.Base + "/cloud",
            body: new JsonObject { ["key"] = key },
            timeout: TimeSpan.FromSeconds(30), ct: ct).ConfigureAwait(false))
            ?? throw new GatewayException("not-taltedex", "The gateway sent something unexpected.");
    }

    public async Task<BrowserCloud> SetCloudForAllAsync(bool on, CancellationToken ct = default)
    {
        var plugin = await PluginAsync(ct: ct).ConfigureAwait(false);
        // Same shape as SaveCloudKeyAsync, but the body carries the all flag and the timeout is
        // 120 seconds.
        return BrowserCloud.Parse(await Gateway.JsonAsync("POST", plugin.Base + "/cloud",
            body: new JsonObject { ["all"] = on },
            timeout: TimeSpan.FromSeconds(120), ct: ct).ConfigureAwait(false))
            ?? throw new GatewayException("not-taltedex", "The gateway sent something unexpected.");
    }

    // One GET updates every settings affordance. Hosted rows answer
    // only when the deployed surface has the key feature; local rows
    // answer from the API-key state.
    public async Task<(BrowserCloud Cloud, bool Toggleable, bool Hosted)?> CloudSettingsAsync(CancellationToken ct = default)
    {
        var found = await PluginAsync(ct: ct).ConfigureAwait(false);
        // A legacy or missing plugin is reported as a 404, so callers using IsMissing handle it
        // like an absent endpoint. A plugin that is not ready or offers no cloud gives null
        // instead.
        if (found.Legacy || found.Setup == BrowserSetup.Missing)
            throw new GatewayException("http", "The gateway answered 404.", 404);
        if (found.Setup != BrowserSetup.Ready ||
            !BrowserHealth.OffersCloud(found.Health)) return null;

        var cloud = BrowserCloud.Parse(await Gateway.JsonAsync(
            "GET", found.Base + "/cloud", ct: ct).ConfigureAwait(false));
        if (cloud is null) return null;
        // Toggleable comes from the cloud-for-all capability and Hosted from the health flag.
        return (cloud,
                BrowserHealth.OffersCloudForAll(found.Health),
                BrowserHealth.Hosted(found.Health));
    }

    public async Task<ChromeProfiles> ChromeProfilesAsync(CancellationToken ct = default)
    {
        var plugin = await PluginAsync(ct: ct).ConfigureAwait(false);
        return ChromeProfiles.Parse(await Gateway.JsonAsync("GET", plugin.Base + "/chrome-profiles", ct: ct).ConfigureAwait(false));
    }

    public async Task<BrowserChoice> SetChoiceAsync(string profile, BrowserChoiceChange change, CancellationToken ct = default)
    {
        var plugin = await PluginAsync(ct: ct).ConfigureAwait(false);
        var body = new JsonObject { ["profile"] = profile };
        // Each change adds its own fields. Refresh, Window and TakeOver leave mode unset, and an
        // unmatched change sends only the profile.
        switch (change)
        {
            case BrowserChoiceChange.Own:
                body["mode"] = "own";
                break;
            case BrowserChoiceChange.Copy copy:
                body["mode"] = "copy";
                body["source"] = copy.Source;
                break;
            case BrowserChoiceChange.Refresh:
                body["refresh"] = true;
                break;
            case BrowserChoiceChange.Window window:
                body["window"] = window.Normal ? "normal" : "hidden";
                break;
            case BrowserChoiceChange.TakeOver:
                body["take_over"] = true;
                break;
            case BrowserChoiceChange.Cloud:
                body["mode"] = "cloud";
                break;
        }

        // Allows 600 seconds, and a null parse result becomes a GatewayException.
        return BrowserChoice.Parse(await Gateway.JsonAsync("POST", plugin.Base + "/choice",
            body: body,
            timeout: TimeSpan.FromSeconds(600), ct: ct).ConfigureAwait(false))
            ?? throw new GatewayException("not-taltedex", "The gateway sent something unexpected.");
    }
}

using Taltedex.Core.Net;

namespace Taltedex.Core.Browser;

/// <summary>The watch view's logic: which bot's browser to follow, taking over, keyboard, cursor, the
/// address bar, notices, the last page seen and the add-on checkpoint. The platform decodes and draws
/// the stage and the cursor (<see cref="IBrowserStageHost"/> underneath, <see cref="IBrowserViewerHost"/> for the rest).</summary>
public sealed class BrowserViewerController : IBrowserStageHost
{
    // There is at most one open browser.

    private static WeakReference<BrowserViewerController>? _current;

    /// <summary>
    /// A weak reference, so a viewer the platform has let go of stops counting as current even
    /// without Close.
    /// </summary>
    public static BrowserViewerController? Current =>
        _current is not null && _current.TryGetTarget(out var c) ? c : null;

    public static bool IsUp => Current is not null;

    /// <summary>
    /// A closing viewer no longer counts as watching the profile.
    /// </summary>
    public static bool IsWatching(string profile) =>
        Current is { } c && !c.Closing && c.Scope.Profile == profile;

    /// <summary>
    /// The completion always runs: right away with no viewer, otherwise once Close has torn it
    /// down.
    /// </summary>
    public static void CloseCurrent(Action completion)
    {
        if (Current is { } c)
            c.Close(completion);
        else
            completion();
    }

    /// <summary>
    /// Sent word for word as a chat message to the main bot through AskToInstall, so any change
    /// here changes what that bot does.
    /// </summary>
    const string InstallPrompt =
        "Please install IxdaZo's browser plugin on this Taltedex, so I can watch a bot's browser from this PC and take it over when it needs me. Do it yourself with your terminal tools; ask me only for what you can't do.\r\n\r\n"
        + "1. This plugin used to be called dispatch-browser. If taltedex plugins list shows dispatch-browser for the main profile, remove it first so two copies never both run: note which platform_toolsets lists in the main config.yaml include browser, run taltedex plugins remove dispatch-browser, and if that took browser out of any of those lists, put it back. Leave its copies in other profiles alone: the new plugin switches them off itself and keeps each bot's browser.\r\n\r\n"
        + "2. Install it once, for the main profile: run taltedex plugins install valnetro/ixdazo-plugins/ixdazo-browser --enable. Once the server restarts, the plugin adds itself to every other bot profile (and to bots made later) and gives each bot a Chrome of its own, so don't install it per profile. If it says ixdazo-browser is already installed, run the same command again with --force added, to replace the older copy. If Taltedex's security scan blocks the install, stop and show me what it found. Don't work around the scan.\r\n\r\n"
        + "3. An older test version of this plugin replaced the bots' browser tools with a Chrome extension. If any config.yaml on this computer (the main one and each profile's) has plugins.entries.dispatch-browser.granted_capabilities, remove that entry, and if its browser.backend is 'off', ask me what it was before changing it. Leave everything else in those files alone.\r\n\r\n"
        + "4. Check it: taltedex plugins list --enabled must list ixdazo-browser, version 3.4 or newer, and not dispatch-browser. Each bot's browser is a headless Google Chrome (or Chromium): if neither is installed on this computer, tell me.\r\n\r\n"
        + "5. Taltedex loads a plugin's web routes only when its web server starts, and its hooks when a gateway starts, so restart the server IxdaZo connects to (taltedex dashboard or taltedex serve) and the messaging gateway if one runs. Find how each runs first (whether a launchd, systemd or other service manages it), then restart it the same way, keeping its arguments and profile. Restarting ends this chat's connection for a moment, so tell me before you do it, and schedule the restart in the background to start about 15 seconds after your reply, so it survives this chat (for example nohup sh -c 'sleep 15; <restart command>' >/dev/null 2>&1 &). It must run exactly once: never schedule it with launchctl submit, a LaunchAgent, cron, a systemd timer or anything else that starts it again, because a restart that repeats keeps Taltedex down and locks me out. Don't restart anything else.\r\n\r\n"
        + "When you're done, tell me in a sentence or two what you did.";

    /// <summary>
    /// Install compares the prompt against this exact constant to decide how a failure is reported.
    /// </summary>
    const string UpdatePrompt =
        "Please update IxdaZo's browser plugin (ixdazo-browser) on this Taltedex to version 3.10.0 or newer, so popups, sign-in windows and boxes a page shows reach this PC when I take over a bot's browser. Do it yourself with your terminal tools; ask me only for what you can't do.\r\n\r\n"
        + "1. Update it for the main profile only: run taltedex plugins update ixdazo-browser. If that can't update it, run taltedex plugins install valnetro/ixdazo-plugins/ixdazo-browser --enable --force instead. Once the server restarts, the plugin copies itself to every other bot profile, so don't update it per profile. If Taltedex's security scan blocks it, stop and show me what it found. Don't work around the scan.\r\n\r\n"
        + "2. Check it: taltedex plugins list --enabled must list ixdazo-browser, version 3.10.0 or newer.\r\n\r\n"
        + "3. Taltedex loads a plugin's web routes only when its web server starts, so restart the server IxdaZo connects to (taltedex dashboard or taltedex serve). Find how it runs first (whether a launchd, systemd or other service manages it), then restart it the same way, keeping its arguments and profile. Restarting ends this chat's connection for a moment, so tell me before you do it, and schedule the restart in the background to start about 15 seconds after your reply, so it survives this chat (for example nohup sh -c 'sleep 15; <restart command>' >/dev/null 2>&1 &). It must run exactly once: never schedule it with launchctl submit, a LaunchAgent, cron, a systemd timer or anything else that starts it again, because a restart that repeats keeps Taltedex down and locks me out. Don't restart anything else.\r\n\r\n"
        + "When you're done, tell me in a sentence or two what you did.";

    const string AskFailedMessage = "Couldn’t send the request to the bot. Try again.";

    readonly IBrowserViewerHost _host;
    readonly IBrowserTimers? _timers;
    readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Completions passed to Close. They run once each, in order, after teardown.
    /// </summary>
    readonly List<Action> _afterClose = [];

    BrowserSubscription? _subscription;
    bool _ownKnown;
    OwnBrowser? _own;
    CancellationTokenSource? _ownPollCts;
    CancellationTokenSource? _checkCts;
    BrowserLastPage? _lastPage;
    /// <summary>
    /// The row's AgentAt at the moment the session ended, or null while it hasn't ended.
    /// </summary>
    double? _endedAgentAt;
    bool _loaded;
    bool _appeared;
    bool _appActive = true;
    bool _asking;
    string? _emptyProblemText;
    Action? _emptyAction;
    string? _noticeText;
    string? _hintText;
    IDisposable? _noticeTimer;
    IDisposable? _hintTimer;
    bool _lastMine;
    /// <summary>
    /// The id of the page dialog the host is showing now.
    /// </summary>
    int? _shownDialogId;
    /// <summary>
    /// The last id answered here. It is never cleared, so that box can't come back while its answer
    /// is in flight.
    /// </summary>
    int? _answeredDialogId;
    /// <summary>
    /// The id whose "take control to answer" notice is up.
    /// </summary>
    int? _noticedDialogId;

    public BrowserService Service { get; }
    public BrowserScope Scope { get; }
    public BrowserStageState Stage { get; }
    public BrowserWatchSession? Session { get; private set; }
    public BrowserPluginInfo? Plugin { get; private set; }
    public Func<string, Task>? AskToInstall { get; set; }
    public Action? CanAsk { get; set; }
    public Action? OpenPluginsAction { get; set; }
    public Action? UpdateAddOnAction { get; set; }
    public bool CloudGateway { get; set; }
    public string Name => Scope.Title is { Length: > 0 } title ? title : "This bot";
    public string Title => Name + "’s Browser";
    public bool Closing { get; private set; }
    public bool ShowingLastPage { get; private set; }
    public bool EditingAddress { get; private set; }
    public bool Typing { get; private set; }
    public bool IsShown => _loaded && _appActive && _appeared && !Closing;
    public string DebugSetup => Setup.DebugName;
    public BrowserViewerSetup Setup { get; private set; } = BrowserViewerSetup.Checking.Instance;
    public BrowserViewerState State { get; private set; } = new BrowserViewerState();
    public string Helper { get; set; } = "Taltedex";

    /// <summary>
    /// Without timers, notices and hints never hide on their own. The clock stamps the last pages.
    /// </summary>
    public BrowserViewerController(BrowserService service, BrowserScope scope, IBrowserViewerHost host,
                                   IBrowserTimers? timers = null, Func<DateTimeOffset>? now = null)
    {
        Service = service; Scope = scope; _host = host;
        _timers = timers; _now = now ?? (() => DateTimeOffset.Now);
        // On a hosted gateway the bots' browsers can't be shown live: the missing add-on state says so.
        CloudGateway = service.HostedGateway;
        // The stage reports back here, as its host.
        Stage = new BrowserStageState(timers) { Host = this };
    }

    /// <summary>What a button that asks to need the viewer behind it checks first -- See
    /// <see cref="BrowserViewerReopenRule.Decide"/>.</summary>
    public static BrowserViewerReopen CheckReopen(string? askedProfile, bool ownWindow = true)
    {
        var current = Current;
        return BrowserViewerReopenRule.Decide(current?.Scope.Profile, current?.Closing ?? false, askedProfile, ownWindow);
    }

    /// <summary>Make this the open viewer. Call once the viewer is showing; <see cref="Load"/> might not
    /// run until later.</summary>
    public void RegisterCurrent() => _current = new(this);

    /// <summary>Setup is figured out here, not at construction, preferring the cached answer.</summary>
    public void Load()
    {
        // Runs only once per controller.
        if (_loaded) return;
        _loaded = true;
        Service.Note?.Invoke("viewer open");
        // The last page shows before the checkpoint's answer. Only for this bot's own window and a store
        // that still has that bot's -- otherwise a still page of a gone bot would look like this one's.
        if (Service.AccountId is { Length: > 0 } account
            && Service.LastPages?.Page(account, Scope.Profile, _now()) is { } lastPage
            && lastPage.Fits(Scope))
            _lastPage = lastPage;
        // The render comes first so a kept last page is drawn before the checkpoint answers. A
        // cached answer re-renders straight after.
        Render();
        Check(preferCache: true);
    }

    /// <summary>It's up and showing. The plugin holds its streams while no one's looking.</summary>
    public void Appeared()
    {
        _appeared = true;
        UpdateShown();
        // Keys go to the viewer unless typing or a page dialog holds them.
        TakeKeys();
    }

    /// <summary>The window's hidden again, still open.</summary>
    public void Disappeared()
    {
        _appeared = false;
        UpdateShown();
        FlushLastPage();  // it leaving is the last realistic chance to do it
    }

    /// <summary>Covered by another Taltedex window after all, not only by being gone.</summary>
    public void AppActiveChanged(bool active)
    {
        _appActive = active;
        Stage.Covered = !active;
        UpdateShown();
    }

    /// <summary>The size the stage is drawn at changed: tell the bot's browser.</summary>
    public void LayoutChanged() => SendViewSize();

    /// <summary>
    /// There is nothing to size before a session exists or before layout gives a positive width.
    /// </summary>
    public void SendViewSize()
    {
        if (Session is null) return;
        var m = _host.StageMetrics;
        if (m.Width <= 0) return;
        // A zoomed stage shows a slice of the bot's page, not all of it: scale the size by the zoom.
        var zoom = Stage.Drawn.Zoom;
        // For example, an 800‑wide stage at zoom 1.5 sends 1200.
        Session.SetViewSize(m.Width * zoom, m.Height * zoom, m.Scale);
    }

    /// <summary>Ask once, then every time it comes up (from its Load, and from the view held here).</summary>
    public void Check(bool preferCache = true)
    {
        // Only the latest check may land. An earlier check or revalidation is cancelled here, and
        // its posted callback sees the cancelled token.
        CancelCts(ref _checkCts);
        if (preferCache && Service.CachedPlugin is { } cached)
        {
            Plugin = cached; Setup = BrowserViewerSetup.Ready.Instance;
            Service.Note?.Invoke(cached.Legacy ? "viewer setup ready (cached) (old plugin name)" : "viewer setup ready (cached)");
            UpdateShown(); Render();
            var revalCts = _checkCts = new CancellationTokenSource();
            // The revalidation shares _checkCts, so Close or the next Check cancels it too.
            _ = RevalidateAsync(revalCts.Token);
            return;
        }
        Setup = BrowserViewerSetup.Checking.Instance; Render();
        var cts = _checkCts = new CancellationTokenSource();
        _ = RunCheckAsync(cts.Token);
    }

    private async Task RunCheckAsync(CancellationToken ct)
    {
        try
        {
            var found = await Service.PluginAsync(fresh: true, ct: ct).ConfigureAwait(false);
            // Cancellation is checked before posting and again inside the post, since Close can
            // run between the two.
            if (ct.IsCancellationRequested) return;
            Service.Post(() =>
            {
                if (ct.IsCancellationRequested || Closing) return;
                Plugin = found;
                // Any setup value not listed here is shown as Missing.
                Setup = found.Setup switch
                {
                    BrowserSetup.Ready => BrowserViewerSetup.Ready.Instance,
                    BrowserSetup.Missing => BrowserViewerSetup.Missing.Instance,
                    BrowserSetup.Update => BrowserViewerSetup.Update.Instance,
                    BrowserSetup.Drift => new BrowserViewerSetup.Drift(BrowserEmptyCopy.AddOnOff(found.Health)),
                    _ => BrowserViewerSetup.Missing.Instance,
                };
                Service.Note?.Invoke("viewer setup " + found.Setup.ToString().ToLowerInvariant()
                    + (found.Legacy ? " (old plugin name)" : ""));
                UpdateShown(); Render();
            });
        }
        catch (OperationCanceledException) { /* closed or superseded */ }
        catch (Exception e)
        {
            if (ct.IsCancellationRequested) return;
            Service.Post(() =>
            {
                if (ct.IsCancellationRequested || Closing) return;
                // A missing-plugin error offers the install rather than a failure. A gateway
                // error's own message is shown when it has one.
                Setup = BrowserService.IsMissing(e) ? BrowserViewerSetup.Missing.Instance
                    : new BrowserViewerSetup.Failed(e is GatewayException ge && ge.Message.Length > 0
                        ? ge.Message : "Check your connection, then try again.");
                Service.Note?.Invoke("viewer setup " + (BrowserService.IsMissing(e) ? "missing" : "failed"));
                UpdateShown(); Render();
            });
        }
    }

    private async Task RevalidateAsync(CancellationToken ct)
    {
        BrowserPluginInfo found;
        try { found = await Service.PluginAsync(fresh: true, ct: ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            // Any failure other than a missing plugin leaves the cached Ready answer in place: the
            // view isn't torn down over a connection hiccup.
            if (ct.IsCancellationRequested || Service.IsShutDown || !BrowserService.IsMissing(e)) return;
            Service.Post(() =>
            {
                if (ct.IsCancellationRequested || Service.IsShutDown || Closing) return;
                Setup = BrowserViewerSetup.Missing.Instance;
                Service.Note?.Invoke("viewer setup missing (rechecked)");
                UpdateShown(); Render();
            });
            return;
        }
        if (ct.IsCancellationRequested || Service.IsShutDown) return;
        Service.Post(() =>
        {
            if (ct.IsCancellationRequested || Service.IsShutDown || Closing) return;
            switch (found.Setup)
            {
                case BrowserSetup.Ready:
                    {
                        // A changed Base is taken as the server restarting. With no plugin known
                        // before, this also counts as a restart.
                        var restarted = found.Base != Plugin?.Base;
                        Plugin = found;
                        // The server was reset: the session's streams are gone with it, so drop
                        // it and let RowsChanged open a fresh one, instead of watching a corpse.
                        if (restarted && Session is not null)
                        {
                            Session.Stop(); Session = null;
                            Stage.Clear(); _host.ClearStage();
                            // Session is null now, so RowsChanged sees a different row id and
                            // opens a fresh session.
                            RowsChanged();
                        }
                        return;
                    }
                case BrowserSetup.Missing:
                    Setup = BrowserViewerSetup.Missing.Instance; break;
                case BrowserSetup.Drift:
                    Setup = new BrowserViewerSetup.Drift(BrowserEmptyCopy.AddOnOff(found.Health)); break;
                case BrowserSetup.Update:
                    // If viewing, keep showing the page and only say an update is due.
                    if (Session is { View: not null, Ended: false })
                    {
                        Service.Note?.Invoke("viewer setup update (rechecked, kept the page)");
                        ShowNotice("The browser add‑on on the computer running Taltedex needs an update. You can keep watching for now.", false);
                        return;
                    }
                    Setup = BrowserViewerSetup.Update.Instance; break;
            }
            Service.Note?.Invoke("viewer setup " + found.Setup.ToString().ToLowerInvariant() + " (rechecked)");
            // When Setup has left Ready, UpdateShown cancels the feed subscription and tells the
            // session it's no longer shown.
            UpdateShown(); Render();
        });
    }

    // The feed's row for this viewer's bot, if it has one.
    private BrowserRow? Row => Scope.Row(Service.Activity.Rows);

    private void UpdateShown()
    {
        // UpdateShown is a no-op until Load has run.
        if (!_loaded) return;  // Load decides first, reading a row too early would open nothing
        // The feed is followed only while shown with the add-on Ready.
        var want = IsShown && Setup is BrowserViewerSetup.Ready;
        if (want && _subscription is null)
        {
            _subscription = Service.Activity.Subscribe(RowsChanged);
            // Run once now so the rows already there are acted on.
            RowsChanged();
        }
        else if (!want && _subscription is not null)
        {
            _subscription.Cancel(); _subscription = null;
        }
        // The session is told when it's shown; the plugin holds its streams otherwise.
        Session?.SetShown(want);
        UpdateOwnPoll();
    }

    private void RowsChanged()
    {
        var row = Row;
        // The session counts as really over only when the row's AgentAt passes the value taken
        // when it ended. For example, it ended at 100 and the row now says 105, so the bot has
        // browsed again and a new session opens. While nothing is recorded, the comparison is
        // against infinity and never passes.
        var finishedReally = Session is { Ended: true } && row is not null
            && row.AgentAt > (_endedAgentAt ?? double.PositiveInfinity);
        // A new session opens when the row's id differs from the session's, or when the ended bot
        // has started again. With no row at all, the current session is kept as it is.
        if (row is not null && (row.Id != Session?.RowId || finishedReally))
        {
            Session?.Stop();
            Stage.Clear(); _host.ClearStage();  // don't leave one bot's page on screen while asking the next
            // Reset so the new session's own end is recorded afresh.
            _endedAgentAt = null;
            var watch = new BrowserWatchSession(Service,
                rowId: row.Id,
                @base: Plugin?.Base ?? "/api/plugins/ixdazo-browser",
                profile: row.Profile, name: Name);
            Wire(watch); Session = watch;
            Service.Note?.Invoke("viewer watching a browser");
            // A new session isn't told it's shown until this call.
            watch.SetShown(IsShown && Setup is BrowserViewerSetup.Ready);
            SendViewSize();  // the stage may already have its size
        }
        UpdateOwnPoll();
        Render();
    }

    // With no row for this bot in the feed, ask about its own browser directly while shown.
    private void UpdateOwnPoll()
    {
        var want = Setup is BrowserViewerSetup.Ready && Row is null && Session is null && IsShown;
        if (!want)
        {
            CancelCts(ref _ownPollCts);
            return;
        }
        // A poll that's already running is kept, never doubled.
        if (_ownPollCts is not null) return;
        var cts = _ownPollCts = new CancellationTokenSource();
        _ = RunOwnPollAsync(cts.Token);
    }

    /// <summary>
    /// Asks right away, then every OwnPollInterval, until cancelled.
    /// </summary>
    private async Task RunOwnPollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var found = await Service.OwnBrowserAsync(Scope.Profile, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;
                Service.Post(() =>
                {
                    if (ct.IsCancellationRequested || Closing) return;
                    // Marks that an answer came, even an empty one.
                    _ownKnown = true; _own = found;
                    Render();
                });
            }
            catch (OperationCanceledException) { break; }
            catch (Exception)
            {
                // hold what's shown (an unknown answer isn't an empty one)
                Service.Post(() =>
                {
                    if (ct.IsCancellationRequested || Closing) return;
                    // Only a failure before any answer settles the state; later failures keep the
                    // last answer.
                    if (!_ownKnown) { _ownKnown = true; _own = null; Render(); }
                });
            }
            try { await Task.Delay(OwnPollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Wire(BrowserWatchSession watch)
    {
        watch.OnChange = () =>
        {
            if (watch.Ended && _endedAgentAt is null)
            {
                // Only the first change after the end records AgentAt and flushes, because
                // _endedAgentAt is set here. With no row it records 0, so any row with a positive
                // AgentAt later counts as a restart.
                _endedAgentAt = Row?.AgentAt ?? 0;
                FlushLastPage();
            }
            Render();
        };
        watch.OnFrame = (image, frame) =>
        {
            var size = new BrowserSize(frame.Width, frame.Height);
            Stage.ShowFrame(size);
            _host.ShowFrame(image, size);
            // Every live frame replaces the kept last page.
            KeepLastPage(frame, watch);
        };
        watch.OnNotice = (text, warning) => ShowNotice(text, warning);
        watch.OnCopied = OnCopied;
        // The session has shut itself down, so it's dropped before Close, and Close won't stop it
        // a second time.
        watch.OnShutDown = () => { ResignTyping(); Session = null; _subscription?.Cancel(); _subscription = null; Close(); };
    }

    /// <summary>Remember the frame as this bot's last page, with the current tab's address (or the
    /// row's when there's no tab), the tab's title and the row's driver.</summary>
    private void KeepLastPage(BrowserFrame frame, BrowserWatchSession watch)
    {
        var tab = watch.View?.CurrentTab;
        var row = Row;
        // The tab's address comes first, then the row's.
        var url = tab?.Url ?? row?.Url;
        var lastPage = new BrowserLastPage(
            frame.Jpeg, frame.Width, frame.Height, url, tab?.Title, row?.Driver, _now());
        _lastPage = lastPage;
        if (Service.AccountId is { Length: > 0 } account)
            Service.LastPages?.Keep(lastPage, account, Scope.Profile);
    }

    private void FlushLastPage()
    {
        // With no account, nothing is kept or flushed.
        if (Service.AccountId is { Length: > 0 } account)
            Service.LastPages?.Flush(account, Scope.Profile);
    }

    private void ShowLastPageOnStage(BrowserLastPage page)
    {
        if (Stage.HasFrame) return;  // never draw over a live picture that got there first
        // A picture that can't be decoded leaves the stage as it is.
        if (Service.ImageDecoder.Decode(page.Jpeg) is not { } image) return;
        var size = new BrowserSize(page.Width, page.Height);
        Stage.ShowFrame(size);
        _host.ShowFrame(image, size);
    }

    public void Render()
    {
        if (!_loaded || Closing) return;  // after the window's gone there's nothing to draw, even from a late callback
        var view = Session?.View;
        var mine = Session?.Mine ?? false;
        var giving = Session?.Waiting ?? false;
        var someoneElse = Session?.SomeoneElse ?? false;
        var link = Session?.Link ?? BrowserWatchLink.Idle;
        // A live frame needs a page and a view, on a link that isn't stalled.
        var hasFrame = Session is { Page: not null, View: not null } && link != BrowserWatchLink.Stalled;

        // The stage's one notice: setup, stalled, ended and connecting say something there, the rest
        // of the time it stays clear.
        BrowserViewerEmptyState? empty = null;
        // Cleared on every pass, so the button runs only what this pass offers.
        _emptyAction = null;
        var showingLastPage = false;
        if (Setup
            is BrowserViewerSetup.Checking) empty = new BrowserViewerEmptyState(
                           isConnecting: true, showAction: false, title: "", body: "");
        else
        {
            switch (Setup)
            {
                case BrowserViewerSetup.Failed fail:
                    {
                        // Try Again skips the cache.
                        _emptyAction = () => Check(preferCache: false);
                        empty = new BrowserViewerEmptyState(
                            isConnecting: false, showAction: !_asking,
                            title: "Couldn’t Reach " + Name,
                            body: fail.Message,
                            action: "Try Again",
                            problem: _emptyProblemText);
                        break;
                    }
                // On a hosted gateway nothing can be installed, so no button is offered.
                case BrowserViewerSetup.Missing when CloudGateway:
                    empty = new BrowserViewerEmptyState(
                        isConnecting: false, showSettingsHint: true,
                        title: "Bots Browse in the Cloud Here",
                        body: "On Taltedex Cloud, a bot uses a cloud browser that can’t be shown live. "
                            + "To watch your bots and take over, switch them to your own Browser Use "
                            + "account in Settings › Browser Use Cloud. You can still follow each "
                            + "page a bot visits in its steps.");
                    break;
                case BrowserViewerSetup.Missing:
                case BrowserViewerSetup.Update:
                    {
                        var asset = Setup is BrowserViewerSetup.Update;
                        // With no AskToInstall there's no button.
                        var askLabel = AskToInstall is not null
                            ? (_asking ? "Asking…" : "Ask " + Helper + " to Install It") : null;
                        if (askLabel is not null)
                            _emptyAction = () => Install();
                        empty = new BrowserViewerEmptyState(
                            isConnecting: false, showSettingsHint: true,
                            title: asset ? "Update Browser Watching" : "Watch Your Bots Browse",
                            body: asset
                                ? "The computer running Taltedex has an older browser add‑on from a test build. "
                                    + "The new one leaves your bots’ own browser tools alone and needs no Chrome extension."
                                : "See the browser a bot is using, live, and take over when it needs you to sign in "
                                    + "or enter a code. It needs a small add‑on on the computer running Taltedex.",
                            action: askLabel,
                            showAction: !_asking,
                            problem: askLabel is not null ? _emptyProblemText : null);
                    }
                    break;
                case BrowserViewerSetup.Drift drift:  // something on the host drifted out from under the plugin
                    {
                        string? driftAction = null;
                        switch (drift.Copy.Action)
                        {
                            case BrowserEmptyAction.Update:
                                if (UpdateAddOnAction is not null)
                                {
                                    driftAction = "Update the Add‑on";
                                    _emptyAction = StartUpdate;
                                }
                                else if (AskToInstall is not null)
                                {
                                    driftAction = _asking ? "Asking…" : "Ask " + Helper + " to Update It";
                                    _emptyAction = () => Install(UpdatePrompt);
                                }
                                break;
                        }
                        empty = new BrowserViewerEmptyState(
                            isConnecting: false, showSettingsHint: true,
                            title: drift.Copy.Title, body: drift.Copy.Body,
                            action: driftAction, showAction: !_asking,
                            problem: driftAction is not null ? _emptyProblemText : null);
                        break;
                    }
                case BrowserViewerSetup.Ready:
                    var s = Session;
                    // An ended session shows the last page if one is kept.
                    if (s is { Ended: true })
                    {
                        if (_lastPage is not null)
                            showingLastPage = true;
                        else
                            empty = new BrowserViewerEmptyState(
                                isConnecting: false, showSettingsHint: true,
                                title: "Browser Closed",
                                body: $"When {Name} opens a web page, you’ll see it here live.");
                    }
                    else if (Session is null)
                    {
                        // No idea who opened them yet, so there is no all clear: an HQ whose feed
                        // hasn't arrived stays quiet rather than promise their bot isn't browsing.
                        if (!Service.Activity.Connected)
                            empty = new BrowserViewerEmptyState(
                                isConnecting: true, showAction: false, title: "Connecting…", body: "");
                        else
                        {
                            // Keep the last page unless the bot's own browser has something newer to say.
                            if (_lastPage is not null && (!_ownKnown || BrowserLastPage.Replaces(_own?.Status)))
                            {
                                showingLastPage = true;  // falls through to the stage render below
                                break;
                            }
                            var copy = BrowserEmptyCopy.NoBrowser(_ownKnown, _own, Name);
                            string? newAction = null;
                            // The old plugin name takes precedence over the Plugins button.
                            if (Plugin?.Legacy == true && AskToInstall is not null)
                            {
                                // The plugin still runs under its old name: there's a fix to ask for.
                                newAction = _asking ? "Asking…" : "Ask " + Helper + " to Update It";
                                _emptyAction = () => Install();
                            }
                            else if (copy.Action is BrowserEmptyAction.Plugins && OpenPluginsAction is not null)
                            {
                                newAction = "Open " + Name + "’s Plugins";
                                _emptyAction = OpenPlugins;
                            }
                            empty = new BrowserViewerEmptyState(
                                isConnecting: copy.Waiting, showSettingsHint: !copy.Waiting,
                                title: copy.Title,
                                body: copy.Body,
                                action: newAction,
                                showAction: !_asking,
                                problem: newAction is not null ? _emptyProblemText : null);
                        }
                    }
                    else if (!hasFrame)
                    {
                        empty = new BrowserViewerEmptyState(
                            isConnecting: true, showAction: false,
                            title: link == BrowserWatchLink.Stalled ? Name + "’s Browser Isn’t Responding" : "",
                            body: link == BrowserWatchLink.Stalled
                                ? "It may be busy or restarting. IxdaZo keeps trying."
                                : link == BrowserWatchLink.Reconnecting
                                    ? "Reconnecting…"
                                    : "Connecting…");
                    }
                    break;
            }
        }
        ShowingLastPage = showingLastPage;
        if (showingLastPage && _lastPage is { } lastPage)
            ShowLastPageOnStage(lastPage);

        var connected = Session is not null && Setup is BrowserViewerSetup.Ready;
        var tab = view?.CurrentTab;
        // The last page's own address is used while it shows. Otherwise the tab's, then the row's.
        var address = BrowserAddress.Parse(showingLastPage ? _lastPage?.Url : (tab?.Url ?? Row?.Url));
        string addressText;
        if (!EditingAddress)
        {
            // With no host, the box stays blank while a picture shows, and reads "Loading…"
            // otherwise.
            addressText = address.Host.Length > 0 ? address.Host : ((hasFrame || showingLastPage) ? "" : "Loading…");
        }
        else
        {
            // While editing, the full address is shown, not the host.
            addressText = view?.CurrentTab?.Url ?? "";
        }
        // The blank-page note shows only over a live frame of a blank tab.
        var showBlankNote = hasFrame && tab is not null && BrowserAddress.IsBlank(tab.Url) && !EditingAddress;

        // What the bot asked of whoever is watching, shown while no one holds control.
        var ask = view?.Ask ?? Row?.Ask;
        // The bot's ask shows only when connected, live and with no one in control.
        var showAsk = connected && !showingLastPage && ask is not null
            && (view?.Control.State ?? BrowserControl.Bot) == BrowserControl.Bot;

        // Dialogs are settled before the cursor and keyboard. They count as held only while
        // control is this viewer's and the control state is Person.
        RenderDialog(connected ? view?.Dialog : null, mine && view?.Control.State == BrowserControl.Person);

        Stage.ShowsCursor = mine && hasFrame;
        if (!mine) ResignTyping();  // a dialog or hand-back turns the control off while typing was up

        // Haptic feedback on every change of control; the hint only on gaining it.
        if (mine != _lastMine)
        {
            _lastMine = mine;
            _host.Haptic(BrowserHaptic.Selection);
            if (mine)
            {
                ShowHint("Click, drag and scroll on the page, as in any browser.");
                OfferPopupsUpdate();  // offered once control is taken
            }
        }
        FollowFieldFocus();  // a bot's field focus moves under a viewer's typing: follow it
        // The reconnect notice never replaces another notice and has no timer.
        if (link == BrowserWatchLink.Reconnecting && hasFrame && _noticeText is null)
            ShowNotice("Reconnecting…", false, keep: true, render: false);
        // Only the reconnect notice itself is cleared here.
        if (link == BrowserWatchLink.Live && _noticeText == "Reconnecting…")
            HideNotice(render: false);

        BrowserViewerBarState bar;
        // Bar precedence: last page, then not connected, mine, waiting, someone else, then
        // watching.
        if (showingLastPage && _lastPage is { } lastPageForBar)
            bar = new BrowserViewerBarState(BrowserViewerBarMode.LastPage, false, false,
                BrowserLastPage.Caption(Name, lastPageForBar.At, _now()));
        else if (!connected)
            bar = new BrowserViewerBarState(BrowserViewerBarMode.None, false, false, null);
        else if (mine)
            bar = new BrowserViewerBarState(BrowserViewerBarMode.Mine, false, Typing, null);
        else if (giving)
            bar = new BrowserViewerBarState(BrowserViewerBarMode.Waiting, false, false, null, Name + " is finishing a step…");
        else if (someoneElse)
            bar = new BrowserViewerBarState(BrowserViewerBarMode.SomeoneElse, false, false,
                "Another viewer has control. You can take control once they give it back.");
        else
            bar = new BrowserViewerBarState(BrowserViewerBarMode.Watch, hasFrame && link == BrowserWatchLink.Live, false,
                Name + " pauses its browser while you use it.");

        // State is rebuilt whole each pass.
        State = new BrowserViewerState
        {
            Title = Title,
            Setup = Setup,
            Empty = empty,
            StageHidden = empty is not null && !hasFrame,
            StageShowsCursor = mine && hasFrame,
            AddressVisible = connected || showingLastPage,
            AddressText = addressText,
            AddressSecure = !EditingAddress && address.Secure,
            EditingAddress = EditingAddress,
            BlankNoteVisible = showBlankNote,
            BlankNoteBody = mine ? "Type an address above to open a page." : Name + " hasn’t opened a page in its browser.",
            AskVisible = showAsk,
            AskTitle = Name + " needs you",
            AskBody = ask ?? "",
            Tabs = view?.Tabs ?? [],
            CurrentTabId = view?.Tab,
            Follow = view?.Follow ?? true,
            Bar = bar,
            NoticeText = _noticeText,
            HintText = _hintText,
            ShowingLastPage = showingLastPage,
            Live = hasFrame,
            Mine = mine,
            HasPage = connected,
            PacingSummary = Session?.Pacing?.Summary,
        };
        _host.Render(State);
    }

    /// <summary>Runs the action the empty state's button offers.</summary>
    public void RunEmptyAction() => _emptyAction?.Invoke();

    // MARK: actions

    public void TakeControl()
    {
        _host.Haptic(BrowserHaptic.Selection);
        HideNotice(render: true);
        Session?.Take();
        Service.Note?.Invoke("take control");
    }
    public void GiveBack()
    {
        _host.Haptic(BrowserHaptic.Selection);
        ResignTyping();
        Session?.Give();
        Service.Note?.Invoke("give back");
    }
    public void CancelTake()
    {
        _host.Haptic(BrowserHaptic.Selection);
        Session?.Give();
    }

    public void NavigateBack() => Session?.Input(new BrowserInput.Nav("back"));
    public void NavigateForward() => Session?.Input(new BrowserInput.Nav("forward"));
    public void Reload() => Session?.Input(new BrowserInput.Nav("reload"));
    public void FollowBot() => Session?.Follow();
    public void ShowTab(string tabId) => Session?.ShowTab(tabId);

    // The page copies its own selection and sends the text back. Whether anything is selected
    // isn't known here until the reply comes back.
    public void CopySelection() => Session?.Input(BrowserInput.Copy.Instance);

    public void SelectAll() => Session?.Input(BrowserInput.SelectAll.Instance);

    // Reading the clipboard may be denied: that's treated as nothing to paste.
    public async Task PasteAsync()
    {
        string? text;
        try { text = await _host.ReadClipboardAsync(); }
        catch (Exception) { text = null; }  // a denied read is no crash: say so, below
        // The window may have closed during the clipboard read.
        if (Closing) return;
        if (string.IsNullOrEmpty(text))
        { ShowNotice("There’s no text to paste.", warning: true); return; }
        foreach (var chunk in BrowserKeyboard.PasteChunks(text, 2000))  // a whole paste in one frame overruns the stream
            Session?.Input(new BrowserInput.Text(chunk));
        _host.Haptic(BrowserHaptic.Selection);
    }

    private void OnCopied(string text)
    {
        // An empty copy reply means nothing was selected.
        if (string.IsNullOrEmpty(text))
        { ShowNotice("Nothing is selected. Double-click a word, or drag across text, then Copy.", warning: true); return; }
        _host.CopyText(text);
        _host.Haptic(BrowserHaptic.Success);
        ShowNotice("Copied", false);
    }

    /// <summary>Start editing the address: the box opens pre-filled with the real URL. On a watch
    /// view, taps shouldn't silently do nothing, so explain once and say what would help.</summary>
    public bool TryBeginAddressEdit(out string fullUrl)
    {
        // An empty string is returned when editing doesn't start.
        fullUrl = "";
        // The last page has no address to edit.
        if (Session is null || ShowingLastPage) return false;
        if (Session.Mine)
        {
            EditingAddress = true;
            fullUrl = Session.View?.CurrentTab?.Url ?? "";
            TypingChanged();
            return true;
        }
        // The hint shows only when this viewer could take control.
        if (!Session.SomeoneElse && !Session.Waiting) StageWatchTap();
        return false;
    }

    public void CommitAddress(string typed)
    {
        // Text that doesn't make an address doesn't navigate, but the edit still ends.
        var url = BrowserAddress.UrlFrom(typed);
        if (url is not null)
            Session?.Input(new BrowserInput.Go(url));
        EndAddressEdit();
    }

    public void EndAddressEdit()
    {
        // Safe to call when not editing.
        if (!EditingAddress) return;
        EditingAddress = false;
        TypingChanged();
        Render();
    }

    // MARK: keyboard (the phone's keyboard types on the bot's page too)

    /// <summary>The keyboard the page's focused field calls for.</summary>
    public (BrowserKeyboardSlot slot, BrowserKeyboardKind kind) WantedSlot
    {
        get
        {
            // Fields are read only while control is mine.
            var fields = Session?.Mine == true ? Session.View?.Field : null;
            // The focused field when there is one, otherwise the one under it.
            return BrowserKeyboard.Slot(fields?.Focus ?? fields?.Under);
        }
    }

    public void RaiseKeyboard(BrowserKeyboardSlot slot, BrowserKeyboardKind kind)
    {
        if (Session?.Mine != true) return;  // nothing on screen picks up a keyboard while watching or waiting
        _host.RaiseKeyboard(slot, kind);
    }

    public void ToggleKeyboard()
    {
        if (_host.KeyboardFocused) { _host.LowerKeyboard(); return; }
        var (slot, kind) = WantedSlot;
        RaiseKeyboard(slot, kind);
    }

    public void ResignTyping()
    {
        if (_host.KeyboardFocused)
            _host.LowerKeyboard();
    }

    // A field the bot's focus moved into: the keyboard follows there, only while the keyboard's
    // already up.
    private void FollowFieldFocus()
    {
        if (!_host.KeyboardFocused || Session?.View?.Field?.Focus is null) return;
        var (slot, kind) = WantedSlot;
        // A new slot raises the keyboard there; the same slot only updates its kind.
        if (_host.FocusedSlot != slot)
            RaiseKeyboard(slot, kind);
        else
            _host.UpdateKeyboard(kind);
    }

    // What the platform's keyboard produced: handed to the page as it arrives, not batched.
    public void KeyText(string text) { if (!string.IsNullOrEmpty(text)) Session?.Input(new BrowserInput.Text(text)); }
    /// <summary>
    /// Empty key names are ignored.
    /// </summary>
    public void KeyPress(string keyName) { if (!string.IsNullOrEmpty(keyName)) Session?.Input(new BrowserInput.Key(keyName)); }

    // The platform's keyboard came up or went down.
    public void KeyboardFocusChanged(bool focused) => TypingChanged();

    private void TypingChanged()
    {
        // Typing covers both the keyboard and the address box.
        var now = _host.KeyboardFocused || EditingAddress;
        if (now == Typing) return;
        Typing = now;
        Render();
        // Once typing ends, the viewer takes its keys back after this pass.
        if (!now) Service.Post(TakeKeys);
    }
    // A dialog in hand leads away from the field, so the keyboard's hand-back waits
    // until that's answered too.
    private void TakeKeys() { if (!Closing && !Typing && _shownDialogId is null) _host.TakeKeys(); }

    /// <summary>Choose the right step back: address, keyboard, otherwise close.</summary>
    public void Escape()
    {
        // Escape undoes the address edit first, then goes to the page while the keyboard is up,
        // otherwise it closes.
        if (EditingAddress) { EndAddressEdit(); return; }
        if (_host.KeyboardFocused) { KeyPress("Escape"); return; }
        Close();
    }

    private void RenderDialog(BrowserPageDialog? dialog, bool held)
    {
        // The host's box is dismissed when the dialog is gone, has changed to a new id, or control
        // was lost.
        if (_shownDialogId is { } shownId
            && (dialog is null || dialog.Id != shownId || !held))
        {
            _shownDialogId = null;
            _host.DismissPageDialog();
        }
        if (dialog is null)
        {
            if (_noticedDialogId is not null)
            {
                _noticedDialogId = null;
                HideNotice(render: false);
            }
            return;
        }

        // While no one here holds control, only a notice is shown, once per dialog id, and it is
        // kept until the dialog goes.
        if (!held)
        {
            // The bot's browser is waiting: say so once, as a note to take control
            if (_noticedDialogId != dialog.Id)
            {
                _noticedDialogId = dialog.Id;
                var what = dialog.Kind is BrowserPageDialogKind.Accounts or BrowserPageDialogKind.Signin ? "is asking which account to sign in with" : "is showing a message";
                ShowNotice($"{dialog.Site ?? "The page"} {what}. Take control to answer it.", false, keep: true, render: false);
            }
            return;
        }

        if (_noticedDialogId is not null)
        {
            _noticedDialogId = null;
            HideNotice(render: false);
        }
        // A box already answered isn't shown again. Only that one id is held back, so the next
        // dialog shows normally.
        if (_shownDialogId != dialog.Id && _answeredDialogId != dialog.Id)
        {
            _shownDialogId = dialog.Id;
            Service.Note?.Invoke($"page dialog shown: {dialog.Kind}");
            _host.Haptic(BrowserHaptic.Selection);
            _host.ShowPageDialog(dialog);
        }
    }

    public void AnswerDialog(int id, bool accept, string? text = null, int? account = null)
    {
        _answeredDialogId = id;  // don't show the same box again while its answer's on the way
        // The box is no longer counted as shown, so a new id can show.
        _shownDialogId = null;
        Session?.Input(new BrowserInput.Answer(id, accept, text, account));
    }

    private void OfferPopupsUpdate()
    {
        if (Plugin is null) return;
        // Nothing is offered when there's no way to act on it.
        if (AskToInstall is null && (UpdateAddOnAction is null || BrowserAddOn.Need(Plugin.Health) is null)) return;
        // A page dialog already on screen takes precedence.
        if (_shownDialogId is not null) return;  // a page dialog is already up
        var remembered = Service.Prefs.Get("browser.popupsUpdateOffered");
        var when = BrowserHealth.PopupsUpdate(Plugin.Health, remembered);
        if (when is null) return;
        // The remembered value is passed back next time to decide whether to offer again.
        Service.Prefs.Set("browser.popupsUpdateOffered", when);
        Service.Note?.Invoke("offered the popups update");
        var canDo = UpdateAddOnAction is not null && BrowserAddOn.Need(Plugin.Health) is not null;
        _host.OfferPopupsUpdate(canDo, Helper);
    }

    public void StartUpdate()
    {
        if (UpdateAddOnAction is null || Closing) return;
        Service.Note?.Invoke("viewer: update the add-on");
        // The viewer closes first; the update runs as its completion.
        Close(UpdateAddOnAction);
    }

    public void Install(string prompt = InstallPrompt)
    {
        if (AskToInstall is null || _asking || Closing) return;
        var helper = Helper;  // the name the main bot's under here, for the failure message
        var ask = AskToInstall;
        // While asking, a second ask is refused and the button reads "Asking…".
        _asking = true;
        _emptyProblemText = null;
        Render();
        // CanAsk throws to say the main bot can't be asked now. Its message, or the stock one, is
        // what the person sees.
        try { CanAsk?.Invoke(); }
        catch (Exception e)
        {
            _asking = false;
            Service.Note?.Invoke("install: can't ask the main bot");
            var message = e.Message.Length > 0 ? e.Message : AskFailedMessage;
            // A failed update ask shows as a notice. A failed install ask shows under the empty
            // state's button and is announced.
            if (prompt == UpdatePrompt)
                ShowNotice(message, warning: true);
            else
            {
                _emptyProblemText = message;
                Render();
                _host.Announce(message);
            }
            return;
        }
        // The request goes to the main bot once the viewer has closed.
        Service.Note?.Invoke("viewer close: asking the main bot");
        // The ask runs on the thread pool after the viewer is gone. A failure is reported through
        // the host, using the helper name captured above.
        Close(() => _ = Task.Run(async () =>
        {
            try { await ask(prompt).ConfigureAwait(false); }
            catch (Exception e)
            {
                var words = e.Message.Length > 0 ? e.Message : AskFailedMessage;
                Service.Note?.Invoke("ask the main bot failed");
                Service.Post(() => _host.ShowInstallFailure(helper, words));
            }
        }));
    }

    /// <summary>Ask the main bot to update the add-on, for an offer taken where the app can't update it itself.</summary>
    public void AskForUpdate() => Install(UpdatePrompt);

    public void OpenPlugins()
    {
        if (Closing || OpenPluginsAction is null) return;
        OpenPluginsAction(); _host.OpenPlugins();
    }

    // MARK: notices

    public void ShowNotice(string text, bool warning, bool keep = false, bool render = true)
    {
        // A new notice cancels the old timer and clears the hint. Empty text hides it instead.
        _noticeTimer?.Dispose(); _noticeTimer = null;
        if (string.IsNullOrEmpty(text)) { HideNotice(render); return; }
        _noticeText = text; _hintText = null;
        _host.Announce(text);
        if (warning) _host.Haptic(BrowserHaptic.Warning);
        if (!keep && _timers is not null)
            _noticeTimer = _timers.Schedule(TimeSpan.FromSeconds(4), repeats: false, () => HideNotice());
        if (render) Render();
    }

    public void HideNotice(bool render = true)
    {
        _noticeTimer?.Dispose(); _noticeTimer = null;
        if (_noticeText is null) return;
        _noticeText = null;
        if (render) Render();
    }

    public void ShowHint(string text)
    {
        // A hint never replaces a notice, and it clears after 6 s.
        if (_noticeText is not null) return;
        _hintText = text;
        _hintTimer?.Dispose();
        if (_timers is not null)
            _hintTimer = _timers.Schedule(TimeSpan.FromSeconds(6), repeats: false, () => { _hintText = null; Render(); });
        Render();
    }

    // MARK: the stage: platform touches/keys target these

    public bool StageHasControl => Session?.Mine ?? false;
    public void StageSend(BrowserInput input) => Session?.Input(input);
    /// <summary>A tap is about to land on the stage: bring up the keyboard the focused field wants.</summary>
    public void StageWillTap()
    {
        var (slot, kind) = WantedSlot;
        RaiseKeyboard(slot, kind);
    }
    public void StageZoomed() => SendViewSize();  // the aspect/zoom just changed this
    public void StageWatchTap() { if (!ShowingLastPage) ShowHint("Click Take Control to click, scroll and type on this page."); }

    public void Close(Action? completion = null)
    {
        // A completion is queued even when closing has already begun. The teardown below runs only
        // once.
        if (completion is not null) _afterClose.Add(completion);
        if (Closing) return;
        Closing = true;
        ResignTyping();
        FlushLastPage();
        Session?.Stop(); Session = null;
        _subscription?.Cancel(); _subscription = null;
        CancelCts(ref _ownPollCts);
        CancelCts(ref _checkCts);
        _noticeTimer?.Dispose(); _noticeTimer = null;
        _hintTimer?.Dispose(); _hintTimer = null;
        Stage.Dispose();
        // The current slot is cleared only if it still points here, so a newer viewer's
        // registration stays.
        if (ReferenceEquals(Current, this)) _current = null;
        Service.Note?.Invoke("viewer close");
        _host.Dismiss();
        // The list is copied and cleared before the completions run.
        var done = _afterClose.ToArray();
        _afterClose.Clear();
        foreach (var c in done) c();
    }

    private static void CancelCts(ref CancellationTokenSource? cts)
    {
        if (cts is null) return;
        // A source that's already disposed is tolerated, and the field is always nulled.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        try { cts.Dispose(); } catch (ObjectDisposedException) { }
        cts = null;
    }

    /// <summary>
    /// Static, so a change applies to every viewer's poll.
    /// </summary>
    public static TimeSpan OwnPollInterval { get; set; } = TimeSpan.FromSeconds(4);
}

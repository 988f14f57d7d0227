using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Auth;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;
using Taltedex.Core.Offline;
using Taltedex.Core.Onboarding;
using Taltedex.Core.Rpc;
using Taltedex.Core.Shell;
using IxdaZo.Features.Onboarding;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RestoreState = Taltedex.Core.Auth.SignIn.RestoreState;

namespace IxdaZo.Features.Gateways;

public static class LaunchFlow {
    public static bool AppShown => _stage == Stage.App;
    // Window ownership checks here can run after MainWindow.Closed, so do not
    // ask the UI xaml Window owner for lifetime state from that late path.
    static bool Quitting => (_window?.Lifetime.IsClosing ?? false)
        || AppShutdown.Stopping
        || _stage == Stage.Stopped;

    enum Stage { Booting, Waiting, Offline, SignIn, App, Stopped }
    static Stage _stage = Stage.Booting;
    static MainWindow? _window;
    static DispatcherQueue? _ui;
    static DispatcherClock? _clock;
    // LaunchGate calls back into us synchronously: the callback runs while
    // `_gate` still points at a gate being built.  Every callback bails out
    // in stage Booting, so install _gate *before* calling Check()/Mount().
    static LaunchGate? _gate;
    static LaunchView? _launch;

    static OfflineScreenModel? _screen;
    static OfflineView? _offline;
    static TaltedexClient? _watched;
    static IDisposable? _keychainTimer, _statusTimer;
    static CancellationTokenSource? _workStop;
    /// <summary>
    /// The source is created lazily on first use. After StopWorkAsync clears it, the next read
    /// hands out a fresh, uncancelled token.
    /// </summary>
    static CancellationToken WorkToken =>
        (_workStop ??= new CancellationTokenSource()).Token;
    static readonly List<Task> PendingWork = new();
    static int _keychainAttempt;
    static string? _keychainReason;
    // The sidebar's Launch Chat row gates on this: true only for the gateway
    // the app opened on, never one switched to afterwards — a switched
    // gateway has its own empty chat and its own resume id.
    static bool _coldLaunch;

    sealed record GatewayHint(string Url, string AccountName, string? Label, string? Username);
    static string HintPath => System.IO.Path.Combine(AppPaths.Root, "last-gateway.json");
    // True once a session connected; never removed (spec §7.3).
    static string SignedInBeforePath => System.IO.Path.Combine(AppPaths.Root, "signed-in-before");

    public static void AttachWindow(MainWindow window) {
        // Attaching the same window again is ignored. A new window replaces the clock and disposes
        // the old one.
        if (Quitting || ReferenceEquals(_window, window)) return;
        _clock?.Dispose();
        _window = window;
        _ui = window.DispatcherQueue;
        _clock = new DispatcherClock(_ui);
    }

    public static Task StartAsync() {
        if (Quitting) return Task.CompletedTask;
        GatewayNaming.ThisComputer = Environment.MachineName;
        AppState.LaunchChat.Launch();
        _coldLaunch = true;
        // The launch screen and gate must exist before Restore, because Activate may mount the
        // gate straight away.
        Cover();
        Restore();
        return Task.CompletedTask;
    }

    /// The window is gone — end any Launch Chat the app planned, so a later
    /// launch starts with a blank chat.
    public static void Closed() => AppState.LaunchChat.Closed();

    static void Cover() {
        StopOffline();
        _stage = Stage.Booting;
        ShowLaunchScreen();
    }

    static void ShowLaunchScreen() {
        var view = new LaunchView(LaunchTryAgain, DifferentGateway) {
            OffersDifferentGateway = KnownGateway() != null
        };
        _launch = view;
        _gate = new LaunchGate(_clock!, Blocker, rendered =>
        {
            view.Render(rendered);
            // The view check drops renders from a launch view that has since been replaced. The
            // stage check keeps a pass seen while Booting, SignIn or Offline from opening the app.
            if (rendered.Phase == LaunchGate.Phase.Leaving && _stage == Stage.Waiting && ReferenceEquals(view, _launch))
                HandOver();
        }, null, () => KnownGateway() is { } hint && hint.Url.Contains(".ts.net"),
            () => KnownGateway() is { } hint && OfflineCopy.QuavavanHosted(new Uri(hint.Url)));
        _window?.ShowRoot(view);
    }

    // Boot restore, Cover, Decide of spec §9.1.
    static void Restore() {
        switch (AppState.SignIn.Restore()) {
            case RestoreState.SignedIn s:
                AppLog.Note("launch", "restore: signed in");
                Activate(AppState.Adopt(s.Session), viaLaunch: true);
                break;
            case RestoreState.SignedOut so:
                AppLog.Note("launch", "restore: signed out");
                ShowSignIn(so.Prefill);
                break;
            case RestoreState.Unavailable u:
                AppLog.Note("launch", "restore: " + u.Reason);
                Unavailable(u.Reason);
                break;
        }
    }

    // nil = the gate passes (spec §9.4).
    static LaunchBlocker? Blocker() {
        var client = AppState.Client;
        if (client is null) return LaunchBlocker.Cover;
        if (client.Rpc.State != ConnectionState.Open) return LaunchBlocker.Cover;
        // A missing client counts as a link blocker, and the link is checked before data.
        return client.Bots is null ? LaunchBlocker.Loading : null;
    }

    static void LaunchTryAgain() {
        if (Quitting) return;
        if (_stage == Stage.Waiting && AppState.Client is { } waitingClient) {
            // With a client and a gate still counting, only the link is retried. A failed gate, or
            // a null one (where the comparison is false), re-runs the whole restore.
            if (_gate?.HasFailed == false) {
                waitingClient.Rpc.ReconnectNow();
                _gate.Retry();
                return;
            }
        }
        _gate?.Retry();
        Restore();
    }

    static void Activate(TaltedexClient client, bool viaLaunch) {
        if (Quitting) return;
        StopOffline();
        Watch(client);
        RememberHint();
        // Non-launch entry, or a gate with nothing blocking, goes straight to the app.
        if (!viaLaunch || Blocker() is null) { HandOver(); return; }
        _stage = Stage.Waiting;
        // The current launch view is reused only while its gate is still in Progress. A passed or
        // failed gate gets a new view and gate.
        if (_launch is null || _gate is null || _gate.Current.Phase != LaunchGate.Phase.Shown)
            ShowLaunchScreen();
        else
            _window?.ShowRoot(_launch);
        _gate!.Mount();
        // Subscribing in Watch does not replay the current state, so a link already connected or
        // down is acted on here.
        StateChanged();
    }

    static void HandOver() {
        _stage = Stage.App;
        StopOffline();
        _gate?.Hide();
        // Only the file's presence is read, as the `known` flag in ShowSignIn. Write failures are
        // ignored and never block entry.
        try {
            System.IO.Directory.CreateDirectory(AppPaths.Root);
            System.IO.File.WriteAllText(SignedInBeforePath, "1");
        } catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        AppLog.Note("launch", "app shown");
        _window?.ShowShell();
    }

    static void Watch(TaltedexClient client) {
        // This is a no-op for the already watched client. Otherwise the old handlers are removed
        // first, so no client keeps firing into this class.
        if (ReferenceEquals(_watched, client)) return;
        Unwatch();
        _watched = client;
        client.Rpc.StateChanged += OnState;
        client.Rpc.RetryChanged += OnRetry;
        client.BotsChanged += OnBots;
        // The read is tracked so quit teardown can cancel it and wait for it.
        Track(ReadResumePreferenceAsync(client, WorkToken));
    }

    // Observers can fire off the UI thread: marshal each change onto the
    // attached window's queue and drop it once Quitting has flipped.
    static void OnState(ConnectionState _) => PostChange(StateChanged);
    static void OnRetry() => PostChange(RefreshStatusSoon);
    static void OnBots() => PostChange(StateChanged);

    static void PostChange(Action change) {
        // Quitting is checked again inside the queued action because it can flip between enqueue
        // and run.
        if (AppShutdown.Stopping) return;
        _ui?.TryEnqueue(() => { if (!Quitting) change(); });
    }

    static void StateChanged() {
        var client = AppState.Client;
        if (client is null) return;
        if (client.Rpc.State == ConnectionState.Open) client.StartFirstRead();
        // A stopped link ends the session only before the app is shown. In stage App this handler
        // leaves it alone.
        if (client.Rpc.State == ConnectionState.SignedOut && _stage is Stage.Waiting or Stage.Offline) {
            SessionEnded();
            return;
        }
        switch (_stage) {
            // This guarded case must stay above the plain Waiting case, or a dropped link would
            // only re-check the gate and never show the Offline screen.
            case Stage.Waiting when Blocker() == LaunchBlocker.Cover && client.Rpc.State == ConnectionState.Offline:
                ShowOffline();
                break;
            case Stage.Waiting:
                // Re-check in case the last blocker cleared on this event
                // (ordering is free per spec §9.4).
                _gate?.Check();
                break;
            // When the link returns, the gate is remounted only if a blocker remains, such as bots
            // not loaded yet. Otherwise the app opens directly.
            case Stage.Offline when client.Rpc.State == ConnectionState.Open:
                if (Blocker() is { }) {
                    EnterWaiting();
                } else {
                    HandOver();
                }
                break;
            case Stage.Offline:
                RefreshOffline();
                break;
        }
    }

    static void EnterWaiting() {
        StopOffline();
        _stage = Stage.Waiting;
        ShowLaunchScreen();
        _gate!.Mount();
    }

    static void Unavailable(string reason) {
        _keychainReason = reason;
        // The attempt counter resets only when the Offline screen is first entered. Repeated
        // failures while offline keep climbing the ladder.
        if (_stage != Stage.Offline) {
            _keychainAttempt = 0;
            ShowOffline();
        } else {
            RefreshOffline();
        }
        ScheduleKeychainRetry();
    }

    // ----- the Offline screen (spec §7.4) -----
    static void ShowOffline() {
        _stage = Stage.Offline;
        _gate?.Hide();
        // A fresh model is built each time the screen is shown, so state from a previous Offline
        // screen is not carried over.
        _screen = new OfflineScreenModel();
        Fill(_screen);
        _offline = new OfflineView(_screen,
            tryAgain: OfflineTryAgain,
            differentGateway: DifferentGateway,
            signInAgain: SignInAgain,
            switchTo: SwitchFromOffline);
        _window?.ShowRoot(_offline);
        RefreshStatus();
        AppLog.Note("launch", "offline screen: " + (_screen.Reason ?? "-"));
    }

    /// <summary>
    /// The live account is preferred. The file hint is used only without one, and a missing,
    /// unreadable or malformed file yields null.
    /// </summary>
    static GatewayHint? KnownGateway() {
        var account = AppState.Account;
        if (account is not null)
            return new GatewayHint(account.Url, GatewayNaming.AccountName(account.Username),
                account.Label, account.IsQuavavan ? null : account.Username);
        try {
            return JsonSerializer.Deserialize<GatewayHint>(System.IO.File.ReadAllText(HintPath));
        } catch (Exception e) when (e is System.IO.IOException or JsonException or UnauthorizedAccessException) {
            return null;
        }
    }

    static void RememberHint() {
        var hint = KnownGateway();
        // A hint is written only from a live account, never copied back from the file itself.
        if (hint is null || AppState.Account is null) return;
        try {
            System.IO.Directory.CreateDirectory(AppPaths.Root);
            System.IO.File.WriteAllText(HintPath, JsonSerializer.Serialize(hint));
        } catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
    }

    static void Fill(OfflineScreenModel screen) {
        var hint = KnownGateway();
        // A hint URL that does not parse as absolute leaves Url null.
        screen.Url = hint is not null && Uri.TryCreate(hint.Url, UriKind.Absolute, out var u) ? u : null;
        screen.Label = hint?.Label;
        screen.AccountName = hint?.AccountName;
        // The current client's own account is excluded. With no client, no alternatives are
        // offered.
        screen.OtherGateways = AppState.Client is { } client
            ? AppState.Gateways.Rows
                .Where(r => r.Key != client.AccountId)
                .Select(r => new OfflineScreenModel.OtherGateway(r.Key, r.Title)).ToList()
            : Array.Empty<OfflineScreenModel.OtherGateway>();
        // With a client, the link's last failure wins and the earlier reason stays when there is
        // none. Without a client, the keychain reason is shown.
        screen.Reason = AppState.Client is { } current
            ? current.Rpc.LastFailure ?? screen.Reason
            : _keychainReason;
    }

    static void RefreshOffline() {
        if (_stage != Stage.Offline || _screen is null) return;
        Fill(_screen);
        _offline?.Render();
        RefreshStatusSoon();
    }

    // One countdown tick after a status change has had room to land in the
    // connection model, rather than a second later.
    static void RefreshStatusSoon() {
        if (_stage != Stage.Offline || _clock is null) return;
        _statusTimer?.Dispose();
        // The previous pending refresh is disposed, so bursts of changes produce a single refresh.
        _statusTimer = _clock.Schedule(TimeSpan.FromMilliseconds(60), RefreshStatus);
    }

    // The ONE place a countdown is recomputed (spec §0a #9): a Rpc.NextRetry
    // snapshot handed in, no new timer.
    static void RefreshStatus() {
        // Without a client there is no link countdown. The keychain countdown is set by
        // ScheduleKeychainRetry, so this only re-renders.
        if (_stage != Stage.Offline || _screen is not { } screen || AppState.Client is not { } client) {
            _offline?.Render();
            return;
        }
        var next = client.Rpc.NextRetry;
        // The status is busy only when no retry is scheduled and the link is connecting or
        // connected.
        screen.SetStatus(next, next is null && client.Rpc.State is ConnectionState.Connecting or ConnectionState.Open);
        screen.Reason = client.Rpc.LastFailure ?? screen.Reason;
        _offline?.Render();
    }

    // MainWindow.Closed is the intentional teardown boundary.  It is not
    // awaited: a native WinUI close callback must not block process teardown;
    // short rollback waits no longer run here either.  Quit paths still
    // proceed immediately after request (spec §6.3).
    internal static async Task StopTimersForQuit() {
        // Every field is cleared first, so a queued callback that lands during teardown sees
        // Quitting and finds no clock or window to act on.
        _stage = Stage.Stopped;
        var clock = _clock;
        _clock = null;
        _ui = null;
        _window = null;
        _gate = null;
        _launch = null;
        // StopWorkAsync cancels synchronously before its first await, so background reads are
        // cancelled before Unwatch runs. The returned task is awaited last, after the clock is
        // disposed.
        var stopping = StopWorkAsync();
        // The nested finally blocks make Unwatch, StopOffline, clock disposal and the wait on
        // background work each run even when an earlier step throws.
        try {
            try { Unwatch(); }
            finally { StopOffline(); }
        } finally {
            try { clock?.Dispose(); }
            finally { await stopping; }
        }
    }

    static void StopOffline() {
        var view = _offline;
        var timers = new IDisposable?[] { _keychainTimer, _statusTimer };
        _statusTimer = null; _keychainTimer = null;
        _screen = null; _offline = null;
        try {
            view?.EndCountdown();
        } finally {
            // Every timer handle is cleared before any dispose call starts.
            // Attempt every handle so an earlier timer cannot retain a later one.
            ShutdownPlan.CloseEach(timers.OfType<IDisposable>(), timer => timer.Dispose());
        }
    }

    static void OfflineTryAgain() {
        // TryAgainEnabled guards against repeated presses while a retry is already under way.
        if (Quitting || _stage != Stage.Offline || _screen is not { TryAgainEnabled: true } screen) return;
        screen.Problem = null;
        _offline?.FocusStatus();
        if (AppState.Client is { } client) {
            screen.SetStatus(null, true);
            _offline?.Render();
            client.Rpc.ReconnectNow();
        } else {
            ReadSavedSignInAgain();
        }
    }

    static void ScheduleKeychainRetry() {
        if (_clock is null) return;
        _keychainTimer?.Dispose();
        // The wait is taken for the attempt count before it is incremented. The first failure
        // waits RetryLadder.Wait(0), and KeychainReads then shows 1.
        var wait = RetryLadder.Wait(_keychainAttempt);
        _keychainAttempt += 1;
        if (_screen is not null) {
            _screen.KeychainReads = _keychainAttempt;
            _screen.SetStatus(DateTimeOffset.UtcNow + wait, false);
            _offline?.Render();
        }
        _keychainTimer = _clock.Schedule(wait, ReadSavedSignInAgain);
    }

    static void ReadSavedSignInAgain() {
        // A retry timer can fire after the stage changed or a client was adopted. Either case
        // makes this a no-op.
        if (_stage != Stage.Offline || AppState.Client is not null) return;
        // When called from Try Again, this cancels the pending scheduled read so two reads do not
        // overlap.
        _keychainTimer?.Dispose();
        _screen?.SetStatus(null, true);
        _offline?.Render();
        switch (AppState.SignIn.Restore()) {
            case RestoreState.SignedIn s: Activate(AppState.Adopt(s.Session), viaLaunch: true); break;
            case RestoreState.SignedOut so: ShowSignIn(so.Prefill); break;
            case RestoreState.Unavailable u: Unavailable(u.Reason); break;
        }
    }

    static void SwitchFromOffline(string key) => _ = SwitchAsync(key, viaLaunch: true);

    // My side of the switch law: stop the client whatever the screen (spec
    // §9.5); success is adoption from the connect (§8.3 #1, the one
    // exception).  Refused while a switch or a removal is in flight (§8.4).
    // The `viaLaunch` blocker rule applies only at launch — `SessionTerminal`
    // picks a gateway while the user is already in the app, so its target
    // must never be walked past a condition it never met.
    public static async Task SwitchAsync(string key, bool viaLaunch = false) {
        if (Quitting) return;
        var row = AppState.Gateways.Rows.FirstOrDefault(r => r.Key == key);
        // A switch is refused for an unknown key, the current gateway, while another switch is
        // running, or while this gateway is being removed.
        if (row is null || row.IsCurrent || AppState.Gateways.SwitchingTo is not null || AppState.Gateways.IsRemoving(key)) return;
        _coldLaunch = false;
        try {
            // Outside the app, the target must still pass the launch gate.
            Activate(await ResumeSwitchAsync(key), viaLaunch: viaLaunch || _stage != Stage.App);
        } catch (OperationCanceledException) when (Quitting) {
        } catch (GatewayNeedsSignInException nsi) {
            PresentSignInSheet(nsi.Account, "Sign In",
                "Sign in again to switch to this gateway.");
        } catch (Exception e) {
            AppLog.Note("gateways", "switch failed: " + e.GetType().Name);
            await Alert(GatewaySwitchWords.CouldNotSwitch(row.Title),
                GatewaySwitchWords.Reason(row.Title));
        }
    }

    static async Task Alert(string title, string message) {
        try {
            var root = _window?.Content?.XamlRoot;
            if (root is null) return;
            await new ContentDialog {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = root
            }.ShowAsync();
        } catch (Exception e) { AppLog.Error("alert", e); }
    }

    // ResumeAsync owns settlement: its lifetime covers the token refresh, the
    // wrong-gateway probe, and post-connect work. Waiting this child task
    // sequences setup's store commit before the pane removes its target and
    // keeps the pane's Complete() private.
    static async Task<TaltedexClient> ResumeSwitchAsync(string key) {
        // The source completes in finally whether the switch returns or throws. It is tracked so
        // quit teardown waits for the switch to settle, and continuations never run inline in that
        // finally.
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Track(settled.Task);
        try { return await AppState.SwitchToAsync(key, WorkToken); }
        finally { settled.SetResult(); }
    }

    // ----- sign-in (spec §7.3/§7.6) -----
    public static void ShowSignIn(StoredAccount? prefill = null, string? notice = null) {
        if (Quitting) return;
        StopOffline();
        _coldLaunch = false;
        _stage = Stage.SignIn;
        _gate?.Hide();
        // An adopted client stays watched, so its link changes still reach this class.
        if (AppState.Client is null) Unwatch();
        // With no prefill given, the form opens on the saved current account.
        prefill ??= AppState.Gateways.Saved().CurrentAccount;
        var known = System.IO.File.Exists(SignedInBeforePath);
        var others = AppState.Gateways.Rows
            .Where(r => r.Key != prefill?.Key && r.HasSession)
            .Select(r => (key: r.Key, title: r.Title))
            .ToList();
        var view = new OnboardingView(new OnboardingView.Options {
            Entry = OnboardingGate.EntryFor(null, prefill?.Url, notice, known),
            Address = prefill?.Url ?? "",
            Username = prefill is { IsQuavavan: false } ? prefill.Username : "",
            Notice = notice,
            OtherGateways = others
        });
        view.SignedIn += (s, outcome) => FormSignedIn(view, s, outcome, sheet: false);
        view.SwitchTo += key => _ = SwitchAsync(key, viaLaunch: true);
        _window?.ShowRoot(view);
    }

    // Stop watching the dying client's quality changes before the replacement is made.
    static void Unwatch() {
        if (_watched is null) return;
        _watched.Rpc.StateChanged -= OnState;
        _watched.Rpc.RetryChanged -= OnRetry;
        _watched.BotsChanged -= OnBots;
        _watched = null;
    }

    // ----- add-gateway / re-sign-in sheet (spec §7.3) -----
    public static void PresentSignInSheet(StoredAccount? prefill, string title, string? notice = null) {
        if (Quitting || _window is null) return;
        var view = new OnboardingView(new OnboardingView.Options {
            SheetTitle = title,
            Address = prefill?.Url ?? "",
            Username = prefill is { IsQuavavan: false } ? prefill.Username : "",
            Notice = notice
        });
        view.Cancelled += () => _window?.DismissSheet();
        view.SignedIn += (s, outcome) => FormSignedIn(view, s, outcome, sheet: true);
        _window.PresentSheet(view);
    }

    public static void AddGateway() => PresentSignInSheet(prefill: null, "Add Gateway");

    static async void SignInAgain() {
        try {
            if (Quitting) return;
            var root = _window?.Content?.XamlRoot;
            if (root is null) return;
            var dialog = new ContentDialog {
                Title = "Sign In Again?",
                Content = OfflineCopy.SignInAgainMessage,
                PrimaryButtonText = "Sign In Again",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            DifferentGateway();
        } catch (Exception e) { AppLog.Error("offline", e); }
    }

    static void DifferentGateway() {
        if (Quitting) return;
        var hint = KnownGateway();
        PresentSignInSheet(hint is null ? null :
            new StoredAccount(hint.Url, hint.Username ?? "", null, null, null, null), "Sign In");
    }

    static void FormSignedIn(OnboardingView view, GatewaySession session,
        SignInOutcome outcome, bool sheet) {
        // The session was never adopted, so it is disposed here to avoid leaking it.
        if (Quitting) { session.Dispose(); return; }
        _coldLaunch = false;
        var client = AppState.Adopt(session);
        AppState.Gateways.AccountsChanged();
        void Finish() {
            if (Quitting) return;
            if (sheet) _window?.DismissSheet();
            // The full form always goes through the launch gate. The sheet skips the gate only
            // while the app is already shown.
            Activate(client, viaLaunch: !sheet || _stage != Stage.App);
        }
        // No compatibility update is needed, so the sign-in completes immediately.
        if (outcome.Update is not { } compatibility) {
            Finish();
            return;
        }
        if (sheet && _stage == Stage.App) _window?.ShowShell();
        var account = AppState.Account ?? session.Account;
        view.PushLocked(new UpdateTaltedexView(new UpdateTaltedexModel(
            GatewayNaming.UpdateName(new Uri(account.Url.TrimEnd('/') + "/"), account.Label),
            compatibility,
            ct => SignIn.CompatibilityAsync(session, ct),
            () => _ui?.TryEnqueue(() => Finish()))));
    }

    // The session this client owned is dead (revoked, expired refresh,
    // Resume-Earlier rejection): the one role behind Cancel, sign-out,
    // session-ended, and the link alert's Disconnect (spec §7.3).
    public static async void SessionEnded() {
        try {
            if (Quitting) return;
            // The account id is captured before EndedAsync, which may clear the current client.
            var ending = AppState.Client?.AccountId;
            // The store settles first, then the prefill re-reads state.json,
            // so the sign-in form opens with live fields (spec §8.5).
            await AppState.EndedAsync();
            // Quitting may have started during the await.
            if (Quitting) return;
            Unwatch();
            var account = ending is null ? null : AppState.Gateways.Saved().Find(ending);
            ShowSignIn(account?.WithoutSession, SignInCopy.Messages["session-ended"]);
        } catch (Exception e) { AppLog.Error("launch", e); }
    }

    // Local-user termination (spec §8.5 fork): nothing durable, no open,
    // and the token revoke runs detached inside SignOutAsync.
    public static async Task SignOutAsync(XamlRoot? root) {
        if (Quitting) return;
        var rows = AppState.Gateways.Rows;
        var current = rows.FirstOrDefault(r => r.IsCurrent)?.Title
                      ?? AppState.Client?.Session.Address.Base.Host ?? "";
        var other = rows.FirstOrDefault(r => !r.IsCurrent)?.Title;
        var copy = SignOutWords.SignOut(current, other);
        var dialog = new ContentDialog {
            Title = copy.title,
            Content = copy.message,
            PrimaryButtonText = "Sign Out",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        if (Quitting) return;
        Unwatch();
        var next = await AppState.SignOutAsync();
        if (Quitting) return;
        // If a remaining account resumes, it is entered through the gate. Otherwise the form opens
        // prefilled with that account or the saved current one.
        if (next is not null && AppState.SignIn.Resume(next) is { } session)
            Activate(AppState.Adopt(session), viaLaunch: true);
        else
            ShowSignIn(next ?? AppState.Gateways.Saved().CurrentAccount);
    }

    /// True exactly once after each cold launch; Launch Chat tab clicks read
    /// it through `SidebarPane`.
    public static bool TakeColdLaunch() {
        // Reading the flag clears it, so only the first caller after a cold launch sees true.
        var cold = _coldLaunch;
        _coldLaunch = false;
        return cold;
    }

    // Never blocks app entry, the switch, or the chat panel (spec §2.2
    // Launch Chat).  This passive read waits for READY plus settle, then
    // reads the gateway config, and is ignored if the lifetime ended
    // mid-flight.
    static async Task ReadResumePreferenceAsync(TaltedexClient client, CancellationToken stop) {
        // The account is captured so the resume id is stored for this client's account even if the
        // current gateway changes meanwhile.
        var account = client.AccountId;
        try {
            if (AppShutdown.Stopping) return;
            stop.ThrowIfCancellationRequested();
            // The linked source ends the wait after five minutes or when the stop token fires,
            // whichever comes first.
            using (var ready = CancellationTokenSource.CreateLinkedTokenSource(stop)) {
                ready.CancelAfter(TimeSpan.FromMinutes(5));
                await client.Rpc.WhenReadyAsync(ready.Token);
            }
            await Task.Delay(TimeSpan.FromSeconds(3), stop);
            if (AppShutdown.Stopping) return;
            stop.ThrowIfCancellationRequested();
            var config = await client.Session.GetJsonAsync("/api/config", ct: stop);
            // Cancellation or shutdown may have arrived during the fetch.
            if (!stop.IsCancellationRequested && !AppShutdown.Stopping)
                AppState.LaunchChat.SetResume(LaunchChatMemory.ResumeFrom(config), account);
        } catch (Exception e) when (e is GatewayException or OperationCanceledException or ObjectDisposedException) {
            // A suppressed background read: the hint is absent for this cold
            // launch only. Account adoption/deletion owns the durable id.
        }
    }

    static void Track(Task work) {
        // Only tasks that completed successfully are pruned. Faulted or cancelled ones stay until
        // StopWorkAsync.
        PendingWork.RemoveAll(t => t.IsCompletedSuccessfully);
        PendingWork.Add(work);
    }

    static async Task StopWorkAsync() {
        // No token was ever handed out, so there is no tracked work to stop.
        var source = _workStop; if (source is null) return;
        _workStop = null;
        // The list is snapshotted before clearing, so work tracked from now on is not included in
        // this wait.
        var tasks = Task.WhenAll(PendingWork);
        PendingWork.Clear();
        using (source) {
            // The wait on all tracked work runs even if Cancel throws from a registered callback.
            try { source.Cancel(); }
            finally { await tasks; }
        }
    }
}

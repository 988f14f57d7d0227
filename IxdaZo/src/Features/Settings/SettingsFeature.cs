using Taltedex.Core;
using Taltedex.Core.Chat;
using Taltedex.Core.Rpc;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Taltedex.Core.Gateways;

namespace IxdaZo.Features.Settings;

/// <summary>
/// Wires the shell side of Settings: the requests Features may make of
/// it, and the shutdown calm and backstop.
/// </summary>
public static class SettingsFeature
{
    /// <summary>
    /// Order matters here: the shared store is assigned before DetailedLogging.Start reads it, and
    /// ErrorLog subscribes before the launch note so that note can reach Diagnostics.
    /// </summary>
    public static void Register()
    {
        Places.Register("settings", typeof(SettingsPage));
        SettingsWindows.Open = SettingsWindow.Open;
        AppState.ClientChanged += CloseSettingsWhenSignedOut;
        // One preference store for the whole app: every area reads
        // and writes the same file.
        ChatPrefs.Store = FilePreferences.Shared;
        Taltedex.Core.Chat.ChatIntro.Store = FilePreferences.Shared;
        DefaultProjectFolder.Store = FilePreferences.Shared;
        ThemeService.Install();
        Services.AppLog.Noted += ErrorLog.Note;
        Services.AppLog.Note("launch", DetailedLogging.Start(
            FilePreferences.Shared, Services.AppLog.Note));
        AppState.ClientChanged += OnClient;
        IxdaZo.Services.Automation.Walks.Add(WalkAsync);
        // GetForCurrentThread returns null on a thread without a dispatcher queue, and then all of
        // the window wiring below is skipped.
        var queue = DispatcherQueue.GetForCurrentThread();
        queue?.TryEnqueue(() =>
        {
            // The queue may drain after a quit has begun: leave the
            // window alone then.
            if (AppShutdown.Stopping || App.Window is not { } window) return;
            ThemeService.Attach(window);
            window.Closed += (_, _) =>
            {
                if (!AppShutdown.Stopping)
                    SettingsWindow.CloseOpen();
            };
            // The completion cue reads _active, and it is false only while the window is
            // deactivated.
            window.Activated += (_, e) =>
            {
                if (!AppShutdown.Stopping)
                    _active = e.WindowActivationState
                        != Microsoft.UI.Xaml.WindowActivationState.Deactivated;
            };
            // This also covers a client set before this queued work ran. A repeat call with the
            // same client is harmless because OnClient unhooks the previous client first.
            OnClient(AppState.Client);
        });
    }

    /// <summary>
    /// The setup window has nothing left to set up after sign-out, so
    /// it closes. The queued close re-checks shutdown on arrival.
    /// </summary>
    private static void CloseSettingsWhenSignedOut(TaltedexClient?
        client)
    {
        if (client is null && !AppShutdown.Stopping)
            App.Window?.DispatcherQueue.TryEnqueue(() =>
            {
                if (!AppShutdown.Stopping)
                    SettingsWindow.CloseOpen();
            });
    }

    /// <summary>
    /// Un-wires Options' client subscriptions ahead of quitting, so no
    /// event lands on a client that is going away.
    /// </summary>
    internal static void StopForQuit()
    {
        // Both ClientChanged handlers come off before _client is cleared, so no client can be
        // attached again afterwards.
        AppState.ClientChanged -= CloseSettingsWhenSignedOut;
        AppState.ClientChanged -= OnClient;
        if (_client is not null)
        {
            _client.Rpc.Event -= OnEvent;
            _client.Rpc.StateChanged -= OnState;
            _client = null;
        }
    }

    /// <summary>
    /// Frames the SHELL's own surfaces for the walk: each settings
    /// category, then a few look combinations. Opened one frame at a
    /// time with a settle, because a Frame navigates on the queue and
    /// the capture follows the render.
    ///
    /// The look states apply settings, hence the finally: the shell
    /// returns to the reader's theme however the walk ends.
    /// </summary>
    private static async Task WalkAsync(Func<string, Task> shot)
    {
        // Each pair is a Navigator tag and the shot name's suffix, so ("about", "about") is saved
        // as "settings-about".
        foreach (var (tag, name) in new (string, string)[]
        {
            ("row:appearance", "appearance"), ("theme", "theme"),
            ("tool-calls", "tool-calls"),
            ("row:completion-sound", "sounds"),
            ("notifications", "notifications"), ("voice", "voice"),
            ("sessions", "project-folder"), ("about", "about"),
            ("diagnostics", "diagnostics"),
            ("gateway", "gateway"),
        })
        {
            Navigator.Open("settings", tag);
            await Task.Delay(1200);
            await shot($"settings-{name}");
        }
        // A dark skin, a desktop look at a larger scale, and a light
        // skin at a smaller scale over the sessions page; the finally
        // restores the reader's look.
        var before = ThemeService.State;
        var chosen = ThemeService.Chosen;
        try
        {
            ThemeService.SetAppearance(AppearanceSetting
                .Dark);
            ThemeService.PickSkin(
                "rose-pine");
            Navigator.Open("settings", "theme");
            await Task.Delay(1200);
            await shot(
                "settings-theme-rose-pine-dark");
            ThemeService.SetDesktopLook(true);
            ThemeService.PickSkin("midnight");
            ThemeService.SetUiScale(125);
            Navigator.Open("settings", "row:ui-scale");
            await Task.Delay(1200);
            await shot(
                "settings-midnight-desktop-look-125");
            ThemeService.SetAppearance(AppearanceSetting
                .Light);
            ThemeService.PickSkin("paper");
            ThemeService.SetUiScale(90);
            // The sessions page gets a longer settle than the settings pages.
            Navigator.Open("sessions", null);
            await Task.Delay(1500);
            await shot("settings-paper-light-90-sessions");
        }
        finally
        {
            ThemeService.SetUiScale(before.UiScalePercent);
            ThemeService.SetDesktopLook(before.DesktopLook);
            ThemeService.PickSkin(before.SkinId);
            ThemeService.SetAppearance(chosen);
        }
    }

    /// <summary>
    /// This build's version as major.minor.build, or "1.0" when the
    /// assembly reports none.
    /// </summary>
    public static string AppVersion
    {
        get
        {
            var v = typeof(App).Assembly.GetName().Version;
            if (v is null) return "1.0";
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public sealed record GatewayInfo(
        string Name, string Host, GatewayConnection State,
        int Bots, string? Version);

    /// <summary>
    /// What the Options Gateway section shows: the gateway's title
    /// (the host when the title is blank), its host, the connection
    /// state, the count of bots, and the version last read for this
    /// account.
    /// </summary>
    public static GatewayInfo Gateway()
    {
        var c = AppState.Client;
        // When signed out, the readout shows SignedOut with no host, zero bots and no version.
        if (c is null)
            return new("Not Signed In", "",
                GatewayConnection.SignedOut, 0, null);
        var name = AppState.Gateways.CurrentTitle;
        var host = GatewayNaming.Host(c.Session.Address.Base, true);
        // A blank gateway title falls back to the host string computed above.
        if (name.Length == 0) name = host;
        string? v;
        // A version read for another account shows as null, so switching accounts never displays
        // the previous account's value.
        lock (Gate) v = _versionAccount == c.AccountId ? _version : null;
        return new(name, host, Connection(c.Rpc.State),
            c.Bots?.Count ?? 0, v);
    }

    /// <summary>
    /// The readout, read off the socket: Ready when open, Connecting
    /// while connecting, Reconnecting when closed after having been
    /// open, Offline when closed before ever opening, else SignedOut.
    /// </summary>
    private static GatewayConnection Connection(ConnectionState s)
        => s switch
        {
            ConnectionState.Open => GatewayConnection.Ready,
            ConnectionState.Connecting => GatewayConnection.Connecting,
            ConnectionState.Offline
            => _wasOpen ? GatewayConnection.Reconnecting
                        : GatewayConnection.Offline,
            _ => GatewayConnection.SignedOut,
        };

    /// <summary>
    /// Skips when signed out, or when this account's version was read
    /// within the last minute.
    /// </summary>
    public static void RefreshVersion(Action done)
    {
        var c = AppState.Client;
        if (c is null) return;
        // A read for the same account 59 seconds ago skips, and one from 61 seconds ago does not.
        lock (Gate)
            if (_versionAccount == c.AccountId &&
                DateTimeOffset.UtcNow - _versionReadAt
                    < TimeSpan.FromSeconds(60))
                return;
        // The version comes from the gateway's status; done runs once it is kept.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var status = await c.Session.GetJsonAsync("/api/status", null, TimeSpan.FromSeconds(10));
                lock (Gate)
                {
                    _versionAccount = c.AccountId;
                    _version = SettingsWords.Version(status);
                    _versionReadAt = DateTimeOffset.UtcNow;
                }
                done();
            }
            catch (Exception ex) { Services.AppLog.Note("settings", "gateway version unread: " + ex.GetType().Name); }
        });
    }

    private static readonly object Gate = new();
    private static string? _versionAccount, _version;
    private static DateTimeOffset _versionReadAt;
    private static TaltedexClient? _client;
    private static bool _wasOpen;
    private static volatile bool _active = true;
    private static readonly CompletionCueGate CueGate = new();

    private static void OnClient(TaltedexClient? client)
    {
        if (_client is not null)
        {
            _client.Rpc.Event -= OnEvent;
            _client.Rpc.StateChanged -= OnState;
        }
        _client = client;
        // A new client starts as never opened, whatever state the previous one reached.
        _wasOpen = false;
        // The default project folder answers for the signed-in
        // account.
        DefaultProjectFolder.ActiveAccount = client?.AccountId;
        if (client is null) return;
        client.Rpc.Event += OnEvent;
        client.Rpc.StateChanged += OnState;
    }

    private static void OnState(ConnectionState s)
    {
        if (s == ConnectionState.Open)
            _wasOpen = true;
    }

    /// <summary>
    /// The completion cue: message.complete ends a turn, the window
    /// must be out of the foreground, and the Options toggle and the
    /// per-session cooldown decide whether it plays.
    /// </summary>
    private static void OnEvent(RpcEvent e)
    {
        // Every other event type is dropped before anything touches the queue.
        if (e.Type != "message.complete")
            return;
        // Both conditions are checked here on the raising side and shutdown is checked again on
        // arrival, so a quit that starts in between plays nothing.
        if (!_active || AppShutdown.Stopping) return;
        App.Window?.DispatcherQueue.TryEnqueue(() =>
        {
            if (AppShutdown.Stopping) return;
            // The preferences are re-read on every completion, so a changed toggle or variant
            // applies to the next cue.
            var prefs = new CompletionSoundPrefs(FilePreferences.Shared);
            // The gate is given the session and the current time, so the cooldown is kept per
            // session.
            if (CueGate.ShouldPlay(e.SessionId, DateTimeOffset.UtcNow,
                    prefs.IsOn))
                CompletionCue.Play(prefs.Variant);
        });
    }
}

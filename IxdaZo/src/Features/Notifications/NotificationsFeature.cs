/*
 * Turns gateway events, approval questions and group room replies from the signed-in client into
 * Windows toasts through the App SDK notification manager, and routes taps on those toasts back
 * into the shell. Register adds the Settings, chat-open and client-change hooks, then registers
 * the manager. OnClient rewires the event handlers for each client and starts WaitForShell, which
 * arms Opener and Answers once navigation is listening. Open chat windows are tracked by runtime
 * id in a bounded map guarded by a lock on Chats. The focused chat and the window presence flags
 * feed LocalAlerts, RoomAlerts and DesktopPresence. Fixture and automation launches take a
 * separate path that only ever opens one chat on the local fixture gateway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Chat;
using Taltedex.Core.Groups;
using Taltedex.Core.Questions;
using Taltedex.Core.Rpc;
using Taltedex.Core.Notifications;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.Foundation;

namespace IxdaZo.Features.Notifications;

/// In-product desktop alerts. The Windows App SDK owns the notification
/// identity and callback; IxdaZo owns local alert policy, replies,
/// opening, and presence signalling.
public static partial class NotificationsFeature
{
    /// The signed-in client the alert hooks follow.
    static TaltedexClient? _client;
    /// <summary>
    /// Preferences are read through delegates on every query rather than captured once, so changes
    /// made in Settings apply to the next alert without rebuilding the policy.
    /// </summary>
    static readonly LocalAlerts Alerts = new(
        () => NotificationPrefs.Load(FilePreferences.Shared),
        () => NotificationPrefs.Banners(FilePreferences.Shared),
        Muted,
        () => _front, () => _active
    );
    /// Group room alerts, sharing the local alert policy and this window's
    /// presence.
    internal static readonly RoomAlerts Rooms = new(Alerts, () => _active);
    /// <summary>
    /// Holds tapped targets until WaitForShell gives it a sink through Ready; OnClient drops held
    /// targets with TakePending when the account changes.
    /// </summary>
    static readonly NotificationOpener Opener = new();
    /// <summary>
    /// Holds approve or deny answers from toast buttons until a sink is set; only product launches
    /// ever get one.
    /// </summary>
    static readonly LocalAnswerQueue Answers = new();
    /// <summary>
    /// Tracks gateway-pushed notification.show and notification.clear keys per session, so a clear
    /// can report which delivered toast tags to remove.
    /// </summary>
    static readonly NotificationClaimStore Claims = new();
    /// <summary>
    /// The chat whose window is open now; read and written only under the lock on Chats.
    /// </summary>
    static ChatSession? _focused;
    /// <summary>
    /// True only after manager.Register succeeded; every withdraw or clear call checks it first.
    /// </summary>
    static bool _registered;
    /// <summary>
    /// Set once Register passes the automation gates; RoomReplied does nothing while it is false.
    /// </summary>
    static bool _on;
    /// <summary>
    /// Shown in Settings and used by ToastLog.Blocked to explain why posting is off.
    /// </summary>
    static string? _registrationError;
    /// <summary>
    /// Polls until the shell can take taps and answers; restarted on each client change.
    /// </summary>
    static DispatcherQueueTimer? _waitForShell;
    /// <summary>
    /// Polls after a cold-launch tap until the target chat is actually on screen.
    /// </summary>
    static DispatcherQueueTimer? _coldWatch;
    /// <summary>
    /// Makes sure the window handlers are attached only once, however many callers ask.
    /// </summary>
    static bool _watching;
    static bool _fixtureLaunch;
    /// <summary>
    /// Taken at Register and consumed exactly once by the first cold activation.
    /// </summary>
    static string? _coldStamp;
    /// <summary>
    /// Hand-off from a cold tap to DeliverColdReply, exchanged atomically, since either the tap or
    /// the client can be ready first.
    /// </summary>
    static NotificationTarget? _fixtureCold;
    static long _warmActivations;
    /// <summary>
    /// Stored id of the chat a cold launch should open; Open starts WatchColdOpen only for this
    /// chat.
    /// </summary>
    static string? _coldStored;
    static bool _coldFixtureShot;
    /// Window presence, written by the window's Activated and Changed handlers.
    static volatile bool _front = true, _active = true;
    /// <summary>
    /// The user counts as present only while the window is both in front and not minimized.
    /// </summary>
    static readonly DesktopPresence Presence = new(
        () => _client,
        () => _front && _active,
        () => NotificationsFeature.CurrentViewingChat()
    );
    /// <summary>
    /// Maps runtime id to its chat session; ChatOrder records first-seen order so the oldest
    /// runtime can be evicted.
    /// </summary>
    static readonly Dictionary<string, ChatSession> Chats = [];
    static readonly Queue<string> ChatOrder = [];

    /// <summary>
    /// Reports a viewed chat only when the focused session has both a non-empty stored id and a
    /// profile; otherwise presence sees no chat.
    /// </summary>
    static ViewingChat? CurrentViewingChat()
    {
        lock (Chats)
        {
            var chat = _focused;
            return chat?.StoredId is { Length: > 0 } && chat.Profile is { Length: > 0 }
                ? new ViewingChat(chat.StoredId, chat.Profile)
                : null;
        }
    }

    /// This process's elevation, read once at registration.
    internal static ProcessElevation Elevation { get; private set; }

    /// Register the notification backend. Registration failures stay local
    /// and are shown in Settings.
    public static void Register()
    {
        // App-only automation leaves _on false, so room replies are ignored as well.
        if (Automation.AppOnly)
        {
            AppLog.Note("automation", "app-only: desktop notifications excluded");
            return;
        }
        // An automation run without a desktop proof adds no hooks at all.
        if (Automation.Enabled && Automation.Desktop is null)
            return;
        // A cold fixture launch is marked by its receipt file.
        if (!Automation.Enabled && File.Exists(ColdReceipt))
        {
            // A fixture launch posts nothing and only accepts its own stamped cold activation.
            _fixtureLaunch = true;
            _coldStamp = TakeColdStamp();
        }
        _on = true;
        // The hooks are added before registration, so Settings still shows the section and chat
        // tracking runs even when toasts are unsupported or fail to register.
        SettingsHooks.Notifications.Add(BuildSettingsSection);
        ChatExtensions.OnOpen.Add(OnChatOpen);
        AppState.ClientChanged += OnClient;
        // Applies the client that already exists, since ClientChanged only reports later changes.
        OnClient(AppState.Client);
        // Elevation is read before the support check so the unsupported message can take it into
        // account.
        Elevation = ProcessToken.Read(out var tokenError);
        AppLog.Note(
            "notify",
            ProcessElevation.LogLine(Elevation) + (tokenError is null ? "" : $" ({tokenError})")
        );

        try
        {
            // Unsupported hosts keep _registered false; Settings shows the reason.
            if (!AppNotificationManager.IsSupported())
            {
                _registrationError = ProcessElevation.Unsupported(Elevation);
                AppLog.Note("notify", $"toasts unsupported here: {_registrationError}");
                return;
            }
            var manager = AppNotificationManager.Default;
            // The invoked handler is attached before Register, as the SDK requires, so warm taps
            // reach Tapped.
            manager.NotificationInvoked += (_, args) => Tapped(args, "NotificationInvoked");
            // Test registrations need their own icon and display name so they
            // stay apart from the product's identity.
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "IxdaZo-256.png");
            // Automation uses its proof's name, a fixture launch derives one from its stamp, and
            // only a product launch uses the product name. A stamp that yields no name fails
            // registration through the catch below.
            var name = Automation.Enabled
                ? Automation.Desktop!.AppName
                : _fixtureLaunch
                    ? DesktopProof.AppNameFor(_coldStamp)
                    : "IxdaZo";
            if (name is null)
                throw new InvalidOperationException("invalid cold fixture receipt");
            // Without the icon, only a product launch may fall back to the default registration;
            // test registrations throw instead of sharing the product identity.
            if (File.Exists(icon))
            {
                manager.Register(name, new Uri(icon));
            }
            else if (!Automation.Enabled && !_fixtureLaunch)
            {
                manager.Register();
            }
            else
            {
                throw new InvalidOperationException(
                    "test app registration requires its own icon and display name"
                );
            }
            _registered = true;

            // Cold start: the tap relaunches the app, and the activation reaches
            // back through the SDK rather than staying as app arguments.
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // A relaunch caused by a tap is handled here once, with source "launch", which Tapped
            // treats as the cold phase.
            if (activation?.Kind == ExtendedActivationKind.AppNotification &&
                activation.Data is AppNotificationActivatedEventArgs cold)
            {
                AppLog.Note("notify", "launched by a toast click (Kind AppNotification)");
                Tapped(cold, "launch");
            }
        }
        catch (Exception ex)
        {
            // Any failure leaves _registered false and keeps the reason for Settings and
            // ToastLog.Blocked.
            _registrationError = ToastLog.Error(ex);
            AppLog.Note("notify", $"toast registration failed: {_registrationError}");
        }
    }

    /// Follows the main window's activation and minimized state for presence.
    static void WatchWindow()
    {
        // Returns without marking itself as watching when there is no window yet, so a later
        // caller can still attach the handlers.
        if (_watching || App.Window is not { } window) return;
        _watching = true;
        window.Activated += (_, e) =>
        {
            if (AppShutdown.Stopping) return;
            // Any activation state other than Deactivated, such as a pointer or code activation,
            // counts as in front.
            _front = e.WindowActivationState != WindowActivationState.Deactivated;
            _active = !Minimized(window);
            Presence.Poke();
        };
        // Changed catches minimize and restore, which need not change activation.
        window.AppWindow.Changed += (_, _) =>
        {
            if (AppShutdown.Stopping) return;
            _active = !Minimized(window);
            Presence.Poke();
        };
    }

    /// Stops presence, timers and client hooks, then unregisters the backend
    /// if it was registered.
    internal static string UnregisterForQuit()
    {
        // Presence stops first so no presence signal goes out while the hooks come down.
        Presence.StopForQuit();
        _waitForShell?.Stop();
        _waitForShell = null;
        _coldWatch?.Stop();
        _coldWatch = null;
        AppState.ClientChanged -= OnClient;
        if (_client is not null)
        {
            _client.Rpc.Event -= OnEvent;
            _client.Questions.Arrived -= OnArrived;
            _client.Questions.Removed -= OnRemoved;
            _client = null;
        }
        // Clearing both sinks makes any later tap or answer queue up instead of reaching the shell
        // during quit.
        Opener.Ready(null);
        Answers.Ready(null);
        // Returns a status string for the quit path; Unregister is called only after a successful
        // registration.
        if (!_registered)
            return "not registered";

        _registered = false;
        AppNotificationManager.Default.Unregister();
        return "unregistered";
    }

    /// <summary>
    /// Only an overlapped presenter can report minimized; any other presenter counts as not
    /// minimized.
    /// </summary>
    static bool Minimized(Microsoft.UI.Xaml.Window w) =>
        w.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized };

    /// Only the chat's own window opening counts as checking it in. Track its
    /// runtime from the first bind, and Focus once more then: a chat that only
    /// resumed opens un-bound.
    static void OnChatOpen(ChatContext ctx)
    {
        WatchWindow();
        // Focus is set before Track and before the first Focus call, so a turn end that arrives
        // meanwhile is already treated as the visible chat.
        var session = ctx.Session;
        lock (Chats) _focused = session;
        Track(session, session.RuntimeId);
        // Runs when the session binds a runtime after opening. It re-tracks under the new id, and
        // refocuses only if this chat is still the focused one, so a newer chat keeps the focus.
        void Bound(string runtime)
        {
            Track(session, runtime);
            if (ReferenceEquals(_focused, session)) Focus(session);
        }
        session.RuntimeBound += Bound;
        Focus(session);
        // Closing clears focus only if this session still holds it; closing an older chat after
        // another has opened leaves the newer focus alone.
        ctx.Closed += () =>
        {
            session.RuntimeBound -= Bound;
            bool cleared;
            lock (Chats) { cleared = ReferenceEquals(_focused, session); if (cleared) _focused = null; }
            if (cleared) { Alerts.Focus(null, null); Presence.Poke(); }
        };
    }

    static void Focus(ChatSession session)
    {
        Alerts.Focus(session.RuntimeId, session.StoredId);
        Presence.Poke();
        // The chat's delivered toasts are withdrawn by its group once it is viewed, but only when
        // registered and the stored id passes NotificationRules.Valid.
        if (!_registered || !NotificationRules.Valid(session.StoredId)) return;
        // The visible alert is only a pointer back to the canonical row.
        _ = Withdraw(LocalToast.Key(session.StoredId!));
    }

    static async Task Withdraw(string? group)
    {
        // Failures are logged by exception type only, so no alert text reaches the log.
        try { await AppNotificationManager.Default.RemoveByGroupAsync(group!); }
        catch (Exception ex)
        {
            AppLog.Note("notify", $"withdraw failed: {ex.GetType().Name}");
        }
    }

    // Bounded to the latest 512 runtimes.
    static void Track(ChatSession session, string? runtime)
    {
        // Runtimes that are null or empty are never tracked, so every key in Chats is non-empty.
        if (string.IsNullOrEmpty(runtime)) return;
        lock (Chats)
        {
            // Re-tracking a known runtime replaces its session without enqueuing it again, so the
            // order stays by first sight. For example, a 513th new runtime raises the count to 513
            // and the oldest entry is dequeued and removed from Chats.
            if (!Chats.ContainsKey(runtime!)) ChatOrder.Enqueue(runtime!);
            Chats[runtime!] = session;
            while (ChatOrder.Count > 512) Chats.Remove(ChatOrder.Dequeue());
        }
    }

    // ------------------------------------------------------- the gateway push

    /// Rewire the alert hooks to the current client; a client change drops
    /// the previous account's alert state.
    static void OnClient(TaltedexClient? client)
    {
        // The same client is a no-op, so a repeated change event keeps the alert state.
        if (ReferenceEquals(_client, client)) return;
        // Sign-out or gateway change drops this account's alert memory, room
        // rollups, chat tracking, queued deep links, focus, and delivered alerts.
        if (_client is not null)
        {
            _client.Rpc.Event -= OnEvent;
            _client.Questions.Arrived -= OnArrived;
            _client.Questions.Removed -= OnRemoved;
        }
        // The toast log is cleared on every client change, including the first one.
        ToastLog.Shared.Clear();
        // The rest of the per-account state is dropped only when replacing a real client.
        // Delivered toasts are cleared without awaiting.
        if (_client is not null)
        {
            Alerts.Clear();
            Rooms.Clear();
            lock (Chats)
            {
                Chats.Clear();
                ChatOrder.Clear();
                _focused = null;
            }
            Opener.TakePending();
            Answers.TakePending();
            if (_registered)
                _ = ClearAll();
        }
        _client = client;
        // Presence restarts for the new client, and both sinks are cleared until WaitForShell arms
        // them again.
        Presence.Reset();
        // The sinks stay unset until the shell is ready again.
        Opener.Ready(null);
        Answers.Ready(null);
        if (client is null) return;

        WatchWindow();
        Presence.Poke();
        // Runs before the event handlers are attached, so a pending cold fixture tap is delivered
        // to the new client first.
        DeliverColdReply(client);
        client.Rpc.Event += OnEvent;
        client.Questions.Arrived += OnArrived;
        client.Questions.Removed += OnRemoved;
        WaitForShell();
    }

    /// Hands a cold-launch fixture reply to the opener once the local fixture
    /// gateway is connected.
    static void DeliverColdReply(TaltedexClient client)
    {
        // Exchanging the field to null means only one caller, Tapped or OnClient, can deliver the
        // target. A target taken while the client is on another gateway is dropped.
        if (Interlocked.Exchange(ref _fixtureCold, null) is not { } target ||
            client.Session.Address.ToString() != "http://127.0.0.1:9736")
            return;
        _coldStored = target.Stored;
        _coldFixtureShot = true;
        Opener.Tapped(target);
    }

    /// Clear every delivered alert of this app. Callers check _registered
    /// before calling.
    static async Task ClearAll()
    {
        try { await AppNotificationManager.Default.RemoveAllAsync(); }
        catch (Exception ex) { AppLog.Note("notify", $"clear failed: {ex.GetType().Name}"); }
    }

    // ---------------------------------------------------- local alert events

    static void OnEvent(RpcEvent e)
    {
        // A show needs both a non-empty key and text; id, detail and level are optional, and the
        // tag is the key prefixed with "notif:".
        if (e.Type == "notification.show")
        {
            var key = J.Str(e.Payload, "key")?.Trim();
            var body = J.Str(e.Payload, "text")?.Trim();
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(body))
            {
                var stableId = J.Str(e.Payload, "id")?.Trim();
                Claims.Show(
                    key!,
                    e.SessionId,
                    stableId,
                    body,
                    J.Str(e.Payload, "detail")?.Trim(),
                    J.Str(e.Payload, "level")?.Trim(),
                    "notif:" + key
                );
            }
            return;
        }
        if (e.Type == "notification.clear")
        {
            var key = J.Str(e.Payload, "key")?.Trim();
            if (!string.IsNullOrEmpty(key))
            {
                // The scope from the payload limits what the clear covers; delivered toasts are
                // withdrawn by id only when the store reports a clear and the manager is
                // registered.
                var outcome = Claims.Clear(
                    key!,
                    e.SessionId,
                    NotificationClearScopes.Parse(J.Str(e.Payload, "scope"))
                );
                if (outcome.Cleared && _registered)
                    foreach (var id in outcome.DeliveredIds)
                        try { AppNotificationManager.Default.RemoveByTagAsync(id); }
                        catch (Exception) { }
            }
            return;
        }
        // Events that are not a turn end stop here.
        if (TurnEnd.From(e) is not { } end) return;
        // Raise only for a chat this window tracks, and never the visible one.
        // The decision lives in LocalAlerts.
        ChatSession? chat;
        lock (Chats)
        {
            // Turn ends from runtimes this window has never tracked are ignored, and so is the
            // focused chat.
            if (!Chats.TryGetValue(e.SessionId, out chat)) return;
            if (ReferenceEquals(_focused, chat)) return;
        }
        var replied = NotificationDirectory.Entry(chat.Profile, chat.StoredId, chat.Title,
            _client?.Bots);
        // The decision holds either a toast to post or a skip reason, which is logged below.
        var decision = Alerts.ObserveTurnEnd(e.SessionId, e.Seq, end.Failed, end.Text, replied);
        var toast = decision.Toast;
        if (toast is null)
        {
            AppLog.Note("notify", $"local {(end.Failed ? "turnError" : "message.complete")} skipped: {decision.Skipped}");
            return;
        }
        Show(toast);
    }

    /// The other half of the one alert path: a group room's turn completed
    /// and attributed to a Bot; RoomAlerts decides whether it posts.
    internal static void RoomReplied(GroupRoom room, GroupMessage entry, GroupSeat seat)
    {
        // Before Register passes its gates nothing posts for rooms; the window watch is attached
        // here because a room can reply before any chat opens.
        if (!_on) return;
        WatchWindow();
        var decision = Rooms.Replied(room, entry, seat);
        var toast = decision.Toast;
        if (toast is null)
        {
            AppLog.Note("notify", $"room message.complete skipped: {decision.Skipped}");
            return;
        }
        Show(toast);
    }

    // -------------------------------------------------------- approval alerts

    // Routed by the session id that raised the request, then resolved in the
    // entry its window tracks or the held request's own chat.
    static void OnArrived(string id, PromptKind kind, string? runtime,
        string? profile)
    {
        // Approval alerts need a client and are never raised in automation or fixture launches.
        if (_client is not { } client) return;
        if (Automation.Enabled || _fixtureLaunch) return;
        var held = client.Questions.Held(id);
        ChatSession? chat;
        lock (Chats) Chats.TryGetValue(runtime!, out chat);
        // The entry comes from the tracked chat when there is one. Otherwise it comes from the
        // given profile, or the held request's profile, together with the held request's stored
        // id. Without a stored id the entry is null.
        var replied = chat is not null
            ? NotificationDirectory.Entry(chat.Profile, chat.StoredId, chat.Title,
                client.Bots)
            : (profile ?? held?.Profile) is { } entryProfile && held?.StoredId is { } s
                ? NotificationDirectory.Entry(entryProfile, s, "", client.Bots)
                : null;
        var decision = Alerts.ObserveRequest(id, kind, runtime, held?.Params, replied);
        var toast = decision.Toast;
        if (toast is null)
        {
            AppLog.Note("notify", $"local {(kind == PromptKind.Approval ? "approval.request" : "input")} skipped: {decision.Skipped}");
            return;
        }
        Show(toast);
    }

    static void OnRemoved(IReadOnlySet<string> ids)
    {
        // Resolved requests withdraw their toasts by the same request tag LocalAlerts gave them.
        if (!_registered) return;
        foreach (var requestId in ids)
            _ = WithdrawTag(LocalAlerts.RequestTag(requestId));
    }

    static async Task WithdrawTag(string tag)
    {
        try { await AppNotificationManager.Default.RemoveByTagAsync(tag); }
        catch (Exception ex) { AppLog.Note("notify", $"withdraw failed: {ex.GetType().Name}"); }
    }

    /// Mute state is read from the one bus the badges also use; if it was
    /// never loaded this session nothing counts as muted.
    static bool Muted(string profile) =>
        ListsHub.Current?.Bots.MuteOf(profile, DateTimeOffset.UtcNow) is not null;

    /// Fixture launches post nothing.
    static void Show(LocalToast toast)
    {
        // Both Show and TryShow refuse fixture launches; the check in TryShow also covers the
        // Settings test button, which calls TryShow directly.
        if (_fixtureLaunch) return;
        TryShow(toast);
    }

    /// Explicit Settings probe: the policy gates stay authoritative.
    static (bool, string?) TryShow(LocalToast toast)
    {
        if (_fixtureLaunch)
            return (false, "fixture launch");
        var desktopProof = Automation.Enabled ? Automation.Desktop : null;
        // In automation only a proof on the local fixture gateway that accepts this toast may
        // post.
        if (Automation.Enabled)
        {
            // A platform fixture must be explicit, local, and bound to
            // the current attempt. Ordinary manual tests keep Automation off.
            if (desktopProof is null ||
                _client?.Session.Address.ToString() != "http://127.0.0.1:9736" ||
                !desktopProof.MayShow(toast))
                return (false, "automation blocked");
        }
        try
        {
            // The platform setting is read only after a successful registration; ToastLog.Blocked
            // combines registration, error and setting into one reason, or null to allow posting.
            var setting = !_registered ? "" : AppNotificationManager.Default.Setting.ToString();
            var disabled = ToastLog.Blocked(_registered, _registrationError, setting);
            if (disabled is not null)
            {
                ToastLog.Shared.Note(toast, ToastDelivery.NotShown, disabled);
                AppLog.Note("notify", $"{toast.Kind} skipped: {disabled}");
                return (false, disabled);
            }
            var manager = AppNotificationManager.Default;
            var builder = new AppNotificationBuilder();
            // Windows round-trips arguments as a string map; empty values are
            // left out.
            foreach (var (key, value) in toast.Arguments)
                if (value.Length > 0) builder.AddArgument(key, value);
            // A navigation-phase proof stamps the toast so Tapped later takes the fixture path.
            if (desktopProof?.NavigationPhase(toast) is { } proofPhase)
            {
                builder.AddArgument("hqTestReply", desktopProof.Id(proofPhase));
            }
            // Title and subtitle lines appear only when non-empty; the body line is always added.
            if (toast.Title.Length > 0) builder.AddText(toast.Title);
            if (toast.Subtitle.Length > 0) builder.AddText(toast.Subtitle);
            builder.AddText(toast.Body);
            foreach (var button in toast.Buttons)
            {
                var native = new AppNotificationButton(button.Title);
                foreach (var (key, value) in button.Arguments)
                    if (value.Length > 0) native.AddArgument(key, value);
                builder.AddButton(native);
            }
            // Tag and group let later RemoveByTag and RemoveByGroup calls target exactly this
            // toast or this chat's toasts.
            builder.SetTag(toast.Tag).SetGroup(toast.Group);
            var notification = builder.BuildNotification();
            // SuppressDisplay posts the toast to the list without a banner, which the post log
            // marks as list only.
            notification.SuppressDisplay = toast.SuppressDisplay;
            // Settings and reader presence can change while the toast is being
            // constructed. Recompute immediately before posting.
            if (!Alerts.MayPost(toast))
            {
                AppLog.Note("notify", $"{toast.Kind} skipped: signed out mid-post");
                return (false, "signed out");
            }
            manager.Show(notification);
            ToastLog.Shared.Note(toast, ToastLog.Posted(toast), "");
            AppLog.Note("notify", $"posted {toast.Kind}{(toast.SuppressDisplay ? " (list only)" : "")}");
            return (true, null);
        }
        // Post failures stay local and are reported to whoever asked.
        catch (Exception ex)
        {
            // Post failures are recorded in both logs and returned, so the test button can show
            // the reason.
            var reason = $"post failed: {ToastLog.Error(ex)}";
            ToastLog.Shared.Note(toast, ToastDelivery.NotShown, reason);
            AppLog.Note("notify", $"post {toast.Kind} failed: {ToastLog.Error(ex)}");
            return (false, reason);
        }
    }

    // ------------------------------------------------ tap → open the chat

    /// The fixture's cold-launch receipt; its presence marks a fixture launch.
    internal static string ColdReceipt => Path.Combine(AppPaths.Root, "fixture-reply-run.txt");

    /// The receipt's run stamp, read once and removed so a later launch is an ordinary one;
    /// null when it can't be read.
    static string? TakeColdStamp()
    {
        try
        {
            var stamp = File.ReadAllText(ColdReceipt, System.Text.Encoding.ASCII).Trim();
            File.Delete(ColdReceipt);
            return stamp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// Proof counter: warm taps routed while a proof's receiver was wired.
    internal static long WarmActivations => Interlocked.Read(ref _warmActivations);

    // NotificationInvoked is the delivery point for in-product toasts;
    // AppLifecycle covers the cold-start activation the SDK keeps to itself.
    // Reply/Approve are answered without opening the chat they belong to.
    static void Tapped(AppNotificationActivatedEventArgs args, string source)
    {
        var args_ = args.Arguments;
        // Fixture activations are sealed to the local fixture gateway and
        // their stamp.
        if (_fixtureLaunch || Automation.Enabled || args_.ContainsKey("hqTestReply"))
        {
            var phase = source == "launch" ? ReplyPhase.Cold : ReplyPhase.Warm;
            // A warm fixture tap is accepted only in automation with a proof, connected to the
            // local fixture gateway.
            if (phase == ReplyPhase.Warm &&
                (!Automation.Enabled ||
                 Automation.Desktop is null ||
                 _client?.Session.Address.ToString() != "http://127.0.0.1:9736"))
                return;
            // The cold stamp is exchanged to null, so only the first cold activation can use it;
            // later ones stop at the null check.
            var stamp = phase == ReplyPhase.Cold
                ? Interlocked.Exchange(ref _coldStamp, null)
                : Automation.Desktop?.Stamp;
            if (stamp is null ||
                DesktopProof.ReplyTarget(args.Argument, args_, phase, stamp) is not
                    { } target)
                return;
            if (phase == ReplyPhase.Cold)
            {
                // The target is parked for DeliverColdReply, and delivered at once if a client is
                // already set.
                _fixtureCold = target;
                // Register can run after the client is set. Whichever side is
                // ready last delivers it.
                if (_client is not null) DeliverColdReply(_client);
            }
            else
            {
                Interlocked.Increment(ref _warmActivations);
                Opener.Tapped(target);
            }
            AppLog.Note("notify", $"fixture reply activation {phase} {stamp}");
            return;
        }
        // NotificationResponse reads the target, request and choice from the arguments; a null
        // Approve means a plain tap that only opens.
        var response = NotificationResponse.From(args_);
        var target_ = response.Target;
        // A cold tap records its stored chat, so Open starts watching for that chat to land.
        if (source == "launch") _coldStored = target_?.Stored;
        var decision = response.Approve switch
        {
            true => "approve",
            false => "deny",
            null => "open",
        };
        AppLog.Note("notify", target_ is null
            ? $"response {decision}: no chat"
            : $"response {decision}");
        // An answer is queued only when the arguments carry both a request id and a choice.
        if (response.Request is { } request && response.Approve is { } approve)
        {
            Answers.Answered(request, approve);
        }
        if (target_ is not null) Opener.Tapped(target_);
    }

    static void WaitForShell()
    {
        if (AppShutdown.Stopping) return;
        // Uses the main window's queue when it exists, otherwise the current thread's; with
        // neither, the shell is never armed.
        var ui = App.Window?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        if (ui is null) return;
        // Stops the timer started for any earlier client before starting a new one.
        _waitForShell?.Stop();
        var tries = 0;
        var timer = _waitForShell = ui.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(300);
        timer.IsRepeating = true;
        timer.Tick += (t, _) =>
        {
            if (AppShutdown.Stopping) { t.Stop(); return; }
            // The current client (or null); null covers sign-out.
            if (AppState.Client is not { } client) { t.Stop(); return; }
            // Ticks every 300 ms until navigation listens. After that, missing bots are waited out
            // for up to 34 counted ticks, roughly 10 s, then it proceeds anyway.
            if (!Navigator.Listening || (client.Bots == null && ++tries < 34)) return;
            t.Stop();
            // Opens are queued again onto the UI queue and rechecked against shutdown, because the
            // opener can call the sink from elsewhere.
            Opener.Ready(target =>
            {
                if (AppShutdown.Stopping) return;
                ui.TryEnqueue(() => { if (!AppShutdown.Stopping) Open(target); });
            });
            // Answers are armed only for product launches, and use the client captured when the
            // shell became ready.
            if (!Automation.Enabled && !_fixtureLaunch)
                Answers.Ready((request, approve) =>
                {
                    if (!AppShutdown.Stopping) _ = Answer(client, request, approve);
                });
        };
        timer.Start();
    }

    static async Task Answer(TaltedexClient client, string request, bool approve)
    {
        try
        {
            // The log says only whether the answer was sent or the request was already gone;
            // failures log the exception type.
            var result = await client.Questions.AnswerApprovalFromAlertAsync(
                request,
                approve ? ApprovalChoice.Once : ApprovalChoice.Deny);
            AppLog.Note("notify", result == AlertAnswer.Sent
                ? $"local answer sent: {LocalApprovalWords.Sent(approve)}"
                : "local answer: gone");
        }
        catch (Exception ex)
        {
            AppLog.Note("notify", $"local answer failed ({LocalApprovalWords.Title(approve)}): {ex.GetType().Name}");
        }
    }

    /// Open the room or chat an alert points at.
    static void Open(NotificationTarget target)
    {
        // A fixture only ever opens its own chat on the local fixture gateway.
        if ((Automation.Enabled || _fixtureLaunch) &&
            (AppState.Client?.Session.Address.ToString() != "http://127.0.0.1:9736" ||
             target != new NotificationTarget("20260929_120000_aabbcc02", "sam")))
        {
            return;
        }
        // A minimized window is restored and activated before navigation, so the opened chat is
        // visible.
        if (App.Window?.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p)
            p.Restore();
        App.Window?.Activate();
        // Room targets navigate by room key and skip the chat routing.
        if (NotificationOpen.RoomKey(target) is { } roomKey)
        {
            AppLog.Note("notify", "open chat");
            Navigator.Go(new RoomDestination(roomKey));
            return;
        }
        var bots = AppState.Client?.Bots ?? [];
        // Route resolves the target against the client's bots and the chats tracked here; null
        // means neither knows the chat.
        var route = NotificationOpen.Route(target, bots, Listed);
        if (route is null)
        {
            AppLog.Note("notify", "open chat: nothing to open it with");
            return;
        }
        AppLog.Note("notify", "open chat");
        // A listed Bot opens its own chat; otherwise the stored chat opens by
        // profile.
        if (route.Bot is { } botName &&
            bots.FirstOrDefault(b => b.Name == botName) is { } bot)
            Navigator.Go(new BotChatDestination(bot));
        else Navigator.Go(new ChatDestination(route.Profile, route.StoredId, route.Title, ""));
        // Only the cold-launch chat starts a watch; other taps leave it alone.
        if (_coldStored is { } opened && opened == target.Stored)
            WatchColdOpen(opened);
    }

    /// Retry until the chat actually lands rather than asserting on arrival.
    static void WatchColdOpen(string stored)
    {
        if (AppShutdown.Stopping) return;
        // One watch per cold launch: a later tap on another chat must not look
        // like this one arriving.
        _coldStored = null;
        // The fixture flag is read and reset together, so only this watch can take the screenshot.
        var fixtureShot = _coldFixtureShot; _coldFixtureShot = false;
        var queue = App.Window?.DispatcherQueue;
        if (queue is null) return;
        _coldWatch?.Stop();
        var tries = 0;
        var timer = _coldWatch = queue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.IsRepeating = true;
        // Ticks every 250 ms; 60 misses give the 15 s limit logged below.
        timer.Tick += async (t, _) =>
        {
            if (AppShutdown.Stopping) { t.Stop(); return; }
            // The chat counts as opened only when the current page is loaded and shows this stored
            // id.
            if (ChatPage.Current is { IsLoaded: true } page && page.StoredId == stored)
            {
                t.Stop();
                // A failed screenshot ends the watch without logging the chat as opened.
                if (fixtureShot)
                    try { await Automation.SaveColdFixtureChatAsync(page); }
                    catch (Exception ex) { AppLog.Note("notify", $"cold fixture screenshot failed: {ex.GetType().Name}"); return; }
                AppLog.Note("notify", ToastLog.ColdLaunchOpened(stored));
            }
            else if (++tries >= 60)   // 15 s: the switch did not land, loudly
            {
                t.Stop();
                AppLog.Note("notify", $"toast cold launch: chat key {ToastLog.ChatKey(stored)} not on screen after 15 s");
            }
        };
        timer.Start();
    }

    /// Probe used by the fixture.
    internal static bool Tracks(string stored)
    {
        // True when any tracked runtime maps to a chat with this stored id.
        lock (Chats) return Chats.Any(kv => kv.Value.StoredId == stored && kv.Key.Length > 0);
    }

    // ------------------------------------------------- Settings visibility

    internal static (bool Registered, string? Error) Registration =>
        (_registered, _registrationError);

    /// <summary>
    /// Several runtimes can share one stored id; the first match found in the map supplies the
    /// profile and title.
    /// </summary>
    static ListedChat? Listed(string stored)
    {
        lock (Chats)
            return Chats.Values.FirstOrDefault(c => c.StoredId == stored) is { } chat
                ? new ListedChat(chat.Profile, chat.Title)
                : null;
    }

    /// How the Settings page shows this PC toast machinery.
    static FrameworkElement BuildSettingsSection()
    {
        // The status line reflects registration as it stood when the section was built, until the
        // test button rewrites it.
        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(14, 12, 14, 12) };
        var status = new TextBlock
        {
            Text = !_registered
                ? "Windows notifications unavailable" +
                  (_registrationError is { Length: > 0 } e ? $": {e}" : ".")
                : "Windows notifications registered.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            FontSize = 12,
        };
        var addon = new TextBlock
        {
            Text = "Checking gateway push add-on…",
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            FontSize = 12,
        };

        var test = new Button { Content = "Send Test Notification" };
        AutomationProperties.SetAutomationId(test, "notifications.send-test");
        test.Click += (_, _) =>
        {
            // The test toast goes through TryShow, so registration, platform setting and MayPost
            // gates all still apply.
            var (ok, reason) = TryShow(new LocalToast(
                "taltedex-test", "test", "taltedex-test",
                "taltedex-test", "IxdaZo", "Test Notification",
                "Notifications are working on this PC.", [], false,
                Alerts.Epoch));
            // Without a reason from TryShow, the registration error or "not registered" is shown
            // instead.
            status.Text = ok
                ? "Sent a test notification to Windows."
                : $"Could not send test notification: {reason ?? _registrationError ?? "not registered"}";
        };
        stack.Children.Add(status);
        stack.Children.Add(addon);

        // The buttons start from the saved presence mode.
        var mode = DesktopPresencePrefs.Load(FilePreferences.Shared);
        var modeCaption = new TextBlock
        {
            Text = DesktopPresencePrefs.Caption(mode),
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            FontSize = 12,
        };
        var modeGroup = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
        };
        var modeButtons = (List<(DesktopPresenceMode, Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)>)[];
        // The toggle buttons act as one choice: a click saves the mode, updates the caption and
        // resets every button so only the clicked one stays checked.
        foreach (var m in (DesktopPresenceMode[])[
            DesktopPresenceMode.CurrentChat,
            DesktopPresenceMode.Off,
            DesktopPresenceMode.AllChats,
        ])
        {
            // Each click handler closes over its own mode value.
            var captured = m;
            var button = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = DesktopPresencePrefs.Title(captured),
                IsChecked = captured == mode,
                Padding = new Thickness(10, 4, 10, 4),
            };
            button.Click += (_, _) =>
            {
                DesktopPresencePrefs.Save(FilePreferences.Shared, captured);
                modeCaption.Text = DesktopPresencePrefs.Caption(captured);
                foreach (var (value, b) in modeButtons) b.IsChecked = value == captured;
                // Presence is re-evaluated at once under the new mode.
                Presence.Poke();
            };
            modeButtons.Add((captured, button));
            modeGroup.Children.Add(button);
        }
        stack.Children.Add(new TextBlock
        {
            Text = "Mute Phone Reply Alerts While Active on PC",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 0),
        });
        stack.Children.Add(modeGroup);
        stack.Children.Add(modeCaption);
        stack.Children.Add(test);

        // Read the gateway add-on's status once a client exists.
        if (_client is { } client)
            PushPolicy.ReadStatusAsync(client.Session).ContinueWith(t =>
            {
                // The continuation can run off the UI thread, so results are posted back through
                // the panel's queue; shutdown is checked on both sides of that hop.
                if (AppShutdown.Stopping) return;
                stack.DispatcherQueue?.TryEnqueue(() =>
                {
                    if (AppShutdown.Stopping) return;
                    // A faulted or canceled status read shows as unavailable rather than throwing.
                    if (!t.IsCompletedSuccessfully)
                    {
                        addon.Text = "Push add-on status unavailable.";
                        return;
                    }
                    // With no error, the add-on line reports not installed, or its version, sealed
                    // or active state, and supported kinds.
                    var s = t.Result;
                    addon.Text = s.Error is null
                        ? !s.Installed
                            ? "ixdazo-push is not installed on this gateway (local Windows toasts still run while IxdaZo is open)."
                            : $"ixdazo-push {s.Version ?? "installed"} · {(s.Seals ? "sealed" : "active")} · {string.Join(", ", s.Kinds)}"
                        : "Push add-on check failed: " + s.Error;
                });
            });
        else
            addon.Text = "Sign in to a gateway to check ixdazo-push.";

        // The section is rebuilt each time Settings asks for it, so its status reflects the moment
        // it was built.
        return Kit.Section(
            "Desktop & Add-On",
            "Local alerts use Windows notifications directly; ixdazo-push syncs gateway capabilities.",
            stack);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Voice;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;

namespace IxdaZo.Features.Voice;

/// <summary>
/// TalkFeature holds the voice runtime that survives navigating away and back: the
/// TalkController and one SessionTalkBridge per chat. ChatTalkHost is the per-page
/// View piece — it attaches the talk button, the dock and away-pill content and the
/// tick timer, and detaches them when the page closes while TalkController keeps
/// running.
/// </summary>
public static class TalkFeature
{
    /// <summary>The one controller for the whole process.</summary>
    public static TalkController Controller => SharedController.Value;

    /// <summary>
    /// Built on first use of Controller. Code that must not create it just to ask a question checks
    /// IsValueCreated first, so no audio objects are made until talk is used.
    /// </summary>
    private static readonly Lazy<TalkController> SharedController = new(BuildController);

    /// <summary>The bridge currently backing Controller, one per chat. It is
    /// disposed when a conversation record completes or a new talk starts.</summary>
    private static SessionTalkBridge _activeBridge;

    /// <summary>Chat scope key -> the coordinates needed to navigate back to that
    /// chat when the controller asks to return to it.</summary>
    private static readonly Dictionary<string, (string Profile, string BackendId, string Title)> KnownChats = new();

    private static bool _registered;

    /// <summary>Register once, from App — the dock extension, the client hook. Has to
    /// run at startup rather than lazily so a page reopened straight into Talk still
    /// gets its dock.</summary>
    public static void Register()
    {
        // A second call would add a second ClientChanged handler and a second OnOpen hook, which
        // would give every chat page two hosts.
        if (_registered) return;
        _registered = true;

        AppState.ClientChanged += OnClientChanged;
        // Only chat pages get a host. The host's lifetime is tied to the page context, and the
        // controller outlives it.
        ChatExtensions.OnOpen.Add(ctx =>
        {
            if (ctx.Page is not ChatPage page) return;
            var host = new ChatTalkHost(ctx);
            ctx.Closed += host.Dispose;
        });
    }

    private static void OnClientChanged(Taltedex.Core.TaltedexClient client)
    {
        // Only a client going away resets talk; switching to another client leaves a running
        // conversation alone.
        if (client == null && SharedController.IsValueCreated)
            SharedController.Value.Reset();
    }

    /// <summary>App is quitting: unhook from client changes, reset the controller
    /// if it was ever created and release the active bridge.</summary>
    internal static void StopForQuit()
    {
        AppState.ClientChanged -= OnClientChanged;
        if (SharedController.IsValueCreated)
            SharedController.Value.Reset();
        _activeBridge?.Dispose();
        _activeBridge = null;
    }

    /// <summary>The talk button's entry point — start for this chat, or end when it
    /// is the one already running.</summary>
    public static void StartTalk(ChatContext ctx, TalkEngine? engine = null)
        => _ = StartTalkAsync(ctx, engine);

    /// <summary>Awaitable form of the talk button.</summary>
    public static async Task StartTalkAsync(ChatContext ctx, TalkEngine? engine = null)
    {
        // Same scope expression as SessionTalkBridge.Scope and ChatTalkHost.Scope. All three must
        // match or IsActiveIn and record matching miss.
        string scope = ctx.Session.MemoScope ?? ctx.Session.DraftScope;
        if (Controller.IsActiveIn(scope))
        {
            Controller.End(TalkEnd.UserStopped);
            return;
        }
        // A declined or failed intro returns before anything is stopped, so read-aloud and
        // dictation keep running.
        if (!await TalkIntroDialog.EnsureIntroAcceptedAsync(
                ctx.Page.XamlRoot, ctx.Session.Title, true))
            return;
        // Talk and hold-to-dictate never run together; dictation stops only after
        // the user has accepted the first-run Talk introduction.
        ReadAloudFeature.Center.Stop();
        if (DictationFeature.Controller.IsActive)
            DictationFeature.Controller.Cancel();
        // Recorded before starting so ReturnToChatRequested can navigate back to this chat.
        RememberChat(scope, ctx.Session);
        // Only one bridge stays subscribed to a session's Changed at a time; the old one unhooks
        // before it is replaced.
        _activeBridge?.Dispose();
        _activeBridge = new SessionTalkBridge(ctx.Session);
        await Controller.StartAsync(_activeBridge, engine);
    }

    /// <summary>A typed message was about to be sent on this chat — let the talk
    /// controller decide first. Returns true when the send should be abandoned.</summary>
    public static bool InterceptTypedSend(ChatContext ctx, string typed)
    {
        // No controller yet means no talk can be running here, so the send goes ahead.
        if (!SharedController.IsValueCreated) return false;
        string scope = ctx.Session.MemoScope ?? ctx.Session.DraftScope;
        return SharedController.Value.InterceptTypedSend(scope, typed);
    }

    private static void RememberChat(string scope, ChatSession session)
    {
        // Entries are only overwritten, never removed. The same lock guards the read in
        // ReturnToChatRequested.
        lock (KnownChats)
            KnownChats[scope] = (session.Profile, session.StoredId, session.Title);
    }

    // ------------------------------------------------------------------------ built

    private static TalkController BuildController()
    {
        var capture = WindowsVoiceAudio.CreateTalkCapture();
        var speaker = WindowsVoiceAudio.CreateTalkSpeaker();
        var live = WindowsVoiceAudio.CreateLiveWords();
        var controller = new TalkController(
            capture, speaker, FilePreferences.Shared, new ActiveClientVoiceGateway(),
            () => WindowsVoiceAudio.CreateLiveTransport(), live,
            WindowsVoiceAudio.SystemEvents);

        // The chime is played by the app, not by TalkController.
        controller.ChimeRequested += VoiceConnectedChime.Play;
        // Once the conversation's record is complete, the bridge unhooks from its session.
        controller.RecordCompleted += _ => { _activeBridge?.Dispose(); _activeBridge = null; };

        // Output routes are listed once, when the controller is built.
        controller.SetRoutes(WindowsVoiceAudio.ListOutputRoutes());
        controller.ReturnToChatRequested += scope =>
        {
            (string profile, string id, string title) c;
            lock (KnownChats)
            {
                // An unknown scope is ignored. Navigation runs after the lock is released.
                if (!KnownChats.TryGetValue(scope, out c)) return;
            }
            Navigator.Go(new ChatDestination(c.profile, c.id, c.title, ""));
        };
        return controller;
    }

    /// <summary>ITalkChatBridge over a live ChatSession. The bridge holds the session
    /// itself, so it keeps working while the view that created it is gone.</summary>
    private sealed class SessionTalkBridge : ITalkChatBridge, IDisposable
    {
        private readonly ChatSession _session;
        private bool _disposed;

        public SessionTalkBridge(ChatSession session)
        {
            _session = session;
            _session.Changed += OnChanged;
        }

        public string Scope => _session.MemoScope ?? _session.DraftScope;
        public string Profile => _session.Profile;

        public string BotName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_session.MemoBotName)) return _session.MemoBotName;
                return _session.Title;
            }
        }

        public bool IsBusy => _session.Busy;

        public event Action Changed;

        public SpokenReply NewestReply() => SpokenReply.Newest(_session.Messages);

        public IReadOnlyList<(string Role, string Text)> RecentHistory(int maxMessages = 10)
        {
            var msgs = _session.Messages;
            var list = new List<(string, string)>();
            // The window is taken before filtering. With 25 messages and maxMessages 10, indexes
            // 15–24 are read, and non-user/assistant or blank ones make the list shorter than 10.
            for (int i = Math.Max(0, msgs.Count - maxMessages); i < msgs.Count; i++)
            {
                ChatMessage m = msgs[i];
                if (m.Role != Role.User && m.Role != Role.Assistant) continue;
                // Assistant messages contribute their spoken version rather than the
                // full written answer.
                string t = m.Role == Role.Assistant
                    ? SpokenReply.Of(m).Text
                    : m.Text;
                // An assistant message with no spoken text is left out entirely.
                if (string.IsNullOrWhiteSpace(t)) continue;
                list.Add((m.Role == Role.User ? "user" : "assistant", t));
            }
            return list;
        }

        public Task<SendOutcome> SendTurnAsync(string text, System.Threading.CancellationToken ct = default)
            => _session.SendAsync(text, ct);

        public Task StopTurnAsync() => _session.StopAsync();

        private void OnChanged() => Changed?.Invoke();

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _session.Changed -= OnChanged;
        }
    }

    // ------------------------------------------------------------------ view

    /// <summary>One chat page's half of talk. It owns no engine; the engine lives
    /// inside TalkController and this host only attaches and detaches content while
    /// the page comes and goes.</summary>
    private sealed class ChatTalkHost : IDisposable
    {
        private readonly ChatContext _ctx;
        private readonly DispatcherQueue _queue;
        private readonly DispatcherQueueTimer _clockTimer;
        private readonly Button _talkBtn;
        private readonly FontIcon _talkIcon;
        private readonly TalkDockView _dockView;
        private readonly TalkAwayPillView _awayPill;

        // The host's send handler and whether it currently owns the dock Content.
        private readonly Func<string, bool> _stopSendHandler;
        private bool _ownsDock;
        private bool _disposed;

        public ChatTalkHost(ChatContext ctx)
        {
            _ctx = ctx;
            // The host must be built on the UI thread. Controller callbacks go through this queue
            // before touching XAML.
            _queue = DispatcherQueue.GetForCurrentThread();
            // Any opened chat becomes a return target, even before talk starts on it.
            RememberChat(Scope, ctx.Session);

            _talkIcon = new FontIcon { Glyph = "\uE995", FontSize = 15 };
            _talkBtn = new Button { Content = _talkIcon, MinWidth = 34, MinHeight = 34, Padding = new Thickness(6), CornerRadius = new CornerRadius(17), Style = ThemeBrushes.Res<Style>("QuietButtonStyle") };
            AutomationProperties.SetAutomationId(_talkBtn, "composer.talk");
            AutomationProperties.SetName(_talkBtn, "Start Voice Conversation");
            ToolTipService.SetToolTip(_talkBtn, "Start voice conversation (right-click for Voice options)");
            _talkBtn.Click += (_, __) => StartTalk(_ctx);
            // Right-click the talk button for engine + output route, same as the mic.
            _talkBtn.ContextRequested += (_, e) =>
            {
                var menu = TalkRouteMenu.BuildVoiceOptionsFlyout(_ctx, Controller,
                    offerGrok: false, offerLively: false);
                menu.ShowAt(_talkBtn);
                e.Handled = true;
            };

            _dockView = new TalkDockView(Controller);
            _awayPill = new TalkAwayPillView();
            _awayPill.ReturnClicked += () => Controller.RequestReturnToChat();
            _awayPill.EndClicked += () => Controller.End(TalkEnd.UserStopped);

            _ctx.ComposerTrailing.Children.Add(_talkBtn);
            _ctx.TranscriptOverlay.Children.Add(_awayPill);

            // Kept in a field so Dispose removes the same delegate instance.
            _stopSendHandler = (typed) => TalkFeature.InterceptTypedSend(_ctx, typed);
            _ctx.SendHandlers.Add(_stopSendHandler);
            _ctx.WaitsOnUserChanged += OnWaitsOnUserChanged;

            Controller.StateChanged += OnTalkStateChanged;
            Controller.LevelChanged += OnTalkLevelChanged;
            Controller.RecordCompleted += OnRecordCompleted;

            _clockTimer = _queue.CreateTimer();
            _clockTimer.Interval = TimeSpan.FromSeconds(1);
            _clockTimer.Tick += (_, __) =>
            {
                // Passes 1.0 because Interval is one second; change both together. Ticks only
                // while this chat holds the active talk.
                if (Controller.IsActiveIn(Scope)) Controller.Tick(1.0);
            };

            // Announces this screen, then applies the current state at once, so a page reopened
            // mid-talk shows its dock without waiting for the next StateChanged.
            Controller.ScreenChanged(Scope);
            ApplyState(Controller.CurrentState);
        }

        private string Scope => _ctx.Session.MemoScope ?? _ctx.Session.DraftScope;

        /// <summary>The chat's waiting-on-user state changed; pass it to the
        /// controller while talk is active here.</summary>
        private void OnWaitsOnUserChanged()
        {
            if (Controller.IsActiveIn(Scope))
                Controller.NoteExternalQuestion(_ctx.WaitsOnUser);
        }

        private void OnTalkStateChanged(TalkState state)
            => _queue.TryEnqueue(() => ApplyState(state));

        private void OnTalkLevelChanged(double level)
            => _queue.TryEnqueue(() =>
            {
                if (_disposed) return;
                // Level goes to whichever view this host is showing: the dock when it owns it,
                // otherwise the away pill.
                if (_ownsDock) _dockView.SetLevel(level);
                else _awayPill.SetLevel(level);
            });

        private void OnRecordCompleted(VoiceChatRecord record)
        {
            // Records from other chats are dropped before queueing. The notice shows for four
            // seconds.
            if (record.ChatScope != Scope) return;
            _queue.TryEnqueue(() =>
            {
                if (_disposed) return;
                if (_ctx.Page is ChatPage cp)
                    cp.ShowNotice(record.Caption, TimeSpan.FromSeconds(4), false);
            });
        }

        /// <summary>Put dock content, pill content and the talk button into the state
        /// this chat's talk session is in right now. Stale state, or another chat's,
        /// leaves only the button in its resting look.</summary>
        private void ApplyState(TalkState state)
        {
            // After Dispose or during shutdown the page's XAML must not be touched.
            if (_disposed || AppShutdown.Stopping) return;

            // Matching scope alone is not enough; a hidden dock phase counts as not here.
            bool here = state.ActiveScope == Scope && state.Dock.Phase != TalkDockPhase.Hidden;

            if (here)
            {
                _dockView.Update(state);
                // Content is assigned only when it changes. _ownsDock records that this host put
                // the dock view there.
                if (!ReferenceEquals(_ctx.Dock.Content, _dockView))
                {
                    _ctx.Dock.Content = _dockView;
                    _ownsDock = true;
                }
                if (state.IsActive && !_clockTimer.IsRunning) _clockTimer.Start();
                else if (!state.IsActive) _clockTimer.Stop();
            }
            else
            {
                _clockTimer.Stop();
                // The dock is cleared only if it still shows this host's view, so content set by
                // someone else survives.
                if (_ownsDock && ReferenceEquals(_ctx.Dock.Content, _dockView))
                {
                    _ctx.Dock.Content = null;
                    _ownsDock = false;
                }
            }

            _talkIcon.Foreground = ThemeBrushes.Get(here && state.IsActive
                ? "AccentFillColorDefaultBrush" : "TextFillColorSecondaryBrush");
            AutomationProperties.SetName(_talkBtn,
                here && state.IsActive ? "End Voice Conversation" : "Start Voice Conversation");
            // The pill is updated whether or not talk is here; state.AwayPill decides what it
            // shows.
            _awayPill.Update(state.AwayPill, state.Level);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Unhooks everything the constructor attached. The controller and any running
            // conversation continue.
            _clockTimer.Stop();
            _ctx.WaitsOnUserChanged -= OnWaitsOnUserChanged;
            Controller.StateChanged -= OnTalkStateChanged;
            Controller.LevelChanged -= OnTalkLevelChanged;
            Controller.RecordCompleted -= OnRecordCompleted;
            _ctx.SendHandlers.Remove(_stopSendHandler);
            if (_ownsDock && ReferenceEquals(_ctx.Dock.Content, _dockView))
                _ctx.Dock.Content = null;
            _ctx.ComposerTrailing.Children.Remove(_talkBtn);
            _ctx.TranscriptOverlay.Children.Remove(_awayPill);

            // Tell the controller no chat screen is showing any more.
            Controller.ScreenChanged(null);
        }
    }
}

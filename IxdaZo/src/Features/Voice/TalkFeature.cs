/*
 * Adds a voice-conversation button to every chat page and connects each chat to one process-wide
 * TalkController that is built on first use. Register hooks chat opening so each ChatPage gets a
 * ChatTalkHost, which owns the button, the dock view, the away pill and a one-second clock, and
 * applies controller state events on its own UI thread. Starting a talk wraps the chat's session
 * in a SessionTalkBridge and keeps it as the single active bridge; the controller reads history,
 * sends turns and delivers voice records through it. KnownChats maps scopes to chat identities so
 * a return-to-chat request can navigate back. StopForQuit must run before clients are torn down.
 */
using Taltedex.Core;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Voice;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Voice;

/// Hosts the shared native <see cref="TalkController"/> per chat window and registers the companion
/// extension: it adds the mumble glyph button beside DictationFeature's mic and owns the per-chat
/// talk dock view (Chunks 10-15).
public static class TalkFeature
{
    // One conversation in the app at a time, so the Talk controller is process-shared
    // too. Built lazily so Register() can run before the audio/voice plumbing exists.
    private static readonly Lazy<TalkController> SharedController = new(BuildController);

    /// The app-wide Talk engine. Lazily builds (and wires audio + preferences) on first access;
    /// Register() also reacts to client-level changes by resetting a Talk left running.
    public static TalkController Controller => SharedController.Value;

    // Scopes of chats seen since launch: captions for an away turn finish on a chat they've left,
    // so the caption tap needs the scopes to find the way back.
    private static readonly Dictionary<string, (string Profile, string StoredId, string Title)> KnownChats = new();
    /// <summary>
    /// The bridge given to the controller by the latest StartTalkAsync. Each new start replaces it,
    /// and it is disposed and cleared when a record completes or on quit, so at most one bridge
    /// stays subscribed to a session's Changed event.
    /// </summary>
    private static SessionTalkBridge? _activeBridge;

    /// <summary>
    /// Makes any later Register call a no-op, so the ClientChanged handler and the chat-open hook
    /// are each added once.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;

        AppState.ClientChanged += OnClientChanged;
        // Runs for every chat opened from now on but skips contexts whose page isn't a ChatPage;
        // the host detaches itself when the context closes.
        ChatExtensions.OnOpen.Add(ctx =>
        {
            if (ctx.Page is not ChatPage) return;
            var host = new ChatTalkHost(ctx);
            ctx.Closed += host.Dispose;
        });
    }

    /// <summary>
    /// Resets only when the client becomes null, and only if the controller already exists, so
    /// signing out never builds audio services just to reset them.
    /// </summary>
    private static void OnClientChanged(TaltedexClient? client)
    {
        // A signed-out / swapped client must not leave Talk running toward the old bot.
        if (client == null && SharedController.IsValueCreated)
            SharedController.Value.Reset();
    }

    /// Quit support: release the global client hook and the ambient controller subscriptions before
    /// AppState begins tearing down clients, so this feature's handler can no longer run against
    /// disposed UI or engine services during shutdown.
    internal static void StopForQuit()
    {
        // Unsubscribes first so a client change raised during teardown can't reach the reset. The
        // IsValueCreated check avoids constructing the controller at quit.
        AppState.ClientChanged -= OnClientChanged;
        if (SharedController.IsValueCreated)
            SharedController.Value.Reset();
        _activeBridge?.Dispose();
        _activeBridge = null;
    }

    /// Start a voice conversation on a chat session (the composer Talk action and Chunk 18's route
    /// items both come here). `engine` (Tier 3 route items) picks the talk engine for this
    /// conversation — null keeps. If a conversation is alive in this chat the press is the End
    /// button's job, not a stacked second Talk (Chunk 17).
    public static void StartTalk(ChatContext ctx, TalkEngine? engine = null) => _ = StartTalkAsync(ctx, engine);

    /// <summary>
    /// The scope is MemoScope when present, else DraftScope, the same expression the bridge and
    /// host use, so IsActiveIn comparisons match. A press while this chat is active ends the talk
    /// and returns, making the button a toggle.
    /// </summary>
    public static async Task StartTalkAsync(ChatContext ctx, TalkEngine? engine = null)
    {
        var scope = ctx.Session.MemoScope ?? ctx.Session.DraftScope;
        if (Controller.IsActiveIn(scope)) { Controller.End(TalkEnd.User); return; }

        // The first-Talk notice gates BEFORE anything mutates (Memos/dictation untouched until accepted).
        if (!await TalkIntroDialog.EnsureIntroAcceptedAsync(ctx.Page.XamlRoot, ctx.Session.Title, true)) return;

        // Talk owns playback and the mic exactly as dictation does.
        ReadAloudFeature.Center.Stop();
        if (DictationFeature.Controller.IsActive) DictationFeature.Controller.Cancel();

        // Recorded before starting so a later return-to-chat request can resolve this scope.
        RememberChat(scope, ctx.Session);
        // The previous bridge is disposed before the new one is created so the old session stops
        // forwarding Changed events.
        _activeBridge?.Dispose();
        var bridge = new SessionTalkBridge(ctx.Session);
        _activeBridge = bridge;
        await Controller.StartAsync(bridge, engine);
    }

    /// Composer intercept: while a conversation is alive in this chat a non-empty Send click is the
    /// End button's job instead of submitting the typed text (Chunk 17 acceptance; the caption then
    /// shows "Ended early"). The controller reports "handled" so ChatPage keeps the draft.
    public static bool InterceptTypedSend(ChatContext ctx, string typed)
    {
        // If the controller was never built, no conversation can be active, so Send proceeds
        // (false) without building it.
        if (!SharedController.IsValueCreated) return false;
        var scope = ctx.Session.MemoScope ?? ctx.Session.DraftScope;
        return SharedController.Value.InterceptTypedSend(scope, typed);
    }

    /// <summary>
    /// Locked because the return-to-chat handler reads the same dictionary; a repeated scope
    /// overwrites the entry with the current profile, id and title.
    /// </summary>
    private static void RememberChat(string scope, ChatSession session)
    {
        lock (KnownChats)
            KnownChats[scope] = (session.Profile, session.StoredId, session.Title);
    }

    /// The shared engine: the mic capture and TTS always come from the native builder
    /// (WindowsVoiceAudio) — the user preference picks WHICH speech engine (system/written, the
    /// RouteLabel truth table) — preferences read the app's preference store, and the output-route
    /// set is loaded so the badge names a known route and the Talk menu lists it.
    private static TalkController BuildController()
    {
        // The capture, speaker and live-word objects are created once here and shared by every
        // chat for the process lifetime.
        var capture = WindowsVoiceAudio.CreateTalkCapture();
        var speaker = WindowsVoiceAudio.CreateTalkSpeaker();
        var live = WindowsVoiceAudio.CreateLiveWords();            // Live words: heard AND spoken native, no docker
        var controller = new TalkController(capture, speaker, FilePreferences.Shared, new ActiveClientVoiceGateway(),
            liveFactory: WindowsVoiceAudio.CreateLiveTransport,      // the one exception: the openai-realtime docker socket
            liveWords: live,
            systemEvents: WindowsVoiceAudio.SystemEvents);
        controller.ChimeRequested += VoiceConnectedChime.Play;                    // the connected chime (app plumbing)
        // Dropping the bridge when a record completes means the next Talk builds a fresh one for
        // whichever chat starts it.
        controller.RecordCompleted += _ => { _activeBridge?.Dispose(); _activeBridge = null; };
        controller.SetRoutes(WindowsVoiceAudio.ListOutputRoutes());

        // The status-panel caption tap (ending on another chat) leaves that chat through the same
        // reference as the dock catch-up link.
        controller.ReturnToChatRequested += scope =>
        {
            (string Profile, string StoredId, string Title) chat;
            // The lookup happens under the lock and navigation outside it; a scope never
            // remembered makes the request a no-op.
            lock (KnownChats)
            {
                if (!KnownChats.TryGetValue(scope, out chat)) return;
            }
            Navigator.Go(new ChatDestination(chat.Profile, chat.StoredId, chat.Title, ""));
        };
        return controller;
    }

    // --- the per-chat bridge the engine drives ---

    private sealed class SessionTalkBridge : ITalkChatBridge, IDisposable
    {
        /// <summary>
        /// The session this bridge reads and drives; the constructor subscribes to its Changed
        /// event, and Dispose removes that subscription.
        /// </summary>
        private readonly ChatSession _session;
        private bool _disposed;

        public SessionTalkBridge(ChatSession session)
        {
            _session = session;
            _session.Changed += OnChanged;
        }

        public string Scope => _session.MemoScope ?? _session.DraftScope;
        public string Profile => _session.Profile;
        /// <summary>
        /// Falls back to the chat title when MemoBotName is null, empty or whitespace.
        /// </summary>
        public string BotName =>
            string.IsNullOrWhiteSpace(_session.MemoBotName) ? _session.Title : _session.MemoBotName!;
        public bool IsBusy => _session.Busy;

        /// <summary>
        /// True only while busy and the newest user message decodes as a voice record; with no user
        /// message the null-conditional yields null and the pattern fails.
        /// </summary>
        public bool IsAnsweringVoiceRecord =>
            _session.Busy && _session.Messages.LastOrDefault(m => m.Role == Role.User)?.Text is { } lastUser
            && VoiceChatRecordCodec.IsVoiceChatRecord(lastUser);

        public event Action? Changed;

        /// The newest completed reply — the session already merged split-reply siblings into one
        /// bubble, which is exactly what read-aloud and Talk speak.
        public SpokenReply NewestReply() => SpokenReply.Newest(_session.Messages);

        /// <summary>
        /// Takes the last maxMessages messages before filtering, so the result can be shorter. With
        /// 12 messages and the default 10, start is 2 and indices 2–11 are scanned; any system
        /// messages among them are dropped, not replaced.
        /// </summary>
        public IReadOnlyList<(string, string)> RecentHistory(int maxMessages = 10)
        {
            var messages = _session.Messages;
            var start = Math.Max(0, messages.Count - maxMessages);
            var result = new List<(string Role, string Text)>();
            for (var i = start; i < messages.Count; i++)
            {
                var m = messages[i];
                // User voice records are replaced by their seed summary; other user text is used
                // as typed, and assistant text goes through SpokenReply.Of.
                if (m.Role is not (Role.User or Role.Assistant)) continue;
                if (m.Role == Role.User
                    && VoiceChatRecordCodec.SeedSummary(m.Text) is { } summary)
                {
                    result.Add(("user", summary));
                    continue;
                }
                var text = m.Role == Role.Assistant ? SpokenReply.Of(m).Text : m.Text;
                // The match is ordinal and case-sensitive after trimming, so " NO_REPLY " is
                // skipped but "no_reply" is kept; blank texts are skipped below.
                if (m.Role == Role.Assistant && string.Equals(text.Trim(), "NO_REPLY", StringComparison.Ordinal)) continue;
                if (!string.IsNullOrWhiteSpace(text))
                    result.Add((m.Role == Role.User ? "user" : "assistant", text));
            }
            return result;
        }

        public async Task<SendOutcome> SendTurnAsync(string text, CancellationToken ct = default)
        {
            // If the chat is busy answering a voice record, that turn is stopped before the spoken
            // text is sent.
            if (IsAnsweringVoiceRecord) await _session.StopAsync();
            return await _session.SendAsync(text, ct);
        }

        /// Briefing delivery, schedules included: if the chat is
        /// mid-turn, wait for it to go idle (three-minute cap inside the wait, cancellable for
        /// App.xaml.cs's shutdown timeout) and then send; otherwise send straight away.
        /// SendAsync's own post-turn hook still owns queued plain drafts; the shell's
        /// voice-agenda item check catches any backlog that queue leaves behind.
        public Task<SendOutcome> SendVoiceRecordAsync(string text, CancellationToken ct = default)
            => QueueVoiceRecordAsync(_session, text, ct);

        public Task StopTurnAsync() => _session.StopAsync();

        private static async Task<SendOutcome> QueueVoiceRecordAsync(
            ChatSession session, string text, CancellationToken ct)
        {
            // Blank text fails at once without touching the session.
            if (string.IsNullOrWhiteSpace(text)) return SendOutcome.NotSent;
            if (session.Busy)
            {
                // RunContinuationsAsynchronously keeps the code after the await from running
                // inline inside the session's event raise or the cancellation callback.
                var idle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // TrySetResult lets TurnEnded, Changed and cancellation all signal without
                // throwing on the second call.
                void OnIdle(bool isIdle) { if (isIdle || !session.Busy) idle.TrySetResult(true); }
                void OnChanged() { if (!session.Busy) idle.TrySetResult(true); }
                session.TurnEnded += OnIdle;
                session.Changed += OnChanged;
                try
                {
                    // Re-checked after subscribing so a turn that ended between the Busy check and
                    // the subscriptions still completes the wait.
                    if (!session.Busy) idle.TrySetResult(true);   // changed between the two checks
                    using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The three-minute cap is linked to ct, so either one cancelling ends the
                    // wait.
                    waitCts.CancelAfter(TimeSpan.FromMinutes(3));
                    // Timeout and cancellation both complete the wait; only caller cancellation or
                    // app shutdown stops the send below, so after a timeout the text is still
                    // sent, with queueIfBusy.
                    using var reg = waitCts.Token.Register(() => idle.TrySetResult(false));
                    await idle.Task;
                }
                finally
                {
                    // Detached in finally so the handlers are removed even if the wait throws.
                    session.TurnEnded -= OnIdle;
                    session.Changed -= OnChanged;
                }
                if (ct.IsCancellationRequested || AppShutdown.Stopping) return SendOutcome.NotSent;
                return await session.SendAsync(text, ct, queued: true);
            }
            // Idle path: sent immediately without queueIfBusy.
            return await session.SendAsync(text, ct);
        }

        private void OnChanged() => Changed?.Invoke();

        /// <summary>
        /// Idempotent; a second call leaves the session subscription alone.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _session.Changed -= OnChanged;
        }
    }

    // --- the per-chat-window UI host ---

    /// Lives for the chat window: the talk mumble button in the composer trailing row, the talk
    /// dock view (swapped into the window's single dock slot while this chat owns it), the
    /// away-from-chat pill, and activity handling (attention badge + caption tap).
    private sealed class ChatTalkHost : IDisposable
    {
        /// <summary>
        /// Per-window host; every field is set in the constructor and unwound by Dispose in
        /// reverse.
        /// </summary>
        private readonly ChatContext _ctx;
        private readonly DispatcherQueue _queue;
        private readonly DispatcherQueueTimer _clockTimer;
        private readonly Button _talkBtn;
        private readonly FontIcon _talkIcon;
        private readonly TalkDockView _dockView;
        private readonly TalkAwayPillView _awayPill;
        private readonly Func<string, bool> _stopSendHandler;
        /// <summary>
        /// True while this host has put its dock view into the shared slot; it guards against
        /// clearing content that another owner placed there.
        /// </summary>
        private bool _ownsDock;
        private bool _disposed;

        public ChatTalkHost(ChatContext ctx)
        {
            _ctx = ctx;
            // Captured on the UI thread that builds the host; controller events are forwarded onto
            // it with TryEnqueue before they touch controls.
            _queue = DispatcherQueue.GetForCurrentThread();
            RememberChat(Scope, ctx.Session);

            _talkIcon = new FontIcon { Glyph = "\uE995", FontSize = 15 };   // mumble-mouth (Chunk 11 icon rule)
            _talkBtn = new Button
            {
                Content = _talkIcon, MinWidth = 34, MinHeight = 34, Padding = new Thickness(6),
                CornerRadius = new CornerRadius(17), Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            };
            AutomationProperties.SetAutomationId(_talkBtn, "composer.talk");
            AutomationProperties.SetName(_talkBtn, "Start Voice Conversation");
            ToolTipService.SetToolTip(_talkBtn, "Start voice conversation (right-click for Voice options)");
            _talkBtn.Click += (_, _) => StartTalk(_ctx);
            // Right-click opens the voice options flyout; setting Handled stops the default
            // context handling.
            _talkBtn.ContextRequested += (_, e) => { TalkRouteMenu.BuildVoiceOptionsFlyout(_ctx, Controller).ShowAt(_talkBtn); e.Handled = true; };

            _dockView = new TalkDockView(Controller);
            _awayPill = new TalkAwayPillView();
            _awayPill.ReturnClicked += () => Controller.RequestReturnToChat();
            _awayPill.EndClicked += () => Controller.End(TalkEnd.User);

            ctx.ComposerTrailing.Children.Add(_talkBtn);
            ctx.TranscriptOverlay.Children.Add(_awayPill);

            // The composer Send click is the End button while a conversation is alive (Chunk 17).
            _stopSendHandler = typed => TalkFeature.InterceptTypedSend(_ctx, typed);
            // Kept in a field so Dispose removes the same delegate instance it added.
            ctx.SendHandlers.Add(_stopSendHandler);
            ctx.WaitsOnUserChanged += OnWaitsOnUserChanged;

            Controller.StateChanged += OnTalkStateChanged;
            Controller.LevelChanged += OnTalkLevelChanged;
            Controller.RecordCompleted += OnRecordCompleted;

            // Chunk 15's 1 Hz ticker, owned by the chat window it belongs to: drives the conversation
            // clock (and idle canary) only while this window owns the chat.
            _clockTimer = _queue.CreateTimer();
            _clockTimer.Interval = TimeSpan.FromSeconds(1);
            // Each tick advances the controller by one second, and only while the conversation is
            // active in this chat's scope.
            _clockTimer.Tick += (_, _) => { if (Controller.IsActiveIn(Scope)) Controller.Tick(1); };

            // Tells the controller this chat is on screen, then applies the current state so a
            // window opened mid-conversation shows the dock or pill at once.
            Controller.ScreenChanged(Scope);
            ApplyState(Controller.CurrentState);
        }

        private string Scope => _ctx.Session.MemoScope ?? _ctx.Session.DraftScope;

        private void OnWaitsOnUserChanged()
        {
            // Question state is forwarded only while the conversation belongs to this chat.
            if (Controller.IsActiveIn(Scope))
                Controller.NoteExternalQuestion(_ctx.WaitsOnUser);
        }

        private void OnTalkStateChanged(TalkState state) => _queue.TryEnqueue(() => ApplyState(state));

        /// <summary>
        /// The level goes to the dock when this host owns it, otherwise to the away pill.
        /// </summary>
        private void OnTalkLevelChanged(double level) => _queue.TryEnqueue(() =>
        {
            if (_disposed) return;
            if (_ownsDock) _dockView.SetLevel(level); else _awayPill.SetLevel(level);
        });

        /// A finished conversation record for this chat shows its caption as a short notice on the page.
        private void OnRecordCompleted(VoiceChatRecord record)
        {
            // Records for other chats are filtered out before enqueueing; the caption notice shows
            // for four seconds.
            if (record.ChatScope != Scope) return;
            _queue.TryEnqueue(() =>
            {
                if (_disposed) return;
                if (_ctx.Page is ChatPage page) page.ShowNotice(record.Caption, TimeSpan.FromSeconds(4));
            });
        }

        private void ApplyState(TalkState state)
        {
            if (_disposed || AppShutdown.Stopping) return;
            // Example: the active scope is chat A and this host is chat B, so showHere is false;
            // the clock stops, the dock is released if it was ours, and the pill is still updated.
            var showHere = state.ActiveScope == Scope && state.Dock.Phase != TalkDockPhase.None;

            if (showHere)
            {
                _dockView.Update(state);
                // ReferenceEquals avoids reassigning the slot content on every update.
                if (!ReferenceEquals(_ctx.Dock.Content, _dockView)) { _ctx.Dock.Content = _dockView; _ownsDock = true; }
                // The clock stops when the state is no longer active even though the dock may stay
                // visible in a non-Hidden phase.
                if (state.IsActive && !_clockTimer.IsRunning) _clockTimer.Start();
                else if (!state.IsActive) _clockTimer.Stop();
            }
            else
            {
                _clockTimer.Stop();
                // Cleared only if the slot still holds our view, so content placed by something
                // else is left alone.
                if (_ownsDock && ReferenceEquals(_ctx.Dock.Content, _dockView)) { _ctx.Dock.Content = null; _ownsDock = false; }
            }

            _talkIcon.Foreground = ThemeBrushes.Get(showHere && state.IsActive ? "AccentFillColorDefaultBrush" : "TextFillColorSecondaryBrush");
            AutomationProperties.SetName(_talkBtn, showHere && state.IsActive ? "End Voice Conversation" : "Start Voice Conversation");
            // The pill receives every state; its own view decides whether to show.
            _awayPill.Update(state.AwayPill, state.Level);
        }

        /// <summary>
        /// Idempotent; later queued callbacks see _disposed and return.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _clockTimer.Stop();
            _ctx.WaitsOnUserChanged -= OnWaitsOnUserChanged;
            Controller.StateChanged -= OnTalkStateChanged;
            Controller.LevelChanged -= OnTalkLevelChanged;
            Controller.RecordCompleted -= OnRecordCompleted;
            _ctx.SendHandlers.Remove(_stopSendHandler);
            if (_ownsDock && ReferenceEquals(_ctx.Dock.Content, _dockView)) _ctx.Dock.Content = null;
            _ctx.ComposerTrailing.Children.Remove(_talkBtn);
            _ctx.TranscriptOverlay.Children.Remove(_awayPill);
            // Null tells the controller that no chat from this window is on screen.
            Controller.ScreenChanged(null);
        }
    }
}

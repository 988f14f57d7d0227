/*
 * Wires hold-to-record voice notes into chat pages. A static part builds one app-wide memo wiring
 * once per process, forwards account sign-in, sign-out and teardown to it, and hooks every chat
 * page as it opens. For each chat page a private host adds a tip card, a notice card, a draft chip
 * and a recorder row to the page's shelf and a mic button to the composer. It also registers a
 * draft-content check and a send handler that sits ahead of the composer's other send handlers.
 * Events from the shared controller, draft store, player and attachment center are posted to the
 * page's dispatcher queue before any control is touched. When the chat context closes, the host
 * unsubscribes everything and removes the controls it added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Attachments;
using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Voice;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;
using Windows.System;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Voice;

/// <summary>
/// The CAPTURE layer: push-to-hold voice-note recording with drafts,
/// playback, approval and scope wiring — the Mac's MemoApp.swift (+ its
/// MemoAppWiring.swift) ported to WinUI 3.
///
/// Same pattern as HearTalk / ReadAloud: Taltedex.Core has the platform-free
/// logic (pure rules, drafts, approval, scopes, notices); this file is the WinUI shell
/// — a PER-WINDOW <see cref="ChatMemoHost"/> attached to every ChatPage: its
/// mic, its recorder row, its draft chip, its notice card, its tip card,
/// and the send hijack that sends the memo instead of the typed text. Recording,
/// playback, the draft stores, the player-prefs store and the approval
/// ceremony all live in Core against the seams MemoAppWiring.Build injects.
/// </summary>
public static class VoiceMemosFeature
{
    // ---- app-wide wiring --------------------------------------------------
    private static MemoAppWiring? _wiring;
    /// <summary>
    /// Guards Register so the account observer and the chat-open hook are each added only once per
    /// process.
    /// </summary>
    private static bool _registered;

    /// <summary>The app-wide wiring — the player list's selection tracking
    /// (project-detail page) reads it, observes the player, and follows the
    /// signed-in account's store.</summary>
    public static MemoAppWiring? Wiring => _wiring;
    /// <summary>That account's draft stores — null when nobody's signed in.</summary>
    public static MemoAccountStores? Stores => _wiring?.Stores;
    /// <summary>The memo wiring's single controller.</summary>
    public static MemoController? Controller => _wiring?.Controller;
    /// <summary>The single player — recorder summary card + list rows.</summary>
    public static MemoPlayer? Player => _wiring?.Player;

    /// <summary>Adopt the wiring Shell.Start built — it answers the permitted
    /// questions now, before any UI exists.</summary>
    public static void UseWiring(MemoAppWiring? wiring) => _wiring = wiring;

    /// <summary>Build the app-wide wiring + start the observers — per process,
    /// idempotent. Returns the wiring, null if a platform audio service
    /// declined to exist (a missing audio device must not take the app down).</summary>
    public static MemoAppWiring? EnsureStarted()
    {
        // Repeated chat opens share the one wiring built here. When Build itself throws, _wiring
        // stays null, so the next chat open tries again.
        if (_wiring is not null) return _wiring;
        // Failures while building or during the first sign-in are logged and swallowed. A missing
        // audio device therefore gives callers null instead of an exception.
        try
        {
            // Sessions, uploads, queued paths and context keep their defaults. Cache files go under
            // the app root's "cache" folder, and player state goes in memo-player.json at the
            // root.
            _wiring = MemoAppWiring.Build(
                paths: new MemoPaths(IxdaZo.Services.AppPaths.Root,
                    System.IO.Path.Combine(IxdaZo.Services.AppPaths.Root, "cache"),
                    WindowsVoiceAudio.FolderGuard),
                input: WindowsVoiceAudio.MemoInput,
                output: WindowsVoiceAudio.MemoOutput,
                events: WindowsVoiceAudio.SystemEvents,
                prefs: FilePreferences.Shared,
                playerDefaults: new JsonFileStore(
                    System.IO.Path.Combine(IxdaZo.Services.AppPaths.Root, "memo-player.json")),
                appActive: WindowsVoiceAudio.IsWindowActive);
            // Adopts an account that was already signed in before the wiring existed, because
            // earlier SignedIn forwards were dropped by Run while _wiring was null.
            var client = AppState.Client;
            if (client is not null) _wiring.SignedIn(client.AccountId);
            AppLog.Note("memo", "voice memos ready (Windows winmm capture + MediaPlayer playback)");
        }
        catch (Exception ex)
        {
            AppLog.Error("memo", ex);
        }
        return _wiring;
    }

    // ---- lifecycle forwards (App.xaml.cs) ---------------------------------
    /// <summary>An account's session is up — switches the wiring to it;
    /// does nothing while the wiring hasn't been started.</summary>
    public static void SignedIn(string accountId)
    {
        Run(w => w.SignedIn(accountId));
    }

    /// <summary>An account signed OUT — only that account's store is torn
    /// down; a different account already switched in stays untouched.</summary>
    public static void SignedOut(string accountId)
    {
        Run(w => w.SignedOut(accountId));
    }

    /// <summary>EVERY account's session has ended — the wiring tears down.</summary>
    public static void Ended() => Run(w => w.TearDown());

    /// <summary>Forget an account's on-disk voice-memo data BEFORE it signs
    /// out — App.xaml.cs calls this first, while that account's client is
    /// still alive.</summary>
    public static void Forget(string accountId) => Run(w => w.Forget(accountId));

    /// <summary>Quit now — Shell.QuitNow calls this FIRST, before any WinUI
    /// close-events can fire. The teardown rides MemoAppWiring.TearDown under Ended.</summary>
    internal static void StopForQuit() => Ended();

    /// <summary>
    /// The single gate for every lifecycle forward. It reads _wiring once into a local so the null
    /// check and the call see the same instance. It does nothing before EnsureStarted succeeded,
    /// and it logs instead of rethrowing, so account changes never throw into App code.
    /// </summary>
    private static void Run(Action<MemoAppWiring> act)
    {
        var wiring = _wiring;
        if (wiring is null) return;
        try { act(wiring); }
        catch (Exception ex) { AppLog.Error("memo", ex); }
    }

    /// <summary>Wire the memo surface into the app. Call once at startup,
    /// after the Shell extensions loaded (the chat-open hook lives there).</summary>
    public static void Register()
    {
        // Later calls return here. Without the flag, each call would add another ClientChanged
        // handler and another chat-open hook, which would give every page duplicate hosts.
        if (_registered) return;
        _registered = true;

        // Observe account switches.
        AppState.ClientChanged += client =>
        {
            // A non-null client switches the wiring to that account. Null means no session is
            // left, so the whole wiring is torn down through Ended.
            if (client is not null) SignedIn(client.AccountId);
            else Ended();
        };

        // Every time a chat page is (re)created, wire the memo surface into
        // its input area: one ChatMemoHost per chat page: its own mic,
        // recorder row, draft chip, notice card, tip card, send hijack.
        ChatExtensions.OnOpen.Add(ctx =>
        {
            // Other page types opened through the same hook get no memo surface.
            if (ctx.Page is not IxdaZo.Pages.ChatPage) return;
            // The wiring is built lazily on the first chat page. If building failed, that page
            // simply has no memo UI.
            var wiring = EnsureStarted();
            if (wiring is null) return;
            // The host is kept in no collection here. Its event subscriptions reference it, and
            // the context's Closed event is the only thing that disposes it.
            var host = new ChatMemoHost(ctx, wiring);
            ctx.Closed += host.Dispose;
        });
    }

    /// <summary>The single projector rule for the memo card, used by the
    /// transcript projections. Non-null only when the message IS a memo.</summary>
    public static FrameworkElement? TryCreateMemoBubble(ChatMessage message, ChatSession? session = null)
        => MemoBubbleView.TryCreate(message, session);

    /// <summary>Microphone Settings — the permission deep-link the notice
    /// card's settings action fires.</summary>
    public static void OpenMicrophoneSettings()
        => _ = Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));

    // ====================================================================
    //  Per-window memo UI
    // ====================================================================

    /// <summary>One ChatPage's listening surface: its own mic button, recorder
    /// row, draft chip, notice card, tip card, and the send hijack. Owns NO
    /// recording state (MemoController is the one whole-app controller);
    /// its job is presenting THIS screen and routing hold input to the
    /// shared controller.</summary>
    private sealed class ChatMemoHost : IMemoChatHost, IDisposable
    {
        /// <summary>
        /// The chat page's context: the session, composer, shelf, dock and hook lists that this
        /// host reads and mutates.
        /// </summary>
        private readonly ChatContext _ctx;
        private readonly MemoAppWiring _wiring;
        /// <summary>
        /// The attachment center for the session's client. It supplies staged attachments at send
        /// time and raises the change events this host watches.
        /// </summary>
        private readonly AttachmentCenter _attachments;
        /// <summary>
        /// All controller, store and player callbacks are re-posted through this queue, because
        /// they update controls.
        /// </summary>
        private readonly Microsoft.UI.Dispatching.DispatcherQueue _queue;

        private readonly MemoMicControl _mic;
        private readonly MemoRecorderBar _recorderBar;
        private readonly MemoDraftChip _draftChip;
        private readonly MemoNoticeCardView _noticeCard;
        private readonly Border _tipCard;
        private readonly TextBlock _tipTitle, _tipBody;
        private readonly Func<bool> _hasDraft;          // host-contributed HasDraftContent hook (own instance for unsubscribe)
        private readonly Func<string, bool> _sendHandler; // host-contributed SendHandlers hook (own instance for unsubscribe)
        /// <summary>
        /// The tip currently on the card, or null while the card is hidden. Only this tip is marked
        /// done when the user dismisses.
        /// </summary>
        private MemoTip? _shownTip;
        /// <summary>
        /// Set once in Dispose. Refreshes and IsOnScreen check it, so callbacks still queued after
        /// teardown do nothing.
        /// </summary>
        private bool _disposed;

        public ChatMemoHost(ChatContext ctx, MemoAppWiring wiring)
        {
            _ctx = ctx;
            _wiring = wiring;
            _attachments = AttachmentsFeature.CenterFor(ctx.Session.Client);
            // The constructor must run on the page's UI thread, because the queue captured here is
            // the one every later update is posted to.
            _queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

            // The session adopts the account's memo stores unless it already has some.
            if (ctx.Session.MemoStores is null) ctx.Session.MemoStores = wiring.Stores;

            // The controller is read lazily on each use. Live width falls back to 340 while the
            // composer has not been laid out (ActualWidth 0). The screen counts as focused
            // whenever the composer is in any focus state except Unfocused.
            _mic = new MemoMicControl(
                controller: () => _wiring.Controller,
                target: MakeTarget,
                composerWidth: () => ctx.Composer.ActualWidth > 0 ? ctx.Composer.ActualWidth : 340,
                keyboardUp: () => ctx.Composer.FocusState != FocusState.Unfocused
            );
            // Starting any recording stops model TTS before the mic opens.
            _mic.BeforeRecordStart += () =>
            {
                // Read-aloud, an active talk session and active dictation are all ended before
                // capture starts, so no other audio feature runs while the mic is open.
                ReadAloudFeature.Center.Stop();
                if (TalkFeature.Controller.IsActive) TalkFeature.Controller.End(TalkEnd.Replaced);
                if (DictationFeature.Controller.IsActive) DictationFeature.Controller.Cancel();
            };
            // The row is bound to the app-wide controller and player, not to per-screen copies.
            _recorderBar = new MemoRecorderBar(_wiring.Controller, _wiring.Player);

            _draftChip = new MemoDraftChip();
            // A chip send passes no override, so SendCurrentDraft reads and then clears the
            // composer text.
            _draftChip.SendClicked += () => SendCurrentDraft();
            _draftChip.RemoveClicked += () =>
            {
                // The card, the player that may be hearing it, and the file
                // go together.
                var drafts = _wiring.Stores.Drafts;
                // Nothing is removed when there is no draft store or no draft for this scope.
                if (drafts is null) return;
                var draft = drafts.Draft(Scope);
                if (draft is null) return;
                // Playback is stopped only when the player's current file is this draft's path.
                // Playback of any other memo continues.
                if (_wiring.Player?.IsCurrent(draft.Path) == true) _wiring.Player.Stop();
                drafts.Set(null, Scope);
            };
            _noticeCard = new MemoNoticeCardView();
            // The dismiss button and every notice action both clear this scope's notice.
            _noticeCard.DismissClicked += () => _wiring.Controller.DismissNotice(Scope);
            _noticeCard.ActionClicked += OnNoticeAction;

            // Tip card: a quiet card above the notice card — dismissing
            // counts as done.
            _tipTitle = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
            _tipBody = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") };
            var dismiss = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 11 },
                MinWidth = 26, MinHeight = 26, Padding = new Thickness(4),
                Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            };
            // The button shows only an icon, so it is given an accessible name.
            AutomationProperties.SetName(dismiss, "Dismiss tip");
            dismiss.Click += (_, _) =>
            {
                // The shown tip is recorded as done in the shared preferences, and MemoShowTip
                // checks that record before showing a tip, so it will not reappear. With no tip
                // shown, the card is only hidden.
                if (_shownTip is MemoTip t) MemoTips.Finish(FilePreferences.Shared, t);
                MemoDismissTip();
            };
            var tipText = new StackPanel { Spacing = 1 };
            tipText.Children.Add(_tipTitle);
            tipText.Children.Add(_tipBody);
            var tipRow = new Grid { ColumnSpacing = 8 };
            tipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(tipText, 0);
            Grid.SetColumn(dismiss, 1);
            tipRow.Children.Add(tipText);
            tipRow.Children.Add(dismiss);
            // The card starts collapsed and is made visible only by MemoShowTip.
            _tipCard = new Border
            {
                Child = tipRow,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 6),
                BorderThickness = new Thickness(1),
                Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
                BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
                Visibility = Visibility.Collapsed,
            };
            // Gives UI automation a stable id for locating the tip card.
            AutomationProperties.SetAutomationId(_tipCard, "memo.tip");

            // Shelf order, top → down: tip card, notice, draft chip,
            // recorder row — built once; each refresh toggles visibility.
            ctx.Shelf.Children.Add(_tipCard);
            // Children are added once here. Refreshes only update these controls, and Dispose
            // removes exactly these instances.
            ctx.Shelf.Children.Add(_noticeCard);
            ctx.Shelf.Children.Add(_draftChip);
            ctx.Shelf.Children.Add(_recorderBar); // full-bleed under the divider

            // The trailing slot holds this screen's mic button.
            ctx.ComposerTrailing.Children.Add(_mic);

            // Drafts and an active recording keep the send button live; the
            // send hijack runs ahead of the composer's own send.
            _hasDraft = () => HasDraft || _wiring.Controller.IsActive(this);
            _sendHandler = HandleComposerSend;
            ctx.HasDraftContent.Add(_hasDraft);
            // Index 0 places this handler ahead of every send handler already in the list.
            ctx.SendHandlers.Insert(0, _sendHandler);

            // Every subscription below has a matching removal in Dispose, so any new one must be
            // unsubscribed there too.
            _wiring.Controller.NoticesChanged += OnNoticesChanged;
            _attachments.DraftChanged += OnAttachmentsDraftChanged;
            _attachments.ItemChanged += OnAttachmentItemChanged;
            // The draft store and the player are subscribed only if present now. Dispose applies
            // the same null checks when removing.
            if (_wiring.Stores.Drafts is { } dst) dst.Changed += OnDraftsChanged;
            if (_wiring.Player is { } play) play.Changed += OnPlayerChanged;

            // Brings the page in line at once with any recording, draft or notice that existed
            // before the page opened.
            RefreshAll();
        }

        /// <summary>This screen's memo scope: the session's memo scope when it
        /// has one, else its draft scope. Resolved live so a later re-scope
        /// takes effect.</summary>
        private string Scope => _ctx.Session.MemoScope ?? _ctx.Session.DraftScope;
        /// <summary>
        /// Looks up this scope's draft on every read. It is false when there is no draft store.
        /// </summary>
        private bool HasDraft => _wiring.Stores.Drafts?.Draft(Scope) is not null;

        /// <summary>
        /// True when any hold predicate on the context reports pending attachment work. Both send
        /// paths then report the send as handled without sending.
        /// </summary>
        private bool AttachmentsPreparing =>
            _ctx.HoldsSend.Any(h => h());

        private MemoTarget? MakeTarget()
        {
            var key = _wiring.Stores.Key;                  // null with no accounts
            if (key is null) return null;
            // A blank memo bot name falls back to the session title. The null return above means
            // the mic cannot start a recording without an account key.
            var name = string.IsNullOrWhiteSpace(_ctx.Session.MemoBotName)
                ? _ctx.Session.Title : _ctx.Session.MemoBotName;
            return new MemoTarget(Scope, this, _ctx.Session, name, key);
        }

        /// <summary>Send hijack. Listening or holding a finished recording →
        /// stop and send. Otherwise Return sends the oldest draft straight
        /// away (typed text first becomes text ahead of the note).
        /// True = handled; false = let the composer do its normal send.</summary>
        private bool HandleComposerSend(string typed)
        {
            // Only Holding, Locked or Review on this screen counts as live. Any other phase, or
            // a recording owned by another screen, falls through to the draft path.
            var live = _wiring.Controller.IsActive(this)
                && _wiring.Controller.State.Phase is MemoPhase.Holding or MemoPhase.Locked or MemoPhase.Review;
            if (live)
            {
                // While attachments are still preparing, the send is swallowed (true). This keeps
                // the composer from sending the typed text alone.
                if (AttachmentsPreparing) return true;
                // The controller stops and finishes the memo, and delivery comes back through
                // MemoSend.
                _wiring.Controller.Input(new MemoInput.Send());
                return true;
            }
            // Returning false lets the composer's normal send run.
            if (!HasDraft) return false;
            // With an override, SendCurrentDraft leaves the composer text untouched.
            return SendCurrentDraft(typedOverride: typed);
        }

        /// <summary>Hand off THIS send's staged attachments, plus the center
        /// they came from (null when nothing was sent). Only ever called at
        /// an actual send.</summary>
        private (IReadOnlyList<DraftAttachment>, AttachmentCenter?) TakeStagedAttachments()
        {
            // Attachments are staged under DraftScope, not the memo Scope, so a session with a
            // separate memo scope still sends its composer's attachments.
            var scope = _ctx.Session.DraftScope;
            // With nothing staged, TakeForSend is skipped and an empty list with no center is
            // returned.
            if (_attachments.Count(scope) == 0) return (Array.Empty<DraftAttachment>(), null);
            var (_, sent) = _attachments.TakeForSend(scope);
            // The center is returned only when something was actually taken. For example, 2 taken
            // items give (2 items, center), and 0 taken items give (empty, null).
            return (sent, sent.Count > 0 ? _attachments : null);
        }

        /// <summary>The memo goes out first; staged attachments follow as their own message once
        /// the gateway has taken it, so a refused memo keeps them back too.</summary>
        private async Task SendMemoAsync(MemoFile memo, string typed, IReadOnlyList<DraftAttachment> attachments,
            AttachmentCenter? sentCenter)
        {
            var outcome = await _ctx.Session.SendMemoAsync(memo, typed);
            if (sentCenter is not null && outcome is SendOutcome.Sent or SendOutcome.Unconfirmed)
                await _ctx.Session.SendAsync("", attachments, sentCenter);
        }

        /// <summary>Send THIS screen's oldest draft via its own session.</summary>
        private bool SendCurrentDraft(string? typedOverride = null)
        {
            // Reporting the send as handled while attachments prepare leaves the draft in the
            // store and stops the composer from sending.
            if (AttachmentsPreparing) return true;
            var drafts = _wiring.Stores.Drafts;
            if (drafts is null) return false;
            // Take is used here instead of the Draft lookup used elsewhere. Null means there is
            // nothing to send, so the composer may proceed.
            var draft = drafts.Take(Scope);
            if (draft is null) return false;
            // Playback of the draft being sent is stopped first.
            if (_wiring.Player?.IsCurrent(draft.Path) == true) _wiring.Player.Stop();
            // The Return path uses the text it was given, and the chip path reads the composer.
            // Both are trimmed, so whitespace-only text becomes empty.
            var typed = (typedOverride ?? _ctx.Composer.Text).Trim();
            // Only the chip path clears the composer here.
            if (typedOverride is null) _ctx.Composer.Text = "";
            var (attachments, sentCenter) = TakeStagedAttachments();
            // The send is started without awaiting, so the screen refreshes right away rather than
            // after delivery.
            _ = SendMemoAsync(draft, typed, attachments, sentCenter);
            RefreshAll();
            return true;
        }

        private void OnNoticeAction(MemoNoticeAction action)
        {
            // The notice is cleared before every action, so the card does not linger behind the
            // flow the action starts.
            _wiring.Controller.DismissNotice(Scope);
            switch (action)
            {
                case MemoNoticeAction.OpenSettings:
                    VoiceMemosFeature.OpenMicrophoneSettings();
                    break;
                case MemoNoticeAction.VoiceSettings:
                    SettingsWindows.Show("voice");
                    break;
                case MemoNoticeAction.Retry:
                    // Starts a new recording for this screen.
                    if (MakeTarget() is { } target)
                        _wiring.Controller.MemoDown(target, Math.Max(220, _ctx.Composer.ActualWidth), keyboardUp: true);
                    break;
                case MemoNoticeAction.RetryDictation:
                    // Dictation and talk are started for this chat context.
                    DictationFeature.StartDictation(_ctx);
                    break;
                case MemoNoticeAction.RetryTalk:
                    TalkFeature.StartTalk(_ctx);
                    break;
            }
        }

        // ---- IMemoChatHost: the seams MemoController presents through -----
        public bool IsOnScreen => !_disposed && _ctx.Page.IsLoaded && _ctx.Page.XamlRoot is not null;
        public bool CanSendMemo => IsOnScreen && _ctx.Dock.Content is null;  // a picker/config sheet is up → hold

        public void MemoSend(MemoFile file, bool keyboardWasUp)
        {
            // Posted to the page's queue because it reads and writes the composer and the
            // attachment state.
            _queue.TryEnqueue(() =>
            {
                // Typed words become text ahead of the note; staged
                // attachments ride along.
                var typed = _ctx.Composer.Text.Trim();
                // The composer is cleared only when it held text, and that text goes out with the
                // memo.
                if (typed.Length > 0) _ctx.Composer.Text = "";
                // Attachments are taken exactly as on the draft path, from DraftScope.
                var (attachments, sentCenter) = TakeStagedAttachments();
                _ = SendMemoAsync(file, typed, attachments, sentCenter);
                RefreshAll();
            });
        }

        /// <summary>
        /// These notifications only post work. Each refresh checks _disposed and shutdown again
        /// when it runs.
        /// </summary>
        public void MemoStateChanged() => _queue.TryEnqueue(RefreshAll);
        public void MemoLevelChanged() => _queue.TryEnqueue(RefreshLevels);
        /// <summary>
        /// A word update repaints only the recorder row.
        /// </summary>
        public void MemoWordsChanged() => _queue.TryEnqueue(() => _recorderBar.Refresh(this, AttachmentsPreparing));
        public void MemoFocusStatus() => _queue.TryEnqueue(() => _recorderBar.FocusPrimary());

        public void MemoConfirmDelete(double seconds, bool recording, Action<bool> answer)
        {
            _queue.TryEnqueue(async () =>
            {
                // A ContentDialog needs a XamlRoot, so a page that is detached answers No.
                var root = _ctx.Page.XamlRoot;
                if (root is null) { answer(false); return; }   // never leak a review into Idle
                var dialog = new ContentDialog
                {
                    Title = "Delete Voice Memo?",
                    Content = $"Discard this {MemoPolicy.Total(seconds)} recording?",
                    PrimaryButtonText = "Delete",
                    CloseButtonText = recording ? "Keep Recording" : "Keep",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = root,
                };
                AutomationProperties.SetAutomationId(dialog, "memo.delete.confirm");
                // If ShowAsync throws, the answer is false, so the controller always receives
                // exactly one answer.
                try { answer((await dialog.ShowAsync()) == ContentDialogResult.Primary); }
                catch { answer(false); }
            });
        }

        public void MemoShowTip(MemoTip tip) => _queue.TryEnqueue(() =>
        {
            // Tips already marked done are dropped when the post runs, not when the call is made.
            if (MemoTips.IsDone(FilePreferences.Shared, tip)) return;
            _shownTip = tip;
            // TalkName is a static on MemoTips, shared across windows, and is set to this
            // session's title just before the tip text is read.
            MemoTips.TalkName = _ctx.Session.Title;
            _tipTitle.Text = MemoTips.Title(tip);
            _tipBody.Text = MemoTips.Message(tip);
            _tipCard.Visibility = Visibility.Visible;
        });
        /// <summary>
        /// Clearing _shownTip as well stops a later dismiss click from finishing a tip that is no
        /// longer shown.
        /// </summary>
        public void MemoDismissTip() => _queue.TryEnqueue(() =>
        {
            _shownTip = null;
            _tipCard.Visibility = Visibility.Collapsed;
        });

        // ---- shelf / button ---------------------------------------------
        private void OnNoticesChanged(string scope) { if (scope == Scope) _queue.TryEnqueue(RefreshNotice); }
        private void OnDraftsChanged(string scope) { if (scope == Scope) _queue.TryEnqueue(RefreshAll); }

        /// <summary>
        /// Attachment drafts are keyed by DraftScope, not by the memo Scope.
        /// </summary>
        private void OnAttachmentsDraftChanged(string scope)
        {
            if (scope == _ctx.Session.DraftScope) _queue.TryEnqueue(RefreshAll);
        }

        /// <summary>Image thumbnails finished while a hold may be waiting.</summary>
        private void OnAttachmentItemChanged(string id)
        {
            // Only the screen that owns the active recording refreshes when an attachment item
            // changes.
            if (_wiring.Controller.IsActive(this)) _queue.TryEnqueue(RefreshAll);
        }
        private void OnPlayerChanged(string path) => _queue.TryEnqueue(() =>
        {
            // Player changes repaint the chip's playback state, and the recorder row only on the
            // screen that is active.
            _draftChip.Update(_wiring.Controller.IsActive(this) ? null : _wiring.Stores.Drafts?.Draft(Scope), _wiring.Player);
            if (_wiring.Controller.IsActive(this)) _recorderBar.Refresh(this, AttachmentsPreparing);
        });

        /// <summary>Leading composer buttons: all hidden and disabled while
        /// recording here; only '+' (when the recorder keeps it) during
        /// review; all back otherwise.</summary>
        private void SyncLeadingButtons(bool activeHere)
        {
            // Uses ShownPhase rather than State.Phase.
            var phase = _wiring.Controller.ShownPhase;
            // For example, while Holding or Locked on this screen every leading button
            // is hidden and disabled. On other screens, busy is false.
            bool busy = activeHere && phase is MemoPhase.Holding or MemoPhase.Locked;
            bool reviewing = activeHere && phase == MemoPhase.Review;
            // During review, '+' stays only when the recorder row keeps it. Every other button is
            // collapsed.
            bool edge = reviewing && _recorderBar.RecorderKeepsPlus;
            foreach (var child in _ctx.ComposerLeading.Children)
            {
                // The '+' button is recognised only by the automation id "composer.plus". A button
                // without that id is hidden during review.
                bool isPlus = AutomationProperties.GetAutomationId(child as DependencyObject) == "composer.plus";
                if (busy) { child.Visibility = Visibility.Collapsed; if (child is Control c1) c1.IsEnabled = false; }
                else if (reviewing)
                {
                    child.Visibility = (isPlus && edge) ? Visibility.Visible : Visibility.Collapsed;
                    if (child is Control c2) c2.IsEnabled = isPlus && edge;
                }
                else { child.Visibility = Visibility.Visible; if (child is Control c3) c3.IsEnabled = true; }
            }
        }

        private void RefreshAll()
        {
            // Stops callbacks that were queued before dispose, or that run during app shutdown,
            // from touching controls.
            if (_disposed || AppShutdown.Stopping) return;
            bool activeHere = _wiring.Controller.IsActive(this);
            _mic.UpdateVisual(_wiring.Controller.State, activeHere);
            _recorderBar.Refresh(this, AttachmentsPreparing);
            SyncLeadingButtons(activeHere);
            // While this screen is recording, the chip gets null, so no draft is offered next to
            // the live recording.
            _draftChip.Update(activeHere ? null : _wiring.Stores.Drafts?.Draft(Scope), _wiring.Player);
            RefreshNotice();
            // Runs last, so the composer reads the state that was just applied.
            _ctx.RefreshComposer();  // the host-contributed HasDraftContent hook feeds the send button
        }

        /// <summary>Level + words moved while recording. Everything else on the
        /// shelf is invariant across those ticks, so only the mic and the
        /// recorder row are patched.</summary>
        private void RefreshLevels()
        {
            // The same guard as RefreshAll, for level ticks that were queued.
            if (_disposed || AppShutdown.Stopping) return;
            bool activeHere = _wiring.Controller.IsActive(this);
            _mic.UpdateVisual(_wiring.Controller.State, activeHere);
            _recorderBar.Refresh(this, AttachmentsPreparing);
        }

        private void RefreshNotice()
        {
            if (_disposed || AppShutdown.Stopping) return;
            // The card is driven only by the controller's notice for the current scope.
            _noticeCard.Update(_wiring.Controller.Notice(Scope));
        }

        // ---- teardown ------------------------------------------------------
        public void Dispose()
        {
            // Makes a second Dispose a no-op, so nothing is unsubscribed or removed twice.
            if (_disposed) return;
            _disposed = true;
            // Restores every leading composer button to visible and enabled before the host goes
            // away.
            SyncLeadingButtons(false);
            // Tells the controller this screen is gone, before the event handlers are detached.
            _wiring.Controller.ScreenLeft(this);
            _wiring.Controller.NoticesChanged -= OnNoticesChanged;
            _attachments.DraftChanged -= OnAttachmentsDraftChanged;
            _attachments.ItemChanged -= OnAttachmentItemChanged;
            if (_wiring.Stores.Drafts is { } dst) dst.Changed -= OnDraftsChanged;
            if (_wiring.Player is { } play) play.Changed -= OnPlayerChanged;
            // The same delegate instances stored at construction are removed here.
            _ctx.HasDraftContent.Remove(_hasDraft);
            _ctx.SendHandlers.Remove(_sendHandler);
            // Removes exactly the controls that were added to the shelf and the trailing slot.
            _ctx.Shelf.Children.Remove(_tipCard);
            _ctx.Shelf.Children.Remove(_noticeCard);
            _ctx.Shelf.Children.Remove(_draftChip);
            _ctx.Shelf.Children.Remove(_recorderBar);
            _ctx.ComposerTrailing.Children.Remove(_mic);
        }
    }
}

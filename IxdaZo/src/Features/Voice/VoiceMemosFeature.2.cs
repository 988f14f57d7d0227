using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Voice;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Voice memo wire + hold-to-record UI: the recorder, the mic button, the draft chip, and the memo
/// bubble in the transcript. Everything talks to the platform-neutral core controllers; this file is
/// the Windows side that carries their instructions out.
///
/// The shell sends a memo through the chat session; <see cref="Register"/> installs the chat-shelf host.
/// </summary>
public static class VoiceMemosFeature
{
    /// <summary>
    /// Stays null if Build throws; every Run call is then a no-op and no chat page gets memo UI.
    /// </summary>
    static MemoAppWiring? _wiring;
    static bool _registered;

    public static MemoAppWiring? Wiring => _wiring;

    public static MemoAccountStores? Stores => _wiring?.Stores;
    public static MemoController? Controller => _wiring?.Controller;
    public static MemoPlayer? Player => _wiring?.Player;

    /// <summary>A test hands in wiring built over throwaway roots and a fake system, so the bubble,
    /// the chip, and the menu under test run against the same controller + player the app uses.</summary>
    public static void UseWiring(MemoAppWiring wiring) => _wiring = wiring;

    /// <summary>Build the wiring over the real paths and the real Windows adapters. Idempotent: a test
    /// that set its own wiring keeps it.</summary>
    public static MemoAppWiring? EnsureStarted()
    {
        // Repeated calls return the same wiring and never build a second one.
        if (_wiring != null) return _wiring;
        try
        {
            _wiring = MemoAppWiring.Build(
                new MemoPaths(AppPaths.Root, Path.Combine(AppPaths.Root, "cache"), WindowsVoiceAudio.FolderGuard),
                WindowsVoiceAudio.MemoInput,
                WindowsVoiceAudio.MemoOutput,
                WindowsVoiceAudio.SystemEvents,
                prefs: Transcript.FilePreferences.Shared,
                playerPreferences: new JsonFileStore(Path.Combine(AppPaths.Root, "memo-player.json")),
                windowIsActive: WindowsVoiceAudio.IsWindowActive);
            // A sign-in that happened before the wiring existed went through Run as a no-op, so it
            // is replayed here for the client that is already live.
            if (AppState.Client is { } liveClient)
                _wiring.SignedIn(liveClient.AccountId);
            AppLog.Note("memo", "voice memos ready (Windows winmm capture + MediaPlayer playback)");
        }
        catch (Exception ex)
        {
            AppLog.Error("memo", ex);
        }
        return _wiring;
    }

    public static void SignedIn(string accountId) => Run(w => w.SignedIn(accountId));
    public static void SignedOut(string accountId) => Run(w => w.SignedOut(accountId));
    public static void Ended() => Run(w => w.TearDown());
    public static void Forget(string accountId) => Run(w => w.Forget(accountId));

    /// <summary>
    /// Quitting tears down the same way as the client going away.
    /// </summary>
    internal static void StopForQuit() => Ended();

    static void Run(Action<MemoAppWiring> act)
    {
        // Exceptions from the wiring are logged and swallowed so a memo fault never escapes into
        // sign-in or quit.
        if (_wiring is not { } w) return;
        try { act(w); } catch (Exception ex) { AppLog.Error("memo", ex); }
    }

    /// <summary>Install the chat-shelf host. Runs once.</summary>
    public static void Register()
    {
        // A second call would subscribe ClientChanged again and add a second host to every chat
        // page.
        if (_registered) return;
        _registered = true;

        AppState.ClientChanged += client =>
        {
            // A null client tears down the whole wiring rather than signing one account out.
            if (client is { } c) SignedIn(c.AccountId);
            else Ended();
        };

        // Memo UI rides the chat shelf, so a window whose page isn't a chat can't carry it. The host is
        // removed when its page closes.
        ChatExtensions.OnOpen.Add(ctx =>
        {
            if (ctx.Page is not Pages.ChatPage) return;
            if (EnsureStarted() is not { } wiring) return;   // the wiring failed to start: no memo UI
            var host = new ChatMemoHost(ctx, wiring);
            ctx.Closed += host.Dispose;
        });
    }

    /// A message's memo bubble, or null when it has none.
    public static FrameworkElement? TryCreateMemoBubble(ChatMessage message, ChatSession? session = null)
        => MemoBubbleView.TryCreate(message, session);

    public static void OpenMicrophoneSettings() => _ = Windows.System.Launcher
        .LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));

    // MARK: - Composer UI

    sealed class ChatMemoHost : IMemoChatHost, IDisposable
    {
        readonly ChatContext _ctx;
        readonly MemoAppWiring _wiring;
        readonly DispatcherQueue _queue;
        readonly MemoMicControl _mic;
        readonly MemoRecorderBar _recorderBar;
        readonly MemoDraftChip _draftChip;
        readonly MemoNoticeCardView _noticeCard;
        readonly Border _tipCard;
        readonly TextBlock _tipTitle;
        readonly TextBlock _tipBody;
        readonly Func<bool> _hasDraft;
        readonly Func<string, bool> _sendHandler;
        MemoTip? _shownTip;
        bool _disposed;

        public ChatMemoHost(ChatContext ctx, MemoAppWiring wiring)
        {
            _ctx = ctx;
            _wiring = wiring;
            // Captured on the constructing thread, which must be the UI thread; controller and
            // store callbacks are marshalled back through this queue before touching any element.
            _queue = DispatcherQueue.GetForCurrentThread();

            // Only fills the session's stores when none are set, so stores already on the session
            // win.
            ctx.Session.MemoStores ??= wiring.Stores;   // a test may have pre-wired its own stores

            // Before the composer is laid out its ActualWidth is 0, so 340 is used in its place.
            _mic = new MemoMicControl(() => _wiring.Controller, MakeTarget,
                () => _ctx.Composer.ActualWidth > 0 ? _ctx.Composer.ActualWidth : 340,
                () => _ctx.Composer.FocusState != FocusState.Unfocused);
            // Read-aloud, voice chat and dictation are stopped first so the memo recorder is the
            // only voice feature running.
            _mic.BeforeRecordStart += () =>
            {
                ReadAloudFeature.Center.Stop();
                if (TalkFeature.Controller.IsActive) TalkFeature.Controller.End(TalkEnd.Cancelled);
                if (DictationFeature.Controller.IsActive) DictationFeature.Controller.Cancel();
            };
            _recorderBar = new MemoRecorderBar(_wiring.Controller, _wiring.Player);
            _draftChip = new MemoDraftChip();
            _draftChip.SendClicked += () => SendCurrentDraft();
            _draftChip.RemoveClicked += () =>
            {
                if (_wiring.Stores.Drafts is { } drafts && drafts.Draft(Scope) is { } file)
                {
                    // Playback of the draft is stopped before the draft is cleared.
                    if (_wiring.Player?.IsCurrent(file.Path) == true) _wiring.Player.Stop();
                    drafts.Set(null, Scope);
                }
            };
            _noticeCard = new MemoNoticeCardView();
            _noticeCard.DismissClicked += () => _wiring.Controller.DismissNotice(Scope);
            _noticeCard.ActionClicked += OnNoticeAction;

            // The guided-tip card: title, body, the dismiss button.
            _tipTitle = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
            _tipBody = new TextBlock
            {
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            };
            var closeButton = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 11 },
                MinWidth = 26, MinHeight = 26, Padding = new Thickness(4),
                Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            };
            AutomationProperties.SetName(closeButton, "Dismiss tip");
            closeButton.Click += (_, _) =>
            {
                // Closing the tip marks it finished in preferences so it is not offered again,
                // then hides the card.
                if (_shownTip is { } tip) { MemoTips.Finish(Transcript.FilePreferences.Shared, tip); }
                MemoDismissTip();
            };
            var stack = new StackPanel { Spacing = 1 };
            stack.Children.Add(_tipTitle);
            stack.Children.Add(_tipBody);
            var tipGrid = new Grid { ColumnSpacing = 8 };
            tipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(stack, 0);
            Grid.SetColumn(closeButton, 1);
            tipGrid.Children.Add(stack);
            tipGrid.Children.Add(closeButton);
            _tipCard = new Border
            {
                Child = tipGrid,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 6),
                BorderThickness = new Thickness(1),
                Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
                BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
                Visibility = Visibility.Collapsed,
            };
            AutomationProperties.SetAutomationId(_tipCard, "memo.tip");

            ctx.Shelf.Children.Add(_tipCard);
            ctx.Shelf.Children.Add(_noticeCard);
            ctx.Shelf.Children.Add(_draftChip);
            ctx.Shelf.Children.Add(_recorderBar);
            ctx.ComposerTrailing.Children.Add(_mic);

            // An active recording counts as draft content even before any file exists.
            _hasDraft = () => HasDraft || _wiring.Controller.IsActive(this);
            _sendHandler = HandleComposerSend;
            ctx.HasDraftContent.Add(_hasDraft);
            ctx.SendHandlers.Add(_sendHandler);

            _wiring.Controller.NoticesChanged += OnNoticesChanged;
            if (_wiring.Stores.Drafts is { } d) d.Changed += OnDraftsChanged;
            if (_wiring.Player is { } p) p.Changed += OnPlayerChanged;

            RefreshAll();
        }

        /// <summary>
        /// Without a memo scope, memos share the session's draft scope.
        /// </summary>
        string Scope => _ctx.Session.MemoScope ?? _ctx.Session.DraftScope;
        bool HasDraft => _wiring.Stores.Drafts?.Draft(Scope) != null;

        // MARK: - Scope

        MemoTarget? MakeTarget()
        {
            // A null target means the mic has nothing to record into.
            if (_wiring.Stores.Key is not { } key) return null;   // signed out: nothing to memo
            // The memo bot name, falling back to the session title.
            var bot = string.IsNullOrWhiteSpace(_ctx.Session.MemoBotName) ? _ctx.Session.Title : _ctx.Session.MemoBotName;
            return new MemoTarget(Scope, this, _ctx.Session, bot, key);
        }

        // MARK: - Composer send seam

        bool HandleComposerSend(string typed)
        {
            // While recording or paused, the controller finishes and ships the memo itself; the
            // typed text is not used here and the send is reported as handled.
            var recording = _wiring.Controller.IsActive(this) &&
                _wiring.Controller.State.Phase is MemoPhase.Recording or MemoPhase.PausedDuringRecording;
            if (recording)
            {
                _wiring.Controller.Input(new MemoInput.Send());
                return true;
            }
            // Returning false leaves the send to the other handlers and the normal text path.
            if (!HasDraft) return false;
            // A memo with a draft wins the send, so Enter and the send button both ship it. Any text
            // typed alongside rides as the memo's caption — rather than the typed text orphaning the
            // draft (or being cleared).
            return SendCurrentDraft(typed);
        }

        /// <summary>Ship the pending draft, with <paramref name="typedOverride"/> as its caption (null:
        /// the composer text is the caption and the composer is cleared).</summary>
        bool SendCurrentDraft(string? typedOverride = null)
        {
            // Take removes the draft from the store before the send starts, so a second click
            // finds nothing and returns false rather than sending the file twice.
            if (_wiring.Stores.Drafts?.Take(Scope) is not { } file) return false;
            if (_wiring.Player?.IsCurrent(file.Path) == true) _wiring.Player.Stop();
            // With an override of "  hi " the caption is "hi" and the composer is left as it is;
            // with no override the composer text becomes the caption and the composer is cleared.
            var caption = (typedOverride ?? _ctx.Composer.Text).Trim();
            if (typedOverride == null) _ctx.Composer.Text = "";
            // The send task is not awaited here, so a failure in it is not seen by this method.
            _ = _ctx.Session.SendMemoAsync(file, caption);
            RefreshAll();
            return true;
        }

        void OnNoticeAction(MemoNoticeAction action)
        {
            // The notice is dismissed before its action runs, whichever action it is.
            _wiring.Controller.DismissNotice(Scope);
            switch (action)
            {
                case MemoNoticeAction.OpenMicrophoneSettings:
                    VoiceMemosFeature.OpenMicrophoneSettings();
                    break;
                case MemoNoticeAction.OpenVoiceSettings:
                    SettingsWindows.Show("voice");
                    break;
                // Retry does nothing when no target can be made. The width never goes below 220: a
                // composer width of 0 gives 220.
                case MemoNoticeAction.RetryRecording when MakeTarget() is { } target:
                    // Reopen straight into the paused recorder — no fresh hold gesture needed.
                    _wiring.Controller.MemoDown(target, Math.Max(220, _ctx.Composer.ActualWidth), true);
                    break;
                case MemoNoticeAction.UseDictation:
                    DictationFeature.StartDictation(_ctx);
                    break;
                case MemoNoticeAction.UseVoiceChat:
                    TalkFeature.StartTalk(_ctx);
                    break;
            }
        }

        // MARK: - IMemoChatHost

        public bool IsOnScreen => !_disposed && _ctx.Page.IsLoaded && _ctx.Page.XamlRoot != null;
        /// <summary>
        /// A memo can't be sent while something is shown in the dock.
        /// </summary>
        public bool CanSendMemo => IsOnScreen && _ctx.Dock.Content == null;

        public void MemoSend(MemoFile file, bool keyboardWasUp)
        {
            _queue.TryEnqueue(() =>
            {
                // Memos sent by the controller go out with an empty caption.
                _ = _ctx.Session.SendMemoAsync(file, "");
                RefreshAll();
            });
        }

        /// <summary>
        /// These callbacks can arrive off the UI thread, so each one only queues its work.
        /// </summary>
        public void MemoStateChanged() => _queue.TryEnqueue(RefreshAll);
        public void MemoLevelChanged() => _queue.TryEnqueue(RefreshLevels);   // the meter shares the recorder bar
        public void MemoWordsChanged() => _queue.TryEnqueue(() => _recorderBar.Refresh(this));   // the listened words
        public void MemoFocusStatus() => _queue.TryEnqueue(() => _recorderBar.FocusPrimary());
        public void MemoConfirmDelete(double seconds, bool recording, Action<bool> answer)
        {
            // The answer is given exactly once: false with no XamlRoot, false if ShowAsync throws,
            // otherwise true only for the Delete button.
            async void Show()
            {
                if (_ctx.Page.XamlRoot is not { } xamlRoot) { answer(false); return; }
                var dialog = new ContentDialog
                {
                    Title = "Delete Voice Memo?",
                    Content = $"Discard this {MemoPolicy.Total(seconds)} recording?",
                    PrimaryButtonText = "Delete",
                    CloseButtonText = recording ? "Keep Recording" : "Keep",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = xamlRoot,
                };
                AutomationProperties.SetAutomationId(dialog, "memo.delete.confirm");
                try
                {
                    var result = await dialog.ShowAsync();
                    answer(result == ContentDialogResult.Primary);
                }
                catch { answer(false); }
            }
            _queue.TryEnqueue(Show);
        }

        public void MemoShowTip(MemoTip tip)
        {
            _queue.TryEnqueue(() =>
            {
                // A tip already finished is ignored even when the controller asks for it.
                if (MemoTips.IsDone(Transcript.FilePreferences.Shared, tip)) return;
                _shownTip = tip;
                MemoTips.TalkName = _ctx.Session.Title;
                _tipTitle.Text = MemoTips.Title(tip);
                _tipBody.Text = MemoTips.Message(tip);
                _tipCard.Visibility = Visibility.Visible;
            });
        }

        public void MemoDismissTip()
        {
            _queue.TryEnqueue(() =>
            {
                _shownTip = null;
                _tipCard.Visibility = Visibility.Collapsed;
            });
        }

        // MARK: - Change events

        void OnNoticesChanged(string? scope)
        {
            // Notices for other scopes belong to other chat pages.
            if (scope == Scope) _queue.TryEnqueue(RefreshNotice);
        }

        void OnDraftsChanged(string scope)
        {
            if (scope == Scope) _queue.TryEnqueue(RefreshAll);
        }

        void OnPlayerChanged(string path)
        {
            // Every player change refreshes the chip, whatever the path.
            _queue.TryEnqueue(() =>
            {
                _draftChip.Update(_wiring.Stores.Drafts?.Draft(Scope), _wiring.Player);
                if (_wiring.Controller.IsActive(this)) _recorderBar.Refresh(this);
            });
        }

        // MARK: - Rendering (UI thread only)

        void RefreshAll()
        {
            // Work queued before Dispose or during shutdown can still run, so it stops here.
            if (_disposed || AppShutdown.Stopping) return;   // a tear-down call must not touch the tree
            var active = _wiring.Controller.IsActive(this);
            _mic.UpdateVisual(_wiring.Controller.State, active);
            _recorderBar.Refresh(this);
            // The draft chip is hidden while this host is recording.
            _draftChip.Update(active ? null : _wiring.Stores.Drafts?.Draft(Scope), _wiring.Player);
            RefreshNotice();
            _ctx.RefreshComposer();
        }

        /// Level-only change: refresh the mic and the live recorder bar, nothing else — replacing the
        /// draft chip here would be a per-frame XAML tree rebuild.
        void RefreshLevels()
        {
            if (_disposed || AppShutdown.Stopping) return;
            var active = _wiring.Controller.IsActive(this);
            _mic.UpdateVisual(_wiring.Controller.State, active);
            _recorderBar.Refresh(this);
        }

        void RefreshNotice()
        {
            if (_disposed || AppShutdown.Stopping) return;
            _noticeCard.Update(_wiring.Controller.Notice(Scope));
        }

        public void Dispose()
        {
            // Dispose can run more than once; only the first call acts.
            if (_disposed) return;
            _disposed = true;
            // The controller is told first, before the events it could raise are unsubscribed.
            _wiring.Controller.ScreenLeft(this);
            _wiring.Controller.NoticesChanged -= OnNoticesChanged;
            if (_wiring.Stores.Drafts is { } d) d.Changed -= OnDraftsChanged;
            if (_wiring.Player is { } p) p.Changed -= OnPlayerChanged;
            _ctx.HasDraftContent.Remove(_hasDraft);
            _ctx.SendHandlers.Remove(_sendHandler);
            _ctx.Shelf.Children.Remove(_tipCard);
            _ctx.Shelf.Children.Remove(_noticeCard);
            _ctx.Shelf.Children.Remove(_draftChip);
            _ctx.Shelf.Children.Remove(_recorderBar);
            _ctx.ComposerTrailing.Children.Remove(_mic);
        }
    }
}

/*
 * Wires side threads into every chat page. Register follows the signed-in client and keeps one
 * ThreadStore per account, and each chat that opens is passed to Attach. For a thread session,
 * Attach only marks it as a leaf with threads turned off. For an ordinary chat, it adds a busy
 * banner and a notice strip to the shelf, thread cards to the transcript footer, a send handler
 * and a menu item. Changes in the store and the session redraw the banner and cards on the page's
 * UI thread through Rerender. When the chat closes, every handler and element that Attach added is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Threads;

/// <summary>Threads as a chat-pane extension: the busy banner and the thread cards ride on the
/// chat page (the banner and a notice strip on the shelf, the cards in the transcript footer), the
/// send handler routes composer text to a busy thread, and the "Reply in Thread" start item sits in
/// the session's ⋯ menu. Opening a thread brings up the slim <see cref="ThreadWindow"/>. CORE-009.</summary>
public static class ThreadsFeature
{
    /// <summary>
    /// Keeps Register idempotent, so the client and chat-open hooks are added only once however
    /// often it is called.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// _store and _accountId always change together. A store whose account differs from the current
    /// client is reset and replaced.
    /// </summary>
    private static ThreadStore? _store;
    private static string? _accountId;

    /// <summary>The live <see cref="ThreadStore"/> for the signed-in account (created on first use),
    /// or null when nobody is signed in.</summary>
    public static ThreadStore? CurrentStore => EnsureStore(AppState.Client);

    /// <summary>
    /// Attach reaches only chats opened after it joins ChatExtensions.OnOpen here.
    /// </summary>
    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        AppState.ClientChanged += OnClientChanged;
        ChatExtensions.OnOpen.Add(Attach);
    }

    /// <summary>
    /// Sign-out or an account switch resets and drops the old store, so the new account gets a
    /// fresh store. When the account is the same, the store is kept and EnsureStore only swaps in
    /// the new client.
    /// </summary>
    private static void OnClientChanged(TaltedexClient? client)
    {
        if (client is null || client.AccountId != _accountId)
        {
            _store?.Reset();
            _store = null;
            _accountId = null;
        }
        if (client is not null) EnsureStore(client);
    }

    /// <summary>Create-or-update the store bound to this client.</summary>
    private static ThreadStore? EnsureStore(TaltedexClient? client)
    {
        if (client is null) return null;
        // Same account: the store and its thread state are reused, and only the Client object is
        // replaced.
        if (_store is not null && _accountId == client.AccountId)
        {
            _store.Client = client;
            return _store;
        }
        // The outgoing store is reset before it is replaced. Each new store keeps its lists in a
        // "lists" folder under AppPaths.Root.
        _store?.Reset();
        FileDeviceStore lists = new(Path.Combine(AppPaths.Root, "lists"));
        _store = new ThreadStore(client.AccountId, lists) { Client = client };
        _accountId = client.AccountId;
        return _store;
    }

    private static void Attach(ChatContext ctx)
    {
        ThreadStore? store = EnsureStore(AppState.Client);
        if (store is null) return;
        ChatSession session = ctx.Session;
        // A session is a thread if its own flag says so or if the store recognises its stored id
        // under this profile. Either way it gets no banner, cards, send routing or menu item.
        if (session.IsThread || store.IsThreadSession(session.StoredId, session.Profile))
        {
            // A rooted side thread — no nested threads.
            session.IsThread = true;
            session.DisableThreads();
            return;
        }
        // Captured while still on the page's thread, because store and session events may fire
        // elsewhere. Every UI update is queued through ui, and the ?. calls skip those updates
        // when it is null.
        DispatcherQueue? ui = DispatcherQueue.GetForCurrentThread();  // the chat page's UI thread

        // Metadata channel + registry.
        session.IsBotChat = ctx.IsBotChat;
        // Observing is set here and cleared in Closed, so it spans the chat's lifetime on this
        // page.
        session.Observing = true;
        store.WireParent(session);

        // ── Chat UI: notice strip + busy banner on the top shelf, thread cards in the transcript
        //   footer. ──
        ContentControl bannerHost = new()
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Visibility = Visibility.Collapsed
        };
        Border noticeBar = new()
        {
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(8),
            Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
            Margin = new Thickness(0, 0, 0, 6),
            Visibility = Visibility.Collapsed
        };
        TextBlock noticeLabel = new() { FontSize = 12, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap };
        noticeBar.Child = noticeLabel;
        AutomationProperties.SetAutomationId(noticeBar, "chat.thread.notice");

        // Thread cards live one above the composer dock — in the transcript footer, after the last
        // bubble (GPLT-003/GPLT-004).
        StackPanel cardsHost = new() { Spacing = 4, Margin = new Thickness(0, 6, 0, 4) };
        AutomationProperties.SetAutomationId(cardsHost, "chat.threads.footer");
        ctx.Shelf.Children.Insert(0, noticeBar);
        // Both go in at index 0, so the banner, inserted second, sits above the notice strip, and
        // both sit above whatever the shelf already held.
        ctx.Shelf.Children.Insert(0, bannerHost);
        ctx.TranscriptFooter.Children.Add(cardsHost);

        // Surface asynchronous notices (a completed extraction with nowhere to respond).
        CancellationTokenSource? noticeCts = null;
        // Each notice cancels the previous timer, so new text replaces the old and restarts the
        // 4.5-second window. For example, notices at 0 s and 3 s keep the strip visible until 7.5
        // s.
        session.OnNotice = text => ui?.TryEnqueue(() =>
        {
            // The notice lingers a few seconds, not forever.
            noticeCts?.Cancel();
            noticeCts?.Dispose();
            noticeCts = new CancellationTokenSource();
            CancellationToken token = noticeCts.Token;
            noticeLabel.Text = text;
            noticeBar.Visibility = Visibility.Visible;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(4500, token);
                    // The token check covers a cancel that lands just after the delay ends. The
                    // hide is queued back to the UI thread because this runs on the thread pool.
                    if (!token.IsCancellationRequested) ui.TryEnqueue(() => noticeBar.Visibility = Visibility.Collapsed);
                }
                catch (OperationCanceledException) { }
            });
        });
        // A thread card's chip opens its window.
        void Open(string key)
        {
            // If the store cannot produce a session for the key, nothing opens. Passing Rerender
            // lets the thread window refresh this page.
            ChatSession? s = store.GetOrOpenSession(key);
            if (s is null) return;
            string label = store.Name(key) ?? "Thread";
            ThreadWindow.ShowAsync(ctx.Page.XamlRoot, s, label, Rerender);
        }
        void Rerender()
        {
            // A null banner means nothing is busy, so the host collapses and holds no content.
            ThreadBusyBanner? banner = store.BusyBanner(session, session.EffectiveBotName);
            if (banner is not null)
            {
                // The banner gets an opt-out that stops busy routing for this session, plus Open
                // for its chip.
                bannerHost.Content = ThreadWindow.BuildBusyBanner(banner, () => store.OptOutBusyRouting(session), Open);
                bannerHost.Visibility = Visibility.Visible;
            }
            else
            {
                bannerHost.Content = null;
                bannerHost.Visibility = Visibility.Collapsed;
            }

            // Thread cards, in transcript order beneath the last in-chat bubble; parentless
            // threads get their cards at the end.
            UiTree.ClearPanel(cardsHost);
            // This is null when there is no lists hub or no bot for the profile. ParentIds
            // combines it with the session to pick the threads that belong to this chat.
            string? parentBotOpenId = ListsHub.Current?.Bots.Bot(session.Profile)?.OpenId;
            IReadOnlySet<string> parentIds = ThreadStore.ParentIds(session, parentBotOpenId);
            List<ChatThread> list = store.Threads(session.Profile, parentIds, session.IsBotChat);
            IReadOnlyList<ChatMessage> transcript = session.Messages;
            // Anchored threads are grouped by transcript index and drawn in that order, so their
            // cards follow the message order. IsOpen judges each card against its anchor index,
            // while unanchored threads are always built live.
            Dictionary<int, List<ChatThread>> anchored = ThreadRules.ByAnchor(list, transcript);
            List<ChatThread> parentless = ThreadRules.Unanchored(list, transcript);
            foreach (var (i, bucket) in anchored.OrderBy(kv => kv.Key))
                foreach (var t in bucket)
                    cardsHost.Children.Add(ThreadCardView.Build(t, ThreadRules.IsOpen(t, i, transcript),
                        chosen => Open(chosen.Id)));
            foreach (ChatThread t in parentless)
                cardsHost.Children.Add(ThreadCardView.Build(t, isOpen: true, onOpen: chosen => Open(chosen.Id)));
            // The footer panel collapses when no thread has a card.
            cardsHost.Visibility = cardsHost.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Background completion/change → re-render if it concerns this chat's profile.
        void OnStoreChanged(string profile)
        {
            // Store changes are filtered to this chat's profile, so threads in other chats cause
            // no redraw here.
            if (profile == session.Profile) ui?.TryEnqueue(Rerender);
        }
        // Line added → re-render (new user bubble must appear instantly, then stamp its thread).
        void OnLineAdded() => ui?.TryEnqueue(Rerender);

        store.Changed += OnStoreChanged;
        session.Changed += OnLineAdded;
        // The first render comes after both subscriptions, so the first paint shows the current
        // state.
        Rerender();

        // The parent chat's composer sends route to the active thread while one is running
        // (CORE-009 — replaces the inline CORE-005 inject prompt).
        bool RouteThreadBusy(string text)
        {
            string clean = text.Trim();
            // Blank text, or no busy thread to take it, returns false and leaves the text
            // unhandled here. Returning true claims the text, and the routed send runs without
            // being awaited.
            if (clean.Length == 0 || !store.ShouldRouteToBusyThread(session))
                return false;
            _ = session.SendWithThreadRoutingAsync(clean);
            return true;
        }
        ctx.SendHandlers.Add(RouteThreadBusy);

        // Full-chat "Reply in Thread" start — also the AE-016b escape hatch (a message select-menu
        // opens the main chat; this is how that path creates a thread explicitly).
        MenuFlyoutItem startItem = new()
        {
            Text = "Reply in Thread",
            Icon = new FontIcon { Glyph = "\uE8BD" }
        };
        AutomationProperties.SetAutomationId(startItem, "chat.more.replyInThread");
        // The handler is async void. Failures other than cancellation are caught, and only the
        // exception type name is logged.
        startItem.Click += async (_, _) =>
        {
            try
            {
                TextBox box = new() { PlaceholderText = "Start a side thread…" };
                ContentDialog dialog = new()
                {
                    Title = "Reply in Thread",
                    Content = box,
                    PrimaryButtonText = "Send",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary
                };
                // Anything but Send, or text that trims to nothing, ends the flow without starting
                // a thread.
                if (await SafeDialog.ShowAsync(ctx.Page.XamlRoot, dialog) != ContentDialogResult.Primary) return;
                string clean = box.Text.Trim();
                if (clean.Length == 0) return;
                // ComposerAnchor uses the transcript and the busy flag to choose the message the
                // new thread hangs from, if any.
                ChatMessage? composerAnchor = ThreadRules.ComposerAnchor(session.Messages, session.Busy);
                string? chosen = await store.StartAsync(clean, session, composerAnchor);
                // Rerender runs even when StartAsync returns null, so the cards match the store. A
                // window opens only for a returned key.
                Rerender();
                if (chosen is not null) Open(chosen);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Note("threads", $"reply in thread failed: {ex.GetType().Name}");
            }
        };
        ctx.MoreMenu.Items.Add(startItem);

        // Handlers are unhooked first, so no new redraw is queued into elements about to be
        // detached. The notice timer is cancelled so it won't hide a removed strip.
        ctx.Closed += () =>
        {
            store.Changed -= OnStoreChanged;
            session.Changed -= OnLineAdded;
            session.OnNotice = null;
            session.Observing = false;
            ctx.SendHandlers.Remove(RouteThreadBusy);
            ctx.MoreMenu.Items.Remove(startItem);
            ctx.Shelf.Children.Remove(bannerHost);
            ctx.Shelf.Children.Remove(noticeBar);
            UiTree.ClearPanel(cardsHost);
            ctx.TranscriptFooter.Children.Remove(cardsHost);
            noticeCts?.Cancel();
            noticeCts?.Dispose();
        };
    }
}

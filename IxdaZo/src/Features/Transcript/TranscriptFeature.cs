/*
 * Wraps every opened chat page with an activity shelf, an inspector, a thinking row and notice
 * cards for a send failure, an owner wait, a session problem and a failed load of earlier
 * messages. Register points display preferences at local storage, installs the reasoning-seconds
 * callback over per-session clocks kept in a weak table, and hooks Open into chat opening. Open
 * subscribes to the session: each applied RPC event is fed to the activity store and the reasoning
 * clock under locks, then Refresh coalesces updates into one pass on the page's dispatcher. In
 * that pass the send, wait and problem cards are rebuilt only when their source value changes.
 * Closing the chat detaches every handler Open attached, and all cards share one bordered look
 * with per-part automation ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Activity;
using Taltedex.Core.Bots;
using Taltedex.Core.BotPages;
using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using Taltedex.Core.Sessions;
using Taltedex.Core.Transcripts;
using IxdaZo.Controls;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Insights;
using IxdaZo.Services;
using IxdaZo.Shell;
using IxdaZo.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static Taltedex.Core.Chat.ComposerNotices;
namespace IxdaZo.Features.Transcript;
/// What the transcript page adds around the messages: the activity shelf and inspector, the turn's thinking row,
/// the returned draft, the send failure, the owner's wait, the problem notice, load-earlier, share and rename.
public static class TranscriptFeature
{
    /// Each chat's live reasoning durations, counted from when IxdaZo saw the delta.
    private static readonly ConditionalWeakTable<ChatSession, ReasoningTimes> Clocks = new();
    /// <summary>
    /// Keyed weakly by page, so an entry does not by itself keep a closed page alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Page, ThinkingRowView> Thinking = new();

    /// <summary>
    /// Null when no thinking row was attached to this page, otherwise whatever text the row
    /// currently shows.
    /// </summary>
    public static string? ThinkingWords(Page page) => Thinking.TryGetValue(page, out var t) ? t.Shown : null;

    public static void Register()
    {
        // Display preferences live in local preferences, not the synced settings file.
        ChatDisplaySettings.Store = FilePreferences.Shared;

        // Returns null when the session was never opened here or the message has no counted
        // reasoning. When the counts match the set handed out last time, it returns that same
        // dictionary instance, so a consumer comparing by reference sees no change.
        ChatViewModel.ReasoningSeconds = (session, m) =>
        {
            // TryGetValue rather than GetValue, so asking about a session that was never opened
            // creates no entry.
            if (!Clocks.TryGetValue(session, out var clock)) return null;
            // This is the same ReasoningTimes object that Applied locks as times, so reading and
            // noting never overlap.
            lock (clock)
            {
                var now = clock.Clock.Seconds(m.Id);
                // An empty count set is reported as null, not as an empty dictionary.
                if (now.Count == 0) return null;
                // The same set again keeps the same handle.
                if (clock.Shown.TryGetValue(m.Id, out var shown) && shown.Count == now.Count &&
                    shown.All(kv => now.TryGetValue(kv.Key, out var v) && v == kv.Value)) return shown;
                // The new set is remembered before being returned, so the next identical call gets
                // this instance back.
                return clock.Shown[m.Id] = now;
            }
        };

        // Open runs once for each chat page that opens.
        ChatExtensions.OnOpen.Add(Open);
    }

    private static void Open(ChatContext ctx)
    {
        var session = ctx.Session;
        var ui = ctx.Page.DispatcherQueue;
        // GetValue creates the clock on first open and reuses it on a later open of the same
        // session, so counts survive the page being reopened.
        var times = Clocks.GetValue(session, _ => new ReasoningTimes());

        var store = new ActivityStore(session.Profile, session.RuntimeId, session.StoredId);
        var shelf = new ActivityShelf(session, store);
        // The snapshot is read under the store's own lock, the same lock Applied holds while
        // applying events.
        var inspector = new ChatInspector(session, () => { lock (store) return store.Snapshot; });
        ctx.Shelf.Children.Add(shelf.View);
        ChatRowsWorking.Watch(ctx);
        ctx.Inspector.Content = inspector.View;

        // Tapping the thinking row opens the inspector on its Steps tab.
        var thinking = ThinkingRowView.Attach(ctx, () => { ctx.ShowInspector(true); inspector.Show(ChatInspector.Tab.Steps); });
        // AddOrUpdate replaces any earlier row if the same page is opened again.
        Thinking.AddOrUpdate(ctx.Page, thinking);

        var sendCard = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ctx.Shelf.Children.Add(sendCard);
        // Merges the returned text with whatever is typed now. The caret moves to the end only if
        // the merged text differs, and the composer is refreshed either way. The work is enqueued
        // on the page dispatcher because it touches UI controls.
        void OnDraftReturned(string text, string? reason) => ui.TryEnqueue(() =>
        {
            var draft = ChatSession.ReturnedDraft(ctx.Composer.Text, text);
            if (draft != ctx.Composer.Text)
            {
                ctx.Composer.Text = draft;
                ctx.Composer.SelectionStart = draft.Length;
            }
            ctx.RefreshComposer();
        });
        session.DraftReturned += OnDraftReturned;
        (string Body, string? CopyText)? shownFailure = null;

        var waitCard = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ctx.Shelf.Children.Add(waitCard);

        var problemCard = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ctx.Shelf.Children.Add(problemCard);
        // Both start null, so the first non-null notice builds its card and a return to null
        // clears it.
        OwnerWait shownWait = null!;
        SessionProblem shownProblem = null!;

        var earlier = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Inserted at index 0, so the load-earlier card sits above everything else on the shelf.
        ctx.Shelf.Children.Insert(0, earlier);
        // 1 while a refresh pass is queued but has not started.
        int pending = 0;

        void Refresh()
        {
            // Exchange returns the old value. If a pass is already queued, this call adds nothing.
            // For example, three events in one burst produce a single UI pass.
            if (Interlocked.Exchange(ref pending, 1) == 1) return;
            ui.TryEnqueue(() =>
            {
                // Cleared before reading any state, so a change arriving during this pass queues
                // another pass rather than being lost.
                Interlocked.Exchange(ref pending, 0);
                shelf.Refresh();
                inspector.Refresh();
                var failure = session.SendFailure;
                // Null when there is no failure, which matches the initial shownFailure.
                var key = failure is null ? ((string, string?)?)null : (failure.Body, failure.CopyText);
                if (key != shownFailure)
                {
                    shownFailure = key;
                    sendCard.Content = failure is null ? null : SendFailureCard(failure, ctx);
                }
                // The is var pattern always matches and only names the current notice.
                if (session.OwnerWaitNotice is var w && w != shownWait)
                {
                    shownWait = w;
                    waitCard.Content = w is null ? null : NoticeCard("chat.ownerWait",
                        "Your message is waiting", w.CardBody, session.DismissOwnerWait, "Cancel Message",
                        () => session.CancelOwnerWaitAsync(), null);
                }
                if (session.SessionProblem is var p && p != shownProblem)
                {
                    shownProblem = p;
                    // The primary button picks its action from the problem kind: choose a model,
                    // continue in a new chat, or any other kind retries the session.
                    problemCard.Content = p is null ? null : NoticeCard("chat.problem", p.Title, p.Body, session.DismissSessionProblem,
                        ActionTitle(p.Primary),
                        p.Primary switch
                        {
                            SessionProblemPrimary.ChooseModel => () => MessageView.RequestChooseModel(session),
                            SessionProblemPrimary.NewChat => () => ContinueInNewChat(ctx, problemCard),
                            _ => () => session.RetryAfterProblemAsync(),
                        }, p.CopyText);
                }
                // Unlike the cards above, this one is rebuilt on every pass while OlderFailed
                // holds.
                earlier.Content = session.OlderFailed ? EarlierCard(session) : null;
            });
        }

        void Applied(RpcEvent e)
        {
            // The first event after the session gains a runtime id binds the store before
            // applying. Later events skip the bind because RuntimeId is then set.
            lock (store)
            {
                // The activity store binds to the transcript's runtime once the session has one.
                if (store.RuntimeId is null && session.RuntimeId is { } rt) store.Bind(rt, session.StoredId, session.Profile);
                store.Apply(e);
            }
            lock (times)
            {
                var messages = session.Messages;
                // Passes the id of the last streaming message, null when none is streaming, plus a
                // lookup by id over the same messages snapshot.
                times.Clock.Note(messages.LastOrDefault(m => m.IsStreaming)?.Id, id => messages.LastOrDefault(m => m.Id == id));
            }
            Refresh();
        }
        session.EventApplied += Applied;
        session.Changed += Refresh;

        // Only this session's steps. One static event fans out to every open chat, so a second chat's tap
        // would otherwise answer in the first.
        void Step(ChatSession s, ChatMessage m, ToolCall call)
        {
            if (!ReferenceEquals(s, session)) return;
            ctx.ShowInspector(true);
            inspector.ShowStep(m, call);
        }
        ChatExtensions.StepRequested += Step;

        // Share formats the whole transcript as text under the brand computed below.
        var share = new MenuFlyoutItem { Text = "Share…", Icon = new FontIcon { Glyph = "\uE72D" } };
        share.Click += (_, _) =>
        {
            // Profile name with its first letter capitalised, e.g. "work" gives "Work". Empty or
            // "default" gives "Taltedex".
            var brand = session.Profile is { Length: > 0 } p && p != "default" ? char.ToUpperInvariant(p[0]) + p[1..] : "Taltedex";
            // A transcript with no user or assistant message containing non-whitespace text makes
            // the click do nothing.
            if (session.Messages.Any(m => m.Role is Role.User or Role.Assistant && m.Text.Trim().Length > 0))
                MessageView.ShareText(Taltedex.Core.Transcripts.MessageMenu.Transcript(session.Messages, brand, session.Title), session.Title);
        };
        ctx.MoreMenu.Items.Add(share);
        // Chats titled exactly "Bot Chat" get no Rename item.
        if (session.Title != "Bot Chat")
        {
            var rename = new MenuFlyoutItem { Text = "Rename…", Icon = new FontIcon { Glyph = "\uE8AC" } };
            rename.Click += async (_, _) => await RenameAsync(ctx);
            ctx.MoreMenu.Items.Add(rename);
        }

        // Without these removals, the session and the static StepRequested event would keep
        // calling into a closed page's handlers and cards.
        ctx.Closed += () =>
        {
            session.EventApplied -= Applied;
            session.Changed -= Refresh;
            session.DraftReturned -= OnDraftReturned;
            ChatExtensions.StepRequested -= Step;
        };
        // The first pass shows any failure, wait, problem or earlier-load state that already
        // exists when the page opens.
        Refresh();
    }

    /// Continue in new chat: a fresh chat with the same bot, this chat's typed text carried across.
    private static void ContinueInNewChat(ChatContext ctx, FrameworkElement card)
    {
        var session = ctx.Session;
        var ui = ctx.Page.DispatcherQueue;
        var root = ctx.Page.XamlRoot;
        // Without a hub, opening stays null, and the failure path below announces that nothing
        // opened.
        var hub = ListsHub.Current;
        var text = ctx.Composer.Text;
        // The callbacks check that the bot still exists, create the chat, navigate to it with the
        // typed text as its draft on success, or prompt with the failure.
        var opening = hub is null ? null : Taltedex.Core.Chat.ComposerNotices.ContinueInNewChat(
            session.Profile, text,
            p => hub.Bots.Bot(p) is not null,
            p => hub.Sessions.NewChatAsync(p),
            o => ui.TryEnqueue(() => IxdaZo.Shell.Navigator.Go(new IxdaZo.Shell.ChatDestination(o.Profile, o.StoredId, "New Chat", o.Draft))),
            e => ui.TryEnqueue(() =>
            {
                // A BotWriteException supplies its own title when it is non-empty, and always its
                // own reason. Other exceptions get the generic title and a reason from
                // SessionStore.ReasonOf.
                var copy = e as BotWriteException;
                // The failure's own reason (no chats folder to create, the bot itself missing) is what the
                // person can act on; the generic title is for failures that have none.
                var title = copy is { Title: { Length: > 0 } t } ? t : "Couldn’t Start a New Chat";
                var reason = copy is not null ? copy.Reason : SessionStore.ReasonOf(e);
                // Retrying from the prompt reruns the whole method with the same page and card.
                Prompts.FailureAsync(root, title, reason, () => { ContinueInNewChat(ctx, card); return Task.CompletedTask; });
            }));
        // Only the character count of the carried text is logged, never the text itself.
        AppLog.Note("chatui", opening is null
            ? "locked chat: no new chat opened"
            : $"locked chat: a new chat with the same bot, {text.Trim().Length} chars carried");
        if (opening is null)
        {
            // The peer may be null, in which case nothing is announced.
            FrameworkElementAutomationPeer.FromElement(card)?.RaiseNotificationEvent(
                AutomationNotificationKind.Other, AutomationNotificationProcessing.ImportantMostRecent,
                "Couldn’t open a new chat.", "chat.problem.newChat");
        }
    }

    internal static async Task RenameAsync(ChatContext ctx)
    {
        var session = ctx.Session;
        // A chat counted as unnamed starts with an empty box rather than its placeholder title.
        var box = new TextBox { Text = Taltedex.Core.Chat.ChatIntro.IsUnnamed(session.Title) ? "" : session.Title, MinWidth = 320 };
        var dialog = new ContentDialog
        {
            Title = Taltedex.Core.Chat.ChatIntro.IsUnnamed(session.Title) ? "Name Chat" : "Rename Chat",
            Content = box, PrimaryButtonText = "Rename", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = ctx.Page.XamlRoot,
        };
        // Select the old name so naming is typing, not backspacing.
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        // Cancelling, or leaving only whitespace, returns without renaming.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || box.Text.Trim().Length == 0) return;
        // The untrimmed text is passed on. Only GatewayException is caught, logged by code and
        // shown with its message.
        try { await session.RenameAsync(box.Text); }
        catch (GatewayException e)
        {
            AppLog.Note("chat", "rename failed: " + e.Code);
            await new ContentDialog { Title = "Couldn’t Rename Chat", Content = e.Message, CloseButtonText = "OK", XamlRoot = ctx.Page.XamlRoot }.ShowAsync();
        }
    }

    /// <summary>
    /// Try Again resubmits only when TryAgainSends accepts the current composer text and whether
    /// attachments are still staged for this draft scope. Otherwise it just dismisses the failure.
    /// </summary>
    private static FrameworkElement SendFailureCard(SendFailure failure, ChatContext ctx) => SendFailureCard(failure,
        ctx.Session.DismissSendFailure,
        () =>
        {
            var attachmentsStillStaged = AttachmentsFeature.CenterFor(ctx.Session.Client).Count(ctx.Session.DraftScope) > 0;
            if (ChatSession.TryAgainSends(ctx.Composer.Text, attachmentsStillStaged)) ctx.Submit.Invoke();
            else ctx.Session.DismissSendFailure();
        });

    /// <summary>
    /// Part, from the statically imported ComposerNotices, builds each element's automation id from
    /// the card id and a part name.
    /// </summary>
    internal static FrameworkElement SendFailureCard(SendFailure failure, Action close, Action tryAgain)
    {
        var panel = new StackPanel { Spacing = 4 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { Text = "Couldn’t Send", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        AutomationProperties.SetAutomationId(title, Part("chat.sendFailure", "title"));
        header.Children.Add(title);
        var dismiss = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 10 }, Padding = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
        AutomationProperties.SetName(dismiss, "Close");
        AutomationProperties.SetAutomationId(dismiss, Part("chat.sendFailure", "close"));
        dismiss.Click += (_, _) => close();
        Grid.SetColumn(dismiss, 1);
        header.Children.Add(dismiss);
        panel.Children.Add(header);
        var body = new TextBlock { Text = failure.Body, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") };
        AutomationProperties.SetAutomationId(body, Part("chat.sendFailure", "body"));
        panel.Children.Add(body);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        var retry = new Button { Content = "Try Again", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
        AutomationProperties.SetAutomationId(retry, Part("chat.sendFailure", "action"));
        retry.Click += (_, _) => tryAgain();
        actions.Children.Add(retry);
        // The Copy button appears only when the failure carries copy text.
        if (failure.CopyText is { } details)
        {
            var copy = new Button { Content = "Copy" };
            AutomationProperties.SetAutomationId(copy, Part("chat.sendFailure", "copy"));
            copy.Click += (_, _) => Share.Copy(details);
            actions.Children.Add(copy);
        }
        panel.Children.Add(actions);
        var card = Card(panel);
        AutomationProperties.SetAutomationId(card, "chat.sendFailure");
        return card;
    }

    /// A quiet notice card over the composer: a pending bot message, a session problem. Same vocabulary
    /// as the send failure, its own automation ids so a listener tells them apart.
    internal static FrameworkElement NoticeCard(string automationId, string titleText, string bodyText,
        Action close, string? actionTitle, Action? action, string? copyText)
    {
        var panel = new StackPanel { Spacing = 4 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { Text = titleText, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        AutomationProperties.SetAutomationId(title, $"{automationId}.title");
        header.Children.Add(title);
        var dismiss = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 10 }, Padding = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
        AutomationProperties.SetName(dismiss, "Close");
        AutomationProperties.SetAutomationId(dismiss, $"{automationId}.close");
        dismiss.Click += (_, _) => close();
        Grid.SetColumn(dismiss, 1);
        header.Children.Add(dismiss);
        panel.Children.Add(header);
        var body = new TextBlock { Text = bodyText, TextWrapping = TextWrapping.Wrap, FontSize = 13,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") };
        AutomationProperties.SetAutomationId(body, $"{automationId}.body");
        panel.Children.Add(body);
        // The action row is left out entirely when there is neither an action title nor copy text.
        if (actionTitle is not null || copyText is not null)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            // An action button needs both a title and an action. A title alone shows no button.
            if (actionTitle is not null && action is not null)
            {
                var button = new Button { Content = actionTitle };
                AutomationProperties.SetAutomationId(button, $"{automationId}.action");
                button.Click += (_, _) => action();
                actions.Children.Add(button);
            }
            if (copyText is not null)
            {
                var copy = new Button { Content = "Copy" };
                AutomationProperties.SetAutomationId(copy, $"{automationId}.copy");
                copy.Click += (_, _) => Share.Copy(copyText);
                actions.Children.Add(copy);
            }
            panel.Children.Add(actions);
        }
        var card = Card(panel);
        AutomationProperties.SetAutomationId(card, automationId);
        return card;
    }

    // Load earlier, shown only after loading older messages failed.
    private static FrameworkElement EarlierCard(ChatSession session)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "Couldn’t load earlier messages from the computer running Taltedex.", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        var retry = new HyperlinkButton { Content = "Try Again", FontSize = 12 };
        // A failed retry is swallowed here, and the card stays for as long as the session reports
        // OlderFailed.
        retry.Click += async (_, _) => { try { await session.LoadOlderAsync(); } catch (GatewayException) { } };
        panel.Children.Add(retry);
        return Card(panel);
    }

    /// <summary>
    /// The shared bordered surface used by every card in this file.
    /// </summary>
    private static Border Card(UIElement child) => new()
    {
        Child = child, Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(10),
        Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
    };

    /// What a chat's live reasoning clock has counted.
    private sealed class ReasoningTimes
    {
        /// <summary>
        /// Counts reasoning seconds per message as Applied notes the streaming message.
        /// </summary>
        public readonly ReasoningClock Clock = new();
        /// The last counts handed out per message, so an unchanged set keeps its handle.
        public readonly Dictionary<string, IReadOnlyDictionary<int, double>> Shown = new();
    }
}

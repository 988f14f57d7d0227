/*
 * Builds the visual tree for one chat message row and rebuilds it when the bound MessageItem's
 * identity or revision changes, or when the presentation state changes (desktop look, plain
 * replies, corners, high contrast, bubble style, chat backdrop). Rebuild picks a path by role.
 * User rows become a right-aligned bubble or a special card, system rows become a note or an error
 * card, and assistant rows are laid out from ReplyLayout rows with interactive tool cards spliced
 * in before or after the prose. Collapsible rows share the static Expanded set and call Redraw
 * when toggled. Collapsed or settled rows carry QuietFoldTag so ApplyCalmSpacing can tighten runs
 * of them. A context menu built on demand routes its entries through Act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Asks;
using Taltedex.Core.Chat;
using Taltedex.Core.Drafts;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Taltedex.Core.Questions;
using Taltedex.Core.Settings;
using Taltedex.Core.Shopping;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Travel;
using Taltedex.Core.Voice;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Transcript;
using IxdaZo.Features.Voice;
using IxdaZo.ViewModels;
using IxdaZo.Shell;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using WinMedia = Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace IxdaZo.Controls;

/// <summary>
/// Holds no message state beyond the drawn-key cache; every rebuild regenerates Content from
/// scratch and discards the elements of the previous tree.
/// </summary>
public sealed class MessageView : ContentControl
{
    /// <summary>
    /// Horizontal inset shared by row margins and bubble padding; ReplyBubble subtracts the border
    /// width from it, so padding plus border equals this value.
    /// </summary>
    private const double Side = 8 * 1.54;
    /// <summary>
    /// Width cap for expanded detail text, error cards, custom part rows, and reply children placed
    /// beside an inline table.
    /// </summary>
    private const double Column = 560.5600000000001;
    private const double MaxCardWidth = 660;   // bubble cap as Card cap (shared by both)
    private const double TightFoldGap = 2;     // spacing between consecutive quiet folds

    /// <summary>The message model shown by this row. Setting it rewires
    /// change tracking and forces a rebuild.</summary>
    public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
        nameof(Item), typeof(MessageItem), typeof(MessageView), new PropertyMetadata(null,
            (d, e) =>
            {
                var view = (MessageView)d;
                // Moves the PropertyChanged subscription from the old item to the new one, so a
                // recycled row stops reacting to the message it no longer shows.
                if (e.OldValue is MessageItem old) old.PropertyChanged -= view.OnItemChanged;
                if (e.NewValue is MessageItem now) now.PropertyChanged += view.OnItemChanged;
                view._drawnRevision = -1;       // Revision belongs to the row's previous life
                // Runs even when the new value is null, which clears Content.
                view.Rebuild();
            }));

    public MessageItem? Item
    {
        get => (MessageItem?)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    /// <summary>Presentation-only expansion: which collapsed rows the reader
    /// has opened, keyed by (message id|row key). Process-lifetime, not
    /// persisted.</summary>
    private static readonly HashSet<string> Expanded = new();

    /// <summary>
    /// Raised after each full rebuild that produces a stack. It is not raised when the item is
    /// null, when a kind-specific part renderer takes over the row, or when the cache check skips
    /// the rebuild.
    /// </summary>
    public static event Action<MessageView>? Drawn;

    /// <summary>
    /// Re-reads the desktop-look flag on every access, so each builder uses the ramp that matches
    /// the state at build time.
    /// </summary>
    private static ChatVisualTokens.TypeRamp Type => ChatVisualTokens.Type(ThemeService.State.DesktopLook);

    /// <summary>
    /// Exposes _findable itself, which is cleared and refilled in place on each rebuild; a held
    /// reference therefore sees the new elements once Drawn fires.
    /// </summary>
    public IReadOnlyList<FrameworkElement> FindableText => _findable;
    /// <summary>
    /// Together with _drawnId and _drawnLook this forms the cache key that lets Rebuild skip work.
    /// The value -1 is what Redraw and the Item callback write to force the next Rebuild through.
    /// </summary>
    private int _drawnRevision = -1;
    /// <summary>
    /// Snapshot of every appearance input that shapes the tree; a difference in any field triggers
    /// a rebuild even when the message is unchanged.
    /// </summary>
    private (bool desktop, bool plain, int corners, bool hc,
             BubbleStyle style, bool backdrop) _drawnLook;
    private readonly List<FrameworkElement> _findable = new();
    private string? _drawnId;

    /// <summary>
    /// Stretches across the list column and stays out of the tab order; the buttons built inside
    /// the row remain focusable.
    /// </summary>
    public MessageView()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        IsTabStop = false;
        ContextRequested += OnContextRequested;
        Loaded += (_, _) =>
        {
            // Each handler is removed before it is added, so a row loaded again after an unload
            // does not receive duplicate notifications. The trailing Rebuild picks up state
            // changes that happened while the handlers were detached.
            ChatBubbles.Changed -= OnBubbles; ChatBubbles.Changed += OnBubbles;
            ThemeService.Changed -= OnPalette; ThemeService.Changed += OnPalette;
            Taltedex.Core.Settings.BackdropPrefs.Changed -= OnBubbles;
            Taltedex.Core.Settings.BackdropPrefs.Changed += OnBubbles; Rebuild();
        };
        // These events are static, so handlers left attached would keep an unloaded row reachable
        // and still rebuilding.
        Unloaded += (_, _) =>
        {
            ChatBubbles.Changed -= OnBubbles;
            ThemeService.Changed -= OnPalette;
            Taltedex.Core.Settings.BackdropPrefs.Changed -= OnBubbles;
        };
    }

    /// <summary>A palette change rebuilds only when high contrast flipped or
    /// the bubble style paints its own surface.</summary>
    private void OnPalette()
    {
        // Compares against the high-contrast value captured in _drawnLook at the last build;
        // the palette is not in that key, so Redraw forces the rebuild past the cache check.
        bool shapeChange = _drawnLook.hc != ThemeService.SystemHighContrast
            || ThemeService.State.AppliedBubbleStyle is BubbleStyle.Solid or BubbleStyle.Tinted;
        if (shapeChange) Redraw();
    }

    public const string UserBubbleName = "chat.user.bubble";
    public const string SenderNameId = "chat.sender.name";

    /// <summary>
    /// Bubble and backdrop preference changes go through Redraw, which forces a rebuild even when
    /// the look key would compare equal.
    /// </summary>
    private void OnBubbles() => Redraw();

    /// <summary>
    /// Only Revision notifications rebuild the row, so content edits appear only when the model
    /// bumps Revision.
    /// </summary>
    private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(MessageItem.Revision)) Rebuild(); }

    /// <summary>
    /// Returns true only when the window backdrop prefs, combined with the chat prefs, resolve to
    /// an effective source. Desktop look and high contrast always report no backdrop, which also
    /// turns off Glass and PaintOnly painting in ApplyBubbleSurface.
    /// </summary>
    private static bool HasChatBackground()
    {
        if (ThemeService.State.DesktopLook || ThemeService.SystemHighContrast) return false;
        var state = BackdropPainter.Prefs.Load(BackdropPlace.Chats);
        return BackdropPainter.Prefs.Load(BackdropPlace.App).EffectiveSource(state) != null;
    }

    private void Rebuild()
    {
        if (Item is not { } item) { Content = null; return; }  // released (VirtualSurface recycle)
        // State-dependent appearance → inputs in the key; a toggle
        // rebuilds even though Content is unchanged.
        var state = ThemeService.State;
        bool hasBackdrop = HasChatBackground();
        var look = (state.DesktopLook, state.AppliedPlainReplies, state.AppliedBubbleCorners,
                    ThemeService.SystemHighContrast, state.AppliedBubbleStyle, hasBackdrop);
        // Skips work when the same message at the same revision is already drawn with the same
        // look; Redraw and a new Item reset _drawnRevision so that this test fails.
        if (_drawnId == item.Id && _drawnRevision == item.Revision && _drawnLook == look) return;
        _drawnLook = look;
        _drawnId = item.Id; _drawnRevision = item.Revision;
        // The builders below refill the findable list; clearing it first keeps elements of the
        // previous tree out of FindableText.
        _findable.Clear();
        // Kind-specific renderers own a single-part message outright,
        // consulted before the bubble chrome.
        if (item.Parts is [ { } onlyPart ] && onlyPart is not TextPart and not ReasoningPart and not ToolPart
            && ChatExtensions.PartRenderers.TryGetValue(onlyPart.GetType(), out var partRenderer))
        {
            // The renderer's element replaces the whole row, so this path has no day line, no
            // reactions rail and no Drawn event.
            Content = partRenderer(onlyPart, item.Message);
            return;
        }

        // All pieces of the row stack vertically here; ApplyCalmSpacing later adjusts margins only
        // among this panel's direct children.
        var stack = new StackPanel { MaxWidth = 985.6, HorizontalAlignment = HorizontalAlignment.Stretch };
        if (item.Display.DayLabel is { } day) stack.Children.Add(DayLine(day));
        // StreamingContext is static, so its previous value is saved and restored in finally even
        // if a builder throws. The assistant builders are lazy iterators, and the foreach below
        // enumerates them inside the try, so markdown renders while the flag is set.
        bool wasStreaming = MarkdownRenderer.StreamingContext;
        MarkdownRenderer.StreamingContext = item.Message.IsStreaming;
        try
        {
            switch (item.Role)
            {
                case Role.User:
                    BuildUserRow(item, stack, state, hasBackdrop);
                    break;
                case Role.System:
                    // A system message that carries an error shows the error card; otherwise it
                    // shows a note line or a model-fallback card.
                    stack.Children.Add(item.HasError ? ErrorCardView(item, item.Message.Error!) : SystemLine(item));
                    break;
                default:
                    foreach (var row in BuildAssistantRows(item, state, hasBackdrop)) stack.Children.Add(row);
                    break;
            }
        }
        finally { MarkdownRenderer.StreamingContext = wasStreaming; }

        ApplyCalmSpacing(stack);   // consecutive quiet-folds sit on a TightFoldGap rhythm

        // Reactions sit under the bubble: right-aligned for the user,
        // left-aligned for replies.
        if (item.Message.Reactions is { Count: > 0 } rxs)
            stack.Children.Add(Reactions(item, rxs));
        // Content is assigned only after every child has been added, so the old tree stays on
        // screen until the new one is complete.
        Content = stack;
        Drawn?.Invoke(this);
    }

    /// <summary>Redraw in place: same content, current presentation state.</summary>
    private void Redraw()
    {
        // Resetting the revision defeats the cache check in Rebuild, so expansion toggles and
        // preference changes redraw the same item.
        _drawnRevision = -1; Rebuild();
    }

    /// <summary>
    /// Takes the first matching presentation in a fixed order: scheduled-wake note, voice-chat
    /// record card, suppressed answer echo (which adds nothing), voice-memo lane, then the ordinary
    /// bubble. Each special case returns early, so at most one applies.
    /// </summary>
    private void BuildUserRow(MessageItem item, StackPanel root, ThemeState state, bool hasBackdrop)
    {
        // Only a sender-less message whose single part is text can be a scheduled wake; the parser
        // supplies the title and detail pair.
        if (item.Message.Sender is null
            && item.Parts is [TextPart]
            && TimelineNotes.ScheduledWake(item.Text) is { } wake)
        {
            root.Children.Add(ScheduledWakeRow(item.Id, wake.Item1, wake.Item2));
            return;
        }
        // Any attachment rules out the voice-chat card. Both the IsVoiceChatRecord test and a
        // successful ParseCard are required before the card is used.
        if (item.Message.Sender is null
            && !item.Parts.Any(p => p is AttachmentPart)
            && VoiceChatRecordCodec.IsVoiceChatRecord(item.Text)
            && VoiceChatRecordCodec.ParseCard(item.Text) is { } voiceChat)
        {
            root.Children.Add(VoiceChatRecordRow(item, voiceChat.Item1, voiceChat.Item2));
            return;
        }
        // A suppressed echo leaves only the day line, if there is one, in the row.
        if (IsSuppressedAdjacentAnswerEcho(item)) return;
        // A memo card in the user's own lane.
        if (VoiceMemosFeature.TryCreateMemoBubble(item.Message, item.Owner?.Session) is { } memoBubble)
        {
            root.Children.Add(BuildMemoUserLane(item, memoBubble));
            return;
        }
        // The bubble receives the row's findable list so its words become searchable; the lane is
        // then repainted for the active bubble style.
        var lane = new ChatBubbleLane(
            UserBubble(item, _findable), true,
            item.Display.Run.JoinedAbove,
            false, false);
        ApplyBubbleSurface(lane, mine: true, plain: false, state, hasBackdrop);
        root.Children.Add(lane);
    }

    /// <summary>
    /// Hides a user message that only repeats an answer to the clarify, draft or ask card just
    /// before it. A sender, an error, a pending send, any reaction or any attachment keeps the
    /// message visible.
    /// </summary>
    private static bool IsSuppressedAdjacentAnswerEcho(MessageItem item)
    {
        var message = item.Message;
        if (message.Sender is not null || message.Error is not null || message.IsPending) return false;
        if (message.Reactions is { Count: > 0 } || message.Parts.Any(p => p is AttachmentPart)) return false;
        var transcript = item.Owner?.Session.Messages;
        if (transcript is not { Count: > 1 }) return false;
        // Finds the message's position in the session transcript by id with a linear scan. A
        // message at index 0, or one that is not found, is never suppressed.
        int index = -1;
        for (int i = 0; i < transcript.Count; i++)
            if (transcript[i].Id == message.Id) { index = i; break; }
        if (index <= 0) return false;
        var text = item.Text;
        // The three answer formats are tried in turn; a successful parse counts only when the
        // matching IsAdjacentAnswerEcho confirms it against the transcript at that index.
        if (ClarifyLate.Answer(text) is { } clarify
            && ClarifyLate.IsAdjacentAnswerEcho(transcript, index, clarify.Item1)) return true;
        if (Taltedex.Core.Drafts.DraftCards.ParseAnswer(text) is { } draft
            && Taltedex.Core.Drafts.DraftCards.IsAdjacentAnswerEcho(transcript, index, draft.Item1)) return true;
        if (Taltedex.Core.Asks.AskCards.ParseAnswer(text) is { } ask
            && Taltedex.Core.Asks.AskCards.IsAdjacentAnswerEcho(transcript, index, ask.Item1)) return true;
        return false;
    }

    /// <summary>
    /// With no attachment rows, no error and no pending send, the memo bubble is used on its own.
    /// Otherwise a right-aligned column stacks the attachments, then the memo, then either the
    /// undelivered check line or a 'Sending…' caption; an error takes precedence over pending.
    /// </summary>
    private static ChatBubbleLane BuildMemoUserLane(
    MessageItem item,
    Microsoft.UI.Xaml.FrameworkElement memoBubble)
{
    var attachmentRows = new List<FrameworkElement>();
    foreach (var part in item.Parts)
    {
        // Text, reasoning and tool parts stay hidden; other parts render
        // through their registered renderer above the memo.
        if (part is TextPart or ReasoningPart or ToolPart) continue;
        // Parts with no registered renderer are skipped silently.
        if (!ChatExtensions.PartRenderers.TryGetValue(part.GetType(), out var renderer)) continue;
        attachmentRows.Add(new Border {
            Child = renderer(part, item.Message),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 4) });
    }
    var message = item.Message;
    if (attachmentRows.Count == 0 && message.Error is null && !message.IsPending)
        return new ChatBubbleLane(memoBubble, true,
            item.Display.Run.JoinedAbove, false, false);

    var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 4 };
    foreach (var row in attachmentRows) column.Children.Add(row);
    memoBubble.HorizontalAlignment = HorizontalAlignment.Right;
    column.Children.Add(memoBubble);
    if (message.Error is { })
        column.Children.Add(UndeliveredActions.CheckLine(item,
            Res<WinMedia.Brush>("SystemFillColorCriticalBrush")));
    else if (message.IsPending)
        column.Children.Add(new TextBlock {
            Text = "Sending…", FontSize = Type.Caption2.Size,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 2, 0),
            Foreground = Res<WinMedia.Brush>("HQLabel2Brush") });
    return new ChatBubbleLane(
        column, true, item.Display.Run.JoinedAbove,
        false, false);
}

    /// <summary>
    /// Collapsible card for a voice-chat record. The header button toggles the message's
    /// '|voice-chat' key in Expanded and redraws; the body, with a divider above it, appears only
    /// while open and only when the body is not blank.
    /// </summary>
    private FrameworkElement VoiceChatRecordRow(
        MessageItem item,
        string title,
        string body)
    {
        var key = item.Id + "|voice-chat";
        bool open = Expanded.Contains(key);
        var message = item.Message;
        // The latest timestamp wins over the original one. With neither, no clock element is
        // added, and the Auto-width column takes no space.
        string? clock = (message.LatestTimestamp ?? message.Timestamp) is { } time
            ? DayLines.Clock(time) : null;
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(new FontIcon {
            Glyph = "\uE720", FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res<WinMedia.Brush>("HQTintTextBrush")
        });
        var heading = new TextBlock {
            Text = title, FontSize = Type.Subhead.Size,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Res<WinMedia.Brush>("TextFillColorPrimaryBrush")
        };
        Grid.SetColumn(heading, 1);
        header.Children.Add(heading);
        if (clock is not null)
        {
            var timestamp = new TextBlock {
                Text = clock, FontSize = Type.Caption2.Size,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Res<WinMedia.Brush>("HQLabel2Brush")
            };
            Grid.SetColumn(timestamp, 2);
            header.Children.Add(timestamp);
        }
        var chevron = new FontIcon {
            Glyph = open ? "\uE70E" : "\uE70D",
            FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res<WinMedia.Brush>("TextFillColorTertiaryBrush")
        };
        Grid.SetColumn(chevron, 3);
        header.Children.Add(chevron);

        var expand = new Button {
            Content = header,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new WinMedia.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new(0), Padding = new(12, 8, 12, 8),
            CornerRadius = new(10)
        };
        AutomationName(expand, title);
        // Expanded.Remove returns false when the key was absent, so this single line toggles
        // closed to open and open to closed. Redraw is needed because the message revision has not
        // changed.
        expand.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };

        var content = new StackPanel { Spacing = 0 };
        content.Children.Add(expand);
        if (open && !string.IsNullOrWhiteSpace(body))
        {
            var text = new TextBlock {
                Text = body, TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                FontSize = Type.Footnote.Size,
                LineHeight = Type.Footnote.Size * 1.45,
                Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
                Margin = new Thickness(12, 2, 12, 10)
            };
            // Only the expanded body is searchable; a closed card adds nothing to FindableText.
            _findable.Add(text);
            content.Children.Add(new Border {
                Height = 1, Margin = new Thickness(12, 0, 12, 6),
                Background = Res<WinMedia.Brush>("CardStrokeColorDefaultBrush")
            });
            content.Children.Add(text);
        }

        var card = new Border {
            Child = content,
            MaxWidth = MaxCardWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(Side, 6, Side, 6),
            CornerRadius = new CornerRadius(12),
            Background = Res<WinMedia.Brush>("HQPromptCardBrush"),
            BorderBrush = Res<WinMedia.Brush>("HQPromptEdgeBrush"),
            BorderThickness = new Thickness(1)
        };
        // Only the collapsed card counts as a quiet fold, so ApplyCalmSpacing tightens it against
        // neighbouring folds but leaves an open card's margins alone.
        if (!open) card.Tag = QuietFoldTag;
        AutomationId(card, "chat.voice-chat-card");
        return card;
    }

    /// <summary>
    /// True for any tool call that the travel, shopping, draft or ask card families claim by name.
    /// BuildAssistantRows uses it both to choose its fast path and to decide which calls get a card
    /// builder.
    /// </summary>
    private static bool IsInteractiveCardTool(ToolCall call)
        => TravelCards.IsTravelTool(call.Name)
           || ShoppingCards.IsShoppingTool(call.Name)
           || Taltedex.Core.Drafts.DraftCards.IsDraftTool(call.Name)
           || Taltedex.Core.Asks.AskCards.IsAskTool(call.Name);

    /// <summary>
    /// Without interactive card tools this is ReplyRows plus bubble painting. With them, it builds
    /// each card, removes the claimed tool parts, lays out the rest through ReplyRows and splices
    /// the cards in. Cards whose tool part comes before the first non-blank text go before the
    /// prose; the others go ahead of the trailing chrome.
    /// </summary>
    private IEnumerable<FrameworkElement> BuildAssistantRows(
        MessageItem item, ThemeState state, bool hasBackdrop)
{
    var message = item.Message;
    if (!message.Tools.Any(IsInteractiveCardTool))
    {
        foreach (var row in ReplyRows(item))
        {
            if (row is ChatBubbleLane lane)
                ApplyBubbleSurface(lane, mine: false, plain: state.AppliedPlainReplies, state, hasBackdrop);
            yield return row;
        }
        yield break;
    }
    // Card buttons send their reply text as a new message on the owning session; with no owner a
    // choice does nothing.
    Action<string> choose = text =>
        item.Owner?.Session.SendAsync(text, default, false, null);
    var messages = item.Owner?.Session.Messages;
    // The answer, superseded and stale lookups are computed once over the whole session, so every
    // card in this message can tell whether it is settled. Without a session they stay null and
    // the cards build in their default state.
    var answers = messages is null ? null : Taltedex.Core.Drafts.DraftCards.Answers(messages, null);
    var supersededIds = messages is null ? null : Taltedex.Core.Drafts.DraftCards.SupersededRowIds(messages);
    var staleIds = messages is null ? null : Taltedex.Core.Drafts.DraftCards.StaleRowIds(messages);
    var asks = messages is null ? null : Taltedex.Core.Asks.AskCards.Answers(messages, null);
    var shoppingAnswers = messages is null ? null : ShoppingCards.Answers(messages, null);
    List<ProductOption>? orderProducts = null;
    // An order card needs the products offered earlier, so every show_products call anywhere in
    // the session is parsed and its products are appended in transcript order.
    if (messages is not null && message.Tools.Any(t => t.Name == "order_card"))
    {
        orderProducts = new List<ProductOption>();
        foreach (var m in messages)
            foreach (var tool in m.Tools)
                if (tool.Name == "show_products"
                    && ShoppingCards.ParseProducts(tool) is { } list)
                    orderProducts.AddRange(list.Products);
    }
    // Ids of tool calls that produced a card. Those tool parts are removed before ReplyRows runs,
    // so the same call is not also drawn as a step.
    var claimed = new HashSet<string>(StringComparer.Ordinal);
    var beforeProseCards = new List<FrameworkElement>();
    var afterProseCards = new List<FrameworkElement>();
    // Index of the first text part with non-blank content, or -1. Example: for parts [tool A, text
    // 'Hi', tool B], firstText is 1, so A's card goes before the prose and B's after. With -1,
    // every card counts as after.
    int firstText = -1;
    for (int i = 0; i < message.Parts.Count; i++)
        if (message.Parts[i] is TextPart { Text.Length: > 0 } firstTextPart
            && !string.IsNullOrWhiteSpace(firstTextPart.Text))
        { firstText = i; break; }
    bool drafting = false, asking = false;

    for (int i = 0; i < message.Parts.Count; i++)
    {
        if (message.Parts[i] is not ToolPart { Call: var call }) continue;
        if (!IsInteractiveCardTool(call)) continue;
        UIElement? card = null;
        bool settled = false;
        if (TravelCards.IsTravelTool(call.Name))
        {
            card = IxdaZo.Features.Travel.TravelCardsView.TryBuild(call, choose);
        }
        else if (ShoppingCards.IsShoppingTool(call.Name))
        {
            if (call.Name == "order_card")
            {
                // An order whose call id has no recorded state is Open; any other state marks the
                // card settled, so it folds quietly.
                var orderState = shoppingAnswers is not null &&
                                 shoppingAnswers.OrderStates.TryGetValue(call.Id, out var s)
                    ? s : OrderState.Waiting;
                // The stateful overload is used whenever either session-derived input exists; an
                // empty product list is passed when no show_products were found.
                card = orderProducts is not null || shoppingAnswers is not null
                    ? IxdaZo.Features.Shopping.OrderCardView.TryBuild(call, choose, orderState, orderProducts ?? [])
                    : IxdaZo.Features.Shopping.OrderCardView.TryBuild(call, choose);
                settled = orderState != OrderState.Waiting;
            }
            else
                card = IxdaZo.Features.Shopping.ProductCardsView.TryBuild(call, choose);
        }
        else if (Taltedex.Core.Drafts.DraftCards.IsDraftTool(call.Name))
        {
            var draftState = DraftState.Waiting;
            var draft = Taltedex.Core.Drafts.DraftCards.Parse(call);
            // Draft state precedence is a recorded answer first (Send becomes Sending, anything
            // else Keeping), then superseded, then stale, else Open. The superseded and stale sets
            // are keyed by the message-and-call row id, not by the draft id.
            if (draft is not null && answers is not null && answers.TryGetValue(draft.Id, out var answer))
                draftState = answer is Taltedex.Core.Drafts.DraftAnswer.Send ? DraftState.Sent : DraftState.Skipped;
            else if (supersededIds is not null && supersededIds.Contains(Taltedex.Core.Drafts.DraftCards.RowId(message.Id, call.Id))) draftState = DraftState.Superseded;
            else if (staleIds is not null && staleIds.Contains(Taltedex.Core.Drafts.DraftCards.RowId(message.Id, call.Id))) draftState = DraftState.Stale;
            card = messages is not null
                ? IxdaZo.Features.Drafts.DraftCardView.TryBuild(call, choose, draftState)
                : IxdaZo.Features.Drafts.DraftCardView.TryBuild(call, choose);
            // drafting and asking record that a card of that kind actually rendered, which is a
            // condition for folding the ready boilerplate later.
            if (card is not null) { drafting = true; settled = draftState != DraftState.Waiting; }
        }
        else if (Taltedex.Core.Asks.AskCards.IsAskTool(call.Name))
        {
            Taltedex.Core.Asks.AskAnswer? askAnswer = null;
            var parsed = Taltedex.Core.Asks.AskCards.Parse(call);
            if (parsed is not null && asks is not null && asks.TryGetValue(parsed.Id, out var a)) askAnswer = a;
            card = messages is not null
                ? IxdaZo.Features.Drafts.AskCardView.TryBuild(call, choose, askAnswer)
                : IxdaZo.Features.Drafts.AskCardView.TryBuild(call, choose);
            if (card is not null) { asking = true; settled = askAnswer is not null; }
        }
        // A builder that cannot use the call returns null. That tool part is then not claimed and
        // stays in the normal layout.
        if (card is null) continue;
        claimed.Add(call.Id);
        // CalmCardRail tags settled cards as quiet folds.
        var settledElement = CalmCardRail(card, settled);
        if (firstText >= 0 && i < firstText) beforeProseCards.Add(settledElement);
        else afterProseCards.Add(settledElement);
    }

    // No card could be built, so the message renders exactly as on the fast path.
    if (claimed.Count == 0)
    {
        foreach (var row in ReplyRows(item))
        {
            if (row is ChatBubbleLane lane)
                ApplyBubbleSurface(lane, mine: false, plain: state.AppliedPlainReplies, state, hasBackdrop);
            yield return row;
        }
        yield break;
    }
    else
    {
        // Ready-card boilerplate on a finished message folds out; the card
        // is the message's content.
        var prose = string.Join("\n", message.Parts.OfType<TextPart>().Select(p => p.Text)
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Text folds only after streaming ends, and only for a card family that actually rendered,
        // so partial text is never hidden mid-stream.
        bool fold = !message.IsStreaming && (
            drafting && Taltedex.Core.Drafts.DraftCards.IsReadyBoilerplate(prose) ||
            asking && Taltedex.Core.Asks.AskCards.IsReadyBoilerplate(prose));
        // Keeps every part except claimed tool calls, and drops all text parts when folding.
        var visible = new List<ChatPart>(message.Parts.Count);
        foreach (var p in message.Parts)
        {
            if (p is ToolPart { Call: var toolCall } && claimed.Contains(toolCall.Id)) continue;
            if (!fold || p is not TextPart) visible.Add(p);
        }
        // A copy of the message with the filtered parts is wrapped in a new MessageItem with the
        // same owner and display info, so ReplyRows sees only what remains.
        var filtered = new MessageItem(message with { Parts = visible }, item.Owner, item.Display);
        var produced = ReplyRows(filtered).ToList();
        bool emittedBefore = false, emittedAfter = false;
        // Example: rows [collapsed steps, words, files, actions] with one before-card and one
        // after-card come out as steps, before-card, words, after-card, files, actions. Leading
        // quiet folds stay above the before-cards, and after-cards sit just ahead of the first
        // trailing chrome row.
        for (int i = 0; i < produced.Count; i++)
        {
            var row = produced[i];
            if (row is ChatBubbleLane lane)
                ApplyBubbleSurface(lane, mine: false, plain: state.AppliedPlainReplies, state, hasBackdrop);
            bool isTrailingChrome = Equals(row.Tag, "chat.reply.actions")
                || AutomationProperties.GetAutomationId(row) == "chat.files-changed";
            if (!emittedBefore && !Equals(row.Tag, QuietFoldTag))
            {
                // Cards that precede the prose go above the first visible row.
                emittedBefore = true;
                foreach (var before in beforeProseCards) yield return before;
            }
            if (!emittedAfter && isTrailingChrome)
            { emittedAfter = true; foreach (var after in afterProseCards) yield return after; }
            yield return row;
        }
        // When every row was a quiet fold, or no trailing chrome appeared, the pending cards are
        // appended at the end, before-cards first.
        if (!emittedBefore) foreach (var before in beforeProseCards) yield return before;
        if (!emittedAfter) foreach (var after in afterProseCards) yield return after;
    }
}

// A settled card folds behind its answer; this tag marks such quiet rows.
private const string QuietFoldTag = "chat.calm.quiet-fold";

/// <summary>
/// Collapses the gap between CONSECUTIVE quiet-folds to TightFoldGap.
/// Everything else keeps its own margins.
/// </summary>
private static void ApplyCalmSpacing(StackPanel root)
{
    // Walks the direct children and tracks the last quiet fold in an unbroken run. Example with
    // three consecutive folds: the first keeps its top margin and gets bottom 0, the second gets
    // top 2 and bottom 0, and the third gets top 2 and keeps its bottom. Any other child ends the
    // run, and a lone fold keeps its margins.
    FrameworkElement? previous = null;
    foreach (var child in root.Children)
    {
        if (child is FrameworkElement f && Equals(f.Tag, QuietFoldTag))
        {
            if (previous is not null)
            {
                var pm = previous.Margin;
                previous.Margin = new Thickness(pm.Left, pm.Top, pm.Right, 0);
                var cm = f.Margin;
                f.Margin = new Thickness(cm.Left, TightFoldGap, cm.Right, cm.Bottom);
            }
            previous = f;
        }
        else previous = null;
    }
}

/// <summary>Wraps an interactive card: caps it at <see cref="MaxCardWidth"/>,
/// gives it the row margin when it has none, or hosts it in a Border.</summary>
private static FrameworkElement CalmCardRail(UIElement card, bool quietFolded = false)
{
    FrameworkElement view;
    if (card is FrameworkElement f)
    {
        // The WinUI default MaxWidth is positive infinity, so an uncapped card gets 660 while a
        // smaller cap is kept: 800 becomes 660 and 500 stays 500. An all-zero margin is treated as
        // unset and replaced with the standard row margin.
        f.MaxWidth = double.IsNaN(f.MaxWidth) || double.IsPositiveInfinity(f.MaxWidth)
            ? MaxCardWidth : System.Math.Min(f.MaxWidth, MaxCardWidth);
        if (f.Margin == default) f.Margin = new Thickness(Side, 6, Side, 6);
        view = f;
    }
    else
        view = new Border { Child = card, MaxWidth = MaxCardWidth,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(Side, 6, Side, 6) };
    // An existing Tag is never overwritten, so a card that already carries its own tag never
    // becomes a quiet fold.
    if (quietFolded && view.Tag is null) view.Tag = QuietFoldTag;
    return view;
}

    /// <summary>Repaints a bubble's surface for the painted bubble styles.</summary>
    private static void ApplyBubbleSurface(FrameworkElement lane, bool mine, bool plain, ThemeState state, bool hasBackdrop)
    {
        // Returns without painting in desktop look, in high contrast, for plain replies, for the
        // Classic style, and for Glass or PaintOnly when there is no chat backdrop or the system
        // reduces transparency. Those bubbles keep the brushes they were built with.
        if (state.DesktopLook || ThemeService.SystemHighContrast) return;
        if (!mine && plain) return;
        var style = state.AppliedBubbleStyle;
        if (style == BubbleStyle.Card) return;
        if (style is BubbleStyle.Glass or BubbleStyle.Tinted
            && (!hasBackdrop || GlassShell.SystemReduceTransparency)) return;
        // A lane without a recognizable bubble border is left as built.
        var (box, tail) = FindBubbleBox(lane, mine);
        if (box is null) return;
        var tokens = ThemeService.Tokens;
        bool dark = ThemeService.Dark;
        Rgba fill, edge;
        // SoftFill paints token colours at high alpha, slightly lower over a backdrop; the other
        // styles blend the bubble colour toward the backdrop tint.
        bool solid = style == BubbleStyle.Solid;
        if (solid)
        {
            if (mine)
            {
                fill = tokens.MeBubble.Alpha(hasBackdrop ? (dark ? 0.88 : 0.9) : 0.95);
                // The theme's own border colour is used when it is visible (alpha above 0.01);
                // otherwise a faint OnTint edge stands in.
                edge = tokens.MeBorder.A > 0.01 ? tokens.MeBorder : tokens.OnTint.Alpha(dark ? 0.16 : 0.14);
            }
            else
            {
                var baseFill = tokens.PromptCard.A > 0.01 ? tokens.PromptCard : tokens.Page;
                fill = baseFill.Alpha(hasBackdrop ? (dark ? 0.84 : 0.88) : (dark ? 0.92 : 0.96));
                edge = hasBackdrop ? tokens.Label.Alpha(dark ? 0.16 : 0.1) : tokens.PromptEdge;
            }
        }
        else
        {
            // Example: for the user's bubble in dark mode, each channel moves 14% of the way
            // toward the tint and the alpha becomes 0.86; replies move 22% and get alpha 0.8.
            var tint = ResolveChatBackdropTint(tokens, dark);
            if (mine)
            {
                fill = BlendRgba(tokens.MeBubble, tint, 0.14).Alpha(dark ? 0.86 : 0.88);
                edge = tokens.MeBorder.A > 0.01 ? tokens.MeBorder : tokens.OnTint.Alpha(dark ? 0.14 : 0.12);
            }
            else
            {
                fill = BlendRgba(tokens.ReplyFill, tint, 0.22).Alpha(dark ? 0.8 : 0.84);
                edge = tokens.Label.Alpha(dark ? 0.14 : 0.1);
            }
        }
        var fillBrush = new WinMedia.SolidColorBrush(ThemeService.ToColor(fill));
        var edgeBrush = new WinMedia.SolidColorBrush(ThemeService.ToColor(edge));
        box.Background = fillBrush;
        box.BorderBrush = edgeBrush;
        // A bubble built without a border gets a 0.77 border so that the edge brush shows.
        if (box.BorderThickness.Left == 0) box.BorderThickness = new Thickness(0.77);
        // SoftFill resets the corner radius and hides the tail path. The other styles paint the
        // tail with the same fill, and reply tails also take the edge stroke at the box's border
        // width.
        if (solid)
        {
            box.CornerRadius = new CornerRadius(ChatBubbles.MessageCorner(state));
            if (tail is not null) tail.Visibility = Visibility.Collapsed;
        }
        else if (tail is not null)
        {
            tail.Fill = fillBrush;
            if (!mine)
            {
                tail.Stroke = edgeBrush;
                tail.StrokeThickness = box.BorderThickness.Left;
            }
        }
    }

    /// <summary>
    /// Searches depth-first for the bubble border and its tail. For the user's lane only a Border
    /// named UserBubbleName counts; for replies any Border does. Inside a Grid, the last matching
    /// Border and the last Path win. A Grid with no match falls through to the Panel branch, which
    /// recurses into its children and returns the first hit.
    /// </summary>
    private static (Border? box, Path? tail) FindBubbleBox(FrameworkElement element, bool mine)
    {
        if (element is Border border)
            return mine && border.Name != UserBubbleName ? (null, null) : (border, null);
        if (element is Grid grid)
        {
            Border? box = null;
            Path? tail = null;
            foreach (var child in grid.Children)
            {
                if (child is Border candidate && (!mine || candidate.Name == UserBubbleName))
                {
                    box = candidate;
                    continue;
                }
                if (child is Path path) tail = path;
            }
            if (box is not null) return (box, tail);
        }
        if (element is Panel panel)
            foreach (var child in panel.Children)
                if (child is FrameworkElement inner && FindBubbleBox(inner, mine) is (not null, _) found)
                    return found;
        return (null, null);
    }

    /// <summary>
    /// Picks the colour the painted styles blend toward. It is the theme tint when there is no
    /// source or no catalog entry, the catalog's solid base for solid sources, and the preset's
    /// dark or light colour for catalog presets. The 'glow' preset uses an OkLab adaptation of the
    /// tint instead.
    /// </summary>
    private static Rgba ResolveChatBackdropTint(ThemeTokens tokens, bool dark)
    {
        var chat = BackdropPainter.Prefs.Load(BackdropPlace.Chats);
        var source = BackdropPainter.Prefs.Load(BackdropPlace.App).EffectiveSource(chat);
        if (source is null) return tokens.Tint;
        if (source.IsSolid) return BackdropCatalog.ResolveSolidBase(source, dark, tokens.Tint);
        if (source is BackdropSource.Preset preset && BackdropCatalog.Find(preset.Id) is { } info)
            return preset.Id == "glow"
                ? OkLabSolidAdapt.Adapt(tokens.Tint, dark, true)
                : Rgba.Hex(dark ? info.DarkHex : info.LightHex, 1);
        return tokens.Tint;
    }

    private static Rgba BlendRgba(Rgba a, Rgba b, double amount)
    {
        // Interpolates each channel linearly with the amount clamped to 0..1. The result is always
        // fully opaque, and callers set alpha afterwards. Example: R 0.2 toward 1.0 at 0.14 gives
        // 0.2 + 0.8 × 0.14 = 0.312.
        double t = System.Math.Clamp(amount, 0, 1);
        return new Rgba(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, 1);
    }

    private static FrameworkElement DayLine(string label) => new TextBlock
    {
        Text = label,
        FontSize = Type.Caption1.Size,
        FontWeight = FontWeights.Normal,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 14, 0, 8),
        Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
    };

    /// <summary>
    /// A model-fallback notice becomes a card whose buttons raise ChooseModelRequested or open the
    /// providers settings page. Otherwise TimelineNotes classifies the text. Suppressed notes yield
    /// an empty Border so the row still has a child, plain notes show their rewritten text, and any
    /// other kind shows the raw message text.
    /// </summary>
    private static FrameworkElement SystemLine(MessageItem item)
    {
        if (ModelFallback.Parse(item.Text) is { } fallback)
            return CalmCardRail(ModelFallbackCard.Build(fallback,
                () => ChooseModelRequested?.Invoke(item.Owner?.Session),
                () => SettingsWindows.Show("providers")));
        var note = TimelineNotes.Note(item.Text, false, null);
        if (note.Kind == TimelineNoteKind.Hidden) return new Border();
        return NoteLine(note.Kind == TimelineNoteKind.Words ? note.Text : item.Text);
    }

    private static FrameworkElement NoteLine(string text) => new TextBlock
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(40, 6, 40, 6),
        FontSize = Type.Footnote.Size,
        Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
    };

    /// <summary>
    /// Centred, collapsible note keyed by the message id plus '|wake'. Unlike the other
    /// collapsibles it is never tagged as a quiet fold, so ApplyCalmSpacing leaves its margins
    /// alone.
    /// </summary>
    private FrameworkElement ScheduledWakeRow(string messageId, string title, string detail)
    {
        var key = messageId + "|wake";
        bool open = Expanded.Contains(key);
        var column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(32, 6, 32, 6),
            Spacing = 6,
        };
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        header.Children.Add(new FontIcon
        {
            Glyph = "\uE823", FontSize = 12,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(new TextBlock
        {
            Text = title, FontSize = Type.Footnote.Size,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(new FontIcon
        {
            Glyph = open ? "\uE70E" : "\uE70D", FontSize = 10,
            Foreground = Res<WinMedia.Brush>("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var toggle = new Button
        {
            Content = header,
            Background = new WinMedia.SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(12),
        };
        AutomationId(toggle, "chat.scheduled-wake");
        toggle.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };
        column.Children.Add(toggle);
        if (open)
            column.Children.Add(new Border
            {
                Child = new TextBlock
                {
                    Text = detail, TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    FontSize = Type.Footnote.Size,
                    Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
                },
                MaxWidth = Column,
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(8),
                Background = Res<WinMedia.Brush>("HQPromptCardBrush"),
                BorderBrush = Res<WinMedia.Brush>("HQPromptEdgeBrush"),
                BorderThickness = new Thickness(1),
            });
        return column;
    }

    /// <summary>
    /// Builds the right-aligned user column in order: attachment parts through their renderers,
    /// then the text bubble, then an undelivered line or a caption. It is static and adds its text
    /// block to the list it is given.
    /// </summary>
    private static FrameworkElement UserBubble(MessageItem item, List<FrameworkElement> findable)
    {
        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var part in item.Parts)
        {
            if (part is TextPart or ReasoningPart or ToolPart) continue;
            if (!ChatExtensions.PartRenderers.TryGetValue(part.GetType(), out var renderer)) continue;
            column.Children.Add(new Border
            {
                Child = renderer(part, item.Message),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 4),
            });
        }
        // The stock image prompt stays behind its image.
        bool imagePrompt = item.Text == "What do you see in this image?"
            && item.Parts.Any(p => p is AttachmentPart { Attachment: { IsImage: true } });
        // The first marker rewrite that recognizes the text supplies the bubble words. When none
        // does, ClarifyLate's wording is tried, then the raw text.
        string? rewritten = ThreadContextNote.Stripped(item.Text)
            ?? Taltedex.Core.Drafts.DraftCards.RewriteMarkerBubble(item.Text)
            ?? Taltedex.Core.Asks.AskCards.RewriteMarkerBubble(item.Text)
            ?? ShoppingCards.RewriteMarkerBubble(item.Text)
            ?? TravelCards.RewriteMarkerBubble(item.Text);
        // No text bubble is made for blank text, or for the stock image prompt next to an image,
        // which leaves a picture-only column.
        TextBlock? words = item.Text.Trim().Length <= 0 || imagePrompt ? null : new TextBlock
        {
            Text = rewritten ?? ClarifyLate.BubbleWords(item.Text) ?? item.Text,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontSize = Type.Body.Size,
            LineHeight = Type.BodyLine,
            FontWeight = new Windows.UI.Text.FontWeight { Weight = Type.Body.Weight },
            Foreground = Res<WinMedia.Brush>("HQMeTextBrush"),
        };
        if (words is not null) findable.Add(words);
        var message = item.Message;
        var stamp = message.LatestTimestamp ?? message.Timestamp;
        // The in-bubble time appears only outside desktop look, only for delivered messages, and
        // only when the display asks for a time.
        string? time = !ThemeService.State.DesktopLook && !message.IsPending && message.Error is null
            && item.Display.ShowTime && stamp is { } at ? DayLines.Clock(at) : null;
        if (words is not null)
        {
            ThemeService.ContrastWords(words);
            var face = ChatBubbleLane.Face(new Border
            {
                Child = words,
                Name = UserBubbleName,
                Padding = new Thickness(11.55, 6.16, 11.55, 6.16),
                CornerRadius = new CornerRadius(ChatBubbles.MessageCorner(ThemeService.State)),
                Background = Res<WinMedia.Brush>("HQMeBubbleBrush"),
                BorderBrush = Res<WinMedia.Brush>("HQMeBorderBrush"),
                BorderThickness = new Thickness(0.77),
            }, true, item.Display.Run.Ends, time, true);
            face.HorizontalAlignment = HorizontalAlignment.Right;
            column.Children.Add(face);
            // When the run ends but no time is drawn, the clock is still exposed to screen readers
            // as help text on the words.
            if (item.Display.Run.Ends && time is null && !message.IsPending && message.Error is null
                && stamp is { } spoken && !message.IsStreaming)
                AutomationProperties.SetHelpText(words, DayLines.Clock(spoken));
        }
        // An undelivered message ends with the check line and returns early, so it never gets the
        // 'Sending…' or time caption.
        if (message.Error is not null)
        {
            column.Children.Add(UndeliveredActions.CheckLine(item,
                Res<WinMedia.Brush>("SystemFillColorCriticalBrush")));
            return column;
        }
        // A pending send always shows 'Sending…'. A column without words shows the time as a
        // caption, for example an image-only message; a column with words already has its time
        // inside the face.
        string? caption = message.IsPending ? "Sending…" : words is null ? time : null;
        if (caption is not null)
            column.Children.Add(new TextBlock
            {
                Text = caption,
                FontSize = Type.Caption2.Size,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 3, 2, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res<WinMedia.Brush>("HQLabel2Brush"),
            });
        return column;
    }

    /// <summary>
    /// Avatar-and-name header for a reply from a named sender. The avatar uses the bot's model when
    /// the lists hub knows the profile; otherwise the profile string becomes its display name.
    /// </summary>
    private static FrameworkElement SenderLine(ChatSender sender)
    {
        var row = new Grid { ColumnSpacing = 4.62 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var head = new BotHead
        {
            Width = 15.4, Height = 15.4,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        if (IxdaZo.Features.Bots.ListsHub.Current?.Bots.Bot(sender.Profile)?.Model is { } model)
            head.Bot = model;
        else
            head.DisplayName = sender.Profile;
        AutomationProperties.SetAutomationId(head, "chat.sender.face");
        row.Children.Add(head);
        var name = new TextBlock
        {
            Text = sender.Name,
            FontSize = Type.Footnote.Size,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            MaxLines = 1,
        };
        AutomationProperties.SetAutomationId(name, SenderNameId);
        var pair = GroupRoomChrome.NameColor(sender.ColorHex);
        // High contrast, or a sender colour that gives no pair, falls back to the label brush.
        // Otherwise the second colour of the pair is used on a dark theme and the first on light.
        // Repainting on ActualThemeChanged keeps the name correct when the theme flips without a
        // rebuild.
        void Paint()
        {
            if (ThemeService.SystemHighContrast || pair is not { } colors)
            {
                name.Foreground = Res<WinMedia.Brush>("HQLabelBrush");
                return;
            }
            var color = name.ActualTheme == ElementTheme.Dark ? colors.Item2 : colors.Item1;
            name.Foreground = new WinMedia.SolidColorBrush(
                ColorHelper.FromArgb(255, (byte)color.R, (byte)color.G, (byte)color.B));
        }
        Paint();
        name.ActualThemeChanged += (_, _) => Paint();
        // Scales the avatar to the name's rendered height in steps of 0.77, clamped to 20..28
        // steps. Example: height 16 gives 16 / 0.77 = 20.78, so 21 steps and 16.17. Height 10
        // gives 13 steps, clamped to 20, so 15.4, the starting size. Height 30 gives 39 steps,
        // clamped to 28, so 21.56.
        name.SizeChanged += (_, e) =>
        {
            double size = System.Math.Clamp(System.Math.Ceiling(e.NewSize.Height / 0.77), 20, 28) * 0.77;
            if (head.Width != size) head.Width = head.Height = size;
        };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        return row;
    }

    private static ChatBubbleLane ReplyBubble(FrameworkElement content, bool plain, bool joined, bool last,
        string? time, bool prose, bool table = false, bool tool = false)
    {
        // Padding plus border stays constant. For a normal reply the edge is 0.77, across is 12.32
        // − 0.77 = 11.55 and down is 6.93 − 0.77 = 6.16, matching the user bubble's padding. A
        // plain reply has no border, fill or corners and no horizontal padding. A tool bubble
        // starts from 9.24 across and 6.16 down.
        double edge = plain ? 0 : 0.77;
        double across = (tool ? 9.24 : plain ? 0 : Side) - edge;
        double down = (tool ? 6.16 : 6.93) - edge;
        // The last-row flag given to Face is cleared for plain replies; the table and tool flags
        // go to the lane, not to the face.
        return new ChatBubbleLane(ChatBubbleLane.Face(new Border
        {
            Child = content,
            Padding = new Thickness(across, down, across, down),
            CornerRadius = new CornerRadius(plain ? 0 : ChatBubbles.MessageCorner(ThemeService.State)),
            Background = plain ? null : Res<WinMedia.Brush>("HQReplyFillBrush"),
            BorderBrush = plain ? null : Res<WinMedia.Brush>("HQReplyEdgeBrush"),
            BorderThickness = new Thickness(edge),
        }, false, last && !plain, time, prose), false, joined, table, tool);
    }

    /// <summary>The latest reply's hover bar: regenerate and a "more" menu.</summary>
    private FrameworkElement ReplyActions(MessageItem item, ChatViewModel owner)
    {
        // Local factory for the round icon buttons; the label serves as both tooltip and
        // accessible name.
        Button Round(string glyph, string label, string id)
        {
            var button = new Button
            {
                Content = new FontIcon { Glyph = glyph, FontSize = 14 },
                Width = 32, Height = 32,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(16),
                Background = null,
                BorderThickness = new Thickness(0),
                Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
            };
            AutomationName(button, label);
            AutomationId(button, id);
            ToolTipService.SetToolTip(button, label);
            return button;
        }
        var regenerate = Round("\uE72C", "Regenerate", "chat.regenerate-reply");
        regenerate.Click += (_, _) => IxdaZo.Pages.ChatPage.Current?.ConfirmRegenerateAsync();
        var more = Round("\uE712", "More", "chat.reply-more");
        var menu = new MenuFlyout();
        // The items are rebuilt every time the menu opens, so their enabled state reflects
        // owner.Busy at that moment rather than when the row was drawn.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var row in ChatActionRules.ReplyMore(owner.Busy, false))
            {
                var entry = new MenuFlyoutItem { Text = row.Title, IsEnabled = !row.Disabled };
                if (row.Subtitle is not null) ToolTipService.SetToolTip(entry, row.Subtitle);
                AutomationId(entry, ChatActionWords.ReplyMoreRowId(row.Id));
                var captured = row.Id;
                entry.Click += (_, _) => Act(item, captured);
                menu.Items.Add(entry);
            }
        };
        more.Flyout = menu;
        // The Tag marks this bar as trailing chrome, which is where BuildAssistantRows places
        // after-prose cards.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(6.32, 2, 0, 6),
            Tag = "chat.reply.actions",
            Children = { regenerate, more },
        };
    }

    /// <summary>
    /// Maps each step kind to an icon glyph; any kind not listed gets the fallback glyph.
    /// </summary>
    private static string Glyph(StepGlyph glyph) => glyph switch
    {
        StepGlyph.File => "\uE8A5",
        StepGlyph.Explore => "\uE8B7",
        StepGlyph.Terminal => "\uE756",
        StepGlyph.Thinking => "\uEA80",
        StepGlyph.Worked => "\uE930",
        StepGlyph.Subagent => "\uE716",
        _ => "\uE713",
    };

    /// <summary>
    /// Collapsible summary of a run of tool steps, keyed by message id plus the row key. IsLine
    /// rows are centred with a smaller title. When a short form exists, the meta text is not shown
    /// and a tooltip carries the title; the accessible name still includes the meta. A closed panel
    /// is a quiet fold.
    /// </summary>
    private FrameworkElement StepLine(MessageItem item, StepsRow s)
    {
        var key = item.Id + "|" + s.Key;
        bool open = Expanded.Contains(key);
        var title = new TextBlock
        {
            Text = s.Title,
            FontSize = s.IsLine ? Type.Footnote.Size : Type.Subhead.Size,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        };
        if (s.Short is not null) ToolTipService.SetToolTip(title, s.Title);
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        FrameworkElement mark = s.Live
            ? new ProgressRing { IsActive = true, Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center }
            : new FontIcon
            {
                Glyph = Glyph(s.Glyph), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
            };
        header.Children.Add(mark);
        header.Children.Add(title);
        if (s.Meta is { } meta && s.Short is null)
            header.Children.Add(new TextBlock
            {
                Text = meta, FontSize = Type.Footnote.Size,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Res<WinMedia.Brush>("TextFillColorTertiaryBrush"),
            });
        header.Children.Add(new FontIcon
        {
            Glyph = open ? "\uE70E" : "\uE70D", FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        });
        var toggle = new Button
        {
            Content = header,
            Background = new WinMedia.SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = s.IsLine ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        };
        AutomationName(toggle, s.Title + (s.Meta is { } spokenMeta ? ", " + spokenMeta : ""));
        toggle.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };
        var panel = new StackPanel
        {
            Margin = new Thickness(6.32, 6, Side, 6),
            Tag = open ? null : QuietFoldTag,
        };
        panel.Children.Add(toggle);
        if (open)
        {
            // The expanded list shows the optional thought text first, then one StepRow per call
            // with no open callback, so a click goes to the session.
            var steps = new StackPanel { Spacing = 2, Margin = new Thickness(6, 4, 0, 4), MaxWidth = Column };
            if (s.Thought is { } thought)
                steps.Children.Add(new TextBlock
                {
                    Text = thought, TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    FontSize = Type.Subhead.Size,
                    Margin = new Thickness(0, 0, 0, 6),
                    Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
                });
            foreach (var call in s.Steps) steps.Children.Add(StepRow(item, call, null));
            panel.Children.Add(steps);
        }
        return panel;
    }

    /// <summary>
    /// Button row for one tool call: an emoji, the step words with an optional code preview, and a
    /// status column.
    /// </summary>
    internal static FrameworkElement StepRow(MessageItem? item, ToolCall call, Action? open = null)
    {
        var line = ToolLines.Line(call);
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = line.Emoji, FontSize = 13, VerticalAlignment = VerticalAlignment.Top });
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = StepWords.Words(call, line),
            FontSize = Type.Subhead.Size,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap,
        });
        if (line.Code is { } code)
        {
            // CodePreview returns the lines to show plus the number left out; the 'more' note
            // appears only when that number is positive.
            var (lines, more) = StepWords.CodePreview(code);
            foreach (var text in lines)
                body.Children.Add(new TextBlock
                {
                    Text = text,
                    FontFamily = Res<WinMedia.FontFamily>("CodeFont"),
                    FontSize = Type.Footnote.Size,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
                });
            if (more > 0)
                body.Children.Add(new TextBlock
                {
                    Text = StepWords.MoreLines(more),
                    FontSize = Type.Caption1.Size,
                    Foreground = Res<WinMedia.Brush>("TextFillColorTertiaryBrush"),
                });
        }
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        bool failed = call.State == ToolState.Failed;
        // A running call shows a spinner and a failed one shows 'Failed' in the critical colour.
        // Otherwise the formatted duration is shown, or empty text when no duration was recorded.
        FrameworkElement status = call.State == ToolState.Running
            ? new ProgressRing { IsActive = true, Width = 12, Height = 12 }
            : new TextBlock
            {
                Text = failed ? "Failed"
                    : call.DurationSeconds is { } seconds ? StepWords.FormatDuration(seconds) : "",
                FontSize = Type.Footnote.Size,
                Foreground = Res<WinMedia.Brush>(failed ? "SystemFillColorCriticalBrush" : "TextFillColorTertiaryBrush"),
            };
        status.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);
        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new WinMedia.SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 5, 6, 5),
            CornerRadius = new CornerRadius(6),
        };
        AutomationName(button, StepWords.Words(call, line));
        // An explicit open callback takes precedence. Otherwise the step request goes through the
        // item's owner session, and with neither the click does nothing.
        button.Click += (_, _) =>
        {
            if (open is not null) { open(); return; }
            if (item?.Owner is { } owner) ChatExtensions.RequestStep(owner.Session, item.Message, call);
        };
        return button;
    }

    /// <summary>
    /// Collapsible summary of files changed by the message's tools. Its automation id is the one
    /// BuildAssistantRows treats as trailing chrome.
    /// </summary>
    private FrameworkElement FilesChanged(MessageItem item, IReadOnlyList<ChangedFile> files)
    {
        var key = item.Id + "|files";
        bool open = Expanded.Contains(key);
        // Header totals are sums over all files. Example: files at +3/−1 and +10/−0 show +13 and
        // −1.
        int added = files.Sum(f => f.Added);
        int removed = files.Sum(f => f.Removed);
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(new FontIcon
        {
            Glyph = Glyph(StepGlyph.File), FontSize = 12,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        });
        header.Children.Add(new TextBlock
        {
            Text = ChangedFiles.Title(files.Count), FontSize = 12.5,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        });
        header.Children.Add(new TextBlock
        {
            Text = $"+{added}", FontSize = 12,
            Foreground = Res<WinMedia.Brush>("SystemFillColorSuccessBrush"),
        });
        header.Children.Add(new TextBlock
        {
            Text = $"−{removed}", FontSize = 12,
            Foreground = Res<WinMedia.Brush>("SystemFillColorCriticalBrush"),
        });
        header.Children.Add(new FontIcon
        {
            Glyph = open ? "\uE70E" : "\uE70D", FontSize = 9,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        });
        var toggle = new Button
        {
            Content = header,
            Background = new WinMedia.SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        toggle.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };
        var panel = new StackPanel
        {
            Margin = new Thickness(6.32, 4, Side, 4),
            Tag = open ? null : QuietFoldTag,
        };
        // Set on the panel itself, because BuildAssistantRows checks the automation id of the
        // top-level row.
        AutomationId(panel, "chat.files-changed");
        panel.Children.Add(toggle);
        if (open)
            foreach (var file in files)
            {
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Margin = new Thickness(12, 2, 0, 2),
                };
                var name = new TextBlock { Text = file.Name, FontSize = 13 };
                ToolTipService.SetToolTip(name, file.Path);
                row.Children.Add(name);
                row.Children.Add(new TextBlock
                {
                    Text = $"+{file.Added}", FontSize = 12,
                    Foreground = Res<WinMedia.Brush>("SystemFillColorSuccessBrush"),
                });
                row.Children.Add(new TextBlock
                {
                    Text = $"−{file.Removed}", FontSize = 12,
                    Foreground = Res<WinMedia.Brush>("SystemFillColorCriticalBrush"),
                });
                // The edit count appears only when a file was edited more than once.
                if (file.Edits > 1)
                    row.Children.Add(new TextBlock
                    {
                        Text = $"{file.Edits} edits", FontSize = 12,
                        Foreground = Res<WinMedia.Brush>("TextFillColorTertiaryBrush"),
                    });
                panel.Children.Add(row);
            }
        return panel;
    }

    /// <summary>
    /// Collapsible reasoning row. Its expansion key uses the reasoning part's index, so the open
    /// state follows the part's position within the message.
    /// </summary>
    private FrameworkElement ThoughtLine(MessageItem item, ThoughtRow t)
    {
        var key = $"{item.Id}|r{t.PartIndex}";
        bool open = Expanded.Contains(key);
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        FrameworkElement mark = t.Live
            ? new ProgressRing { IsActive = true, Width = 12, Height = 12 }
            : new FontIcon
            {
                Glyph = Glyph(StepGlyph.Thinking), FontSize = 12,
                Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
            };
        header.Children.Add(mark);
        header.Children.Add(new TextBlock
        {
            Text = t.Title, FontSize = Type.Footnote.Size,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        });
        header.Children.Add(new FontIcon
        {
            Glyph = open ? "\uE70E" : "\uE70D", FontSize = 9,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        });
        var toggle = new Button
        {
            Content = header,
            Background = new WinMedia.SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        toggle.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };
        var panel = new StackPanel
        {
            Margin = new Thickness(6.32, 4, Side, 4),
            Tag = open ? null : QuietFoldTag,
        };
        panel.Children.Add(toggle);
        if (open)
            panel.Children.Add(new TextBlock
            {
                Text = t.Text, TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                FontSize = Type.Subhead.Size,
                MaxWidth = Column,
                Margin = new Thickness(6, 2, 0, 4),
                Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
            });
        return panel;
    }

    private static FrameworkElement ToolBubble(ToolBubbleRow bubble)
    {
        var column = new StackPanel { Spacing = 4 };
        if (bubble.Earlier > 0)
            column.Children.Add(new TextBlock
            {
                Text = $"{bubble.Earlier} earlier", FontSize = 12,
                Foreground = Res<WinMedia.Brush>("TextFillColorTertiaryBrush"),
            });
        foreach (var line in bubble.Lines.Skip(bubble.Earlier))
        {
            column.Children.Add(new TextBlock
            {
                Text = line.Emoji + " " + line.Text,
                TextWrapping = TextWrapping.Wrap, FontSize = 13,
            });
            if (line.Code is { } code)
                column.Children.Add(new Border
                {
                    Child = new TextBlock
                    {
                        Text = code,
                        FontFamily = Res<WinMedia.FontFamily>("CodeFont"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true,
                        MaxLines = 8,
                    },
                    Padding = new Thickness(8, 6, 8, 6),
                    CornerRadius = new CornerRadius(6),
                    Background = Res<WinMedia.Brush>("SubtleFillColorSecondaryBrush"),
                });
        }
        return column;
    }

    /// <summary>
    /// ErrorCard.Make turns the raw error into a title, a reason and button choices; the bot name
    /// and whether a retry prompt exists shape that wording.
    /// </summary>
    private static FrameworkElement ErrorCardView(MessageItem item, string error)
    {
        string botName = item.Display.Context.BotName;
        var words = ErrorCard.Make(error, botName, item.Display.RetryPrompt != null, item.Message.Timestamp, null);
        var body = new StackPanel { Spacing = 4 };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(new FontIcon
        {
            Glyph = "\uE783", FontSize = 14,
            Foreground = Res<WinMedia.Brush>("SystemFillColorCriticalBrush"),
        });
        var title = new TextBlock
        {
            Text = words.Title,
            FontSize = Type.Headline.Size,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationId(title, "chat.error.title");
        heading.Children.Add(title);
        body.Children.Add(heading);
        body.Children.Add(new TextBlock
        {
            Text = words.Reason,
            FontSize = Type.Subhead.Size,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        });
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Try Again needs three things: the error wording must allow it, a retry prompt must be
        // stored and an owner must exist. The stored prompt is then resent through owner.Retry.
        if (words.Retry && item.Display.RetryPrompt is { } prompt && item.Owner is { } owner)
        {
            var retry = new Button { Content = "Try Again", Style = Res<Style>("AccentButtonStyle") };
            AutomationId(retry, "chat.error.retry");
            retry.Click += (_, _) => owner.Retry(prompt);
            buttons.Children.Add(retry);
        }
        if (words.ChooseModel)
        {
            var choose = new Button { Content = "Choose a Model" };
            AutomationId(choose, "chat.error.choose-model");
            choose.Click += (_, _) => ChooseModelRequested?.Invoke(item.Owner?.Session);
            buttons.Children.Add(choose);
        }
        var details = new Button { Content = "Copy Details" };
        AutomationId(details, "chat.error.details");
        // Copies the raw error string, not the friendly wording shown on the card.
        details.Click += (_, _) => CopyText(error);
        buttons.Children.Add(details);
        body.Children.Add(buttons);
        var card = new Border
        {
            Child = body,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(ThemeService.State.DesktopLook ? 6 : 12),
            Margin = new Thickness(Side, 6, Side, 6),
            MaxWidth = Column,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Res<WinMedia.Brush>("HQPromptCardBrush"),
            BorderBrush = Res<WinMedia.Brush>("HQPromptEdgeBrush"),
            BorderThickness = new Thickness(1),
        };
        AutomationId(card, "chat.error-card");
        return card;
    }

    /// <summary>
    /// Static hook raised by error and fallback cards and by RequestChooseModel; it carries the
    /// session when the item has an owner, else null.
    /// </summary>
    public static event Action<ChatSession?>? ChooseModelRequested;

    public static void RequestChooseModel(ChatSession session) => ChooseModelRequested?.Invoke(session);

    private static FrameworkElement Caption(string text) => new TextBlock
    {
        Text = text,
        FontSize = Type.Caption1.Size,
        Margin = new Thickness(Side, 2, Side, 6),
        Foreground = Res<WinMedia.Brush>("TextFillColorTertiaryBrush"),
    };

    /// <summary>
    /// Shows the row's text with an optional Try Again link. The link resends the stored retry
    /// prompt only when the row allows retry and an owner exists.
    /// </summary>
    private static FrameworkElement StoppedEarly(MessageItem item, StoppedEarlyRow row)
    {
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Margin = new Thickness(Side, 6, Side, 6),
        };
        line.Children.Add(new TextBlock
        {
            Text = row.Text,
            FontSize = Type.Footnote.Size,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
        });
        if (row.Retry && item.Display.RetryPrompt is { } prompt && item.Owner is { } owner)
        {
            var retry = new HyperlinkButton { Content = "Try Again", Padding = new Thickness(4, 0, 4, 0) };
            retry.Click += (_, _) => owner.Retry(prompt);
            line.Children.Add(retry);
        }
        return line;
    }

    /// <summary>
    /// Chips are aligned to the message's side. The user's own chips use the user bubble colours
    /// plus contrast adjustment. The rail's accessible name is a spoken summary of all reactions.
    /// </summary>
    private static FrameworkElement Reactions(MessageItem item, IReadOnlyList<MessageReaction> reactions)
    {
        bool mine = item.Role == Role.User;
        var rail = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = mine ? new Thickness(0, 0, 22.32, 6) : new Thickness(22.32, 0, 0, 6),
        };
        foreach (var chip in MessageReactions.Chips(reactions))
        {
            var text = new TextBlock
            {
                Text = chip.Count > 1 ? $"{chip.Emoji} {chip.Count}" : chip.Emoji, FontSize = 12,
                Foreground = Res<WinMedia.Brush>(chip.Mine ? "HQMeTextBrush" : "HQLabel2Brush"),
            };
            if (chip.Mine) ThemeService.ContrastWords(text);
            rail.Children.Add(new Border
            {
                Child = text,
                Padding = new Thickness(8, 2, 8, 2),
                CornerRadius = new CornerRadius(10),
                Background = Res<WinMedia.Brush>(chip.Mine ? "HQMeBubbleBrush" : "HQBotBubbleBrush"),
                BorderBrush = Res<WinMedia.Brush>("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
            });
        }
        AutomationName(rail, MessageReactions.Spoken(reactions, item.Display.Context.BotName));
        return rail;
    }

    private void OnContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        var flyout = BuildMenu();
        if (flyout is null) return;
        // Opens at the pointer when the event carries a position, otherwise at the row; marking
        // the event handled stops it from reaching ancestors.
        if (args.TryGetPosition(this, out var point)) flyout.ShowAt(this, point);
        else flyout.ShowAt(this);
        args.Handled = true;
    }

    /// <summary>Opens the message menu near the top centre of the row.</summary>
    internal MenuFlyout? OpenMenu()
    {
        // For invocation without a pointer; returns null when the row has no menu, that is, with
        // no item or for a system message.
        var flyout = BuildMenu();
        flyout?.ShowAt(this, new Point(ActualWidth / 2, 12));
        return flyout;
    }

    /// <summary>The message's context menu: a header, the handled message
    /// actions, and a reactions submenu.</summary>
    private MenuFlyout? BuildMenu()
    {
        // System messages and empty rows have no menu.
        if (Item is not { } item || item.Role == Role.System) return null;
        var message = item.Message;
        var owner = item.Owner;
        bool reply = item.Role == Role.Assistant;
        bool hidesSteps = ChatDisplaySettings.HidesSteps;
        // Rewind applies only to the user's own messages that the session allows rewinding.
        bool canRewind = owner is not null && !reply && owner.Session.CanRewind(message.Id);
        bool latestReply = owner is not null && reply
                           && ChatActionRules.LatestReplyId(owner.Session.Messages) == message.Id;
        // Null when settings do not hide steps or the reply has none; otherwise true while this
        // reply's steps are still hidden.
        bool? stepsHidden = owner is not null && reply && hidesSteps && ReplyLayout.HasSteps(message)
            ? !owner.Revealed(message.Id) : null;
        // Read-aloud status is computed only for replies with an owner; otherwise it is null.
        var context = new MessageMenuContext(
            message.IsStreaming,
            owner?.Busy ?? false,
            false,
            canRewind,
            latestReply,
            stepsHidden,
            canRewind,
            owner is not null && !reply && ChatSession.IsUndelivered(message),
            owner is not null && reply
                ? ReadAloudFeature.IsReading(owner.Session, message.Id) : null);
        var flyout = new MenuFlyout();

        string author = reply ? item.Display.Context.BotName : "You";
        var stamp = message.LatestTimestamp ?? message.Timestamp;
        // Disabled header naming the author, the bot name or 'You', with the clock; the clock part
        // is empty when the message has no timestamp.
        string header = MessageMenu.Title(author, null, null,
            stamp is { } at ? DayLines.Clock(at) : "");
        flyout.Items.Add(new MenuFlyoutItem { Text = header, IsEnabled = false });
        flyout.Items.Add(new MenuFlyoutSeparator());

        // These are the menu items that Act handles. Without an owner, only copy, share and select
        // are offered.
        var handled = owner is null
            ? new HashSet<MessageMenuItem> { MessageMenuItem.Copy, MessageMenuItem.Share, MessageMenuItem.SelectText }
            : new HashSet<MessageMenuItem>
            {
                MessageMenuItem.Copy, MessageMenuItem.Share, MessageMenuItem.SelectText, MessageMenuItem.Steps,
                MessageMenuItem.Branch, MessageMenuItem.Regenerate, MessageMenuItem.Edit, MessageMenuItem.Rewind,
                MessageMenuItem.ReadAloud, MessageMenuItem.Retry, MessageMenuItem.Delete,
            };
        // Tiles come before list rows, and anything outside the handled set is dropped.
        foreach (var row in MessageMenu.Tiles(reply, context).Concat(MessageMenu.Rows(reply, context)).Where(r => handled.Contains(r.Id)))
        {
            var entry = new MenuFlyoutItem { Text = row.Title, IsEnabled = !row.Disabled };
            // The automation id is the lowercased enum name, for example 'message-menu.copy'.
            AutomationId(entry, $"message-menu.{row.Id.ToString().ToLowerInvariant()}");
            if (row.Subtitle is not null) ToolTipService.SetToolTip(entry, row.Subtitle);

            entry.Icon = new FontIcon { Glyph = row.Id switch
            {
                MessageMenuItem.Copy => "\uE8C8",
                MessageMenuItem.Share => "\uE72D",
                MessageMenuItem.SelectText => "\uE8E3",
                MessageMenuItem.Branch => "\uE70F",
                MessageMenuItem.Regenerate => "\uE72C",
                MessageMenuItem.Edit => "\uE8AB",
                MessageMenuItem.Rewind => "\uE7A7",
                MessageMenuItem.Retry => "\uE72C",
                MessageMenuItem.Delete => "\uE74D",
                MessageMenuItem.ReadAloud => context.Reading == true ? "\uE71A" : "\uE767",
                _ => "\uE8FD",
            } };
            var captured = row.Id;
            entry.Click += (_, _) => Act(item, captured);
            flyout.Items.Add(entry);
        }

        // Reactions are offered only for a finished, delivered message with an owner, and only
        // when reactions are enabled in settings.
        if (owner is not null
            && ChatDisplaySettings.Reactions
            && !message.IsStreaming && !message.IsPending
            && message.Error is null)
        {
            var react = new MenuFlyoutSubItem
            {
                Text = "React",
                Icon = new FontIcon { Glyph = "\uE76E" },
            };
            // The user's current reaction, if any, appears checked; only the first reaction marked
            // as the user's is considered, so at most one emoji is checked.
            string? mine = message.Reactions?.FirstOrDefault(r => r.IsMine)?.Emoji;
            foreach (var emoji in MessageReactions.Quick)
            {
                var chip = new ToggleMenuFlyoutItem
                {
                    Text = $"{emoji}  {MessageReactions.Name(emoji)}",
                    IsChecked = emoji == mine,
                };
                chip.Click += async (_, _) =>
                {
                    // A gateway failure is caught and dropped, so a failed reaction leaves the row
                    // unchanged and raises nothing.
                    try { await owner.Session.ReactAsync(message.Id, emoji, default); }
                    catch (GatewayException) { }
                };
                react.Items.Add(chip);
            }
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(react);
        }
        return flyout;
    }

    /// <summary>
    /// Copy joins the raw text parts with newlines, while Share and Select use
    /// ReadableText.Of(message.Text) instead.
    /// </summary>
    private void Act(MessageItem item, MessageMenuItem id)
    {
        var message = item.Message;
        switch (id)
        {
            case MessageMenuItem.Copy:
                CopyText(string.Join("\n", message.Parts.OfType<TextPart>().Select(p => p.Text)));
                break;
            case MessageMenuItem.Share:
                ShareText(ReadableText.Of(message.Text),
                          item.Role == Role.User ? "Your message" : item.Display.Context.BotName);
                break;
            case MessageMenuItem.SelectText:
                SelectTextAsync(ReadableText.Of(message.Text));
                break;
            case MessageMenuItem.Steps:
                item.Owner?.ToggleSteps(message.Id);
                break;
            case MessageMenuItem.ReadAloud:
                if (item.Owner is { } tts)
                    ReadAloudFeature.Toggle(tts.Session, message.Id);
                break;
            case MessageMenuItem.Branch or MessageMenuItem.Regenerate or MessageMenuItem.Edit or MessageMenuItem.Rewind:
                // Forwarded by message id to the current chat page; with no current page nothing
                // happens.
                IxdaZo.Pages.ChatPage.Current?.PerformMessageAction(id, message.Id);
                break;
            case MessageMenuItem.Retry or MessageMenuItem.Delete:
                // Retry and discard of an undelivered message act on the owner's session; without
                // an owner nothing happens.
                if (item.Owner is { } undelivered)
                    UndeliveredActions.Perform(undelivered.Session, id, message.Id);
                break;
        }
    }

    /// <summary>Shows the message's full text in a selectable, read-only
    /// text box inside a dialog.</summary>
    private async System.Threading.Tasks.Task SelectTextAsync(string text)
    {
        // A XamlRoot is needed to host the dialog, so a row that is not attached does nothing.
        // Focus and select-all wait for the box's Loaded event, when it is in the tree.
        if (XamlRoot is null) return;
        var box = new TextBox {
            AcceptsReturn = true, Text = text, IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap, MinWidth = 420, MaxHeight = 480,
            BorderThickness = new Thickness(0),
        };
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        var dialog = new ContentDialog
        {
            Title = "Select Text",
            Content = box,
            CloseButtonText = "Done",
            XamlRoot = XamlRoot,
            DefaultButton = ContentDialogButton.Close,
        };
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        await SafeDialog.ShowAsync(XamlRoot, dialog);
    }

    /// <summary>
    /// Clipboard write through SafeClipboard's try method; used by the menu and by the error card's
    /// Copy Details.
    /// </summary>
    internal static void CopyText(string text) => SafeClipboard.TrySetText(text);

    /// <summary>
    /// Hands text to the system share sheet for the main window; without a
    /// window the text goes to the clipboard instead.
    /// </summary>
    internal static void ShareText(string text, string title)
    {
        // The handler removes itself after the first request, so repeated shares do not stack
        // handlers on the window's manager; title and text are captured per call.
        if (App.Window is not { } win) { CopyText(text); return; }
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(win);
        void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs e)
        {
            e.Request.Data.Properties.Title = title;
            e.Request.Data.SetText(text);
            sender.DataRequested -= OnDataRequested;
        }
        DataTransferManagerInterop.GetForWindow(hwnd).DataRequested += OnDataRequested;
        DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
    }

    /// <summary>Rows that render as bubbles.</summary>
    internal static bool IsBubbleRow(ReplyRow row) => row is WordsRow or ToolBubbleRow;

    /// <summary>
    /// Turns one assistant message into row elements: optional cron header, ReplyLayout rows mapped
    /// to bubbles, step lines, cards and captions, then the files summary, a placeholder spinner
    /// and the action bar.
    /// </summary>
    private IEnumerable<FrameworkElement> ReplyRows(MessageItem item)
    {
        var message = item.Message;
        var context = item.Display.Context;
        var sender = item.Display.ShowsSender ? message.Sender : null;
        // A finished cron delivery gets a header line naming the bot and the job, and its first
        // text part is replaced by the delivery body. ReferenceEquals limits the swap to that
        // exact part.
        if (!message.IsStreaming
            && message.Parts.OfType<TextPart>().FirstOrDefault() is { } first
            && CronDeliveries.Parse(first.Text) is { } delivery)
        {
            yield return new TextBlock
            {
                Text = CronDeliveries.Header(context.BotName, delivery.Job),
                FontSize = Type.Footnote.Size,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(Side, 6, Side, 0),
                Foreground = Res<WinMedia.Brush>("TextFillColorSecondaryBrush"),
            };
            message = message with
            {
                Parts = [.. message.Parts.Select(p => ReferenceEquals(p, first) ? new TextPart(delivery.Body) : p)]
            };
        }
        // A finished draft/ask message whose prose is only the ready
        // boilerplate drops its text.
        if (!message.IsStreaming
            && message.Tools.Any(t => Taltedex.Core.Drafts.DraftCards.IsDraftTool(t.Name) || Taltedex.Core.Asks.AskCards.IsAskTool(t.Name)))
        {
            // Applies the same boilerplate test as BuildAssistantRows, here based only on which
            // tool kinds are present and not on whether their cards rendered.
            var prose = string.Join("\n", message.Parts.OfType<TextPart>().Select(p => p.Text)
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (message.Tools.Any(t => Taltedex.Core.Drafts.DraftCards.IsDraftTool(t.Name)) && Taltedex.Core.Drafts.DraftCards.IsReadyBoilerplate(prose)
                || message.Tools.Any(t => Taltedex.Core.Asks.AskCards.IsAskTool(t.Name)) && Taltedex.Core.Asks.AskCards.IsReadyBoilerplate(prose))
                message = message with { Parts = [.. message.Parts.Where(p => p is not TextPart)] };
        }

        // ReplyLayout turns the parts into typed rows. The scan below records the last bubble row,
        // because only that row can end the run and carry the time.
        var rows = ReplyLayout.Build(message, context);
        int lastBubble = -1;
        for (int i = rows.Count - 1; i >= 0; i--)
            if (IsBubbleRow(rows[i])) { lastBubble = i; break; }
        var stamp = message.LatestTimestamp ?? message.Timestamp;
        string? time = stamp is { } stampValue ? DayLines.Clock(stampValue) : null;

        for (int i = 0; i < rows.Count; i++)
        {
            // The first row inherits the run's join state; each later row joins when the row above
            // it was a bubble.
            bool last = i == lastBubble && item.Display.Run.Ends;
            bool joined = i == 0 ? item.Display.Run.JoinedAbove : IsBubbleRow(rows[i - 1]);
            switch (rows[i])
            {
                case WordsRow words:
                {
                    var body = new StackPanel();
                    bool plain = ThemeService.State.AppliedPlainReplies;
                    bool afterTool = i == 0 ? item.Display.ClockFromToolAbove : rows[i - 1] is ToolBubbleRow;
                    // Time is shown only on the last bubble of a finished message, and only when
                    // the display asks for it or the row directly follows a tool bubble.
                    string? shown = last && !message.IsStreaming && (item.Display.ShowTime || afterTool) ? time : null;
                    // Plain replies render the time inside the words; bubbled replies pass it to
                    // the face instead.
                    ReplyWords.Render(words.Text, body, plain ? shown : null,
                        LinkChips.Shows(false, message.IsStreaming), (item.Owner, message.Id));
                    _findable.Add(body);
                    double inset = plain ? 0 : Side;
                    if (last && shown is null && time is not null && !message.IsStreaming)
                        AutomationProperties.SetHelpText(body, time);
                    // Example: with a table in a non-plain reply, the inset is 12.32, so the other
                    // children are capped at 560.56 − 24.64 = 535.92, and stretched ones become
                    // left-aligned.
                    bool table = body.Children.OfType<FrameworkElement>()
                        .Any(e => Equals(e.Tag, "chat.markdown.inline-table"));
                    if (table)
                        foreach (var child in body.Children.OfType<FrameworkElement>()
                                     .Where(e => !Equals(e.Tag, "chat.markdown.inline-table")))
                        {
                            child.MaxWidth = System.Math.Min(child.MaxWidth, Column - 2 * inset);
                            if (child.HorizontalAlignment == HorizontalAlignment.Stretch)
                                child.HorizontalAlignment = HorizontalAlignment.Left;
                        }
                    FrameworkElement content = body;
                    if (sender is not null)
                    {
                        var named = new StackPanel { Spacing = 1.54 };
                        named.Children.Add(SenderLine(sender));
                        named.Children.Add(body);
                        content = named;
                    }
                    // The sender header appears on the first words row only.
                    sender = null;
                    // The prose flag is set when the rendered words end in a rich text block.
                    yield return ReplyBubble(content, plain, joined, last, plain ? null : shown,
                        body.Children.LastOrDefault() is RichTextBlock, table);
                    break;
                }
                case StepsRow steps:
                    yield return StepLine(item, steps);
                    break;
                case ThoughtRow thought:
                    yield return ThoughtLine(item, thought);
                    break;
                case ToolBubbleRow tools:
                {
                    // Tool bubbles are also plain in desktop look; their prose flag is true when
                    // the last line has no code.
                    bool plainTools = ThemeService.State.AppliedPlainReplies || ThemeService.State.DesktopLook;
                    yield return ReplyBubble(ToolBubble(tools), plainTools, joined, last, last ? time : null,
                        tools.Lines.LastOrDefault()?.Code is null, false, true);
                    break;
                }
                case CardRow card:
                {
                    // A registered tool renderer takes the row. Otherwise the call is shown as a
                    // one-step summary line, which is live only while the call runs and the
                    // message is streaming.
                    if (ChatExtensions.ToolRenderers.TryGetValue(card.Call.Name, out var toolRenderer)
                        && toolRenderer(card.Call, message) is FrameworkElement rendered)
                    {
                        yield return rendered;
                        break;
                    }
                    bool live = card.Call.State == ToolState.Running && message.IsStreaming;
                    var summary = RunSummary.Summarize([card.Call], live);
                    yield return StepLine(item, new StepsRow(card.Call.Id, [card.Call], summary,
                        RunSummary.GlyphFor(summary), live, null, null, null, false));
                    break;
                }
                case ErrorRow errorRow:
                    yield return ErrorCardView(item, errorRow.Error);
                    break;
                case CaptionRow caption:
                    yield return Caption(caption.Text);
                    break;
                case StoppedEarlyRow stopped:
                    yield return StoppedEarly(item, stopped);
                    break;
                // A part with no registered renderer matches no case and yields nothing.
                case PartRow part when ChatExtensions.PartRenderers.TryGetValue(part.Part.GetType(), out var partRenderer):
                    yield return new Border
                    {
                        Child = partRenderer(part.Part, message),
                        Margin = new Thickness(Side, 4, Side, 4),
                        MaxWidth = Column,
                        HorizontalAlignment = HorizontalAlignment.Left,
                    };
                    break;
            }
        }

        // The files summary appears only after the message has finished.
        if (!message.IsStreaming && ChangedFiles.Derive(message.Tools, null) is { Count: > 0 } files)
            yield return FilesChanged(item, files);
        // A spinner stands in only for a streaming message with no owner and no rows yet.
        if (rows.Count == 0 && message.IsStreaming && item.Owner is null)
            yield return new ProgressRing
            {
                IsActive = true, Width = 16, Height = 16,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(Side, 6, 0, 6),
            };
        // The action bar goes only on the latest reply, after streaming has ended, while its owner
        // is not busy.
        if (!message.IsStreaming && item.Owner is { Busy: false } owner
            && ChatActionRules.LatestReplyId(owner.Session.Messages) == message.Id)
            yield return ReplyActions(item, owner);
    }

    private static void AutomationId(DependencyObject e, string id)
        => AutomationProperties.SetAutomationId(e, id);

    private static void AutomationName(DependencyObject e, string name)
        => AutomationProperties.SetName(e, name);

    /// <summary>
    /// All theme resource lookups in this class go through ThemeBrushes.Res.
    /// </summary>
    private static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}

/*
 * MessageView is a content control that turns one MessageItem into WinUI elements and rebuilds
 * them when the item or the display settings change. Setting Item, a Revision change on the item,
 * a bubble-settings change or a high-contrast flip all lead to Rebuild. Rebuild skips work when
 * the id, revision and look tuple match what is already drawn; otherwise it stacks a day line, a
 * body chosen by role (system line or error card, scheduled-wake chip, user bubble, or reply rows
 * from ReplyLayout) and a reaction strip. Expandable wake, step, thought and changed-file sections
 * keep their open state in one static key set shared by all views, and each toggle calls Redraw to
 * force a rebuild. A context menu built from MessageMenu rules sends its picks to Act, which uses
 * the clipboard, share, dialog and owner-session helpers at the bottom of the class.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Taltedex.Core.Chat;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Taltedex.Core.Questions;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using IxdaZo.ViewModels;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

using IxdaZo.Features.Voice;
using IxdaZo.Features.Transcript;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using IxdaZo.Shell;
namespace IxdaZo.Controls;

public sealed partial class MessageView : ContentControl
{
    /// <summary>
    /// Side is the horizontal inset for reply content: bubble padding, row margins and the base for
    /// offsets such as Side - 6 and Side + 10. Column caps the width of expanded detail text, error
    /// cards, part renderers and the non-table children beside a full-width table.
    /// </summary>
    const double Side = 12.32, Column = 560.5600000000001;
    /// <summary>
    /// UserBubbleName becomes the Name of the user's text bubble border, and SenderNameId becomes
    /// the automation id of the sender name in group replies.
    /// </summary>
    public const string UserBubbleName = "chat.user.bubble", SenderNameId = "chat.sender.name";
    /// <summary>
    /// The change callback moves the PropertyChanged subscription from the old item to the new one,
    /// so only the current item can trigger rebuilds through OnItemChanged.
    /// </summary>
    public static readonly DependencyProperty ItemProperty =
        DependencyProperty.Register(nameof(Item), typeof(MessageItem), typeof(MessageView),
            new PropertyMetadata(null, (d, e) =>
            {
                var v = (MessageView)d;
                if (e.OldValue is MessageItem o) o.PropertyChanged -= v.OnItemChanged;
                if (e.NewValue is MessageItem n) n.PropertyChanged += v.OnItemChanged;
                // Setting the drawn revision to -1 defeats Rebuild's early return even when the
                // new item has the same id and revision as the old one.
                v._drawnRevision = -1;
                v.Rebuild();
            }));

    public MessageItem? Item { get => (MessageItem?)GetValue(ItemProperty); set => SetValue(ItemProperty, value); }

    /// <summary>
    /// The ramp is looked up on every access from the current desktop look, so each element gets
    /// the sizes in force when it is built.
    /// </summary>
    static ChatVisualTokens.TypeRamp Type => ChatVisualTokens.Type(ThemeService.State.DesktopLook);

    // ---- Instance state ----

    (bool Desktop, bool Plain, int Corners, bool HighContrast) _drawnLook;
    /// <summary>
    /// _drawnId, _drawnRevision and _drawnLook record what Content currently shows; Rebuild
    /// compares all three against the item and the theme state before doing any work.
    /// </summary>
    string? _drawnId;
    /// <summary>
    /// -1 is the value that Redraw and the Item callback use to force the next Rebuild to run.
    /// </summary>
    int _drawnRevision = -1;
    /// <summary>
    /// Text elements that a find feature can search, filled by UserBubble and by each reply words
    /// row and exposed through FindableText. Rebuild clears the list, so it only ever holds
    /// elements from the latest build; a message drawn whole by a part renderer leaves it empty.
    /// </summary>
    readonly List<FrameworkElement> _findable = new();

    // ---- Shared statics ----

    static readonly HashSet<string> Expanded = [];

    /// <summary>
    /// True for the rows that ReplyRows wraps in ReplyBubble. ReplyRows uses it to find the last
    /// bubble of the reply and to decide whether a row joins the one above it.
    /// </summary>
    internal static bool IsB(ReplyRow row) => row is WordsRow or ToolBubbleRow;

    // ---- Construction ----

    public MessageView()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // The control itself takes no keyboard focus; focus goes to the buttons built inside it.
        IsTabStop = false;
        // Right-click or the keyboard context-menu key opens the per-message menu from BuildMenu.
        ContextRequested += OnContextRequested;
        // Subscriptions to the static settings events are made on Loaded and dropped on Unloaded,
        // so only views in the live tree react to them.
        Loaded += (_, _) =>
        {
            // Unsubscribe first: a Loaded that fires more than once would otherwise
            // stack handlers and rebuild repeatedly each time.
            ChatBubbles.Changed -= OnBubbles;
            ChatBubbles.Changed += OnBubbles;
            // A palette change restyles a bubble only when its high-contrast state differs
            // from the look it was drawn with.
            ThemeService.Changed -= OnPalette;
            ThemeService.Changed += OnPalette;
            // Rebuild on load picks up any setting that changed while the view was unloaded; when
            // nothing changed, the drawn-state check returns at once.
            Rebuild();
        };
        // The events are static and hold their handlers, so removing the handlers here stops an
        // unloaded view from rebuilding on later changes.
        Unloaded += (_, _) => { ChatBubbles.Changed -= OnBubbles; ThemeService.Changed -= OnPalette; };
    }

    void OnPalette()
    {
        if (_drawnLook.HighContrast != ThemeService.SystemHighContrast) Rebuild();
    }

    /// <summary>
    /// Redraw rather than Rebuild, so any bubble change repaints whether or not it shows up in the
    /// look tuple.
    /// </summary>
    void OnBubbles() => Redraw();

    /// <summary>
    /// Only a Revision change triggers a rebuild; every other property the item raises is ignored,
    /// so content updates must bump Revision to reach the screen.
    /// </summary>
    void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MessageItem.Revision)) Rebuild();
    }

    // ---- Layout ----

    public static event Action<MessageView>? Drawn;

    /// <summary>
    /// A read-only view over the list, always reflecting the most recent build.
    /// </summary>
    public IReadOnlyList<FrameworkElement> FindableText => _findable;

    /// <summary>
    /// Rebuilds Content from Item, or returns early when the same id, revision and look were last
    /// drawn.
    /// </summary>
    void Rebuild()
    {
        // With no item the content is cleared; the drawn fields are left alone, since a new Item
        // resets the revision anyway.
        if (Item is not { } item) { Content = null; return; }
        // The look tuple holds the desktop look, plain replies, bubble corners and high contrast;
        // a change in any of them makes the same message draw again.
        var look = (ThemeService.State.DesktopLook, ThemeService.State.AppliedPlainReplies, ThemeService.State.AppliedBubbleCorners, ThemeService.SystemHighContrast);
        if (_drawnId == item.Id && _drawnRevision == item.Revision && _drawnLook == look) return;
        _drawnLook = look;
        _drawnId = item.Id;
        _drawnRevision = item.Revision;
        // Cleared before building, because the text elements of the old build no longer exist on
        // screen.
        _findable.Clear();

        // A message made of a single rich part (media, interactive cards) is drawn whole by
        // its renderer, replacing the bubble rather than the words inside it.
        if (item.Parts is [var only] && only is not (TextPart or ReasoningPart or ToolPart) &&
            ChatExtensions.PartRenderers.TryGetValue(only.GetType(), out var render))
        {
            // On this path no day line or reaction strip is added and Drawn is not raised; the
            // renderer's element is the whole content.
            Content = render(only, item.Message);
            return;
        }

        // A single column for the whole message, capped at 985.6 wide, that every branch below
        // adds to.
        var panel = new StackPanel { MaxWidth = 985.6, HorizontalAlignment = HorizontalAlignment.Stretch };

        // The day divider, when the item carries one, always comes before the message body.
        if (item.Display.DayLabel is { } dayLabel) panel.Children.Add(DayLine(dayLabel));

        switch (item.Role)
        {
            case Role.System:
                // HasError is checked first, so a system message with an error shows the error
                // card and never its note text.
                panel.Children.Add(item.HasError ? ErrorCardView(item, item.Message.Error!)
                                   : SystemLine(item));
                break;
            // Matches only a sender-less user message with exactly one text part that
            // ScheduledWake recognises; when ScheduledWake yields null the pattern fails and the
            // plain Role.User case below handles the message.
            case Role.User when item.Message.Sender is null && item.Parts.Count == 1
                              && item.Parts[0] is TextPart
                              && TimelineNotes.ScheduledWake(item.Text) is var scheduled
                              && scheduled is { } w:
                panel.Children.Add(ScheduledWakeRow(item.Id, w.Title, w.Detail));
                break;
            case Role.User:
                // A voice message draws as its memo bubble; anything else as the user's bubble.
                if (VoiceMemosFeature.TryCreateMemoBubble(item.Message, item.Owner?.Session) is { } memo)
                    panel.Children.Add(new ChatBubbleLane(memo, true, item.Display.Run.JoinedAbove, false));
                else
                    panel.Children.Add(new ChatBubbleLane(UserBubble(item, _findable),
                        true, item.Display.Run.JoinedAbove, false));
                break;
            // Every other role goes through ReplyRows, whose lazy iterator runs here, one row at a
            // time, as each row is added.
            default:
                foreach (var row in ReplyRows(item))
                    panel.Children.Add(row);
                break;
        }

        // Reactions follow the body for every role, system messages included, whenever the list is
        // non-empty.
        if (item.Message.Reactions is { Count: > 0 } reactions)
            panel.Children.Add(Reactions(item, reactions));

        Content = panel;
        // Drawn fires only after Content is set, so listeners see the new tree.
        Drawn?.Invoke(this);
    }

    void Redraw()
    {
        // Callers use this after toggling an Expanded key or on a bubble change, where id,
        // revision and look may all be unchanged.
        _drawnRevision = -1; // force rebuild with new settings
        Rebuild();
    }

    /// <summary>
    /// A centred caption naming the day, with more space above (14) than below (8).
    /// </summary>
    static FrameworkElement DayLine(string label) => new TextBlock
    {
        Text = label, FontSize = Type.Caption1.Size, FontWeight = FontWeights.Normal,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 14, 0, 8),
        Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
    };

    /// <summary>
    /// Draws a system message as a centred note, using TimelineNotes to turn stored notes into
    /// readable sentences.
    /// </summary>
    static FrameworkElement SystemLine(MessageItem item)
    {
        // The stored timeline note reads as a sentence; anything else shows its own text.
        var note = TimelineNotes.Note(item.Text);
        // An empty Border keeps the panel with one child even though nothing is shown.
        if (note.Kind == TimelineNoteKind.Hidden) return new Border(); // day divider names the date
        // The Words kind uses the note's sentence; any other kind that is not Hidden falls back to
        // the raw message text.
        var text = note.Kind == TimelineNoteKind.Words ? note.Text : item.Text;
        return NoteLine(text);
    }

    /// <summary>
    /// Centred, wrapping, selectable footnote text, inset 40 on each side.
    /// </summary>
    static FrameworkElement NoteLine(string text) => new TextBlock
    {
        Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
        HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
        Margin = new Thickness(40, 6, 40, 6), FontSize = Type.Footnote.Size,
        Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
    };

    /// A wake is a moment, not a transaction, but it still carries the reason a closed window
    /// or a missed turn would otherwise hide. The chip names what happened; the reason is the
    /// detail, one click away.
    FrameworkElement ScheduledWakeRow(string messageId, string title, string detail)
    {
        // The suffix gives the wake chip its own key in the shared Expanded set, next to the step,
        // thought and file keys built elsewhere in this class.
        var key = messageId + "|wake";
        // Open state is read only here, at build time; the chevron and the detail card only change
        // after a rebuild.
        var open = Expanded.Contains(key);
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(32, 6, 32, 6), Spacing = 6 };
        var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        chip.Children.Add(new FontIcon { Glyph = "\uE823", FontSize = 12, Foreground = Res<Brush>("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        chip.Children.Add(new TextBlock { Text = title, FontSize = Type.Footnote.Size, Foreground = Res<Brush>("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        chip.Children.Add(new FontIcon { Glyph = open ? "\uE70E" : "\uE70D", FontSize = 10, Foreground = Res<Brush>("TextFillColorTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        var row = new Button
        {
            Content = chip, Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(12),
        };
        AutomationId(row, "chat.scheduled-wake");
        // Remove returns false when the key is absent, in which case it is added, so one line
        // toggles. Redraw is needed because open is read only when the row is built. Because the
        // set is static and keyed by message id, the state survives a rebuild and a view being
        // reused for the same message.
        row.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };
        stack.Children.Add(row);
        // The detail card, at most Column wide, appears under the chip only while the key is in
        // the set.
        if (open)
            stack.Children.Add(new Border
            {
                Child = new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = Type.Footnote.Size, Foreground = Res<Brush>("TextFillColorSecondaryBrush") },
                MaxWidth = Column, Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(8),
                Background = Res<Brush>("HQPromptCardBrush"), BorderBrush = Res<Brush>("HQPromptEdgeBrush"), BorderThickness = new Thickness(1),
            });
        // The stack holds the chip and, when open, the detail under it.
        return stack;
    }

    /// <summary>
    /// Builds the user's right-aligned column: rich part renderers, then the text bubble, then
    /// either an undelivered check line or a small trailing text.
    /// </summary>
    static FrameworkElement UserBubble(MessageItem item, List<FrameworkElement> findable)
    {
        var row = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };

        // Renderers other than plain text (attachments, e.g.).
        foreach (var pt in item.Parts)
        {
            // Text, reasoning and tool parts are left to the text bubble; other parts show only
            // when a renderer is registered for their type, and are otherwise omitted.
            if (pt is TextPart or ReasoningPart or ToolPart) continue;
            if (ChatExtensions.PartRenderers.TryGetValue(pt.GetType(), out var r))
                row.Children.Add(new Border { Child = r(pt, item.Message), HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 0, 4) });
        }
        // When the text is exactly this fixed prompt and an image attachment is present, the text
        // bubble is suppressed so only the image shows.
        bool isImageOnly = item.Text == "What do you see in this image?" &&
                           item.Parts.Any(p => p is AttachmentPart { Attachment.IsImage: true });

        TextBlock? textBlock = null;
        // Whitespace-only text produces no bubble, and textBlock stays null for the rest of the
        // method.
        if (item.Text.Trim().Length > 0 && !isImageOnly)
        {
            textBlock = new TextBlock();
            // The first non-null of the three wins: the stripped thread-context text, then
            // ClarifyLate's bubble words, then the raw text.
            textBlock.Text = ThreadContextNote.Stripped(item.Text) ?? ClarifyLate.BubbleWords(item.Text) ?? item.Text; // an answer's prose, never its wrapper
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.IsTextSelectionEnabled = true;
            textBlock.FontSize = Type.Body.Size;
            textBlock.LineHeight = Type.BodyLine;
            textBlock.FontWeight = new Windows.UI.Text.FontWeight { Weight = Type.Body.Weight };
            textBlock.Foreground = Res<Brush>("HQMeTextBrush");
        }
        if (textBlock != null) findable.Add(textBlock);

        var bubble = item.Message;
        string? meta = null;
        // A clock time for the face only in the non-desktop look, for a settled, error-free
        // message that should show its time and has a timestamp; in the desktop look meta is
        // always null.
        if (!ThemeService.State.DesktopLook && !bubble.IsPending && bubble.Error is null
            && item.Display.ShowTime && bubble.Timestamp is {} ts)
            meta = DayLines.Clock(ts);

        if (textBlock != null)
        {
            // On an accent bubble body words take a contrasting foreground of their own - the
            // accent is a fill, not the page, so the page flip never paints it.
            ThemeService.ContrastWords(textBlock);
            var bubbleBorder = new Border
            {
                Child = textBlock,
                Name = UserBubbleName,
                Padding = new Thickness(Side - .77, 6.16, Side - .77, 6.16),
                CornerRadius = new CornerRadius(ChatBubbles.MessageCorner(ThemeService.State)),
                Background = Res<Brush>("HQMeBubbleBrush"),
                BorderBrush = Res<Brush>("HQMeBorderBrush"),
                BorderThickness = new Thickness(.77),
            };
            // The user's bubble hugs the right edge of its row.
            var face = ChatBubbleLane.Face(bubbleBorder, true, item.Display.Run.Ends, meta, true);
            // Set after Face returns, so the whole face, not only the inner border, sits at the
            // right edge.
            face.HorizontalAlignment = HorizontalAlignment.Right;
            row.Children.Add(face);

            // The row's hover time reads weak on the accent pill, and group runs render no row
            // time at all - so the accessibility sentence carries the send time.
            if (item.Display.Run.Ends && meta == null && !bubble.IsPending && bubble.Error is null && bubble.Timestamp is { } sent && !bubble.IsStreaming)
                AutomationProperties.SetHelpText(textBlock, DayLines.Clock(sent));
        }
        // An error replaces any trailing text with the check line and returns early, so "Sending…"
        // never shows together with an error.
        if (bubble.Error is not null)
        {
            row.Children.Add(UndeliveredActions.CheckLine(item, Res<Brush>("SystemFillColorCriticalBrush")));
            return row;
        }

        // A pending message always shows "Sending…"; otherwise the time appears here only when
        // there is no text bubble to carry it. For example an image-only message, settled, in the
        // non-desktop look shows its clock time under the image.
        var trailText = bubble.IsPending ? "Sending…"
            : textBlock == null ? meta
            : null;
        if (trailText is not null)
        {
            row.Children.Add(new TextBlock { Text = trailText, FontSize = Type.Caption2.Size,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 2, 0),
                TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>("HQLabel2Brush") });
        }

        return row;
    }

    /// <summary>
    /// Builds the group-reply header: a small face in an auto column and the sender's name, trimmed
    /// to one line, in the star column.
    /// </summary>
    static FrameworkElement SenderLine(ChatSender sender)
    {
        var grid = new Grid { ColumnSpacing = 4.62 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var head = new BotHead
        {
            Width = 15.4, Height = 15.4,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
        };
            AutomationProperties.SetAutomationId(head, "chat.sender.face");
        // A profile that maps to a known bot shows that bot's face; any other profile falls back
        // to drawing from the profile as a display name.
        if (ListsHub.Current?.Bots.Bot(sender.Profile)?.Model is { } bot) head.Bot = bot; else head.DisplayName = sender.Profile;
        grid.Children.Add(head);

        var name = new TextBlock
        {
            Text = sender.Name, FontSize = Type.Footnote.Size, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, MaxLines = 1,
        };
            AutomationProperties.SetAutomationId(name, SenderNameId);
        // Contrast fixed once per colour; only retinted on a theme flip, never per scroll.
        var pair = Taltedex.Core.Groups.GroupRoomChrome.NameColor(sender.ColorHex);
        void Tint()
        {
            // High contrast always uses the label brush, overriding the sender's own colour.
            if (!ThemeService.SystemHighContrast && pair is { } p)
            {
                // The pair picks its dark or light variant from the name's actual theme, then is
                // made fully opaque.
                var c = name.ActualTheme == ElementTheme.Dark ? p.OnDark : p.OnLight;
                name.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, (byte)c.R, (byte)c.G, (byte)c.B));
            }
            else name.Foreground = Res<Brush>("HQLabelBrush");
        }
        Tint();
        // Retinting on ActualThemeChanged is what keeps the name readable after a light/dark
        // switch without a rebuild.
        name.ActualThemeChanged += (_, _) => Tint();

        // The face follows the name's line height, in steps of the bubble scale.
        name.SizeChanged += (_, e) =>
        {
            // The face size is ceil(height / 0.77) clamped to 20..28, times 0.77. A 17-high name
            // gives 22.08, rounded up to 23, so 17.71; a 12-high name gives 15.58, then 16,
            // clamped to 20, so 15.4, the starting size; a 25-high name clamps to 28, so 21.56.
            var width = Math.Clamp(Math.Ceiling(e.NewSize.Height / .77), 20, 28) * .77;
            // Setting only on change avoids relaunching layout with an equal size on every
            // SizeChanged.
            if (head.Width != width) head.Width = head.Height = width;
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        return grid;
    }


    /// <summary>
    /// Lazily yields the elements of an assistant reply: an optional cron header, one element per
    /// layout row, then changed files, a progress ring and the reply actions when their conditions
    /// hold.
    /// </summary>
    IEnumerable<FrameworkElement> ReplyRows(MessageItem item)
    {
        var m = item.Message;
        var turn = item.Display.Context;
        // The sender is taken only when the display shows it, and is cleared after the first words
        // row so the name heads that row alone.
        var sender = item.Display.ShowsSender ? m.Sender : null;

        // Cron deliveries are recognised only once the message has stopped streaming.
        if (!m.IsStreaming)
        {
            var first = m.Parts.OfType<TextPart>().FirstOrDefault();
            if (first != null && CronDeliveries.Parse(first.Text) is { } delivery)
            {
                // The header names the bot and the job; after it, m is a copy whose first text
                // part holds only the delivered body, and all later rows are built from that copy.
                yield return new TextBlock
                {
                    Text = CronDeliveries.Header(turn.BotName, delivery.Job), FontSize = Type.Footnote.Size, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(Side, 6, Side, 0), Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
                };
                // The header names the job, so the reply shows only the delivered body.
                m = m with { Parts = m.Parts.Select(p => ReferenceEquals(p, first) ? new TextPart(delivery.Body) : p).ToList() };
            }
        }

        // The layout works on the possibly rewritten message, so a cron reply's rows never repeat
        // its wrapper.
        var rows = ReplyLayout.Build(m, turn);
        // The run's last bubble carries the tail and the time.
        int lastWords = -1;
        // Scans back for the last bubble row; with none, lastWords stays -1 and no row counts as
        // last.
        for (int i = rows.Count - 1; i >= 0; i--) if (IsB(rows[i])) { lastWords = i; break; }
        var time = m.Timestamp is { } ts ? DayLines.Clock(ts) : null;
        for (var i = 0; i < rows.Count; i++)
        {
            // A row is last only if it is the final bubble of this message and the run also ends
            // here.
            var last = i == lastWords && item.Display.Run.Ends;
            // The first row inherits the run's join; each later row joins when the row above it
            // was a bubble.
            var joined = i == 0 ? item.Display.Run.JoinedAbove : IsB(rows[i - 1]);
            switch (rows[i])
            {
                case WordsRow words:
                {
                    var panel = new StackPanel();
                    var plain = ThemeService.State.AppliedPlainReplies;
                    // The time goes on the last settled bubble when ShowTime is set, or when a
                    // tool bubble sits directly above (for the first row, ClockFromToolAbove
                    // stands in for that). For example, a non-streaming reply whose last words
                    // follow a tool bubble gets a stamp even with ShowTime off.
                    var stamp = last && !m.IsStreaming && (item.Display.ShowTime || (i == 0 ? item.Display.ClockFromToolAbove : rows[i - 1] is ToolBubbleRow)) ? time : null;
                    // In plain mode the stamp is passed into the rendered words; otherwise it goes
                    // to the bubble face below, so it never appears twice.
                    ReplyWords.Render(words.Text, panel, plain ? stamp : null, Taltedex.Core.Transcripts.LinkChips.Shows(false, m.IsStreaming), (item.Owner, m.Id));
                    _findable.Add(panel);
                    // The inset that bubble padding adds: 0 in plain mode and Side otherwise.
                    var inline = plain ? 0.0 : Side;
                    // When the time exists but was not stamped, it is attached as help text so
                    // screen readers still hear it.
                    if (last && stamp == null && time != null && !m.IsStreaming)
                        AutomationProperties.SetHelpText(panel, time);
                    // A child tagged as an inline table marks the row as holding a full-width
                    // table.
                    var fullWidthTable = panel.Children.OfType<FrameworkElement>().Any(e => Equals(e.Tag, "chat.markdown.inline-table"));
                    if (fullWidthTable)
                    {
                        foreach (var child in panel.Children.OfType<FrameworkElement>().Where(e => !Equals(e.Tag, "chat.markdown.inline-table")))
                        {
                            // Non-table children are capped to the column minus both insets,
                            // 560.56 - 24.64 = 535.92 in a bubble or 560.56 in plain mode, and
                            // stretched ones go left, so prose stays column width while the table
                            // spans the row.
                            child.MaxWidth = Math.Min(child.MaxWidth, Column - 2 * inline);
                            if (child.HorizontalAlignment == HorizontalAlignment.Stretch)
                                child.HorizontalAlignment = HorizontalAlignment.Left;
                        }
                    }
                    // A group reply names its sender above its first words only.
                    FrameworkElement words_face = sender != null
                        ? new StackPanel { Spacing = 1.54, Children = { SenderLine(sender), panel } }
                        : panel;
                    // The iterator keeps this local between rows, so clearing it here stops later
                    // words rows from repeating the sender line.
                    sender = null;
                    // prose is true when the rendered words end in a RichTextBlock.
                    yield return ReplyBubble(words_face, plain: plain, joined, last,
                        plain ? null : stamp, prose: panel.Children.LastOrDefault() is RichTextBlock, table: fullWidthTable);
                    break;
                }

                case StepsRow steps:
                    yield return StepLine(item, steps);
                    break;

                case ThoughtRow thought:
                    yield return ThoughtLine(item, thought);
                    break;

                case ToolBubbleRow bubble:
                {
                    // Tool bubbles are drawn without a fill in plain-replies mode and also in the
                    // desktop look.
                    var toned = ThemeService.State.AppliedPlainReplies || ThemeService.State.DesktopLook;
                    // Only the last bubble carries the time, and prose is true when the last line
                    // has no code block.
                    yield return ReplyBubble(ToolBubble(bubble), plain: toned, joined, last, last ? time : null, bubble.Lines.LastOrDefault()?.Code == null, table: false, tool: true);
                    break;
                }

                case CardRow cardRow:
                    // A tool with its own card renders it; any other falls back to a step line.
                    if (ChatExtensions.ToolRenderers.TryGetValue(cardRow.Call.Name, out var card)
                        && card(cardRow.Call, m) is FrameworkElement shown)
                    {
                        yield return shown;
                        break;
                    }
                    // The call counts as live only while it is running and the message is still
                    // streaming.
                    var title = RunSummary.Summarize([cardRow.Call], cardRow.Call.State == ToolState.Running && m.IsStreaming);
                    // A one-call StepsRow is made up on the spot so the fallback shares StepLine's
                    // look and its expand key.
                    yield return StepLine(item, new StepsRow(cardRow.Call.Id, [cardRow.Call], title, RunSummary.GlyphFor(title), cardRow.Call.State == ToolState.Running && m.IsStreaming));
                    break;

                case ErrorRow errorRow:
                    yield return ErrorCardView(item, errorRow.Error);
                    break;

                case CaptionRow captionRow:
                    yield return Caption(captionRow.Text);
                    break;

                case StoppedEarlyRow stopped:
                    yield return StoppedEarly(item, stopped);
                    break;
                case PartRow extra:
                    // A part with no registered renderer yields nothing for its row.
                    if (ChatExtensions.PartRenderers.TryGetValue(extra.Part.GetType(), out var pr))
                        yield return new Border { Child = pr(extra.Part, m), Margin = new Thickness(Side, 4, Side, 4), MaxWidth = Column, HorizontalAlignment = HorizontalAlignment.Left };
                    break;
            }
        }

        // Changed files are derived from the tool calls and shown only after streaming ends and
        // only when there is at least one.
        if (!m.IsStreaming && Taltedex.Core.Transcripts.ChangedFiles.Derive(m.Tools) is { Count: > 0 } changed)
            yield return FilesChanged(item, changed);

        // A spinner fills the gap while a streaming message has no rows yet and no owner.
        if (rows.Count == 0 && m.IsStreaming && item.Owner == null)
            yield return new ProgressRing { IsActive = true, Width = 16, Height = 16,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(Side, 6, 0, 6) };

        // Actions appear only under the newest reply of an owner that is not busy, and only once
        // streaming has stopped.
        if (!m.IsStreaming && item.Owner is { } ro && !ro.Busy && ChatActionRules.LatestReplyId(ro.Session.Messages) == m.Id)
            yield return ReplyActions(item, ro);
    }

    /// <summary>
    /// Wraps reply content in a bordered frame, or a borderless one in plain mode, then in a
    /// ChatBubbleLane that places it on the reply side.
    /// </summary>
    static ChatBubbleLane ReplyBubble(FrameworkElement content, bool plain, bool joined, bool last, string? time, bool prose, bool table = false, bool tool = false)
    {
        // The border eats into the padding, so bordered and plain content line up.
        var border = plain ? 0.0 : .77;
        // Worked values: a bordered words bubble gets 12.32 - 0.77 = 11.55 by 6.93 - 0.77 = 6.16,
        // a bordered tool bubble 8.47 by 5.39, and plain words get 0 by 6.93.
        var side = (tool ? 9.24 : plain ? 0 : Side) - border;
        var vert = (tool ? 6.16 : 6.93) - border;
        var frame = new Border
        {
            Child = content, Padding = new Thickness(side, vert, side, vert), CornerRadius = new CornerRadius(plain ? 0 : ChatBubbles.MessageCorner(ThemeService.State)),
            Background = plain ? null : Res<Brush>("HQReplyFillBrush"),
            BorderBrush = plain ? null : Res<Brush>("HQReplyEdgeBrush"),
            BorderThickness = new Thickness(border),
        };
        // The tail is drawn only on the last bubble of a bordered reply; inset follows the table
        // flag.
        return new ChatBubbleLane(ChatBubbleLane.Face(frame, false, last && !plain, time, prose), mine: false, joined, inset: table, tool: tool);
    }

    /// <summary>
    /// Builds a small horizontal row with a regenerate button and a More button whose menu is
    /// filled when it opens.
    /// </summary>
    FrameworkElement ReplyActions(MessageItem item, ChatViewModel owner)
    {
        // Two quiet glyph rounds under the newest reply: regenerate, and a More menu.
        Button Round(string glyph, string label, string id)
        {
            var b = new Button
            {
                Content = new FontIcon { Glyph = glyph, FontSize = 14 },
                Width = 32, Height = 32, Padding = new Thickness(0), CornerRadius = new CornerRadius(16),
                Background = null, BorderThickness = new Thickness(0),
                Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
            };
            AutomationName(b, label);
            AutomationId(b, id);
            ToolTipService.SetToolTip(b, label);
            return b;
        }

        var regen = Round("\uE72C", "Regenerate", "chat.regenerate-reply");
        // Regenerate goes through the current chat page's confirm flow; with no current page the
        // click does nothing.
        regen.Click += (_, _) => { if (ChatPage.Current is { } c) _ = c.ConfirmRegenerateAsync(); };

        var more = Round("\uE712", "More", "chat.reply-more");
        var menu = new MenuFlyout();
        more.Flyout = menu;
        // The menu is cleared and refilled on every opening, so its rows reflect owner.Busy at
        // that moment rather than when the row was built.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var row in ChatActionRules.ReplyMore(owner.Busy, false))
            {
                var mi = new MenuFlyoutItem { Text = row.Title, IsEnabled = !row.Disabled };
                if (row.Subtitle is not null) ToolTipService.SetToolTip(mi, row.Subtitle);
                AutomationId(mi, ChatActionWords.ReplyMoreRowId(row.Id));
                // Each item captures its own row id, and clicks go through the same Act dispatcher
                // as the context menu.
                var id = row.Id; mi.Click += (_, _) => Act(item, id);
                menu.Items.Add(mi);
            }
        };

        // The Side - 6 margin offsets the round buttons toward the reply's text edge.
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { regen, more },
            Margin = new Thickness(Side - 6, 2, 0, 6) };
    }

    // ---- Steps ----

    static string Glyph(StepGlyph g) => g switch
    {
        StepGlyph.Read => "\uE8A5",
        StepGlyph.Changed => "\uE8B7",
        StepGlyph.Ran => "\uE756",
        StepGlyph.Thought => "\uEA80",
        StepGlyph.Searched => "\uE930",
        StepGlyph.Failed => "\uE716",
        _ => "\uE713",
    };

    /// <summary>
    /// Builds a collapsible step group: a header button with a status mark, title, optional meta
    /// and chevron, and, when open, the group's thought and one StepRow per call.
    /// </summary>
    FrameworkElement StepLine(MessageItem item, StepsRow s)
    {
        // The key joins the message id with the row's key, so each step group of each message has
        // its own open state.
        var key = $"{item.Id}|{s.Key}";
        var open = Expanded.Contains(key);
        // A live group shows a spinner; a finished one shows the glyph for its step kind.
        FrameworkElement mark = !s.Live
            ? new FontIcon { Glyph = Glyph(s.Glyph), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                             Foreground = Res<Brush>("TextFillColorSecondaryBrush") }
            : new ProgressRing { IsActive = true, Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };

        // A shortened title keeps the full one in its tooltip; the meta tail shows only
        // beside a full title.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(mark);
        header.Children.Add(new TextBlock
        {
            Text = s.Title, FontSize = s.IsLine ? Type.Footnote.Size : Type.Subhead.Size,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
        });
        // The last child added so far is the title block, which gets the title as its tooltip when
        // a short form exists.
        if (s.Short is not null) ToolTipService.SetToolTip(header.Children[^1], s.Title);
        // Meta is shown only when there is no short form.
        if (s.Meta is { } meta && s.Short == null)
            header.Children.Add(new TextBlock { Text = meta, FontSize = Type.Footnote.Size, VerticalAlignment = VerticalAlignment.Center, Foreground = Res<Brush>("TextFillColorTertiaryBrush") });
        header.Children.Add(new FontIcon { Glyph = open ? "\uE70E" : "\uE70D", FontSize = 9,
                                           VerticalAlignment = VerticalAlignment.Center, Foreground = Res<Brush>("TextFillColorSecondaryBrush") });

        var rowHit = new Button
        {
            Content = header, Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3), HorizontalAlignment = s.IsLine ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(6),
        };
        // The spoken name is the title, followed by ", meta" when there is one.
        AutomationName(rowHit, s.Title + (s.Meta != null ? ", " + s.Meta : ""));
        rowHit.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };

        // Side - 6 = 6.32 plus the button's 6 padding puts the header text at 12.32, lined up with
        // reply text.
        var stack = new StackPanel { Margin = new Thickness(Side - 6, 6, Side, 6) };
        stack.Children.Add(rowHit);

        if (open)
        {
            // Details are capped at Column and indented 6 under the header.
            var detail = new StackPanel { Spacing = 2, Margin = new Thickness(6, 4, 0, 4), MaxWidth = Column };
            if (s.Thought is not null)
                detail.Children.Add(new TextBlock { Text = s.Thought, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
                    FontSize = Type.Subhead.Size, Margin = new Thickness(0, 0, 0, 6), Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
            foreach (var call in s.Steps)
                detail.Children.Add(StepRow(item, call));
            stack.Children.Add(detail);
        }
        return stack;
    }

    /// <summary>
    /// Builds one clickable tool-call row: emoji, words with an optional code preview, and a status
    /// or duration on the right. Other code can pass its own open action.
    /// </summary>
    internal static FrameworkElement StepRow(MessageItem item, ToolCall call, Action? open = null)
    {
        var line = ToolLines.Line(call);
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The emoji column is top-aligned so it stays beside the first line when the words wrap.
        grid.Children.Add(new TextBlock { Text = line.Emoji, FontSize = 13, VerticalAlignment = VerticalAlignment.Top });

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = StepWords.Words(call, line), FontSize = Type.Subhead.Size, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2, TextWrapping = TextWrapping.Wrap,
        });
        if (line.Code is { } code)
        {
            // CodePreview returns the lines to show and how many were left out; a count above 0
            // adds a "more" line.
            var (lines, more) = StepWords.CodePreview(code);
            foreach (var l in lines)
                stack.Children.Add(new TextBlock
                {
                    Text = l, FontFamily = Res<FontFamily>("CodeFont"), FontSize = Type.Footnote.Size,
                    TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
                });
            if (more > 0)
                stack.Children.Add(new TextBlock
                {
                    Text = StepWords.MoreLines(more), FontSize = Type.Caption1.Size, Foreground = Res<Brush>("TextFillColorTertiaryBrush"),
                });
        }
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        bool failed = call.State == ToolState.Failed;
        // A finished call shows "Failed", its formatted duration, or nothing when no duration is
        // known; a running call shows a spinner.
        FrameworkElement right = call.State != ToolState.Running
            ? new TextBlock { Text = failed ? "Failed" : call.DurationSeconds is double d ? StepWords.FormatDuration(d) : "",
                            FontSize = Type.Footnote.Size,
                              Foreground = Res<Brush>(failed ? "SystemFillColorCriticalBrush" : "TextFillColorTertiaryBrush") }
            : new ProgressRing { IsActive = true, Width = 12, Height = 12 };
        right.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        // The whole row opens the step; a caller may supply its own open action instead.
        var hit = new Button
        {
            Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 5, 6, 5), CornerRadius = new CornerRadius(6),
        };
        AutomationName(hit, StepWords.Words(call, line));
        hit.Click += (_, _) =>
        {
            // A supplied open action replaces the default step request.
            if (open is not null) { open(); return; }
            if (item?.Owner is { } owner) ChatExtensions.RequestStep(owner.Session, item.Message, call);
        };
        return hit;
    }

    // ---- Changed files ----

    FrameworkElement FilesChanged(MessageItem item, IReadOnlyList<ChangedFile> files)
    {
        // The "|files" suffix gives the changed-files list its own open state per message.
        var key = item.Id + "|files";
        var open = Expanded.Contains(key);
        // Totals over all files, shown in the header as +added and −removed.
        var added = files.Sum(f => f.Added);
        var removed = files.Sum(f => f.Removed);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(new FontIcon { Glyph = Glyph(StepGlyph.Read), FontSize = 12,
                                           Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        header.Children.Add(new TextBlock { Text = ChangedFiles.Title(files.Count), FontSize = 12.5,
                                            Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        header.Children.Add(new TextBlock { Text = $"+{added}", FontSize = 12, Foreground = Res<Brush>("SystemFillColorSuccessBrush") });
        header.Children.Add(new TextBlock { Text = $"−{removed}", FontSize = 12, Foreground = Res<Brush>("SystemFillColorCriticalBrush") });
        header.Children.Add(new FontIcon { Glyph = open ? "\uE70E" : "\uE70D", FontSize = 9,
                                           Foreground = Res<Brush>("TextFillColorSecondaryBrush") });

        var hit = new Button
        {
            Content = header, Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3), HorizontalAlignment = HorizontalAlignment.Left,
        };
        hit.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };

        var stack = new StackPanel { Margin = new Thickness(Side - 6, 4, Side, 4) };
        stack.Children.Add(hit);
        if (open)
            foreach (var f in files)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                           Margin = new Thickness(12, 2, 0, 2) };
                var name = new TextBlock { Text = f.Name, FontSize = 13 };
                ToolTipService.SetToolTip(name, f.Path);
                row.Children.Add(name);
                row.Children.Add(new TextBlock { Text = $"+{f.Added}", FontSize = 12, Foreground = Res<Brush>("SystemFillColorSuccessBrush") });
                row.Children.Add(new TextBlock { Text = $"−{f.Removed}", FontSize = 12, Foreground = Res<Brush>("SystemFillColorCriticalBrush") });
                // The edit count is shown only for files edited more than once.
                if (f.Edits > 1)
                    row.Children.Add(new TextBlock { Text = $"{f.Edits} edits", FontSize = 12, Foreground = Res<Brush>("TextFillColorTertiaryBrush") });
                stack.Children.Add(row);
            }
        // The stack holds the header button and, when open, one row per file with its path as the
        // tooltip.
        return stack;
    }

    // ---- Thought ----

    FrameworkElement ThoughtLine(MessageItem item, ThoughtRow t)
    {
        // The key uses the part index with an r prefix, so each reasoning part of a message
        // expands on its own.
        var key = $"{item.Id}|r{t.PartIndex}";
        var open = Expanded.Contains(key);
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // A live thought shows a spinner; a finished one shows the Thought step glyph.
        FrameworkElement mark = !t.Live
            ? new FontIcon { Glyph = Glyph(StepGlyph.Thought), FontSize = 12, Foreground = Res<Brush>("TextFillColorSecondaryBrush") }
            : new ProgressRing { IsActive = true, Width = 12, Height = 12 };
        header.Children.Add(mark);
        header.Children.Add(new TextBlock { Text = t.Title, FontSize = Type.Footnote.Size, Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        header.Children.Add(new FontIcon { Glyph = open ? "\uE70E" : "\uE70D", FontSize = 9,
                                           Foreground = Res<Brush>("TextFillColorSecondaryBrush") });

        var hit = new Button
        {
            Content = header, Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3), HorizontalAlignment = HorizontalAlignment.Left,
        };
        hit.Click += (_, _) => { if (!Expanded.Remove(key)) Expanded.Add(key); Redraw(); };

        var stack = new StackPanel { Margin = new Thickness(Side - 6, 4, Side, 4) };
        stack.Children.Add(hit);
        if (open)
            stack.Children.Add(new TextBlock { Text = t.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
                FontSize = Type.Subhead.Size, MaxWidth = Column, Margin = new Thickness(6, 2, 0, 4),
                Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        return stack;
    }

    /// <summary>
    /// Renders a tool bubble's lines, skipping the first Earlier of them and labelling how many
    /// were hidden.
    /// </summary>
    static FrameworkElement ToolBubble(ToolBubbleRow b)
    {
        var stack = new StackPanel { Spacing = 4 };
        if (b.Earlier > 0)
            stack.Children.Add(new TextBlock { Text = $"{b.Earlier} earlier", FontSize = 12,
                                               Foreground = Res<Brush>("TextFillColorTertiaryBrush") });
        // A long tool run keeps its most recent lines: the freshest work is what a
        // live turn is showing.
        foreach (var l in b.Lines.Skip(b.Earlier))
        {
            stack.Children.Add(new TextBlock { Text = l.Emoji + " " + l.Text, TextWrapping = TextWrapping.Wrap,
                                               FontSize = 13 });
            // Code under a line sits in a tinted box, selectable and cut at 8 lines.
            if (l.Code is { } code)
                stack.Children.Add(new Border
                {
                    Child = new TextBlock { Text = code, FontFamily = Res<FontFamily>("CodeFont"),
                                            FontSize = 12, TextWrapping = TextWrapping.Wrap,
                                            IsTextSelectionEnabled = true, MaxLines = 8 },
                    Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(6),
                    Background = Res<Brush>("SubtleFillColorSecondaryBrush"),
                });
        }
        return stack;
    }

    /// <summary>
    /// Builds an error card: icon and title, reason, and up to three buttons (retry, choose model,
    /// copy details), capped at Column wide.
    /// </summary>
    static FrameworkElement ErrorCardView(MessageItem item, string error)
    {
        var bot = item.Display.Context.BotName;
        // The retry flag passed to ErrorCard.Make says whether a retry prompt exists; Make decides
        // the title, the reason and which actions apply.
        var content = ErrorCard.Make(error, bot, item.Display.RetryPrompt != null, item.Message.Timestamp);

        var stack = new StackPanel { Spacing = 4 };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        title.Children.Add(new FontIcon { Glyph = "\uE783", FontSize = 14,
            Foreground = Res<Brush>("SystemFillColorCriticalBrush") });
        var titleText = new TextBlock { Text = content.Title, FontSize = Type.Headline.Size,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        AutomationId(titleText, "chat.error.title");
        title.Children.Add(titleText);
        stack.Children.Add(title);
        stack.Children.Add(new TextBlock { Text = content.Reason, FontSize = Type.Subhead.Size,
            TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
            Foreground = Res<Brush>("TextFillColorSecondaryBrush") });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0) };
        // Try Again needs the card to allow it, a stored retry prompt and an owner; without any of
        // them no button is shown.
        if (content.Retry && item.Display.RetryPrompt is { } prompt && item.Owner is { } owner)
        {
            var retry = new Button { Content = "Try Again" };
            AutomationId(retry, "chat.error.retry");
            retry.Style = Res<Style>("AccentButtonStyle");
            retry.Click += (_, _) => owner.Retry(prompt);
            actions.Children.Add(retry);
        }

        if (content.ChooseModel)
        {
            var choose = new Button { Content = "Choose a Model" };
            AutomationId(choose, "chat.error.choose-model");
            // The static event receives the owner's session, or null when the item has no owner.
            choose.Click += (_, _) => ChooseModelRequested?.Invoke(item.Owner?.Session);
            actions.Children.Add(choose);
        }

        var details = new Button { Content = "Copy Details" };
        AutomationId(details, "chat.error.details");
        // Copy Details copies the raw error string, not the friendlier reason.
        details.Click += (_, _) => CopyText(error);
        actions.Children.Add(details);
        stack.Children.Add(actions);

        var border = new Border
        {
            Child = stack,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(ThemeService.State.DesktopLook ? 6 : 12),
        };
        border.Margin = new Thickness(Side, 6, Side, 6);
        border.MaxWidth = Column;
        border.HorizontalAlignment = HorizontalAlignment.Left; // a ContentControl item weds to its container's Stretch otherwise
        border.Background = Res<Brush>("HQPromptCardBrush");
        border.BorderBrush = Res<Brush>("HQPromptEdgeBrush");
        border.BorderThickness = new Thickness(1);
        AutomationId(border, "chat.error-card");
        return border;
    }

    /// <summary>
    /// Raised by the error card's button and by RequestChooseModel with the session whose model
    /// should be chosen.
    /// </summary>
    public static event Action<ChatSession>? ChooseModelRequested;
    /// <summary>
    /// Lets other code raise the same request as the error card's button.
    /// </summary>
    public static void RequestChooseModel(ChatSession session) => ChooseModelRequested?.Invoke(session);


    /// <summary>
    /// A small tertiary caption at the reply inset.
    /// </summary>
    static FrameworkElement Caption(string text) => new TextBlock
    {
        Text = text, FontSize = Type.Caption1.Size, Margin = new Thickness(Side, 2, Side, 6),
        Foreground = Res<Brush>("TextFillColorTertiaryBrush"),
    };

    /// <summary>
    /// A one-line notice that the reply stopped early, with an inline Try Again link when the row
    /// allows it and a retry prompt and owner exist.
    /// </summary>
    static FrameworkElement StoppedEarly(MessageItem item, StoppedEarlyRow row)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(Side, 6, Side, 6) };
        stack.Children.Add(new TextBlock { Text = row.Text, FontSize = Type.Footnote.Size,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
        if (row.Retry && item.Display.RetryPrompt is { } prompt && item.Owner is { } owner)
        {
            var retry = new HyperlinkButton { Content = "Try Again", Padding = new Thickness(4, 0, 4, 0) };
            retry.Click += (_, _) => owner.Retry(prompt);
            stack.Children.Add(retry);
        }
        return stack;
    }

    // ---- Reactions ----

    static FrameworkElement Reactions(MessageItem item, IReadOnlyList<MessageReaction> reactions)
    {
        // User messages put their reactions on the right and replies on the left, each inset Side
        // + 10 = 22.32 from its edge.
        var right = item.Role == Role.User;
        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = right ? new Thickness(0, 0, Side + 10, 6) : new Thickness(Side + 10, 0, 0, 6),
        };
        // Chips come from MessageReactions.Chips; the user's own chip takes the user-bubble fill
        // and contrasting text.
        foreach (var chip in MessageReactions.Chips(reactions))
        {
            var word = new TextBlock
            {
                Text = chip.Text, FontSize = 12,
                Foreground = Res<Brush>(chip.Mine ? "HQMeTextBrush" : "HQLabel2Brush"),
            };
            // The same contrast rule as the user bubble, since own chips sit on that fill.
            if (chip.Mine) ThemeService.ContrastWords(word);
            strip.Children.Add(new Border
            {
                Child = word, Padding = new Thickness(8, 2, 8, 2),
                CornerRadius = new CornerRadius(10),
                Background = Res<Brush>(chip.Mine ? "HQMeBubbleBrush" : "HQBotBubbleBrush"),
                BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
            });
        }
        // One phrase for the strip: screen readers otherwise read the raw reaction
        // tokens out loud beside the message they annotate.
        AutomationName(strip, MessageReactions.Spoken(reactions, item.Display.Context.BotName));
        return strip;
    }

    // ---- Context menu ----

    void OnContextRequested(UIElement _, ContextRequestedEventArgs args)
    {
        // When BuildMenu gives null (a system message or no owner) the event is left unhandled, so
        // it can go on to other handlers.
        var menu = BuildMenu();
        if (menu == null) return;
        // A pointer request opens at the pointer; a keyboard request has no position and opens at
        // the control.
        if (args.TryGetPosition(this, out var pt)) menu.ShowAt(this, pt);
        else menu.ShowAt(this);
        args.Handled = true;
    }

    /// Same menu, opened at the row's top centre.
    internal MenuFlyout? OpenMenu()
    {
        // Opens the menu from code, 12 below the top edge and centred; returns null when no menu
        // applies.
        var menu = BuildMenu();
        if (menu == null) return null;
        menu.ShowAt(this, new Point(ActualWidth / 2, 12));
        return menu;
    }

    /// <summary>
    /// Builds the message menu, or returns null for system messages and for items with no owner.
    /// </summary>
    MenuFlyout? BuildMenu()
    {
        // The item and owner are bound once here and captured by every click handler below.
        if (Item is not { Role: not Role.System } item || item.Owner is not { } owner) return null;
        var m = item.Message;
        bool isUser = item.Role == Role.User;
        // hidesSteps feeds the Revealed flag: for a reply whose layout has steps while steps are
        // hidden, the flag is the opposite of the owner's revealed state; otherwise it is null and
        // no reveal row applies.
        bool hidesSteps = ChatDisplaySettings.HidesSteps;
        // Rewind and Edit are offered only for user messages the session can rewind to.
        bool canRewind = isUser && owner.Session.CanRewind(m.Id);
        bool streaming = m.IsStreaming;
        bool busy = owner.Busy;
        bool disconnected = false;
        // The eye reads the rebuilt layout, not the raw part list: a run with none of
        // its own steps derives nothing to hide.
        var ctx = new MessageMenuContext(streaming, busy, disconnected, canRewind,
            Regenerate: !isUser && ChatActionRules.LatestReplyId(owner.Session.Messages) == m.Id,
            Revealed: isUser || !hidesSteps || !ReplyLayout.HasSteps(m) ? null : !owner.Revealed(m.Id),
            CanEdit: canRewind, Undelivered: isUser && ChatSession.IsUndelivered(m), Reading: isUser ? null : ReadAloudFeature.IsReading(owner.Session, m.Id));

        var menu = new MenuFlyout();
        var who = isUser ? "You" : item.Display.Context.BotName;
        // A disabled first row names the author and the clock time, or an empty time when there is
        // no timestamp.
        menu.Items.Add(new MenuFlyoutItem
        {
            Text = MessageMenu.Title(who, null, null, m.Timestamp is { } ts ? DayLines.Clock(ts) : ""),
            IsEnabled = false,
        });
        menu.Items.Add(new MenuFlyoutSeparator());

        // Only rows this view can act on appear.
        var handled = new HashSet<MessageMenuItem>
        {
            MessageMenuItem.Copy, MessageMenuItem.CopyMarkdown, MessageMenuItem.Show, MessageMenuItem.Rewind,
            MessageMenuItem.Regenerate, MessageMenuItem.Details, MessageMenuItem.StepLog, MessageMenuItem.Edit,
            MessageMenuItem.Resend, MessageMenuItem.Dismiss, MessageMenuItem.ReadAloud,
        };
        // Tile entries come before row entries, and any entry this view cannot act on is dropped.
        foreach (var row in MessageMenu.Tiles(!isUser, ctx).Concat(MessageMenu.Rows(!isUser, ctx)).Where(r => handled.Contains(r.Id)))
        {
            var menuItem = new MenuFlyoutItem { Text = row.Title, IsEnabled = !row.Disabled };
            // The automation id is the lower-cased enum name, so CopyMarkdown becomes
            // "message-menu.copymarkdown".
            AutomationId(menuItem, $"message-menu.{row.Id.ToString().ToLowerInvariant()}");
            if (row.Subtitle is not null) ToolTipService.SetToolTip(menuItem, row.Subtitle);
            // Each handled entry gets a fixed icon; Read Aloud swaps its icon while reading is in
            // progress.
            menuItem.Icon = new FontIcon { Glyph = row.Id switch
                {
                    MessageMenuItem.Copy => "\uE8C8",
                    MessageMenuItem.CopyMarkdown => "\uE72D",
                    MessageMenuItem.Show => "\uE8E3",
                    MessageMenuItem.Edit => "\uE70F",
                    MessageMenuItem.Regenerate => "\uE72C",
                    MessageMenuItem.Details => "\uE8AB",
                    MessageMenuItem.Rewind => "\uE7A7",
                    MessageMenuItem.Resend => "\uE72C",
                    MessageMenuItem.Dismiss => "\uE74D",
                    MessageMenuItem.ReadAloud => ctx.Reading == true ? "\uE71A" : "\uE767",
                    _ => "\uE8FD",
                } };
            // Clicks go to Act with the item and this row's id.
            var id = row.Id; menuItem.Click += (_, _) => Act(item, id);
            menu.Items.Add(menuItem);
        }

        // Quick reactions for a settled, delivered message.
        if (ChatDisplaySettings.Reactions && !m.IsStreaming && !m.IsPending && m.Error == null)
        {
            // The user's own reaction, if any, is shown checked in the picker.
            var mine = m.Reactions?.FirstOrDefault(r => r.IsMine)?.Emoji;
            var picker = new MenuFlyoutSubItem { Text = "React", Icon = new FontIcon { Glyph = "\uE76E" } };
            foreach (var emoji in MessageReactions.Quick)
            {
                var option = new ToggleMenuFlyoutItem { Text = emoji + "  " + MessageReactions.Name(emoji), IsChecked = emoji == mine };
                option.Click += async (_, _) =>
                {
                    // A GatewayException from the reaction request is swallowed, so a failed
                    // reaction leaves the menu quiet.
                    try { await owner.Session.ReactAsync(m.Id, emoji); } catch (GatewayException) { }
                };
                picker.Items.Add(option);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(picker);
        }
        return menu;
    }

    /// <summary>
    /// Carries out a menu choice: copy, share, the select-text dialog and read-aloud here; rewind,
    /// regenerate, details and edit on the chat page; step-log toggling and undelivered actions on
    /// the owner's session.
    /// </summary>
    void Act(MessageItem item, MessageMenuItem id)
    {
        var m = item.Message;
        switch (id)
        {
            case MessageMenuItem.Copy:
                // Copy joins only the text parts with newlines; tool and reasoning parts are left
                // out.
                CopyText(string.Join("\n", m.Parts.OfType<TextPart>().Select(p => p.Text)));
                break;
            case MessageMenuItem.CopyMarkdown:
                // The share title is "Your message" for the user and the bot's name for replies.
                ShareText(ReadableText.Of(m.Text), item.Role == Role.User ? "Your message" : item.Display.Context.BotName);
                break;
            case MessageMenuItem.Show:
                _ = SelectTextAsync(ReadableText.Of(m.Text));
                break;
            case MessageMenuItem.Rewind:
            case MessageMenuItem.Regenerate:
            case MessageMenuItem.Details:
            case MessageMenuItem.Edit:
                // These four go through the current chat page and do nothing when there is none.
                ChatPage.Current?.PerformMessageAction(id, m.Id);
                break;
            case MessageMenuItem.StepLog:
                item.Owner?.ToggleSteps(m.Id);
                break;
            case MessageMenuItem.ReadAloud:
                if (item.Owner is { } reading)
                    ReadAloudFeature.Toggle(reading.Session, m.Id);
                break;
            case MessageMenuItem.Resend:
            case MessageMenuItem.Dismiss:
                // Resend and Dismiss both go to UndeliveredActions and need an owner.
                if (item.Owner is { } owner) UndeliveredActions.Perform(owner.Session, id, m.Id);
                break;
        }
    }

    /// A read-only box with the message's readable text, selected when it opens.
    async Task SelectTextAsync(string text)
    {
        // Without a XamlRoot the dialog cannot be shown, so the method returns without doing
        // anything.
        if (XamlRoot == null) return;
        var box = new TextBox
        {
            AcceptsReturn = true,
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MinWidth = 420,
            MaxHeight = 480,
            BorderThickness = new Thickness(0),
        };
        // The box scrolls vertically once its text passes the 480 height cap.
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        var dialog = new ContentDialog
        {
            Title = "Select Text",
            Content = box,
            CloseButtonText = "Done",
            XamlRoot = XamlRoot,
            DefaultButton = ContentDialogButton.Close,
        };
        // Focus and select-all wait for Loaded, when the box is in the dialog's tree.
        box.Loaded += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            box.SelectAll();
        };
        await dialog.ShowAsync();
    }

    // ---- Clipboard ----

    internal static void CopyText(string text)
    {
        // The text is placed in a new DataPackage that replaces the clipboard content.
        var pkg = new DataPackage();
        pkg.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
    }

    /// The system share sheet, text prefilled, with a clipboard fallback if the
    /// window is gone. Every DataRequested includes a Properties.Title.
    internal static void ShareText(string text, string title)
    {
        var win = IxdaZo.App.Window;
        // With no window there is nothing to share from, so the text goes to the clipboard
        // instead.
        if (win == null) { CopyText(text); return; }
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(win);
        var mgr = DataTransferManagerInterop.GetForWindow(hwnd);
        TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
        // The handler fills in the title and text for the request, then removes itself so a later
        // share does not add a second answer.
        handler = (s, e) =>
        {
            e.Request.Data.Properties.Title = title;
            e.Request.Data.SetText(text);
            s.DataRequested -= handler; // one share, one answer
        };
        // The handler is attached before the share UI is shown, so it is there when the request
        // arrives.
        mgr.DataRequested += handler;
        DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
    }

    /// <summary>
    /// Shorthands for automation id, automation name and theme resource lookups used throughout the
    /// class.
    /// </summary>
    static void AutomationId(DependencyObject e, string id) => AutomationProperties.SetAutomationId(e, id);
    static void AutomationName(DependencyObject e, string name) => AutomationProperties.SetName(e, name);
    static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}

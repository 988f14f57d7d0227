/*
 * Turns an assistant tool call into a draft card, and one local Render function rebuilds the
 * card's whole visual tree after every state change. TryBuild parses the call and returns null
 * when it holds no draft. Build keeps several values as captured locals that every click handler
 * shares: the parsed original, the working copy, the Pending, Sent or Skipped state, and two
 * expand flags. Each handler changes those locals and then calls Render, which replaces the card's
 * child. Send and Don't Send report the outcome as chat text through the sendMessage callback.
 */
using Taltedex.Core.Drafts;
using Taltedex.Core.Model;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;

namespace IxdaZo.Features.Drafts;

public static class DraftCardView
{
    /// <summary>
    /// Caps the card width so long bodies wrap instead of stretching across the conversation.
    /// </summary>
    const double MaxCardWidth = 660;
    /// <summary>
    /// A collapsed body shows at most this many lines, and past that the Show All link appears.
    /// </summary>
    const int BodyClampLines = 14;

    /// <summary>
    /// Overload for a fresh card, which starts Waiting with the action buttons showing.
    /// </summary>
    public static UIElement? TryBuild(ToolCall call, Action<string>? sendMessage)
        => TryBuild(call, sendMessage, DraftState.Waiting);

    public static UIElement? TryBuild(
        ToolCall call,
        Action<string>? sendMessage,
        DraftState initialState)
    {
        // A null result here makes TryBuild return null, so calls that are not drafts get no card.
        var draft = DraftCards.Parse(call);
        if (draft is null) return null;
        return Build(draft, sendMessage, initialState);
    }

    static UIElement Build(
        Draft original,
        Action<string>? sendMessage,
        DraftState initialState)
    {
        // original stays unchanged for the Edited comparison and for the skip and send messages,
        // while current is replaced by each confirmed edit.
        var current = original;
        var state = initialState;
        // These flags live outside Render so they survive each rebuild, and Render reads them to
        // pick line limits and link text.
        var bodyExpanded = false;
        var threadExpanded = false;

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(16, 6, 16, 6),
            MaxWidth = MaxCardWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = ThemeBrushes.Get("HQPromptCardBrush"),
            BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"),
            BorderThickness = new Thickness(1),
        };
        // The card Border is created once, so this id stays stable while its contents are rebuilt.
        AutomationProperties.SetAutomationId(card, "draft.card");
        // Render needs card to exist because it assigns card.Child, and local functions declared
        // after the return are still callable here.
        Render();
        return card;

        // Compares only the five editable fields with the parsed original, so an edit that
        // restores every value clears the Edited marker again, and thread context is never
        // compared.
        bool IsEdited() => current.Body != original.Body || current.To != original.To
            || current.Cc != original.Cc || current.Bcc != original.Bcc
            || current.Subject != original.Subject;

        void Render()
        {
            // Computed once per pass so the heading suffix and the footer status agree.
            var edited = IsEdited();
            // A fresh panel each pass, and the old controls and their handlers drop away when
            // card.Child is replaced at the end.
            var stack = new StackPanel { Spacing = 8 };

            // header
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The badge fill follows the state: the disabled fill when Skipped, the green brush
            // when Sent, the accent otherwise. Once sent the glyph is fixed, and before that it
            // depends on the draft's channel name.
            var badge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = ThemeBrushes.Get(state == DraftState.Skipped
                    ? "ControlStrongFillColorDisabledBrush"
                    : state == DraftState.Sent ? "HQGreenBrush" : "AccentFillColorDefaultBrush"),
                Child = new FontIcon
                {
                    Glyph = state == DraftState.Sent ? "\uE73E" : GlyphFor(current),
                    FontSize = 13,
                    Foreground = ThemeBrushes.Get("TextOnAccentFillColorPrimaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            header.Children.Add(badge);
            header.Children.Add(new TextBlock
            {
                Text = DraftCards.Heading(current) + (edited ? " · Edited" : ""),
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            stack.Children.Add(header);

            // labeled fields
            var fields = DraftCards.Fields(current);
            // With no fields the grid is left out entirely instead of adding an empty block.
            if (fields.Count > 0)
            {
                var grid = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                });
                // One Auto-height row per field, with labels left in the default column 0 and
                // values in the star column so they wrap within the remaining width.
                for (var i = 0; i < fields.Count; i++)
                {
                    var field = fields[i];
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var label = new TextBlock
                    {
                        Text = field.Label,
                        FontSize = 13,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    };
                    // People fields go through ShownPeople and may wrap without limit, while other
                    // values are clamped to two lines below.
                    var value = new TextBlock
                    {
                        Text = field.Person ? DraftCards.ShownPeople(field.Value) : field.Value,
                        FontSize = 13,
                        FontWeight = field.Quoted ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true,
                    };
                    if (!field.Person)
                    {
                        value.MaxLines = 2;
                        value.TextTrimming = TextTrimming.CharacterEllipsis;
                    }
                    Grid.SetRow(label, i);
                    Grid.SetRow(value, i);
                    Grid.SetColumn(value, 1);
                    grid.Children.Add(label);
                    grid.Children.Add(value);
                }
                stack.Children.Add(grid);
            }

            // original conversation
            if (current.Thread.Count > 0)
            {
                var thread = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 2, 0, 2) };
                thread.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                thread.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                });
                thread.Children.Add(new Border
                {
                    Width = 2.5,
                    CornerRadius = new CornerRadius(1.25),
                    Background = ThemeBrushes.Get("HQSeparatorBrush"),
                });
                var list = new StackPanel { Spacing = 6 };
                // When collapsed, only the last two messages show. With five messages, Skip gets
                // max(0, 3) = 3 and shows messages four and five, and with one message Skip(0)
                // shows it.
                var visible = threadExpanded
                    ? current.Thread
                    : [.. current.Thread.Skip(Math.Max(0, current.Thread.Count - 2))];
                foreach (var message in visible)
                {
                    var msg = new StackPanel { Spacing = 1 };
                    // Joins sender and time with two spaces and drops empty parts, so a message
                    // with neither gets no meta line.
                    var meta = string.Join("  ", new[] { message.From, message.When }
                        .Where(s => s.Length > 0));
                    if (meta.Length > 0)
                        msg.Children.Add(new TextBlock
                        {
                            Text = meta,
                            FontSize = 11.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                        });
                    // MaxLines 0 removes the limit when expanded, and collapsed messages stop at
                    // four lines with an ellipsis.
                    msg.Children.Add(new TextBlock
                    {
                        Text = message.Text,
                        FontSize = 12.5,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxLines = threadExpanded ? 0 : 4,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                    list.Children.Add(msg);
                }
                // The toggle appears only when expanding could show more: hidden older messages,
                // or a single message longer than 180 characters. Thread[0] is reached only when
                // Count is exactly 1, because the enclosing check needs at least one message and
                // || stops early when there are more.
                if (current.Thread.Count > 1 || current.Thread[0].Text.Length > 180)
                {
                    var toggle = new HyperlinkButton
                    {
                        Content = threadExpanded ? "Hide Conversation" : DraftCards.ThreadTitle(current),
                        Padding = new Thickness(0, 2, 0, 0),
                        FontSize = 12,
                    };
                    // Flips the captured flag and rebuilds, and the rebuild discards this button
                    // along with the rest of the old tree.
                    toggle.Click += (_, _) =>
                    {
                        threadExpanded = !threadExpanded;
                        Render();
                    };
                    list.Children.Add(toggle);
                }
                Grid.SetColumn(list, 1);
                thread.Children.Add(list);
                stack.Children.Add(thread);
            }

            // the reply being composed, with its own divider
            var reply = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 2, 0, 2) };
            reply.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            reply.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            // The reply divider is tinted only while the draft is Pending and uses the separator
            // brush once it is sent or skipped.
            reply.Children.Add(new Border
            {
                Width = 2.5,
                Margin = new Thickness(11, 2, 0, 2),
                CornerRadius = new CornerRadius(1.25),
                Background = ThemeBrushes.Get(state == DraftState.Waiting ? "HQTintBrush" : "HQSeparatorBrush"),
            });
            var right = new StackPanel { Spacing = 4 };
            // A collapsed body clamps to BodyClampLines, and MaxLines 0 removes the limit when
            // expanded.
            var bodyText = new TextBlock
            {
                Text = current.Body,
                FontSize = 14,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                MaxLines = bodyExpanded ? 0 : BodyClampLines,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            right.Children.Add(bodyText);
            // Starts visible only in the expanded state, where it reads Show Less. While collapsed
            // it stays hidden unless the body turns out to be trimmed, so short drafts never show
            // Show All.
            var showAll = new HyperlinkButton
            {
                Content = bodyExpanded ? "Show Less" : "Show All",
                Padding = new Thickness(0),
                FontSize = 12,
                Visibility = bodyExpanded ? Visibility.Visible : Visibility.Collapsed,
            };
            // Whether text is trimmed is known only after layout, so visibility is switched on
            // from this event rather than decided up front, and only in the collapsed state.
            bodyText.IsTextTrimmedChanged += (_, _) =>
            {
                if (!bodyExpanded && bodyText.IsTextTrimmed)
                    showAll.Visibility = Visibility.Visible;
            };
            showAll.Click += (_, _) =>
            {
                bodyExpanded = !bodyExpanded;
                Render();
            };
            right.Children.Add(showAll);
            Grid.SetColumn(right, 1);
            reply.Children.Add(right);
            stack.Children.Add(reply);

            // footer
            var status = DraftCards.StatusText(state, edited);
            // A non-null status replaces the buttons with a read-only status line, and a null
            // status leaves the draft actionable with a divider and buttons.
            if (status is not null)
            {
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                // Sent gets the green brush, and any other state gets the tertiary text brush.
                row.Children.Add(new FontIcon
                {
                    Glyph = state == DraftState.Sent ? "\uE73E" : "\uE738",
                    FontSize = 13,
                    Foreground = ThemeBrushes.Get(state == DraftState.Sent
                        ? "HQGreenBrush" : "TextFillColorTertiaryBrush"),
                });
                row.Children.Add(new TextBlock
                {
                    Text = status,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                });
                stack.Children.Add(row);
            }
            else
            {
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(0, 4, 0, 2),
                    Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush"),
                });
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                var skip = new Button
                {
                    Content = "Don’t Send",
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(14, 6, 14, 6),
                    MinHeight = 34,
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    FontWeight = FontWeights.SemiBold,
                };
                AutomationProperties.SetAutomationId(skip, "draft.skip");
                // The state changes before the callback and rebuild so Render shows the skipped
                // footer. The skip message is built from the original draft, not the edited copy.
                skip.Click += (_, _) =>
                {
                    state = DraftState.Skipped;
                    sendMessage?.Invoke(DraftCards.SkipMessage(original));
                    Render();
                };
                var edit = new Button
                {
                    Content = "Edit",
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(14, 6, 14, 6),
                    MinHeight = 34,
                    FontWeight = FontWeights.SemiBold,
                };
                AutomationProperties.SetAutomationId(edit, "draft.edit");
                edit.Click += async (_, _) =>
                {
                    // Falls back to the main window's root when the card has no XamlRoot, and the
                    // dialog receives null if neither exists.
                    var root = card.XamlRoot ?? App.Window?.Content?.XamlRoot;
                    var result = await DraftEditDialog.ShowAsync(current, root);
                    // A null result means the dialog was dismissed, which leaves current and the
                    // card unchanged.
                    if (result is null) return;
                    // with copies the draft, keeping the thread and other parsed data and
                    // replacing only the five edited fields, which IsEdited then compares against
                    // original.
                    current = current with
                    {
                        To = result.To,
                        Cc = result.Cc,
                        Bcc = result.Bcc,
                        Subject = result.Subject,
                        Body = result.Body,
                    };
                    Render();
                };
                var send = new Button
                {
                    Content = "Send",
                    Style = ThemeBrushes.Res<Microsoft.UI.Xaml.Style>("AccentButtonStyle"),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(16, 6, 16, 6),
                    MinHeight = 34,
                    FontWeight = FontWeights.SemiBold,
                };
                AutomationProperties.SetAutomationId(send, "draft.send");
                // Marks the draft Sent before reporting so the rebuilt card hides the buttons and
                // shows the sent status. The message pairs the original draft with the current,
                // possibly edited, recipients, subject and body.
                send.Click += (_, _) =>
                {
                    state = DraftState.Sent;
                    sendMessage?.Invoke(DraftCards.SendMessage(
                        original, current.Body, current.To, current.Cc, current.Bcc, current.Subject));
                    Render();
                };
                actions.Children.Add(skip);
                actions.Children.Add(edit);
                actions.Children.Add(send);
                stack.Children.Add(actions);
            }

            // Swapping the child is what makes each pass visible, while the outer Border and its
            // settings persist.
            card.Child = stack;
        }
    }

    /// <summary>
    /// Picks an icon by substring match on the lowercased draft name: mail-style names first, then
    /// chat and text-messaging names, and otherwise a default glyph. A name that matches both
    /// groups gets the mail icon because of this order.
    /// </summary>
    static string GlyphFor(Draft draft)
    {
        var name = DraftCards.Name(draft).ToLowerInvariant();
        if (name.Contains("mail") || name.Contains("gmail") || name.Contains("outlook")) return "\uE715";
        if (name.Contains("slack") || name.Contains("telegram") || name.Contains("discord")
            || name.Contains("message") || name.Contains("text") || name.Contains("whatsapp")
            || name.Contains("sms") || name.Contains("signal") || name.Contains("teams")) return "\uE8BD";
        return "\uE70F";
    }
}

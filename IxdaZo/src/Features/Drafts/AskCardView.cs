/*
 * Turns an agent tool call into an interactive question card, or returns null when AskCards.Parse
 * does not recognise the call. Build keeps all of the card's state in local variables captured by
 * the nested Render function. Every tap changes those locals and then calls Render, which rebuilds
 * the whole child tree and swaps it into the same Border. A choice without a reply is sent at
 * once. A choice with a reply opens a review panel with Edit and Send, and "Something else…" opens
 * a free-text box. Each send stores an answer, passes the AskCards text to sendMessage, and
 * re-renders into a locked status view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core.Asks;
using Taltedex.Core.Model;
using Taltedex.Core.Travel;

namespace IxdaZo.Features.Drafts
{
    /// <summary>The "ask" card as a native control: a question card the user answers by
    /// TAPPING one of the agent's choices, which sends that answer back through the
    /// normal send path. A choice that carries a reply shows it for review (and editing)
    /// before it is sent; "Something else…" lets the user type their own answer.
    /// </summary>
    public static class AskCardView
    {
        /// <summary>
        /// Caps the card's width; it is left-aligned, so a wide chat pane leaves empty space on the
        /// right rather than stretching the card.
        /// </summary>
        private const double MaxCardWidth = 660.0;

        /// <summary>Returns the card UI if this call parses as an ask card, else null.</summary>
        public static UIElement? TryBuild(ToolCall call, Action<string> sendMessage)
        {
            // Passes no answer, so the card always starts in its unanswered, prompting state.
            return TryBuild(call, sendMessage, null);
        }

        /// <summary>Overload so a caller that already knows this ask's answer can restore
        /// the locked state.</summary>
        public static UIElement? TryBuild(ToolCall call, Action<string> sendMessage, AskAnswer? initialAnswer)
        {
            var ask = AskCards.Parse(call);
            // A call that does not parse as an ask yields null, so the caller can fall back to
            // another renderer.
            return ask == null ? null : Build(ask, sendMessage, initialAnswer);
        }

        /// <summary>
        /// Each call builds an independent card with its own state. Picked choices, edited replies
        /// and typed drafts are kept only by this instance; building again from the same call
        /// restores only what initialAnswer carries.
        /// </summary>
        private static UIElement Build(AskCard ask, Action<string> sendMessage, AskAnswer? initialAnswer)
        {
            // Once answered, the card locks to a status line instead of prompting again.
            AskAnswer? answer = initialAnswer;
            int? pickedChoice = null;   // of the multiple-choice set, before replying is confirmed
            var editedReplies = new Dictionary<int, string>();   // per-choice, survives a re-render
            bool showingOther = false;
            // Keeps the free-text answer across re-renders, including after Cancel, so reopening
            // "Something else…" shows what was typed before.
            string otherDraft = "";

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
            // Lets UI automation find the card. The choice, link, reply and other-answer controls
            // get similar IDs below.
            AutomationProperties.SetAutomationId(card, "ask.card");

            // Discards and rebuilds every child control from the captured state. Handlers
            // therefore read the values that held when they were created, and each state change
            // must be followed by another Render call to take effect on screen.
            void Render()
            {
                var root = new StackPanel { Spacing = 8 };
                var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // The round badge switches brush and glyph once answered, so an answered card
                // differs from an open one at a glance.
                var dot = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                    Background = ThemeBrushes.Get(answer != null ? "HQGreenBrush" : "AccentFillColorDefaultBrush"),
                };
                dot.Child = new FontIcon
                {
                    Glyph = answer != null ? "\uE73E" : GlyphFor(ask), FontSize = 13,
                    Foreground = ThemeBrushes.Get("TextOnAccentFillColorPrimaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                head.Children.Add(dot);
                string appLabelText = ask.App;
                // Builds the header as the app label followed by the non-empty From, Place and
                // When values. With App empty, Place "Lisbon" and When "Fri", "Lisbon" becomes the
                // label and the header reads "Lisbon · Fri". With everything empty, the fallback
                // text is used.
                var rest = new List<string> { ask.From, ask.Place, ask.When }.Where(s => s.Length > 0).ToList();
                if (appLabelText.Length == 0 && rest.Count > 0) { appLabelText = rest[0]; rest.RemoveAt(0); }
                if (appLabelText.Length == 0) appLabelText = "A question for you";
                string headLine = rest.Count > 0 ? appLabelText + " · " + string.Join(" · ", rest) : appLabelText;
                head.Children.Add(new TextBlock
                {
                    Text = headLine,
                    FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
                });
                root.Children.Add(head);

                // The quote appears only when present. It has a tinted bar in an auto-width
                // column, and its text in the star column wraps to at most six selectable lines.
                if (ask.Quote.Length > 0)
                {
                    var quote = new Grid { ColumnSpacing = 10 };
                    quote.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    quote.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    quote.Children.Add(new Border
                    {
                        Width = 3, CornerRadius = new CornerRadius(1.5),
                        Background = ThemeBrushes.Get("HQTintBrush"), Opacity = 0.65,
                    });
                    var quoteText = new TextBlock
                    {
                        Text = "“" + ask.Quote + "”", FontSize = 13.5, Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                        TextWrapping = TextWrapping.Wrap, MaxLines = 6, TextTrimming = TextTrimming.CharacterEllipsis,
                        IsTextSelectionEnabled = true,
                    };
                    Grid.SetColumn(quoteText, 1);
                    quote.Children.Add(quoteText);
                    root.Children.Add(quote);
                }

                // Each attachment becomes its own outlined pill holding the name, plus " · note"
                // when a note is given.
                if (ask.Attachments.Count > 0)
                {
                    var atts = new StackPanel { Spacing = 4 };
                    foreach (var a in ask.Attachments)
                    {
                        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                        line.Children.Add(new FontIcon { Glyph = "\uE8A5", FontSize = 12, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") });
                        line.Children.Add(new TextBlock
                        {
                            Text = a.Note.Length > 0 ? a.Name + " · " + a.Note : a.Name,
                            FontSize = 12, Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
                        });
                        atts.Children.Add(new Border
                        {
                            Child = line,
                            Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(12),
                            BorderBrush = ThemeBrushes.Get("HQSeparatorBrush"), BorderThickness = new Thickness(1),
                            HorizontalAlignment = HorizontalAlignment.Left,
                        });
                    }
                    root.Children.Add(atts);
                }

                // The link button appears only when TravelCards.IsSafeWebUri accepts the URL, and
                // clicking it goes through TravelUi.OpenSafeLink rather than launching the URI
                // directly.
                if (ask.Link is { } link && TravelCards.IsSafeWebUri(link.Url))
                {
                    var linkButton = new HyperlinkButton { Content = link.Title + " ↗", Padding = new Thickness(0, 2, 0, 2), FontSize = 13.5 };
                    AutomationProperties.SetAutomationId(linkButton, "ask.link");
                    linkButton.Click += (_, _) => Travel.TravelUi.OpenSafeLink(link.Url);
                    root.Children.Add(linkButton);
                }

                root.Children.Add(new TextBlock
                {
                    Text = ask.Question, FontSize = 15, FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });

                // The locked view replaces every control with the AskCards.StatusText line, so no
                // further answer can be given from this card.
                if (answer != null)
                {
                    var stamp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 2, 0, 0) };
                    stamp.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 13, Foreground = ThemeBrushes.Get("HQGreenBrush") });
                    stamp.Children.Add(new TextBlock
                    {
                        Text = AskCards.StatusText(ask, answer),
                        FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap,
                    });
                    root.Children.Add(stamp);
                    // Only a Sent answer carries reply text. It is shown indented under the
                    // status, and only when non-empty.
                    if (answer is AskAnswer.Sent sent && sent.Reply.Length > 0)
                        root.Children.Add(new TextBlock
                        {
                            Text = sent.Reply, FontSize = 13, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 0, 0, 0),
                        });
                }
                else
                {
                    var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
                    // Each choice gets an equal star column, so all choices share one row at equal
                    // width whatever their count.
                    for (int i = 0; i < ask.Choices.Count; i++)
                    {
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        int idx = i;
                        // Highlights the picked choice, or the first choice while nothing is
                        // picked. With three choices and none picked, choice 0 uses the accent
                        // style; after tapping choice 2 (one with a reply), only choice 2 does.
                        bool on = pickedChoice == idx || (pickedChoice == null && idx == 0);
                        var btn = new Button
                        {
                            Content = ask.Choices[idx], HorizontalAlignment = HorizontalAlignment.Stretch,
                            CornerRadius = new CornerRadius(18), MinHeight = 36, FontWeight = FontWeights.SemiBold,
                        };
                        if (on) btn.Style = ThemeBrushes.Res<Style>("AccentButtonStyle");
                        // Automation IDs are 1-based: index 0 becomes "ask.choice.1".
                        AutomationProperties.SetAutomationId(btn, $"ask.choice.{idx + 1}");
                        btn.Click += (_, _) =>
                        {
                            // A choice that has a reply only selects and re-renders, closing any
                            // open free-text box, so the reply can be reviewed first. A choice
                            // without a reply sends at once when AskCards.ChoiceMessage returns
                            // text; when it returns null, the tap does nothing.
                            if (AskCards.Reply(ask, idx) != null) { pickedChoice = idx; showingOther = false; Render(); return; }   // reply present: confirm first
                            if (AskCards.ChoiceMessage(ask, idx) is { } msg)
                            {
                                // The answer records the choice 1-based, matching the automation
                                // IDs, together with the choice's sentence form for the status
                                // line.
                                answer = new AskAnswer.Choice(idx + 1, AskCards.Sentence(ask.Choices[idx]));
                                sendMessage?.Invoke(msg);
                                Render();
                            }
                        };
                        Grid.SetColumn(btn, i);
                        row.Children.Add(btn);
                    }
                    root.Children.Add(row);

                    // The review panel needs a picked choice, a ReplyTo target and a reply for
                    // that choice. Without ReplyTo, tapping a reply-bearing choice only moves the
                    // highlight.
                    if (pickedChoice is { } p && ask.ReplyTo is { } target && AskCards.Reply(ask, p) is { } original)
                    {
                        // Edits are keyed by choice index, so switching between choices keeps each
                        // one's edited text. Because the edited flag compares strings, editing
                        // back to the original text drops the " · Edited" mark.
                        string current = editedReplies.TryGetValue(p, out var ed) ? ed : original;
                        bool edited = current != original;
                        root.Children.Add(new TextBlock
                        {
                            Text = AskCards.ReplyHeading(target) + (edited ? " · Edited" : ""), FontSize = 12, FontWeight = FontWeights.SemiBold,
                            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), Margin = new Thickness(0, 6, 0, 0),
                        });
                        var draft = new Grid { ColumnSpacing = 10 };
                        draft.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        draft.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        draft.Children.Add(new Border { Width = 2.5, CornerRadius = new CornerRadius(1.25), Background = ThemeBrushes.Get("HQTintBrush") });
                        var draftText = new TextBlock { Text = current, FontSize = 14, Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
                        Grid.SetColumn(draftText, 1);
                        draft.Children.Add(draftText);
                        root.Children.Add(draft);
                        root.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 4, 0, 2), Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush") });
                        var send = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
                        var editBtn = new Button { Content = "Edit", CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 6, 14, 6), MinHeight = 34, FontWeight = FontWeights.SemiBold };
                        AutomationProperties.SetAutomationId(editBtn, "ask.reply.edit");
                        editBtn.Click += async (_, _) =>
                        {
                            // Falls back to the main window's XamlRoot while the card is not yet
                            // in the visual tree. With neither available, the dialog returns null
                            // and nothing changes.
                            var xamlRoot = card.XamlRoot ?? App.Window?.Content?.XamlRoot;
                            var newReply = await EditReplyDialogAsync(current, xamlRoot);
                            if (newReply == null) return;
                            // Storing the edit and re-rendering is what gives the Send handler the
                            // new text, since each handler holds the value of current from the
                            // render that created it.
                            editedReplies[p] = newReply;
                            Render();
                        };
                        var sendBtn = new Button { Content = "Send", Style = ThemeBrushes.Res<Style>("AccentButtonStyle"), CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 6, 16, 6), MinHeight = 34, FontWeight = FontWeights.SemiBold };
                        AutomationProperties.SetAutomationId(sendBtn, "ask.reply.send");
                        sendBtn.Click += (_, _) =>
                        {
                            // When AskCards.SendMessage returns null, nothing is sent and the card
                            // stays open.
                            if (AskCards.SendMessage(ask, p, current) is { } msg)
                            {
                                // Records the 1-based choice, its sentence and the final, possibly
                                // edited, reply, which the locked view then shows beneath the
                                // status.
                                answer = new AskAnswer.Sent(p + 1, AskCards.Sentence(ask.Choices[p]), current);
                                sendMessage?.Invoke(msg);
                                Render();
                            }
                        };
                        send.Children.Add(editBtn);
                        send.Children.Add(sendBtn);
                        root.Children.Add(send);
                    }

                    // The free-text box replaces the "Something else…" button while open. The
                    // choice row and any review panel stay visible above it.
                    if (showingOther)
                    {
                        var otherBox = new TextBox { PlaceholderText = "Type your answer…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Text = otherDraft, MaxHeight = 120 };
                        var sendOtherBtn = new Button { Content = "Send", Style = ThemeBrushes.Res<Style>("AccentButtonStyle"), CornerRadius = new CornerRadius(16), IsEnabled = !string.IsNullOrWhiteSpace(otherDraft) };
                        // Updates the draft and the Send button in place without calling Render,
                        // so typing keeps focus and caret in the box.
                        otherBox.TextChanged += (_, _) => { otherDraft = otherBox.Text; sendOtherBtn.IsEnabled = !string.IsNullOrWhiteSpace(otherDraft); };
                        var cancelOtherBtn = new Button { Content = "Cancel", Style = ThemeBrushes.Res<Style>("QuietButtonStyle"), CornerRadius = new CornerRadius(16) };
                        cancelOtherBtn.Click += (_, _) => { showingOther = false; Render(); };
                        sendOtherBtn.Click += (_, _) =>
                        {
                            // Sends the trimmed text. The guard covers a draft that is only
                            // whitespace even though the button is disabled in that case.
                            var text = otherDraft.Trim();
                            if (text.Length == 0) return;
                            answer = new AskAnswer.Other(text);
                            sendMessage?.Invoke(AskCards.OtherMessage(ask, text));
                            Render();
                        };
                        var otherRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
                        otherRow.Children.Add(cancelOtherBtn);
                        otherRow.Children.Add(sendOtherBtn);
                        root.Children.Add(otherBox);
                        root.Children.Add(otherRow);
                    }
                    else
                    {
                        var otherBtn = new Button
                        {
                            Content = "Something else…", Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
                            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                            HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12.5,
                        };
                        AutomationProperties.SetAutomationId(otherBtn, "ask.other");
                        otherBtn.Click += (_, _) => { showingOther = true; Render(); };
                        root.Children.Add(otherBtn);
                    }

                    // The follow-up note is shown only while the card is unanswered.
                    if (ask.Then.Length > 0)
                        root.Children.Add(new TextBlock
                        {
                            Text = ask.Then, FontSize = 12, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap,
                        });
                }

                // Replacing Child drops the previous tree along with the handlers attached to it.
                card.Child = root;
            }

            // The first render shows the locked view straight away when an initial answer was
            // given.
            Render();
            return card;
        }

        /// <summary>Prefilled, focused edit of one reply's text, saved when the dialog's Save
        /// is tapped and discarded on Cancel. Returns null when there is no XamlRoot, the user
        /// cancels, or saves nothing non-whitespace.</summary>
        private static async Task<string?> EditReplyDialogAsync(string currentReply, XamlRoot? xamlRoot)
        {
            // Without a XamlRoot the dialog cannot be shown, so this returns null as if cancelled.
            if (xamlRoot == null) return null;
            var box = new TextBox { Header = "Reply", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Text = currentReply, MinWidth = 420, MinHeight = 140, MaxHeight = 280 };
            ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
            var dialog = new ContentDialog
            {
                Title = "Edit Reply", Content = box,
                PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(currentReply),
            };
            box.TextChanged += (_, e) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(box.Text);
            var result = await SafeDialog.ShowAsync(xamlRoot, dialog);
            // Any result other than Save, such as Cancel or dismissing the dialog, discards the
            // edit.
            if (result != ContentDialogResult.Primary) return null;
            var trimmed = box.Text.Trim();
            // Trims surrounding whitespace from the saved reply.
            return trimmed.Length > 0 ? trimmed : null;
        }

        /// <summary>
        /// Picks the badge glyph from case-insensitive substrings of App. Mail-related names are
        /// checked before messaging names, so an App name containing both gets the mail glyph, and
        /// an empty or unmatched App gets the default glyph.
        /// </summary>
        private static string GlyphFor(AskCard ask)
        {
            string s = ask.App.ToLowerInvariant();
            if (s.Contains("mail") || s.Contains("gmail") || s.Contains("outlook")) return "\uE715";
            if (s.Contains("slack") || s.Contains("telegram") || s.Contains("discord") || s.Contains("message") ||
                s.Contains("text") || s.Contains("whatsapp") || s.Contains("sms") || s.Contains("signal") ||
                s.Contains("teams") || s.Contains("chat")) return "\uE8BD";
            return "\uE897";
        }
    }
}

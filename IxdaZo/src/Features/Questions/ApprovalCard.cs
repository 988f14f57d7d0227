/*
 * Builds a single approval card once, in the constructor, from an ApprovalCardState. It lays out a
 * header, a command block with a position counter and expiry label, any description or expiry
 * note, and a row of answer buttons. Button taps go to the tapped callback as an ApprovalButton.
 * Show All calls showAll and appears only when the command text is clamped. After construction,
 * only the expiry text (SetExpiry) and the opacity (Leave) change. An answer that comes into
 * flight is shown only by a newly built card.
 */
using Taltedex.Core.Questions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;

namespace IxdaZo.Features.Questions;

/// <summary>
/// Expired marks this request, while StackExpired only picks the title. Position and Total show as
/// a counter only when Total is above 1.
/// </summary>
internal sealed record ApprovalCardState(
    ApprovalPrompt Approval,
    int Position,
    int Total,
    bool Expired,
    bool StackExpired,
    string BotName);

/// <summary>
/// One approval request: command, expiry, and the buttons the prompt
/// offers.
/// </summary>
internal sealed class ApprovalCard
{
    /// <summary>
    /// The maximum number of lines the command shows before it is trimmed with an ellipsis.
    /// </summary>
    public const int CommandClampLines = 8;

    /// <summary>
    /// Kept as a field so SetExpiry can rewrite the label after the card is built.
    /// </summary>
    readonly TextBlock _expiry = QuestionUi.Text("", 12,
        "TextFillColorTertiaryBrush");

    public ApprovalCard(
        ApprovalCardState s, string expiry,
        Action<ApprovalButton> tapped, Action showAll)
    {
        State = s;
        var a = s.Approval;

        var stack = new StackPanel();
        stack.Children.Add(QuestionUi.Header(Title(s), "\uE756", s.Expired));

        // Command head: label on the left; position and expiry on the right.
        // The command itself sits in a rounded box below; prose descriptions
        // read as body text.
        var head = new Grid
        {
            Margin = new(0, 10, 0, 0),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new() { Width = new(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
        };
        // The label reads "Command details" when the prompt shows a description instead of the raw
        // command.
        head.Children.Add(QuestionUi.Text(
            a.ShowsDescription ? "Command details" : "Command", 12,
            "TextFillColorSecondaryBrush"));
        var tail = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        // For example, Position 2 with Total 3 shows "2 / 3", and a single request shows no
        // counter.
        if (s.Total > 1)
            tail.Children.Add(QuestionUi.Text(
                $"{s.Position} / {s.Total}", 11, "TextFillColorTertiaryBrush"));
        _expiry.Text = expiry;
        tail.Children.Add(_expiry);
        // The tail sits in the Auto column, so the label takes the remaining star width.
        Grid.SetColumn(tail, 1);
        head.Children.Add(tail);
        stack.Children.Add(head);

        // The card shows either the description or the command, never both. The text is trimmed
        // first, and if it is empty there is no box and no Show All link.
        var body = (a.ShowsDescription ? a.Description : a.Command).Trim();
        if (body.Length > 0)
        {
            var text = new TextBlock
            {
                Text = body,
                TextWrapping = TextWrapping.Wrap,
                // Clamped; Show All appears once the text is trimmed.
                MaxLines = CommandClampLines,
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsTextSelectionEnabled = true,
                FontSize = 12.5,
            };
            // Only a raw command gets the monospace font; prose keeps the default.
            if (!a.ShowsDescription) text.FontFamily = QuestionUi.Mono;
            var inner = new StackPanel { Spacing = 4 };
            inner.Children.Add(text);
            var more = new HyperlinkButton
            {
                Content = "Show All",
                Padding = new(0), FontSize = 12,
                Visibility = Visibility.Collapsed,
            };
            more.Click += (_, _) => showAll();
            // The link starts collapsed and follows IsTextTrimmed, so it appears only when the
            // clamp actually cuts the text.
            text.IsTextTrimmedChanged += (_, _) =>
                more.Visibility = text.IsTextTrimmed
                    ? Visibility.Visible : Visibility.Collapsed;
            inner.Children.Add(more);
            stack.Children.Add(new Border
            {
                Child = inner,
                Padding = new(12), Margin = new(0, 8, 0, 0),
                CornerRadius = new(8),
                Background = QuestionUi.Brush("SubtleFillColorSecondaryBrush"),
            });
        }
        // When the command is shown, a non-empty description is added beneath it as secondary
        // text.
        if (!a.ShowsDescription && a.Description.Trim() is { Length: > 0 } desc)
        {
            var d = QuestionUi.Text(desc, 12,
                "TextFillColorSecondaryBrush");
            d.Margin = new(0, 4, 0, 0);
            stack.Children.Add(d);
        }

        if (s.Expired)
        {
            var name = s.BotName?.Trim();
            // A null or whitespace bot name falls back to "the bot".
            var who = name is { Length: > 0 } ? name : "the bot";
            var gone = QuestionUi.Text(
                $"This request expired. Ask {who} to try again.", 12,
                "TextFillColorSecondaryBrush");
            gone.Margin = new(0, 8, 0, 0);
            stack.Children.Add(gone);
        }

        // Actions: Reject and Run share the row; when both Session and
        // Always are offered they sit under a More menu, otherwise the one
        // offered gets its own button.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 12, 0, 0),
        };
        var buttons = new List<Control>();
        // Builds a capsule button, adds it to both the row and the list that gets disabled later,
        // and routes its click to tapped.
        void Add(ApprovalButton which, string title, bool accent = false,
                   bool plain = false)
        {
            var b = QuestionUi.Capsule(title, accent, plain);
            // Dismiss maps to null, so it never matches Answering and never spins.
            var choice = Choice(which);
            // The tapped button shows a spinner while its answer is in flight.
            if (a.Answering is { } chosen && choice == chosen)
                b.Content = QuestionUi.Spinner();
            b.Click += (_, _) => tapped(which);
            buttons.Add(b);
            row.Children.Add(b);
        }
        // An expired request offers only Dismiss, so none of the answers can be sent.
        if (s.Expired)
        {
            Add(ApprovalButton.Dismiss, "Dismiss", plain: true);
        }
        else
        {
            Add(ApprovalButton.Reject, "Reject", plain: true);
            // The row reads Reject, then More or the single allow button, then Run on the right.
            if (a.AllowSession && a.AllowAlways)
            {
                var flyout = new MenuFlyout
                {
                    Placement = FlyoutPlacementMode.TopEdgeAlignedRight,
                };
                var session = new MenuFlyoutItem { Text = "Allow for This Chat" };
                session.Click += (_, _) => tapped(ApprovalButton.Session);
                var always = new MenuFlyoutItem { Text = "Always Allow…" };
                always.Click += (_, _) => tapped(ApprovalButton.Always);
                flyout.Items.Add(session);
                flyout.Items.Add(always);
                // This button is not made by Capsule, so its corner radius and padding are set
                // here to match the capsule buttons.
                var more = new DropDownButton
                {
                    // Spins while a Session or Always answer is in flight.
                    Content = a.Answering is ApprovalChoice.Always or ApprovalChoice.Session
                        ? QuestionUi.Spinner() : "More…",
                    Flyout = flyout,
                    CornerRadius = new(16), // the capsule family's pill
                    Padding = new(14, 6, 10, 6),
                    MinHeight = 32,
                };
                buttons.Add(more);
                row.Children.Add(more);
            }
            else if (a.AllowSession)
                Add(ApprovalButton.Session, "Allow for This Chat");
            else if (a.AllowAlways)
                Add(ApprovalButton.Always, "Always Allow…");
            Add(ApprovalButton.Run, "Run", accent: true);
        }
        // While an answer is in flight every action is disabled.
        if (a.Answering is { } answering)
            foreach (var b in buttons) b.IsEnabled = false;
        stack.Children.Add(row);
        // Exposes the button row so callers can reach the actions directly.
        Actions = row;

        View = QuestionUi.Card(stack);
        // The automation id UI tests find the card by.
        AutomationProperties.SetAutomationId(View, "prompt.approval");
        // This transition makes Leave's change to opacity 0 fade over 200 ms instead of vanishing
        // at once.
        View.OpacityTransition = new ScalarTransition
        {
            Duration = TimeSpan.FromMilliseconds(200),
        };
        // Screen-reader name: title, command and expiry.
        AutomationName(View,
            $"{Title(s)}. {(a.ShowsDescription ? "Command details" : "Command")}: " +
            $"{body}. {expiry}");
    }

    public Border View { get; }
    public ApprovalCardState State { get; }
    public FrameworkElement Actions { get; }

    /// <summary>
    /// Updates the expiry text in place, without rebuilding the card.
    /// </summary>
    public void SetExpiry(string label) => _expiry.Text = label;

    /// <summary>
    /// Fades the card out.
    /// </summary>
    public void Leave() => View.Opacity = 0;

    /// <summary>
    /// The title depends only on StackExpired, so an expired card in a stack that has not expired
    /// still reads "Approval needed".
    /// </summary>
    public static string Title(ApprovalCardState s)
    {
        if (s.StackExpired)
            return "Approval expired";
        return "Approval needed";
    }

    /// <summary>
    /// Maps a button to the answer it sends. Dismiss and any other value map to null.
    /// </summary>
    static ApprovalChoice? Choice(ApprovalButton b) => b switch
    {
        ApprovalButton.Run => ApprovalChoice.Once,
        ApprovalButton.Reject => ApprovalChoice.Deny,
        ApprovalButton.Session => ApprovalChoice.Session,
        ApprovalButton.Always => ApprovalChoice.Always,
        _ => null,
    };

    /// <summary>
    /// Sets the accessible name that screen readers announce for the element.
    /// </summary>
    static void AutomationName(UIElement e, string name)
    {
        AutomationProperties.SetName(e, name);
    }
}

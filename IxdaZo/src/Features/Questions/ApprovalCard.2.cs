/*
 * Builds the WinUI card for one pending approval prompt. It shows a header, a position counter and
 * expiry label, the command or its description clamped with a Show All link, an optional
 * rationale, an expiry note, and a right-aligned row of actions. The card is built once, in the
 * constructor, from an immutable ApprovalCardState. Clicks go back to the caller as an
 * ApprovalButton through the tapped callback. After that, only the expiry text (SetExpiry) and the
 * opacity (Leave) change.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Taltedex.Core.Questions;

namespace IxdaZo.Features.Questions;

/// <summary>The approval card's value state. Member data, never a closure over live state.</summary>
internal sealed record ApprovalCardState(
    ApprovalPrompt Approval,
    int Position,
    int Total,
    bool Expired,
    bool StackExpired,
    string BotName);

internal sealed class ApprovalCard
{
    /// <summary>
    /// Used as the body TextBlock's MaxLines. Text longer than this is trimmed with an ellipsis,
    /// which is what reveals Show All.
    /// </summary>
    public const int CommandClampLines = 8;
    public Border View { get; }
    public ApprovalCardState State { get; }
    public FrameworkElement Actions { get; }
    /// <summary>
    /// Kept as a field so SetExpiry can relabel the countdown without rebuilding the card.
    /// </summary>
    readonly TextBlock _expiry = QuestionUi.Text("", 12, "TextFillColorTertiaryBrush");

    /// <summary>
    /// expiry is the initial label text, tapped receives whichever button was chosen, and showAll
    /// is invoked by the Show All link. The order of the Capsule calls below sets the buttons'
    /// left-to-right order.
    /// </summary>
    public ApprovalCard(ApprovalCardState s, string expiry, Action<ApprovalButton> tapped, Action showAll)
    {
        State = s;
        var a = s.Approval;
        var stack = new StackPanel();
        stack.Children.Add(QuestionUi.Header(Title(s), "\uE756", s.Expired));

        var cmdGrid = new Grid { Margin = new Thickness(0, 10, 0, 0), ColumnSpacing = 8 };
        cmdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cmdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cmdGrid.Children.Add(QuestionUi.Text(a.ShowsDescription ? "Command details" : "Command",
            12, "TextFillColorSecondaryBrush"));
        var counters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The counter appears only when the stack holds more than one approval, for example "2 /
        // 3". A lone approval shows just the expiry label.
        if (s.Total > 1) counters.Children.Add(QuestionUi.Text($"{s.Position} / {s.Total}", 11, "TextFillColorTertiaryBrush"));
        _expiry.Text = expiry;
        counters.Children.Add(_expiry);
        Grid.SetColumn(counters, 1);
        cmdGrid.Children.Add(counters);
        stack.Children.Add(cmdGrid);

        // The script body is selectable and clamped until explicitly expanded.
        var body = (a.ShowsDescription ? a.Description : a.Command).Trim();
        // A body that is empty after trimming gets no box and no Show All link.
        if (body.Length > 0)
        {
            var text = new TextBlock
            {
                Text = body, TextWrapping = TextWrapping.Wrap,
                MaxLines = CommandClampLines, TextTrimming = TextTrimming.CharacterEllipsis,
                IsTextSelectionEnabled = true, FontSize = 12.5,
            };
            if (!a.ShowsDescription) text.FontFamily = QuestionUi.Mono;
            var wrap = new StackPanel { Spacing = 4 };
            wrap.Children.Add(text);
            var more = new HyperlinkButton { Content = "Show All", Padding = new Thickness(0), FontSize = 12, Visibility = Visibility.Collapsed };
            more.Click += (_, __) => showAll();
            // The link starts collapsed and becomes visible only once the TextBlock reports that
            // it actually trimmed, so short bodies never show it.
            text.IsTextTrimmedChanged += (_, __) => more.Visibility = text.IsTextTrimmed ? Visibility.Visible : Visibility.Collapsed;
            wrap.Children.Add(more);
            stack.Children.Add(new Border
            {
                Child = wrap, Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 0),
                CornerRadius = new CornerRadius(8),
                Background = QuestionUi.Brush("SubtleFillColorSecondaryBrush"),
            });
        }
        // When the command is the body, Description becomes a secondary rationale line. When the
        // description is the body, it is not repeated.
        if (!a.ShowsDescription)
        {
            var rationale = a.Description.Trim();
            if (rationale.Length > 0)
            {
                var rat = QuestionUi.Text(rationale, 12, "TextFillColorSecondaryBrush");
                rat.Margin = new Thickness(0, 4, 0, 0);
                stack.Children.Add(rat);
            }
        }
        // An expired approval says so, naming the bot it belonged to.
        if (s.Expired)
        {
            var note = s.BotName?.Trim();
            // A null or whitespace BotName falls back to "the bot".
            string who = (note != null && note.Length > 0) ? note : "the bot";
            var warn = QuestionUi.Text("This request expired. Ask " + who + " to try again.", 12, "TextFillColorSecondaryBrush");
            warn.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(warn);
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new List<Control>();
        // An expired card offers only Dismiss. Choice maps Dismiss to null, so it never shows a
        // spinner.
        if (s.Expired)
        {
            Capsule(ApprovalButton.Dismiss, "Dismiss", false, true);
        }
        else
        {
            Capsule(ApprovalButton.Reject, "Reject", false, true);
            // When both scopes are allowed, they fold into one "More…" dropdown. Its label becomes
            // a spinner while either scope is being answered. The menu items themselves are not in
            // the buttons list, so disabling the dropdown is what blocks them.
            if (a.AllowSession && a.AllowAlways)
            {
                var menu = new MenuFlyout { Placement = FlyoutPlacementMode.TopEdgeAlignedRight };
                var session = new MenuFlyoutItem { Text = "Allow for This Chat" };
                session.Click += (_, __) => tapped(ApprovalButton.Session);
                var always = new MenuFlyoutItem { Text = "Always Allow…" };
                always.Click += (_, __) => tapped(ApprovalButton.Always);
                menu.Items.Add(session);
                menu.Items.Add(always);
                var allow = new DropDownButton
                {
                    Content = a.Answering is ApprovalChoice.Session or ApprovalChoice.Always
                        ? QuestionUi.Spinner()
                        : (object)"More…",
                    Flyout = menu,
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(14, 6, 10, 6),
                    MinHeight = 32,
                };
                buttons.Add(allow);
                row.Children.Add(allow);
            }
            else if (a.AllowSession)
            {
                Capsule(ApprovalButton.Session, "Allow for This Chat", plain: false);
            }
            else if (a.AllowAlways)
            {
                Capsule(ApprovalButton.Always, "Always Allow…", plain: false);
            }
            // Run is the accent capsule, added last so it sits rightmost.
            Capsule(ApprovalButton.Run, "Run", true);
        }

        // Any answer in flight disables every collected control, blocking further taps until a new
        // card is built.
        if (a.Answering != null) foreach (var b in buttons) b.IsEnabled = false;

        stack.Children.Add(row);
        Actions = row;
        View = QuestionUi.Card(stack);
        AutomationProperties.SetAutomationId(View, "prompt.approval");
        View.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(200) };
        var bubble = View;
        // The accessible name combines title, label, body and the initial expiry text. SetExpiry
        // changes only the visible label.
        AutomationName(bubble, $"{Title(s)}. {(a.ShowsDescription ? "Command details" : "Command")}: {body}. {expiry}");

        // One capsule: shows a spinner while its own choice is being answered.
        Button Capsule(ApprovalButton which, string title, bool accent = false, bool plain = false)
        {
            var button = QuestionUi.Capsule(title, accent, plain);
            // Only the button whose mapped choice equals Answering gets the spinner. For example,
            // Answering Once puts it on Run.
            if (a.Answering is { } answering && Choice(which) is { } mine && mine == answering)
                button.Content = QuestionUi.Spinner();
            button.Click += (_, __) => tapped(which);
            buttons.Add(button);
            row.Children.Add(button);
            return button;
        }
    }

    public void SetExpiry(string label) => _expiry.Text = label;
    /// <summary>
    /// Fades out through the 200 ms OpacityTransition; the view is not removed here.
    /// </summary>
    public void Leave() => View.Opacity = 0;

    /// <summary>
    /// Based on StackExpired, not on this card's own Expired flag, so the header reflects the whole
    /// stack.
    /// </summary>
    public static string Title(ApprovalCardState s) => s.StackExpired ? "Approval expired" : "Approval needed";

    /// <summary>
    /// Run maps to the one-time choice Once. Dismiss and any other button map to null.
    /// </summary>
    static ApprovalChoice? Choice(ApprovalButton b) => b switch
    {
        ApprovalButton.Run => ApprovalChoice.Once,
        ApprovalButton.Reject => ApprovalChoice.Reject,
        ApprovalButton.Session => ApprovalChoice.Session,
        ApprovalButton.Always => ApprovalChoice.Always,
        _ => null,
    };

    static void AutomationName(UIElement e, string name) =>
        AutomationProperties.SetName(e, name);
}

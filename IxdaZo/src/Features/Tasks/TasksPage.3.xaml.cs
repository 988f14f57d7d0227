using System;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
    /// <summary>The zone due dates and overdue are plain-worded in.</summary>
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.Local;
    /// <summary>The Goal Shelf's private mini-file.</summary>
    private static readonly GoalShelfFold ShelfFold =
        new(new JsonFileStore(System.IO.Path.Combine(AppPaths.Root, "tasks-goals.json")));

    /// <summary>
    /// One Goal Shelf card drawn straight off its view-model, which already settled the colour, the next-action line,
    /// its own automation id, and what a screen reader reads. The card itself is built by
    /// <see cref="PageKit.Card"/>. The ring paints in the goal's own colour and carries no words; the card name sits
    /// next to it.
    /// </summary>
    private static FrameworkElement ShelfCardView(GoalShelfCard card)
    {
        var panel = new StackPanel { Spacing = 3, Width = 196 };

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(Ring(card.Fraction, Tint(card.Color), 22));
        var title = PageKit.Text(card.Title, 14, true);
        title.MaxWidth = 150;
        title.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(title);
        panel.Children.Add(heading);

        // An empty status is drawn as a single space so every card keeps its status row.
        panel.Children.Add(PageKit.Text(card.Line.Length == 0 ? " " : card.Line, 12, false, PageKit.Secondary));

        var next = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
        // Only a real next step gets the dimmed prefix. Any other text is dimmed whole. The match
        // is ordinal, so culture settings never change it.
        if (card.NextId is not null && card.Next.StartsWith("Next: ", System.StringComparison.Ordinal))
        {
            next.Inlines.Add(new Run { Text = "Next: ", Foreground = PageKit.Secondary });
            next.Inlines.Add(new Run { Text = card.Next["Next: ".Length..] });
        }
        else
        {
            next.Inlines.Add(new Run { Text = card.Next, Foreground = PageKit.Secondary });
        }
        // The line is split into runs, so the full text is set as its name and a screen reader
        // hears it once, whole.
        AutomationProperties.SetName(next, card.Next);
        panel.Children.Add(next);

        var cardView = PageKit.Card(panel, 12);
        AutomationProperties.SetName(cardView, card.Spoken);
        // Floor keeps an unfinished goal from reading as done, so 0.999 is spoken as 99 percent. A
        // goal with no fraction reads "No plan yet".
        AutomationProperties.SetItemStatus(cardView, card.Fraction is { } shown ? $"{(int)System.Math.Floor(System.Math.Round(shown * 100, 6))} percent" : "No plan yet");
        AutomationProperties.SetAutomationId(cardView, card.AutomationId);
        return cardView;
    }

    /// <summary>
    /// Adding a goal opens a small card to write it in, a title to start from and why it matters. Nothing is written
    /// until Add.
    /// </summary>
    private void NewGoal()
    {
        // The store is read once, so the one checked here is the one the dialog uses even if the
        // field changes.
        var store = _store;
        if (store is null) return;
        if (store.ReadOnlyGateway) { _notice.Show("Changes are off for this gateway.", 3); return; }
        _ = NewGoalAsync(store);
    }

    private async Task NewGoalAsync(TasksStore store)
    {
        var title = new TextBox { PlaceholderText = "New goal" };
        AutomationProperties.SetAutomationId(title, "goals.new.title");
        AutomationProperties.SetName(title, "New goal");
        var why = new TextBox { PlaceholderText = "Why it matters", TextWrapping = TextWrapping.Wrap, AcceptsReturn = false };
        AutomationProperties.SetAutomationId(why, "goals.new.why");
        AutomationProperties.SetName(why, "Why it matters");
        var failure = PageKit.Text("", 13, false, PageKit.Critical, true);
        failure.Visibility = Visibility.Collapsed;
        var content = new StackPanel { Spacing = 10, MinWidth = 360 };
        content.Children.Add(title);
        content.Children.Add(why);
        content.Children.Add(failure);
        var dialog = new ContentDialog
        {
            Title = "New Goal",
            Content = content,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // A title of only spaces keeps Add disabled.
        title.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = title.Text.Trim().Length > 0;
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral holds the dialog open until the add finishes; without it the dialog
            // closes at the first await and setting Cancel afterwards has no effect.
            var wait = e.GetDeferral();
            try
            {
                if (await store.AddGoalAsync(title.Text, why.Text) is null)
                {
                    // Cancelling keeps the dialog open with the typed text, so the error shows
                    // beside it and Add can be pressed again.
                    e.Cancel = true;
                    failure.Text = store.AddGoalFailure ?? "Check your connection, then try again.";
                    failure.Visibility = Visibility.Visible;
                    return;
                }
                // Show the Goals list so the new goal is visible.
                _view = TodoView.Goals;
                AppLog.Note("tasks", "goal added");
            }
            finally { wait.Complete(); }
        };
        await PageKit.ShowAsync(XamlRoot, dialog);
        // This runs however the dialog closed, and shows the Goals list after a successful add.
        Render();
    }
}

/*
 * Builds parts of the task screen: offer cards for the Today list, goal groups with fold headings
 * and progress rings, and the detail pane that shows one task or one goal. The open and close
 * methods share _taskPane, _goalPane, _selected and _selectedGoal. They always flush unsaved edits
 * in both panes before dropping them, and they end with Render so the list rebuilds around the new
 * selection. Offer answers, idea dismissals and deletions go through the stores. Accepts and
 * dismissals raise a six-second Undo notice, while deletion asks for confirmation first and closes
 * the pane if it shows the doomed task.
 */
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
    void RenderTodayOffers(TasksStore store, DateTimeOffset now)
    {
        var pending = TodoOfferRules.Waiting(store.Offers);
        if (pending.Count == 0) return;
        // Only one goal offer is shown at a time.
        var offers = new List<TodoOffer>();
        var heldGoalBook = false;
        // Only the first goal offer passes and every other offer is kept; for example [goal A,
        // task B, goal C] becomes [A, B].
        foreach (var candidate in pending)
        {
            if (candidate.IsGoalOffer)
            {
                if (heldGoalBook) continue;
                heldGoalBook = true;
            }
            offers.Add(candidate);
        }
        foreach (var item in offers)
        {
            var o = item;
            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(PageKit.Text(TodoOfferRules.OfferTitle(o, PageKit.BotName), 14, true, null, true));
            if (!string.IsNullOrWhiteSpace(o.Summary))
                content.Children.Add(PageKit.Text(o.Summary, 13, false, PageKit.Secondary, true));

            if (o.IsGoalOffer)
            {
                var built = GoalOffers.BuiltOnLines(o);
                if (built.Count > 0)
                {
                    content.Children.Add(PageKit.Text("Built on", 12, true, PageKit.Secondary, true));
                    foreach (var line in built) content.Children.Add(PageKit.Text($"• {line}", 12, false, PageKit.Secondary, true));
                }
                // Setup rows are worked out against now and Zone, so the same offer can read
                // differently depending on the day it is shown.
                var setup = o.Plan is { } plan ? GoalOffers.SetupRows(plan, now, Zone) : [];
                if (setup.Count > 0)
                {
                    content.Children.Add(PageKit.Text("Also sets", 12, true, PageKit.Secondary, true));
                    foreach (var r in setup) content.Children.Add(PageKit.Text($"{r.Label}: {r.Value}", 12, false, null, true));
                }
                if (o.Plan?.Milestones is { Count: > 0 } milestones)
                {
                    // At most three milestones are listed; with 5 the card shows three rows and
                    // then "2 more milestones ›".
                    foreach (var ms in milestones.Take(3))
                        content.Children.Add(PageKit.Text($"□  {ms.Title}", 12.5, false, null, true));
                    if (milestones.Count > 3)
                        content.Children.Add(PageKit.Text($"{milestones.Count - 3} more milestones ›", 12, false, PageKit.Secondary, true));
                }
            }

            // Up to three tasks, "N more" past that.
            if (o.AllTasks.Count > 0)
            {
                foreach (var t in o.AllTasks.Take(3))
                {
                    // Three columns: a fixed empty circle, the title taking the remaining width,
                    // and an optional due-date chip sized to its text.
                    var line = new Grid { ColumnSpacing = 8 };
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    line.Children.Add(new Ellipse { Width = 14, Height = 14, StrokeThickness = 1.25, Stroke = PageKit.Tertiary, VerticalAlignment = VerticalAlignment.Center });
                    var title = PageKit.Text(t.Title, 13, false, null, false);
                    Grid.SetColumn(title, 1);
                    line.Children.Add(title);
                    if (!string.IsNullOrEmpty(t.Due) && TodoDates.Due(t.Due, Zone) is { } due)
                    {
                        var chip = PageKit.Text(due.Date.ToString("MMM d"), 12, false, PageKit.Secondary, false);
                        Grid.SetColumn(chip, 2);
                        line.Children.Add(chip);
                    }
                    content.Children.Add(line);
                }
                if (o.AllTasks.Count > 3)
                    content.Children.Add(PageKit.Text($"{o.AllTasks.Count - 3} more ›", 12, false, PageKit.Secondary, true));
            }

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            foreach (var b in TodoOfferRules.OfferButtons(o))
            {
                var b2 = b;
                // The answer task is discarded, so the click handler returns at once while the
                // store call runs.
                var btn = PageKit.Push(b.Label, () => _ = HandleOfferAsync(store, o, b2.Action), accent: b.Primary);
                // A destructive button that is not primary is drawn with the secondary brush,
                // which sets it apart from the accept choices.
                if (b.Destructive && !b.Primary) btn.Foreground = PageKit.Secondary;
                buttons.Children.Add(btn);
            }
            content.Children.Add(buttons);

            var card = PageKit.Card(content, 14);
            card.Margin = new Thickness(0, 4, 0, 6);
            card.BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush");
            // The offer id makes each card's automation id unique, for example "tasks.offer."
            // followed by the id.
            AutomationProperties.SetAutomationId(card, "tasks.offer." + o.Id);
            _list.Children.Add(card);
        }
    }

    // Answering an offer: accepting or dismissing shows an Undo toast that
    // takes the answer back.
    async Task HandleOfferAsync(TasksStore store, TodoOffer offer, TodoOfferAction action)
    {
        // A null answer means nothing was recorded, so no notice or Undo is offered.
        var answer = await store.AnswerOfferAsync(offer.Id, action);
        if (answer is null) return;
        // Only the two accept variants and Decline raise a notice; any other action, Undo
        // included, finishes silently.
        switch (action)
        {
            case TodoOfferAction.Accept:
            case TodoOfferAction.AcceptNoList:
                _notice.Show("Offer accepted.",
                    6, null, "Undo", () => _ = store.AnswerOfferAsync(offer.Id, TodoOfferAction.Undo));
                break;
            case TodoOfferAction.Decline:
                _notice.Show("Offer dismissed.",
                    6, null, "Undo", () => _ = store.AnswerOfferAsync(offer.Id, TodoOfferAction.Undo));
                break;
        }
    }

    async Task DismissIdeaWithUndoAsync(TaskIdeasStore ideas, TaskIdea item)
    {
        // No toast when the dismissal fails. The Undo callback restores the same item object that
        // was dismissed.
        if (!await ideas.DismissAsync(item)) return;
        _notice.Show("Dismissed “" + item.Title + "”",
            6, null, "Undo", () => _ = ideas.RestoreAsync(item));
    }

    /// <summary>
    /// Switches the pane to a goal: edits in either pane are flushed first, and the task selection
    /// is cleared so only one pane is ever live.
    /// </summary>
    internal void OpenGoal(string goalId)
    {
        if (_store is null) return;
        _taskPane?.FlushUnsavedEdits();
        _goalPane?.FlushUnsavedEdits();
        _selected = null;
        _taskPane = null;
        _selectedGoal = goalId;
        _goalPane = new GoalDetailPane(_store, goalId, this);
        _paneHost.Content = _goalPane;
        _pane.Visibility = Visibility.Visible;
        Render();
    }

    // The detail pane's Delete command: one confirmation, then the store.
    internal async Task ConfirmDeleteAsync(string id)
    {
        // The store is read once into a local, so the calls after the await use the same store
        // even if _store changes while the dialog is open.
        var store = _store;
        if (store is null) return;
        if (store.ReadOnlyGateway) { _notice.Show("Changes are off for this gateway.", 3); return; }
        var task = store.Find(id);
        if (task is null) return;
        // An empty title would leave the dialog heading blank, so it falls back to "Untitled
        // Task".
        var name = task.Title.Length == 0 ? "Untitled Task" : task.Title;
        if (!await PageKit.ConfirmAsync(XamlRoot,
            TasksCopy.DeleteTitle(name),
            "It goes from the list for you and your bots.",
            "Delete Task", "Cancel")) return;
        // The pane is closed before the delete, and CloseTask flushes its edits, so the pane never
        // keeps showing a task that is gone.
        if (_selected == id) CloseTask();
        await store.DeleteAsync(id);
    }

    /// <summary>
    /// Mirror of OpenGoal: flushes both panes, clears the goal selection and shows a fresh TaskPane
    /// for id.
    /// </summary>
    internal void OpenTask(string id)
    {
        if (_store is null) return;
        _taskPane?.FlushUnsavedEdits();
        _goalPane?.FlushUnsavedEdits();
        _selectedGoal = null;
        _goalPane = null;
        _selected = id;
        _taskPane = new TaskPane(_store, id, this);
        _paneHost.Content = _taskPane;
        _pane.Visibility = Visibility.Visible;
        Render();
    }

    /// <summary>
    /// Resets every piece of pane state and collapses the pane, then re-renders so nothing stays
    /// highlighted.
    /// </summary>
    internal void CloseTask()
    {
        _taskPane?.FlushUnsavedEdits(); // leaving the pane must not drop an unsaved edit
        _goalPane?.FlushUnsavedEdits();
        _taskPane = null;
        _goalPane = null;
        _selectedGoal = null;
        _paneHost.Content = null;
        _pane.Visibility = Visibility.Collapsed;
        _selected = null;
        Render();
    }

    void NewTask()
    {
        if (_store is null) return;
        if (_store.ReadOnlyGateway) { _notice.Show("Changes are off for this gateway.", 3); return; }
        // The query is trimmed, so a search of only spaces counts as no search. AddAction can turn
        // the add into a new goal or an add-on offer; any other result falls through to the task
        // dialog.
        switch (GoalsAddOn.AddAction(_view, _query.Trim().Length > 0, _store.GoalsSupported, _store.GoalsNeedAddOn))
        {
            case GoalsAddAction.NewGoal:
                NewGoal();
                return;
            case GoalsAddAction.UpdateAddOn:
                _ = UpdateGoalsAddOnAsync(_store);
                return;
        }
        // A start time is passed only in the Today view; other views pass null.
        NewTodoDialog.PresentAsync(XamlRoot, _store, _view.ListId,
            startDay: _view == TodoView.Today ? DateTimeOffset.Now : null,
            // A helped task opens the helper's chat.
            created: made =>
            {
                var helper = made?.Helper;
                if (helper is null) return;
                // The helper is matched by exact bot name; if no bot has that name, the dialog
                // closes without navigating.
                var bot = PageKit.Bots.FirstOrDefault(b => b.Name == helper);
                if (bot is not null) Navigator.Go(new BotChatDestination(bot));
            });
    }

    void RenderGoals(TasksStore store, DateTimeOffset now)
    {
        var groups = GoalViews.Groups(store.Goals);
        // With no goals at all, an explanation and a New Goal button stand in for the groups, and
        // the button is disabled on a read-only gateway.
        if (groups.IsEmpty)
        {
            var empty = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 48, 24, 24), MaxWidth = 460 };
            var copy = PageKit.Text("A goal is something you want to finish: a number to reach, a date, or a few milestones.\nPut tasks under it, and the ring shows how far you’ve come.", 14, false, PageKit.Secondary, true);
            copy.TextAlignment = TextAlignment.Center;
            AutomationProperties.SetAutomationId(copy, "goals.empty");
            empty.Children.Add(copy);
            var action = PageKit.Push("New Goal", NewGoal, accent: true);
            action.HorizontalAlignment = HorizontalAlignment.Center;
            action.IsEnabled = !store.ReadOnlyGateway;
            AutomationProperties.SetAutomationId(action, "goals.empty.new");
            empty.Children.Add(action);
            _list.Children.Add(empty);
            return;
        }

        foreach (var (key, goals) in groups.All())
        {
            if (goals.Count == 0) continue;
            // A group that does not fold is always open, while a folding group opens only when its
            // key is in _goalFoldsOpen, so folding groups start closed.
            var open = !GoalViews.Folds(key) || _goalFoldsOpen.Contains(key);
            if (GoalViews.HasHeading(key)) _list.Children.Add(GoalGroupHeading(key, goals.Count, open));
            // A closed group keeps its heading and count but adds no cards.
            if (!open) continue;
            foreach (var goal in goals)
                _list.Children.Add(GoalCardView(GoalCardModel.Make(goal, store.Tasks, now, Zone), store));
        }
        // The New Goal row always comes last, after every group.
        _list.Children.Add(NewGoalRow());
    }

    FrameworkElement GoalGroupHeading(GoalGroupKey key, int count, bool open)
    {
        var label = GoalViews.GroupTitle(key);
        var text = new TextBlock { FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        text.Inlines.Add(new Run { Text = label, FontWeight = FontWeights.SemiBold });
        // The count is a separate run after two spaces, in the secondary colour, so it reads apart
        // from the bold label.
        text.Inlines.Add(new Run { Text = "  " + count, Foreground = PageKit.Secondary });
        AutomationProperties.SetHeadingLevel(text, AutomationHeadingLevel.Level2);
        var row = new Grid { Margin = new Thickness(6, 16, 8, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(text);
        AutomationProperties.SetAutomationId(row, TodoViews.SectionAutomationId(label));
        // A folding group gets a link that opens or closes it.
        if (GoalViews.FoldWord(key, open) is { } word)
        {
            var byFold = new HyperlinkButton { Content = word, Padding = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(byFold, GoalViews.FoldId(key));
            AutomationProperties.SetName(byFold, $"{word} {label}");
            // Remove returns false when the key was absent, and then it is added, so each click
            // flips the group between open and closed before the list rebuilds.
            byFold.Click += (_, _) => { if (!_goalFoldsOpen.Remove(key)) _goalFoldsOpen.Add(key); Render(); };
            Grid.SetColumn(byFold, 1);
            row.Children.Add(byFold);
        }
        return row;
    }

    /// <summary>
    /// Turns a tint name into a colour through the RGB triple from GoalTints.
    /// </summary>
    static Windows.UI.Color Tint(string name)
    {
        var (r, g, b) = GoalTints.Rgb(name);
        return PageKit.Rgb(r, g, b);
    }

    static FrameworkElement Ring(double? fraction, Windows.UI.Color color, double size)
    {
        // The fraction is scaled to 0–100 and rounded; 0.42 gives 42, and a null fraction draws an
        // empty ring instead of a spinner.
        var ring = new ProgressRing
        {
            IsIndeterminate = false, IsActive = true,
            Width = size, Height = size, Minimum = 0, Maximum = 100,
            Value = Math.Round((fraction ?? 0) * 100),
            Foreground = PageKit.Solid(color),
            Background = PageKit.Brush("ControlStrongStrokeColorDisabledBrush"),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The raw view keeps the decorative ring out of the control and content trees, so screen
        // readers pass over it.
        AutomationProperties.SetAccessibilityView(ring, AccessibilityView.Raw);
        return ring;
    }
}

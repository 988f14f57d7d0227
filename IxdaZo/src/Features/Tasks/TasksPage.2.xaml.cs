/*
 * Builds parts of the tasks page's scrolling list and manages its right-hand pane. Offers waiting
 * for an answer, the ideas section and goals grouped into sections that can fold are each appended
 * to _list as cards or rows. Their buttons call the stores asynchronously and then show an undo
 * notice through _notice. Expand and fold state lives in _expandedIdeas and _goalFoldsOpen; each
 * toggle flips its entry and calls Render to rebuild the page from that state. The right pane
 * holds either a task editor or a goal page, and opening one clears the other's fields first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Taltedex.Core.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
    // MARK: - Offers

    /// <summary>
    /// The offers waiting to be answered, above the list. At most one goal offer is shown at a time.
    /// </summary>
    private void RenderTodayOffers(TasksStore store, DateTimeOffset now)
    {
        // An empty waiting list returns before anything is added, so the offers area takes no
        // space at all.
        var waiting = TodoOfferRules.Waiting(store.Offers);
        if (waiting.Count == 0) return;
        // The counter only advances for goal offers, so task-list offers always render while only
        // the first goal offer in waiting order does; for waiting = [goal A, tasks B, goal C], A
        // and B are shown and C is skipped.
        var offerCount = 0;
        foreach (var o in waiting)
        {
            if (o.IsGoalOffer)
            {
                if (offerCount > 0) continue;
                offerCount++;
            }
            var card = new StackPanel { Spacing = 6 };
            card.Children.Add(PageKit.Text(TodoOfferRules.OfferTitle(o, PageKit.BotName), 14, bold: true, wrap: true));
            if (!string.IsNullOrWhiteSpace(o.Summary))
                card.Children.Add(PageKit.Text(o.Summary, 13, color: PageKit.Secondary, wrap: true));

            var plan = o.Plan;
            if (plan is not null)
            {
                // Each setup row from GoalOffers.SetupRows is shown as "Label: Value", with dates
                // worked out from now in the page's Zone.
                foreach (var row in GoalOffers.SetupRows(plan, now, Zone))
                    card.Children.Add(PageKit.Text(row.Label + ": " + row.Value, 12, wrap: true));
                // The size line, with both the milestone and task counts, appears only when the
                // plan has at least one milestone; a plan with tasks but no milestones shows no
                // counts.
                if (plan.Milestones.Count > 0)
                    card.Children.Add(PageKit.Text($"{plan.Milestones.Count} milestones · {plan.Tasks.Count} tasks", 12, color: PageKit.Secondary, wrap: true));
            }
            else if (o.AllTasks.Count > 0)
            {
                // The offer is a list of tasks, not a goal plan: show the tasks themselves, each as it will land,
                // rather than a summary of its size.
                foreach (var task in o.AllTasks.Take(4))
                {
                    // Three columns: a fixed circle, the title taking the remaining width without
                    // wrapping, and an optional due date sized to its text.
                    var line = new Grid { ColumnSpacing = 8 };
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    line.Children.Add(new Ellipse { Width = 14, Height = 14, StrokeThickness = 1.25, Stroke = PageKit.Tertiary, VerticalAlignment = VerticalAlignment.Center });
                    var name = PageKit.Text(task.Title, 13, wrap: false);
                    Grid.SetColumn(name, 1);
                    line.Children.Add(name);
                    if (task.Due is { Length: > 0 } dueText && TodoDates.Due(dueText, Zone) is { } d)
                    {
                        // The "MMM d" format gives the abbreviated month name and the day without
                        // a leading zero.
                        var date = PageKit.Text(d.Date.ToString("MMM d"), 12, color: PageKit.Secondary, wrap: false);
                        Grid.SetColumn(date, 2);
                        line.Children.Add(date);
                    }
                    card.Children.Add(line);
                }
            }
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            foreach (var btn in TodoOfferRules.OfferButtons(o))
            {
                var action = btn.Action;
                // The click starts HandleOfferAsync without awaiting it; the card is not removed
                // here, only by a later render.
                var button = PageKit.Push(btn.Label, () => _ = HandleOfferAsync(store, o, action), btn.Primary);
                // Only a destructive button that is not the primary one is muted to the secondary
                // colour; a primary destructive button keeps the default look.
                if (btn.Destructive && !btn.Primary) button.Foreground = PageKit.Secondary;
                actions.Children.Add(button);
            }
            card.Children.Add(actions);

            var frame = PageKit.Card(card, 14);
            frame.Margin = new Thickness(0, 4, 0, 6);
            frame.BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush");
            // The automation id is "tasks.offer." followed by the offer's id, so each card can be
            // found by its offer.
            AutomationProperties.SetAutomationId(frame, "tasks.offer." + o.Id);
            _list.Children.Add(frame);
        }
    }

    private async Task HandleOfferAsync(TasksStore store, TodoOffer offer, TodoOfferAction action)
    {
        // A null answer from the store ends here with no notice.
        var answer = await store.AnswerOfferAsync(offer.Id, action);
        if (answer is null) return;
        if (action is TodoOfferAction.Accept or TodoOfferAction.AcceptAndQueue)
            _notice.Show("Offer accepted.", 6, undo: "Undo", onUndo: () => _ = store.AnswerOfferAsync(offer.Id, TodoOfferAction.Undo));
        else if (action == TodoOfferAction.Dismiss)
            _notice.Show("Offer dismissed.", 6, undo: "Undo", onUndo: () => _ = store.AnswerOfferAsync(offer.Id, TodoOfferAction.Undo));
    }

    // MARK: - Ideas

    private void RenderInboxIdeas(TasksStore store, DateTimeOffset now)
    {
        var pageState = _ideasStore;
        // Without an ideas store the whole ideas section, header included, is left out.
        if (pageState is null) return;
        var page = pageState.Page;
        var ideas = pageState.VisibleIdeas;
        // The section is hidden only when ideas are off, none are visible and the settings hold no
        // ideas entry; otherwise the header is shown even while ideas are off, so they can be
        // turned on.
        if (!page.On && ideas.Count == 0 && store.Settings.Ideas is null) return;

        var header = new Grid { Margin = new Thickness(6, 20, 8, 6) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(PageKit.Text("Suggested by " + PageKit.BotName(page.Bot), 15, bold: true, wrap: true));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (page.On)
        {
            // The button reads "Looking…" and is disabled while either the page store is looking
            // or the page reports it is running, so a second look cannot be started meanwhile.
            var look = PageKit.Quiet(pageState.Looking || page.Running ? "Looking…" : "Look Now", () => _ = pageState.LookNowAsync());
            look.IsEnabled = !pageState.Looking && !page.Running;
            actions.Children.Add(look);
        }
        else actions.Children.Add(PageKit.Push("Turn On Ideas", () => _ = pageState.SetOnAsync(true, store), primary: true));
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        _list.Children.Add(header);

        // While ideas are off, only the footer text follows the header, even if some ideas are
        // visible.
        if (!page.On)
        {
            _list.Children.Add(PageKit.Text(TodoSettingsCopy.IdeasFooter(PageKit.BotName(page.Bot)), 12, color: PageKit.Secondary, wrap: true));
            return;
        }
        if (ideas.Count == 0)
        {
            // The empty message depends on Looking, so a running search shows progress instead of
            // "No new ideas".
            _list.Children.Add(PageKit.Text(pageState.Looking ? "Looking through recent activity…" : "No new ideas right now.", 13, color: PageKit.Secondary, wrap: true));
            return;
        }

        foreach (var idea in ideas)
        {
            var id = idea;
            var expanded = _expandedIdeas.Contains(id.Id);
            var column = new StackPanel { Spacing = 6 };
            var text = new Grid { ColumnSpacing = 8 };
            text.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            text.Children.Add(PageKit.Text(id.Title, 14, bold: true, wrap: true));
            var toggle = PageKit.Quiet(expanded ? "Less" : "Details", () =>
            {
                // Add returns false when the id is already there, and then it is removed, so one
                // click flips the idea between expanded and collapsed before the page is rebuilt.
                if (!_expandedIdeas.Add(id.Id)) _expandedIdeas.Remove(id.Id);
                Render();
            });
            Grid.SetColumn(toggle, 1);
            text.Children.Add(toggle);
            column.Children.Add(text);
            if (!string.IsNullOrWhiteSpace(id.Why))
                column.Children.Add(PageKit.Text(id.Why, 12, color: PageKit.Secondary, wrap: true));
            if (expanded)
            {
                // The "From" line appears only when expanded and when the idea's source gives a
                // non-empty line; an idea with no source shows nothing extra.
                var whence = id.From?.Line(now, Zone);
                if (whence is { Length: > 0 })
                    column.Children.Add(PageKit.Text("From " + whence, 11, color: PageKit.Tertiary, wrap: true));
            }
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.Children.Add(PageKit.Push("Add", () => _ = pageState.AddAsync(id, false, store), primary: true));
            // The second argument is true only for this button; its label names the idea's own
            // bot, or the page's bot when the idea has none.
            buttons.Children.Add(PageKit.Push("Add & Let " + PageKit.BotName(id.Bot ?? page.Bot) + " Start", () => _ = pageState.AddAsync(id, true, store)));
            var dismiss = PageKit.Quiet("Dismiss", () => _ = DismissIdeaWithUndoAsync(pageState, id));
            buttons.Children.Add(dismiss);
            column.Children.Add(buttons);
            var frame = PageKit.Card(column, 10);
            frame.Margin = new Thickness(0, 3, 0, 3);
            AutomationProperties.SetAutomationId(frame, "tasks.idea." + id.Id);
            _list.Children.Add(frame);
        }
    }

    private async Task DismissIdeaWithUndoAsync(TaskIdeasStore ideasStore, TaskIdea item)
    {
        // The notice appears only when the dismissal succeeds, and its undo restores that same
        // idea.
        if (!await ideasStore.DismissAsync(item)) return;
        _notice.Show("Dismissed “" + item.Title + "”", 6, undo: "Undo", onUndo: () => _ = ideasStore.RestoreAsync(item));
    }

    /// <summary>
    /// Open a goal's page in the right pane, where a task's editor would open.
    /// </summary>
    internal void OpenGoal(string goalId)
    {
        if (_store is null) return;
        _selected = null;                    // at most one thing is open on the right
        _taskPane = null;
        _selectedGoal = goalId;
        // A new goal pane is built on every open, so opening the same goal again starts fresh.
        _goalPane = new GoalDetailPane(_store, goalId, this);
        _paneHost.Content = _goalPane;
        _pane.Visibility = Visibility.Visible;
        Render();
    }

    /// <summary>
    /// Ask before deleting a task: unlike the other changes on this page, it offers no undo.
    /// </summary>
    internal async System.Threading.Tasks.Task ConfirmDeleteAsync(string id)
    {
        var store = _store;
        if (store is null) return;
        // A read-only gateway refuses the delete with a short notice before any lookup or dialog.
        if (store.ReadOnlyGateway)
        {
            _notice.Show("Changes are off for this gateway.", 3, color: null);
            return;
        }
        var task = store.Find(id);
        if (task is null) return;
        // An empty title is shown as "Untitled Task" in the confirmation heading.
        var title = task.Title.Length == 0 ? "Untitled Task" : task.Title;
        if (!await PageKit.ConfirmAsync(XamlRoot, TasksCopy.DeleteTitle(title), "It goes from the list for you and your bots.", "Delete Task", "Cancel")) return;
        // The pane is closed first when it is showing this task, so the editor is not left open on
        // a task being deleted.
        if (_selected == id) CloseTask();
        // Unlike dismissing or accepting, no undo notice follows the delete.
        await store.DeleteAsync(id);
    }

    internal void OpenTask(string id)
    {
        if (_store is null) return;
        _selectedGoal = null;                // at most one thing is open on the right
        _goalPane = null;
        _selected = id;
        _taskPane = new TaskPane(_store, id, this);
        _paneHost.Content = _taskPane;
        _pane.Visibility = Visibility.Visible;
        Render();
    }

    internal void CloseTask()
    {
        // Both pane kinds are cleared, so this closes a goal page as well as a task editor.
        _taskPane = null;
        _goalPane = null;
        _selectedGoal = null;
        _paneHost.Content = null;
        _pane.Visibility = Visibility.Collapsed;
        _selected = null;
        Render();
    }

    // MARK: - Actions

    private void NewTask()
    {
        var store = _store;
        if (store is null) return;
        if (store.ReadOnlyGateway)
        {
            _notice.Show("Changes are off for this gateway.", 3, color: null);
            return;
        }
        // A query of only whitespace counts as no search.
        var hasSearch = !string.IsNullOrWhiteSpace(_query);

        // GoalsAddOn.AddAction picks from the current view, the search state and goal support
        // whether the add action makes a goal, installs the goals add-on, or falls through to the
        // new task dialog.
        switch (GoalsAddOn.AddAction(_view, hasSearch, store.GoalsSupported, store.GoalsNeedAddOn))
        {
            case GoalsAddAction.NewGoal:
                NewGoal();
                return;
            case GoalsAddAction.InstallAddOn:
                _ = UpdateGoalsAddOnAsync(store);
                return;
            default:
                // In the Today view the dialog gets the current time as a starting date; other
                // views pass null.
                _ = NewTodoDialog.PresentAsync(
                    XamlRoot,
                    store,
                    _view.ListId,
                    _view == TodoView.Today ? DateTimeOffset.Now : null,
                    made =>
                    {
                        // A task given a helper opens that bot's chat.
                        if (made?.Helper is { } helper
                            && PageKit.Bots.FirstOrDefault(b => b.Name == helper) is { } bot)
                            Navigator.Go(new BotChatDestination(bot));
                    });
                return;
        }
    }

    // MARK: - Goals

    /// <summary>
    /// Goals, grouped. The heading carries an on-off that opens a section that folds.
    /// </summary>
    private void RenderGoals(TasksStore store, DateTimeOffset now)
    {
        var grouped = GoalViews.Groups(store.Goals);
        // With no goals at all, an explanation and a New Goal button are shown instead, the button
        // disabled on a read-only gateway.
        if (grouped.IsEmpty)
        {
            var empty = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 48, 24, 24), MaxWidth = 460 };
            var hint = PageKit.Text("A goal is something you want to finish: a number to reach, a date, or a few milestones.\nPut tasks under it, and the ring shows how far you’ve come.", 14, color: PageKit.Secondary, wrap: true);
            hint.TextAlignment = TextAlignment.Center;
            AutomationProperties.SetAutomationId(hint, "goals.empty");
            empty.Children.Add(hint);
            var add = PageKit.Push("New Goal", NewGoal, primary: true);
            add.HorizontalAlignment = HorizontalAlignment.Center;
            add.IsEnabled = !store.ReadOnlyGateway;
            AutomationProperties.SetAutomationId(add, "goals.empty.new");
            empty.Children.Add(add);
            _list.Children.Add(empty);
            return;
        }

        foreach (var (key, goals) in grouped.All())
        {
            // A group with no goals is skipped entirely, heading included.
            if (goals.Count == 0) continue;
            // A section that folds shows its goals only once opened.
            var open = !GoalViews.Folds(key) || _goalFoldsOpen.Contains(key);

            // A folded section still shows its heading with the goal count; only its cards are
            // left out until it is opened.
            if (GoalViews.HasHeading(key))
                _list.Children.Add(GoalGroupHeading(key, goals.Count, open));
            if (!open) continue;
            foreach (var goal in goals)
                _list.Children.Add(GoalCardView(GoalCardModel.Make(goal, store.Tasks, now, Zone), store));
        }
        // The New Goal row follows the last group, after any folded sections.
        _list.Children.Add(NewGoalRow());
    }

    /// <summary>A section head: the grouping's title and count, and the on-off that folds it.</summary>
    private FrameworkElement GoalGroupHeading(GoalGroupKey key, int count, bool open)
    {
        // The same label is the visible title, the basis of the section's automation id and part
        // of the toggle's accessible name.
        var label = GoalViews.GroupTitle(key);
        var title = new TextBlock { FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = label, FontWeight = FontWeights.SemiBold });
        // The count is a separate run after two spaces, in the secondary colour, so only the label
        // is semibold.
        title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  " + count, Foreground = PageKit.Secondary });
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);

        var grid = new Grid { Margin = new Thickness(6, 16, 8, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(title);
        AutomationProperties.SetAutomationId(grid, TodoViews.SectionAutomationId(label));
        // FoldWord returns null for a key that does not fold, and then no toggle is added; for one
        // that does, its word depends on whether the section is open.
        if (GoalViews.FoldWord(key, open) is { } word)
        {
            var toggle = new HyperlinkButton { Content = word, Padding = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(toggle, GoalViews.FoldId(key));
            AutomationProperties.SetName(toggle, $"{word} {label}");
            // Remove returns false when the key is not yet open, and then it is added, so each
            // click flips the fold before the page is rebuilt.
            toggle.Click += (_, _) => { if (!_goalFoldsOpen.Remove(key)) _goalFoldsOpen.Add(key); Render(); };
            Grid.SetColumn(toggle, 1);
            grid.Children.Add(toggle);
        }
        return grid;
    }

    /// <summary>The colour for a goal's tint name.</summary>
    private static Windows.UI.Color Tint(string? name)
    {
        // The tint name is turned into red, green and blue parts by GoalTints.Rgb and then into a
        // colour.
        var (r, g, b) = GoalTints.Rgb(name);
        return PageKit.Rgb(r, g, b);
    }
}

/*
 * Builds the goal parts of the Tasks page. It draws goal cards from a GoalCardModel plus the
 * store's live Goal, gives each card a context menu whose items patch or delete the goal through
 * the store, and lists the goals that match the search in _list under one heading. A task's Add to
 * Goal submenu is built recursively from a tree of GoalChoice values, and every pick goes through
 * SetGoalAsync, which refuses edits on a read-only gateway. Page fields shared with the rest of
 * the page (_selectedGoal, _query, _view and _goalsUpdateAsked) decide the highlighted card, the
 * search, the view and the button label, and each change to them is followed by a call to
 * Render().
 */
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.QuickActions;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.UI;

namespace IxdaZo.Features.Tasks;

/// <summary>The Tasks screen: open tasks and completed ones. Toggle a task; add, edit, and delete one.</summary>
public sealed partial class TasksPage : Page, IKeyRefreshing
{
    // A project drawn as a card: a progress ring, its title, the first three people on
    // it, how it is paced, and its next task. Tapping it opens its task list.
    private FrameworkElement GoalCardView(GoalCardModel card, TasksStore store)
    {
        // May be null when the store has no goal with this id; the card still draws from the model
        // alone, but without faces or a context menu.
        var goal = store.FindGoal(card.Id);
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The ring sits in the Auto column 0 at size 34, grey when the model asks for it and
        // otherwise in the card's own tint.
        grid.Children.Add(Ring(card.Fraction, card.GreyRing ? PageKit.Rgb(0x8e, 0x8e, 0x93) : Tint(card.Color), 34));

        var stack = new StackPanel { Spacing = 2 };
        var titleRow = new Grid { ColumnSpacing = 8 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The title takes the star column; quiet cards pass the secondary brush, others pass null.
        titleRow.Children.Add(PageKit.Text(card.Title, 16, true, card.Quiet ? PageKit.Secondary : null));
        if (goal != null)
        {
            // Who is working on it: the orange dot first, only when the project needs the
            // reader's decision, then up to three people.
            var faces = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center };
            // Added before the faces, so the dot always sits to their left.
            if (GoalBots.WaitsForYou(goal, store.Offers))
            {
                var dot = new Ellipse { Width = 8, Height = 8, Fill = PageKit.Solid(PageKit.Orange),
                    VerticalAlignment = VerticalAlignment.Center };
                ToolTipService.SetToolTip(dot, "Needs your attention");
                faces.Children.Add(dot);
            }

            // Take(3) caps the row: a team of five shows only its first three names.
            foreach (var name in goal.Team.Take(3))
                faces.Children.Add(PageKit.Face(name, 18));
            // The panel is added only when it holds a dot or a face, so a goal with no team and
            // nothing waiting leaves column 1 empty.
            if (faces.Children.Count > 0)
            {
                Grid.SetColumn(faces, 1);
                titleRow.Children.Add(faces);
            }
        }

        stack.Children.Add(titleRow);

        var detail = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis };
        // The card's line always leads, in the secondary colour, and pace words follow it after a
        // separator.
        detail.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = card.Line,
            Foreground = PageKit.Secondary });

        if (card.Pace is { } pace)
        {
            detail.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " · ",
                Foreground = PageKit.Secondary });

            // Behind reads orange, late reads red, and anything else green — the words
            // say it too, so the colour alone never carries it.
            detail.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = pace.Words,
                Foreground = pace.Tone switch
                {
                    GoalPaceTone.Behind => PageKit.Solid(PageKit.Orange),
                    GoalPaceTone.Late => PageKit.Brush("HQRedBrush"),
                    _ => PageKit.Solid(PageKit.Green),
                } });
        }

        stack.Children.Add(detail);

        // Both must hold: the model names a next task and the store still finds it. A stale id
        // draws no divider and no next row.
        if (card.NextId is { } nextId && store.Find(nextId) is { } next)
        {
            stack.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Height = 1,
                Fill = PageKit.Brush("DividerStrokeColorDefaultBrush"),
                Margin = new Thickness(0, 8, 0, 6)
            });
            var next_row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The tick toggles the next task in place, without opening the goal.
            var next_tick = Circle(next, () => ToggleDone(next));
            AutomationProperties.SetAutomationId(next_tick, "goal.card.tick");
            AutomationProperties.SetName(next_tick, GoalsCopy.MarkDone(card.NextTitle ?? ""));
            next_row.Children.Add(next_tick);
            // The visible text falls back to "Untitled Task" when NextTitle is null or empty.
            var next_text = PageKit.Text(
                card.NextTitle is { Length: > 0 } title ? title : "Untitled Task", 14);
            next_text.VerticalAlignment = VerticalAlignment.Center;
            next_row.Children.Add(next_text);
            stack.Children.Add(next_row);
        }

        // The text stack goes in the star column beside the ring.
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        var b = PageKit.Card(grid, 14);
        b.Margin = new Thickness(0, 4, 0, 4);
        // An accent border marks the goal the page currently has selected.
        if (_selectedGoal == card.Id)
            b.BorderBrush = PageKit.Accent;
        // Quiet cards are dimmed as well as greyed in their title.
        if (card.Quiet)
            b.Opacity = 0.8;
        // Screen readers get the spoken summary as the name and the ring's words as the item
        // status.
        AutomationProperties.SetName(b, card.Spoken);
        AutomationProperties.SetItemStatus(b, card.RingWords);
        AutomationProperties.SetAutomationId(b, card.AutomationId);
        if (goal != null) b.ContextFlyout = GoalContextMenu(store, goal);
        // A tap anywhere on the card opens the goal by its id.
        b.Tapped += (_, _) => OpenGoal(card.Id);
        return b;
    }

    // Right-clicking a project card: open it, pin it, and — on a gateway that takes
    // changes — move it to another state or delete it.
    private MenuFlyout GoalContextMenu(TasksStore store, Goal goal)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(Item("Open Goal", "\uE8A7", () => OpenGoal(goal.Id)));
        menu.Items.Add(FavoritesPinAction.ForGoal(goal.Id, goal.Shown));
        // On a read-only gateway the menu stops at Open Goal and the pin action.
        if (!store.ReadOnlyGateway)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            // One state item always appears: Active offers Pause, Paused offers Resume, and any
            // other state offers Make Active Again. Each sends the new status with a status_at
            // stamp of now.
            if (goal.State == GoalState.Active)
                menu.Items.Add(Item("Pause", "\uE769", () => store.PatchGoalAsync(goal.Id,
                    new JsonObject { ["status"] = "paused", ["status_at"] = TodoDates.Now() })));
            else if (goal.State == GoalState.Paused)
                menu.Items.Add(Item("Resume", "\uE768", () => store.PatchGoalAsync(goal.Id,
                    new JsonObject { ["status"] = "active", ["status_at"] = TodoDates.Now() })));
            else
                menu.Items.Add(Item("Make Active Again", "\uE7A7", () => store.PatchGoalAsync(goal.Id,
                    new JsonObject { ["status"] = "active", ["status_at"] = TodoDates.Now() })));
            // Achieved and Let It Go are left out only when the goal is already in that state, so
            // an achieved goal shows Make Active Again and Let It Go.
            if (goal.State != GoalState.Achieved)
                menu.Items.Add(Item("Mark Achieved", "\uE73E", () => store.PatchGoalAsync(goal.Id,
                    new JsonObject { ["status"] = "achieved", ["status_at"] = TodoDates.Now() })));
            if (goal.State != GoalState.LetGo)
                menu.Items.Add(Item("Let It Go", "\uE711", () => store.PatchGoalAsync(goal.Id,
                    new JsonObject { ["status"] = "let_go", ["status_at"] = TodoDates.Now() })));
            menu.Items.Add(new MenuFlyoutSeparator());

            // A project's tasks stay where they are — only the project goes (its tasks
            // lose their goal, not their place).
            var delete = Item("Delete Goal…", "\uE74D", () => ConfirmDeleteGoalCardAsync(store, goal));
            // The critical brush sets the destructive item apart from the state changes above it.
            delete.Foreground = PageKit.Critical;
            menu.Items.Add(delete);
        }

        return menu;
    }

    // Asks first and removes the goal only on the reader's okay.
    private async Task ConfirmDeleteGoalCardAsync(TasksStore store, Goal goal)
    {
        var ok = await PageKit.ConfirmAsync(XamlRoot, $"Delete “{goal.Shown}”?",
            "Its tasks are kept, with no goal.", "Delete Goal", "Cancel");
        // Cancel leaves both the goal and the open pane untouched.
        if (!ok) return;

        // The pane closes before the delete is sent, so the page does not stay on a goal that is
        // being removed.
        if (_selectedGoal == goal.Id)
            CloseTask();
        await store.DeleteGoalAsync(goal.Id);
    }

    // The goals that match the search, under one heading, one card each. False when
    // this gateway finds no goals or nothing matches, so the caller can go on.
    private bool RenderFoundGoals(TasksStore store, DateTimeOffset now)
    {
        // Returns false early when the gateway cannot find goals for the "all" scope, before any
        // search runs.
        if (!GoalViews.FindsGoals(store.GoalsSupported, "all")) return false;
        var found = GoalViews.Found(store.Goals, _query);
        if (found.Count == 0) return false;
        // The heading carries the match count, for example 3 for three found goals.
        _list.Children.Add(GoalGroupHeading(GoalGroupKey.Found, found.Count, true));
        foreach (var goal in found)
            _list.Children.Add(GoalCardView(GoalCardModel.Make(goal, store.Tasks, now, Zone), store));
        return true;
    }

    // A gateway whose add-on cannot name goals yet: a card saying what the gateway
    // needs, with a button to update the add-on.
    private UIElement GoalsLockedState(TasksStore store)
    {
        // The button reads "Updating…" while an update request is running, and "Update Add-on"
        // otherwise.
        var card = State("\uE7C1", "Goals Need a Newer Add-on",
            GoalsAddOn.StateText(Taltedex.Core.Gateways.HostWord.UpdateTarget),
            _goalsUpdateAsked ? "Updating…" : "Update Add-on",
            () => UpdateGoalsAddOnAsync(store));
        AutomationProperties.SetAutomationId(card, "goals.need-addon");
        return card;
    }

    private async Task UpdateGoalsAddOnAsync(TasksStore goals)
    {
        // A second press while a refresh is still running returns at once, so only one forced
        // refresh is sent.
        if (_goalsUpdateAsked) return;
        _goalsUpdateAsked = true;
        // Rendering before the await is what puts "Updating…" on screen. The finally clears the
        // flag and renders again even when the refresh throws.
        Render();
        try { await goals.RefreshAsync(force: true); }
        finally { _goalsUpdateAsked = false; Render(); }
    }

    /// <summary>
    /// Draws a task's goal mark as a 12-pixel ring around a 5-pixel dot, grey when the task is done
    /// and in the goal's tint otherwise, and names it and gives it a tooltip with the goal's shown
    /// title.
    /// </summary>
    private static FrameworkElement GoalMarkView(Goal goal, bool done)
    {
        var tint = done ? PageKit.Rgb(0x8e, 0x8e, 0x93) : Tint(goal.Tint);
        var mark = new Grid { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        mark.Children.Add(new Ellipse { Width = 12, Height = 12, Stroke = PageKit.Solid(tint), StrokeThickness = 1.5 });
        mark.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = PageKit.Solid(tint),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetAutomationId(mark, "tasks.goal-mark");
        AutomationProperties.SetName(mark, goal.Shown);
        ToolTipService.SetToolTip(mark, goal.Shown);
        return mark;
    }

    // The Add to Goal submenu for one task: each choice becomes an item, and a choice
    // with children opens a submenu of them. Null when this gateway offers no goal
    // choices at all.
    private MenuFlyoutSubItem? AddToGoalMenu(TasksStore store, TodoTask task)
    {
        var choices = GoalChoices.Menu(task, store.Goals, store.GoalsSupported);
        // A null result from the choices means the task's menu gets no Add to Goal entry at all.
        if (choices == null) return null;
        var menu = new MenuFlyoutSubItem { Text = "Add to Goal",
            Icon = new FontIcon { Glyph = "\uE91F" } };
        AutomationProperties.SetAutomationId(menu, "tasks.add-to-goal");
        foreach (var choice in choices) menu.Items.Add(GoalChoiceItem(store, task, choice));
        return menu;
    }

    /// <summary>
    /// Builds one choice recursively. Children are checked first, so a choice that has any children
    /// is always a submenu, whatever its kind.
    /// </summary>
    private MenuFlyoutItemBase GoalChoiceItem(TasksStore store, TodoTask task, GoalChoice choice)
    {
        if (choice.Children.Count > 0)
        {
            var submenu = new MenuFlyoutSubItem { Text = choice.Title,
                Icon = new FontIcon { Glyph = "\uE91F" } };
            foreach (var child in choice.Children) submenu.Items.Add(GoalChoiceItem(store, task, child));
            return submenu;
        }

        if (choice.Kind == GoalChoiceKind.OpenGoal)
            return Item(choice.Title, "\uE8A7",
                () =>
                {
                    // With no goal attached, Open clears both the query and the search box,
                    // switches to the Goals view, and renders it.
                    if (choice.Goal is { } goal) OpenGoal(goal);
                    else
                    {
                        _query = "";
                        _search.Text = "";
                        _view = TodoView.Goals;
                        Render();
                    }
                });

        if (choice.Kind == GoalChoiceKind.NoGoal)
            return Item(choice.Title, "\uE738", () => SetGoalAsync(store, task.Id, null, null));

        // Every remaining kind becomes a toggle checked from Ticked; only Goal choices get an
        // icon, so a milestone row shows none.
        var item = new ToggleMenuFlyoutItem { Text = choice.Title, IsChecked = choice.Ticked };
        if (choice.Kind == GoalChoiceKind.Goal)
            item.Icon = new FontIcon { Glyph = "\uE91F" };
        // Sends both the choice's goal and its milestone, so picking a milestone sets the two
        // together.
        item.Click += (_, _) => SetGoalAsync(store, task.Id, choice.Goal, choice.Milestone);
        return item;
    }

    // Refuse, in words, rather than sending a change a read-only gateway will refuse to
    // keep; everywhere else the gateway gets the edit at once.
    private async Task SetGoalAsync(TasksStore store, string taskId, string? goal, string? milestone)
    {
        // The read-only check is made here before the store call, and the reader sees a notice
        // instead of a failed edit.
        if (store.ReadOnlyGateway)
        {
            _notice.Show("Changes are off for this gateway.");
            return;
        }

        await store.SetGoalAsync(taskId, goal, milestone);
    }

    // The accent "New Goal" row that starts a new goal.
    private FrameworkElement NewGoalRow()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new FontIcon { Glyph = "\uE710", FontSize = 13, Foreground = PageKit.Accent });
        content.Children.Add(new TextBlock { Text = "New Goal", FontSize = 15, Foreground = PageKit.Accent });
        // The quiet style with an accent icon and label makes the button read as a plain row. Its
        // automation name is set directly because its content is a panel, not text.
        var row = new Button { Content = content, Style = PageKit.Style("QuietButtonStyle"),
            Padding = new Thickness(10), Margin = new Thickness(0, 4, 0, 0) };
        AutomationProperties.SetName(row, "New Goal");
        AutomationProperties.SetAutomationId(row, "goals.new");
        row.Click += (_, _) => NewGoal();
        return row;
    }
}

/*
 * Shows and edits one goal in a side pane built in code. The constructor lays out a fixed top bar
 * and a scrolling body. Each call to Render clears that body and rebuilds it from the TasksStore's
 * current goal, tasks and offers, unless the user is typing in one of its text boxes, whose latest
 * instances are kept in fields. Edits go out as store calls, mostly JSON patches on the goal,
 * rather than changing any model held here. The number, date and team editors run as
 * ContentDialogs, and the chat actions hand off to the Navigator.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using System.Text.Json.Nodes;

namespace IxdaZo.Features.Tasks;

// One goal: its name, why, tint, due date, status, milestones and the
// tasks it's driven out with (which open as ordinary detail panes).
internal sealed class GoalDetailPane : UserControl
{
    /// <summary>
    /// Holds the goal, its tasks and its offers, and receives every edit; Render reads it afresh on
    /// each call.
    /// </summary>
    readonly TasksStore _store;
    /// <summary>
    /// Only the id is kept, so each Render and the delete confirmation look the goal up again and
    /// get either the store's latest copy or null once it is gone.
    /// </summary>
    readonly string _goalId;
    /// <summary>
    /// The hosting page, used to close this pane and to open or toggle the nested tasks.
    /// </summary>
    readonly TasksPage _page;
    /// <summary>
    /// The local zone is shared by all date parsing and wording here, including the due-date
    /// picker's read and write, so both sides agree on which day a due value means.
    /// </summary>
    static readonly TimeZoneInfo Zone = TimeZoneInfo.Local;

    /// <summary>
    /// These point at the boxes made by the latest Render, which replaces them each time; Typing
    /// reads their focus and text.
    /// </summary>
    TextBox? _titleBox, _whyBox, _newMilestoneBox, _newTaskBox;
    /// <summary>
    /// Holds everything below the top bar; Render clears and refills it, while the bar is built
    /// once in the constructor.
    /// </summary>
    readonly StackPanel _body = new() { Spacing = 8, Padding = new(16, 4, 16, 24) };
    /// <summary>
    /// Kept outside the body so Render can retitle it from the goal's state without rebuilding the
    /// bar.
    /// </summary>
    readonly TextBlock _barTitle = PageKit.Text("Goals", 14, semibold: true);

    public GoalDetailPane(TasksStore store, string goalId, TasksPage page)
    {
        _store = store;
        _goalId = goalId;
        _page = page;
        AutomationProperties.SetAutomationId(this, "tasks.goal-pane");

        var close = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 14 }, Style = PageKit.Style("QuietButtonStyle") };
        AutomationProperties.SetName(close, "Close Goal");
        // Closing goes through the page rather than removing this control directly.
        close.Click += (_, _) => _page.CloseTask();

        // A command menu for the goal.
        var menu = new MenuFlyout();
        var deleteItem = new MenuFlyoutItem { Text = "Delete Goal", Icon = new FontIcon { Glyph = "\uE74D" }, Foreground = PageKit.Critical };
        // Deletion asks for confirmation first; see ConfirmDeleteGoalAsync.
        deleteItem.Click += (_, _) => ConfirmDeleteGoalAsync();
        menu.Items.Add(deleteItem);

        var actions = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 14 }, Style = PageKit.Style("QuietButtonStyle"), Flyout = menu };
        AutomationProperties.SetName(actions, "Goal Actions");

        _barTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _barTitle.VerticalAlignment = VerticalAlignment.Center;

        // Three columns: the close button on the left (column 0 by default), the title stretched
        // across the middle and the actions menu on the right.
        var bar = new Grid { Padding = new(8, 8, 8, 4) };
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.Children.Add(close);
        Grid.SetColumn(_barTitle, 1);
        bar.Children.Add(_barTitle);
        Grid.SetColumn(actions, 2);
        bar.Children.Add(actions);

        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        root.Children.Add(bar);
        // With horizontal scrolling disabled, body content wraps to the pane's width instead of
        // growing sideways.
        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;
        // The first fill happens here, so the pane shows the goal as soon as it is constructed.
        Render();
    }

    /// <summary>
    /// Render skips rebuilding while the title or why box has focus, or an add box has focus and
    /// holds text, so a store refresh never wipes text the user is typing. FocusState is Unfocused
    /// only when the box holds no focus at all.
    /// </summary>
    bool Typing => new TextBox?[] { _titleBox, _whyBox }
        .Any(b => b is not null && b.FocusState != FocusState.Unfocused)
        || new TextBox?[] { _newMilestoneBox, _newTaskBox }
        .Any(b => b is not null && b.FocusState != FocusState.Unfocused && b.Text.Length > 0);

    /// <summary>
    /// Public so the owner can call it again when the store changes; each call throws away the
    /// body's controls and builds new ones from the store's current state.
    /// </summary>
    public void Render()
    {
        // For example, with focus in the title box a refresh is skipped and the unsaved text
        // stays; the rebuild happens on the next call after focus has left.
        if (Typing) return;
        // Captured before the old boxes are dropped. An add box can only have focus here if it is
        // empty, since Typing would have returned otherwise. The new box then takes focus once it
        // loads, so several entries can be added in a row with Enter.
        bool msFocused = _newMilestoneBox is { FocusState: not FocusState.Unfocused };
        bool taskFocused = _newTaskBox is { FocusState: not FocusState.Unfocused };
        _body.Children.Clear();
        var goal = _store.FindGoal(_goalId);
        // For a deleted goal, a notice replaces the body; the pane stays open until the user
        // closes it.
        if (goal is null)
        {
            _barTitle.Text = "Goals";
            _body.Children.Add(PageKit.Text("This goal was deleted.", 14, foreground: PageKit.Secondary, wrap: true));
            return;
        }
        var now = DateTimeOffset.Now;
        // Fraction may be null, which the ring shows as 0; pace may be null, which leaves it out
        // of the summary line.
        var fraction = GoalViews.Fraction(goal, _store.Tasks);
        var pace = GoalViews.Pace(goal, _store.Tasks, now, Zone);
        var (r, g, b) = GoalTints.Rgb(goal.Tint);
        var tint = PageKit.Rgb(r, g, b);

        _barTitle.Text = goal.State switch { GoalState.Someday => "Someday Goal", GoalState.Achieved => "Achieved Goal", GoalState.LetGo => "Let Go", _ => "Goal" };

        // Identity — progress ring beside the editable name, plus the live summary line.
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Value is a whole percent: a fraction of 0.456 gives Math.Round(45.6) = 46. Someday and
        // let-go goals draw the ring gray instead of in the goal's tint.
        var ring = new ProgressRing
        {
            IsIndeterminate = false, IsActive = true, Width = 38, Height = 38,
            Minimum = 0, Maximum = 100, Value = Math.Round((fraction ?? 0) * 100),
            Foreground = PageKit.Solid(goal.State is GoalState.Someday or GoalState.LetGo ? PageKit.Rgb(0x8E, 0x8E, 0x93) : tint),
            Background = PageKit.Brush("ControlStrongStrokeColorDisabledBrush"),
            VerticalAlignment = VerticalAlignment.Top,
        };
        head.Children.Add(ring);
        var idn = new StackPanel { Spacing = 4 };
        _titleBox = new TextBox
        {
            Text = goal.Title, FontSize = 19, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            PlaceholderText = "Goal name",
            BorderThickness = new(0), Background = PageKit.Solid(Colors.Transparent),
        };
        // Saving on focus loss covers both tabbing away and clicking elsewhere; SaveTitle ignores
        // blank or unchanged text.
        _titleBox.LostFocus += (_, _) => SaveTitle();
        // Enter is marked handled and saves at once. Focus is then put back on the box, which
        // keeps Typing true, so the refresh after the patch waits until the user leaves the box.
        _titleBox.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; SaveTitle(); _titleBox.Focus(FocusState.Programmatic); } };
        idn.Children.Add(_titleBox);
        _whyBox = new TextBox
        {
            Text = goal.Why, FontSize = 13, TextWrapping = TextWrapping.Wrap, PlaceholderText = "Why it matters",
            BorderThickness = new(0), Background = PageKit.Solid(Colors.Transparent), Foreground = PageKit.Secondary,
        };
        // Why has no Enter handler, so it saves only when focus leaves; SaveWhy stores a blank why
        // too.
        _whyBox.LostFocus += (_, _) => SaveWhy();
        idn.Children.Add(_whyBox);
        // The store's summary line, followed by " · " and the pace words only when Pace returned a
        // value.
        var summary = GoalViews.Line(goal, _store.Tasks, now, Zone) + (pace is { } ? " · " + pace.Words : "");
        idn.Children.Add(PageKit.Text(summary, 12, foreground: PageKit.Secondary, wrap: true));
        Grid.SetColumn(idn, 1);
        head.Children.Add(idn);
        _body.Children.Add(head);

        // One calm command row instead of a stack of stock action tiles.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(0, 4, 0, 4) };
        actions.Children.Add(StatusMenuButton(goal));
        actions.Children.Add(PageKit.Quiet("Goal Chat", () => OpenGoalChat(goal)));
        actions.Children.Add(PageKit.Quiet("Draft Plan", () => AskBotForSetupPlan(goal)));
        // Shown when the store can make goal pages, or when this goal already has one.
        if (_store.PagesSupported || goal.PageAt is not null)
            actions.Children.Add(PageKit.Quiet("Goal Page", () => OpenGoalPageAsync(goal)));
        // Keep them one row: scroll sideways instead of wrapping into a second line.
        _body.Children.Add(new ScrollViewer { Content = actions, HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled });

        // Setup fields — value buttons edit in a popup dialog.
        _body.Children.Add(FieldRow("Number", goal.Measure is { } m ? GoalViews.MeasureWords(m, true) : "Add a target number", () => EditMeasureAsync(goal)));
        string? dueStr = goal.Due;
        var due = dueStr is { Length: >= 10 } d && TodoDates.Day(d[..10], Zone) is { } dd ? dd : (DateTimeOffset?)null;
        _body.Children.Add(FieldRow("Target Date", due is { } dd2 ? TodoWords.MonthDay(dd2, now, Zone) : "No date", () => EditDueDateAsync(goal)));
        _body.Children.Add(FieldRow("Team", GoalTeamPick.Summary(goal, PageKit.BotName), () => EditTeamAsync(goal)));

        // A bot's sense that an active goal looks achieved, with buttons to answer it.
        if (goal.Offer is { Kept: false } gOffer && goal.State == GoalState.Active)
        {
            var gofCard = new StackPanel { Spacing = 6 };
            gofCard.Children.Add(PageKit.Text($"{PageKit.BotName(gOffer.By)} thinks this goal looks achieved", 13, semibold: true, foreground: PageKit.Solid(PageKit.Green), wrap: true));
            if (!string.IsNullOrWhiteSpace(gOffer.Text)) gofCard.Children.Add(PageKit.Text(gOffer.Text!, 13, wrap: true));
            var gofButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            gofButtons.Children.Add(PageKit.Push("Mark Achieved", () => _store.AnswerGoalLooksDoneAsync(goal.Id, true)));
            gofButtons.Children.Add(PageKit.Quiet("Keep Going", () => _store.AnswerGoalLooksDoneAsync(goal.Id, false)));
            gofCard.Children.Add(gofButtons);
            _body.Children.Add(PageKit.Card(gofCard, 10));
        }
        // A stalled goal offers three ways out. Pause and Let Go set the status directly with a
        // fresh status_at, the same patch the status menu sends.
        if (GoalStall.IsStalled(goal, _store.Tasks, now))
        {
            var stall = new StackPanel { Spacing = 6 };
            stall.Children.Add(PageKit.Text("Quiet Goal", 13, semibold: true, foreground: PageKit.Solid(PageKit.Orange), wrap: true));
            stall.Children.Add(PageKit.Text(GoalStall.Message(goal, _store.Tasks, now), 13, foreground: PageKit.Secondary, wrap: true));
            var stallButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            stallButtons.Children.Add(PageKit.Push("Keep Going", () => _store.KeepGoalGoingAsync(goal.Id), primary: false));
            stallButtons.Children.Add(PageKit.Quiet("Pause", () => _store.PatchGoalAsync(goal.Id, new JsonObject { ["status"] = "paused", ["status_at"] = TodoDates.Now() })));
            var letGo = PageKit.Quiet("Let Go", () => _store.PatchGoalAsync(goal.Id, new JsonObject { ["status"] = "let_go", ["status_at"] = TodoDates.Now() }));
            letGo.Foreground = PageKit.Critical;
            stallButtons.Children.Add(letGo);
            stall.Children.Add(stallButtons);
            _body.Children.Add(PageKit.Card(stall, 10));
        }

        // Offers for this goal that still wait for an answer or can be undone.
        foreach (var offer in _store.Offers.Where(o => o.GoalId == goal.Id && (o.IsWaiting || o.Undoable)))
            _body.Children.Add(RenderGoalOfferCard(offer, now));

        // Where the goal stands, or else the latest check-in.
        if (goal.Stands is { } stands)
        {
            var card = new StackPanel { Spacing = 4 };
            card.Children.Add(PageKit.Text("Where It Stands", 12, semibold: true, foreground: PageKit.Secondary, wrap: true));
            card.Children.Add(PageKit.Text(stands.Summary, 13, wrap: true));
            if (!string.IsNullOrWhiteSpace(stands.Next)) card.Children.Add(PageKit.Text($"Next: {stands.Next}", 12, foreground: PageKit.Accent, wrap: true));
            _body.Children.Add(PageKit.Card(card, 10));
        }
        else if (goal.Checkin is { } check)
        {
            var card = new StackPanel { Spacing = 4 };
            card.Children.Add(PageKit.Text($"Check-in from {PageKit.BotName(check.By)}", 12, semibold: true, foreground: PageKit.Secondary, wrap: true));
            card.Children.Add(PageKit.Text(check.Summary, 13, wrap: true));
            _body.Children.Add(PageKit.Card(card, 10));
        }

        // Milestones — checkable sub-goals with their tasks nested.
        _body.Children.Add(PageKit.Header($"Milestones ({goal.Milestones.Count(m => m.Done)}/{goal.Milestones.Count})"));
        foreach (var milestone in goal.Milestones)
        {
            var card = new StackPanel { Spacing = 4 };
            var head2 = new Grid { ColumnSpacing = 8 };
            head2.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            head2.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var mcb = new CheckBox { IsChecked = milestone.Done, Content = milestone.Title, MinWidth = 0 };
            // Sends the checkbox's new state. The box shows it at once, and the store's refresh
            // later rebuilds it from the saved value.
            mcb.Click += (_, _) => _store.SetGoalMilestoneDoneAsync(goal.Id, milestone.Id, mcb.IsChecked == true);
            head2.Children.Add(mcb);
            var drop = new Button { Content = new FontIcon { Glyph = "\uE74D", FontSize = 12 }, Style = PageKit.Style("QuietButtonStyle") };
            AutomationProperties.SetName(drop, "Delete Milestone");
            drop.Click += (_, _) => _store.DeleteGoalMilestoneAsync(goal.Id, milestone.Id);
            Grid.SetColumn(drop, 1);
            head2.Children.Add(drop);
            card.Children.Add(head2);
            // Tasks tied to this milestone are listed under its title.
            foreach (var t in GoalViews.TasksOf(goal, milestone.Id, _store.Tasks))
                card.Children.Add(NestedTaskRow(t));
            _body.Children.Add(PageKit.Card(card, 8));
        }
        _newMilestoneBox = new TextBox { PlaceholderText = "Add milestone… (Enter to save)" };
        _newMilestoneBox.KeyDown += (_, e) =>
        {
            // Blank or whitespace-only text is ignored, and the key is left unhandled.
            if (e.Key != VirtualKey.Enter || _newMilestoneBox.Text.Trim().Length == 0) return;
            e.Handled = true;
            var title = _newMilestoneBox.Text.Trim();
            // Cleared before the add so that Typing, which blocks only add boxes holding text,
            // lets the store's refresh rebuild the list; msFocused then moves focus to the new
            // box.
            _newMilestoneBox.Text = "";
            _ = _store.AddGoalMilestoneAsync(goal.Id, title);
        };
        // Focus waits for Loaded, when the rebuilt box is in the tree.
        if (msFocused) _newMilestoneBox.Loaded += (s, _) => ((TextBox)s).Focus(FocusState.Programmatic);
        _body.Children.Add(_newMilestoneBox);

        // Tasks driven by this goal but still outside any milestone.
        var loose = GoalViews.LooseTasks(goal, _store.Tasks);
        _body.Children.Add(PageKit.Header($"Tasks ({loose.Count})"));
        foreach (var t in loose) _body.Children.Add(NestedTaskRow(t));
        _newTaskBox = new TextBox { PlaceholderText = "Add task to this goal… (Enter to save)" };
        _newTaskBox.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter || _newTaskBox.Text.Trim().Length == 0) return;
            e.Handled = true;
            var t = TodoWire.NewTask(_newTaskBox.Text.Trim(), TodoWho.Me);
            t["goal"] = goal.Id;
            // Cleared before the add for the same reason as the milestone box, so the refresh can
            // rebuild the list and refocus the box.
            _newTaskBox.Text = "";
            _ = _store.AddAsync(t);
        };
        if (taskFocused) _newTaskBox.Loaded += (s, _) => ((TextBox)s).Focus(FocusState.Programmatic);
        _body.Children.Add(_newTaskBox);

        // Compares against the goal as this Render saw it. An empty title is never saved, and the
        // next rebuild puts the old title back in the box.
        void SaveTitle()
        {
            var newTitle = _titleBox!.Text.Trim();
            if (newTitle.Length > 0 && newTitle != goal.Title)
                _ = _store.PatchGoalAsync(goal.Id, new JsonObject { ["title"] = newTitle });
        }

        // Both sides are trimmed before comparing, so a change in surrounding spaces alone isn't
        // saved; unlike the title, a blank why is saved.
        void SaveWhy()
        {
            var newWhy = _whyBox!.Text.Trim();
            if (newWhy != goal.Why.Trim())
                _ = _store.PatchGoalAsync(goal.Id, new JsonObject { ["why"] = newWhy });
        }
    }

    // A goal offer card, edged in the accent color.
    FrameworkElement RenderGoalOfferCard(TodoOffer offer, DateTimeOffset now)
    {
        // Each section appears only when it has content: summary, built-on history, plan setup
        // rows, milestones, first tasks, buttons and foot.
        var card = new StackPanel { Spacing = 6 };
        card.Children.Add(PageKit.Text(TodoOfferRules.OfferTitle(offer, PageKit.BotName), 14, semibold: true, foreground: null, wrap: true));
        if (!string.IsNullOrWhiteSpace(offer.Summary))
            card.Children.Add(PageKit.Text(offer.Summary!, 13, foreground: PageKit.Secondary, wrap: true));

        var history = GoalOffers.BuiltOnLines(offer);
        if (history.Count > 0)
        {
            card.Children.Add(PageKit.Text("Built on:", 12, semibold: true, foreground: PageKit.Secondary, wrap: true));
            foreach (var line in history) card.Children.Add(PageKit.Text("• " + line, 12, foreground: PageKit.Secondary, wrap: true));
        }

        // The plan is only listed here, as a preview of what the offer holds.
        if (offer.Plan is { } plan)
        {
            foreach (var row in GoalOffers.SetupRows(plan, now, Zone))
                card.Children.Add(PageKit.Text(row.Label + ": " + row.Value, 12, wrap: true));
            if (plan.Milestones.Count > 0)
            {
                card.Children.Add(PageKit.Text("Milestones:", 12, semibold: true, foreground: PageKit.Secondary, wrap: true));
                foreach (var ms in plan.Milestones)
                    card.Children.Add(PageKit.Text("◦ " + ms.Title, 12, wrap: true));
            }
            if (plan.Tasks.Count > 0)
            {
                card.Children.Add(PageKit.Text("First tasks:", 12, semibold: true, foreground: PageKit.Secondary, wrap: true));
                foreach (var t in plan.Tasks)
                    card.Children.Add(PageKit.Text("☐ " + t.Title, 12, wrap: true));
            }
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 4, 0, 0) };
        foreach (var button in GoalOffers.Buttons(offer))
        {
            // Each pill answers the offer with its own button's action.
            var captured = button;
            var pill = PageKit.Push(captured.Label, () => _ = _store.AnswerOfferAsync(offer.Id, captured.Action), primary: captured.Primary);
            // A destructive action is drawn red only when it isn't the primary pill, which keeps
            // its own styling.
            if (captured.Destructive && !captured.Primary) pill.Foreground = PageKit.Critical;
            buttons.Children.Add(pill);
        }
        // An offer with no buttons gets no empty row.
        if (buttons.Children.Count > 0) card.Children.Add(buttons);

        var foot = GoalOffers.Foot(offer, PageKit.BotName);
        if (foot is not null) card.Children.Add(PageKit.Text(foot, 11, foreground: PageKit.Tertiary, wrap: true));

        var border = PageKit.Card(card, 12);
        // The accent edge sets offer cards apart from the plain check-in, stands and stall cards.
        border.BorderBrush = PageKit.Accent;
        return border;
    }

    // A compact task row; clicking it opens the task's full detail pane like anywhere else.
    FrameworkElement NestedTaskRow(TodoTask task)
    {
        // Two columns: the done circle sized to fit and the title filling the rest.
        var row = new Grid { ColumnSpacing = 8, Padding = new(4, 3, 4, 3) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // The circle toggles done through the page, while a tap elsewhere on the row opens the
        // task.
        row.Children.Add(TasksPage.Circle(task, () => _page.ToggleDone(task)));
        var title = PageKit.Text(task.Title.Length == 0 ? "Untitled Task" : task.Title, 13,
            foreground: task.IsDone ? PageKit.Secondary : null); // default color adapts light and dark; never hardcode near-black text over dark chrome
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        var border = new Border { Child = row, CornerRadius = new(6) };
        // Opens by id, so the page shows the task as the store currently has it.
        border.Tapped += (_, _) => _page.OpenTask(task.Id);
        return border;
    }

    /// <summary>
    /// Builds the status drop-down. Each item is checked when the goal's status string equals its
    /// wire value, and picking an item patches status with a fresh status_at. The button's label
    /// comes from the goal's state; any state other than Someday, Achieved or LetGo is labelled as
    /// Active.
    /// </summary>
    DropDownButton StatusMenuButton(Goal goal)
    {
        var menu = new MenuFlyout();
        void Add(string title, string wire)
        {
            var item = new ToggleMenuFlyoutItem { Text = title, IsChecked = goal.Status == wire };
            item.Click += (_, _) => _ = _store.PatchGoalAsync(goal.Id, new JsonObject { ["status"] = wire, ["status_at"] = TodoDates.Now() });
            menu.Items.Add(item);
        }
        Add("Active", "active");
        Add("Someday (Paused)", "paused");
        Add("Achieved", "achieved");
        Add("Let Go", "let_go");
        return new DropDownButton { Content = GoalViews.GroupTitle(goal.State switch { GoalState.Someday => GoalGroupKey.Someday, GoalState.Achieved => GoalGroupKey.Achieved, GoalState.LetGo => GoalGroupKey.LetGo, _ => GoalGroupKey.Active }), Flyout = menu };
    }

    /// <summary>
    /// The label sits in a fixed 88-wide column so the values line up; the value is a quiet button,
    /// left-aligned in the remaining space.
    /// </summary>
    static FrameworkElement FieldRow(string label, string value, Action onClick)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = new(88) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var l = PageKit.Text(label, 12, foreground: PageKit.Secondary, wrap: true);
        l.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(l);
        var button = PageKit.Quiet(value, onClick);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        return row;
    }

    void OpenGoalChat(Goal goal)
    {
        // One reusable session per goal: reopening it continues the same conversation.
        if (goal.Chat is { } chat)
        {
            Navigator.Go(new ChatDestination(chat.Profile, chat.SessionId, TaskChatLinks.GoalSessionTitle(goal)));
            return;
        }
        // With no saved session, the planner chosen from the bot names is used, falling back to
        // the first bot; with no bots at all nothing opens.
        var planner = GoalBots.PickPlanner(goal, PageKit.Bots.Select(b => b.Name).ToList());
        var bot = PageKit.Bots.FirstOrDefault(b => b.Name == planner) ?? PageKit.Bots.FirstOrDefault();
        if (bot is null) return;
        // Carry the goal's context into the session, same as task help — a fresh session is seeded on first send.
        if (bot.Canonical?.OpenId is { Length: > 0 } id)
            Navigator.Go(new ChatDestination(bot.Name, id, TaskChatLinks.GoalSessionTitle(goal), TaskChatLinks.OutgoingGoalPrompt(goal)));
        else
            Navigator.Go(new BotChatDestination(bot));
    }

    void AskBotForSetupPlan(Goal goal)
    {
        // Uses the same bot choice as OpenGoalChat, but before the saved-session check, so with no
        // bots the method returns even when the goal has a chat.
        var planner = GoalBots.PickPlanner(goal, PageKit.Bots.Select(b => b.Name).ToList());
        var bot = PageKit.Bots.FirstOrDefault(b => b.Name == planner) ?? PageKit.Bots.FirstOrDefault();
        if (bot is null) return;
        // The plan request goes along as the outgoing message in both chat forms; the plain bot
        // chat gets no request.
        var request = GoalBots.PlanRequest(goal);
        if (goal.Chat is { } chat)
            Navigator.Go(new ChatDestination(chat.Profile, chat.SessionId, TaskChatLinks.GoalSessionTitle(goal), request));
        else if (bot.Canonical?.OpenId is { Length: > 0 } id)
            Navigator.Go(new ChatDestination(bot.Name, id, TaskChatLinks.GoalSessionTitle(goal), request));
        else Navigator.Go(new BotChatDestination(bot));
    }

    async Task OpenGoalPageAsync(Goal goal)
    {
        // A failed fetch leaves html null, and a null or blank result makes the dialog show
        // DefaultGoalPage instead.
        string? html = null;
        try { html = await _store.Api.GetGoalPageHtmlAsync(goal.Id); } catch { }
        var dialog = new ContentDialog
        {
            Title = goal.Shown,
            Content = new ScrollViewer { Content = PageKit.Text(string.IsNullOrWhiteSpace(html) ? DefaultGoalPage(goal) : html!, 13, wrap: true), MaxHeight = 480 },
            CloseButtonText = "Done", DefaultButton = ContentDialogButton.Close,
        };
        await PageKit.ShowAsync(XamlRoot, dialog);
    }

    /// <summary>
    /// The shown name, the why, and then either the stands summary or the store's summary line,
    /// separated by blank lines.
    /// </summary>
    string DefaultGoalPage(Goal goal) => $"{goal.Shown}\n\n{goal.Why}\n\n{goal.Stands?.Summary ?? GoalViews.Line(goal, _store.Tasks, DateTimeOffset.Now, Zone)}";

    async Task EditMeasureAsync(Goal goal)
    {
        // Fields start from the current measure, or from 0, 0 and 100 when there is none. Numbers
        // are written and parsed with the invariant culture, so a decimal point means the same in
        // every locale.
        var cur = goal.Measure;
        var nowBox = new TextBox { Header = "Current number", Text = cur is not null ? cur.Now.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0" };
        var startBox = new TextBox { Header = "Start", Text = cur is not null ? cur.Start.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0" };
        var targetBox = new TextBox { Header = "Target", Text = cur is not null ? cur.Target.ToString(System.Globalization.CultureInfo.InvariantCulture) : "100" };
        var unitBox = new TextBox { Header = "Unit (optional, e.g. testers, $)", Text = cur?.Unit ?? "" };
        var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
        // The boxes are added in the order current, target, start, unit, not the order they were
        // created in.
        panel.Children.Add(nowBox); panel.Children.Add(targetBox); panel.Children.Add(startBox); panel.Children.Add(unitBox);
        var dialog = new ContentDialog
        {
            Title = "Goal Number", Content = panel,
            PrimaryButtonText = "Save", SecondaryButtonText = cur is not null ? "Remove Number" : "", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await PageKit.ShowAsync(XamlRoot, dialog);
        // Remove Number appears only for an existing measure, because an empty button text hides
        // the button; choosing it sets the measure to null.
        if (result == ContentDialogResult.Secondary) { await _store.UpdateGoalMeasureAsync(goal.Id, null); return; }
        if (result != ContentDialogResult.Primary) return;
        // Unreadable current or target text drops the edit with no save and no message, while
        // unreadable start falls back to 0; for example, "12.5" parses to 12.5.
        if (!double.TryParse(nowBox.Text, System.Globalization.CultureInfo.InvariantCulture, out var now)) return;
        if (!double.TryParse(startBox.Text, System.Globalization.CultureInfo.InvariantCulture, out var start)) start = 0;
        if (!double.TryParse(targetBox.Text, System.Globalization.CultureInfo.InvariantCulture, out var target)) return;
        // Source and history carry over from the old measure, or history starts empty; At stamps
        // the time of the edit.
        var measure = new GoalMeasure(unitBox.Text.Trim(), start, target, now)
        {
            At = TodoDates.Now(), Source = cur?.Source, History = cur?.History ?? []
        };
        await _store.UpdateGoalMeasureAsync(goal.Id, measure);
    }

    async Task EditDueDateAsync(Goal goal)
    {
        // The picker opens on the due day, or one month ahead when there is none.
        var picker = new CalendarDatePicker
        {
            Date = goal.Due is { Length: >= 10 } d && TodoDates.Day(d[..10], Zone) is { } dd ? dd : DateTimeOffset.Now.AddMonths(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var dialog = new ContentDialog
        {
            Title = "Target Date", Content = picker,
            PrimaryButtonText = "Set", SecondaryButtonText = goal.Due is not null ? "Clear Date" : "", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await PageKit.ShowAsync(XamlRoot, dialog);
        if (result == ContentDialogResult.Secondary)
            await _store.PatchGoalAsync(goal.Id, new JsonObject { ["due"] = null });
        else if (result == ContentDialogResult.Primary && picker.Date is { } p)
            await _store.PatchGoalAsync(goal.Id, new JsonObject { ["due"] = TodoDates.Wire(p, zone: Zone) });
    }

    async Task EditTeamAsync(Goal goal)
    {
        // "Just Me" is tagged with an empty string, which matches a goal with no lead because a
        // null lead is compared as "".
        var leadBox = new ComboBox { Header = "Lead Bot", MinWidth = 220 };
        leadBox.Items.Add(new ComboBoxItem { Content = "Just Me (no lead bot)", Tag = "" });
        foreach (var bot in PageKit.Bots) leadBox.Items.Add(new ComboBoxItem { Content = bot.DisplayName, Tag = bot.Name });
        var leadIndex = leadBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(i => i.Tag as string == (goal.Lead ?? ""));
        // A lead not found among the items, such as a bot no longer listed, falls back to "Just
        // Me".
        leadBox.SelectedIndex = leadIndex >= 0 ? leadIndex : 0;
        var helpers = new StackPanel { Spacing = 4 };
        // The name is kept beside each box because the box shows the display name while the goal
        // stores bot names.
        var helperBoxes = new List<(string Name, CheckBox Box)>();
        foreach (var bot in PageKit.Bots)
        {
            var box = new CheckBox { Content = bot.DisplayName, IsChecked = goal.Helpers.Contains(bot.Name) };
            helperBoxes.Add((bot.Name, box));
            helpers.Children.Add(box);
        }
        var autoAdds = new ToggleSwitch { Header = "Let bots add tasks without asking", IsOn = goal.Adds == "auto", OnContent = "Automatic", OffContent = "Ask first" };
        var knownAll = new ToggleSwitch { Header = "Share goal context with all bots", IsOn = goal.KnownToAll, OnContent = "Shared", OffContent = "Team only" };
        var panel = new StackPanel { Spacing = 10, MinWidth = 340 };
        panel.Children.Add(leadBox);
        // The helper header and list are added only when there are bots.
        if (helperBoxes.Count > 0) { panel.Children.Add(PageKit.Header("Helper Bots")); panel.Children.Add(helpers); }
        panel.Children.Add(autoAdds);
        panel.Children.Add(knownAll);
        var dialog = new ContentDialog
        {
            Title = "Goal Team", Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        };
        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
        // Empty for "Just Me"; GoalTeamPick.PatchFields turns the lead, helpers, adds mode and
        // sharing flag into one patch.
        var lead = (leadBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var picked = helperBoxes.Where(x => x.Box.IsChecked == true).Select(x => x.Name).ToList();
        var patch = GoalTeamPick.PatchFields(lead, picked, autoAdds.IsOn ? "auto" : "ask", knownAll.IsOn);
        await _store.PatchGoalAsync(goal.Id, patch);
    }

    async Task ConfirmDeleteGoalAsync()
    {
        // Looked up again because the goal may have changed or been deleted since the menu was
        // built.
        var goal = _store.FindGoal(_goalId);
        if (goal is null) return;
        if (!await PageKit.ConfirmAsync(XamlRoot, $"Delete “{goal.Shown}”?", "Its tasks are kept, with no goal.", "Delete Goal", "Cancel")) return;
        // The pane closes before the delete is awaited; the goal's tasks stay, as the prompt says.
        _page.CloseTask();
        await _store.DeleteGoalAsync(goal.Id);
    }
}

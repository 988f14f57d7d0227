/*
 * Builds and keeps up to date a scrolling pane for one goal, which it looks up by id in the shared
 * TasksStore on every render instead of holding it. Render tears down and rebuilds the whole body
 * from the store's current goal, tasks and offers. It stops early while the title or why box has
 * focus, or an add box has focus and holds text, so a refresh cannot erase typing. Every edit,
 * whether inline text, a menu choice, a dialog or an offer answer, goes to the store as a patch
 * or a dedicated call, and callers invoke Render again to show the result. Unloading flushes
 * uncommitted title and why text, the owning TasksPage handles closing, opening tasks and toggling
 * done, and a read-only gateway hides or disables every write path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using IxdaZo.Features.QuickActions;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SkiaSharp;
using Windows.UI;
using Windows.UI.Text;
using Windows.System;

#nullable enable
namespace IxdaZo.Features.Tasks;

/// <summary>A goal's pane: what it is and where it stands. The goal wears its tint and its own progress ring.</summary>
internal sealed class GoalDetailPane : UserControl
{
	/// <summary>
	/// The store is the only source of goal data; the pane keeps just the id and re-reads the goal
	/// each time, so a goal deleted elsewhere shows a notice rather than stale fields.
	/// </summary>
	private readonly TasksStore _store;
	private readonly string _goalId;
	/// <summary>
	/// Owning page, used to close this pane, open a nested task and toggle a task's done state.
	/// </summary>
	private readonly TasksPage _page;
	/// <summary>
	/// Scrolling body that Render clears and refills; the top bar lives outside it and is built
	/// once.
	/// </summary>
	private readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(16, 4, 16, 24) };
	/// <summary>
	/// Reassigned on every render. Typing and FlushUnsavedEdits read whichever boxes the latest
	/// render built, and each box stays null until a render creates it.
	/// </summary>
	private TextBox? _titleBox, _whyBox, _newMilestoneBox, _newTaskBox;
	/// <summary>
	/// Shows the goal's state label, or "Goals" once the goal no longer exists.
	/// </summary>
	private readonly TextBlock _barTitle = PageKit.Text("Goals", 14, true);
	/// <summary>
	/// Offer ids whose milestone and task lists are shown in full. The set is kept across renders,
	/// and because it is keyed by offer, one "more" link expands both lists of that offer.
	/// </summary>
	private readonly HashSet<string> _expandedOffers = new();
	/// <summary>
	/// The local time zone is read once for the type and passed to every day, pace and date
	/// calculation in the pane.
	/// </summary>
	private static readonly TimeZoneInfo Zone = TimeZoneInfo.Local;

	public GoalDetailPane(TasksStore store, string goalId, TasksPage page)
	{
		_store = store; _goalId = goalId; _page = page;
		AutomationProperties.SetAutomationId(this, "tasks.goal-pane");

		// Top bar: close, title, more.
		Button back = new() { Content = new FontIcon { Glyph = "\uE711", FontSize = 14 }, Style = PageKit.Style("QuietButtonStyle") };
		AutomationProperties.SetName(back, "Close Goal");
		// Closing goes through the page, which decides which detail pane is showing.
		back.Click += (_, _) => _page.CloseTask();
		var menu = new MenuFlyout();
		// The menu is refilled on every open so its items match the goal's state at that moment,
		// not its state when the pane was built.
		menu.Opening += (_, _) => FillMoreMenu(menu);
		Button more = new() { Content = new FontIcon { Glyph = "\uE712", FontSize = 14 }, Style = PageKit.Style("QuietButtonStyle"), Flyout = menu };
		AutomationProperties.SetName(more, "Goal Actions");

		_barTitle.HorizontalAlignment = HorizontalAlignment.Center;
		_barTitle.VerticalAlignment = VerticalAlignment.Center;

		// Three columns: the close button at natural width, the centred title taking the remaining
		// space, and the actions button at natural width.
		var bar = new Grid { Padding = new Thickness(8, 8, 8, 4) };
		bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		bar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
		bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		bar.Children.Add(back);
		Grid.SetColumn(_barTitle, 1);
		bar.Children.Add(_barTitle);
		Grid.SetColumn(more, 2);
		bar.Children.Add(more);

		// Row 0 holds the bar at its natural height and row 1 holds the scroller, which takes the
		// rest.
		var root = new Grid();
		root.RowDefinitions.Add(new() { Height = GridLength.Auto });
		root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
		root.Children.Add(bar);
		// Horizontal scrolling is off so wrapped text in the body wraps to the pane's width
		// instead of running off to the side.
		var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollMode = ScrollMode.Disabled };
		Grid.SetRow(scroll, 1);
		root.Children.Add(scroll);
		Content = root;
		// Title and why normally commit on LostFocus (and the title also on Enter), so leaving the
		// pane commits any text that never lost focus.
		Unloaded += (_, _) => FlushUnsavedEdits();
		// First fill; later fills happen when callers invoke Render after store changes.
		Render();
	}

	/// <summary>Push any uncommitted name/why text so navigating away does not discard it.</summary>
	internal void FlushUnsavedEdits()
	{
		// Re-reads the goal; nothing is sent when it is gone or the gateway is read-only.
		var goal = _store.FindGoal(_goalId);
		if (goal == null || _store.ReadOnlyGateway) return;
		var fields = new JsonObject();
		// Each box is null until a render has built it, so each is checked separately.
		if (_titleBox != null)
		{
			var title = _titleBox.Text.Trim();
			// A title cleared to blank is never sent, so a goal cannot be renamed to nothing; an
			// unchanged title is skipped too.
			if (title.Length > 0 && title != goal.Title) fields["title"] = title;
		}
		if (_whyBox != null)
		{
			var why = _whyBox.Text.Trim();
			// Both sides are trimmed, so "Run a 10k " against stored "Run a 10k" sends nothing,
			// while a box emptied by the user does send an empty why.
			if (why != goal.Why.Trim()) fields["why"] = why;
		}
		// Both changes travel in one patch, and a patch is sent only when at least one field
		// changed.
		if (fields.Count > 0) _store.PatchGoalAsync(goal.Id, fields);
	}

	/// <summary>Don't wipe in-progress text on a background refresh.</summary>
	private bool Typing => new TextBox?[] { _titleBox, _whyBox }
		.Any(box => box is { FocusState: not FocusState.Unfocused })
		|| new TextBox?[] { _newMilestoneBox, _newTaskBox }
		.Any(box => box is { FocusState: not FocusState.Unfocused, Text.Length: > 0 });

	private void FillMoreMenu(MenuFlyout menu)
	{
		// Opening fires on every open, so clearing first keeps items from piling up; with no goal
		// the menu stays empty.
		menu.Items.Clear();
		var goal = _store.FindGoal(_goalId);
		if (goal == null) return;
		// The page entry shows when either pages feature is supported or the goal already has a
		// page, the same test the action row and the Where It Stands link use.
		if (_store.GoalPagesSupported || _store.PagesSupported || goal.PageAt != null)
			menu.Items.Add(MenuItem("Goal Page", "\uE8A5", () => OpenGoalPageAsync(goal)));
		// Asking for an update needs bot support and a lead bot, because the question is sent to
		// the lead through goal chat.
		if (_store.GoalBotsSupported && goal.Lead != null)
			menu.Items.Add(MenuItem("Ask for an Update", "\uE8BD", () => AskForUpdate(goal)));
		// Team editing needs goal bots, at least one known bot and write access.
		if (_store.GoalBotsSupported && PageKit.Bots.Count > 0 && !_store.ReadOnlyGateway)
			menu.Items.Add(MenuItem(goal.Team.Count == 0 ? "Add Bots…" : "Bots…", "\uE716", () => EditTeamAsync(goal)));
		// Pinning is offered even on a read-only gateway, ahead of the write-only section.
		menu.Items.Add(FavoritesPinAction.ForGoal(goal.Id, goal.Shown, null));
		if (!_store.ReadOnlyGateway)
		{
			menu.Items.Add(new MenuFlyoutSeparator());
			// Exactly one of Pause, Resume or Make Active Again appears: active goals can pause,
			// paused goals resume, and achieved or let-go goals return to active.
			if (goal.State == GoalState.Active)
				menu.Items.Add(MenuItem("Pause", "\uE769", () => SetStatusAsync(goal, "paused")));
			else if (goal.State == GoalState.Paused)
				menu.Items.Add(MenuItem("Resume", "\uE768", () => SetStatusAsync(goal, "active")));
			else
				menu.Items.Add(MenuItem("Make Active Again", "\uE7A7", () => SetStatusAsync(goal, "active")));
			// Achieved and Let It Go are hidden only when the goal is already in that state, so a
			// paused goal can be marked achieved directly.
			if (goal.State != GoalState.Achieved) menu.Items.Add(MenuItem("Mark Achieved", "\uE73E", () => SetStatusAsync(goal, "achieved")));
			if (goal.State != GoalState.LetGo) menu.Items.Add(MenuItem("Let It Go", "\uE711", () => SetStatusAsync(goal, "let_go")));
			menu.Items.Add(new MenuFlyoutSeparator());
			// Delete reads the goal again inside the confirm step instead of using this snapshot.
			var delete = MenuItem("Delete Goal…", "\uE74D", () => ConfirmDeleteGoalAsync());
			delete.Foreground = PageKit.Critical;
			menu.Items.Add(delete);
		}
	}

	/// <summary>
	/// Every status change sends the wire status together with a fresh status_at timestamp in one
	/// patch; the menus, the quiet-goal nudge and the status button all route through here.
	/// </summary>
	private Task<bool> SetStatusAsync(Goal goal, string status) =>
		_store.PatchGoalAsync(goal.Id, new JsonObject { ["status"] = status, ["status_at"] = TodoDates.Now() });

	/// <summary>
	/// Full rebuild with no diffing: every control and closure is recreated from the store's
	/// current data and from the goal snapshot read below.
	/// </summary>
	public void Render()
	{
		// Typing is true when the title or why box has focus, or an add box has focus and holds
		// text. Skipping then keeps the user's text and caret, and the next Render after focus
		// leaves picks up whatever changed.
		if (Typing) return;
		bool msFocused = _newMilestoneBox is { FocusState: not FocusState.Unfocused };
		bool taskFocused = _newTaskBox is { FocusState: not FocusState.Unfocused };
		_body.Children.Clear();
		var goal = _store.FindGoal(_goalId);
		// A missing goal leaves only a notice, and the bar falls back to "Goals".
		if (goal == null)
		{
			_barTitle.Text = "Goals";
			_body.Children.Add(PageKit.Text("This goal was deleted.", 14, false, PageKit.Secondary, true));
			return;
		}
		var now = DateTimeOffset.Now;
		// Fraction may be null when the goal has nothing to measure; the ring then shows 0.
		double? fraction = GoalViews.Fraction(goal, _store.Tasks);
		// Pace may be null, and then the subtitle line gets no pace words.
		GoalPace? pace = GoalViews.Pace(goal, _store.Tasks, now, Zone);
		var rgb = GoalTints.Rgb(goal.Tint);
		var tintBrush = PageKit.Rgb(rgb.Item1, rgb.Item2, rgb.Item3);
		// The bar names the state; Active and any other state read simply "Goal".
		_barTitle.Text = goal.State switch
		{
			GoalState.Paused => "Someday Goal",
			GoalState.Achieved => "Achieved Goal",
			GoalState.LetGo => "Let Go",
			_ => "Goal"
		};

		// Header: the tinted, named, dated ring with title/why.
		var header = new Grid { ColumnSpacing = 12 };
		header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
		// The ring value is the fraction as a whole percent on a 0–100 scale, for example 0.456
		// rounds to 46. Paused and let-go goals draw it grey instead of in the goal's tint.
		var goalRing = new ProgressRing
		{
			IsIndeterminate = false, IsActive = true, Width = 38, Height = 38,
			Minimum = 0, Maximum = 100, Value = Math.Round((fraction ?? 0) * 100),
			// Paused / let go goals show a neutral ring.
			Foreground = PageKit.Solid(goal.State is GoalState.Paused or GoalState.LetGo ? PageKit.Rgb(142, 142, 147) : tintBrush),
			Background = PageKit.Brush("ControlStrongStrokeColorDisabledBrush"),
			VerticalAlignment = VerticalAlignment.Top
		};
		header.Children.Add(goalRing);
		var text = new StackPanel { Spacing = 4 };
		// The title is edited inline, borderless so it reads as a heading, and becomes read-only
		// on a read-only gateway.
		_titleBox = new TextBox
		{
			Text = goal.Title, FontSize = 19, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
			PlaceholderText = "Goal name", BorderThickness = new Thickness(0),
			Background = PageKit.Solid(Microsoft.UI.Colors.Transparent), IsReadOnly = _store.ReadOnlyGateway
		};
		AutomationProperties.SetName(_titleBox, "Goal name");
		// Commits only a non-blank title that differs from the goal as read at this render.
		void CommitTitle()
		{
			var t = _titleBox.Text.Trim();
			if (t.Length > 0 && t != goal.Title) _store.PatchGoalAsync(goal.Id, new JsonObject { ["title"] = t });
		}
		_titleBox.LostFocus += (_, _) => CommitTitle();
		// Enter is marked handled so it inserts nothing; the title commits, then focus moves to
		// the pane so the box loses focus and Typing no longer holds back renders.
		_titleBox.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; CommitTitle(); Focus(FocusState.Programmatic); } };
		text.Children.Add(_titleBox);
		// The why box accepts Return, so Enter adds a new line; this text commits only on
		// LostFocus or on unload.
		_whyBox = new TextBox
		{
			AcceptsReturn = true, Text = goal.Why, FontSize = 13, TextWrapping = TextWrapping.Wrap,
			PlaceholderText = "Why it matters", BorderThickness = new Thickness(0),
			Background = PageKit.Solid(Microsoft.UI.Colors.Transparent), Foreground = PageKit.Secondary, IsReadOnly = _store.ReadOnlyGateway
		};
		AutomationProperties.SetName(_whyBox, "Why it matters");
		_whyBox.LostFocus += (_, _) =>
		{
			var why = _whyBox.Text.Trim();
			// Uses the same trimmed comparison as FlushUnsavedEdits; an emptied box is sent as an
			// empty why.
			if (why != goal.Why.Trim()) _store.PatchGoalAsync(goal.Id, new JsonObject { ["why"] = why });
		};
		text.Children.Add(_whyBox);
		// The subtitle is GoalViews.Line plus, when a pace exists, " · " and the pace words.
		string line = GoalViews.Line(goal, _store.Tasks, now, Zone) + (pace != null ? " · " + pace.Words : "");
		text.Children.Add(PageKit.Text(line, 12, false, PageKit.Secondary, true));
		Grid.SetColumn(text, 1);
		header.Children.Add(text);
		_body.Children.Add(header);

		// Top actions: status menu-button, chat, draft, page.
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 4) };
		// Goal Chat and Draft Plan always show; Goal Page follows the same test as the menu. The
		// row sits in a horizontal scroller with a hidden bar, so narrow panes can still reach
		// every button.
		actions.Children.Add(StatusMenuButton(goal));
		actions.Children.Add(PageKit.Quiet("Goal Chat", () => OpenGoalChat(goal)));
		actions.Children.Add(PageKit.Quiet("Draft Plan", () => AskBotForSetupPlan(goal)));
		if (_store.GoalPagesSupported || _store.PagesSupported || goal.PageAt != null) actions.Children.Add(PageKit.Quiet("Goal Page", () => OpenGoalPageAsync(goal)));
		_body.Children.Add(new ScrollViewer { Content = actions, HorizontalScrollMode = ScrollMode.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled });

		// Fields: the number, the target date, the team and the check-in.
		var measure = goal.Measure;
		// With no measure the row invites adding one. Otherwise it shows the measure words,
		// followed by " · " and the source words when SourceWords returns any.
		string measureLine = measure == null ? "Add a target number" :
			GoalViews.MeasureWords(measure, true) + (GoalBots.SourceWords(measure, now, PageKit.BotName, Zone) is { } mSource ? " · " + mSource : "");
		_body.Children.Add(FieldRow("Number", measureLine, () => EditMeasureAsync(goal)));
		_body.Children.Add(FieldRow("Target Date",
			goal.Due is { Length: >= 10 } d && TodoDates.Day(d[..10], Zone) is { } day
				? TodoWords.MonthDay(day, now, Zone) : "No date", () => EditDueDateAsync(goal)));
		// Each field row's value is a button that opens its editor dialog; the editors themselves
		// return at once on a read-only gateway.
		_body.Children.Add(FieldRow("Team", GoalTeamPick.Summary(goal, PageKit.BotName), () => EditTeamAsync(goal)));
		// The check-in row needs bot support and a lead, because the schedule belongs to the lead
		// bot.
		if (_store.GoalBotsSupported && goal.Lead != null)
			_body.Children.Add(FieldRow("Check-in", GoalBots.ReviewWords(goal.Review), () => EditReviewAsync(goal)));

		// Nudges: looks done, gone quiet, then this goal's offers.
		if (GoalBots.LooksDone(goal) is { } looksDone)
		{
			// Nudge cards always come in this order: the looks-done question, then the quiet-goal
			// card, then this goal's offers.
			var ask = new StackPanel { Spacing = 6 };
			ask.Children.Add(PageKit.Text(GoalBots.LooksDoneText(looksDone, goal, PageKit.BotName),
				13, true, PageKit.Solid(PageKit.Green), true));
			var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
			// Yes and Not Yet both answer through the store, with true or false for this goal.
			btns.Children.Add(PageKit.Push(GoalBots.LooksDoneYes(looksDone), () => _store.AnswerGoalLooksDoneAsync(goal.Id, true), true));
			btns.Children.Add(PageKit.Quiet("Not Yet", () => _store.AnswerGoalLooksDoneAsync(goal.Id, false)));
			ask.Children.Add(btns);
			_body.Children.Add(PageKit.Card(ask, 10));
		}
		// The quiet-goal card offers four ways out: keep going, ask for a smaller step, pause, or
		// let go (styled as critical).
		if (GoalStall.IsStalled(goal, _store.Tasks, now))
		{
			var nudge = new StackPanel { Spacing = 6 };
			nudge.Children.Add(PageKit.Text("Quiet Goal", 13, true, PageKit.Solid(PageKit.Orange), true));
			nudge.Children.Add(PageKit.Text(GoalStall.Message(goal, _store.Tasks, now), 13, false, PageKit.Secondary, true));
			var btns = new TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
			btns.Children.Add(PageKit.Push("Keep Going", () => _store.KeepGoalGoingAsync(goal.Id), false));
			btns.Children.Add(PageKit.Quiet("Smaller Step", () => SuggestSmallerStep(goal)));
			btns.Children.Add(PageKit.Quiet("Pause", () => SetStatusAsync(goal, "paused")));
			var letGo = PageKit.Quiet("Let Go", () => SetStatusAsync(goal, "let_go"));
			letGo.Foreground = PageKit.Critical;
			btns.Children.Add(letGo);
			nudge.Children.Add(btns);
			_body.Children.Add(PageKit.Card(nudge, 10));
		}

		// Each offer attached to this goal gets its own card, in the order GoalOffers.OnGoal
		// returns.
		foreach (var offer in GoalOffers.OnGoal(_store.Offers, goal.Id))
			_body.Children.Add(RenderGoalOfferCard(offer, goal, now));

		// Where It Stands, or else the last check-in.
		if (goal.Stands is { } standsObj)
		{
			// Where It Stands takes precedence; the last check-in shows only when there is no
			// Stands and its summary is not blank.
			var box = new StackPanel { Spacing = 4 };
			var standsTop = new Grid();
			standsTop.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
			standsTop.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			standsTop.Children.Add(PageKit.Text("Where It Stands", 12, true, PageKit.Secondary, true));
			if (_store.GoalPagesSupported || _store.PagesSupported || goal.PageAt != null)
			{
				var page = new HyperlinkButton { Content = "Goal Page ›", Padding = new Thickness(0), FontSize = 12 };
				page.Click += (_, _) => OpenGoalPageAsync(goal);
				Grid.SetColumn(page, 1);
				standsTop.Children.Add(page);
			}
			box.Children.Add(standsTop);
			box.Children.Add(PageKit.Text(standsObj.Text, 13, wrap: true));
			// The Next line is added only when it has visible text.
			if (!string.IsNullOrWhiteSpace(standsObj.Next)) box.Children.Add(PageKit.Text("Next: " + standsObj.Next, 12, false, PageKit.Accent, true));
			_body.Children.Add(PageKit.Card(box, 10));
		}
		else if (goal.Checkin is { } checkin && !string.IsNullOrWhiteSpace(checkin.Summary))
		{
			var box = new StackPanel { Spacing = 4 };
			box.Children.Add(PageKit.Text("Check-in from " + PageKit.BotName(checkin.By), 12, true, PageKit.Secondary, true));
			box.Children.Add(PageKit.Text(checkin.Summary, 13, wrap: true));
			_body.Children.Add(PageKit.Card(box, 10));
		}

		// The header counts done milestones over all milestones, for example 2 done of 5 reads
		// "Milestones (2/5)".
		_body.Children.Add(PageKit.Header($"Milestones ({goal.Milestones.Count(m => m.Done)}/{goal.Milestones.Count})"));
		// The "No plan yet" card needs every one of these: no milestones, no goal tasks, bot
		// support, a lead, and no offers on this goal. It therefore disappears as soon as any plan
		// offer arrives.
		if (goal.Milestones.Count == 0 && GoalViews.TasksOf(goal, _store.Tasks).Count == 0 && _store.GoalBotsSupported && goal.Lead != null && GoalOffers.OnGoal(_store.Offers, goal.Id).Count == 0)
		{
			var empty = new StackPanel { Spacing = 6 };
			empty.Children.Add(PageKit.Text("No plan yet", 13, true, wrap: true));
			empty.Children.Add(PageKit.Text(PageKit.BotName(goal.Lead) + " can break this goal into milestones and first tasks.",
				12.5, false, PageKit.Secondary, true));
			empty.Children.Add(PageKit.Push("Ask " + PageKit.BotName(goal.Lead) + " for a Plan",
				() => AskBotForSetupPlan(goal), true));
			_body.Children.Add(PageKit.Card(empty, 10));
		}
		// The loop is indexed because moving depends on position: the first milestone gets no Move
		// Up and the last gets no Move Down.
		for (int mi = 0; mi < goal.Milestones.Count; mi++)
		{
			var milestone = goal.Milestones[mi];
			var block = new StackPanel { Spacing = 4 };
			var mGrid = new Grid { ColumnSpacing = 6 };
			mGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
			mGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			mGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			var cb = new CheckBox { IsChecked = milestone.Done, Content = milestone.Title, MinWidth = 0, IsEnabled = !_store.ReadOnlyGateway };
			// Click fires after the checkbox has toggled, so IsChecked already holds the new value
			// sent to the store.
			cb.Click += (_, _) => _store.SetGoalMilestoneDoneAsync(goal.Id, milestone.Id, cb.IsChecked == true);
			mGrid.Children.Add(cb);
			// Milestone dates use the same ten-character rule as the goal date; absent or
			// unparsable dates get no label.
			if (milestone.Due is { Length: >= 10 } mDueRaw && TodoDates.Day(mDueRaw[..10], Zone) is { } mDueDay)
			{
				var dueLabel = PageKit.Text(TodoWords.MonthDay(mDueDay, now, Zone), 11.5, false, PageKit.Secondary, false);
				dueLabel.VerticalAlignment = VerticalAlignment.Center;
				Grid.SetColumn(dueLabel, 1);
				mGrid.Children.Add(dueLabel);
			}
			if (!_store.ReadOnlyGateway)
			{
				var menu = new MenuFlyout();
				menu.Items.Add(MenuItem("Rename…", "\uE8AC", () => PromptRenameMilestoneAsync(goal, milestone)));
				menu.Items.Add(MenuItem("Set Due Date…", "\uE787", () => PromptMilestoneDateAsync(goal, milestone)));
				// Clearing passes a null title and date with the clear flag set, the same call the
				// date dialog's Clear uses.
				if (milestone.Due != null) menu.Items.Add(MenuItem("Clear Due Date", "\uE711", () => _store.EditGoalMilestoneAsync(goal.Id, milestone.Id, null, null, true)));
				// Moves pass -1 or +1 as the step relative to the current position.
				if (mi > 0) menu.Items.Add(MenuItem("Move Up", "\uE74A", () => _store.MoveGoalMilestoneAsync(goal.Id, milestone.Id, -1)));
				if (mi < goal.Milestones.Count - 1) menu.Items.Add(MenuItem("Move Down", "\uE74B", () => _store.MoveGoalMilestoneAsync(goal.Id, milestone.Id, 1)));
				// Opens the new-task dialog preset to this goal and this milestone, with a
				// callback that does nothing.
				menu.Items.Add(MenuItem("Add Task…", "\uE710", () => NewTodoDialog.PresentAsync(
					XamlRoot, _store, null, null, _ => { }, goal.Id, milestone.Id)));
				menu.Items.Add(new MenuFlyoutSeparator());
				var del = MenuItem("Delete Milestone…", "\uE74D", () => ConfirmDeleteMilestoneAsync(goal, milestone));
				del.Foreground = PageKit.Critical;
				menu.Items.Add(del);
				var mbtn = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 12 }, Style = PageKit.Style("QuietButtonStyle"), Flyout = menu };
				AutomationProperties.SetName(mbtn, "Milestone actions for " + milestone.Title);
				Grid.SetColumn(mbtn, 2);
				mGrid.Children.Add(mbtn);
			}
			block.Children.Add(mGrid);
			// Tasks are grouped under the milestone they belong to; tasks without one are listed
			// later under Tasks.
			foreach (var task in GoalViews.TasksOf(goal, milestone.Id, _store.Tasks))
				block.Children.Add(NestedTaskRow(task));
			_body.Children.Add(PageKit.Card(block, 8));
		}
		if (!_store.ReadOnlyGateway)
		{
			var addMs = new TextBox { PlaceholderText = "Add milestone… (Enter to save)" };
			AutomationProperties.SetName(addMs, "Add milestone");
			// Enter on blank text is ignored and left unhandled. Otherwise the box is cleared
			// before the add starts, so a quick second Enter finds it empty and cannot add the
			// milestone twice.
			addMs.KeyDown += (_, e) =>
			{
				if (e.Key != VirtualKey.Enter || addMs.Text.Trim().Length == 0) return;
				e.Handled = true;
				var t = addMs.Text.Trim(); addMs.Text = "";
				_ = _store.AddGoalMilestoneAsync(goal.Id, t);
			};
			_newMilestoneBox = addMs;
			if (msFocused) addMs.Loaded += (_, _) => addMs.Focus(FocusState.Programmatic);
			_body.Children.Add(addMs);
		}
		// Loose tasks are the goal's tasks that belong to no milestone.
		var loose = GoalViews.LooseTasks(goal, _store.Tasks);
		_body.Children.Add(PageKit.Header($"Tasks ({loose.Count})"));
		foreach (var task in loose) _body.Children.Add(NestedTaskRow(task));
		if (!_store.ReadOnlyGateway)
		{
			var addTask = new TextBox { PlaceholderText = "Add task to this goal… (Enter to save)" };
			AutomationProperties.SetName(addTask, "Add task to this goal");
			addTask.KeyDown += (_, e) =>
			{
				if (e.Key != VirtualKey.Enter || addTask.Text.Trim().Length == 0) return;
				e.Handled = true;
				// Builds a wire task for the user tagged to this goal, with the text as title; the
				// box is cleared before the add starts, as with milestones.
				var wire = TodoWire.NewTask(addTask.Text.Trim(), TodoWho.Me, null, null, null, false, "", null, "app", false, goal.Id);
				addTask.Text = "";
				_ = _store.AddAsync(wire);
			};
			_newTaskBox = addTask;
			if (taskFocused) addTask.Loaded += (_, _) => addTask.Focus(FocusState.Programmatic);
			_body.Children.Add(addTask);
		}
	}

	/// <summary>An offer shown under its goal, with its answer buttons.</summary>
	private FrameworkElement RenderGoalOfferCard(TodoOffer offer, Goal goal, DateTimeOffset now)
	{
		// An expanded offer lists every milestone and task; a collapsed one shows the first three
		// of each.
		bool expanded = _expandedOffers.Contains(offer.Id);
		// Accepted offers prefix their items with "+", while undone or declined offers grey out
		// and strike through their items and setup values.
		bool added = offer.Status == "accepted";
		bool done = offer.Status == "undone" || offer.Status == "declined";
		var stack = new StackPanel { Spacing = 6 };
		// Only check-in offers get the bot face and name header.
		if (offer.Kind == "checkin")
		{
			// A pending check-in shows the bot's avatar and name.
			var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
			head.Children.Add(PageKit.Face(offer.By, 16));
			head.Children.Add(PageKit.Text(PageKit.BotName(offer.By) + " · Check-in", 12, true, PageKit.Accent));
			stack.Children.Add(head);
		}
		stack.Children.Add(PageKit.Text(TodoOfferRules.OfferTitle(offer, PageKit.BotName), 14, true, wrap: true));
		// Goal offers show Why as their body; check-ins and every other kind show Summary.
		string body = offer.Kind == "checkin" ? offer.Summary : offer.Kind == "goal" ? offer.Plan?.Why ?? offer.Summary : offer.Summary;
		if (!string.IsNullOrWhiteSpace(body))
			stack.Children.Add(PageKit.Text(body, 13, false, PageKit.Secondary, true));
		// Context lines appear under a "BUILT ON" label only when there are any.
		var ctx = GoalOffers.BuiltOnLines(offer);
		if (ctx.Count > 0)
		{
			stack.Children.Add(PageKit.Text("Built on".ToUpperInvariant(), 11, true, PageKit.Secondary, true));
			foreach (var line in ctx) stack.Children.Add(PageKit.Text("• " + line, 12, false, PageKit.Secondary, true));
		}
		// Setup rows sit in a fixed 60-wide label column beside their values.
		var setup = offer.Plan is { } plan ? GoalOffers.SetupRows(plan, now, Zone) : [];
		if (setup.Count > 0)
		{
			stack.Children.Add(PageKit.Text("Also sets".ToUpperInvariant(), 11, true, PageKit.Secondary, true));
			foreach (var row in setup)
			{
				var rowGrid = new Grid { ColumnSpacing = 8 };
				rowGrid.ColumnDefinitions.Add(new() { Width = new GridLength(60) });
				rowGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
				rowGrid.Children.Add(PageKit.Text(row.Label, 12, false, PageKit.Secondary, false));
				var value = PageKit.Text(row.Value, 12, false, done ? PageKit.Secondary : null, true);
				if (done) value.TextDecorations = TextDecorations.Strikethrough;
				Grid.SetColumn(value, 1);
				rowGrid.Children.Add(value);
				stack.Children.Add(rowGrid);
			}
		}
		// Milestones come from the offer's plan, and otherwise are empty. Tasks below follow the same rule.
		var milestones = offer.Plan?.Milestones ?? Array.Empty<GoalOfferMilestone>();
		if (milestones.Count > 0)
		{
			stack.Children.Add(PageKit.Text(GoalOffers.MilestoneCount(milestones.Count).ToUpperInvariant(), 11, true, PageKit.Secondary, true));
			// Collapsed with five milestones, three are listed and the link reads "2 more ›".
			var shown = expanded ? milestones : milestones.Take(3).ToList();
			foreach (var m in shown)
			{
				var mGrid = new Grid { ColumnSpacing = 8 };
				mGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
				mGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
				var title = PageKit.Text((added ? "+ " : "◦ ") + m.Title, 12, false, done ? PageKit.Secondary : null, true);
				if (done) title.TextDecorations = TextDecorations.Strikethrough;
				mGrid.Children.Add(title);
				if (m.Due is { Length: >= 10 } mDue && TodoDates.Day(mDue[..10], Zone) is { } mDay)
				{
					var label = PageKit.Text(TodoWords.MonthDay(mDay, now, Zone), 11.5, false, PageKit.Secondary, false);
					Grid.SetColumn(label, 1); mGrid.Children.Add(label);
				}
				stack.Children.Add(mGrid);
			}
			if (!expanded && milestones.Count > 3)
			{
				var more = new HyperlinkButton { Content = $"{milestones.Count - 3} more ›", Padding = new Thickness(0), FontSize = 12 };
				// Expanding records the offer id and rebuilds the whole pane, so both lists of
				// this offer open together.
				more.Click += (_, _) => { _expandedOffers.Add(offer.Id); Render(); };
				stack.Children.Add(more);
			}
		}
		var tasks = offer.Tasks.Count > 0 ? offer.Tasks : (offer.Plan?.Tasks ?? Array.Empty<TodoOfferTask>());
		if (tasks.Count > 0)
		{
			// Check-in task lists read just "THIS WEEK"; other kinds add the task count.
			string head = offer.Kind == "checkin" ? "THIS WEEK" : "THIS WEEK · " + TodoOfferRules.Count(tasks.Count).ToUpperInvariant();
			stack.Children.Add(PageKit.Text(head, 11, true, PageKit.Secondary, true));
			var shown = expanded ? tasks : tasks.Take(3).ToList();
			foreach (var t in shown)
			{
				var tGrid = new Grid { ColumnSpacing = 8 };
				tGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
				tGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
				var title = PageKit.Text((added ? "+ " : "☐ ") + t.Title, 12, false, done ? PageKit.Secondary : null, true);
				if (done) title.TextDecorations = TextDecorations.Strikethrough;
				tGrid.Children.Add(title);
				var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
				var owner = t.BotFor(offer);
				if (owner != null)
				{
					meta.Children.Add(PageKit.Face(owner, 14));
					meta.Children.Add(PageKit.Text(PageKit.BotName(owner), 11.5, false, PageKit.Secondary, false));
				}
				else
				{
					var due = t.Due is { Length: > 0 } dRaw && TodoDates.Due(dRaw, Zone) is { } pd
						? " · " + TodoWords.Day(pd.Date, now, Zone) : "";
					meta.Children.Add(PageKit.Text("You" + due, 11.5, false, PageKit.Secondary, false));
				}
				Grid.SetColumn(meta, 1);
				tGrid.Children.Add(meta);
				stack.Children.Add(tGrid);
			}
			if (!expanded && tasks.Count > 3)
			{
				var more = new HyperlinkButton { Content = $"{tasks.Count - 3} more ›", Padding = new Thickness(0), FontSize = 12 };
				more.Click += (_, _) => { _expandedOffers.Add(offer.Id); Render(); };
				stack.Children.Add(more);
			}
		}
		// Show less appears only when the offer is expanded and at least one list has more than
		// three items.
		if (expanded && (milestones.Count > 3 || tasks.Count > 3))
		{
			var less = new HyperlinkButton { Content = "Show less", Padding = new Thickness(0), FontSize = 12 };
			less.Click += (_, _) => { _expandedOffers.Remove(offer.Id); Render(); };
			stack.Children.Add(less);
		}
		var buttons = new TaskWrapPanel { HorizontalSpacing = 8, VerticalSpacing = 6, Margin = new Thickness(0, 4, 0, 0) };
		// Buttons come from GoalOffers.Buttons, and each answers with its own action, list flag,
		// plan and in-goal flag. On a read-only gateway they are shown but disabled.
		foreach (var b in GoalOffers.Buttons(offer))
		{
			var btn = PageKit.Push(b.Label, () => _store.AnswerOfferAsync(offer.Id, b.Action), b.Primary);
			btn.IsEnabled = !_store.ReadOnlyGateway;
			// Destructive styling applies only to non-primary buttons.
			if (b.Destructive && !b.Primary) btn.Foreground = PageKit.Critical;
			buttons.Children.Add(btn);
		}
		// Offers still waiting on a goal with a lead also get Change It, which opens goal chat.
		if (offer.IsWaiting && goal.Lead != null)
			buttons.Children.Add(PageKit.Quiet("Change It", () => OpenGoalChat(goal)));
		// The button row is left out when nothing was added to it.
		if (buttons.Children.Count > 0) stack.Children.Add(buttons);
		if (GoalOffers.Foot(offer, PageKit.BotName) is { } foot)
			stack.Children.Add(PageKit.Text(foot, 11, false, PageKit.Tertiary, true));
		var card = PageKit.Card(stack, 12);
		card.BorderBrush = PageKit.Accent;
		// The automation id includes the offer kind, for example "goal.offer-card.checkin".
		AutomationProperties.SetAutomationId(card, "goal.offer-card." + offer.Kind);
		return card;
	}

	/// <summary>
	/// Compact task row: the circle toggles done through the page, and tapping anywhere on the row
	/// opens the task.
	/// </summary>
	private FrameworkElement NestedTaskRow(TodoTask task)
	{
		var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(4, 3, 4, 3) };
		grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
		grid.Children.Add(TasksPage.Circle(task, () => _page.ToggleDone(task)));
		// Blank titles show "Untitled Task", and done tasks are greyed.
		var title = PageKit.Text(task.Title.Length == 0 ? "Untitled Task" : task.Title, 13,
			false, task.IsDone ? PageKit.Secondary : null, false);
		title.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(title, 1);
		grid.Children.Add(title);
		var box = new Border { Child = grid, CornerRadius = new CornerRadius(6) };
		box.Tapped += (_, _) => _page.OpenTask(task.Id);
		return box;
	}

	private DropDownButton StatusMenuButton(Goal goal)
	{
		var menu = new MenuFlyout();
		void Entry(string title, string wire)
		{
			// An entry is checked when goal.Status equals its wire value, and choosing it goes
			// through SetStatusAsync.
			var item = new ToggleMenuFlyoutItem { Text = title, IsChecked = goal.Status == wire };
			item.Click += (_, _) => SetStatusAsync(goal, wire);
			menu.Items.Add(item);
		}
		Entry("Active", "active");
		Entry("Someday (Paused)", "paused");
		Entry("Achieved", "achieved");
		Entry("Let Go", "let_go");
		// The button label is the group title for the goal's state; paused goals map to
		// Someday.
		var button = new DropDownButton { Content = GoalViews.GroupTitle(goal.State switch
		{
			GoalState.Paused => GoalGroupKey.Someday,
			GoalState.Achieved => GoalGroupKey.Achieved,
			GoalState.LetGo => GoalGroupKey.LetGo,
			_ => GoalGroupKey.Active
		}), Flyout = menu };
		button.IsEnabled = !_store.ReadOnlyGateway;
		return button;
	}

	/// <summary>
	/// Label on the left in a fixed 88-wide column, value on the right as a left-aligned quiet
	/// button that runs onClick.
	/// </summary>
	private static FrameworkElement FieldRow(string label, string value, Action onClick)
	{
		var grid = new Grid { ColumnSpacing = 8 };
		grid.ColumnDefinitions.Add(new() { Width = new GridLength(88) });
		grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
		var l = PageKit.Text(label, 12, false, PageKit.Secondary, true);
		l.VerticalAlignment = VerticalAlignment.Center;
		grid.Children.Add(l);
		var btn = PageKit.Quiet(value, onClick);
		btn.HorizontalAlignment = HorizontalAlignment.Left;
		Grid.SetColumn(btn, 1);
		grid.Children.Add(btn);
		return grid;
	}

	// MARK: - Goal chat / page

	private void OpenGoalChat(Goal goal, string? prompt = null)
	{
		// A goal with a saved chat resumes that profile and session; a null prompt becomes an
		// empty one.
		if (goal.Chat is { } saved)
		{
			Navigator.Go(new ChatDestination(saved.Profile, saved.SessionId,
				TaskChatLinks.GoalSessionTitle(goal), prompt ?? ""));
			return;
		}
		// With no saved chat, picks a planner among the known bot names, falling back to the first
		// bot; with no bots at all nothing opens.
		var planner = GoalBots.PickPlanner(goal, PageKit.Bots.Select(b => b.Name).ToList());
		var bot = PageKit.Bots.FirstOrDefault(b => b.Name == planner) ?? PageKit.Bots.FirstOrDefault();
		if (bot == null) return;
		// The focus text is the given prompt, or the default outgoing goal prompt when none was
		// given.
		var focus = prompt ?? TaskChatLinks.OutgoingGoalPrompt(goal);
		// A bot with a non-empty open id gets a chat titled for the goal and seeded with the focus
		// text; any other bot opens its plain chat without the focus text.
		if (bot.Canonical?.OpenId is { Length: > 0 } openId)
			Navigator.Go(new ChatDestination(bot.Name, openId, TaskChatLinks.GoalSessionTitle(goal), focus));
		else
			Navigator.Go(new BotChatDestination(bot));
	}

	/// <summary>"Draft a Plan": ask the lead to propose a GoalSetup offer for this goal.</summary>
	private void AskBotForSetupPlan(Goal goal) => OpenGoalChat(goal, GoalBots.PlanRequest(goal));

	/// <summary>"Ask for an Update": a status question to the lead bot.</summary>
	private void AskForUpdate(Goal goal) =>
		OpenGoalChat(goal, $"Give me a concise status update on my goal “{goal.Shown}” (goal id: {goal.Id}) and refresh Where It Stands.");

	/// <summary>"Suggest a smaller step", or open the add-task box to write one yourself.</summary>
	private void SuggestSmallerStep(Goal goal)
	{
		// With a lead and bot support, the request goes to goal chat. Otherwise focus moves to the
		// add-task box, and nothing happens while that box is null.
		if (goal.Lead != null && _store.GoalBotsSupported)
			OpenGoalChat(goal, $"My goal “{goal.Shown}” (goal id: {goal.Id}) has been quiet for a while. Suggest one small, concrete first step I can do today.");
		else
			_newTaskBox?.Focus(FocusState.Programmatic);
	}

	// MARK: - Goal pages

	private async Task OpenGoalPageAsync(Goal goal)
	{
		// Bot names map to display names with ordinal comparison for the server-rendered page.
		var teamNames = PageKit.Bots.ToDictionary(b => b.Name, b => b.DisplayName, StringComparer.Ordinal);
		string? html = null;
		// Any failure fetching the server page is swallowed and handled the same way as an empty
		// page.
		try { html = await _store.Api.GetGoalPageHtmlAsync(goal.Id); }
		catch (Exception) { /* fall through to the synthesized page below */ }
		// An empty page is replaced by text from the name, why, and Where It Stands (or the goal
		// line), trimmed and wrapped as HTML. A fragment with neither an html nor a body tag is
		// wrapped too.
		if (string.IsNullOrWhiteSpace(html))
		{
			var body = ($"{goal.Shown}\n\n{goal.Why}\n\n" +
				(goal.Stands?.Text ?? GoalViews.Line(goal, _store.Tasks, DateTimeOffset.Now, Zone))).Trim();
			html = TaskPane.WrapPlainAsHtml(goal.Shown, body);
		}
		else if (!html.Contains("<html", StringComparison.OrdinalIgnoreCase) &&
				 !html.Contains("<body", StringComparison.OrdinalIgnoreCase))
			html = TaskPane.WrapPlainAsHtml(goal.Shown, html);

		// The window is keyed by "goal-page:" plus the goal id.
		TaskPane.OpenHtmlInWebViewWindow("goal-page:" + goal.Id, goal.Shown, html);
	}

	// MARK: - Editors

	private async Task EditMeasureAsync(Goal goal)
	{
		if (_store.ReadOnlyGateway) return;
		var cur = goal.Measure;
		// Editing a bot-owned number takes it back over, with confirmation.
		bool takeOwnership = false;
		// Ownership is taken over only when the current measure's effective source names a bot and
		// bot support is on. Declining the confirm leaves the measure unchanged.
		if (cur?.EffectiveSource is { Bot: { Length: > 0 } sBot } src && _store.GoalBotsSupported)
		{
			string what = string.IsNullOrWhiteSpace(src.What) ? "" : " from " + src.What;
			string msg = $"{PageKit.BotName(sBot)} reads this number{what}. " +
				$"If you set it yourself, {PageKit.BotName(sBot)} stops reading it.";
			if (!await PageKit.ConfirmAsync(XamlRoot, "Set It Yourself?", msg, "Set It Myself")) return;
			takeOwnership = true;
		}

		// Values are printed in invariant culture so they parse back the same way below. A goal
		// with no measure starts at 0 now, 0 start, 100 target and no unit.
		var nowBox = new TextBox { Header = "Current number", Text = cur?.Now.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0" };
		var startBox = new TextBox { Header = "Start", Text = cur?.Start.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0" };
		var targetBox = new TextBox { Header = "Target", Text = cur?.Target.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "100" };
		var unitBox = new TextBox { Header = "Unit (optional, e.g. testers, $)", Text = cur?.Unit ?? "" };
		var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
		// The boxes are shown in the order current, target, start, unit, which differs from the
		// constructor order below.
		panel.Children.Add(nowBox); panel.Children.Add(targetBox); panel.Children.Add(startBox); panel.Children.Add(unitBox);
		var dialog = new ContentDialog
		{
			Title = "Goal Number", Content = panel,
			PrimaryButtonText = "Save", SecondaryButtonText = cur != null ? "Remove Number" : "",
			CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary
		};
		var result = await PageKit.ShowAsync(XamlRoot, dialog);
		// Remove Number is offered only when a measure exists, and it clears the measure by
		// sending null.
		if (result == ContentDialogResult.Secondary) { await _store.UpdateGoalMeasureAsync(goal.Id, null); return; }
		if (result != ContentDialogResult.Primary) return;
		// An unparsable current or target value ends without saving and without a message; an
		// unparsable start becomes 0. Parsing is invariant, so "1.5" works and "1,5" fails.
		if (!double.TryParse(nowBox.Text, System.Globalization.CultureInfo.InvariantCulture, out double newNow)) return;
		if (!double.TryParse(startBox.Text, System.Globalization.CultureInfo.InvariantCulture, out double newStart)) newStart = 0;
		if (!double.TryParse(targetBox.Text, System.Globalization.CultureInfo.InvariantCulture, out double newTarget)) return;
		// The source becomes You only after the take-over confirm and otherwise keeps the old
		// source. History carries over unchanged, and At is stamped now.
		var measure = new GoalMeasure(unitBox.Text.Trim(), newStart, newTarget, newNow)
		{
			At = TodoDates.Now(),
			Source = takeOwnership ? GoalSource.You : cur?.Source,
			History = cur?.History ?? Array.Empty<GoalReading>()
		};
		await _store.UpdateGoalMeasureAsync(goal.Id, measure);
	}

	private async Task EditDueDateAsync(Goal goal)
	{
		if (_store.ReadOnlyGateway) return;
		// The picker starts at the goal's date, or one month from now when there is none or it
		// does not parse.
		var picker = new CalendarDatePicker { Date = goal.Due is { Length: >= 10 } d && TodoDates.Day(d[..10], Zone) is { } day ? day : DateTimeOffset.Now.AddMonths(1), HorizontalAlignment = HorizontalAlignment.Stretch };
		var dialog = new ContentDialog
		{
			Title = "Target Date", Content = picker, PrimaryButtonText = "Set",
			SecondaryButtonText = goal.Due != null ? "Clear Date" : "",
			CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary
		};
		var result = await PageKit.ShowAsync(XamlRoot, dialog);
		// Clear Date sends JSON null for due; Set sends the day key of the picked date in local
		// time.
		if (result == ContentDialogResult.Secondary) await _store.PatchGoalAsync(goal.Id, new JsonObject { ["due"] = null });
		else if (result == ContentDialogResult.Primary && picker.Date is { } date)
			await _store.PatchGoalAsync(goal.Id, new JsonObject { ["due"] = TodoViews.DayKey(TodoDates.LocalDay(date, Zone)) });
	}

	private async Task EditReviewAsync(Goal goal)
	{
		if (_store.ReadOnlyGateway) return;
		var dayBox = new ComboBox { Header = "Weekly Check-in Day", MinWidth = 240 };
		dayBox.Items.Add(new ComboBoxItem { Content = "Off", Tag = -1 });
		for (int i = 0; i < GoalBots.Weekdays.Count; i++)
			dayBox.Items.Add(new ComboBoxItem { Content = GoalBots.Weekdays[i] + "s", Tag = i });
		// Index 0 is Off (tag -1), so weekday i sits at index i+1: a review on day 2 selects index
		// 3.
		dayBox.SelectedIndex = goal.Review != null ? goal.Review.Day + 1 : 0;
		var timeBox = new ComboBox { Header = "Time", MinWidth = 240 };
		foreach (var t in GoalBots.ReviewTimes)
			timeBox.Items.Add(new ComboBoxItem { Content = GoalBots.Time(t), Tag = t });
		string curTime = goal.Review?.Time ?? "08:00";
		// A stored time missing from the list selects the second listed time.
		int ti = GoalBots.ReviewTimes.ToList().IndexOf(curTime);
		timeBox.SelectedIndex = ti >= 0 ? ti : 1;
		// The time is editable only while a day is chosen, and the handler below keeps it in step.
		timeBox.IsEnabled = dayBox.SelectedIndex > 0;
		dayBox.SelectionChanged += (_, _) => timeBox.IsEnabled = dayBox.SelectedIndex > 0;
		var panel = new StackPanel { Spacing = 10, MinWidth = 280 };
		panel.Children.Add(PageKit.Text("Your lead bot reviews progress and checks in with you on this schedule.", 12.5, false, PageKit.Secondary, true));
		panel.Children.Add(dayBox); panel.Children.Add(timeBox);
		var dialog = new ContentDialog
		{
			Title = "Weekly Check-in", Content = panel,
			PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary
		};
		if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
		// Off, or no selection, gives -1 and sends a null review, which turns the check-in off.
		int day = (dayBox.SelectedItem as ComboBoxItem)?.Tag is int fd ? fd : -1;
		string time = (timeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "08:00";
		GoalReview? review = day >= 0 ? new GoalReview(day, time) : null;
		await _store.PatchGoalAsync(goal.Id, new JsonObject { ["review"] = review?.Wire() });
	}

	private async Task EditTeamAsync(Goal goal)
	{
		if (_store.ReadOnlyGateway) return;
		var leadBox = new ComboBox { Header = "Lead Bot", MinWidth = 220 };
		// "Just Me" carries an empty tag, so choosing it sends an empty lead.
		leadBox.Items.Add(new ComboBoxItem { Content = "Just Me (no lead bot)", Tag = "" });
		foreach (var b in PageKit.Bots) leadBox.Items.Add(new ComboBoxItem { Content = b.DisplayName, Tag = b.Name });
		// Preselects the item whose tag matches the lead, with null treated as ""; a lead no
		// longer among the bots falls back to Just Me.
		int li = leadBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(i => (i.Tag as string) == (goal.Lead ?? ""));
		leadBox.SelectedIndex = li >= 0 ? li : 0;
		var helpers = new StackPanel { Spacing = 4 };
		var helperBoxes = new List<(string, CheckBox)>();
		foreach (var b in PageKit.Bots)
		{
			var cb = new CheckBox { Content = b.DisplayName, IsChecked = goal.Helpers.Contains(b.Name) };
			helperBoxes.Add((b.Name, cb));
			helpers.Children.Add(cb);
		}
		var dayBox = new ComboBox { Header = "Weekly Check-in", MinWidth = 220 };
		dayBox.Items.Add(new ComboBoxItem { Content = "Off", Tag = -1 });
		for (int i = 0; i < GoalBots.Weekdays.Count; i++)
			dayBox.Items.Add(new ComboBoxItem { Content = GoalBots.Weekdays[i] + "s", Tag = i });
		dayBox.SelectedIndex = goal.Review != null ? goal.Review.Day + 1 : 0;
		var timeBox = new ComboBox { Header = "Check-in Time", MinWidth = 220 };
		foreach (var t in GoalBots.ReviewTimes)
			timeBox.Items.Add(new ComboBoxItem { Content = GoalBots.Time(t), Tag = t });
		int ti = GoalBots.ReviewTimes.ToList().IndexOf(goal.Review?.Time ?? "08:00");
		timeBox.SelectedIndex = ti >= 0 ? ti : 1;
		timeBox.IsEnabled = dayBox.SelectedIndex > 0;
		dayBox.SelectionChanged += (_, _) => timeBox.IsEnabled = dayBox.SelectedIndex > 0;
		var autoAdds = new ToggleSwitch { Header = "Let bots add tasks without asking", IsOn = goal.Adds == "auto", OnContent = "Automatic", OffContent = "Ask first" };
		var knownAll = new ToggleSwitch { Header = "Share goal context with all bots", IsOn = goal.KnownToAll, OnContent = "Shared", OffContent = "Team only" };
		var panel = new StackPanel { Spacing = 10, MinWidth = 340 };
		panel.Children.Add(leadBox);
		// The Helper Bots header and boxes appear only when there are bots.
		if (helperBoxes.Count > 0) { panel.Children.Add(PageKit.Header("Helper Bots")); panel.Children.Add(helpers); }
		panel.Children.Add(dayBox);
		panel.Children.Add(timeBox);
		panel.Children.Add(autoAdds);
		panel.Children.Add(knownAll);
		// The panel scrolls inside the dialog, capped at 480 high.
		var dialog = new ContentDialog { Title = "Goal Team", Content = new ScrollViewer { Content = panel, MaxHeight = 480 }, PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
		if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
		string? lead = (leadBox.SelectedItem as ComboBoxItem)?.Tag as string;
		// The team is the checked helpers' names, in bot order.
		var team = helperBoxes.Where(x => x.Item2.IsChecked == true).Select(x => x.Item1).ToList();
		// One patch writes lead, team and settings together.
		var patch = GoalTeamPick.PatchFields(lead, team, autoAdds.IsOn ? "auto" : "ask", knownAll.IsOn);
		int day = (dayBox.SelectedItem as ComboBoxItem)?.Tag is int fd ? fd : -1;
		string time = (timeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "08:00";
		// The review is kept only with a lead and a chosen day, so picking Just Me clears the
		// check-in even when a day is selected. Index and fallback rules match EditReviewAsync.
		patch["review"] = !string.IsNullOrEmpty(lead) && day >= 0 ? new GoalReview(day, time).Wire() : null;
		await _store.PatchGoalAsync(goal.Id, patch);
	}

	private async Task PromptRenameMilestoneAsync(Goal goal, GoalMilestone milestone)
	{
		var box = new TextBox { Text = milestone.Title, PlaceholderText = "Milestone name" };
		var dialog = new ContentDialog
		{
			Title = "Rename Milestone", Content = box, PrimaryButtonText = "Rename", CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = box.Text.Trim().Length > 0
		};
		// Rename stays disabled while the text is blank.
		box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
		if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
		var title = box.Text.Trim();
		// Nothing is sent for an unchanged title; the date argument is null and the clear flag is
		// false, so the milestone's date is not touched.
		if (title.Length > 0 && title != milestone.Title)
			await _store.EditGoalMilestoneAsync(goal.Id, milestone.Id, title, null, false);
	}

	private async Task PromptMilestoneDateAsync(Goal goal, GoalMilestone milestone)
	{
		// The picker starts at the milestone's date, or 14 days from now when there is none or it
		// does not parse.
		var picker = new CalendarDatePicker
		{
			Date = milestone.Due is { Length: >= 10 } d && TodoDates.Day(d[..10], Zone) is { } day
				? day : DateTimeOffset.Now.AddDays(14),
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		var dialog = new ContentDialog
		{
			Title = "Milestone Date", Content = picker, PrimaryButtonText = "Set",
			SecondaryButtonText = milestone.Due != null ? "Clear Date" : "",
			CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary
		};
		var result = await PageKit.ShowAsync(XamlRoot, dialog);
		// Clear sends the clear flag; Set sends the picked local day key with no title change.
		if (result == ContentDialogResult.Secondary) await _store.EditGoalMilestoneAsync(goal.Id, milestone.Id, null, null, true);
		else if (result == ContentDialogResult.Primary && picker.Date is { } date)
			await _store.EditGoalMilestoneAsync(goal.Id, milestone.Id, null, TodoViews.DayKey(TodoDates.LocalDay(date, Zone)), false);
	}

	private async Task ConfirmDeleteMilestoneAsync(Goal goal, GoalMilestone milestone)
	{
		// Nothing is deleted unless the user confirms.
		if (!await PageKit.ConfirmAsync(XamlRoot, $"Delete “{milestone.Title}”?",
				"Its tasks stay in this goal, under No Milestone.", "Delete Milestone")) return;
		await _store.DeleteGoalMilestoneAsync(goal.Id, milestone.Id);
	}

	private async Task ConfirmDeleteGoalAsync()
	{
		// Re-reads the goal so the prompt uses its current name; if the goal is already gone,
		// nothing happens.
		var goal = _store.FindGoal(_goalId);
		if (goal == null) return;
		if (!await PageKit.ConfirmAsync(XamlRoot, $"Delete “{goal.Shown}”?",
				"Its tasks are kept, with no goal.", "Delete Goal")) return;
		// The pane closes before the delete is awaited.
		_page.CloseTask();
		await _store.DeleteGoalAsync(goal.Id);
	}

	/// <summary>
	/// The Click handler runs the action. Lambdas that return a Task are accepted here as Action,
	/// so the menu does not await the async editors passed to it.
	/// </summary>
	private static MenuFlyoutItem MenuItem(string text, string glyph, Action run)
	{
		var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
		item.Click += (_, _) => run();
		return item;
	}
}

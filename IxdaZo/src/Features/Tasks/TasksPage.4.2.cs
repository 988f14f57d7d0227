using System;
using System.Globalization;
using System.Threading.Tasks;
using IxdaZo.Features.Kanban;
using Taltedex.Core.Gateways;
using IxdaZo.Shell;
using Taltedex.Core.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
  /// <summary>A circular gauge's value. Decorative: the card's speech line says the same thing.</summary>
  private static FrameworkElement Ring(double? fraction, Windows.UI.Color color, double size)
  {
    // A missing fraction draws an empty ring. The value is a whole percent, e.g. 0.426 rounds to
    // 43 of 100.
    var ring = new ProgressRing { IsIndeterminate = false, IsActive = true, Width = size, Height = size, Minimum = 0, Maximum = 100, Value = Math.Round((fraction ?? 0) * 100), Foreground = PageKit.Solid(color), Background = PageKit.Brush("ControlStrongStrokeColorDisabledBrush"), VerticalAlignment = VerticalAlignment.Top };
    // Raw keeps the ring out of the screen reader's content and control views, so the progress is
    // only read from the card's name and status.
    AutomationProperties.SetAccessibilityView(ring, AccessibilityView.Raw);
    return ring;
  }

  private FrameworkElement GoalCardView(GoalCardModel card, TasksStore store)
  {
    var grid = new Grid { ColumnSpacing = 12 };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    // Grey-ring cards use the same fixed grey as a done goal's mark, not the goal's tint.
    grid.Children.Add(Ring(card.Fraction, card.GreyRing ? PageKit.Rgb(142, 142, 147) : Tint(card.Color), 34));
    var stack = new StackPanel { Spacing = 2 };
    stack.Children.Add(PageKit.Text(card.Title, 16, true, card.Quiet ? PageKit.Secondary : null, false));
    var lines = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
    lines.Inlines.Add(new Run { Text = card.Line, Foreground = PageKit.Secondary });
    if (card.Pace is GoalPace pace)
    {
      lines.Inlines.Add(new Run { Text = " · ", Foreground = PageKit.Secondary });
      lines.Inlines.Add(new Run { Text = pace.Words, Foreground = pace.Tone switch { GoalPaceTone.Behind => PageKit.Brush("HQRedBrush"), GoalPaceTone.OnTrack => PageKit.Solid(PageKit.Orange), _ => PageKit.Solid(PageKit.Green) } });
    }
    stack.Children.Add(lines);
    // Both the id and a live task are needed. A next id the store can no longer find draws no
    // divider and no tick row.
    if (card.NextId is { } nextId && store.Find(nextId) is { } next)
    {
      stack.Children.Add(new Rectangle { Height = 1, Fill = PageKit.Brush("DividerStrokeColorDefaultBrush"), Margin = new Thickness(0, 8, 0, 6) });
      var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
      var tick = Circle(next, () => ToggleDone(next));
      AutomationProperties.SetAutomationId(tick, "goal.card.tick");
      AutomationProperties.SetName(tick, GoalsCopy.MarkDone(card.NextTitle ?? ""));
      inner.Children.Add(tick);
      // A null or empty title shows "Untitled Task" rather than a blank row.
      var nextText = PageKit.Text(card.NextTitle is { Length: > 0 } nextTitle ? nextTitle : "Untitled Task", 14, false, null, false);
      nextText.VerticalAlignment = VerticalAlignment.Center;
      inner.Children.Add(nextText);
      stack.Children.Add(inner);
    }
    Grid.SetColumn(stack, 1);
    grid.Children.Add(stack);
    var row = PageKit.Card(grid, 14);
    row.Margin = new Thickness(0, 4, 0, 4);
    // The selected goal is marked only by the accent border.
    if (_selectedGoal == card.Id) row.BorderBrush = PageKit.Accent;
    if (card.Quiet) row.Opacity = 0.8;
    // The name carries the whole card for screen readers, and the item status carries the ring's
    // progress that the hidden ring would show.
    AutomationProperties.SetName(row, card.Spoken);
    AutomationProperties.SetItemStatus(row, card.RingWords);
    AutomationProperties.SetAutomationId(row, card.AutomationId);
    row.Tapped += (_, _) => OpenGoal(card.Id);
    return row;
  }

  /// <summary>Draws the goals the search finds; says whether any were drawn, so a matched task gets a heading of its own.</summary>
  private bool RenderFoundGoals(TasksStore store, DateTimeOffset now)
  {
    // Returns false when the gateway has no goals, so nothing is drawn and the caller does not add
    // a goals heading.
    if (!GoalViews.FindsGoals(store.GoalsSupported, "all")) return false;
    var found = GoalViews.Found(store.Goals, _query);
    // An empty result draws no heading, so a search with no goal matches shows no empty Goals
    // group.
    if (found.Count == 0) return false;
    _list.Children.Add(GoalGroupHeading(GoalGroupKey.InProgress, found.Count, true));
    foreach (var goal in found) _list.Children.Add(GoalCardView(GoalCardModel.Make(goal, store.Tasks, now, Zone), store));
    return true;
  }

  /// <summary>Shown when the gateway's add-on has no Goals; offers the one click update.</summary>
  private UIElement GoalsLockedState(TasksStore store)
  {
    var locked = State("\uE7C1", "Goals Need a Newer Add-on",
      GoalsAddOn.StateText(HostWord.UpdateTarget), _goalsUpdateAsked ? "Updating…" : "Update Add-on", () => _ = UpdateGoalsAddOnAsync(store));
    AutomationProperties.SetAutomationId(locked, "goals.need-addon");
    return locked;
  }

  /// <summary>Re-reads the store so the Goals view draws. One attempt at a time, so a second click cannot start a second one.</summary>
  private async Task UpdateGoalsAddOnAsync(TasksStore store)
  {
    // Click handlers run on the UI thread and nothing is awaited before the flag is set, so a
    // second click sees it set and returns without starting another refresh.
    if (_goalsUpdateAsked) return;
    _goalsUpdateAsked = true;
    // Draws once before awaiting, so the button already reads "Updating…" while the refresh runs.
    Render();
    // The finally resets the flag and redraws whether the refresh succeeds or throws, so the
    // button always returns to "Update Add-on".
    try { await store.RefreshAsync(true); } finally { _goalsUpdateAsked = false; Render(); }
  }

  /// <summary>A goal's mark with its own colour - a ring with a dot, grey once done. The tint carries the name, so the glyph is the same for every goal.</summary>
  private static FrameworkElement GoalMarkView(Goal goal, bool done)
  {
    var color = done ? PageKit.Rgb(142, 142, 147) : Tint(goal.Tint);
    var mark = new Grid { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
    mark.Children.Add(new Ellipse { Width = 12, Height = 12, Stroke = PageKit.Solid(color), StrokeThickness = 1.5 });
    mark.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = PageKit.Solid(color), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
    AutomationProperties.SetAutomationId(mark, "tasks.goal-mark");
    AutomationProperties.SetName(mark, goal.Shown);
    // Every mark has the same glyph, so the name and tooltip are the only places the goal is
    // identified apart from its colour.
    ToolTipService.SetToolTip(mark, goal.Shown);
    return mark;
  }

  /// <summary>The Tasks flyout's "Add to Goal" item: one tick per goal a task sits in, with Milestones under each goal, or null on a gateway without goals.</summary>
  private MenuFlyoutSubItem? AddToGoalMenu(TasksStore store, TodoTask task)
  {
    var choices = GoalChoices.Menu(task, store.Goals, store.GoalsSupported);
    // Null means the gateway has no goals, so the flyout leaves this item out.
    if (choices is null) return null;
    var menu = new MenuFlyoutSubItem { Text = "Add to Goal", Icon = new FontIcon { Glyph = "\uE91F" } };
    AutomationProperties.SetAutomationId(menu, "tasks.add-to-goal");
    foreach (var choice in choices)
    {
      menu.Items.Add(GoalChoiceItem(store, task, choice));
    }
    return menu;
  }

  /// <summary>One choice of the Add to Goal menu. A goal unfolds into its milestones, a milestone ticks through like any other, Remove clears, and Manage goals opens the view.</summary>
  private MenuFlyoutItemBase GoalChoiceItem(TasksStore store, TodoTask task, GoalChoice choice)
  {
    // Any choice with children becomes a submenu whatever its kind, so it offers no click action
    // of its own.
    if (choice.Children.Count > 0)
    {
      var submenu = new MenuFlyoutSubItem { Text = choice.Title, Icon = new FontIcon { Glyph = "\uE91F" } };
      foreach (var child in choice.Children)
      {
        submenu.Items.Add(GoalChoiceItem(store, task, child));
      }
      return submenu;
    }
    if (choice.Kind == GoalChoiceKind.ManageGoals)
    {
      return Item(choice.Title, "\uE8A7", () =>
      {
        // With a goal id this opens that goal. Without one, it clears the query and the search box
        // together, so the Goals view shows every goal and the box matches.
        if (choice.Goal is { } id) OpenGoal(id);
        else
        {
          _query = "";
          _search.Text = "";
          _view = TodoView.Goals;
          Render();
        }
      });
    }
    // A null goal and milestone clear the task's goal link.
    if (choice.Kind == GoalChoiceKind.Remove) return Item(choice.Title, "\uE738", () => _ = SetGoalAsync(store, task.Id, null, null));
    // The goal tick carries the icon; a milestone tick already nests under its goal's glyph.
    var tick = new ToggleMenuFlyoutItem { Text = choice.Title, IsChecked = choice.Ticked };
    if (choice.Kind == GoalChoiceKind.ToggleGoal) tick.Icon = new FontIcon { Glyph = "\uE91F" };
    tick.Click += (_, _) => _ = SetGoalAsync(store, task.Id, choice.Goal, choice.Milestone);
    return tick;
  }

  private async Task SetGoalAsync(TasksStore store, string taskId, string? goal, string? milestone)
  {
    // On a read-only gateway this only shows the notice and never calls the store.
    if (store.ReadOnlyGateway) { _notice.Show("Changes are off for this gateway.", 3); return; }
    await store.SetGoalAsync(taskId, goal, milestone);
  }

  /// <summary>The goals view's New Goal affordance, after the In Progress list like the Inbox's New Task.</summary>
  private FrameworkElement NewGoalRow()
  {
    var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    content.Children.Add(new FontIcon { Glyph = "\uE710", FontSize = 13, Foreground = PageKit.Accent });
    content.Children.Add(new TextBlock { Text = "New Goal", FontSize = 15, Foreground = PageKit.Accent });
    var row = new Button { Content = content, Style = PageKit.Style("QuietButtonStyle"), Padding = new Thickness(10), Margin = new Thickness(0, 4, 0, 0) };
    AutomationProperties.SetName(row, "New Goal");
    AutomationProperties.SetAutomationId(row, "goals.new");
    row.Click += (_, _) => NewGoal();
    return row;
  }

  /// <summary>The Inbox's Goals shelf - a heading and a left-right stack of cards - over In Progress.</summary>
  private FrameworkElement GoalShelfView(TasksStore store, DateTimeOffset now)
  {
    var cards = GoalShelf.Cards(store.Goals, store.Tasks, now, Zone);
    var folded = ShelfFold.Folded;
    var shelf = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 4) };
    AutomationProperties.SetAutomationId(shelf, "goals.shelf");
    var header = new Grid { Margin = new Thickness(0, 0, 8, 0) };
    header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    var headingText = new TextBlock { FontSize = 15 };
    headingText.Inlines.Add(new Run { Text = "Goals", FontWeight = FontWeights.SemiBold });
    // A null count leaves the heading as the bare word "Goals".
    if (GoalShelf.HeadingCount(cards.Count, folded) is { } folds) headingText.Inlines.Add(new Run { Text = "  " + folds, Foreground = PageKit.Secondary });
    // The whole stretch of text is one tap target that folds and unfolds the cards, not just the words.
    var heading = new Button { Content = headingText, Style = PageKit.Style("QuietButtonStyle"), Padding = new Thickness(6, 4, 6, 4) };
    AutomationProperties.SetName(heading, "Goals");
    AutomationProperties.SetItemStatus(heading, GoalShelf.HeadingValue(cards.Count, folded));
    AutomationProperties.SetHelpText(heading, folded ? "Shows your goals" : "Folds your goals to this line");
    AutomationProperties.SetAutomationId(heading, "goals.shelf.heading");
    // The fold state lives on ShelfFold, not on this view, so it is flipped and the whole page is
    // redrawn from it.
    heading.Click += (_, _) => { ShelfFold.Folded = !ShelfFold.Folded; Render(); };
    header.Children.Add(heading);
    var all = new HyperlinkButton { Content = GoalShelf.AllWords(cards.Count) + " ›", VerticalAlignment = VerticalAlignment.Center };
    AutomationProperties.SetName(all, "All Goals");
    AutomationProperties.SetItemStatus(all, cards.Count.ToString(CultureInfo.InvariantCulture));
    AutomationProperties.SetHelpText(all, "Opens the Goals view");
    AutomationProperties.SetAutomationId(all, "goals.shelf.all");
    all.Click += (_, _) => { _view = TodoView.Goals; Render(); };
    Grid.SetColumn(all, 1);
    header.Children.Add(all);
    shelf.Children.Add(header);
    // When folded, only the header is returned and no cards are built.
    if (folded) return shelf;
    // The cards park horizontally so a new goal never pushes In Progress off the screen.
    var cardRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
    AutomationProperties.SetAutomationId(cardRow, "goals.shelf.cards");
    foreach (var card in cards)
    {
      var model = card;
      var button = ShelfCardView(model);
      button.Tapped += (_, _) => OpenGoal(model.Id);
      cardRow.Children.Add(button);
    }
    // Vertical scrolling is off, so the shelf stays one card tall. Extra cards scroll sideways
    // instead.
    shelf.Children.Add(new ScrollViewer { Content = cardRow, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 0, 6) });
    return shelf;
  }
}

/*
 * Builds the task row context menu, the pane's filter and sort menu, the bulk-selection bar and
 * the per-row pick circles. Each menu item wraps a closure that either calls an async `TasksStore`
 * method (reschedule, priority, patch, move, duplicate, sort) or changes page state
 * (`_priorityFilter`, `_tagFilter`, `_selection`) and then calls `Render()` to rebuild the pane.
 * Menus are built fresh from the task or view passed in, so check and radio states reflect the
 * data at build time. `_selection` is the shared state behind `RenderBar`, `SelectedIds`,
 * `PickCircle` and the Select actions.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using IxdaZo.Features.Insights;
using IxdaZo.Features.QuickActions;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Windows.System;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// The Tasks pane — every view the Taltedex skill writes.
/// </summary>
public sealed partial class TasksPage : Page, IKeyRefreshing
{
  // MARK: Rows

  private MenuFlyout RowMenu(TodoTask task)
  {
    var menu = new MenuFlyout();
    menu.Items.Add(Item("Open Task", "\uE8A7", () => OpenTask(task.Id)));
    menu.Items.Add(Item(task.IsDone ? "Mark Not Done" : "Mark Done", task.IsDone ? "\uEA3A" : "\uE73E", () => ToggleDone(task)));
    // Schedule, Priority, Assign, Move To, Add To Goal and Duplicate need a store; without one the
    // menu holds only Open, Mark Done, Select and Delete.
    if (_store is { } store)
    {
      var when = new MenuFlyoutSubItem
      {
        Text = "Schedule",
        Icon = new FontIcon { Glyph = "\uE787" },
      };
      // The time is taken once, when the menu is built, so all three presets count from the same
      // instant; a menu built at 23:59 and clicked after midnight still schedules "Today" for the
      // earlier date.
      var now = DateTimeOffset.Now;
      when.Items.Add(Item("Today", "\uE787", () => store.RescheduleAsync([task.Id], now, false, true, Zone)));
      when.Items.Add(Item("Tomorrow", "\uE787", () => store.RescheduleAsync([task.Id], now.AddDays(1), false, true, Zone)));
      when.Items.Add(Item("Next Week", "\uE787", () => store.RescheduleAsync([task.Id], now.AddDays(7), false, true, Zone)));
      when.Items.Add(Item("Choose Date…", "\uE787", () => ChooseDateBatchAsync(store, [task.Id], null)));
      // "No Due Date" is offered only when the task has a due date, and it passes a null date and
      // no zone.
      if (task.Due != null)
      {
        when.Items.Add(new MenuFlyoutSeparator());
        when.Items.Add(Item("No Due Date", "\uE711", () => store.RescheduleAsync([task.Id], null, false, false, null)));
      }
      menu.Items.Add(when);

      if (store.FieldsSupported)
      {
        var priority = new MenuFlyoutSubItem
        {
          Text = "Priority",
          Icon = new FontIcon { Glyph = "\uE7C1" },
        };
        // The order 1, 2, 3, 0 puts "No Priority" last; at most one item is checked, and none is
        // when `task.Priority` falls outside 0–3.
        foreach (var value in new[] { 1, 2, 3, 0 })
        {
          var rung = value;
          var item = new ToggleMenuFlyoutItem
          {
            Text = rung == 0 ? "No Priority" : TodoViews.PriorityWord(rung),
            IsChecked = task.Priority == rung,
          };
          item.Click += (_, _) => store.SetPriorityAsync([task.Id], rung);
          priority.Items.Add(item);
        }
        menu.Items.Add(priority);
      }

      var assign = new MenuFlyoutSubItem
      {
        Text = "Assign",
        Icon = new FontIcon { Glyph = "\uE77B" },
      };
      var mine = new ToggleMenuFlyoutItem { Text = "Just Me", IsChecked = task.WhoKind == TodoWho.Me };
      // "Just Me" sets who to "me", clears bot with a JSON null and also rewrites every step's
      // `Who` to "me" through a record `with` copy; the bot assignments below leave steps
      // untouched.
      mine.Click += (_, _) => store.PatchAsync(task.Id, new JsonObject
      {
        ["who"] = "me",
        ["bot"] = null,
        ["steps"] = TodoWire.Steps(task.Steps.Select(s => s with { Who = "me" })),
      });
      assign.Items.Add(mine);
      // With no bots, Assign holds only "Just Me".
      if (PageKit.Bots.Count > 0)
      {
        var together = new MenuFlyoutSubItem { Text = "With Me" };
        var bot = new MenuFlyoutSubItem { Text = "By Itself" };
        // Each bot appears in both submenus, and a check needs both the kind and the helper name
        // to match, so a task held by another bot shows no check here.
        foreach (var agent in PageKit.Bots)
        {
          var botName = agent.Name;
          var onTogether = new ToggleMenuFlyoutItem
          {
            Text = agent.DisplayName,
            IsChecked = task.WhoKind == TodoWho.Together && task.Helper == botName,
          };
          // Only who and bot are patched; the steps keep whatever `Who` they had.
          onTogether.Click += (_, _) => store.PatchAsync(task.Id, new JsonObject
          {
            ["who"] = "together",
            ["bot"] = botName,
          });
          together.Items.Add(onTogether);
          var onBot = new ToggleMenuFlyoutItem
          {
            Text = agent.DisplayName,
            IsChecked = task.WhoKind == TodoWho.Bot && task.Helper == botName,
          };
          onBot.Click += (_, _) => store.PatchAsync(task.Id, new JsonObject
          {
            ["who"] = "bot",
            ["bot"] = botName,
          });
          bot.Items.Add(onBot);
        }
        assign.Items.Add(together);
        assign.Items.Add(bot);
      }
      menu.Items.Add(assign);

      // Move To — single-task move.
      if (store.Sections.Count > 0 || store.EditsLists)
      {
        // Move To appears when there are sections or the store can edit lists, because "New List…"
        // is always offered at the end.
        var move = new MenuFlyoutSubItem
        {
          Text = "Move To",
          Icon = new FontIcon { Glyph = "\uE8B7" },
        };
        // No follow-up action is passed for a single row, unlike the bulk bar, which can pass one
        // through `after`.
        AddMoveChoices(move.Items, store, [task.Id], after: null);
        menu.Items.Add(move);
      }

      // ── Add To Goal + Duplicate — single-task rows.
      if (AddToGoalMenu(store, task) is { } addToGoal)
      {
        menu.Items.Add(addToGoal);
      }
      menu.Items.Add(Item("Duplicate", "\uE8C8", () => DuplicateTaskAsync(store, task.Id)));
    }
    // Select enters selection mode with this task already picked, then re-renders so the bar and
    // pick circles appear.
    var pick = Item("Select", "\uE73A", () =>
    {
      _selection.StartWith(task.Id);
      Render();
    });
    AutomationProperties.SetAutomationId(pick, "tasks.select.row");
    menu.Items.Add(pick);
    menu.Items.Add(new MenuFlyoutSeparator());
    var delete = Item("Delete", "\uE74D", () => ConfirmDeleteAsync(task.Id));
    delete.Foreground = PageKit.Critical;
    menu.Items.Add(delete);
    return menu;
  }

  // MARK: Duplicate

  private async Task DuplicateTaskAsync(TasksStore store, string id)
  {
    // `DuplicateAsync` may yield null, and then no notice is shown; an empty title is shown as
    // "Untitled Task".
    var copy = await store.DuplicateAsync(id);
    if (copy is { })
    {
      _notice.Show(
        $"Duplicated “{(copy.Title.Length == 0 ? "Untitled Task" : copy.Title)}”",
        3);
    }
  }

  /// <summary>
  /// Filter + Sort menus in one pane menu — the per-pane menu.
  /// </summary>
  private void FillMoreMenu(MenuFlyout menu)
  {
    // The menu is refilled on every call, so it is cleared first; without a store it stays empty.
    menu.Items.Clear();
    if (_store is not { } store)
    {
      return;
    }

    // MARK: Filter

    if (store.FieldsSupported && _view != TodoView.Suggested && _view != TodoView.Goals)
    {
      // The filters are shown only when the store supports fields and the view is neither
      // Suggested nor Goals; the separator after them is added only in that case.
      var priority = new MenuFlyoutSubItem
      {
        Text = "Priority",
        Icon = new FontIcon { Glyph = "\uE7C1" },
      };
      AutomationProperties.SetAutomationId(priority, "tasks.filter.priority");
      foreach (var (value, title) in new (int?, string)[]
      {
        (null, "Any Priority"), (1, "High"), (2, "Medium"), (3, "Low"),
      })
      {
        // A null value means "Any Priority", so a null `_priorityFilter` checks that item through
        // the nullable comparison.
        var filterValue = value;
        var item2 = new RadioMenuFlyoutItem
        {
          Text = title,
          GroupName = "tasks-filter-pri",
          IsChecked = _priorityFilter == filterValue,
        };
        item2.Click += (_, _) =>
        {
          _priorityFilter = filterValue;
          Render();
        };
        priority.Items.Add(item2);
      }
      menu.Items.Add(priority);

      var tags = TodoViews.AllTags(store.Tasks);
      // The Tag submenu still appears when no tags remain but a tag filter is set, so "All Tags"
      // can clear it.
      if (tags.Count > 0 || _tagFilter != null)
      {
        var tag = new MenuFlyoutSubItem
        {
          Text = "Tag",
          Icon = new FontIcon { Glyph = "\uE8EC" },
        };
        AutomationProperties.SetAutomationId(tag, "tasks.filter.tag");
        var all = new RadioMenuFlyoutItem
        {
          Text = "All Tags",
          GroupName = "tasks-filter-tag",
          IsChecked = _tagFilter == null,
        };
        all.Click += (_, _) =>
        {
          _tagFilter = null;
          Render();
        };
        tag.Items.Add(all);
        foreach (var tg in tags)
        {
          var name = tg;
          var item = new RadioMenuFlyoutItem
          {
            Text = "#" + name,
            GroupName = "tasks-filter-tag",
            IsChecked = string.Equals(_tagFilter, name, StringComparison.OrdinalIgnoreCase),
          };
          item.Click += (_, _) =>
          {
            _tagFilter = name;
            Render();
          };
          tag.Items.Add(item);
        }
        menu.Items.Add(tag);
      }
      menu.Items.Add(new MenuFlyoutSeparator());
    }

    // MARK: Sort By
    if (TodoSortBy.Shows(_view) || _view == TodoView.Today || _view == TodoView.Inbox)
    {
      // The sort is stored in the store's settings rather than on the page, and a click calls
      // `SetSortAsync` without calling `Render` here.
      var current = store.Settings.Sort;
      var sort = new MenuFlyoutSubItem
      {
        Text = "Sort By",
        Icon = new FontIcon { Glyph = "\uE8CB" },
      };
      var sortHelp = TodoSortBy.Subtitle(current);
      // Help text and tooltip are set only when the current sort has a subtitle.
      if (sortHelp is not null)
      {
        AutomationProperties.SetHelpText(sort, sortHelp);
        ToolTipService.SetToolTip(sort, sortHelp);
      }
      AutomationProperties.SetAutomationId(sort, "tasks.sort.menu");
      foreach (var o in TodoSortBy.Options(store.FieldsSupported, current))
      {
        var k = o.Key;
        // The "smart" key is titled "Default" in views with no `ListId`, and keeps its own title
        // inside a list.
        var title = k == "smart" && _view.ListId == null ? "Default" : o.Title;
        var radio = new RadioMenuFlyoutItem
        {
          Text = title,
          GroupName = "tasks-sort",
          IsChecked = current == k,
          Icon = new FontIcon { Glyph = o.Glyph },
        };
        AutomationProperties.SetAutomationId(radio, "tasks.sort." + k);
        radio.Click += (_, _) => store.SetSortAsync(k);
        sort.Items.Add(radio);
      }
      menu.Items.Add(sort);
    }

    // MARK: Select Tasks
    if (_view != TodoView.Suggested && _view != TodoView.Goals)
    {
      var select = Item("Select Tasks", "\uE73A", () => SetSelecting(true));
      AutomationProperties.SetAutomationId(select, "tasks.select.start");
      menu.Items.Add(select);
    }

    // MARK: Pin to sidebar (favorites)
    menu.Items.Add(FavoritesPinAction.ForTaskView(
      _view.Key,
      TasksNavigationLayout.Title(_view, store.Sections)));

    // MARK: Logbook, settings
    menu.Items.Add(new MenuFlyoutSeparator());
    // `XamlRoot!` assumes the page is in the visual tree when the item is clicked.
    var logbook = Item("Completed Logbook…", "\uE82D",
      () => TaskLogbookDialog.PresentAsync(XamlRoot!, store, OpenTask));
    AutomationProperties.SetAutomationId(logbook, "tasks.logbook.open");
    menu.Items.Add(logbook);
    var settings = Item("Tasks Settings…", "\uE713",
      () => TasksSettingsDialog.PresentAsync(XamlRoot!, store, _ideasStore));
    AutomationProperties.SetAutomationId(settings, "tasks.settings.open");
    menu.Items.Add(settings);
  }

  /// <summary>
  /// Selection mode swaps the tools row for the selection bar; exactly one of the two is visible.
  /// </summary>
  private void RenderBar(TasksStore store)
  {
    bool sel = _selection.Active;
    _tools.Visibility = sel ? Visibility.Collapsed : Visibility.Visible;
    _selectBar.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;

    // The read-only gate and the local goals add-on gate: adding has
    // nothing to save the task to, so the tools disable and the add
    // button explains why.
    _tools.IsHitTestVisible = !store.NeedsAddOn;
    _tools.Opacity = store.NeedsAddOn ? 0.4 : 1.0;
    var addTip = GoalsAddOn.AddLabel(_view, store.GoalsNeedAddOn);
    AutomationProperties.SetName(_add, addTip);
    ToolTipService.SetToolTip(_add, addTip);
    if (!sel)
    {
      return;
    }
    // All bulk buttons share one enabled state, from `CanAct` given the count of picks still in
    // the store and the read-only gateway flag.
    var any = _selection.CanAct(SelectedIds().Count, store.ReadOnlyGateway);
    _selectDone.IsEnabled = _selectDelete.IsEnabled = _selectMove.IsEnabled =
      _selectSchedule.IsEnabled = any;
    // The priority button is hidden when fields are unsupported, but its enabled state is still
    // kept in step.
    _selectPriority.Visibility = store.FieldsSupported ? Visibility.Visible : Visibility.Collapsed;
    _selectPriority.IsEnabled = any;
  }

  private List<string> SelectedIds()
  {
    var store = _store;
    // Picks whose task no longer exists in the store are dropped, so deleted tasks don't count;
    // with no store the result is empty.
    return store == null ? [] : _selection.SelectedIds(id => store.Find(id) != null);
  }

  // MARK: Selection mode

  private void SetSelecting(bool on)
  {
    // The early return keeps a repeated call from restarting or ending the selection twice and
    // from re-rendering.
    if (on == _selection.Active)
    {
      return;
    }

    if (on)
    {
      _selection.Start();
    }
    else
    {
      _selection.End();
    }

    Render();
  }

  /// <summary>
  /// `Render` follows the toggle so the row's circle and the bar's enabled states refresh.
  /// </summary>
  private void TogglePicked(string id)
  {
    _selection.Toggle(id);
    Render();
  }

  private FrameworkElement PickCircle(TodoTask task)
  {
    // Selection mode's leading control: an accent disc with a white check
    // when picked, a quiet open ring when not.
    var picked = _selection.IsPicked(task.Id);
    // An unpicked ring has no fill, so only its stroke shows.
    var disc = new Ellipse
    {
      Width = 20,
      Height = 20,
      StrokeThickness = 1.5,
      Stroke = picked ? PageKit.Accent : PageKit.Tertiary,
      Fill = picked ? PageKit.Accent : null,
    };
    var control = new Grid
    {
      Margin = new Thickness(2),
      VerticalAlignment = VerticalAlignment.Top,
      Children = { disc },
    };
    if (picked)
    {
      control.Children.Add(new FontIcon
      {
        Glyph = "\uE73E",
        FontSize = 11,
        Foreground = PageKit.Brush("TextOnAccentFillColorPrimaryBrush"),
      });
    }
    AutomationProperties.SetAutomationId(control, "tasks.select.pick." + task.Id);
    // The raw accessibility view keeps this circle out of the control and content views, while it
    // still carries a per-task automation id.
    AutomationProperties.SetAccessibilityView(control, AccessibilityView.Raw);
    return control;
  }

  private void AddMoveChoices(
    IList<MenuFlyoutItemBase> items,
    TasksStore store,
    List<string> ids,
    Action? after)
  {
    // `MoveTick` yields the place to check for these ids; "No List" uses an empty place, which is
    // sent to `MoveAsync` as null and tagged "none" in its automation id.
    var tick = TodoSelection.MoveTick(ids, store.Find);
    foreach (var (place, title) in new[] { ("", "No List") }.Concat(
      store.Sections.Select(s => (s.Id, s.Name))))
    {
      var item = new ToggleMenuFlyoutItem { Text = title, IsChecked = tick == place };
      AutomationProperties.SetAutomationId(
        item, "tasks.move." + (place.Length == 0 ? "none" : place));
      // The move is awaited before `after` runs, so any follow-up action sees the finished move.
      item.Click += async (_, _) =>
      {
        await store.MoveAsync(ids, place.Length == 0 ? null : place);
        after?.Invoke();
      };
      items.Add(item);
    }
    items.Add(new MenuFlyoutSeparator());
    // "New List…" passes the same ids and follow-up on, so the new list receives the tasks being
    // moved.
    var fresh = Item("New List…", "\uE710", () => PromptNewListAsync(ids, after));
    AutomationProperties.SetAutomationId(fresh, "tasks.move.new-list");
    items.Add(fresh);
  }
}

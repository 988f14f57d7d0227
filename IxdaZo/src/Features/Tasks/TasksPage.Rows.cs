using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Gateway;
using Taltedex.Core.Logging;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.Settings;
using IxdaZo.Shell;
using IxdaZo.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Threading;
using Windows.Foundation;
using Windows.UI;
using PageKit = IxdaZo.Features.Kanban.PageKit;
namespace IxdaZo.Features.Tasks;

/// One row of a Todoist Pages section: a check circle, the bold title, a
/// quiet "☰ 0/8" step badge and tag / repeat suffixes, the section name in
/// the tone colour, then the goal marker, the when date and the bot's face
/// with its name — Todoist's columns, with the task's own description
/// indented under the title when the section has room. *Speckit 046.*
public sealed partial class TasksPage
{
    /// The row's content: the status circle, title / description column, and
    /// a right-aligned trailing block. In one layout that block is fixed
    /// widths — label, detail, helper — so the bot's name lines up down the
    /// list instead of chasing its title; in the other it is the small
    /// right-hand column with the when date, the goal and the bot's face.
    private FrameworkElement RowBody(TodoTask task, TodoGroupKind kind, DateTimeOffset now, bool arranging)
    {
        var words = TodoViews.Row(task, kind, now, Zone, PageKit.BotName);
        // `narrow` is true when the page has no measured width yet (0 before first layout) or is
        // at least 720 wide. For example, 500 gives false and the single trailing column, while 0
        // or 900 gives true and the three fixed columns, tighter padding, a 13.5 title font and no
        // title wrapping.
        var narrow = ActualWidth <= 0 || ActualWidth >= 720;
        var grid = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(6, narrow ? 5 : 6, 8, narrow ? 5 : 6),
        };
        // Column 0 sizes to the circle and column 1 takes all remaining width, so the title is
        // what trims with an ellipsis when the trailing columns need room.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (narrow)
        {
            // Label · detail · helper: three fixed columns; the helper owns
            // the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        // In selection mode the circle becomes a pick ring that only mirrors `_selection`;
        // otherwise tapping the circle toggles done. Either way it stays in column 0 by default.
        grid.Children.Add(_selection.Active ? PickCircle(task) : Circle(task, () => ToggleDone(task)));

        // Column 1 is the title line, with the description underneath it in
        // the single trailing-column layout.
        var center = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // The priority mark, title, step badge, repeat mark and tags are Runs in one TextBlock, so
        // they share a single line and a single ellipsis.
        var titleLine = new TextBlock { FontSize = narrow ? 13.5 : 15, TextWrapping = narrow ? TextWrapping.NoWrap : TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
        // Priority — Todoist's ASCII marker, in the priority's colour: two
        // bangs for the top priority, one for the next. Other priorities
        // print nothing. *Speckit 046.*
        if (!task.IsDone && task.Priority is 1 or 2)
        {
            // Done tasks get no mark. Priority 1 gives "!! " and 2 gives "! ", and the colour
            // falls back to PageKit.Red when PriorityColor returns null.
            var bang = new Run { Text = task.Priority == 1 ? "!! " : "! " };
            bang.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            bang.Foreground = ThemeService.Ink(PriorityColor(task.Priority) ?? PageKit.Red);
            titleLine.Inlines.Add(bang);
        }
        // An empty title shows "Untitled Task"; done titles drop to the secondary brush.
        titleLine.Inlines.Add(new Run { Text = task.Title.Length == 0 ? "Untitled Task" : task.Title, Foreground = task.IsDone ? PageKit.Secondary : PageKit.Brush("TextFillColorPrimaryBrush") });
        if (words.Steps is not null)
        {
            // For example, Steps "0/8" renders as "   ☰ 0/8" at 12pt after the title.
            var step = new Run { Text = "   ☰ " + words.Steps };
            step.FontSize = 12;
            step.Foreground = PageKit.Secondary;
            titleLine.Inlines.Add(step);
        }
        if (words.Repeats)
        {
            var dot = new Run { Text = "  ↻" };
            dot.FontSize = 12;
            dot.Foreground = PageKit.Secondary;
            titleLine.Inlines.Add(dot);
        }
        // Each tag becomes its own accent-coloured run prefixed with "#"; an empty Tags collection
        // adds nothing.
        foreach (var tag in words.Tags)
        {
            var run = new Run { Text = "  #" + tag };
            run.FontSize = 12;
            run.Foreground = PageKit.Accent;
            titleLine.Inlines.Add(run);
        }
        center.Children.Add(titleLine);
        // The note reads underneath the title, in the tone colour.
        if (!narrow && words.Note is { } note)
        {
            // The note is shown only in the single trailing-column layout, but it still goes into
            // the row's accessible name below.
            center.Children.Add(PageKit.Text(note, 12, wrap: false, ThemeService.Ink(ToneColor(words.Tone)), false));
        }
        grid.Children.Add(center);
        Grid.SetColumn(center, 1);

        // The goal this task counts toward, if any.
        var supported = _store;
        // Looking up the goal needs a store; with no store loaded, the goal marker is left out of
        // both layouts and out of the accessible name.
        var goal = supported is null ? null : GoalViews.MarkGoal(task, supported.Goals);
        if (narrow)
        {
            // The label is the column's job, laid out beside the detail and
            // the helper instead of chasing the title width by width.
            var label = CalmStatusLabel(task, words);
            // A MinWidth of 92 when a label exists keeps the detail column starting at the same
            // place down the list; a null label becomes empty text with no minimum width.
            var labelText = new TextBlock { Text = label ?? "", FontSize = 12.5, MinWidth = label is null ? 0 : 92, VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeService.Ink(ToneColor(words.Tone)) };
            Grid.SetColumn(labelText, 2);
            grid.Children.Add(labelText);

            var detail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            var detailText = CalmDetailText(task, words);
            // Empty detail text adds no element, so the when date then leads the detail column.
            if (detailText.Length > 0)
            {
                detail.Children.Add(PageKit.Text(detailText, 12.5, wrap: false, PageKit.Secondary, false));
            }
            if (words.When is { } when)
            {
                // Late dates use the critical brush here and in the other layout alike.
                detail.Children.Add(PageKit.Text(when, 12.5, wrap: false, words.Late ? PageKit.Critical : PageKit.Secondary, false));
            }
            if (goal is not null)
            {
                detail.Children.Add(GoalMarkView(goal, task.IsDone));
            }
            Grid.SetColumn(detail, 3);
            grid.Children.Add(detail);

            // Who holds the task: the bot's face and name, or just "You".
            var helperHolder = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, MinWidth = 104 };
            if (task.Helper is { } helper)
            {
                helperHolder.Children.Add(PageKit.Face(helper, 18));
                // Team tasks show the bot's name alone, and any other WhoKind prefixes it with
                // "You & ". A task with no Helper falls to "You".
                var helperName = task.WhoKind == TodoWho.Team ? PageKit.BotName(helper) : "You & " + PageKit.BotName(helper);
                helperHolder.Children.Add(PageKit.Text(helperName, 12.5, wrap: false, PageKit.Secondary, false));
            }
            else
            {
                helperHolder.Children.Add(PageKit.Text("You", 12.5, wrap: false, PageKit.Secondary, false));
            }
            Grid.SetColumn(helperHolder, 4);
            grid.Children.Add(helperHolder);
        }
        else
        {
            var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            if (words.When is { } when)
            {
                trailing.Children.Add(PageKit.Text(when, 12, wrap: false, words.Late ? PageKit.Critical : PageKit.Secondary, false));
            }
            if (goal is not null)
            {
                trailing.Children.Add(GoalMarkView(goal, task.IsDone));
            }
            if (task.Helper is { } helper)
            {
                // The face sits in a fixed 22×22 grid so the status dot can be pinned to its
                // bottom-right corner.
                var holder = new Grid { Width = 22, Height = 22 };
                holder.Children.Add(PageKit.Face(helper, 22));
                if (words.Dot is { } dot)
                {
                    // A Dot of "ready" is green, "question" is red and any other non-null value is
                    // blue; the layer-coloured stroke separates the dot from the face.
                    holder.Children.Add(new Ellipse { Width = 8, Height = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Fill = PageKit.Solid(dot == "ready" ? PageKit.Green : dot == "question" ? PageKit.Red : PageKit.Blue), Stroke = PageKit.Brush("LayerFillColorDefaultBrush"), StrokeThickness = 1 });
                }
                trailing.Children.Add(holder);
            }
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }

        // The row whose id matches `_selected` gets a 0.14 accent wash. The hover handlers below
        // check `_selected` at event time, so they leave that wash alone.
        var selected = _selected == task.Id;
        var row = new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(6),
            Background = selected ? PageKit.AccentWash(0.14) : PageKit.Solid(Microsoft.UI.Colors.Transparent),
        };
        // The accessible name is the title, ". ", then the non-null parts joined by ", ". For
        // example, "Pay rent" with When "Today" and Steps "2/5" becomes "Pay rent. Today, 2 of 5
        // steps".
        AutomationProperties.SetName(row, task.Title + ". " + string.Join(", ", new[] { words.When, words.Steps is { } steps ? steps.Replace("/", " of ") + " steps" : null, words.Note, goal is { } mark ? GoalViews.MarkWords(mark) : null }.OfType<string>()));
        AutomationProperties.SetAutomationId(row, "tasks.row." + task.Id);
        // Leaving the row restores transparency rather than the accent wash, which is why both
        // handlers skip the selected row.
        row.PointerEntered += (_, _) => { if (_selected != task.Id) { row.Background = PageKit.Brush("SubtleFillColorSecondaryBrush"); } };
        row.PointerExited += (_, _) => { if (_selected != task.Id) { row.Background = PageKit.Solid(Microsoft.UI.Colors.Transparent); } };
        // In selection mode a tap toggles the pick and the method returns early, so the row gets
        // no context menu and no arranging handlers.
        if (_selection.Active)
        {
            var picked = _selection.IsPicked(task.Id);
            // ItemStatus carries the picked state for assistive technology, because PickCircle
            // hides its circle from the automation tree.
            AutomationProperties.SetItemStatus(row, picked ? "Selected" : "");
            row.Tapped += (_, _) => TogglePicked(task.Id);
            return row;
        }
        else
        {
            row.Tapped += (_, _) => OpenTask(task.Id);
            row.ContextFlyout = RowMenu(task);
        }

        // Arranging is attached only outside selection mode, after the open-on-tap and context
        // menu wiring.
        if (arranging)
        {
            AllowArrange(row, task);
        }

        return row;
    }

    /// <summary>
    /// Each row gets its own menu: Open, the done toggle, Move To and goal entries when available,
    /// Select, then Delete below a separator.
    /// </summary>
    private MenuFlyout RowMenu(TodoTask task)
    {
        var flyout = new MenuFlyout();
        flyout.Items.Add(Item("Open Task", "\uE8A7", () => OpenTask(task.Id)));
        flyout.Items.Add(Item(task.IsDone ? "Mark Not Done" : "Mark Done", task.IsDone ? "\uEA3A" : "\uE73E", () => ToggleDone(task)));

        // Move To: the list's other sections.
        var supported = _store;
        // Move To appears only when a store is loaded and it either has sections or EditsLists is
        // true; AddMoveChoices receives a single-id list here.
        if (supported is not null && (supported.Sections.Count > 0 || supported.EditsLists))
        {
            var moveTo = new MenuFlyoutSubItem { Text = "Move To", Icon = new FontIcon { Glyph = "\uE8B7" } };
            AddMoveChoices(moveTo.Items, supported, [task.Id]);
            flyout.Items.Add(moveTo);
        }

        // Goal: the goal menu, per task.
        if (_store is { } gstore && AddToGoalMenu(gstore, task) is { } goalMenu)
        {
            // AddToGoalMenu may return null, in which case the menu has no goal entry.
            flyout.Items.Add(goalMenu);
        }

        // Select enters the explicit selection surface.
        var select = Item("Select", "\uE73A", () => { _selection.StartWith(task.Id); Render(); });
        AutomationProperties.SetAutomationId(select, "tasks.select.row");
        flyout.Items.Add(select);

        flyout.Items.Add(new MenuFlyoutSeparator());
        // The delete goes through ConfirmDeleteAsync; the menu item does not await it.
        var delete = Item("Delete", "\uE74D", () => ConfirmDeleteAsync(task.Id));
        delete.Foreground = PageKit.Critical;
        flyout.Items.Add(delete);
        return flyout;
    }

    /// <summary>
    /// The menu is cleared and rebuilt on each fill, so it reflects the current store settings;
    /// with no store it stays empty.
    /// </summary>
    private void FillMoreMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        var store = _store;
        if (store is null)
        {
            return;
        }

        if (TodoSortBy.Shows(_view))
        {
            // Upcoming fixes its order and the menu says why.
            var current = store.Settings.Sort;
            var sort = new MenuFlyoutSubItem { Text = "Sort By", Icon = new FontIcon { Glyph = "\uE8CB" } };
            if (TodoSortBy.Subtitle(current) is { } sortSub)
            {
                AutomationProperties.SetHelpText(sort, sortSub);
                ToolTipService.SetToolTip(sort, sortSub);
            }
            AutomationProperties.SetAutomationId(sort, "tasks.sort.menu");
            // There is one radio item per option the store's FieldsSupported allows, and the
            // shared GroupName makes them mutually exclusive. Clicking calls SetSortAsync without
            // awaiting, and the checked item is recomputed from store.Settings.Sort on the next
            // fill.
            foreach (var option in TodoSortBy.Options(store.FieldsSupported, current))
            {
                var key = option.Key;
                var pick = new RadioMenuFlyoutItem { Text = option.Title, GroupName = "tasks-sort", IsChecked = current == key, Icon = new FontIcon { Glyph = option.Glyph } };
                AutomationProperties.SetAutomationId(pick, "tasks.sort." + key);
                pick.Click += (_, _) => store.SetSortAsync(key);
                sort.Items.Add(pick);
            }
            menu.Items.Add(sort);
        }

        var select = Item("Select Tasks", "\uE73A", () => SetSelecting(true));
        AutomationProperties.SetAutomationId(select, "tasks.select.start");
        menu.Items.Add(select);

        menu.Items.Add(new MenuFlyoutSeparator());
        var settings = Item("Tasks Settings…", "\uE713", () => TasksSettingsDialog.PresentAsync(XamlRoot, store));
        AutomationProperties.SetAutomationId(settings, "tasks.settings.open");
        menu.Items.Add(settings);
    }

    /// <summary>
    /// Shows either the normal toolbar or the select bar. It dims the toolbar to 0.4 and makes it
    /// ignore input while the store NeedsAddOn, and it names the add button from
    /// GoalsAddOn.AddLabel.
    /// </summary>
    private void RenderBar(TasksStore store)
    {
        var selecting = _selection.Active;
        _tools.Visibility = selecting ? Visibility.Collapsed : Visibility.Visible;
        _selectBar.Visibility = selecting ? Visibility.Visible : Visibility.Collapsed;
        _tools.IsHitTestVisible = !store.NeedsAddOn;
        _tools.Opacity = store.NeedsAddOn ? 0.4 : 1;
        var addReason = GoalsAddOn.AddLabel(_view, store.GoalsNeedAddOn);
        AutomationProperties.SetName(_add, addReason);
        ToolTipService.SetToolTip(_add, addReason);

        if (!selecting)
        {
            return;
        }

        // Move, Done and Delete share one enabled state, from CanAct given the count of
        // still-existing selected ids and the store's ReadOnlyGateway.
        var allowed = _selection.CanAct(SelectedIds().Count, store.ReadOnlyGateway);
        _selectMove.IsEnabled = _selectDone.IsEnabled = _selectDelete.IsEnabled = allowed;
    }

    /// The selected tasks that still exist after the last reread.
    private List<string> SelectedIds()
    {
        var store = _store;
        // Ids whose task Find no longer returns drop out here, so a deleted task stops counting
        // toward the selection; with no store the list is empty.
        return store is null ? [] : _selection.SelectedIds(id => store.Find(id) is not null);
    }

    private void SetSelecting(bool on)
    {
        // A call that matches the current mode returns before Render, avoiding a full rebuild.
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

    private void TogglePicked(string id)
    {
        // Render rebuilds every row, so the pick ring, ItemStatus and select-bar enablement all
        // reflect the toggle.
        _selection.Toggle(id);
        Render();
    }

    private FrameworkElement PickCircle(TodoTask task)
    {
        // A picked task fills the ring with the accent colour and overlays a checkmark in the
        // on-accent text brush; an unpicked one is a tertiary outline.
        var picked = _selection.IsPicked(task.Id);
        var ring = new Ellipse
        {
            Width = 20,
            Height = 20,
            StrokeThickness = 1.5,
            Stroke = picked ? PageKit.Accent : PageKit.Tertiary,
            Fill = picked ? PageKit.Accent : null,
        };
        var box = new Grid { Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Top };
        box.Children.Add(ring);
        if (picked)
        {
            box.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 11, Foreground = PageKit.Brush("TextOnAccentFillColorPrimaryBrush") });
        }
        AutomationProperties.SetAutomationId(box, "tasks.select.pick." + task.Id);
        // The Raw view keeps this decorative circle out of the automation tree, while the row's
        // ItemStatus reports the pick.
        AutomationProperties.SetAccessibilityView(box, AccessibilityView.Raw);
        return box;
    }
}

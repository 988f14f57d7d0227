/*
 * Runs the task page's batch actions on selected tasks, the drag-to-arrange wiring for rows, small
 * UI builders, done toggling with undo, and the daily check-in strip and dialog. Each Fill method
 * clears its menu and rebuilds it from the current store and selection, and leaves it empty when
 * either is missing. Batch actions call the store and then leave selection mode. Rows share a
 * single visible drop marker tracked in _dropMark. The check-in strip is appended to _list, and
 * its dialog re-renders the page when it closes.
 */
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
    void FillSelectSchedule(MenuFlyout menu)
    {
        menu.Items.Clear();
        // The ids are captured here, so every item acts on the selection as it was when the menu
        // was filled, even if the selection changes before a click.
        if (_store is not { } store || SelectedIds() is not { Count: > 0 } ids) return;
        // All dates come from this one instant taken at fill time, so "Tomorrow" is this moment
        // plus one day and "Next Week" is this moment plus seven.
        var now = DateTimeOffset.Now;
        // The store call is not awaited, so selection mode ends at once and the result of the
        // reschedule is not observed here.
        menu.Items.Add(Item("Today", "\uE787", () => { _ = store.RescheduleAsync(ids, now, false, true, Zone); SetSelecting(false); }));
        menu.Items.Add(Item("Tomorrow", "\uE787", () => { _ = store.RescheduleAsync(ids, now.AddDays(1), false, true, Zone); SetSelecting(false); }));
        menu.Items.Add(Item("Next Week", "\uE787", () => { _ = store.RescheduleAsync(ids, now.AddDays(7), false, true, Zone); SetSelecting(false); }));
        menu.Items.Add(Item("Choose Date…", "\uE787", () => { _ = ChooseDateBatchAsync(store, ids, () => SetSelecting(false)); }));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Clearing the date passes null for both the date and the zone and false for the last
        // flag, unlike the dated choices.
        menu.Items.Add(Item("No Due Date", "\uE711", () => { _ = store.RescheduleAsync(ids, null, false, false, null); SetSelecting(false); }));
    }

    void FillSelectPriority(MenuFlyout menu)
    {
        menu.Items.Clear();
        if (_store is not { } store || SelectedIds() is not { Count: > 0 } ids) return;
        // The levels go in the order 1, 2, 3, then 0, so "No Priority" is always the last item.
        foreach (var level in new[] { 1, 2, 3, 0 })
        {
            var l = level;
            menu.Items.Add(Item(l == 0 ? "No Priority" : TodoViews.PriorityWord(l), "\uE7C1", () => { _ = store.SetPriorityAsync(ids, l); SetSelecting(false); }));
        }
    }

    async Task ChooseDateBatchAsync(TasksStore store, List<string> ids, Action? after = null)
    {
        // The picker starts one day from now.
        var picker = new CalendarDatePicker { Date = DateTimeOffset.Now.AddDays(1), HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog { Title = "Reschedule", Content = picker, PrimaryButtonText = "Set", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        // On Cancel, or when the picker has no date, the method returns without calling after, so
        // the caller's follow-up (here, leaving selection mode) is skipped.
        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary || picker.Date is not { } date) return;
        await store.RescheduleAsync(ids, date, false, true, Zone);
        // The follow-up runs only after the reschedule has been awaited.
        after?.Invoke();
    }

    void FillSelectMove(MenuFlyout menu)
    {
        menu.Items.Clear();
        if (_store is null || SelectedIds() is not { Count: > 0 } ids) return;
        AddMoveChoices(menu.Items, _store, ids, () => SetSelecting(false));
    }

    void MarkSelectedDone()
    {
        if (_store is null || SelectedIds() is not { Count: > 0 } ids) return;
        // Selection mode ends before the updates start.
        SetSelecting(false);
        _ = Task.WhenAll(TodoSelection.ToMarkDone(ids, _store.Find).Select(id => _store.SetDoneAsync(id, true)));
    }

    async Task DeleteSelectedAsync()
    {
        if (_store is not { } store || SelectedIds() is not { Count: > 0 } ids) return;
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog { Title = TodoSelection.DeleteTitle(ids.Count), PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        if (await PageKit.ShowAsync(XamlRoot, dialog) != ContentDialogResult.Primary) return;
        SetSelecting(false);
        // The open task is closed before the delete if it is among the deleted ids.
        if (_selected is not null && ids.Contains(_selected)) CloseTask();
        // The deletes are awaited one at a time, in the order of the selection.
        foreach (var id in ids) await store.DeleteAsync(id);
    }

    // Drag-arrange.
    void AllowArrange(Border row, TodoTask task)
    {
        if (_store is null || !TodoArrange.CanLift(task, _view, _query.Trim().Length > 0, _selection.Active, _store.ReadOnlyGateway)) return;
        row.CanDrag = true;
        row.AllowDrop = true;
        // The marker is a 2-pixel accent line that starts collapsed. It is not hit-testable, so
        // drag events reach the row and not the line.
        var mark = new Rectangle { Height = 2, Fill = PageKit.Accent, IsHitTestVisible = false, Visibility = Visibility.Collapsed, Margin = new Thickness(-6, -6, -8, -6), RadiusX = 1, RadiusY = 1 };
        // The marker enters the visual tree only when the row's child is a Grid. Otherwise it is
        // still handed to the drag handlers but never shows.
        if (row.Child is Grid shape)
        {
            // The marker spans every column, and at least one when the grid defines no columns.
            Grid.SetColumnSpan(mark, Math.Max(1, shape.ColumnDefinitions.Count));
            shape.Children.Add(mark);
        }
        row.DragStarting += async (_, e) => await LiftAsync(task, e);
        // After a drag from this row ends, whatever the outcome, the marker is cleared and the
        // list is reloaded.
        row.DropCompleted += (_, _) => { ClearDropMark(); _ = LoadAsync(); };
        row.DragOver += (_, e) => OfferDrop(e, task, row, mark);
        row.DragLeave += (_, _) => ClearDropMark();
        row.Drop += async (_, e) => await DropAsync(e, task, mark);
    }

    /// <summary>A drag lifts the task by its id, for the rows and the week strip's days.</summary>
    Task LiftAsync(TodoTask task, DragStartingEventArgs e)
    {
        _dragging = task.Id;
        e.Data.SetText(task.Id);
        e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        return Task.CompletedTask;
    }

    /// <summary>A lifted task over another row: the marker shows above or below it, by which half
    /// of the row the pointer is in.</summary>
    void OfferDrop(DragEventArgs e, TodoTask target, Border row, Rectangle mark)
    {
        if (_dragging is not { } id || id == target.Id) return;
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        var under = e.GetPosition(row).Y > row.ActualHeight / 2;
        _dropPlace.Set(target.Id, under);
        ShowDropMark(mark, under);
    }

    /// <summary>The lifted task lands beside the target, in its list, between the target and its
    /// neighbour on that side.</summary>
    async Task DropAsync(DragEventArgs e, TodoTask target, Rectangle mark)
    {
        ClearDropMark();
        var under = _dropPlace.TargetId == target.Id && _dropPlace.Under;
        _dropPlace.Clear();
        if (_store is not { } store || _dragging is not { } id || id == target.Id) return;
        _dragging = null;
        var siblings = TodoSections.Ordered(store.Tasks.Where(t => !t.IsDone && t.Section == target.Section && t.Id != id),
            store.Settings.Sort, Zone);
        var at = siblings.FindIndex(t => t.Id == target.Id);
        var above = under ? target : at > 0 ? siblings[at - 1] : null;
        var below = under ? (at + 1 < siblings.Count ? siblings[at + 1] : null) : target;
        await store.MoveAsync([id], target.Section, TodoSections.Position(above, below, DateTimeOffset.Now));
    }

    /// <summary>Reads the board again, as after a drag ends.</summary>
    Task LoadAsync() => _store?.RefreshAsync() ?? Task.CompletedTask;

    /// <summary>A check-in row's new day: the task moves and its row leaves the dialog.</summary>
    void RescheduleNow(TasksStore store, TodoTask task, DateTimeOffset day, Func<Border?> card)
    {
        _ = store.RescheduleAsync([task.Id], day, false, true, Zone);
        Settle(card);
    }

    /// <summary>A check-in row that was answered leaves the dialog.</summary>
    static void Settle(Func<Border?> card)
    {
        if (card() is { } row) row.Visibility = Visibility.Collapsed;
    }

    void ShowDropMark(Rectangle mark, bool under)
    {
        // Any marker still showing on another row is hidden first, so at most one marker is
        // visible.
        if (_dropMark is not null && _dropMark != mark) _dropMark.Visibility = Visibility.Collapsed;
        // A drop below the row pins the line to the row's bottom edge; otherwise it sits on the
        // top edge.
        mark.VerticalAlignment = under ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        mark.Visibility = Visibility.Visible;
        _dropMark = mark;
    }

    void ClearDropMark()
    {
        if (_dropMark is not null) _dropMark.Visibility = Visibility.Collapsed;
        _dropMark = null;
    }

    // ---- shared helpers ----

    static MenuFlyoutItem Item(string text, string glyph, Action run)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>
    /// Builds a centred icon, heading and body panel. The button is added only when both the action
    /// text and its callback are given.
    /// </summary>
    UIElement State(string glyph, string title, string text, string? action, Action? run)
    {
        var stack = new StackPanel
        {
            Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24, 60, 24, 40), MaxWidth = 440,
        };
        stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 34, Foreground = PageKit.Tertiary, Margin = new Thickness(0, 0, 0, 4) });
        var heading = PageKit.Text(title, 18, true, alignCenter: true);
        heading.TextAlignment = TextAlignment.Center;
        stack.Children.Add(heading);
        var body = PageKit.Text(text, 13, color: PageKit.Secondary, alignCenter: true);
        body.TextAlignment = TextAlignment.Center;
        stack.Children.Add(body);
        if (action is not null && run is not null)
        {
            var button = PageKit.Push(action, run);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(button);
        }
        return stack;
    }

    internal async Task ToggleDone(TodoTask task)
    {
        if (_store is null) return;
        var nextDone = !task.IsDone;
        // Nothing further happens when the store reports that the change failed.
        if (!await _store.SetDoneAsync(task.Id, nextDone)) return;
        // The undo banner is shown only when TodayCheckIn.ShouldOfferUndo allows it for this task
        // and its new state.
        if (!TodayCheckIn.ShouldOfferUndo(task, nextDone)) return;
        var id = task.Id;
        // The banner lasts 6 seconds. Undo always sets the task back to not done through whatever
        // _store holds at that moment, and does nothing if the store is null.
        _notice.Show(TodayCheckIn.UndoBannerText(task), 6, null, "Undo", () => _ = _store?.SetDoneAsync(id, false));
    }

    internal void ShowNotice(string text, int seconds = 4)
    {
        _notice.Show(text, seconds);
    }

    void RenderTodayCheckInStrip(TasksStore store, DateTimeOffset now)
    {
        var summary = TodayCheckIn.Compute(store.Tasks, store.Offers, now, Zone);
        // No strip when there is nothing to act on and nothing done today.
        if (!summary.HasActionItems && summary.DoneToday == 0) return;

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        text.Inlines.Add(new Run { Text = "Today Check-in  ·  ", FontWeight = FontWeights.SemiBold, Foreground = PageKit.Secondary });
        text.Inlines.Add(new Run { Text = summary.Headline });
        grid.Children.Add(text);
        // The "Review Today" button appears only when there are action items. A strip that only
        // counts done-today tasks shows just its headline.
        if (summary.HasActionItems)
        {
            // The dialog gets the same instant used to build the strip, not the time of the click.
            var action = PageKit.Quiet("Review Today", () => _ = OpenTodayCheckInDialogAsync(store, now));
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 1);
            grid.Children.Add(action);
        }
        var strip = PageKit.Card(grid, 8);
        strip.Margin = new Thickness(0, 4, 0, 4);
        AutomationProperties.SetAutomationId(strip, "tasks.today.checkin");
        // The strip is appended to _list, so where it appears depends on when the render calls
        // this method.
        _list.Children.Add(strip);
    }

    async Task OpenTodayCheckInDialogAsync(TasksStore store, DateTimeOffset now)
    {
        var today = TodoDates.LocalDay(now, Zone);
        var overdue = store.Tasks.Where(t => !t.IsDone && TodoDates.Due(t.Due, Zone) is { } due && TodoDates.LocalDay(due.Date, Zone) < today).ToList();
        // "Looks done" tasks are those not done whose offer exists and has not been kept.
        var offers = store.Tasks.Where(t => !t.IsDone && t.Offer is { Kept: false }).ToList();

        var panel = new StackPanel { Spacing = 10, MinWidth = 420 };
        if (overdue.Count > 0)
        {
            panel.Children.Add(PageKit.Header($"Overdue ({overdue.Count})"));
            // At most 8 overdue rows are listed, while the header counts all of them.
            foreach (var task in overdue.Take(8))
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(PageKit.Text(task.Title, 13));
                // The card starts as null so the button closures can refer to it. It is assigned
                // below, before any button can be clicked.
                var actionCard = (Border?)null;
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                actions.Children.Add(PageKit.Quiet("Today", () => RescheduleNow(store, task, now, () => actionCard)));
                actions.Children.Add(PageKit.Quiet("Tomorrow", () => RescheduleNow(store, task, now.AddDays(1), () => actionCard)));
                // Marking done is not awaited, and the row stays in the dialog until the page
                // re-renders.
                actions.Children.Add(PageKit.Quiet("Done", () => _ = store.SetDoneAsync(task.Id, true)));
                Grid.SetColumn(actions, 1);
                row.Children.Add(actions);
                actionCard = PageKit.Card(row, 8);
                panel.Children.Add(actionCard);
            }
        }
        if (offers.Count > 0)
        {
            panel.Children.Add(PageKit.Header($"Looks Done ({offers.Count})"));
            // At most 6 offers are listed, while the header shows the full count.
            foreach (var task in offers.Take(6))
            {
                var row = new StackPanel { Spacing = 4 };
                row.Children.Add(PageKit.Text(task.Title, 13, bold: true, alignCenter: true));
                if (!string.IsNullOrWhiteSpace(task.Offer?.Text))
                    row.Children.Add(PageKit.Text(task.Offer!.Text, 12, color: PageKit.Secondary, alignCenter: true));
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var offerCard = (Border?)null;
                // The offer is cleared first, and the task is marked done only after that call
                // completes.
                actions.Children.Add(PageKit.Push("Mark Done", async () => { Settle(() => offerCard); await store.SetDoneAsync(task.Id, true); }, accent: true));
                actions.Children.Add(PageKit.Quiet("Keep Open", () => { Settle(() => offerCard); _ = store.KeepTaskOpenAsync(task.Id); }));
                row.Children.Add(actions);
                offerCard = PageKit.Card(row, 8);
                panel.Children.Add(offerCard);
            }
        }
        // The "up to date" message shows only when there are neither overdue tasks nor offers.
        if (panel.Children.Count == 0)
            panel.Children.Add(PageKit.Text("Everything for today is up to date.", 14, color: PageKit.Secondary, alignCenter: true));
        var dialog = new ContentDialog
        {
            Title = "Today Check-in",
            Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        await PageKit.ShowAsync(XamlRoot, dialog);
        // The page is rebuilt after the dialog closes, so changes made inside the dialog show up
        // in the list.
        Render();
    }
}

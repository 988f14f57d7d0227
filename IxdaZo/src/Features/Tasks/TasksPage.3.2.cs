/*
 * Handles the task page's bulk actions on selected rows (move to a list, mark done, delete),
 * drag-to-reorder of single rows, and the Today Check-in strip and dialog. Selected ids from
 * SelectedIds() pass to TasksStore calls, and most bulk actions end selection mode through
 * SetSelecting(false). Rows that may be reordered share one _dropMark field, so at most one
 * insertion line is visible across the whole list at any time. The check-in dialog reads
 * store.Tasks when it opens and calls Render() after it closes, so edits made from its buttons
 * show up in the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Page, IKeyRefreshing
{
    // ---- Bulk selection ----

    private void AddMoveChoices(IList<MenuFlyoutItemBase> items, TasksStore store, List<string> ids, Action? after)
    {
        // MoveTick reduces the selection to a single current target, which is compared with each
        // choice's id so that only a matching entry is checked; "" stands for no list.
        var current = TodoSelection.MoveTick(ids, store.Find);
        // "No List" always comes first with an empty id, followed by the store's sections in their
        // stored order.
        foreach (var (id, name) in new[] { ("", "No List") }
                     .Concat(store.Sections.Select(s => (s.Id, s.Name))))
        {
            var target = id;
            var item = new ToggleMenuFlyoutItem { Text = name, IsChecked = current == target };
            // The empty id becomes "none" in the automation id, giving "tasks.move.none"; any
            // other target uses its section id.
            AutomationProperties.SetAutomationId(item, "tasks.move."
                + (target.Length == 0 ? "none" : target));
            item.Click += async (_, _) =>
            {
                // An empty target is sent as null, which stands for no list; the after callback
                // runs only once the awaited move returns.
                await store.MoveAsync(ids, target.Length == 0 ? null : target);
                after?.Invoke();
            };
            items.Add(item);
        }
        items.Add(new MenuFlyoutSeparator());
        // The New List prompt receives the same ids and callback, so the new list can take the
        // selection and then finish the same way.
        var create = Item("New List…", "\uE710", () => PromptNewListAsync(ids, after));
        AutomationProperties.SetAutomationId(create, "tasks.move.new-list");
        items.Add(create);
    }

    private void FillSelectMove(MenuFlyout menu)
    {
        // The menu is rebuilt each time it fills; it stays empty when there is no store or nothing
        // is selected.
        menu.Items.Clear();
        if (_store is not { } store
            || SelectedIds() is not { Count: > 0 } ids) return;
        // After a move, selection mode is closed.
        AddMoveChoices(menu.Items, store, ids, () => SetSelecting(false));
    }

    private void MarkSelectedDone()
    {
        if (_store is not { } store
            || SelectedIds() is not { Count: > 0 } ids) return;
        // Selection mode closes before any store call starts, and the SetDoneAsync calls are
        // started together but not awaited, so the page does not wait for them.
        SetSelecting(false);
        _ = Task.WhenAll(TodoSelection.ToMarkDone(ids, store.Find)
            .Select(id => store.SetDoneAsync(id, true)));
    }

    // ---- Batch delete ----

    private async Task DeleteSelectedAsync()
    {
        if (_store is not { } store
            || SelectedIds() is not { Count: > 0 } ids) return;
        // Cancel is the default button, so pressing Enter does not delete.
        var dialog = new ContentDialog
        {
            Title = TodoSelection.DeleteTitle(ids.Count),
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Any result other than Primary, including light dismiss, returns with the selection left
        // as it was.
        if (await PageKit.ShowAsync(XamlRoot, dialog)
            != ContentDialogResult.Primary) return;
        SetSelecting(false);
        // If the open task is among those being deleted, it is closed first so the detail view
        // does not show a removed task.
        if (_selected is { } open && ids.Contains(open)) CloseTask();
        // Deletes run one at a time, each awaited; if one throws, the remaining ids are not
        // attempted.
        foreach (var id in ids) await store.DeleteAsync(id);
    }

    private void AllowArrange(Border row, TodoTask task)
    {
        // Dragging is turned on only when CanLift allows it for the current view, search text
        // (ignoring whitespace), selection mode and read-only state; otherwise the row keeps its
        // defaults.
        if (_store is not { } store
            || !TodoArrange.CanLift(task, _view, _query.Trim().Length > 0, _selection.Active,
                store.ReadOnlyGateway)) return;
        row.CanDrag = true;
        row.AllowDrop = true;
        // The insertion line starts collapsed and ignores hit testing so it never takes drag
        // events from the row; the negative margins stretch it past the row padding.
        var mark = new Rectangle
        {
            Height = 2, Fill = PageKit.Accent, IsHitTestVisible = false,
            Visibility = Visibility.Collapsed, Margin = new(-6, -6, -8, -6),
            RadiusX = 1, RadiusY = 1,
        };
        // The line is added only when the row's child is a Grid; otherwise it is never shown, even
        // though ShowDropMark still changes its visibility.
        if (row.Child is Grid body)
        {
            // The line spans the whole content row.
            Grid.SetColumnSpan(mark, Math.Max(1, body.ColumnDefinitions.Count));
            body.Children.Add(mark);
        }

        row.DragStarting += (sender, e) =>
        {
            e.Data.RequestedOperation = TodoArrange.Operation;
            e.Data.SetText(task.Id);
            // The custom format carries the sort rank, and DragOver and Drop check for that format
            // to accept only row drags from this page.
            e.Data.SetData(TodoArrange.Format, task.SortRank!);
        };
        row.DropCompleted += (_, _) => ClearDropMark();
        row.DragOver += (sender, e) =>
        {
            e.Handled = true;
            // Drags without the row format, such as external text or files, are refused, and any
            // visible line is hidden.
            if (!e.DataView.AvailableFormats.Contains(TodoArrange.Format))
            {
                e.AcceptedOperation = DataPackageOperation.None;
                ClearDropMark();
                return;
            }
            e.AcceptedOperation = TodoArrange.Operation;
            // InsertAfter uses the pointer's Y against the row height to place the line at the
            // bottom (true) or the top (false).
            ShowDropMark(mark, TodoArrange.InsertAfter(e.GetPosition(row).Y, row.ActualHeight));
        };
        row.DragLeave += (_, _) => ClearDropMark();
        row.Drop += async (sender, e) =>
        {
            if (!e.DataView.AvailableFormats.Contains(TodoArrange.Format)) return;
            // The side is worked out again from the drop point rather than taken from the last
            // DragOver.
            var after = TodoArrange.InsertAfter(e.GetPosition(row).Y, row.ActualHeight);
            ClearDropMark();
            // The deferral keeps the drop open across the awaits below until Complete is called.
            var d = e.GetDeferral();
            e.Handled = true;
            try
            {
                var id = await e.DataView.GetTextAsync();
                // Dropping a row on itself gives a null verdict and no reorder; otherwise
                // ReorderAsync's result is passed to the row feedback.
                bool? verdict = Equals(id, task.Id)
                    ? null : await store.ReorderAsync(id, task.Id, after);
                SetRowFeedback(row, verdict);
            }
            finally { d.Complete(); }      // throw path too, or the drag host freezes
        };
    }

    private void ShowDropMark(Rectangle mark, bool under)
    {
        // Hides a line left on a different row first, so only the current row shows one.
        if (_dropMark is not null && !ReferenceEquals(_dropMark, mark))
            _dropMark.Visibility = Visibility.Collapsed;
        mark.VerticalAlignment = under ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        mark.Visibility = Visibility.Visible;
        _dropMark = mark;
    }
    private void ClearDropMark()
    {
        // When no line is shown, this only sets the field to null again.
        if (_dropMark is not null) _dropMark.Visibility = Visibility.Collapsed;
        _dropMark = null;
    }

    // ---- Shared bits ----

    private static MenuFlyoutItem Item(string text, string glyph, Action run)
    {
        // Click runs the action with no arguments; the glyph is shown through a FontIcon.
        var c = new MenuFlyoutItem { Text = text };
        c.Icon = new FontIcon { Glyph = glyph };
        c.Click += (_, _) => run();
        return c;
    }

    /// <summary>
    /// Builds a centered placeholder of icon, title and body; the button is added only when both a
    /// label and an action are given.
    /// </summary>
    private UIElement State(string glyph, string title, string text,
                            string? action, Action? run)
    {
        var stack = new StackPanel
        {
            Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(24, 60, 24, 40), MaxWidth = 440,
        };
        stack.Children.Add(new FontIcon
        { Glyph = glyph, FontSize = 34, Foreground = PageKit.Tertiary,
          Margin = new(0, 0, 0, 4) });
        var titleText = PageKit.Text(title, 18, bold: true, wrap: true);
        titleText.TextAlignment = TextAlignment.Center;
        stack.Children.Add(titleText);
        var bodyText = PageKit.Text(text, 13, foreground: PageKit.Secondary, wrap: true);
        bodyText.TextAlignment = TextAlignment.Center;
        stack.Children.Add(bodyText);
        if (action is not null && run is not null)
        {
            var b = PageKit.Push(action, run);
            b.HorizontalAlignment = HorizontalAlignment.Center;
            b.Margin = new(0, 8, 0, 0);
            stack.Children.Add(b);
        }
        return stack;
    }

    internal async Task ToggleDone(TodoTask task)
    {
        if (_store is null) return;
        // The undo banner appears only if the store reports success and ShouldOfferUndo agrees for
        // the new state.
        var nextDone = !task.IsDone;
        if (await _store.SetDoneAsync(task.Id, nextDone)
            && TodayCheckIn.ShouldOfferUndo(task, nextDone))
        {
            var id = task.Id;
            // Undo captures the id and always sets done to false, reading _store at click time and
            // doing nothing if it is null by then.
            _notice.Show(TodayCheckIn.UndoBannerText(task), 6,
                action: "Undo", invoke: () => _ = _store?.SetDoneAsync(id, false));
        }
    }

    private void RenderTodayCheckInStrip(TasksStore store, DateTimeOffset now)
    {
        var summary = TodayCheckIn.Compute(store.Tasks, store.Offers, now, Zone);
        // The strip is left out when there is nothing to act on and nothing done today; it is
        // appended to _list wherever the caller is in the render.
        if (!summary.HasActionItems && summary.DoneToday == 0) return;

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        text.Inlines.Add(new Run { Text = "Today Check-in  ·  ", FontWeight = FontWeights.SemiBold, Foreground = PageKit.Secondary });
        text.Inlines.Add(new Run { Text = summary.Headline });
        grid.Children.Add(text);
        // The Review button appears only when there are action items; a strip that only reports
        // items done today has no button.
        if (summary.HasActionItems)
        {
            var review = PageKit.Quiet("Review Today", () => _ = OpenTodayCheckInDialogAsync(store, now));
            review.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(review, 1);
            grid.Children.Add(review);
        }
        var strip = PageKit.Card(grid, 8);
        strip.Margin = new(0, 4, 0, 4);
        AutomationProperties.SetAutomationId(strip, "tasks.today.checkin");
        _list.Children.Add(strip);
    }

    private async Task OpenTodayCheckInDialogAsync(TasksStore store, DateTimeOffset now)
    {
        var today = TodoDates.LocalDay(now, Zone);
        // Overdue means not done, in the user's day, and due on a local day (in Zone) before
        // today's local day.
        var overdue = store.Tasks.Where(t =>
            !t.IsDone
            && TodoViews.InYourDay(t)
            && TodoDates.Due(t.Due, Zone) is { } due
            && TodoDates.LocalDay(due.Date, Zone) < today).ToList();
        // Keep prompts are open tasks with an offer that has not been kept.
        var keepPrompts = store.Tasks.Where(t => !t.IsDone && t.Offer is not null && !t.Offer.Kept).ToList();
        var content = new StackPanel { Spacing = 10, MinWidth = 420 };
        if (overdue.Count > 0)
        {
            content.Children.Add(PageKit.Header($"Overdue ({overdue.Count})"));
            // At most 8 rows are shown, while the header gives the full count; 12 overdue tasks
            // show "Overdue (12)" with 8 rows.
            foreach (var task in overdue.Take(8))
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(PageKit.Text(task.Title, 13, wrap: false));
                var buttons = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4 };
                // Today and Tomorrow set the due date from the time the dialog opened, with
                // Tomorrow adding one day; the dialog stays open and does not redraw.
                buttons.Children.Add(PageKit.Quiet("Today", () => _ = store.PatchAsync(task.Id, new JsonObject { ["due"] = TodoDates.Wire(now, false, Zone) })));
                buttons.Children.Add(PageKit.Quiet("Tomorrow", () => _ = store.PatchAsync(task.Id, new JsonObject { ["due"] = TodoDates.Wire(now.AddDays(1), false, Zone) })));
                buttons.Children.Add(PageKit.Quiet("Done", () => _ = ToggleDone(task)));
                Grid.SetColumn(buttons, 1);
                row.Children.Add(buttons);
                content.Children.Add(PageKit.Card(row, 8));
            }
        }
        if (keepPrompts.Count > 0)
        {
            content.Children.Add(PageKit.Header($"Looks Done ({keepPrompts.Count})"));
            // At most 6 keep prompts are listed; the header counts them all.
            foreach (var task in keepPrompts.Take(6))
            {
                var stack = new StackPanel { Spacing = 4 };
                stack.Children.Add(PageKit.Text(task.Title, 13, bold: true, wrap: true));
                if (!string.IsNullOrWhiteSpace(task.Offer?.Text))
                    stack.Children.Add(PageKit.Text(task.Offer!.Text!, 12, foreground: PageKit.Secondary, wrap: true));
                var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
                actions.Children.Add(PageKit.Push("Mark Done", () => _ = ToggleDone(task), true));
                actions.Children.Add(PageKit.Quiet("Keep Open", () => _ = store.KeepTaskOpenAsync(task.Id)));
                stack.Children.Add(actions);
                content.Children.Add(PageKit.Card(stack, 8));
            }
        }
        // If neither section had entries, one message is shown instead.
        if (content.Children.Count == 0)
            content.Children.Add(PageKit.Text("Everything for today is up to date.", 14, foreground: PageKit.Secondary, wrap: true));
        var dialog = new ContentDialog
        {
            Title = "Today Check-in",
            Content = new ScrollViewer { Content = content, MaxHeight = 520 },
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        await PageKit.ShowAsync(XamlRoot, dialog);
        // Redraws the page after the dialog closes so that patches, completions and keep-open
        // choices made inside it become visible.
        Render();
    }
}

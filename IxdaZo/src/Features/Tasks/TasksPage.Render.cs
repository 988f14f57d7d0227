/*
 * Ties the page's task and idea stores to navigation and rebuilds the whole view on every change.
 * OnNavigatedTo subscribes to both stores, starts their refreshes, applies any navigation argument
 * and renders. OnNavigatedFrom saves pane edits, ends selection and detaches the handlers. Render
 * is the single rebuild path: it corrects a stale _view, lays out sidebar or pills, then clears
 * _list and fills it with exactly one state (add-on, error, loading, locked goals, goals,
 * suggested or grouped tasks). Store events, view switches and filter chips all change the shared
 * fields (_view, _query, filters, picked day) and then call Render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Gateways;
using Taltedex.Core.Settings;
using Taltedex.Core.Tasks;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using PageKit = IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage
{
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var client = Services.AppState.Client;
        // With no client, or when TasksHub.For does not yield both stores, the page returns before
        // assigning _store, so Render returns at once and OnNavigatedFrom skips unsubscribing.
        if (client is null ||
            TasksHub.For(client) is not (var tasks, var ideas)) return;
        _store = tasks;
        _ideasStore = ideas;
        // Every += here has a matching -= in OnNavigatedFrom; without it, each visit would add
        // another handler and render the page once more per change.
        _store.Changed += OnChanged;
        _store.Notice += OnStoreNotice;
        _ideasStore.Changed += OnChanged;
        _ideasStore.Notice += OnIdeaNotice;
        // Only the task store is marked visible, and OnNavigatedFrom clears it again; the ideas
        // store has no such flag.
        _store.SetVisible(true);
        // The refreshes are not awaited; their results come back through Changed, which queues a
        // Render.
        _store.RefreshAsync();
        _ideasStore.RefreshAsync();
        AppLog.Note("tasks", "page shown");
        // A PlaceArgs argument names a view, a goal pushed by a bot, a known goal,
        // or otherwise a task to open.
        if (e.Parameter is Shell.PlaceArgs { Argument: string arg } && !string.IsNullOrWhiteSpace(arg))
        {
            // The order of checks decides what the argument means: a view key wins over any goal
            // id, a pushed goal over a known goal, and anything else is taken as a task id.
            if (TodoView.FromKey(arg) is { } view) _view = view;
            else if (GoalBots.PushedGoal(arg) is { } dragged) { _view = TodoView.Goals; OpenGoal(dragged); }
            else if (_store.FindGoal(arg) is not null) { _view = TodoView.Goals; OpenGoal(arg); }
            else OpenTask(arg);
        }
        // Runs at once with whatever the store already holds, so a first visit usually shows the
        // loading state until Changed arrives.
        Render();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Pending pane edits are flushed while the Changed handlers are still attached.
        _taskPane?.FlushUnsavedEdits();
        _goalPane?.FlushUnsavedEdits();
        _selection.End();
        // The null checks cover the early return in OnNavigatedTo, where the stores were never
        // assigned.
        if (_store is not null)
        {
            _store.SetVisible(false);
            _store.Changed -= OnChanged;
            _store.Notice -= OnStoreNotice;
        }
        if (_ideasStore is not null)
        {
            _ideasStore.Changed -= OnChanged;
            _ideasStore.Notice -= OnIdeaNotice;
        }
    }

    /// <summary>Store events arrive off the caller's thread; marshal to the page's own queue.</summary>
    private void OnChanged() => _ui.TryEnqueue(() => { Render(); _taskPane?.Render(); _goalPane?.Render(); });

    /// <summary>Switch views; leaving Upcoming resets its picked day and week.</summary>
    private void SwitchView(TodoView next)
    {
        // Picking the current view again does nothing, so the Upcoming picked day and week
        // survive.
        if (_view == next) return;
        _view = next;
        // The week is where the day opens from, never inherited by another view.
        if (next != TodoView.Upcoming) { _upcomingPickedDay = null; _upcomingWeekOffset = 0; }
        // Each entry into Suggested starts a fresh ideas refresh; its result arrives through
        // Changed.
        if (next == TodoView.Suggested) _ideasStore?.RefreshAsync();
        Render();
    }

    /// <summary>
    ///     Bot names in the order of Kanban.PageKit.Bots; the task groups rank by this sequence.
    /// </summary>
    private IReadOnlyList<string> BotOrder
    {
        get
        {
            // Builds a new list on each get, and Render reads it up to three times per pass; the
            // rank order is exactly PageKit.Bots order.
            var names = new List<string>();
            names.AddRange(Features.Kanban.PageKit.Bots.Select(b => b.Name));
            return names;
        }
    }

    private double PaneWidthForSidebar()
    {
        // Before layout ActualWidth is 0, so 1000 is assumed. Example: a 1200 wide page with a
        // visible 360 wide pane leaves 840 for the sidebar decision; a pane wider than the page
        // clamps to 0.
        var w = ActualWidth > 0 ? ActualWidth : 1000;
        return _pane.Visibility == Visibility.Visible ? Math.Max(0, w - _pane.Width) : w;
    }

    private void Render()
    {
        var store = _store;
        if (store is null) return;
        var now = DateTimeOffset.Now;
        // Lists come and go; a list view whose list vanished falls back to
        // Today, and so does the Bots view when no task shows bots.
        var sections = store.Sections;
        // These fallbacks run before layout so that titles and the sidebar use the corrected view.
        // Example: viewing a list that was deleted elsewhere switches to Today on the next
        // Changed.
        if (_view.ListId is { } focusedList && !sections.Any(s => s.Id == focusedList))
            _view = TodoView.Today;
        if (_view == TodoView.Bots && !TodoViews.ShowsBots(store.Tasks)) _view = TodoView.Today;
        // Goals falls back to Today when the goals provider says so.
        if (GoalsAddOn.FallsBack(_view, store.GoalsSupported, store.GoalsNeedAddOn)) _view = TodoView.Today;

        // Sidebar vs. pill bar: wide panes carry the sidebar, narrower ones the flat pills.
        var showSidebar = TasksNavigationLayout.ShouldShowSidebar(
            true, PaneWidthForSidebar(), _sidebarCollapsed, store.HasList, store.NeedsAddOn);
        // The toggle shows whenever a list exists and no add-on update is due, even with the
        // sidebar hidden; pills and the compact picker show only when the sidebar does not.
        _sidebar.Visibility = showSidebar ? Visibility.Visible : Visibility.Collapsed;
        _sidebarToggle.Visibility = store.HasList && !store.NeedsAddOn ? Visibility.Visible : Visibility.Collapsed;
        _pillsHost.Visibility = !showSidebar && store.HasList && !store.NeedsAddOn
            ? Visibility.Visible
            : Visibility.Collapsed;
        _compactViewPicker.Visibility = !showSidebar && store.HasList && !store.NeedsAddOn
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The picker's title is set even while it is collapsed, so it is current when it appears.
        _compactViewPicker.Content = TasksNavigationLayout.Title(_view, sections);
        // In compact mode the bar says just "Tasks", because the picker carries the view title.
        _barTitle.Text = showSidebar ? TasksNavigationLayout.Title(_view, sections) : "Tasks";
        if (showSidebar) _sidebar.Render(store, _ideasStore, _view, now, Zone);

        // The bars are drawn before the state branches, so chips and titles stay current even
        // under the loading or error state.
        RenderPills(store, now);
        RenderBar(store);
        RenderActiveFiltersBar();

        // _openIds is reset on every pass and refilled only for an interactive Open group below.
        _list.Children.Clear();
        _openIds = [];
        // The add-on state comes first and hides everything else, including errors and loading.
        if (store.NeedsAddOn)
        {
            _list.Children.Add(State("\uEA86", "Update the Add-on", TasksCopy.UpdateAddOnText(HostWord.UpdateTarget), null, null));
            return;
        }

        if (!store.HasList)
        {
            // An error shows only when no load is running; during a retry the loading row replaces
            // it.
            if (!store.Loading && store.Error is { } noList)
            {
                _list.Children.Add(State("\uE783", "Couldn’t Load Tasks", noList,
                    "Try Again", () => store.RefreshAsync(true)));
                return;
            }
            var loading = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0),
            };
            loading.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18 });
            loading.Children.Add(PageKit.Text("Loading…", 14, false, PageKit.Secondary, true));
            _list.Children.Add(loading);
            return;
        }
        // A query of only whitespace does not count as a search.
        var searching = _query.Trim().Length > 0;
        var filtering = _priorityFilter is not null || _tagFilter is not null;
        // Goals: the locked state when unsupported; a search also lists matching goals.
        var goalsNoSupport = GoalsAddOn.Locked(_view, searching, store.GoalsSupported);
        if (goalsNoSupport)
        {
            _list.Children.Add(GoalsLockedState(store));
            return;
        }
        // RenderFoundGoals is called only while searching; its result later suppresses the
        // no-tasks and empty-group messages.
        var foundGoals = searching && RenderFoundGoals(store, now);
        // Goals and Suggested have their own renderers, but a search overrides both and shows task
        // results instead.
        if (_view == TodoView.Goals && !searching)
        {
            RenderGoals(store, now);
            return;
        }
        if (_view == TodoView.Suggested && !searching)
        {
            RenderSuggestedView(store, now);
            return;
        }
        if (_view == TodoView.Today && !searching && !filtering) { RenderTodayCheckInStrip(store, now); RenderTodayOffers(store, now); }
        // The goal shelf shows above the task flow unless a chip filter is on.
        if (GoalShelf.Shows(_view, searching, "all", store.GoalsSupported, store.Goals) && !filtering)
            _list.Children.Add(GoalShelfView(store, now));
        // Holds the priority and tag filters plus the query; both the week strip badges and the
        // groups are built from this filtered set.
        var tasks = TodoSections.Filtered(store.Tasks, _query, store.Goals, _priorityFilter, _tagFilter, "all");
        // Upcoming's week strip badges every day that holds tasks, today included.
        if (_view == TodoView.Upcoming && !searching)
        {
            // Today's key is added from the Today grouping whether or not the Upcoming groups
            // include it, so today's badge matches the Today view.
            var badged = new HashSet<string>(StringComparer.Ordinal);
            foreach (var g in TodoViews.Groups(tasks, TodoView.Upcoming, sections, BotOrder, now, Zone, store.Settings.Sort, null))
                if (g.Kind.IsDay && g.Kind.Arg is { } day) badged.Add(day);
            if (TodoViews.Groups(tasks, TodoView.Today, sections, BotOrder, now, Zone, store.Settings.Sort, null)
                .Any(g => g.Kind == TodoGroupKind.Today))
                badged.Add(TodoViews.DayKey(TodoDates.LocalDay(now, Zone)));
            _weekStrip.Render(_upcomingWeekOffset, _upcomingPickedDay,
                badged, now, Zone);
            _list.Children.Add(_weekStrip);
        }
        // Counts unfiltered store tasks, so "No Tasks" appears only when the store holds none;
        // tasks hidden by filters fall through to the empty-group text.
        if (store.Tasks.Count == 0 && !foundGoals)
        {
            _list.Children.Add(State("\uE762", "No Tasks",
                "Add what you need to do. Bots add tasks from your chats too, and get their part ready for you.",
                "New Task", NewTask));
            return;
        }

        // Ids of the Someday goals, handed to the grouping.
        var goalIds = GoalViews.Groups(store.Goals).Someday.Select(g => g.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Search results are grouped without regard to view or goals; in Upcoming a picked day
        // narrows the groups to that day.
        List<TodoGroup> groups;
        if (searching) groups = TodoViews.SearchGroups(tasks, Zone);
        else if (_view == TodoView.Upcoming && _upcomingPickedDay is { } day)
            groups = TodoViews.DayGroups(tasks, day, sections, BotOrder, now, Zone, store.Settings.Sort, goalIds);
        else groups = TodoViews.Groups(tasks, _view, sections, BotOrder, now, Zone, store.Settings.Sort, goalIds);
        if (groups.Count == 0)
        {
            // A search that found goals already shows them; nothing more to say here.
            if (foundGoals) return;
            // Example: Upcoming with a picked day and no filters gives that day's empty text; any
            // chip filter gives the fixed filter message; a search gives "No Results" with the
            // trimmed query.
            var text = !searching
                ? !filtering
                    ? _view == TodoView.Upcoming && _upcomingPickedDay is { } pickedDay
                        ? TodoViews.DayEmptyText(pickedDay, now, Zone)
                        : TodoViews.EmptyText(_view, ListName(_view.ListId))
                    : "No tasks match the active filters."
                : $"No Results for “{_query.Trim()}”";
            var none = PageKit.Text(text, 14, false, PageKit.Secondary, true);
            none.Margin = new Thickness(4, 16, 4, 0);
            _list.Children.Add(none);
            return;
        }

        foreach (var group in groups)
        {
            var container = new StackPanel();
            // Only groups for which PageHeading returns a tuple get a heading. Rows may still show
            // without one, and a container with neither is skipped below.
            if (TodoViews.PageHeading(group.Kind, _view, searching, now, Zone, sections, PageKit.BotName) is var (heading, counted))
                container.Children.Add(GroupHeading(group, heading, counted,
                    TodoViews.DoneFold(group.Kind, _doneOpen, searching)));
            if (TodoViews.ShowsRows(group.Kind, _doneOpen, searching))
            {
                // Reordering is possible only in an Open group of a list view with no search or
                // filter; a later such group would overwrite _openIds.
                var interactive = group.Kind == TodoGroupKind.Open && _view.ListId is not null && !searching && !filtering;
                if (interactive) _openIds = group.Tasks.Select(t => t.Id).ToList();
                // Per-row buckets are offered only in Upcoming when not searching, the gateway is
                // writable and no selection is active.
                var buckets = _view == TodoView.Upcoming && !searching && !store.ReadOnlyGateway && !_selection.Active;
                foreach (var t in group.Tasks)
                    container.Children.Add(RowView(t, group.Kind, now, interactive, buckets));
                // The "more" link appears only for Next groups with hidden tasks and a list id; it
                // opens that list's view, labelled "List" when the name is unknown.
                if (group.Kind.IsNext && group.More > 0 && group.Kind.Arg is { } more)
                {
                    var list = new HyperlinkButton
                    {
                        Content = TodoViews.MoreLine(group.More, ListName(more) ?? "List") + " ›",
                    };
                    list.Click += (_, _) => SwitchView(TodoView.List(more));
                    container.Children.Add(list);
                }
            }
            // Groups that produced no heading and no rows add no empty card.
            if (container.Children.Count > 0)
                _list.Children.Add(new Border
                {
                    Child = container,
                    Background = PageKit.Brush("HQListSoftCardBrush"),
                    BorderBrush = PageKit.Brush("HQListSoftCardStrokeBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(Features.Settings.ThemeService.State.ShapeRadius(ShapeRole.Card, 12)),
                    Padding = new Thickness(10, 2, 10, 8),
                    Margin = new Thickness(0, 4, 0, 8),
                });
        }
    }

    /// <summary>The structured facets that are not search text, shown as visible removable chips.</summary>
    private void RenderActiveFiltersBar()
    {
        _activeFiltersBar.Children.Clear();
        // With no priority or tag filter the bar is emptied and hidden; the search text never
        // shows here.
        if (_priorityFilter is null && _tagFilter is null)
        {
            _activeFiltersBar.Visibility = Visibility.Collapsed;
            return;
        }
        _activeFiltersBar.Visibility = Visibility.Visible;
        if (_priorityFilter is { } priority)
        {
            // Each chip clears only its own facet and re-renders; "Clear Filters" resets both but
            // keeps the query.
            var b = PageKit.Quiet("Priority: " + TodoViews.PriorityWord(priority) + "  ✕",
                () => { _priorityFilter = null; Render(); });
            // The automation name spells out the action, because the visible label ends in a bare
            // ✕.
            AutomationProperties.SetName(b, "Clear " + TodoViews.PriorityWord(priority) + " priority filter");
            AutomationProperties.SetAutomationId(b, "tasks.filter.chip.priority");
            _activeFiltersBar.Children.Add(b);
        }
        if (_tagFilter is { } tag)
        {
            var b = PageKit.Quiet("#" + tag + "  ✕", () => { _tagFilter = null; Render(); });
            AutomationProperties.SetName(b, "Clear tag " + tag + " filter");
            AutomationProperties.SetAutomationId(b, "tasks.filter.chip.tag");
            _activeFiltersBar.Children.Add(b);
        }
        var clear = PageKit.Quiet("Clear Filters", () => { _priorityFilter = null; _tagFilter = null; Render(); });
        AutomationProperties.SetAutomationId(clear, "tasks.filter.clear");
        _activeFiltersBar.Children.Add(clear);
    }
}

/*
 * Builds the whole tasks page in code: a title bar whose right-hand cell swaps between the normal
 * tools and a bulk-selection bar, a row of view pills, an active-filter strip, the scrolling task
 * list with a notice overlay, a sidebar on the left and a fixed-width detail pane on the right.
 * Almost every input, including search typing, the sidebar toggle, week stepping, day picks and
 * window resizes, writes a private field and then calls Render, so the fields are the page state
 * and the visible rows are rebuilt from them. Menus start empty and are filled in their Opening
 * handlers, so each one reads the store and the selection as they stand when it opens. The notice
 * handlers post their text to the UI dispatcher captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace IxdaZo.Features.Tasks;

// Tasks — the desktop companion's durable, severity-free todo surface. A presenter over
// Core's TasksStore (lists + tasks) and TaskIdeasStore (the "Suggested" thoughts). A
// centered PageBar (view pills + list menus + tools), a drag-reorderable list, and a
// right-hand task inspector pane — an inline surface beside the list rather than a modal dialog.
[Microsoft.UI.Xaml.Data.Bindable]
public sealed partial class TasksPage : Page, IKeyRefreshing
{
    /// <summary>
    /// Taken from the constructing thread, so work queued by the notice handlers runs where the
    /// page's controls were created.
    /// </summary>
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Not readonly and never set by the constructor, so every use here (refresh, list menus,
    /// drop-to-day) null-checks it first.
    /// </summary>
    private TasksStore _store;
    private TaskIdeasStore _ideasStore;
    private readonly HashSet<string> _expandedIdeas = new HashSet<string>();
    /// <summary>
    /// Starts on Today. KeyRefresh compares it with Suggested to decide whether the ideas store
    /// refreshes as well.
    /// </summary>
    private TodoView _view = TodoView.Today;
    /// <summary>
    /// Mirrors the search box on every keystroke. It starts as an empty string, not null.
    /// </summary>
    private string _query = "";
    private int? _priorityFilter;
    private string _tagFilter;
    // Which seven-day stretch is on screen (weeks from today) and the day picked there.
    private int _upcomingWeekOffset;
    /// <summary>
    /// Written only by the week strip's day-pick callback, which then re-renders. Together with the
    /// offset above, it decides what Upcoming shows.
    /// </summary>
    private string _upcomingPickedDay;
    /// <summary>
    /// Flipped by the sidebar toggle button, followed by a full Render.
    /// </summary>
    private bool _sidebarCollapsed;
    private string _selected;
    private bool _doneOpen;

    private readonly TasksSidebarView _sidebar = new TasksSidebarView();
    private readonly Button _sidebarToggle;
    /// <summary>
    /// Starts collapsed. Its menu is rebuilt by FillCompactViewMenu each time it opens, so it never
    /// holds stale entries.
    /// </summary>
    private readonly DropDownButton _compactViewPicker = new DropDownButton { Visibility = Visibility.Collapsed };
    private readonly TextBlock _barTitle;
    private readonly StackPanel _pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly ScrollViewer _pillsHost;
    /// <summary>
    /// Starts collapsed and sits in its own auto-height row, so it takes no height until it is made
    /// visible.
    /// </summary>
    private readonly StackPanel _activeFiltersBar = new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Padding = new Thickness(16, 4, 16, 4),
        Visibility = Visibility.Collapsed,
    };
    private readonly TodoWeekStripView _weekStrip = new TodoWeekStripView();
    private readonly StackPanel _list = new StackPanel { Spacing = 2, Padding = new Thickness(16, 4, 16, 24) };
    private readonly TextBox _search = new TextBox
    {
        PlaceholderText = "Search Tasks",
        Width = 220,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Holds whichever inspector is current inside the pane border.
    /// </summary>
    private readonly ContentControl _paneHost = new ContentControl
    {
        IsTabStop = false,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    /// <summary>
    /// Assigned in the constructor: 440 wide and collapsed, so until it is shown the auto-width
    /// third root column is zero wide.
    /// </summary>
    private readonly Border _pane;
    /// <summary>
    /// Its Bar shares grid row 3 with the list scroller and is added after it, so it draws over the
    /// list instead of pushing it down.
    /// </summary>
    private readonly NoticeLine _notice = new NoticeLine();
    private TaskPane _taskPane;
    private GoalDetailPane _goalPane;
    private string _selectedGoal;
    private readonly Button _add = new Button
    {
        Content = new FontIcon { Glyph = "\uE710", FontSize = 15 },
        Style = PageKit.Style("QuietButtonStyle"),
    };

    // Multi-select: the kit's selection state, the header tools swapped for the bulk
    // action bar while it holds (single taps open; ctrl/shift adjust the selection).
    private readonly TodoSelection _selection = new TodoSelection();
    /// <summary>
    /// Shares one grid cell with the bulk bar below. Which of the two appears depends only on their
    /// Visibility.
    /// </summary>
    private readonly StackPanel _tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    private readonly StackPanel _selectBar = new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// All three bulk menus start empty. Each is filled by its own Fill method in the flyout's
    /// Opening handler.
    /// </summary>
    private readonly DropDownButton _selectSchedule = new DropDownButton { Content = "Schedule" },
        _selectPriority = new DropDownButton { Content = "Priority" },
        _selectMove = new DropDownButton { Content = "Move To" };
    private readonly Button _selectDone = new Button { Content = "Mark Done" },
        _selectDelete = new Button { Content = "Delete" };

    // The check order pinned at the last render — shift-click's range and shift-arrow's
    // growth read what the user sees.
    private List<string> _openIds = new List<string>();

    // Drag state: which task, and where it would land.
    private string _dragging;
    private readonly TodoDropPlace _dropPlace = new TodoDropPlace();
    private Rectangle _dropMark;

    private const string LastGoalTeamKey = "HQGoalLastTeam";
    private readonly HashSet<GoalGroupKey> _goalFoldsOpen = new HashSet<GoalGroupKey>();
    private bool _goalsUpdateAsked;

    /// <summary>
    /// Builds the tree inside-out: the title bar, the bulk bar, the pills, the list scroller, the
    /// center grid, the pane, and finally the three-column root that becomes Content.
    /// </summary>
    public TasksPage()
    {
        // Must run on the thread that creates the page. A background thread would yield no usable
        // queue for the notice handlers.
        _ui = DispatcherQueue.GetForCurrentThread();
        AutomationProperties.SetName(this, "Tasks");
        _barTitle = new TextBlock { Text = "Tasks", VerticalAlignment = VerticalAlignment.Center };
        PageBar.Title(_barTitle, "tasks");
        _sidebarToggle = new Button
        {
            Content = new FontIcon { Glyph = "\uE700", FontSize = 15 },
            Style = PageKit.Style("QuietButtonStyle"),
        };
        AutomationProperties.SetName(_sidebarToggle, "Toggle Tasks Sidebar");
        AutomationProperties.SetAutomationId(_sidebarToggle, "tasks.sidebar.toggle");
        ToolTipService.SetToolTip(_sidebarToggle, "Toggle Sidebar");
        // Only changes the flag and re-renders. Applying the collapsed state to the sidebar is
        // Render's job.
        _sidebarToggle.Click += (_, _) => { _sidebarCollapsed = !_sidebarCollapsed; Render(); };

        AutomationProperties.SetName(_compactViewPicker, "Switch Tasks View");
        AutomationProperties.SetAutomationId(_compactViewPicker, "tasks.view.switcher");
        var compactMenu = new MenuFlyout();
        // Filling on Opening rather than once here keeps the view list current with the store.
        compactMenu.Opening += (_, _) => FillCompactViewMenu(compactMenu);
        _compactViewPicker.Flyout = compactMenu;

        var titleCluster = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleCluster.Children.Add(_sidebarToggle);
        titleCluster.Children.Add(_barTitle);
        titleCluster.Children.Add(_compactViewPicker);
        var add = _add;
        AutomationProperties.SetName(add, "New Task");
        AutomationProperties.SetAutomationId(add, "tasks.new");
        ToolTipService.SetToolTip(add, "New Task");
        add.Click += (_, _) => NewTask();
        // Each keystroke copies the text into _query and re-renders, so filtering follows the box
        // immediately.
        _search.TextChanged += (_, _) => { _query = _search.Text; Render(); };
        AutomationProperties.SetName(_search, "Search Tasks");
        AutomationProperties.SetAutomationId(_search, "tasks.search");
        var bar = new Grid
        {
            Padding = PageBar.Padding(12.0, 4.0),
            ColumnSpacing = 10,
        };
        // The star column 0 takes the title cluster and the remaining width. The auto column 1 is
        // sized to whichever tool bar is visible.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(titleCluster);

        var more = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 15 },
            Style = PageKit.Style("QuietButtonStyle"),
        };
        AutomationProperties.SetName(more, "More");
        AutomationProperties.SetAutomationId(more, "tasks.more");
        ToolTipService.SetToolTip(more, "More");
        // Opens under the button with right edges aligned, so the menu stays inside the page near
        // the right side.
        var moreMenu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };
        moreMenu.Opening += (_, _) => FillMoreMenu(moreMenu);
        more.Flyout = moreMenu;
        // Sets the left-to-right order of the normal tools: More, New Task, then Search.
        _tools.Children.Add(more);
        _tools.Children.Add(add);
        _tools.Children.Add(_search);

        // The bulk action bar — holds no selection of its own; every menu reads the
        // presenter's selection when it opens.
        AutomationProperties.SetAutomationId(_selectSchedule, "tasks.select.schedule");
        _selectSchedule.Flyout = new MenuFlyout();
        ((MenuFlyout)_selectSchedule.Flyout).Opening += (_, _) => FillSelectSchedule((MenuFlyout)_selectSchedule.Flyout);
        AutomationProperties.SetAutomationId(_selectPriority, "tasks.select.priority");
        _selectPriority.Flyout = new MenuFlyout();
        ((MenuFlyout)_selectPriority.Flyout).Opening += (_, _) => FillSelectPriority((MenuFlyout)_selectPriority.Flyout);
        AutomationProperties.SetAutomationId(_selectMove, "tasks.select.move");
        _selectMove.Flyout = new MenuFlyout();
        ((MenuFlyout)_selectMove.Flyout).Opening += (_, _) => FillSelectMove((MenuFlyout)_selectMove.Flyout);
        AutomationProperties.SetAutomationId(_selectDone, "tasks.select.mark-done");
        _selectDone.Click += (_, _) => MarkSelectedDone();
        AutomationProperties.SetAutomationId(_selectDelete, "tasks.select.delete");
        // The critical brush marks Delete as the one destructive bulk action.
        _selectDelete.Foreground = PageKit.Critical;
        _selectDelete.Click += (_, _) => DeleteSelectedAsync();
        var selectDone = new Button { Content = "Done", Style = PageKit.Style("AccentButtonStyle") };
        AutomationProperties.SetAutomationId(selectDone, "tasks.select.done");
        // This Done button leaves selection mode through SetSelecting(false). It is a separate
        // button from _selectDone, which marks the selected tasks done.
        selectDone.Click += (_, _) => SetSelecting(false);
        _selectBar.Children.Add(_selectSchedule);
        _selectBar.Children.Add(_selectPriority);
        _selectBar.Children.Add(_selectMove);
        _selectBar.Children.Add(_selectDone);
        _selectBar.Children.Add(_selectDelete);
        _selectBar.Children.Add(selectDone);

        // Both bars are stacked in one cell, so swapping them never shifts the title cluster.
        var toolsHost = new Grid();
        toolsHost.Children.Add(_tools);
        toolsHost.Children.Add(_selectBar);
        Grid.SetColumn(toolsHost, 1);
        bar.Children.Add(toolsHost);

        AutomationProperties.SetName(_pills, "Views");
        // Horizontal scrolling with a hidden scrollbar and vertical scrolling disabled keeps the
        // pills on one row that can be panned.
        _pillsHost = new ScrollViewer
        {
            Content = _pills,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            Padding = new Thickness(16, 4, 16, 8),
        };

        // The sidebar speaks through callbacks so the model stays headless: picking a view, an
        // affordable New List, and a per-list menu it hands back to hang at the click.
        _sidebar.OnPickView = v => SwitchView(v);
        // Opens the new-list prompt with a fresh empty list and a null second argument.
        _sidebar.OnNewList = () => PromptNewListAsync(new List<string>(), null);
        // Returns an empty flyout instead of null when no store is loaded, so the sidebar always
        // has a menu to show.
        _sidebar.BuildListMenu = id => _store is null ? new MenuFlyout() : ListMenu(_store, id);

        // The Upcoming grid drives the view: stepping a week or picking a day re-renders, and a
        // task dropped on a day is rescheduled there.
        _weekStrip.OnWeekOffsetChanged = offset => { _upcomingWeekOffset = offset; Render(); };
        _weekStrip.OnPickDay = day => { _upcomingPickedDay = day; Render(); };
        // The strip asks the page which task is being dragged. The page keeps the drag id, and the
        // strip does not.
        _weekStrip.GetDraggingTaskId = () => _dragging;
        _weekStrip.OnDropTaskOnDay = (taskId, day) =>
        {
            // Clears the drag id before rescheduling so a later drop cannot pick up this task
            // again. If no store is loaded the drop changes nothing.
            _dragging = null;
            _store?.RescheduleAsync(new[] { taskId }, day, false, true, Zone);
        };
        var scrollHost = new ScrollViewer
        {
            Content = _list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            // Short lines must keep the owning scroller's full viewport width. Wrapping them in
            // an inner horizontal scroller adds a second strip and interferes with swipe panning.
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // Four rows: the bar, pills and filters are auto height, and the star row gives the list
        // the rest of the height.
        var center = new Grid();
        center.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        center.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        center.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        center.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        center.Children.Add(bar);
        Grid.SetRow(_pillsHost, 1);
        center.Children.Add(_pillsHost);
        Grid.SetRow(_activeFiltersBar, 2);
        center.Children.Add(_activeFiltersBar);
        Grid.SetRow(scrollHost, 3);
        center.Children.Add(scrollHost);
        Grid.SetRow(_notice.Bar, 3);
        center.Children.Add(_notice.Bar);

        _pane = new Border
        {
            Width = 440,
            Visibility = Visibility.Collapsed,
            Child = _paneHost,
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = PageKit.Brush("DividerStrokeColorDefaultBrush"),
            Background = PageKit.Brush("LayerFillColorDefaultBrush"),
        };

        // Root columns: the sidebar (auto), the center (star) and the pane (auto). A collapsed
        // pane gives all of its width back to the center.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(_sidebar);
        Grid.SetColumn(center, 1);
        root.Children.Add(center);
        Grid.SetColumn(_pane, 2);
        root.Children.Add(_pane);
        Content = root;

        // Any resize re-renders, so any layout choice made in Render follows the window size.
        SizeChanged += (_, _) => Render();

        // The desktop keys, through accelerators on this page.
        Accelerator(Windows.System.VirtualKey.F5, default, KeyRefresh);
        Accelerator(Windows.System.VirtualKey.R, Windows.System.VirtualKeyModifiers.Control, KeyRefresh);
        Accelerator(Windows.System.VirtualKey.F,
            Windows.System.VirtualKeyModifiers.Control,
            () => _search.Focus(FocusState.Keyboard));
        // The selection decides what Escape means. The inspector closes only when it answers
        // Close.
        Accelerator(Windows.System.VirtualKey.Escape, default, () =>
        {
            if (_selection.OnEscape() == TodoSelection.EscapeAction.Close)
                CloseTask();
        });
    }

    /// <summary>
    /// Always asks the tasks store to refresh, and asks the ideas store too only in the Suggested
    /// view. Both calls are null-conditional, so before the stores exist this does nothing.
    /// </summary>
    public void KeyRefresh()
    {
        _store?.RefreshAsync(true);
        if (_view == TodoView.Suggested) _ideasStore?.RefreshAsync(true);
    }

    /// <summary>
    /// Each call adds one accelerator to the page. Marking the event handled keeps the key from
    /// also reaching other handlers.
    /// </summary>
    private void Accelerator(Windows.System.VirtualKey key,
        Windows.System.VirtualKeyModifiers mods, Action run)
    {
        var accelerator = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = key, Modifiers = mods };
        accelerator.Invoked += (_, e) => { e.Handled = true; run(); };
        // Page scope: the accelerators live on the tasks page and vanish with it.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Only the text is shown, and detail is ignored. Stopping is checked inside the queued action
    /// because shutdown may begin between enqueue and run.
    /// </summary>
    private void OnStoreNotice(string text, string detail)
    {
        _ui.TryEnqueue(() => { if (!AppShutdown.Stopping) _notice.Show(text, 3); });
    }

    /// <summary>
    /// Same path as store notices: marshal to the UI queue, skip if shutting down, and show with
    /// the same duration argument.
    /// </summary>
    private void OnIdeaNotice(string text)
    {
        _ui.TryEnqueue(() => { if (!AppShutdown.Stopping) _notice.Show(text, 3); });
    }
}

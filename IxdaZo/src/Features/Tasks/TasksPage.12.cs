/*
 * Builds the Tasks page entirely in code: a toolbar with a More menu, an add button and a search
 * box; a selection bar sharing the toolbar's cell; a sideways-scrolling pill row; a scrolling
 * list; and a side pane that starts collapsed. Navigating in creates a TasksStore and a
 * TaskIdeasStore over one TasksApi, hooks both Changed events to OnChanged, renders, then starts a
 * 30-second poll plus one ideas refresh under one cancellation token. Store callbacks reach the
 * controls only by queuing onto the DispatcherQueue captured in the constructor. Navigating away
 * cancels that token, ends selection and unhooks Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Kanban;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// The Tasks page: To-dos plus Task-ideas, split into
/// Today / Upcoming / Someday / Goals / Done. Goals are Task-idea
/// statuses, so a Goal idea and its To-dos live side by side.
///
/// F5, Ctrl+R, Ctrl+F and Esc are handled.
/// </summary>
public sealed partial class TasksPage : Page, IKeyRefreshing
{
    /// <summary>
    /// Captured in the constructor, which runs on the UI thread; every store callback queues its
    /// work through it before touching controls.
    /// </summary>
    readonly DispatcherQueue _ui;
    /// <summary>
    /// Stays null until OnNavigatedTo finds a client, so the refresh keys and KeyRefresh do nothing
    /// until then.
    /// </summary>
    TasksStore? _store;
    TaskIdeasStore? _ideasStore;
    // Ideas you have opened, per idea id, across renders, so the
    // poller's re-pull keeps them open.
    readonly HashSet<string> _expandedIdeas = new();
    TodoView _view = TodoView.Today;
    string _query = "";
    string? _selected;
    bool _doneOpen;
    readonly StackPanel _pills = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    readonly StackPanel _list = new() { Spacing = 2, Padding = new Thickness(16, 4, 16, 24) };
    readonly TextBox _search = new() { PlaceholderText = "Search Tasks", Width = 220, VerticalAlignment = VerticalAlignment.Center };
    readonly ContentControl _paneHost = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    readonly Border _pane;
    readonly NoticeLine _notice = new();
    TaskPane? _taskPane;
    GoalDetailPane? _goalPane;
    string? _selectedGoal;
    readonly Button _add = new() { Content = new FontIcon { Glyph = "\uE710", FontSize = 15 } };
    readonly TodoSelection _selection = new();
    readonly StackPanel _tools = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    readonly StackPanel _selectBar = new() { Orientation = Orientation.Horizontal, Spacing = 4, Visibility = Visibility.Collapsed };
    readonly DropDownButton _selectMove = new() { Content = "Move To" };
    readonly Button _selectDone = new() { Content = "Mark Done" };
    readonly Button _selectDelete = new() { Content = "Delete" };
    List<string> _openIds = new();
    string? _dragging;
    readonly TodoDropPlace _dropPlace = new();
    Microsoft.UI.Xaml.Shapes.Rectangle _dropMark = null!;
    /// <summary>
    /// Holds the token source for the current visit; each OnNavigatedTo replaces it and
    /// OnNavigatedFrom cancels it.
    /// </summary>
    CancellationTokenSource? _poll;
    readonly HashSet<GoalGroupKey> _goalFoldsOpen = new();
    bool _goalsUpdateAsked;

    /// <summary>
    /// The returned task is discarded, so a refresh started this way is not awaited.
    /// </summary>
    public void KeyRefresh() => _store?.RefreshAsync(true);

    public TasksPage()
    {
        _ui = DispatcherQueue.GetForCurrentThread();

        AutomationProperties.SetName(this, "Tasks");

        var title = new TextBlock { Text = "Tasks", VerticalAlignment = VerticalAlignment.Center };
        PageBar.Title(title, "tasks");
        _add.Style = PageKit.Style("QuietButtonStyle");
        AutomationProperties.SetName(_add, "New Task");
        AutomationProperties.SetAutomationId(_add, "tasks.new");
        ToolTipService.SetToolTip(_add, "New Task");
        _add.Click += (_, _) => NewTask();
        // Each keystroke copies the text into _query and re-renders the list at once, with no
        // delay between keystrokes.
        _search.TextChanged += (_, _) => { _query = _search.Text; Render(); };
        AutomationProperties.SetName(_search, "Search Tasks");
        AutomationProperties.SetAutomationId(_search, "tasks.search");

        var top = new Grid { Padding = PageBar.Padding(12, 4), ColumnSpacing = 10 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(title);
        var more = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 15 }, Style = PageKit.Style("QuietButtonStyle") };
        AutomationProperties.SetName(more, "More");
        AutomationProperties.SetAutomationId(more, "tasks.more");
        ToolTipService.SetToolTip(more, "More");
        var moreMenu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // The items are rebuilt each time the menu opens, so they reflect the page's state at that
        // moment.
        moreMenu.Opening += (_, _) => FillMoreMenu(moreMenu);
        more.Flyout = moreMenu;
        _tools.Children.Add(more);
        _tools.Children.Add(_add);
        _tools.Children.Add(_search);
        // Acting on what you selected: its own bar, shown while
        // selecting, sitting where the tools sit.
        AutomationProperties.SetAutomationId(_selectMove, "tasks.select.move");
        _selectMove.Flyout = new MenuFlyout();
        ((MenuFlyout)_selectMove.Flyout).Opening += (_, _) => FillSelectMove((MenuFlyout)_selectMove.Flyout);
        AutomationProperties.SetAutomationId(_selectDone, "tasks.select.mark-done");
        _selectDone.Click += (_, _) => MarkSelectedDone();
        AutomationProperties.SetAutomationId(_selectDelete, "tasks.select.delete");
        _selectDelete.Foreground = PageKit.Critical;
        // The delete runs without being awaited; the discard keeps the returned task from raising
        // a warning.
        _selectDelete.Click += (_, _) => _ = DeleteSelectedAsync();
        var done = new Button { Content = "Done", Style = PageKit.Style("AccentButtonStyle") };
        AutomationProperties.SetAutomationId(done, "tasks.select.done");
        done.Click += (_, _) => SetSelecting(false);
        _selectBar.Children.Add(_selectMove);
        _selectBar.Children.Add(_selectDone);
        _selectBar.Children.Add(_selectDelete);
        _selectBar.Children.Add(done);
        // Both panels sit in the same cell of this grid; _selectBar starts Collapsed, so only the
        // normal tools show at first.
        var tools = new Grid();
        tools.Children.Add(_tools);
        tools.Children.Add(_selectBar);
        // Column 1 is the Auto column of the top bar, so the tools take only their natural width
        // and the title takes the rest.
        Grid.SetColumn(tools, 1);
        top.Children.Add(tools);

        AutomationProperties.SetName(_pills, "Views");
        var pillScroll = new ScrollViewer
        {
            Content = _pills,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            Padding = new Thickness(16, 4, 16, 8)
        };
        var scroller = new ScrollViewer
        {
            Content = _list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled
        };

        var left = new Grid();
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        left.Children.Add(top);
        Grid.SetRow(pillScroll, 1);
        left.Children.Add(pillScroll);
        Grid.SetRow(scroller, 2);
        left.Children.Add(scroller);

        // The notice belongs to the page, not to whichever pane is
        // open, so it still appears after that pane closes.
        Grid.SetRow(_notice.Bar, 2);
        left.Children.Add(_notice.Bar);

        // The root's second column is Auto, so while this pane is collapsed the list gets the full
        // width.
        _pane = new Border
        {
            Width = 440,
            Visibility = Visibility.Collapsed,
            Child = _paneHost,
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = PageKit.Brush("DividerStrokeColorDefaultBrush"),
            Background = PageKit.Brush("LayerFillColorDefaultBrush")
        };
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(left);
        Grid.SetColumn(_pane, 1);
        root.Children.Add(_pane);
        Content = root;

        // Page-wide keys.
        Accelerator(VirtualKey.F5, VirtualKeyModifiers.None, () => _store?.RefreshAsync(true));
        Accelerator(VirtualKey.R, VirtualKeyModifiers.Control, () => _store?.RefreshAsync(true));
        Accelerator(VirtualKey.F, VirtualKeyModifiers.Control, () => _search.Focus(FocusState.Programmatic));
        Accelerator(VirtualKey.Escape, VirtualKeyModifiers.None, () =>
        {
            // The selection handles Escape first; the open task closes only when it reports
            // Close.
            if (_selection.OnEscape() == TodoSelection.EscapeAction.Close)
                CloseTask();
        });
    }

    void Accelerator(VirtualKey key, VirtualKeyModifiers mods, Action run)
    {
        var acc = new KeyboardAccelerator { Key = key, Modifiers = mods };
        // Marking the key handled keeps it from also reaching the focused control, such as the
        // search box.
        acc.Invoked += (_, e) => { e.Handled = true; run(); };
        // This is set again on each call, which is harmless; it keeps accelerator key hints out of
        // tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(acc);
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        var client = AppState.Client;
        // With no client the method stops before any store or poll exists, so the page stays empty
        // and nothing needs cancelling later.
        if (client is null) return;
        var rest = new TasksApi(new GatewaySessionRest(client.Session));
        _store = new TasksStore(rest);
        _store.Changed += OnChanged;
        // The two stores raise Notice with different signatures, so each gets its own lambda; both
        // queue the text onto the UI thread.
        _store.Notice += (text, _) => _ui.TryEnqueue(() => _notice.Show(text));
        _ideasStore = new TaskIdeasStore(rest);
        _ideasStore.Changed += OnChanged;
        _ideasStore.Notice += text => _ui.TryEnqueue(() => _notice.Show(text));
        // This first render runs before any data has been fetched.
        Render();

        // The local copy keeps this visit's token even after a later navigation replaces _poll.
        var cts = _poll = new CancellationTokenSource();
        _ = PollAsync(cts.Token);
        // Ideas are fetched once per visit here; only the tasks store is refreshed again by the
        // poll loop.
        _ = _ideasStore.RefreshAsync(cts.Token);
        AppLog.Note("tasks", "page shown");

        // Arriving with a task id reopens that task.
        if (e.Parameter is PlaceArgs { Argument: string id })
            OpenTask(id);
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Cancelling makes the pending 30-second delay throw, which ends the poll loop.
        _poll?.Cancel();
        _selection.End();
        // Unhooking stops store changes from rendering into a page that is no longer shown; the
        // store objects are still held by the fields.
        if (_store is not null) _store.Changed -= OnChanged;
        if (_ideasStore is not null) _ideasStore.Changed -= OnChanged;
    }

    async Task PollAsync(CancellationToken ct)
    {
        // The loop refreshes first and waits afterwards; for example, arriving at time 0 gives
        // refreshes at 0, 30 and 60 seconds. A cancel during a refresh takes effect only once that
        // refresh returns, when the delay throws straight away.
        while (!ct.IsCancellationRequested && _store is not null)
        {
            await _store.RefreshAsync();
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Both stores share this handler, so a change in either re-renders the list and any pane that
    /// has been created.
    /// </summary>
    void OnChanged() => _ui.TryEnqueue(() =>
    {
        Render();
        _taskPane?.Render();
        _goalPane?.Render();
    });

    /// <summary>
    /// Each read builds a new list of the names, in the same order as PageKit.Bots.
    /// </summary>
    IReadOnlyList<string> BotOrder => [.. PageKit.Bots.Select(b => b.Name)];
}

/*
 * Builds a Kanban board page entirely in code: a top bar with a board picker, help, new-task and
 * search controls; a horizontally scrolling row of status columns; an area for loading, error and
 * empty states; and a side panel that hosts one task. OnNavigatedTo creates a KanbanStore from the
 * app client and subscribes to it. Each store change is marshalled to the UI thread and calls
 * Render, which rebuilds the bar, every column and every card from the store's board and the
 * search query. Fields such as the open task id, the dragged card id, the query and the board list
 * are shared between rendering and the event handlers, so opening, closing, picking or dragging
 * updates a field and then re-renders. Keyboard shortcuts are registered as accelerators and also
 * kept in a dictionary, so PressForWalk can fire them without window focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Kanban;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace IxdaZo.Features.Kanban;

[Microsoft.UI.Xaml.Data.Bindable]
public sealed class KanbanPage : Page
{
    /// <summary>
    /// Captured in the constructor, so store events can be pushed back onto the thread that built
    /// the page through TryEnqueue.
    /// </summary>
    readonly DispatcherQueue _ui;
    /// <summary>
    /// Null until OnNavigatedTo finds a client; almost every handler returns early while it is
    /// null, so the page stays blank without one.
    /// </summary>
    KanbanStore _store;
    readonly TextBlock _title = new() { Text = "Kanban", VerticalAlignment = VerticalAlignment.Center };
    readonly DropDownButton _boardButton = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly Button _about = new() { Content = new FontIcon { Glyph = "\uE946", FontSize = 15 } };
    readonly Button _add = new() { Content = new FontIcon { Glyph = "\uE710", FontSize = 15 } };
    readonly TextBox _search = new()
    {
        PlaceholderText = "Search Tasks", Width = 220, VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Holds one Border per visible column, in ChipOrder; SizeColumns writes the same width and
    /// height to each child.
    /// </summary>
    readonly StackPanel _columns = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        Padding = new(KanbanBoardGeometry.Side, 4, KanbanBoardGeometry.Side, KanbanBoardGeometry.Side),
    };
    /// <summary>
    /// Shares column 0 of the split grid with _state; ShowState and Render keep exactly one of the
    /// two visible.
    /// </summary>
    readonly ScrollViewer _boardScroll;
    /// <summary>
    /// Holds a single loading, error or empty view; Render clears it before each pass and ShowState
    /// adds the new content.
    /// </summary>
    readonly Grid _state = new() { Visibility = Visibility.Collapsed };
    readonly ContentControl _panelHost = new()
    {
        IsTabStop = false,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    /// <summary>
    /// Side panel in the split grid's Auto column, 420 wide; it is collapsed whenever no task panel
    /// is hosted, so the board then takes the full width.
    /// </summary>
    readonly Border _panel;
    readonly NoticeLine _notice = new();
    /// <summary>
    /// The task panel currently shown; it is always stopped before being replaced or dropped.
    /// </summary>
    KanbanTaskPanel _taskPanel;
    /// <summary>
    /// Mirrors _search.Text; used both by KanbanSearchState.Decide to choose the face and by
    /// KanbanModel.Filter to narrow the columns.
    /// </summary>
    string _query = "";
    /// <summary>
    /// Id of the open task, compared by every card to draw the accent highlight. OnNavigatedFrom
    /// does not clear it, so coming back without an argument reopens the same task.
    /// </summary>
    string _selected;
    /// <summary>
    /// True while RetryAsync waits on the store; ErrorState reads it to relabel and disable the
    /// retry button.
    /// </summary>
    bool _retrying;
    /// <summary>
    /// Id of the card being dragged, set in DragStarting and cleared on a drop or DropCompleted;
    /// column drop handlers read this instead of the data package.
    /// </summary>
    string _dragging;
    /// Choosing a board replaces the body with a list of every board.
    readonly Grid _boardsPage = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// The board body layer inside the holder grid; ShowBoardList collapses it and CloseBoardList
    /// shows it again.
    /// </summary>
    readonly Grid _pageRoot;
    /// Non-null exactly while the board list is the body.
    KanbanBoardList _boardList;
    /// <summary>
    /// Maps a key and modifier pair to the action its accelerator runs; registering the same pair
    /// twice overwrites the earlier entry.
    /// </summary>
    readonly Dictionary<(VirtualKey key, VirtualKeyModifiers mods), Action>
        _accelerators = new();

    public KanbanPage()
    {
        // Must run on the UI thread, since GetForCurrentThread returns the dispatcher of whichever
        // thread constructs the page.
        _ui = DispatcherQueue.GetForCurrentThread();
        AutomationProperties.SetName(this, "Kanban");
        _about.Style = PageKit.Style("QuietButtonStyle");
        _add.Style = PageKit.Style("QuietButtonStyle");
        AutomationProperties.SetName(_about, "How Kanban Works");
        AutomationProperties.SetName(_add, "New Task");
        AutomationProperties.SetAutomationId(_add, "kanban.new");
        AutomationProperties.SetAutomationId(_about, "kanban.about");
        AutomationProperties.SetAutomationId(_search, "kanban.search");
        ToolTipService.SetToolTip(_about, "How Kanban Works");
        ToolTipService.SetToolTip(_add, "New Task");
        _about.Click += (_, _) => KanbanDialogs.ShowAboutAsync(XamlRoot);
        _add.Click += (_, _) => NewTask();
        // Every keystroke stores the text and rebuilds the whole board with the new query.
        _search.TextChanged += (_, _) =>
        {
            _query = _search.Text;
            Render();
        };
        // Losing focus changes SearchEditing without any store change, so the bar's visibility is
        // recomputed here instead of waiting for a render.
        _search.LostFocus += (_, _) => ReconcileBar();
        AutomationProperties.SetName(_search, "Search Tasks");
        AutomationProperties.SetAutomationId(_boardButton, "kanban.board");
        // In menu style the button opens its own flyout; only sheet style uses this click, to swap
        // the body for the full board list.
        _boardButton.Click += (_, _) =>
        {
            if (_store?.BoardPickerStyle == KanbanBoardPickerStyle.Sheet)
                ShowBoardList();
        };
        // Vertical scrolling is off because SizeColumns gives each column the viewport height, and
        // each column scrolls its own cards.
        _boardScroll = new ScrollViewer
        {
            Content = _columns,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Refits the columns whenever the viewport changes size.
        _boardScroll.SizeChanged += delegate { SizeColumns(); };
        _panel = new Border
        {
            Width = 420,
            Visibility = Visibility.Collapsed,
            Child = _panelHost,
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = PageKit.Brush("DividerStrokeColorDefaultBrush"),
            Background = PageKit.Brush("LayerFillColorDefaultBrush"),
        };

        PageBar.Title(_title, "kanban");
        // Four columns: title, board button, a star spacer that pushes the tools right, and the
        // tools.
        var bar = new Grid
        {
            Padding = PageBar.Padding(12, 8),
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new() { Width = GridLength.Auto },
                new() { Width = GridLength.Auto },
                new() { Width = new(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
        };
        bar.Children.Add(_title);
        Grid.SetColumn(_boardButton, 1);
        bar.Children.Add(_boardButton);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        tools.Children.Add(_about);
        tools.Children.Add(_add);
        tools.Children.Add(_search);
        Grid.SetColumn(tools, 3);
        bar.Children.Add(tools);

        // The star column holds the board scroller and the state grid overlapping; the Auto column
        // holds the task panel.
        var split = new Grid
        {
            ColumnDefinitions =
            {
                new() { Width = new(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
        };
        split.Children.Add(_boardScroll);
        split.Children.Add(_state);
        Grid.SetColumn(_panel, 1);
        split.Children.Add(_panel);

        var content = _pageRoot = new Grid
        {
            RowDefinitions =
            {
                new() { Height = GridLength.Auto },
                new() { Height = new(1, GridUnitType.Star) },
            },
        };
        content.Children.Add(bar);
        Grid.SetRow(split, 1);
        content.Children.Add(split);
        // the gateway's note over the whole page, not over a column
        Grid.SetRow(_notice.Bar, 1);
        content.Children.Add(_notice.Bar);

        // The board list sits beside the board body in one holder; exactly
        // one layer is visible at a time.
        var holder = new Grid();
        // Content is added first and _boardsPage second, so the list draws over the body when both
        // are in the holder.
        holder.Children.Add(content);
        holder.Children.Add(_boardsPage);
        Content = holder;
        // The page owns its bindings: F5 and Ctrl+R refresh, Ctrl+F focuses
        // the search, Escape closes whatever is open. Each is kept as data so
        // the Task Walk can put the same cases through KeyDown.
        Accelerator(VirtualKey.F5, VirtualKeyModifiers.None, () => RefreshAsync());
        Accelerator(VirtualKey.R, VirtualKeyModifiers.Control, () => RefreshAsync());
        Accelerator(VirtualKey.F, VirtualKeyModifiers.Control, () => _search.Focus(FocusState.Keyboard));
        // Escape prefers the board list; only when no list is shown does it fall back to
        // CloseTask, which does nothing if no task is open.
        Accelerator(VirtualKey.Escape, VirtualKeyModifiers.None, () =>
        {
            if (_boardList is not null)
                CloseBoardList();
            else
                CloseTask();
        });
        // Alt+Left backs out of the list to the board it came from
        Accelerator(VirtualKey.Left, VirtualKeyModifiers.Menu, () =>
        {
            if (_boardList is not null)
                CloseBoardList();
        });
    }

    /// <summary>
    /// Each call hides the shortcut hints, marks the key handled so it goes no further, and records
    /// the same action in _accelerators for PressForWalk.
    /// </summary>
    void Accelerator(VirtualKey key, VirtualKeyModifiers mods, Action run)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = mods };
        accelerator.Invoked += (_, e) =>
        {
            e.Handled = true;
            run();
        };
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(accelerator);
        _accelerators[(key, mods)] = run;
    }

    /// A registered case's action, as a downstream KeyDown gets it here — the
    /// window's ProcessKeyboardAccelerators cannot see an unfocused window.
    internal bool PressForWalk(VirtualKey key, VirtualKeyModifiers mods = VirtualKeyModifiers.None)
    {
        // Both a KeyboardAccelerator with the same key and modifiers and a dictionary entry must
        // exist. For example, PressForWalk(VirtualKey.F5) runs the refresh and returns true, while
        // an unregistered pair returns false and runs nothing.
        if (KeyboardAccelerators.Any(a => a.Key == key && a.Modifiers == mods)
            && _accelerators.TryGetValue((key, mods), out var action))
        {
            action();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each navigation builds a new store from the client's session and account id; without a
    /// client the store stays null and nothing renders.
    /// </summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var client = Services.AppState.Client;
        if (client is null)
            return;
        _store = new(
            new KanbanApi(new GatewaySessionRest(client.Session)),
            client.AccountId,
            new FileKanbanPrefs());
        _store.Changed += OnChanged;
        // Write failures and store notices can arrive off the UI thread, so both are queued onto
        // the dispatcher before reaching the notice line.
        _store.WriteFailed += reason => _ui.TryEnqueue(() => _notice.Show(reason));
        _store.Notice += text => _ui.TryEnqueue(() => _notice.Show(text));
        _store.SetVisible(true);
        Services.AppLog.Note("kanban", "board shown");
        // Renders once before any task opens, so the loading state or a cached board shows at
        // once.
        Render();
        // A board link navigates with its task as the argument.
        if (e.Parameter is Shell.PlaceArgs { Argument: string id })
            OpenTask(id);
        else if (_selected is { } open)
            OpenTask(open);
    }

    /// <summary>
    /// Panel and board list are torn down before the store check, so the page is left clean even
    /// when no store was ever created.
    /// </summary>
    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _taskPanel?.Stop();
        _taskPanel = null;
        _panelHost.Content = null;
        _panel.Visibility = Visibility.Collapsed;
        CloseBoardList();
        if (_store is null)
            return;
        // Pairs with SetVisible(true) in OnNavigatedTo, and unsubscribing stops later changes from
        // rendering an off-screen page.
        _store.SetVisible(false);
        _store.Changed -= OnChanged;
    }

    void OnChanged()
    {
        // Changed may be raised off the UI thread, so Render is always queued onto the dispatcher
        // rather than run directly.
        _ui.TryEnqueue(Render);
    }

    /// <summary>
    /// A non-null result from the store means the refresh failed; the notice says so, and the board
    /// keeps what the store already holds. The open task panel reloads either way.
    /// </summary>
    async Task RefreshAsync()
    {
        if (_store is null)
            return;
        if (await _store.RefreshAsync() is not null)
            _notice.Show("Couldn’t refresh. Showing what was saved.");
        _taskPanel?.Reload();
    }

    // ----- rendering -----

    void Render()
    {
        // Rebuilds the whole board on every call: board button, bar, then either one state view or
        // all columns.
        if (_store is not { } store)
            return;
        RenderBoardButton(store);
        // Decide runs before any early return, so the bar visibility is applied even while the
        // board is loading or failed.
        var view = KanbanSearchState.Decide(store.Board, _query, SearchEditing, CurrentBar);
        ApplyBar(view.Bar);
        _columns.Children.Clear();
        _state.Children.Clear();
        // A loading face or a missing board shows the store's error card when it has one,
        // otherwise the spinner.
        if (view.Face == KanbanBoardFace.Loading || store.Board is not { } board)
        {
            ShowState(store.BoardError is { } error ? ErrorState(error) : LoadingState());
            return;
        }
        // Any face other than Columns is one of two empty views: SearchEmpty names the searched
        // words, and the other shows that the board has no tasks.
        if (view.Face != KanbanBoardFace.Columns)
        {
            ShowState(view.Face == KanbanBoardFace.SearchEmpty
                ? EmptyState(KanbanCopy.NoResults(view.Words), "Try another word.", view.OffersNewTask)
                : EmptyState("No Tasks Yet", "Tasks you and your bots add to this board show here.", view.OffersNewTask));
            return;
        }
        // Filter narrows tasks to the query. Each name that ChipOrder yields is looked up with
        // First, so it must be one of the column names passed in.
        var columns = KanbanModel.Filter(board, _query);
        _state.Visibility = Visibility.Collapsed;
        _boardScroll.Visibility = Visibility.Visible;
        // One timestamp shared by every card, so relative times agree within a single render.
        var now = DateTimeOffset.Now;
        foreach (var status in KanbanModel.ChipOrder(columns.Columns.Select(c => c.Name)))
        {
            var column = columns.Columns.First(c => c.Name == status);
            _columns.Children.Add(ColumnView(status, column.Tasks, store, now));
        }
        // Sizes the new columns immediately, because SizeChanged only fires when the viewport
        // itself changes.
        SizeColumns();
    }

    /// <summary>
    /// Any focus state other than Unfocused counts as editing, so a pointer focus counts as well as
    /// a keyboard focus.
    /// </summary>
    bool SearchEditing => _search.FocusState != FocusState.Unfocused;
    /// <summary>
    /// Snapshot of what the bar shows now, passed to Decide as the current state.
    /// </summary>
    KanbanBoardBar CurrentBar => new(
        _search.Visibility == Visibility.Visible, _add.Visibility == Visibility.Visible);

    void ApplyBar(KanbanBoardBar bar)
    {
        _search.Visibility = bar.SearchShown ? Visibility.Visible : Visibility.Collapsed;
        _add.Visibility = bar.AddShown ? Visibility.Visible : Visibility.Collapsed;
    }

    /// A render leaves the bar to KanbanSearchState; this writes it when
    /// nothing else renders.
    void ReconcileBar()
    {
        if (_store is not { } store)
            return;
        ApplyBar(KanbanSearchState.Decide(store.Board, _query, SearchEditing, CurrentBar).Bar);
    }

    /// <summary>
    /// Callers clear _state first, as Render does, so only one view is ever inside it.
    /// </summary>
    void ShowState(UIElement content)
    {
        _boardScroll.Visibility = Visibility.Collapsed;
        _state.Visibility = Visibility.Visible;
        _state.Children.Add(content);
    }

    /// <summary>
    /// Fit receives the viewport size and column count; when it returns a zero count, existing
    /// sizes are left alone. Only FrameworkElement children are resized.
    /// </summary>
    void SizeColumns()
    {
        var layout = KanbanBoardGeometry.Fit(_boardScroll.ActualWidth, _boardScroll.ActualHeight, _columns.Children.Count);
        if (layout.Count == 0)
            return;
        foreach (var column in _columns.Children.OfType<FrameworkElement>())
        {
            column.Width = layout.ColumnWidth;
            column.Height = layout.ColumnHeight;
        }
    }

    /// <summary>
    /// The button stays disabled until the store's board list has loaded. Sheet style drops the
    /// flyout so the click handler opens the list; menu style rebuilds the flyout on every render.
    /// </summary>
    void RenderBoardButton(KanbanStore store)
    {
        _boardButton.Content = store.BoardTitle;
        _boardButton.IsEnabled = store.Boards is not null;
        AutomationProperties.SetName(_boardButton, $"Board: {store.BoardTitle}. Switch board");
        if (store.BoardPickerStyle == KanbanBoardPickerStyle.Sheet)
        {
            _boardButton.Flyout = null;
            return;
        }
        var menu = new MenuFlyout();
        foreach (var choice in store.BoardChoices)
        {
            var item = new ToggleMenuFlyoutItem { Text = choice.MenuText, IsChecked = choice.IsCurrent };
            AutomationProperties.SetAutomationId(item, "kanban.boards.menu." + choice.Slug);
            // Copied into a local so each item's click handler keeps its own slug.
            var slug = choice.Slug;
            item.Click += (_, _) =>
            {
                // Toggle items flip themselves on click, so this loop leaves only the clicked item
                // checked.
                foreach (var other in menu.Items.OfType<ToggleMenuFlyoutItem>())
                    other.IsChecked = other == item;
                PickBoard(slug);
            };
            menu.Items.Add(item);
        }
        _boardButton.Flyout = menu;
    }

    /// <summary>
    /// Switches decides whether the slug means a real change; when it does not, search, panel and
    /// board are all left as they are.
    /// </summary>
    void PickBoard(string slug)
    {
        if (_store is not { } store || !KanbanBoardPicker.Switches(slug, store.BoardKey))
            return;
        // Search and the open task are cleared before Select, so the new board does not render
        // filtered by the old query or with a stale panel.
        _search.Text = "";
        _query = "";
        CloseTask();
        store.Select(slug);
    }

    /// Replaces the body (see _boardsPage).
    void ShowBoardList()
    {
        // Does nothing until the store has a board list, the same condition that enables the board
        // button.
        if (_store?.Boards is not { } boards)
            return;
        // The page is rebuilt from scratch on each showing, with three rows: header, an optional
        // search box, and the scrolling list.
        _boardList = new(boards.Boards, _store.BoardKey);
        _boardsPage.Children.Clear();
        _boardsPage.RowDefinitions.Clear();
        _boardsPage.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _boardsPage.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _boardsPage.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        AutomationProperties.SetAutomationId(_boardsPage, "kanban.boards");
        AutomationProperties.SetName(_boardsPage, _boardList.Title);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new(8, 12, 12, 8) };
        var back = new Button
        {
            Content = new FontIcon { Glyph = "\uE72B", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(back, "Back to Kanban");
        AutomationProperties.SetAutomationId(back, "kanban.boards.back");
        ToolTipService.SetToolTip(back, "Kanban");
        back.Click += (_, _) => CloseBoardList();
        header.Children.Add(back);
        var heading = PageKit.Text(_boardList.Title, 20, true, null, false);
        heading.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        header.Children.Add(heading);
        _boardsPage.Children.Add(header);

        // Recreated on each showing; RenderBoardRows fills it from _boardList.Shown.
        _rows = new() { Spacing = 0 };
        var rounded = new Border
        {
            Child = _rows,
            CornerRadius = new(10),
            BorderThickness = new(1),
            Background = PageKit.Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(16, 4, 16, 16),
        };
        AutomationProperties.SetAutomationId(_rows, "kanban.boards.list");
        // The search box exists only when the list reports HasSearch; each keystroke filters the
        // list and rebuilds the rows.
        if (_boardList.HasSearch)
        {
            var search = new TextBox
            {
                PlaceholderText = "Search",
                Margin = new(16, 0, 16, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetName(search, "Search Boards");
            AutomationProperties.SetAutomationId(search, "kanban.boards.search");
            search.TextChanged += (_, _) =>
            {
                _boardList.Search(search.Text);
                RenderBoardRows();
            };
            Grid.SetRow(search, 1);
            _boardsPage.Children.Add(search);
        }
        RenderBoardRows();
        var scroll = new ScrollViewer
        {
            Content = rounded,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        Grid.SetRow(scroll, 2);
        _boardsPage.Children.Add(scroll);

        // The body is hidden and focus moves to the back button, so keyboard users land inside the
        // list.
        _pageRoot.Visibility = Visibility.Collapsed;
        _boardsPage.Visibility = Visibility.Visible;
        back.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Valid only after ShowBoardList has run; RenderBoardRows writes into it.
    /// </summary>
    StackPanel _rows;

    void RenderBoardRows()
    {
        _rows.Children.Clear();
        foreach (var choice in _boardList.Shown)
            _rows.Children.Add(BoardRow(choice));
    }

    /// <summary>
    /// Each row is a borderless, transparent button. Its accessible name joins title and subtitle;
    /// for example, title "Ops" with subtitle "3 open" reads "Ops, 3 open". The current board gets
    /// a check icon and a Selected status.
    /// </summary>
    FrameworkElement BoardRow(KanbanBoardChoice choice)
    {
        var grid = new Grid
        {
            ColumnSpacing = 10,
            Padding = new(14, 9, 14, 9),
            ColumnDefinitions =
            {
                new() { Width = new(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
        };
        var body = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(PageKit.Text(choice.Title, 14));
        if (choice.Subtitle is { } sub)
            body.Children.Add(PageKit.Text(sub, 12, foreground: PageKit.Secondary));
        grid.Children.Add(body);
        if (choice.IsCurrent)
        {
            var check = new FontIcon { Glyph = "\uE73E", FontSize = 14, Foreground = PageKit.Accent, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
        }
        var row = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = PageKit.Solid(Colors.Transparent),
            BorderThickness = new(0),
            Padding = new(0),
        };
        AutomationProperties.SetName(row, choice.Subtitle is { } s ? $"{choice.Title}, {s}" : choice.Title);
        AutomationProperties.SetAutomationId(row, "kanban.boards.row." + choice.Slug);
        if (choice.IsCurrent)
            AutomationProperties.SetItemStatus(row, "Selected");
        var slug = choice.Slug;
        row.Click += (_, _) =>
        {
            // The list closes after a pick even when PickBoard decides nothing changes.
            PickBoard(slug);
            CloseBoardList();
        };
        return row;
    }

    void CloseBoardList()
    {
        // A no-op when no list is shown, so Escape, Alt+Left and OnNavigatedFrom can all call it
        // freely.
        if (_boardList is null)
            return;
        _boardList = null;
        _boardsPage.Visibility = Visibility.Collapsed;
        _boardsPage.Children.Clear();
        _pageRoot.Visibility = Visibility.Visible;
        // Focus returns to the board button that opened the list.
        _boardButton.Focus(FocusState.Programmatic);
    }

    // ----- cards -----

    FrameworkElement ColumnView(string status, IReadOnlyList<KanbanTask> tasks, KanbanStore store, DateTimeOffset now)
    {
        var grid = new Grid
        {
            ColumnSpacing = 7,
            Padding = new(12, 10, 12, 8),
            ColumnDefinitions =
            {
                new() { Width = GridLength.Auto },
                new() { Width = GridLength.Auto },
                new() { Width = GridLength.Auto },
                new() { Width = new(1, GridUnitType.Star) },
                new() { Width = GridLength.Auto },
            },
        };
        grid.Children.Add(PageKit.Dot(PageKit.Tone(status), 8));
        var name = PageKit.Text(KanbanModel.Label(status), 14, true, null, false);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        if (KanbanModel.IsLocked(status))
        {
            var lock_ = new FontIcon { Glyph = "\uE72E", FontSize = 10, Foreground = PageKit.Tertiary };
            AutomationProperties.SetName(lock_, KanbanModel.LockedReason(status));
            Grid.SetColumn(lock_, 2);
            grid.Children.Add(lock_);
            ToolTipService.SetToolTip(grid, KanbanModel.LockedReason(status));
        }
        // The count comes from the filtered tasks, so it drops while a search is active.
        var count = PageKit.Text(tasks.Count.ToString(), 13, foreground: PageKit.Secondary);
        Grid.SetColumn(count, 4);
        grid.Children.Add(count);

        var cards = new StackPanel { Spacing = 8, Padding = new(8, 2, 8, 10) };
        foreach (var task in tasks)
            cards.Children.Add(CardView(task, store, now));
        // An empty column still renders, with a muted "No tasks" line.
        if (tasks.Count == 0)
            cards.Children.Add(new TextBlock
            {
                Text = "No tasks",
                FontSize = 12,
                Foreground = PageKit.Tertiary,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new(0, 14, 0, 0),
            });

        var inner = new Grid
        {
            RowDefinitions = { new() { Height = GridLength.Auto }, new() { Height = new(1, GridUnitType.Star) } },
        };
        inner.Children.Add(grid);
        var scroll = new ScrollViewer
        {
            Content = cards,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(scroll, 1);
        inner.Children.Add(scroll);
        var panel = new Border
        {
            Child = inner,
            CornerRadius = new(12),
            Background = PageKit.Brush("SubtleFillColorSecondaryBrush"),
            BorderThickness = new(2),
            BorderBrush = PageKit.Solid(Colors.Transparent),
            AllowDrop = true,
        };
        // For example, a column labelled "Doing" reads "Doing, 1 task" with one task and "Doing, 3
        // tasks" with three.
        AutomationProperties.SetName(panel, $"{KanbanModel.Label(status)}, {tasks.Count} {(tasks.Count == 1 ? "task" : "tasks")}");
        AutomationProperties.SetAutomationId(panel, "kanban.column." + status);
        // Evaluated again on every DragOver and Drop. The drag must come from a card on this page,
        // the column must be neither locked nor archived, and the task must still be on the board
        // with a different status, so dropping a done task on the done column is refused.
        bool Landable() =>
            _dragging is { } id
            && !KanbanModel.IsLocked(status) && status != "archived"
            && store.Board?.Task(id)?.Status is { } from && from != status;
        // The accent border doubles as the drop hint and is cleared on leave and on drop.
        panel.DragOver += (_, e) =>
        {
            var ok = Landable();
            e.AcceptedOperation = ok ? DataPackageOperation.Move : DataPackageOperation.None;
            panel.BorderBrush = ok ? PageKit.Accent : PageKit.Solid(Colors.Transparent);
        };
        panel.DragLeave += (_, _) => panel.BorderBrush = PageKit.Solid(Colors.Transparent);
        panel.Drop += (_, _) =>
        {
            panel.BorderBrush = PageKit.Solid(Colors.Transparent);
            // The check is repeated on drop because the board may have changed since the last
            // DragOver; _dragging is cleared before the move starts, and the move's task is not
            // awaited.
            if (Landable() && store.Board?.Task(_dragging) is { } task)
            {
                _dragging = null;
                _ = store.MoveAsync(task, status);
            }
        };
        return panel;
    }

    /// <summary>
    /// KanbanCardModel supplies the text bits, assignee and spoken name; a task with an empty title
    /// shows its id instead.
    /// </summary>
    FrameworkElement CardView(KanbanTask task, KanbanStore store, DateTimeOffset now)
    {
        var model = KanbanCardModel.For(task, store.Fallback, PageKit.BotName, now);
        // Long titles clamp to four lines instead of widening the card.
        var title = PageKit.Text(task.Title.Length == 0 ? task.Id : task.Title, 13, bold: true);
        title.MaxLines = 4;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var sub = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = PageKit.Secondary };
        // Bits are joined with a non-breaking space and a middle dot, so three bits give bit, dot,
        // bit, dot, bit. Alert bits are semi-bold in the critical color.
        for (var i = 0; i < model.Bits.Count; i++)
        {
            var bit = model.Bits[i];
            sub.Inlines.Add(new Run { Text = bit.Text, FontWeight = bit.Alert ? FontWeights.SemiBold : FontWeights.Normal, Foreground = bit.Alert ? PageKit.Critical : PageKit.Secondary });
            if (i < model.Bits.Count - 1)
                sub.Inlines.Add(new Run { Text = "\u00A0· " });
        }

        var float_ = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new() { Width = GridLength.Auto }, new() { Width = new(1, GridUnitType.Star) } } };
        float_.Children.Add(PageKit.Face(model.Assignee, 18));
        Grid.SetColumn(sub, 1);
        float_.Children.Add(sub);

        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(title);
        body.Children.Add(float_);

        // The open task's card gets an accent wash, and the hover handlers skip it so the
        // highlight survives the pointer.
        var selected = _selected == task.Id;
        var card = new Border
        {
            Child = body,
            Padding = new(10, 9, 10, 9),
            CornerRadius = new(9),
            BorderThickness = new(1),
            Background = selected ? PageKit.AccentWash(0.14) : PageKit.Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = selected ? PageKit.AccentWash(0.6) : PageKit.Brush("CardStrokeColorDefaultBrush"),
            CanDrag = true,
        };
        AutomationProperties.SetName(card, model.Spoken);
        AutomationProperties.SetAutomationId(card, "kanban-task-" + task.Id);
        card.PointerEntered += (_, _) =>
        {
            if (_selected != task.Id)
                card.Background = PageKit.Brush("CardBackgroundFillColorSecondaryBrush");
        };
        card.PointerExited += (_, _) =>
        {
            if (_selected != task.Id)
                card.Background = PageKit.Brush("CardBackgroundFillColorDefaultBrush");
        };
        card.Tapped += (_, _) => OpenTask(task.Id);
        // Records the id for the column drop handlers; the data package carries the title, or the
        // id when the title is empty.
        card.DragStarting += (_, e) =>
        {
            _dragging = task.Id;
            e.Data.SetText(task.Title.Length == 0 ? task.Id : task.Title);
            e.Data.RequestedOperation = DataPackageOperation.Move;
        };
        // Clears the id when the drag ends, whether or not any column accepted the drop.
        card.DropCompleted += (_, _) => _dragging = null;
        // The context menu is rebuilt on every render with this task captured.
        card.ContextFlyout = CardMenu(task, store);
        return card;
    }

    /// <summary>
    /// Builds the card menu: open, an optional quick move, a Move To list, an Assign To list,
    /// archive for done tasks, and delete.
    /// </summary>
    MenuFlyout CardMenu(KanbanTask task, KanbanStore store)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(Item("Open Task", "\uE8A7", () => OpenTask(task.Id)));
        menu.Items.Add(new MenuFlyoutSeparator());
        // The quick move appears only when QuickMove returns a target that is not locked; its icon
        // is picked by its label.
        if (KanbanModel.QuickMove(task.Status) is { } quick)
        {
            if (!KanbanModel.IsLocked(quick.Item1))
            {
                var glyph = quick.Item2 == "Unblock" ? "\uE768" : quick.Item2 == "Reopen" ? "\uE72C" : "\uEBE7";
                menu.Items.Add(Item(quick.Item2, glyph, () => _ = store.MoveAsync(task, quick.Item1)));
            }
        }
        var move = new MenuFlyoutSubItem { Text = "Move To", Icon = new FontIcon { Glyph = "\uE8B7" } };
        // Lists every board column except the task's own, archived and locked ones; with no board
        // the submenu is empty.
        foreach (var name in store.Board?.Columns.Select(c => c.Name) ?? Array.Empty<string>())
        {
            if (name == task.Status || name == "archived" || KanbanModel.IsLocked(name))
                continue;
            var to = name;
            move.Items.Add(Item(KanbanModel.Label(to), null, () => _ = store.MoveAsync(task, to)));
        }
        menu.Items.Add(move);
        var assign = new MenuFlyoutSubItem { Text = "Assign To", Icon = new FontIcon { Glyph = "\uE77B" } };
        // The profile matching the task's assignee is checked; choosing one assigns that name.
        foreach (var profile in store.Profiles)
        {
            var name = profile.Name;
            assign.Items.Add(new ToggleMenuFlyoutItem
            {
                Text = PageKit.BotName(name),
                IsChecked = name == task.Assignee,
                Command = new Do(() => _ = store.AssignAsync(task, name)),
            });
        }
        assign.Items.Add(new MenuFlyoutSeparator());
        // The unassigned entry assigns an empty name and is checked when the assignee is null;
        // when the fallback name is empty, NobodyWords gets an empty string.
        assign.Items.Add(new ToggleMenuFlyoutItem
        {
            Text = KanbanModel.NobodyWords(store.Fallback.Length == 0 ? "" : PageKit.BotName(store.Fallback)),
            IsChecked = task.Assignee is null,
            Command = new Do(() => _ = store.AssignAsync(task, "")),
        });
        menu.Items.Add(assign);
        menu.Items.Add(new MenuFlyoutSeparator());
        // Archive is offered only on done tasks
        if (task.Status == "done")
            menu.Items.Add(Item("Archive", "\uE7B8", () => _ = ArchiveAsync(task)));
        var delete = Item("Delete Task…", "\uE74D", () => _ = ConfirmDeleteAsync(task));
        delete.Foreground = PageKit.Critical;
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// A null glyph gives an item with no icon.
    /// </summary>
    static MenuFlyoutItem Item(string text, string glyph, Action run)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (glyph is not null)
            item.Icon = new FontIcon { Glyph = glyph };
        item.Click += (_, _) => run();
        return item;
    }

    // ----- actions -----

    internal async Task ArchiveAsync(KanbanTask task)
    {
        // The status is recorded before archiving so Undo can put the task back where it was.
        if (_store is not { } store)
            return;
        var from = task.Status;
        var board = await store.ArchiveAsync(task, reason => _ = PageKit.FailedAsync(XamlRoot, KanbanWriteWords.FailureTitle("archive"), reason, () => ArchiveAsync(task)));
        // A null board means the archive failed; the failure callback has already offered a retry,
        // so nothing else happens here.
        if (board is null)
            return;
        if (_selected == task.Id)
            CloseTask();
        // Undo passes the status and board recorded here back to the store.
        _notice.Show("Archived tasks are on the desktop board.", 6, "Archived", "Undo", () => _ = UndoArchiveAsync(task, from, board));
    }

    async Task UndoArchiveAsync(KanbanTask task, string status, string board)
    {
        if (_store is not { } store)
            return;
        // A non-null reason is a failure, shown with a retry that runs the same undo again.
        if (await store.UnarchiveAsync(task, status, board) is { } reason)
            await PageKit.FailedAsync(XamlRoot, KanbanWriteWords.FailureTitle("unarchive"), reason, () => UndoArchiveAsync(task, status, board));
    }

    internal async Task ConfirmDeleteAsync(KanbanTask task)
    {
        if (_store is not { } store)
            return;
        // A read-only gateway says it, with no destructive dialog to
        // confirm into
        if (store.ReadOnlyGateway)
        {
            _notice.Show("Changes are off for this gateway.");
            return;
        }
        if (!await PageKit.ConfirmAsync(XamlRoot, "Delete This Task?", KanbanCopy.DeleteMessage(task.Title), "Delete Task", "Cancel"))
            return;
        // The panel closes before the delete starts, so it never shows a task that is being
        // removed.
        if (_selected == task.Id)
            CloseTask();
        await store.DeleteAsync(task, reason => _ = PageKit.FailedAsync(XamlRoot, KanbanWriteWords.FailureTitle("delete"), reason, () => store.DeleteAsync(task)));
    }

    internal void OpenTask(string id)
    {
        // Stops any previous panel before hosting a new one, starts the new panel only once it is
        // in the tree, and re-renders so the card highlight moves. The id is not checked against
        // the board.
        if (_store is null)
            return;
        _selected = id;
        _taskPanel?.Stop();
        _taskPanel = new(_store, id, this);
        _panelHost.Content = _taskPanel;
        _panel.Visibility = Visibility.Visible;
        _taskPanel.Start();
        Render();
    }

    internal void CloseTask()
    {
        // A no-op with no panel open, so no render happens in that case.
        if (_taskPanel is null)
            return;
        _taskPanel.Stop();
        _taskPanel = null;
        _panelHost.Content = null;
        _panel.Visibility = Visibility.Collapsed;
        _selected = null;
        Render();
    }

    /// A panel action's toast, shown on the page's one line
    internal void ShowNotice(string text) => _notice.Show(text);

    /// <summary>
    /// Blocked with a notice on a read-only gateway, like delete; a warning returned from the
    /// dialog is shown on the notice line only when it is not null.
    /// </summary>
    void NewTask()
    {
        if (_store is not { } store)
            return;
        if (store.ReadOnlyGateway)
        {
            _notice.Show("Changes are off for this gateway.");
            return;
        }
        KanbanDialogs.NewTaskAsync(XamlRoot, store, warning =>
        {
            if (warning is not null)
                _notice.Show(warning, 5);
        }, "triage");
    }

    // ----- states -----

    UIElement LoadingState() =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 40, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Children = { new ProgressRing { IsActive = true, Width = 18, Height = 18 }, PageKit.Text("Loading…", 14, foreground: PageKit.Secondary) },
        };

    /// <summary>
    /// Rebuilt on each render, so the retry button follows _retrying: it reads "Trying…" and is
    /// disabled while a read is in flight.
    /// </summary>
    UIElement ErrorState(string error)
    {
        var body = new StackPanel
        {
            Spacing = 4,
            Children = { PageKit.Text("Couldn’t Load the Board", 14), PageKit.Text(error, 12, foreground: PageKit.Secondary) },
        };
        var retry = PageKit.Push(_retrying ? "Trying…" : "Try Again", () => _ = RetryAsync(), preferred: false);
        retry.IsEnabled = !_retrying;
        retry.Margin = new(0, 8, 0, 0);
        body.Children.Add(retry);
        var card = PageKit.Card(body, 16);
        card.MaxWidth = 480;
        card.Margin = new(20, 20, 20, 20);
        card.VerticalAlignment = VerticalAlignment.Top;
        return card;
    }

    /// <summary>
    /// Renders before and after the read, so the button shows its busy state and the result
    /// appears; the read's return value is ignored because Render takes the board or error from the
    /// store.
    /// </summary>
    async Task RetryAsync()
    {
        if (_store is null)
            return;
        _retrying = true;
        Render();
        await _store.ReadBoardAsync();
        _retrying = false;
        Render();
    }

    /// <summary>
    /// The New Task button is added only when the search state says it is offered.
    /// </summary>
    UIElement EmptyState(string title, string help, bool newTask)
    {
        var inner = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(24, 60, 24, 40),
            MaxWidth = 420,
        };
        inner.Children.Add(new FontIcon { Glyph = "\uF0E2", FontSize = 34, Foreground = PageKit.Tertiary, Margin = new(0, 0, 0, 4) });
        var titleText = PageKit.Text(title, 18, bold: true);
        titleText.TextAlignment = TextAlignment.Center;
        inner.Children.Add(titleText);
        var helpText = PageKit.Text(help, 13, foreground: PageKit.Secondary);
        helpText.TextAlignment = TextAlignment.Center;
        inner.Children.Add(helpText);
        if (newTask)
        {
            var push = PageKit.Push("New Task…", NewTask, preferred: false);
            push.HorizontalAlignment = HorizontalAlignment.Center;
            push.Margin = new(0, 8, 0, 0);
            AutomationProperties.SetAutomationId(push, "kanban.empty.new");
            inner.Children.Add(push);
        }
        return inner;
    }
}

/*
 * Builds the task-board page in code and keeps it in step with a KanbanStore that is created on
 * each navigation from the app's current gateway client. Store events and link-state changes are
 * queued onto the UI thread. There, Render rebuilds the board button, any open Manage Boards rows,
 * the toolbar, and every column and card from the store's board and the search text. Dragging a
 * card sets a shared dragging id that defers renders until the drag ends, so the card under the
 * pointer is not rebuilt mid-gesture. The task panel, the board browser and the write actions
 * (move, assign, rename, delete, archive with undo) all call into the store and report failures
 * through notices or retry dialogs.
 */
using Taltedex.Core;
using Taltedex.Core.Kanban;
using Taltedex.Core.Rpc;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace IxdaZo.Features.Kanban;

/// <summary>
/// The Kanban board: task columns over one gateway's board, a toolbar with
/// the Board picker / About / New Task / Search, a Manage Boards page, a
/// task panel on the right edge, and the accelerators: Reload Ctrl+R / F5,
/// Search Ctrl+F, Escape leaves Manage Boards or closes the panel, and
/// Alt+Left goes back to Kanban.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class KanbanPage : Page
{
    /// <summary>
    /// Dispatcher captured on the thread that builds the page. Store notices, Changed events and
    /// link-state callbacks are queued through it before any element is touched.
    /// </summary>
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Created in OnNavigatedTo only when a client exists. Every handler checks it for null first,
    /// so the page stays inert until then.
    /// </summary>
    private KanbanStore? _store;

    private readonly TextBlock _title = new() { Text = "Kanban", VerticalAlignment = VerticalAlignment.Center };
    private readonly DropDownButton _boardButton = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _about = new()
    {
        Style = PageKit.Style("QuietButtonStyle"),
        Content = new FontIcon { Glyph = "\uE946", FontSize = 15 },
    };
    private readonly Button _add = new()
    {
        Style = PageKit.Style("QuietButtonStyle"),
        Content = new FontIcon { Glyph = "\uE710", FontSize = 15 },
    };
    private readonly TextBox _search = new()
    {
        PlaceholderText = "Search Tasks",
        Width = 220,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Holds one element per rendered column. Render clears and refills it, and SizeColumns sets
    /// each child's width and height.
    /// </summary>
    private readonly StackPanel _columns = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        Padding = new Thickness(KanbanBoardGeometry.Side, 4, KanbanBoardGeometry.Side, KanbanBoardGeometry.Side),
    };
    /// <summary>
    /// Scrolls horizontally only. Its SizeChanged re-fits the columns to the viewport.
    /// </summary>
    private readonly ScrollViewer _boardScroll;
    /// <summary>
    /// Shares the board's grid cell with _boardScroll. ShowState makes this one visible and hides
    /// the scroller; it carries the loading, error or empty view.
    /// </summary>
    private readonly Grid _state = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Hosts the current KanbanTaskPanel, or nothing when no task is open.
    /// </summary>
    private readonly ContentControl _panelHost = new()
    {
        IsTabStop = false,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    /// <summary>
    /// The right-hand column around _panelHost. It is collapsed, taking no width, whenever no task
    /// is open.
    /// </summary>
    private readonly Border _panel;
    private readonly NoticeLine _notice = new();

    /// <summary>
    /// At most one panel exists at a time. OpenTask stops the previous one before replacing it, and
    /// CloseTask stops and drops it.
    /// </summary>
    private KanbanTaskPanel? _taskPanel;
    /// <summary>
    /// The search text as last typed. Render passes it to both the search decision and the
    /// client-side filter, and board switches clear it together with the box.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Id of the task open in the panel. The card with this id renders highlighted and ignores
    /// hover background changes.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// True while RetryAsync awaits a board read, so the error card shows a disabled "Trying…"
    /// button.
    /// </summary>
    private bool _retrying;
    /// <summary>
    /// Id of the card being dragged. It is set on DragStarting and cleared on Drop or
    /// DropCompleted; while it is set, Render only records a pending render.
    /// </summary>
    private string? _dragging;
    /// <summary>
    /// Set when Render is skipped during a drag. The drop handlers and DropCompleted run Render
    /// once the drag has ended.
    /// </summary>
    private bool _pendingRender;
    /// <summary>
    /// The client whose link-state event is subscribed, so WatchClient can detach from exactly that
    /// client.
    /// </summary>
    private TaltedexClient? _watchedClient;

    /// <summary>
    /// The Manage Boards view, stacked over _pageRoot in the same overlay grid. Only one of the two
    /// is visible at a time.
    /// </summary>
    private readonly Grid _boardsPage = new() { Visibility = Visibility.Collapsed };
    private readonly Grid _pageRoot;
    /// <summary>
    /// Non-null exactly while Manage Boards is open. Escape, Alt+Left, Render and CloseBoardList
    /// all branch on it.
    /// </summary>
    private KanbanBoardList? _boardList;
    /// <summary>
    /// The row panel inside the Manage Boards card. RefreshBoardList and RefreshBoardListUi do
    /// nothing while it is null.
    /// </summary>
    private StackPanel? _boardListRows;
    /// <summary>
    /// The Manage Boards search text. It is kept so a refresh triggered by the store can reapply it
    /// to the rebuilt list.
    /// </summary>
    private string _boardListQuery = "";

    /// <summary>
    /// Maps each registered key and modifier pair to its action, so PressForWalk can run it without
    /// a real key event.
    /// </summary>
    private readonly Dictionary<(VirtualKey, VirtualKeyModifiers), Action> _accelerators = new();

    /// <summary>
    /// Builds the whole element tree once. Afterwards only the columns, the state view, the panel
    /// content and the Manage Boards view change. No store exists yet; it arrives in OnNavigatedTo.
    /// </summary>
    public KanbanPage()
    {
        // GetForCurrentThread returns the queue of the UI thread constructing the page, which
        // later callbacks use to reach the UI.
        _ui = DispatcherQueue.GetForCurrentThread();
        AutomationProperties.SetName(this, "Kanban");
        AutomationProperties.SetName(_about, "How Kanban Works");
        AutomationProperties.SetName(_add, "New Task");
        AutomationProperties.SetAutomationId(_add, "kanban.new");
        AutomationProperties.SetAutomationId(_about, "kanban.about");
        AutomationProperties.SetAutomationId(_search, "kanban.search");
        ToolTipService.SetToolTip(_about, "How Kanban Works");
        ToolTipService.SetToolTip(_add, "New Task");
        // The About dialog's task is not awaited; the click handler returns immediately.
        _about.Click += (_, _) => KanbanDialogs.ShowAboutAsync(XamlRoot);
        _add.Click += (_, _) => NewTask();
        // Each keystroke stores the text and rebuilds the board, so filtering is live rather than
        // waiting for Enter.
        _search.TextChanged += (_, _) => { _query = _search.Text; Render(); };
        // Leaving the box recomputes only the toolbar, because the search decision depends on
        // whether the box has focus.
        _search.LostFocus += (_, _) => ReconcileBar();
        AutomationProperties.SetName(_search, "Search Tasks");
        AutomationProperties.SetAutomationId(_boardButton, "kanban.board");
        // With the menu picker style, the button's own Flyout shows the board menu and this click
        // does nothing. With the browser style, the flyout is null and the click opens Manage
        // Boards instead.
        _boardButton.Click += (_, _) =>
        {
            if (_store?.BoardPickerStyle == KanbanBoardPickerStyle.List) ShowBoardList();
        };

        PageBar.Title(_title, "kanban");
        // Toolbar: [title] [Board ▾] … [About] [New Task] [search].
        var bar = new Grid
        {
            Padding = PageBar.Padding(12, 8),
            ColumnSpacing = 10,
        };
        // Four columns: title and board button are auto-sized, a star spacer pushes the actions to
        // the right edge, and the actions take the last one.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(_title);   // column 0
        Grid.SetColumn(_boardButton, 1);
        bar.Children.Add(_boardButton);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        actions.Children.Add(_about);
        actions.Children.Add(_add);
        actions.Children.Add(_search);
        Grid.SetColumn(actions, 3);
        bar.Children.Add(actions);

        _boardScroll = new ScrollViewer
        {
            Content = _columns,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Column widths are derived from the viewport size, so any change in that size re-fits
        // them.
        _boardScroll.SizeChanged += (_, _) => SizeColumns();
        // Fixed 420-wide task panel with a left divider line. It stays collapsed until OpenTask.
        _panel = new Border
        {
            Width = 420,
            Visibility = Visibility.Collapsed,
            Child = _panelHost,
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = PageKit.Brush("DividerStrokeColorDefaultBrush"),
            Background = PageKit.Brush("LayerFillColorDefaultBrush"),
        };
        // Board scroller and state view share star column 0 and are toggled by visibility. The
        // task panel sits in auto column 1, which shrinks to nothing while the panel is collapsed.
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.Children.Add(_boardScroll);
        split.Children.Add(_state);
        Grid.SetColumn(_panel, 1);
        split.Children.Add(_panel);

        var root = _pageRoot = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        Grid.SetRow(split, 1);
        root.Children.Add(split);
        // The notice bar is placed in row 1 over the board rather than in a row of its own, so
        // showing it does not shift the columns down.
        Grid.SetRow(_notice.Bar, 1);
        root.Children.Add(_notice.Bar);

        // Manage Boards takes the whole page over: the board is hidden, and
        // Alt+Left / Back returns.
        var overlay = new Grid();
        overlay.Children.Add(root);
        overlay.Children.Add(_boardsPage);
        Content = overlay;
        // All of these belong to this page; the walk invokes them too.
        Accelerator(VirtualKey.F5, VirtualKeyModifiers.None, () => RefreshAsync());
        Accelerator(VirtualKey.R, VirtualKeyModifiers.Control, () => RefreshAsync());
        Accelerator(VirtualKey.F, VirtualKeyModifiers.Control, () => _search.Focus(FocusState.Keyboard));
        // Escape unwinds one layer: Manage Boards closes first, otherwise the task panel closes.
        // CloseTask does nothing when no panel is open.
        Accelerator(VirtualKey.Escape, VirtualKeyModifiers.None, () =>
        {
            if (_boardList != null) CloseBoardList(); else CloseTask();
        });
        // Alt+Left only acts while Manage Boards is open and is ignored on the board itself.
        Accelerator(VirtualKey.Left, VirtualKeyModifiers.Menu, () => { if (_boardList != null) CloseBoardList(); });
    }

    private void Accelerator(VirtualKey key, VirtualKeyModifiers mods, Action run)
    {
        // Each call registers a real KeyboardAccelerator on the page and records the same action
        // for PressForWalk. Registering the same pair twice adds a second accelerator but
        // overwrites the dictionary entry.
        var ka = new KeyboardAccelerator { Key = key, Modifiers = mods };
        // Marking the event handled keeps the key from also reaching other accelerators or the
        // focused control.
        ka.Invoked += (_, e) => { e.Handled = true; run(); };
        // Hidden placement keeps shortcut hints out of tooltips. Setting it on every call is
        // harmless because the value never changes.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(ka);
        _accelerators[(key, mods)] = run;
    }

    /// <summary>
    /// Runs the recorded action only when both a matching accelerator and a dictionary entry exist,
    /// and reports whether it ran. For example, Ctrl+F focuses search and returns true, while an
    /// unregistered Ctrl+Q returns false and does nothing.
    /// </summary>
    internal bool PressForWalk(VirtualKey key, VirtualKeyModifiers mods = VirtualKeyModifiers.None)
    {
        if (!KeyboardAccelerators.Any(a => a.Key == key && a.Modifiers == mods)
            || !_accelerators.TryGetValue((key, mods), out var run)) return false;
        run();
        return true;
    }

    /// <summary>
    /// Raised by the store, possibly off the UI thread, so the notice is queued. During app
    /// shutdown it is dropped rather than shown on a page being torn down.
    /// </summary>
    private void OnStoreNotice(string text) => _ui.TryEnqueue(() =>
    {
        if (!AppShutdown.Stopping) _notice.Show(text, 3);
    });

    // ----- store -----

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Without a current client no store is made, and the page shows nothing from any board.
        if (AppState.Client is not { } client) return;
        // A fresh API and store are built on every navigation. They use REST calls over the
        // client's session, file-backed preferences, and an events dialer for the same session.
        var api = new KanbanApi(new GatewaySessionRest(client.Session));
        _store = new KanbanStore(api, client.AccountId, new FileKanbanPrefs(), null, KanbanEventsDialer.For(client.Session));
        // These subscriptions are removed in OnNavigatedFrom and must stay paired with them.
        // Otherwise a store from an earlier visit would keep pushing renders and notices into this
        // page.
        _store.Changed += OnChanged;
        _store.WriteFailed += OnStoreNotice;
        _store.Notice += OnStoreNotice;
        WatchClient(client);
        // The store is told the board is on screen before the first render reads it.
        _store.SetVisible(true);
        AppLog.Note("kanban", "board shown");
        // The first render is immediate, so the page shows whatever the store holds (loading,
        // error or board) without waiting for a Changed event.
        Render();
        // A string argument is taken as a task id and opened in the panel after the first render.
        if (e.Parameter is PlaceArgs a && a.Argument is string path) OpenTask(path);  // push deep link
        else if (_selected is { } open) OpenTask(open);
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Teardown order: stop the panel's work, close Manage Boards, drop the link subscription,
        // abandon any drag state, then detach from the store.
        DropPanel();
        CloseBoardList();
        WatchClient(null);
        _dragging = null;
        // Clearing these means a drag cut short by navigation cannot leave later renders
        // suppressed.
        _pendingRender = false;
        if (_store is { } store)
        {
            // The store learns the board is hidden before its events are detached.
            store.SetVisible(false);
            store.Changed -= OnChanged;
            store.WriteFailed -= OnStoreNotice;
            store.Notice -= OnStoreNotice;
        }
    }

    /// <summary>
    /// Moves the link subscription to another client. The same reference is a no-op; otherwise the
    /// old handler is removed before the new one is added, so no client is ever subscribed twice.
    /// Passing null just unsubscribes.
    /// </summary>
    private void WatchClient(TaltedexClient? client)
    {
        if (ReferenceEquals(client, _watchedClient)) return;
        if (_watchedClient != null) _watchedClient.Rpc.StateChanged -= OnLinkChanged;
        _watchedClient = client;
        if (client != null) client.Rpc.StateChanged += OnLinkChanged;
    }

    /// <summary>
    /// Only the transition to Ready is acted on, by calling the store's GatewayReady on the UI
    /// thread. Every other state is ignored.
    /// </summary>
    private void OnLinkChanged(ConnectionState state)
    {
        if (state == ConnectionState.Open)
            _ui.TryEnqueue(() => _store?.GatewayReady());
    }

    /// <summary>
    /// Changed may fire off the UI thread, so every render goes through the dispatcher.
    /// </summary>
    private void OnChanged() => _ui.TryEnqueue(Render);

    /// <summary>
    /// A non-null result from the store's refresh counts as a failure. The board keeps the saved
    /// data and a three-second notice says so. The open panel reloads in either case.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_store is null) return;
        if (await _store.RefreshAsync() != null)
            _notice.Show("Couldn’t refresh. Showing what was saved.", 3);
        _taskPanel?.Reload();
    }

    /// <summary>
    /// Rebuilds the view from the store, in order: board button, Manage Boards rows if open,
    /// toolbar visibility, then either a state view or every column. Nothing is diffed; all column
    /// and card elements are recreated on each call.
    /// </summary>
    private void Render()
    {
        if (_store is not { } store) return;
        // A rebuild during a drag would destroy the card being dragged. The render is therefore
        // only flagged here and replayed when the drag ends.
        if (_dragging != null) { _pendingRender = true; return; }
        _pendingRender = false;
        RenderBoardButton(store);
        if (_boardList != null) RefreshBoardList(store);
        // Decide picks the board face (loading, no matches, empty or columns) and the toolbar
        // state. Its inputs are the board, the query, whether the search box has focus, and the
        // toolbar as it is currently shown.
        var view = KanbanSearchState.Decide(store.Board, _query, SearchEditing, CurrentBar);
        ApplyBar(view.Bar);
        _columns.Children.Clear();
        _state.Children.Clear();
        // A null board is treated as loading even if the face says otherwise. A store error
        // replaces the spinner with the error card and its retry button.
        if (view.Face == KanbanBoardFace.Status || store.Board is not { } board)
        {
            ShowState(store.BoardError is { } err ? ErrorState(err) : LoadingState());
            return;
        }
        // Search narrows the loaded cards client-side.
        if (view.Face != KanbanBoardFace.Columns)
        {
            // NoMatches quotes the search words. Any other non-column face is the empty-board
            // message. Either may offer New Task.
            ShowState(view.Face == KanbanBoardFace.NoResults
                ? EmptyState(KanbanCopy.NoResults(view.Words), "Try another word.", view.OffersNewTask)
                : EmptyState("No Tasks Yet", "Tasks you and your bots add to this board show here.", view.OffersNewTask));
            return;
        }
        // The columns are built from this narrowed board, not from the full one.
        var filtered = KanbanModel.Filter(board, _query);
        _state.Visibility = Visibility.Collapsed;
        _boardScroll.Visibility = Visibility.Visible;
        // A single timestamp is shared by every card built in this pass.
        var now = DateTimeOffset.Now;
        // ChipOrder fixes the column order from the filtered names. Each name is then looked up
        // back in the filtered columns, so First relies on ChipOrder returning only names it was
        // given.
        foreach (var status in KanbanModel.ChipOrder(filtered.Columns.Select(c => c.Name)))
        {
            var column = filtered.Columns.First(c => c.Name == status);
            _columns.Children.Add(ColumnView(status, column.Tasks, store, now));
        }
        // Sizing runs after the new children exist, because SizeColumns only touches the current
        // children.
        SizeColumns();
    }

    /// <summary>
    /// Any focus state other than Unfocused counts as editing, whether the focus came from
    /// keyboard, pointer or code.
    /// </summary>
    private bool SearchEditing => _search.FocusState != FocusState.Unfocused;

    /// <summary>
    /// Reads the toolbar back from the controls, so Decide can take into account what is shown now.
    /// </summary>
    private KanbanBoardBar CurrentBar =>
        new(_search.Visibility == Visibility.Visible, _add.Visibility == Visibility.Visible);

    /// <summary>
    /// Only toggles the visibility of the search box and the New Task button; the toolbar layout
    /// stays fixed.
    /// </summary>
    private void ApplyBar(KanbanBoardBar bar)
    {
        _search.Visibility = bar.SearchShown ? Visibility.Visible : Visibility.Collapsed;
        _add.Visibility = bar.AddShown ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Recomputes toolbar visibility alone without rebuilding any columns. It is used when focus
    /// leaves the search box.
    /// </summary>
    private void ReconcileBar()
    {
        if (_store is not { } store) return;
        ApplyBar(KanbanSearchState.Decide(store.Board, _query, SearchEditing, CurrentBar).Bar);
    }

    /// <summary>
    /// Callers must empty _state first. Render clears it before deciding which state to show.
    /// </summary>
    private void ShowState(UIElement content)
    {
        _boardScroll.Visibility = Visibility.Collapsed;
        _state.Visibility = Visibility.Visible;
        _state.Children.Add(content);
    }

    // Equal-width columns sized to the board; extra columns scroll.
    private void SizeColumns()
    {
        // Fit takes the viewport size and the column count. When it reports zero columns, the
        // existing sizes are left untouched.
        var layout = KanbanBoardGeometry.Fit(_boardScroll.ActualWidth, _boardScroll.ActualHeight, _columns.Children.Count);
        if (layout.Count == 0) return;
        foreach (var child in _columns.Children.OfType<FrameworkElement>())
        {
            child.Width = layout.ColumnWidth;
            child.Height = layout.ColumnHeight;
        }
    }

    // ----- board switcher -----

    private void RenderBoardButton(KanbanStore store)
    {
        // Runs on every render, so the title, enabled state and menus follow the store. The button
        // stays disabled until the board list has loaded.
        _boardButton.Content = store.BoardTitle;
        _boardButton.IsEnabled = store.Boards != null;
        AutomationProperties.SetName(_boardButton, "Board: " + store.BoardTitle + ". Switch board");
        // The right-click menu exists only once the board list is known.
        _boardButton.ContextFlyout = store.Boards != null ? BoardActionsMenu(store) : null;
        if (store.BoardPickerStyle == KanbanBoardPickerStyle.List)
        {
            // The board browser opens on click.
            _boardButton.Flyout = null;
            return;
        }
        // Menu style: a fresh flyout on each render, with one toggle item per board choice and the
        // current board ticked.
        var menu = new MenuFlyout();
        foreach (var choice in store.BoardChoices)
        {
            var item = new ToggleMenuFlyoutItem { Text = choice.MenuText, IsChecked = choice.IsCurrent };
            AutomationProperties.SetAutomationId(item, "kanban.boards.menu." + choice.Slug);
            // The slug is copied into a local so each item's handler keeps its own board.
            var slug = choice.Slug;
            item.Click += (_, _) =>
            {
                // Ticks move with a switch.
                foreach (var i in menu.Items.OfType<ToggleMenuFlyoutItem>()) i.IsChecked = i == item;
                PickBoard(slug);
            };
            menu.Items.Add(item);
        }
        if (store.Boards != null)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            // The board's key, title and total are captured now. The menu therefore acts on the
            // board shown when it was built, even if the store moves on before a click.
            var activeSlug = store.BoardKey;
            var activeTitle = store.BoardTitle;
            var activeTotal = store.CurrentMeta?.Total;
            var rename = Item("Rename Board…", "\uE70F", () => RenameBoardAsync(activeSlug, activeTitle));
            AutomationProperties.SetAutomationId(rename, "kanban.board.rename");
            menu.Items.Add(rename);
            // Delete appears only for boards that KanbanModel allows deleting, and
            // DeleteBoardAsync checks this again.
            if (KanbanModel.CanDeleteBoard(activeSlug))
            {
                var delete = Item("Delete Board…", "\uE74D", () => DeleteBoardAsync(activeSlug, activeTitle, activeTotal));
                delete.Foreground = PageKit.Critical;
                AutomationProperties.SetAutomationId(delete, "kanban.board.delete");
                menu.Items.Add(delete);
            }
            // Manage Boards is offered only when there is more than one board to choose between.
            if (store.Boards.Boards.Count > 1)
            {
                var manage = Item("Manage Boards…", "\uE8FD", ShowBoardList);
                AutomationProperties.SetAutomationId(manage, "kanban.board.manage");
                menu.Items.Add(manage);
            }
        }
        _boardButton.Flyout = menu;
    }

    // Rename/Delete head the board's context menu too.
    private MenuFlyout BoardActionsMenu(KanbanStore store)
    {
        // Offers the same Rename and Delete as the board menu, under separate automation ids. It
        // is the button's context flyout in both picker styles, and its values are captured at
        // build time like the menu's.
        var menu = new MenuFlyout();
        var activeSlug = store.BoardKey;
        var activeTitle = store.BoardTitle;
        var activeTotal = store.CurrentMeta?.Total;
        var rename = Item("Rename Board…", "\uE70F", () => RenameBoardAsync(activeSlug, activeTitle));
        AutomationProperties.SetAutomationId(rename, "kanban.board.context.rename");
        menu.Items.Add(rename);
        if (KanbanModel.CanDeleteBoard(activeSlug))
        {
            var delete = Item("Delete Board…", "\uE74D", () => DeleteBoardAsync(activeSlug, activeTitle, activeTotal));
            delete.Foreground = PageKit.Critical;
            AutomationProperties.SetAutomationId(delete, "kanban.board.context.delete");
            menu.Items.Add(delete);
        }
        return menu;
    }

    /// <summary>
    /// Switches only when KanbanBoardPicker.Switches says the slug leads somewhere new. Search text
    /// and the open task are cleared before the store selects the board, so neither carries over
    /// into it.
    /// </summary>
    private void PickBoard(string slug)
    {
        if (_store is not { } store || !KanbanBoardPicker.Switches(slug, store.BoardKey)) return;
        _search.Text = "";
        _query = "";
        CloseTask();
        store.Select(slug);
    }

    // ----- Manage Boards -----

    private void ShowBoardList()
    {
        // Opens only once the board list has loaded. Rebuilds the whole Manage Boards view from
        // scratch: a header with Back in row 0, an optional search box in row 1, and the scrolling
        // rows in row 2. It then hides the main page.
        if (_store is not { Boards: { } boards }) return;
        _boardListQuery = "";
        // The list is seeded with the current board key so the current row can be marked.
        var list = _boardList = new KanbanBoardList(boards.Boards, _store.BoardKey);
        // Children and row definitions are cleared because the same grid is reused each time the
        // view opens.
        _boardsPage.Children.Clear();
        _boardsPage.RowDefinitions.Clear();
        _boardsPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _boardsPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _boardsPage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        AutomationProperties.SetAutomationId(_boardsPage, "kanban.boards");
        AutomationProperties.SetName(_boardsPage, list.Title);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Padding = new Thickness(8, 12, 12, 8),
        };
        var back = new Button
        {
            Style = PageKit.Style("QuietButtonStyle"),
            Content = new FontIcon { Glyph = "\uE72B", FontSize = 14 },
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(back, "Back to Kanban");
        AutomationProperties.SetAutomationId(back, "kanban.boards.back");
        ToolTipService.SetToolTip(back, "Kanban");
        back.Click += (_, _) => CloseBoardList();
        header.Children.Add(back);
        var title = PageKit.Text(list.Title, 20, true, null, false);
        title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level1);
        header.Children.Add(title);
        _boardsPage.Children.Add(header);

        // The rows sit together on one soft card.
        _boardListRows = new StackPanel { Spacing = 0 };
        var inner = new Border
        {
            Child = _boardListRows,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Background = PageKit.Brush("HQSoftCardBrush"),
            BorderBrush = PageKit.Brush("HQSoftCardStrokeBrush"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 4, 16, 8),
        };
        AutomationProperties.SetAutomationId(_boardListRows, "kanban.boards.list");
        // When HasSearch is false no box is added, and row 1 stays empty at auto height.
        if (list.HasSearch)
        {
            var search = new TextBox
            {
                PlaceholderText = "Search",
                Margin = new Thickness(16, 0, 16, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetName(search, "Search Boards");
            AutomationProperties.SetAutomationId(search, "kanban.boards.search");
            // Each keystroke narrows the list and redraws the rows. The query is kept so
            // RefreshBoardList can reapply it after store changes.
            search.TextChanged += (_, _) => { _boardListQuery = search.Text; _boardList?.Search(_boardListQuery); RefreshBoardListUi(); };
            Grid.SetRow(search, 1);
            _boardsPage.Children.Add(search);
        }
        // _boardListRows is already assigned, which RefreshBoardListUi requires in order to draw.
        RefreshBoardListUi();

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(inner);
        var hint = PageKit.Text("Right‑click a board to rename or delete it.", 12, false, PageKit.Secondary, true);
        hint.Margin = new Thickness(20, 0, 20, 16);
        content.Children.Add(hint);

        var scroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        Grid.SetRow(scroll, 2);
        _boardsPage.Children.Add(scroll);
        _boardsPage.Visibility = Visibility.Visible;
        // _pageRoot is collapsed rather than removed, so the board's elements and state survive
        // the return trip.
        _pageRoot.Visibility = Visibility.Collapsed;
        // Focus moves to Back so keyboard users land inside the new view.
        back.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Called from Render while Manage Boards is open. It builds a new list from the store's latest
    /// boards and current key, then reapplies any saved query. Renames, deletes and switches thus
    /// appear without losing the search.
    /// </summary>
    private void RefreshBoardList(KanbanStore store)
    {
        if (store.Boards is not { } boards || _boardListRows == null) return;
        _boardList = new KanbanBoardList(boards.Boards, store.BoardKey);
        if (_boardListQuery.Length > 0) _boardList.Search(_boardListQuery);
        RefreshBoardListUi();
    }

    /// <summary>
    /// Redraws every row from the list's Shown choices. It does nothing unless both the list and
    /// its row panel exist.
    /// </summary>
    private void RefreshBoardListUi()
    {
        if (_boardList == null || _boardListRows == null) return;
        _boardListRows.Children.Clear();
        foreach (var choice in _boardList.Shown)
            _boardListRows.Children.Add(BoardRow(choice));
    }

    /// <summary>
    /// Each row is a borderless, transparent button. Its grid holds the title and an optional
    /// subtitle on the left, and a check on the right for the current board.
    /// </summary>
    private FrameworkElement BoardRow(KanbanBoardChoice choice)
    {
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(14, 9, 14, 9) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(PageKit.Text(choice.Title, 14, choice.IsCurrent, null, true));
        if (choice.Subtitle is { } sub)
            labels.Children.Add(PageKit.Text(sub, 12, false, PageKit.Secondary, true));
        row.Children.Add(labels);
        if (choice.IsCurrent)
        {
            var check = new FontIcon { Glyph = "\uE73E", FontSize = 14, Foreground = PageKit.Accent, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(check, 1);
            row.Children.Add(check);
        }
        var button = new Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = PageKit.Solid(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
        };
        // The spoken name joins title and subtitle with a comma: a title A with subtitle B reads
        // "A, B", and a title with no subtitle reads as the title alone.
        AutomationProperties.SetName(button, choice.Title + (choice.Subtitle is { } s ? ", " + s : ""));
        AutomationProperties.SetAutomationId(button, "kanban.boards.row." + choice.Slug);
        if (choice.IsCurrent) AutomationProperties.SetItemStatus(button, "Selected");
        var slug = choice.Slug;
        // Picking a row also closes the browser. PickBoard ignores the current board, so clicking
        // that row only closes.
        button.Click += (_, _) => { PickBoard(slug); CloseBoardList(); };
        button.ContextFlyout = BoardRowMenu(choice);
        return button;
    }

    private MenuFlyout BoardRowMenu(KanbanBoardChoice choice)
    {
        var menu = new MenuFlyout();
        var slug = choice.Slug;
        var title = choice.Title;
        var rename = Item("Rename…", "\uE70F", () => RenameBoardAsync(slug, title));
        AutomationProperties.SetAutomationId(rename, "kanban.boards.menu.rename." + slug);
        menu.Items.Add(rename);
        if (KanbanModel.CanDeleteBoard(slug))
        {
            // The total shown in the confirmation is looked up by slug in the store's board list
            // when the menu is built. It is null if the board is not found.
            var total = _store?.Boards?.Boards.FirstOrDefault(b => b.Slug == slug)?.Total;
            var delete = Item("Delete…", "\uE74D", () => DeleteBoardAsync(slug, title, total));
            delete.Foreground = PageKit.Critical;
            AutomationProperties.SetAutomationId(delete, "kanban.boards.menu.delete." + slug);
            menu.Items.Add(delete);
        }
        return menu;
    }

    /// <summary>
    /// Refuses on read-only gateways, then asks for a title; a null from the dialog means
    /// cancelled. A non-null store result is an error text, shown in a failure dialog whose retry
    /// runs RetryRenameBoardAsync.
    /// </summary>
    private async Task RenameBoardAsync(string slug, string currentTitle)
    {
        if (_store is not { } store) return;
        if (store.ReadOnlyGateway) { _notice.Show("Changes are off for this gateway.", 3); return; }
        if (await KanbanDialogs.RenameBoardAsync(XamlRoot, currentTitle) is not { } next) return;
        if (await store.RenameBoardAsync(slug, next) is { } err)
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Rename Board", err, () => RetryRenameBoardAsync(slug, next));
    }

    /// <summary>
    /// Repeats the same rename without asking for a title again. Each failure offers this same
    /// retry once more.
    /// </summary>
    private async Task RetryRenameBoardAsync(string slug, string next)
    {
        if (_store is not { } store) return;
        if (await store.RenameBoardAsync(slug, next) is { } err)
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Rename Board", err, () => RetryRenameBoardAsync(slug, next));
    }

    /// <summary>
    /// Checks in order: the board is deletable, the gateway accepts changes, and the user confirms
    /// with the board's title and task total.
    /// </summary>
    private async Task DeleteBoardAsync(string slug, string title, int? total)
    {
        if (_store is not { } store) return;
        if (!KanbanModel.CanDeleteBoard(slug)) { _notice.Show("The default board can’t be deleted. You can rename it.", 3); return; }
        if (store.ReadOnlyGateway) { _notice.Show("Changes are off for this gateway.", 3); return; }
        if (!await KanbanDialogs.ConfirmDeleteBoardAsync(XamlRoot, title, total)) return;
        // Whether the deleted board is the one on screen is recorded before the call, since the
        // store's BoardKey may change once the board is gone.
        var wasShown = store.BoardKey == slug;
        var err = await store.DeleteBoardAsync(slug);
        if (err != null)
        {
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Delete Board", err, () => RetryDeleteBoardAsync(slug, wasShown));
            return;
        }
        // Search and the open task are cleared only when the shown board was deleted, because only
        // then did they refer to it.
        if (wasShown) { _search.Text = ""; _query = ""; CloseTask(); }
    }

    /// <summary>
    /// Repeats the delete without confirming again. On success it clears search and the panel
    /// exactly as DeleteBoardAsync would.
    /// </summary>
    private async Task RetryDeleteBoardAsync(string slug, bool wasShown)
    {
        if (_store is not { } store) return;
        if (await store.DeleteBoardAsync(slug) is { } err)
        {
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Delete Board", err, () => RetryDeleteBoardAsync(slug, wasShown));
            return;
        }
        if (wasShown) { _search.Text = ""; _query = ""; CloseTask(); }
    }

    /// <summary>
    /// Returns at once if the view is not open. Dropping _boardList and _boardListRows stops Render
    /// from refreshing rows. The view is then emptied, the main page shown, and focus returned to
    /// the board button.
    /// </summary>
    private void CloseBoardList()
    {
        if (_boardList == null) return;
        _boardList = null;
        _boardListRows = null;
        _boardListQuery = "";
        _boardsPage.Visibility = Visibility.Collapsed;
        _boardsPage.Children.Clear();
        _pageRoot.Visibility = Visibility.Visible;
        _boardButton.Focus(FocusState.Programmatic);
    }

    // ----- columns & cards -----

    private FrameworkElement ColumnView(string status, IReadOnlyList<KanbanTask> tasks, KanbanStore store, DateTimeOffset now)
    {
        // Builds one column: a header with tone dot, label, optional lock and count pill, then a
        // divider, then a scrolling list of cards or a "No tasks" hint. The column's border is the
        // drop target.
        var empty = tasks.Count == 0;
        // Blocked and running columns holding at least one task get an alert-coloured count pill.
        var blockedAlert = status == "blocked" && !empty;
        var runningAlert = status == "running" && !empty;
        // Drop rule, evaluated live from _dragging and the store. The target must be unlocked and
        // not archived, and the dragged task must still exist with a different status. A card
        // dragged back over its own column is refused.
        bool AcceptsDrop() => _dragging is { } d
            && !KanbanModel.IsLocked(status) && status != "archived"
            && store.Board?.Task(d)?.Status is { } from && from != status;

        var header = new Grid
        {
            ColumnSpacing = 7,
            Padding = new Thickness(12, 11, 10, 9),   // widget header inset
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dot = PageKit.Dot(PageKit.Tone(status), 8);
        // Empty columns dim the dot and the label, so columns with work stand out.
        if (empty) dot.Opacity = 0.45;
        header.Children.Add(dot);
        var name = PageKit.Text(KanbanModel.Label(status), 14, true, empty ? PageKit.Secondary : null, false);
        Grid.SetColumn(name, 1);
        header.Children.Add(name);
        if (KanbanModel.IsLocked(status))
        {
            // Locked columns wear the lock; the tooltip gives the reason.
            var lockIcon = new FontIcon { Glyph = "\uE72E", FontSize = 10, Foreground = PageKit.Tertiary, Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(lockIcon, KanbanModel.LockedReason(status));
            Grid.SetColumn(lockIcon, 2);
            header.Children.Add(lockIcon);
            ToolTipService.SetToolTip(header, KanbanModel.LockedReason(status));
        }
        // The count pill.
        var count = PageKit.Text(tasks.Count.ToString(), 12,
            blockedAlert || runningAlert,
            blockedAlert ? PageKit.Critical : runningAlert ? PageKit.Success : empty ? PageKit.Tertiary : PageKit.Secondary,
            false);
        count.HorizontalAlignment = HorizontalAlignment.Center;
        var countPill = new Border
        {
            Child = count,
            MinWidth = 22,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Background = blockedAlert ? new SolidColorBrush(PageKit.Red) { Opacity = 0.14 }
                : runningAlert ? new SolidColorBrush(PageKit.Green) { Opacity = 0.14 }
                : empty ? PageKit.Solid(Microsoft.UI.Colors.Transparent) : PageKit.Brush("SubtleFillColorTertiaryBrush"),
        };
        Grid.SetColumn(countPill, 4);
        header.Children.Add(countPill);

        // The divider rule under the header.
        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(10, 0, 10, 0),
            Background = PageKit.Brush("DividerStrokeColorDefaultBrush"),
            Opacity = 0.65,
        };
        // Cards keep the store's order within the column.
        var list = new StackPanel { Spacing = 8, Padding = new Thickness(10, 8, 10, 12) };
        foreach (var task in tasks) list.Children.Add(CardView(task, store, now));
        if (empty)
            list.Children.Add(new TextBlock { Text = "No tasks", FontSize = 12, Foreground = PageKit.Tertiary, Opacity = 0.72, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) });
        var stack = new Grid();
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        stack.Children.Add(header);
        Grid.SetRow(divider, 1);
        stack.Children.Add(divider);
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 2);
        stack.Children.Add(scroll);

        // The column body's rest look and the drop wash. Locked and archived
        // columns take no drop.
        var restBackground = PageKit.Brush("SubtleFillColorSecondaryBrush");
        var restBorder = PageKit.Brush("CardStrokeColorDefaultBrush");
        // The panel is declared before it exists so Clear can close over it. Clear is only called
        // from handlers that run after the assignment below.
        Border panel = null!;
        void Clear() { panel.Background = restBackground; panel.BorderBrush = restBorder; }
        panel = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(12),
            Background = restBackground,
            BorderThickness = new Thickness(1),
            BorderBrush = restBorder,
            AllowDrop = true,
        };
        // The spoken name matches the count: one task reads "Label, 1 task", three read "Label, 3
        // tasks".
        AutomationProperties.SetName(panel, $"{KanbanModel.Label(status)}, {tasks.Count} {(tasks.Count == 1 ? "task" : "tasks")}");
        AutomationProperties.SetAutomationId(panel, "kanban.column." + status);
        // Runs repeatedly while a card is held over the column. Each call decides acceptance and
        // shows either the accent wash or the rest look.
        panel.DragOver += (_, e) =>
        {
            var accept = AcceptsDrop();
            e.AcceptedOperation = accept ? DataPackageOperation.Move : DataPackageOperation.None;
            if (accept)
            {
                panel.BorderBrush = PageKit.Accent;
                panel.Background = PageKit.AccentWash(0.085);
            }
            else Clear();
        };
        panel.DragLeave += (_, _) => Clear();
        // Resets the look and checks the rule again, because the board may have changed since the
        // last DragOver. _dragging is cleared before any render, so the deferred render is not
        // deferred once more.
        panel.Drop += (_, _) =>
        {
            Clear();
            if (!AcceptsDrop() || store.Board?.Task(_dragging!) is not { } task)
            {
                _dragging = null;
                if (_pendingRender) Render();
                return;
            }
            _dragging = null;
            // The move's task is not awaited. The column only starts the write and releases the
            // drag.
            store.MoveAsync(task, status);
            // A render skipped during the drag is replayed now.
            if (_pendingRender) Render();
        };
        return panel;
    }

    /// <summary>
    /// Builds one card from a KanbanCardModel: the title, red alert strips, a green live step for
    /// running tasks, and a footer with assignee, priority, comment count and latest note.
    /// </summary>
    private FrameworkElement CardView(KanbanTask task, KanbanStore store, DateTimeOffset now)
    {
        var model = KanbanCardModel.For(task, store.Fallback, PageKit.BotName, now);
        var done = task.Status == "done";
        var running = task.Status == "running";
        // An untitled task shows its id instead. Titles are capped at four lines with an ellipsis.
        var title = PageKit.Text(task.Title.Length == 0 ? task.Id : task.Title, 13, true, null, true);
        title.MaxLines = 4;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        if (done) title.Opacity = 0.78;
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(title);

        // Alert signal first.
        var cardBits = model.Bits;
        // Every alert bit becomes a red strip. reported keeps the non-alert bits after the first,
        // because the first bit's text is used as the assignee label in the footer.
        var alerts = cardBits.Where(b => b.Alert).ToList();
        var reported = cardBits.Skip(1).Where(b => !b.Alert).ToList();
        foreach (var alert in alerts)
        {
            var strip = new Grid { ColumnSpacing = 5 };
            strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var exclaim = new FontIcon { Glyph = "\uE783", FontSize = 11, Foreground = PageKit.Critical, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
            var says = PageKit.Text(alert.Text, 11.5, true, PageKit.Critical, true);
            Grid.SetColumn(says, 1);
            strip.Children.Add(exclaim);
            strip.Children.Add(says);
            content.Children.Add(new Border
            {
                Child = strip,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(PageKit.Red) { Opacity = 0.10 },
                BorderBrush = new SolidColorBrush(PageKit.Red) { Opacity = 0.22 },
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 4, 7, 4),
            });
        }
        // Running work shows its live step in the same slot.
        var transcript = running ? reported.FirstOrDefault()?.Text : null;
        if (transcript is { Length: > 0 })
        {
            var live = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            live.Children.Add(PageKit.Dot(PageKit.Green, 6));
            live.Children.Add(PageKit.Text(transcript, 11.5, true, PageKit.Success, false));
            content.Children.Add(new Border
            {
                Child = live,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(PageKit.Green) { Opacity = 0.10 },
                BorderBrush = new SolidColorBrush(PageKit.Green) { Opacity = 0.22 },
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 3, 7, 3),
            });
        }

        // Footer: assignee | signals.
        var footer = new Grid { ColumnSpacing = 6 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var who = new Grid { ColumnSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
        who.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        who.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var facePanel = PageKit.Face(model.Assignee, 18);   // 18 pt
        facePanel.VerticalAlignment = VerticalAlignment.Center;
        who.Children.Add(facePanel);
        // The label uses the first bit's text when there is one, and otherwise the bot name for
        // the assignee. It is dimmer when nobody is assigned.
        var assigneeLabel = PageKit.Text(cardBits.Count > 0 ? cardBits[0].Text : PageKit.BotName(model.Assignee), 12,
            false, model.Assignee != null ? PageKit.Secondary : PageKit.Tertiary, false);
        assigneeLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(assigneeLabel, 1);
        who.Children.Add(assigneeLabel);
        footer.Children.Add(who);

        var signals = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Priority shows only when above zero, and three or more counts as urgent in orange.
        // Priority 2 gets a neutral tag; priority 3 gets an orange one.
        if (task.Priority is { } priority && priority > 0)
        {
            var urgent = priority >= 3;
            var tag = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            tag.Children.Add(new FontIcon { Glyph = "\uE7C1", FontSize = 10, Foreground = urgent ? PageKit.Caution : PageKit.Secondary, VerticalAlignment = VerticalAlignment.Center });
            tag.Children.Add(PageKit.Text(priority.ToString(), 11, true, urgent ? PageKit.Caution : PageKit.Secondary, false));
            signals.Children.Add(new Border
            {
                Child = tag,
                CornerRadius = new CornerRadius(5),
                Background = urgent ? new SolidColorBrush(PageKit.Orange) { Opacity = 0.13 } : PageKit.Brush("SubtleFillColorTertiaryBrush"),
                Padding = new Thickness(5, 1.5, 5, 1.5),
            });
        }
        var hasComments = task.CommentCount is > 0;
        if (task.CommentCount is { } comments && comments > 0)
        {
            var chat = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            chat.Children.Add(new FontIcon { Glyph = "\uE8BD", FontSize = 11, Foreground = PageKit.Secondary, VerticalAlignment = VerticalAlignment.Center });
            chat.Children.Add(PageKit.Text(comments.ToString(), 11.5, false, PageKit.Secondary, false));
            signals.Children.Add(chat);
        }
        // Latest event, unless the task is running and shows it above.
        var note = !running && reported.Count > (hasComments ? 1 : 0) ? reported[0].Text : "";
        if (note.Length > 0)
        {
            var notePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            // Done tasks prefix the note with a green icon.
            if (done) notePanel.Children.Add(new FontIcon { Glyph = "\uE930", FontSize = 11, Foreground = PageKit.Success, Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center });
            notePanel.Children.Add(PageKit.Text(note, 11.5, false, PageKit.Tertiary, false));
            signals.Children.Add(notePanel);
        }
        Grid.SetColumn(signals, 1);
        footer.Children.Add(signals);
        content.Children.Add(footer);

        // The selected card gets a thicker accent border and an accent wash instead of the soft
        // card look.
        var selected = _selected == task.Id;
        var card = new Border
        {
            Child = content,
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            Background = selected ? PageKit.AccentWash(0.13) : PageKit.Brush("HQSoftCardBrush"),
            BorderBrush = selected ? PageKit.AccentWash(0.65) : PageKit.Brush("HQSoftCardStrokeBrush"),
            CanDrag = true,
        };
        AutomationProperties.SetName(card, model.Spoken + (task.Priority is > 0 ? $", priority {task.Priority}" : ""));
        AutomationProperties.SetAutomationId(card, "kanban-task-" + task.Id);
        // Hover changes the background only for unselected cards, so the selection wash is never
        // overwritten.
        card.PointerEntered += (_, _) => { if (_selected != task.Id) card.Background = PageKit.Brush("CardBackgroundFillColorSecondaryBrush"); };
        card.PointerExited += (_, _) => { if (_selected != task.Id) card.Background = PageKit.Brush("HQSoftCardBrush"); };
        card.Tapped += (_, _) => OpenTask(task.Id);
        // Records the task id for the columns' drop rule. The package carries the title, or the id
        // if untitled, as text and requests a move.
        card.DragStarting += (_, e) =>
        {
            _dragging = task.Id;
            e.Data.SetText(task.Title.Length == 0 ? task.Id : task.Title);
            e.Data.RequestedOperation = DataPackageOperation.Move;
        };
        // Clears the drag state and replays any deferred render. A column's Drop handler may
        // already have done both.
        card.DropCompleted += (_, _) =>
        {
            _dragging = null;
            if (_pendingRender) Render();
        };
        // Rebuilt with the card on every render, so the menu reflects the task's status and
        // assignee at that moment.
        card.ContextFlyout = CardMenu(task, store);
        return card;
    }

    /// <summary>
    /// Menu order: Open, an optional quick move, Move To, Assign To, then Archive for done tasks,
    /// and Delete last.
    /// </summary>
    private MenuFlyout CardMenu(KanbanTask task, KanbanStore store)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(Item("Open Task", "\uE8A7", () => OpenTask(task.Id)));
        menu.Items.Add(new MenuFlyoutSeparator());
        // QuickMove returns a target status and a label. It is offered only when the target column
        // is unlocked, and the label picks the icon.
        if (KanbanModel.QuickMove(task.Status) is { } quick && !KanbanModel.IsLocked(quick.Item1))
        {
            var glyph = quick.Item2 switch
            {
                "Unblock" => "\uE768",
                "Reopen" => "\uE72C",
                _ => "\uEBE7",
            };
            menu.Items.Add(Item(quick.Item2, glyph, () => store.MoveAsync(task, quick.Item1)));
        }
        var move = new MenuFlyoutSubItem { Text = "Move To", Icon = new FontIcon { Glyph = "\uE8B7" } };
        // Lists the board's columns except the task's own, archived and locked ones. With no board
        // loaded the submenu is empty.
        foreach (var name in store.Board?.Columns.Select(c => c.Name) ?? Array.Empty<string>())
        {
            // Never archived here; Archive has its own item.
            if (name == task.Status || name == "archived" || KanbanModel.IsLocked(name)) continue;
            var to = name;
            move.Items.Add(Item(KanbanModel.Label(to), null, () => store.MoveAsync(task, to)));
        }
        menu.Items.Add(move);
        var assign = new MenuFlyoutSubItem { Text = "Assign To", Icon = new FontIcon { Glyph = "\uE77B" } };
        // Each profile is a toggle item, ticked when it is the current assignee. Do wraps the
        // store call as the item's command.
        foreach (var p in store.Profiles)
        {
            var name = p.Name;
            assign.Items.Add(new ToggleMenuFlyoutItem
            {
                Text = PageKit.BotName(name),
                IsChecked = name == task.Assignee,
                Command = new Do(() => store.AssignAsync(task, name)),
            });
        }
        assign.Items.Add(new MenuFlyoutSeparator());
        // The final item unassigns by passing an empty name. Its label names the fallback bot when
        // the store has one.
        assign.Items.Add(new ToggleMenuFlyoutItem
        {
            Text = KanbanModel.NobodyWords(store.Fallback.Length == 0 ? "" : PageKit.BotName(store.Fallback)),
            IsChecked = task.Assignee == null,
            Command = new Do(() => store.AssignAsync(task, "")),
        });
        menu.Items.Add(assign);
        menu.Items.Add(new MenuFlyoutSeparator());
        // Done tasks can be archived; the archive can be undone.
        if (task.Status == "done")
            menu.Items.Add(Item("Archive", "\uE7B8", () => ArchiveAsync(task)));
        var delete = Item("Delete Task…", "\uE74D", () => ConfirmDeleteAsync(task));
        delete.Foreground = PageKit.Critical;
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// Shared menu-item builder: text, an optional icon, and a click that runs the action.
    /// Task-returning lambdas passed here are started and not awaited.
    /// </summary>
    private static MenuFlyoutItem Item(string text, string? glyph, Action run)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (glyph != null) item.Icon = new FontIcon { Glyph = glyph };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>
    /// Remembers the pre-archive status for undo. The store takes a failure callback whose retry
    /// dialog re-runs ArchiveAsync; a null result means nothing was archived and the method stops.
    /// Otherwise the returned board feeds the Undo action of a six-second notice.
    /// </summary>
    internal async Task ArchiveAsync(KanbanTask task)
    {
        if (_store is not { } store) return;
        var from = task.Status;
        if (await store.ArchiveAsync(task, reason => PageKit.FailedAsync(XamlRoot, KanbanWriteWords.FailureTitle("archive"), reason, () => ArchiveAsync(task))) is not { } board) return;
        // The panel closes only if it shows the task just archived.
        if (_selected == task.Id) CloseTask();
        _notice.Show("Archived tasks are on the desktop board.", 6, "Archived", "Undo", () => UndoArchiveAsync(task, from, board));
    }

    /// <summary>
    /// Restores the task to the remembered status and board. A failure offers a retry of this same
    /// undo.
    /// </summary>
    private async Task UndoArchiveAsync(KanbanTask task, string status, string board)
    {
        if (_store is not { } store) return;
        if (await store.UnarchiveAsync(task, status, board) is { } err)
            await PageKit.FailedAsync(XamlRoot, KanbanWriteWords.FailureTitle("unarchive"), err, () => UndoArchiveAsync(task, status, board));
    }

    /// <summary>
    /// Refused on read-only gateways. After confirmation, the panel closes first if it shows this
    /// task. The failure callback's retry calls the store directly, without a second confirmation.
    /// </summary>
    internal async Task ConfirmDeleteAsync(KanbanTask task)
    {
        if (_store is not { } store) return;
        if (store.ReadOnlyGateway) { _notice.Show("Changes are off for this gateway.", 3); return; }
        if (!await PageKit.ConfirmAsync(XamlRoot, "Delete This Task?", KanbanCopy.DeleteMessage(task.Title), "Delete Task", "Cancel")) return;
        if (_selected == task.Id) CloseTask();
        await store.DeleteAsync(task, reason => PageKit.FailedAsync(XamlRoot, KanbanWriteWords.FailureTitle("delete"), reason, () => store.DeleteAsync(task)));
    }

    // ----- the task panel -----

    internal void OpenTask(string id)
    {
        // Replaces any open panel: the old one is stopped before the new one starts. The final
        // Render redraws the cards so the selected one is highlighted.
        if (_store is null) return;
        _selected = id;
        _taskPanel?.Stop();
        _taskPanel = new KanbanTaskPanel(_store, id, this);
        _panelHost.Content = _taskPanel;
        _panel.Visibility = Visibility.Visible;
        _taskPanel.Start();
        Render();
    }

    /// <summary>
    /// A no-op when no panel is open, so Escape and the delete paths can call it freely. Otherwise
    /// it stops and drops the panel, hides its column and clears the selection before redrawing.
    /// </summary>
    internal void CloseTask()
    {
        if (_taskPanel is null) return;
        DropPanel();
        _selected = null;
        Render();
    }

    /// <summary>Stops the task panel and takes it off the page; the selection is kept.</summary>
    void DropPanel()
    {
        _taskPanel?.Stop();
        _taskPanel = null;
        _panelHost.Content = null;
        _panel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A three-second notice, the same length the page uses for its own short messages.
    /// </summary>
    internal void ShowNotice(string text) => _notice.Show(text, 3);

    // ----- new task -----

    private void NewTask()
    {
        // Refused on read-only gateways. The dialog receives the store and a callback that shows
        // any non-null warning for five seconds. The dialog task is not awaited.
        if (_store is not { } store) return;
        if (store.ReadOnlyGateway) { _notice.Show("Changes are off for this gateway.", 3); return; }
        // From the New Task button the status is always Triage.
        KanbanDialogs.NewTaskAsync(XamlRoot, store, warning => { if (warning != null) _notice.Show(warning, 5); }, "triage");
    }

    // ----- states -----

    private UIElement LoadingState() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 40, 0, 0),
        VerticalAlignment = VerticalAlignment.Top,
        Children = { new ProgressRing { IsActive = true, Width = 18, Height = 18 }, PageKit.Text("Loading…", 14, false, PageKit.Secondary, true) },
    };

    private UIElement ErrorState(string error)
    {
        var stack = new StackPanel
        {
            Spacing = 4,
            Children = { PageKit.Text("Couldn’t Load the Board", 14, false, null, true), PageKit.Text(error, 12, false, PageKit.Secondary, true) },
        };
        // Title rows first, then the action.
        var retry = PageKit.Push(_retrying ? "Trying…" : "Try Again", () => RetryAsync(), false);
        // While a retry runs, Render rebuilds this card with a disabled "Trying…" button, so the
        // read cannot be started twice from here.
        retry.IsEnabled = !_retrying;
        retry.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(retry);
        // A top-aligned card.
        var card = PageKit.Card(stack, 16);
        card.MaxWidth = 480;
        card.Margin = new Thickness(20, 20, 20, 20);
        card.VerticalAlignment = VerticalAlignment.Top;
        return card;
    }

    /// <summary>
    /// Renders before and after the read so the button can flip to "Trying…" and back. The final
    /// Render picks up whatever board or error the read left in the store.
    /// </summary>
    private async Task RetryAsync()
    {
        if (_store is null) return;
        _retrying = true;
        Render();
        await _store.ReadBoardAsync();
        _retrying = false;
        Render();
    }

    // Empty boards and empty searches offer New Task when the view allows it.
    private UIElement EmptyState(string title, string help, bool newTask)
    {
        // Shows a centred icon, headline and help text. The New Task button is added only when
        // newTask is true, and it goes through the same checks as the toolbar button.
        var stack = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24, 60, 24, 40),
            MaxWidth = 420,
        };
        stack.Children.Add(new FontIcon { Glyph = "\uF0E2", FontSize = 34, Foreground = PageKit.Tertiary, Margin = new Thickness(0, 0, 0, 4) });
        var headline = PageKit.Text(title, 18, true, null, true);
        headline.TextAlignment = TextAlignment.Center;
        stack.Children.Add(headline);
        var body = PageKit.Text(help, 13, false, PageKit.Secondary, true);
        body.TextAlignment = TextAlignment.Center;
        stack.Children.Add(body);
        if (newTask)
        {
            var button = PageKit.Push("New Task…", NewTask, false);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetAutomationId(button, "kanban.empty.new");
            stack.Children.Add(button);
        }
        return stack;
    }
}

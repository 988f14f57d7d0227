/*
 * Builds the favorites screen in code and runs its lifecycle for both hosting modes: a
 * Frame-navigated page and a ContentDialog sheet. The tree is a title bar with search, add, more
 * and Edit buttons, then the pages bar, then a scrolling tile stack with a notice bar over it.
 * BeginActive runs on navigation or sheet activation and subscribes to hub, text-scale and sync
 * events, loads the list and starts live cards; EndActive undoes each of these. Toolbar items,
 * pages-bar events and Ctrl shortcuts all lead to list edits, page selection, Reload or Draw. Sync
 * is per account: a remote adoption reloads the page on the UI thread, and every local save
 * schedules a push.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Taltedex.Core;
using Taltedex.Core.Insights;
using Taltedex.Core.Net;
using Taltedex.Core.QuickActions;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Insights;
using IxdaZo.Shell;
using IxdaZo.Services;
using Windows.Foundation;
using Windows.System;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UIColor = Windows.UI.Color;
using UIColors = Microsoft.UI.Colors;
using UINum = Microsoft.UI.Xaml.Controls.Primitives;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage : Page, IKeyRefreshing
{
  // Sheet geometry.
  public const double SheetWidth = 496, SheetMinHeight = 441;

  private QuickTileList _list = new();
  private readonly bool _inSheet;
  private readonly System.Action _dismissSheet;
  /// <summary>
  /// Page id used as the fallback everywhere: SelectPage falls back to it and DeletePageAsync
  /// refuses to delete it.
  /// </summary>
  private string _currentPage = "main";
  private string _searchQuery = "";
  private bool _hideOtherGateways;
  private readonly StackPanel _grid = new();
  private readonly ScrollViewer _scroll = new() { HorizontalScrollMode = ScrollMode.Disabled };
  private readonly Grid _overlay;
  private readonly FavoritePagesBar _pagesBar;
  private readonly TextBox _searchBox;
  private readonly Button _addToolbarBtn;
  private readonly Button _moreToolbarBtn;
  private readonly Button _edit = new() { Content = "Edit" };
  private readonly FavoritesLiveModel _live = new();
  private readonly FavoriteTiles _dashboardTiles = new();
  private readonly NoticeLine _notice = new();
  private TileViewer _viewer;
  private bool _editing;
  private FavoritesSync _sync;
  private string _syncAccountId;
  private System.Action<QuickTileList> _syncHook;
  private readonly Windows.UI.ViewManagement.UISettings _ui = new();
  /// <summary>
  /// Layout keys recorded by the last draw; SizeChanged compares them with fresh values to skip
  /// redraws that would lay out the same.
  /// </summary>
  private (bool, double, double)? _drawnKey;
  private (bool, double, double, int, int)? _drawnBentoKey;
  private bool _seeding;
  private string _focusAfter;
  /// <summary>
  /// Cancelled in EndActive so a pending seed wait stops once the screen is torn down.
  /// </summary>
  private CancellationTokenSource _seedWait;
  private ListsHub _hub;
  private const string BadgeId = "quick-tile.remove";
  private const string ResizeId = "quick-tile.resize";

  /// <summary>
  /// Parameterless form used by Frame navigation: page mode, with no dismiss action.
  /// </summary>
  public QuickActionsPage() : this(false, null) { }

  /// <summary>
  /// Only builds the visual tree and wires events; no list is loaded until BeginActive runs.
  /// </summary>
  internal QuickActionsPage(bool inSheet, System.Action dismiss)
  {
    _inSheet = inSheet;
    _dismissSheet = dismiss;
    string title = Places.Get("quick-actions").Title;
    AutomationProperties.SetName(this, title);
    AutomationProperties.SetAutomationId(this, "quick-actions.page");
    AutomationProperties.SetAutomationId(_edit, "quick-actions.edit");
    _edit.Click += (_, _) => SetEditing(!_editing);

    _searchBox = new TextBox { PlaceholderText = "Search Favorites…", Width = 200, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    AutomationProperties.SetAutomationId(_searchBox, "favorites.search");
    AutomationProperties.SetName(_searchBox, "Search Favorites");
    _searchBox.TextChanged += (_, _) =>
    {
      // Each keystroke stores the trimmed query and redraws, so filtering is live.
      _searchQuery = _searchBox.Text.Trim();
      Draw();
    };
    _searchBox.KeyDown += (_, e) =>
    {
      // Escape does the same reset as ToggleSearch's hide branch and marks the key handled so it
      // is not processed further.
      if (e.Key == VirtualKey.Escape) { e.Handled = true; _searchBox.Text = ""; _searchQuery = ""; _searchBox.Visibility = Visibility.Collapsed; Draw(); }
    };

    _addToolbarBtn = new Button
    {
      Content = new FontIcon { Glyph = "\uE710", FontSize = 14 },
      Padding = new Thickness(8, 6, 8, 6),
    };
    ToolTipService.SetToolTip(_addToolbarBtn, "Add Action (Ctrl+N)");
    AutomationProperties.SetAutomationId(_addToolbarBtn, "favorites.toolbar.add");
    AutomationProperties.SetName(_addToolbarBtn, "Add Action");
    _addToolbarBtn.Click += (_, _) => ShowAddAsync();

    _moreToolbarBtn = new Button
    {
      Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
      Padding = new Thickness(8, 6, 8, 6),
    };
    ToolTipService.SetToolTip(_moreToolbarBtn, "More Options");
    AutomationProperties.SetAutomationId(_moreToolbarBtn, "favorites.toolbar.more");
    AutomationProperties.SetName(_moreToolbarBtn, "More Options");
    // The menu is rebuilt on every click so the gateway toggle's check state comes from the
    // current _hideOtherGateways, not from the value when the menu was first built.
    _moreToolbarBtn.Click += (_, _) => _moreToolbarBtn.Flyout = BuildToolbarMenu();
    // Built once up front so the button already has a flyout before its first click.
    _moreToolbarBtn.Flyout = BuildToolbarMenu();

    var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
    actionsRow.Children.Add(_searchBox);
    actionsRow.Children.Add(_addToolbarBtn);
    actionsRow.Children.Add(_moreToolbarBtn);
    actionsRow.Children.Add(_edit);

    var titleBar = new Grid
    {
      Padding = inSheet ? new Thickness(16, 12, 16, 6) : PageBar.Padding(12, 4),
      ColumnSpacing = 10,
    };
    titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    var titleText = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
    PageBar.Title(titleText, "quick-actions");
    titleBar.Children.Add(titleText);
    Grid.SetColumn(actionsRow, 1);
    titleBar.Children.Add(actionsRow);

    _pagesBar = new FavoritePagesBar();
    WirePagesBar();

    _scroll.Content = _grid;
    AutomationProperties.SetAutomationId(_scroll, "quick-actions.grid");
    // Grids re-bento at breakpoints; text scale reflows every tile — redraw only then.
    _scroll.SizeChanged += (_, _) =>
    {
      // Same layout key and bento key as the last draw means nothing would move, so a resize stays
      // cheap; for example, widening within one breakpoint returns here.
      var key = Key();
      var bentoKey = QuickTileLayout.BentoKey(_scroll.ActualWidth, TextScale());
      if (_drawnKey == key && _drawnBentoKey == bentoKey) return;
      Draw();
    };

    var content = new Grid();
    content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
    Grid.SetRow(_pagesBar, 1);
    Grid.SetRow(_scroll, 2);
    // The notice bar shares row 2 with the scroller and is added after it, so it draws on top of
    // the tiles.
    Grid.SetRow(_notice.Bar, 2);
    content.Children.Add(titleBar);
    content.Children.Add(_pagesBar);
    content.Children.Add(_scroll);
    content.Children.Add(_notice.Bar);

    _overlay = new Grid { Children = { content } };
    Content = _overlay;
    InstallShortcuts();
    _live.Changed += OnLiveChanged;
    _dashboardTiles.Changed += OnDashboardTilesChanged;
  }

  /// <summary>
  /// Hosts the page inside a ContentDialog; a null root returns without showing anything.
  /// </summary>
  public static async Task ShowSheetAsync(XamlRoot root)
  {
    if (root == null) return;
    ContentDialog dialog = null;
    // The dismiss lambda captures the dialog variable before it is assigned; the null-conditional
    // makes an early call a no-op.
    var page = new QuickActionsPage(true, () => dialog?.Hide())
    {
      Width = 478,
      MinHeight = SheetMinHeight,
      MaxHeight = 560,
    };
    dialog = new ContentDialog
    {
      XamlRoot = root,
      Content = page,
      CloseButtonText = "Done",
      DefaultButton = ContentDialogButton.Close,
    };
    AutomationProperties.SetAutomationId(dialog, "quick-actions.sheet");
    // A page hosted as dialog content never receives OnNavigatedTo, so activation is triggered by
    // hand here, and the finally block ends it even if showing throws.
    page.ActivateSheet();
    try { await PageKit.ShowAsync(root, dialog); }
    finally { page.DeactivateSheet(); }
  }

  private void InstallShortcuts()
  {
    // Each binding is Ctrl plus a key, marks the event handled and runs the action.
    void Bind(VirtualKey key, System.Action run)
    {
      var accel = new KeyboardAccelerator
      {
        Key = key,
        Modifiers = VirtualKeyModifiers.Control,
      };
      accel.Invoked += (_, e) => { e.Handled = true; run(); };
      KeyboardAccelerators.Add(accel);
    }
    // Hidden placement keeps accelerator hints out of tooltips.
    KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    Bind(VirtualKey.N, () => ShowAddAsync());
    Bind(VirtualKey.F, ToggleSearch);
    Bind(VirtualKey.R, () => KeyRefresh());
    for (int i = 0; i < 9; i++)
    {
      // The loop variable is copied so each closure keeps its own index; Number1 + i covers Ctrl+1
      // to Ctrl+9, and Ctrl+3 passes index 2.
      int index = i;
      Bind(VirtualKey.Number1 + i, () => HandleDigitShortcut(index));
    }
  }

  private void ToggleSearch()
  {
    if (_searchBox.Visibility == Visibility.Visible)
    {
      _searchBox.Text = "";
      _searchQuery = "";
      _searchBox.Visibility = Visibility.Collapsed;
      Draw();
    }
    else
    {
      _searchBox.Visibility = Visibility.Visible;
      _searchBox.Focus(FocusState.Programmatic);
    }
  }

  /// <summary>
  /// With several pages, digits only pick pages. For example, with two pages Ctrl+3 (index 2) does
  /// nothing and does not fall through to running a tile. Only a single-page list lets digits run
  /// visible tiles.
  /// </summary>
  private void HandleDigitShortcut(int index)
  {
    if (_list.HasMultiplePages)
    {
      var pages = _list.AllPages;
      if (index >= 0 && index < pages.Count) SelectPage(pages[index].Id);
      return;
    }
    var tiles = CurrentVisibleTiles();
    if (index >= 0 && index < tiles.Count) RunLoggedAsync(tiles[index]);
  }

  /// <summary>Refreshes the current page's live cards and re-syncs favorites.</summary>
  public void KeyRefresh()
  {
    // A forced dashboard reload, a live refresh and a sync are all started without awaiting, so
    // the notice shows right away.
    var tiles = CurrentVisibleTiles();
    _dashboardTiles.EnsureLoaded(tiles, fresh: true);
    _live.RefreshAllAsync(tiles);
    SyncNowAsync();
    _notice.Show("Refreshed live cards");
  }

  internal void ActivateSheet() => BeginActive("open sheet");

  internal void DeactivateSheet() => EndActive();

  protected override void OnNavigatedTo(NavigationEventArgs e)
  {
    base.OnNavigatedTo(e);
    BeginActive("open");
  }

  protected override void OnNavigatedFrom(NavigationEventArgs e)
  {
    base.OnNavigatedFrom(e);
    EndActive();
  }

  /// <summary>
  /// Safe to call twice: each handler is removed before it is added, and the hub subscription moves
  /// to whichever hub is current now.
  /// </summary>
  private void BeginActive(string note)
  {
    // Shared list changes made elsewhere reload this page.
    if (_hub != null) _hub.Changed -= Reload;
    _hub = ListsHub.Current;
    if (_hub != null) _hub.Changed += Reload;
    _ui.TextScaleFactorChanged -= TextScaleChanged; // re-entrancy never doubles handlers
    _ui.TextScaleFactorChanged += TextScaleChanged;
    _dashboardTiles.Attach(AppState.Client);
    // Sync is attached before the list loads so the first SyncNowAsync has an instance to use.
    AttachSync();
    AppLog.Note("quick-actions", note);
    LoadList();
    // Live cards watch every tile in the list, while dashboard tiles load only the visible ones.
    _live.Start(_list.Tiles);
    _dashboardTiles.EnsureLoaded(CurrentVisibleTiles(), fresh: false);
    SyncNowAsync();
  }

  /// <summary>
  /// Reverses BeginActive, and also closes any open tile viewer.
  /// </summary>
  private void EndActive()
  {
    if (_hub != null) { _hub.Changed -= Reload; _hub = null; }
    _ui.TextScaleFactorChanged -= TextScaleChanged;
    _seedWait?.Cancel(); // a closed sheet mustn't keep waiting on the gateway
    _live.Stop();
    _dashboardTiles.Detach();
    CloseViewer();
    DetachSync();
    _editing = false; // edit mode never survives a teardown — a fresh sheet reads clean
  }

  /// <summary>
  /// Keeps the existing sync when the account is unchanged; otherwise the old one is torn down
  /// first.
  /// </summary>
  private void AttachSync()
  {
    var client = AppState.Client;
    string account = client?.AccountId;
    if (account == _syncAccountId && _sync != null) return;
    DetachSync();
    if (client == null || string.IsNullOrEmpty(account)) return; // offline — the next Active retriggers
    _syncAccountId = account;
    // The sync file path is derived per account under the favorites-sync folder, so accounts never
    // share pin state.
    string fileName = TilePinStore.FileFor(Path.Combine(AppPaths.Root, "favorites-sync"), account);
    var sync = new FavoritesSync((method, p, timeout, ct) =>
    {
      // The client is read at call time, not captured, so a reconnect is picked up; with no client
      // the GatewayException is swallowed by SyncNowAsync.
      var current = AppState.Client;
      if (current == null) throw new GatewayException("offline", "Not connected to the gateway.");
      return current.Rpc.RequestAsync(method, p, timeout, ct);
    }, QuickActionsFeature.Store, fileName);
    sync.Adopted += OnSyncAdopted;
    _sync = sync;
    // Every local save (this window or another one on this account) synced upward.
    _syncHook = _ => _sync?.SchedulePush();
    QuickTileStore.OnLocalSave += _syncHook;
  }

  private void DetachSync()
  {
    // OnLocalSave is accessed through the type, so the hook must be removed; otherwise the closure
    // keeps this page reachable and schedules pushes after the page is gone.
    if (_syncHook != null) { QuickTileStore.OnLocalSave -= _syncHook; _syncHook = null; }
    if (_sync != null) { _sync.Adopted -= OnSyncAdopted; _sync.Dispose(); _sync = null; }
    _syncAccountId = null;
  }

  // Only runs when SyncAsync found remote changes and adopted them — no echo loop.
  private void OnSyncAdopted()
  {
    if (AppShutdown.Stopping) return;
    // Adoption is marshalled to the UI thread, and shutdown and load state are checked again after
    // the hop because either can change while the work is queued.
    DispatcherQueue?.TryEnqueue(() =>
    {
      if (AppShutdown.Stopping || !IsLoaded) return;
      Reload();
    });
  }

  private async Task SyncNowAsync()
  {
    // A local copy stays valid if DetachSync clears the field during the await.
    var sync = _sync;
    if (sync == null) return;
    // Only gateway and cancellation failures are swallowed; any other exception faults the
    // returned task, which callers here discard.
    try { await sync.SyncAsync(); }
    catch (Exception ex) when (ex is GatewayException or OperationCanceledException)
    {
      // offline / stale account — the next Active or local save retries
    }
  }

  private void OnLiveChanged()
  {
    // Draws on the raising thread directly, unlike the dashboard handler below, which queues
    // through the dispatcher.
    if (AppShutdown.Stopping || !IsLoaded) return;
    Draw();
  }

  private void OnDashboardTilesChanged()
  {
    if (AppShutdown.Stopping) return;
    DispatcherQueue?.TryEnqueue(() =>
    {
      if (AppShutdown.Stopping || !IsLoaded) return;
      Draw();
    });
  }

  /// <summary>
  /// Every structural page edit goes through Change; selection goes through SelectPage.
  /// </summary>
  private void WirePagesBar()
  {
    _pagesBar.PageSelected += SelectPage;
    _pagesBar.AddPageRequested += () => AddPageAsync();
    _pagesBar.RenamePageRequested += page => RenamePageAsync(page);
    _pagesBar.ChangeSymbolRequested += (page, sym) =>
      Change(l => l.SetPageSymbol(page.Id, sym));
    _pagesBar.MovePageRequested += (page, delta) =>
      Change(l => l.MovePage(page.Id, delta));
    _pagesBar.ReorderPageRequested += (source, target) =>
      Change(l => l.ReorderPage(source, target));
    _pagesBar.DeletePageRequested += page => DeletePageAsync(page);
  }

  private MenuFlyout BuildToolbarMenu()
  {
    var menu = new MenuFlyout();
    // Adds a menu item whose click runs the given action.
    void item(string text, string glyph, System.Action run)
    {
      var mi = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
      mi.Click += (_, _) => run();
      menu.Items.Add(mi);
    }
    // The header lands on the page being shown, through the same prompt as the page's own menu.
    item("Add Section Header", "\uE8FD", () => AddSectionHeaderAsync());
    item("New Page…", "\uE8F4", () => AddPageAsync());
    item("Starter Presets…", "\uE734", async () =>
    {
      if (await ShowPresetsAsync() != null) { Reload(); _notice.Show("Preset added"); }
    });
    menu.Items.Add(new MenuFlyoutSeparator());
    item("Search Favorites (Ctrl+F)", "\uE721", ToggleSearch);  // "Search"
    var gwFilter = new ToggleMenuFlyoutItem
    {
      Text = "This Gateway Only",
      IsChecked = _hideOtherGateways,
      Icon = new FontIcon { Glyph = "\uE71C" },
    };
    gwFilter.Click += (_, _) =>
    {
      // The filter lives only in this field and is never saved, so it resets when a new page
      // instance is created.
      _hideOtherGateways = gwFilter.IsChecked;
      Reload();
      _notice.Show(_hideOtherGateways ? "Showing this gateway only" : "Showing all gateways");
    };
    menu.Items.Add(gwFilter);
    item("Refresh Live Cards (Ctrl+R)", "\uE72C", () => KeyRefresh());
    return menu;
  }

  private void SelectPage(string pageId)
  {
    // A stale sidebar selection must never strand the user on a non-empty page with no tabs.
    string chosen = _list.AllPages.Any(p => p.Id == pageId) ? pageId : "main";
    if (_currentPage == chosen) return;
    _currentPage = chosen;
    // The chosen page is persisted to the store, and both tile consumers are pointed at its tiles.
    QuickTileStore.SetCurrentPage(chosen, QuickActionsFeature.Store);
    _dashboardTiles.EnsureLoaded(CurrentVisibleTiles(), fresh: false);
    _live.UpdateTiles(_list.Tiles);
    Reload(); // repaint only; contents are unchanged
  }

  private async Task AddPageAsync()
  {
    string name = await PageKit.PromptAsync(XamlRoot, "New Page", "Give this Favorites page a name.", "", "Create", "Work");
    if (string.IsNullOrWhiteSpace(name)) return;
    FavoritePage created = null;
    // created is assigned inside the lambda; it stays null if AddPage returns null, and then no
    // selection or notice follows.
    Change(l => created = l.AddPage(name));
    if (created != null) { SelectPage(created.Id); _notice.Show("Created page " + created.Name); }
  }

  private async Task RenamePageAsync(FavoritePage page)
  {
    string name = await PageKit.PromptAsync(XamlRoot, "Rename Page", "Choose a new name for this page.",
      value: page.Name, action: "Save", placeholder: page.Name);
    // The trimmed name is compared, so adding only surrounding spaces does not count as a rename.
    if (string.IsNullOrWhiteSpace(name) || name.Trim() == page.Name) return;
    Change(l => l.RenamePage(page.Id, name));
  }

  private async Task DeletePageAsync(FavoritePage page)
  {
    // Home cannot be deleted, because deleted pages move their tiles onto it.
    if (page.Id == "main") return;
    if (!await PageKit.ConfirmAsync(XamlRoot, $"Delete “{page.Name}”?", "Tiles on this page will move back to Home.",
      "Delete Page", "Cancel")) return;
    Change(l => l.DeletePage(page.Id));
    // Runs after the deletion so a viewer of the removed page lands on Home and not on a missing
    // id.
    if (_currentPage == page.Id) SelectPage("main");
    _notice.Show("Deleted " + page.Name);
  }
}

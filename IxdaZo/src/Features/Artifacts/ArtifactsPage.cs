/*
 * Builds the Artifacts page in code: a top bar with title, filter segments, bot scope picker,
 * refresh and search; a scrolling list of image tiles and file cards; and a side pane that shows
 * an opened file. Navigation connects the page to the account's store and preview service, and
 * their events, search, filter and scope changes all end in Reload, which clears the list and
 * rebuilds it from store.Artifacts. Width changes go through QueueRelayout, which only reassigns
 * grid columns unless the filter segments must move between the bar and the list. Open, Share and
 * Save As all go through StartOpening, which marks one row busy, downloads the file, and raises a
 * cancellable notice if the work runs long. Every handler attached in OnNavigatedTo is detached in
 * OnNavigatedFrom.
 */
using System.Text;
using Taltedex.Core;
using Taltedex.Core.Artifacts;
using IxdaZo.Shell;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Dispatching;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI;

namespace IxdaZo.Features.Artifacts;

/// <summary>Artifacts — a thin view over the account's persisted store.</summary>
[Bindable]
public sealed class ArtifactsPage : Page, IKeyRefreshing
{
    /// <summary>
    /// Inset pads the bar and list edges and Gap spaces cells and controls. BarFilterLeast is the
    /// page width below which the filter segments leave the bar for a line above the list (see
    /// SegmentsInBar).
    /// </summary>
    const double Inset = 20, Gap = 12, BarFilterLeast = 660;

    // Layout math lives in Taltedex.Core (ArtifactGridLayout.Fit).

    // With a file open beside it, the list narrows to this width.
    const double NarrowList = 400;

    /// <summary>A chat can send hundreds; the feed shows a window and widens it as you reach the end.</summary>
    int _fileLimit = 100;

    /// <summary>
    /// These three stay null until OnNavigatedTo finds a client, and most methods return early
    /// while _store is null.
    /// </summary>
    TaltedexClient? _client;
    ArtifactsStore? _store;
    ArtifactPreviews? _previews;
    /// <summary>
    /// Null means no kind filter, so images and files both show. A kind narrows the list to that
    /// kind. It is restored from prefs on navigation and saved on each segment pick.
    /// </summary>
    ArtifactKind? _filter;
    /// <summary>
    /// Mirrors the search box. The TextChanged handler updates it only when the text really
    /// differs, so an unchanged text does not cause a rebuild.
    /// </summary>
    string _query = "";
    /// <summary>
    /// Whether the Unavailable section lists its cards. Its head toggles this, and the value
    /// survives reloads.
    /// </summary>
    bool _unavailableOpen;
    /// <summary>
    /// Card compares this with record.Id to show a progress ring on that row. Only ClearOpening for
    /// the same id resets it.
    /// </summary>
    string? _openingRow;                            // the row working on being opened
    /// <summary>
    /// Card gives the matching row a translucent accent fill. CloseFile clears it.
    /// </summary>
    string? _markedId;                              // the artifact open at right
    /// <summary>
    /// Cancellation source of the latest StartOpening. A new call cancels the previous one before
    /// replacing it.
    /// </summary>
    CancellationTokenSource? _opening;
    /// <summary>
    /// Set when the skeleton timer fires during loading. Reload resets it once the view is no
    /// longer Loading.
    /// </summary>
    bool _skeletonShown;
    DispatcherQueueTimer? _skeletonTimer;
    /// <summary>
    /// Coalesces bursts of StoreChanged into one queued Reload.
    /// </summary>
    bool _reloadPending;
    /// <summary>
    /// True while a relayout callback is queued. It takes TryEnqueue's result, so a failed enqueue
    /// never blocks later ones.
    /// </summary>
    bool _relayoutPending;
    /// <summary>
    /// The layout the current grids were placed with. QueueRelayout compares a fresh measure
    /// against it to skip no-op passes.
    /// </summary>
    ArtifactGridLayout _drawnGrid;
    /// <summary>
    /// Every grid built since the last Reload, flagged when it holds image tiles, so a relayout can
    /// re-place them without rebuilding.
    /// </summary>
    readonly List<(Grid Grid, bool Images)> _grids = [];
    /// <summary>
    /// Where Reload last put the filter segments. It is null until the first Reload with a store,
    /// so any relayout before then asks for a Reload.
    /// </summary>
    bool? _segmentsWereInBar;
    /// <summary>
    /// All non-tiny images the last Reload matched, not just the 24 drawn. OpenImage pages through
    /// this set. It is empty when the filter excludes images.
    /// </summary>
    List<ArtifactRecord> _visibleImages = [];
    /// <summary>
    /// Image tile faces by record id, so PreviewUpdated can repaint one tile in place.
    /// </summary>
    readonly Dictionary<string, Border> _tiles = [];
    /// <summary>
    /// Rebuilt on each Reload. TryAdd keeps the first record when an id repeats.
    /// </summary>
    readonly Dictionary<string, ArtifactRecord> _records = [];   // preview results find their record in O(1)

    readonly Grid _bar = new() { Height = 56, Padding = new Thickness(Inset, 8, Gap, 8), ColumnSpacing = Gap };
    readonly ContentControl _barSegments = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
    readonly DropDownButton _scope = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly AutoSuggestBox _search = new() { PlaceholderText = "Search Artifacts", Width = 220, VerticalAlignment = VerticalAlignment.Center, QueryIcon = new SymbolIcon(Symbol.Find) };
    readonly Button _refresh = new() { Content = new FontIcon { Glyph = "\uE72C", FontSize = 14 }, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// With horizontal scrolling off, the list is as wide as the viewport that MeasureGrid fits the
    /// grids to.
    /// </summary>
    readonly ScrollViewer _scroller = new() { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly StackPanel _list = new() { Padding = new Thickness(Inset, 4, Inset, 24) };
    /// <summary>
    /// One notice reused by every ShowNotice call. Its timer or HideNotice collapses it.
    /// </summary>
    readonly Border _notice = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, Inset),
        CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 8, 10, 8), Visibility = Visibility.Collapsed };
    /// <summary>
    /// The pane starts collapsed and its column has zero width. ShowBeside and CloseFile swap the
    /// two column widths, and SegmentsInBar reads the pane column to tell whether a file is open.
    /// </summary>
    readonly ArtifactFilePane _pane = new() { Visibility = Visibility.Collapsed };
    readonly ColumnDefinition _listColumn = new() { Width = new GridLength(1, GridUnitType.Star) };
    readonly ColumnDefinition _paneColumn = new() { Width = new GridLength(0) };
    /// <summary>
    /// Created on the first notice and reused after that.
    /// </summary>
    DispatcherQueueTimer? _noticeTimer;

    public ArtifactsPage()
    {
        // Every visit rebuilds the page from the store.
        NavigationCacheMode = NavigationCacheMode.Disabled;
        // Two rows: the auto-height bar, then the body that takes the rest.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Six bar columns: title, segments, a star spacer that pushes the rest right, then scope
        // (3), refresh (4) and search (5).
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { Text = "Artifacts", VerticalAlignment = VerticalAlignment.Center };
        PageBar.Title(title, "artifacts");
        _bar.Padding = PageBar.Padding(8, 8);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        _bar.Children.Add(title);
        Grid.SetColumn(_barSegments, 1);
        _bar.Children.Add(_barSegments);
        Grid.SetColumn(_scope, 3);
        AutomationProperties.SetAutomationId(_scope, "pages.scope");
        _bar.Children.Add(_scope);
        Grid.SetColumn(_search, 5);
        AutomationProperties.SetAutomationId(_search, "artifacts.search");
        // Search filters on every keystroke. Reload re-runs Matches over all records.
        _search.TextChanged += (_, _) => { if (_search.Text != _query) { _query = _search.Text; Reload(); } };
        _bar.Children.Add(_search);
        Grid.SetColumn(_refresh, 4);
        _refresh.Style = (Style)Application.Current.Resources["QuietButtonStyle"];
        ToolTipService.SetToolTip(_refresh, "Refresh");
        AutomationProperties.SetName(_refresh, "Refresh");
        AutomationProperties.SetAutomationId(_refresh, "artifacts.refresh");
        _refresh.Click += (_, _) => Pulled();
        _bar.Children.Add(_refresh);
        root.Children.Add(_bar);

        // Filter segments: the bar's centre when there is room, else a line above the grid.

        var body = new Grid();
        // The body has the list column and the pane column, whose widths ShowBeside and CloseFile
        // set.
        body.ColumnDefinitions.Add(_listColumn);
        body.ColumnDefinitions.Add(_paneColumn);
        Grid.SetRow(body, 1);
        // The scroller and the notice share one cell, so the notice overlays the bottom centre of
        // the list.
        var split = new Grid();
        _scroller.Content = _list;
        AutomationProperties.SetAutomationId(_scroller, "artifacts.list");
        split.Children.Add(_scroller);

        // Notices float over the list, which stays put.
        _notice.Background = Look.Brush("AcrylicInAppFillColorDefaultBrush");
        _notice.BorderBrush = Look.Brush("CardStrokeColorDefaultBrush");
        _notice.BorderThickness = new Thickness(1);
        split.Children.Add(_notice);
        body.Children.Add(split);

        Grid.SetColumn(_pane, 1);
        _pane.CloseRequested += CloseFile;
        body.Children.Add(_pane);
        root.Children.Add(body);
        Content = root;

        // Every change that moves the list's width re-measures the grid — a
        // no-op when nothing moved.
        _scroller.Loaded += (_, _) => QueueRelayout();
        _scroller.SizeChanged += (_, _) => QueueRelayout();
        // ViewportWidth can change without SizeChanged firing, so it is watched as well.
        _scroller.RegisterPropertyChangedCallback(ScrollViewer.ViewportWidthProperty, (_, _) => QueueRelayout());

        // Ctrl+F focuses search and Ctrl+R refreshes. Marking them Handled stops the keys from
        // going further, and hidden placement keeps the shortcuts out of tooltips.
        var filterKey = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        filterKey.Invoked += (_, e) => { e.Handled = true; _search.Focus(FocusState.Keyboard); };
        var refreshKey = new KeyboardAccelerator { Key = VirtualKey.R, Modifiers = VirtualKeyModifiers.Control };
        refreshKey.Invoked += (_, e) => { e.Handled = true; Pulled(); };
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(filterKey);
        KeyboardAccelerators.Add(refreshKey);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var client = AppState.Client;
        // With no client the list shows a placeholder and nothing is subscribed, so
        // OnNavigatedFrom has nothing to detach.
        if (client is null)
        {
            _list.Children.Clear();
            _list.Children.Add(Look.State("\uE91B", "Artifacts"));
            return;
        }
        _client = client;
        (_store, _previews) = ArtifactsHub.For(client);
        _filter = ArtifactsHub.Prefs(client.AccountId).Filter;
        _store.Changed += StoreChanged;
        _store.Notice += ShowNotice;
        _previews.Updated += PreviewUpdated;
        client.BotsChanged += BotsChanged;
        // The scope is applied before PageShown and the first Reload, so the first list is drawn
        // for the right bot.
        _store.SetScope(EffectiveScope());
        _previews.RetryTransient();
        _store.PageShown();
        UpdateScopeButton();
        Reload();
        ArtifactActions.Log($"page shown: {_store.Artifacts.Count} kept");
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        if (_store is not null) { _store.Changed -= StoreChanged; _store.Notice -= ShowNotice; }
        if (_previews is not null) _previews.Updated -= PreviewUpdated;
        // The client outlives this page, so each page that registers must
        // remove itself — otherwise every visit adds another handler.
        if (_client is not null) _client.BotsChanged -= BotsChanged;
        // Cancelling the download in flight and stopping the skeleton timer keep either of them
        // from driving work on a page that has been left.
        _opening?.Cancel();
        _skeletonTimer?.Stop();
    }

    /// <summary>
    /// An empty list when there is no client, so callers need no null check.
    /// </summary>
    IReadOnlyList<Taltedex.Core.Model.Bot> Bots => _client?.Bots ?? [];

    /// <summary>
    /// Keeps the saved scope when it is "all", when no bots are known, or when a bot has that name,
    /// and otherwise returns "all". For example, saved "notes" with bots [default, writer] gives
    /// "all", while saved "notes" with no bots listed stays "notes".
    /// </summary>
    string EffectiveScope()
    {
        if (_client is null) return "all";
        var saved = ArtifactsHub.Prefs(_client.AccountId).Scope;
        return saved == "all" || Bots.Count == 0 || Bots.Any(b => b.Name == saved) ? saved : "all";
    }

    /// <summary>
    /// An unknown profile shows as its raw name. "default" falls back to "Taltedex".
    /// </summary>
    string BotName(string profile) => Bots.FirstOrDefault(b => b.Name == profile)?.DisplayName ?? (profile == "default" ? "Taltedex" : profile);

    /// <summary>When the bots list changes (rename, add, remove), the scope is
    /// checked again and the scope picker repaints with the new names.</summary>
    void BotsChanged() => DispatcherQueue.TryEnqueue(() =>
    {
        // Re-runs EffectiveScope because a renamed or removed bot can leave the saved scope
        // pointing at nothing.
        if (_store is null) return;
        _store.SetScope(EffectiveScope());
        UpdateScopeButton();
        Reload();
    });

    /// <summary>Where this account's artifacts come from: every bot, or one.</summary>
    void UpdateScopeButton()
    {
        // No store means no client, so there is no scope to show.
        if (_store is null) return;
        var bots = Bots;
        // One bot is the normal case: there is nothing to choose and nothing to show.
        if (bots.Count < 2) { _scope.Visibility = Visibility.Collapsed; return; }
        _scope.Visibility = Visibility.Visible;

        var current = _store.Scope;
        // The button text is "All Bots" or the display name of the scoped bot.
        var shown = current == "all" ? "All Bots" : BotName(current);
        _scope.Content = shown;
        AutomationProperties.SetName(_scope, ArtifactPageWords.ShowingScope(shown));
        var menu = new MenuFlyout();
        menu.Items.Add(ScopeItem("All Bots", "all", current));
        menu.Items.Add(new MenuFlyoutSeparator());
        // The "default" bot is listed first, then the others in their original order.
        foreach (var bot in bots.Where(b => b.Name == "default").Concat(bots.Where(b => b.Name != "default")))
            menu.Items.Add(ScopeItem(bot.DisplayName, bot.Name, current));
        _scope.Flyout = menu;
    }

    RadioMenuFlyoutItem ScopeItem(string text, string value, string current)
    {
        // Items share one radio group, and the one matching the current scope starts checked. The
        // whole menu is rebuilt on each update, so names stay current.
        var item = new RadioMenuFlyoutItem { Text = text, GroupName = "scope", IsChecked = current == value };
        item.Click += (_, _) => PickScope(value);
        return item;
    }

    void PickScope(string value)
    {
        if (_store is null || _client is null) return;
        // The choice is saved to the account's prefs before it is applied, so the next visit's
        // EffectiveScope starts from it.
        ArtifactsHub.SavePrefs(_client.AccountId, ArtifactsHub.Prefs(_client.AccountId) with { Scope = value });
        _store.SetScope(value);
        _store.PageShown();
        UpdateScopeButton();
        _scroller.ChangeView(null, 0, null, true);   // a different list, back to the top
        Reload();
    }

    /// <summary>The filter segments.</summary>
    StackPanel Segments() =>
        Look.Segments(ArtifactPageWords.Segments,
            Array.IndexOf(ArtifactPageWords.SegmentKinds, _filter), PickSegment, "artifacts.filter");

    /// <summary>
    /// Index and filter both come from SegmentKinds, the same array Segments uses to pick the
    /// selected segment, so the two stay paired.
    /// </summary>
    void PickSegment(int index)
    {
        _filter = ArtifactPageWords.SegmentKinds[index];
        // A new filter starts again with a 100-file window.
        _fileLimit = 100;
        if (_client is not null) ArtifactsHub.SavePrefs(_client.AccountId, ArtifactsHub.Prefs(_client.AccountId) with { Filter = _filter });
        Reload();
    }

    /// <summary>
    /// True only when no file is open (pane column width 0) and the page is at least 660 wide. At
    /// 700 wide with a file open it is false, and the segments move into the list.
    /// </summary>
    bool SegmentsInBar => _paneColumn.Width.Value == 0 && ActualWidth >= BarFilterLeast;

    /// <summary>Coalesced: several changes in a row reload once.</summary>
    void StoreChanged()
    {
        // Any later call before the queued Reload runs returns here, so a burst of changes
        // rebuilds once.
        if (_reloadPending) return;
        _reloadPending = true;
        DispatcherQueue.TryEnqueue(() => { _reloadPending = false; Reload(); });
    }

    bool Matches(ArtifactRecord record)
    {
        // The trimmed query is one substring, matched case-insensitively in the current culture
        // against label, value and session title. "weekly report" matches only where that exact
        // phrase appears, and an empty query matches everything.
        var words = _query.Trim();
        if (words.Length == 0) return true;
        return new[] { record.Label, record.Value, record.SessionTitle }
            .Any(s => s.Contains(words, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Columns and widths for the current list width; the math lives in
    /// Core's ArtifactGridLayout.Fit. With a file open, the list column's fixed
    /// width is what counts.</summary>
    ArtifactGridLayout MeasureGrid() =>
        ArtifactGridLayout.Fit(_scroller.ActualWidth, _scroller.ViewportWidth,
            _listColumn.Width.IsAbsolute ? _listColumn.Width.Value : null);

    /// <summary>One per frame at most. When the filter moves between the bar and
    /// the line above, the list is rebuilt; otherwise the drawn grids only take
    /// the new columns, and nothing happens when the measure didn't move.</summary>
    void QueueRelayout()
    {
        if (_relayoutPending) return;
        // TryEnqueue's result is stored, so if queuing fails the flag stays false and the next
        // change can try again.
        _relayoutPending = DispatcherQueue.TryEnqueue(() =>
        {
            _relayoutPending = false;
            // Skipped until the scroller is loaded, since its widths mean nothing before that. Its
            // Loaded handler queues a relayout anyway.
            if (!_scroller.IsLoaded) return;
            // Moving the segments changes which elements the list holds, so that takes a full
            // Reload rather than a re-place.
            if (SegmentsInBar != _segmentsWereInBar) { Reload(); return; }
            var layout = MeasureGrid();
            // An unchanged measure leaves every grid untouched.
            if (layout == _drawnGrid) return;
            _drawnGrid = layout;
            foreach (var (grid, images) in _grids) PlaceGrid(grid, images); // a layout pass, never a rebuild
        });
    }

    /// <summary>Gives a grid the drawn columns; a grid with no width is hidden.
    /// Image tiles stay square.</summary>
    void PlaceGrid(Grid grid, bool images)
    {
        // The layout gives a column count and a cell width separately for image grids and card
        // grids.
        var (cols, width) = images ? _drawnGrid.Images : _drawnGrid.Cards;
        grid.Visibility = width > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A hidden grid keeps its old rows and columns until it gets a width again.
        if (width == 0) return;
        // Never more columns than cells, so two cards in a four-column layout get two columns and
        // the left-aligned grid stays narrow.
        var count = Math.Min(cols, grid.Children.Count);
        // Rows and cell positions are rebuilt only when the column count changes. Otherwise only
        // the widths below are updated.
        if (grid.ColumnDefinitions.Count != count)
        {
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var c = 0; c < count; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (var i = 0; i < grid.Children.Count; i++)
            {
                // A row starts at each multiple of cols. With 7 cells and 3 columns, rows start at
                // cells 0, 3 and 6, and cell 5 sits at row 1, column 2.
                if (i % cols == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var cell = (FrameworkElement)grid.Children[i];
                Grid.SetRow(cell, i / cols);
                Grid.SetColumn(cell, i % cols);
            }
        }
        // Every column gets the same absolute width from the layout.
        var column = new GridLength(width);
        foreach (var cd in grid.ColumnDefinitions) cd.Width = column;
        if (images) foreach (var rd in grid.RowDefinitions) rd.Height = column;   // tiles stay square
        // Card rows stay content-sized.
    }

    void Reload()
    {
        // Does nothing until navigation has supplied a store and previews.
        if (_store is null || _previews is null) return;
        // A local copy, so the Try Again and Copy Details actions keep this store.
        var store = _store;
        // Measured fresh, so the new grids and later QueueRelayout calls compare against the same
        // layout.
        _drawnGrid = MeasureGrid();
        _grids.Clear();
        var filterInBar = SegmentsInBar;
        _segmentsWereInBar = filterInBar;
        _barSegments.Content = filterInBar ? Segments() : null;
        _records.Clear();
        // Built from every artifact, not only matched ones, so PreviewUpdated can find any record
        // the store listed.
        foreach (var record in store.Artifacts) _records.TryAdd(record.Id, record);
        _tiles.Clear();
        _list.Children.Clear();
        // On a narrow page or with a file open, the segments head the list instead of sitting in
        // the bar.
        if (!filterInBar)
            _list.Children.Add(new Border { Child = Segments(), Margin = new Thickness(0, 4, 0, 10), HorizontalAlignment = HorizontalAlignment.Left });

        // Search applies first. Matched records are then split by whether their id is in
        // store.Unavailable.
        var matched = store.Artifacts.Where(Matches).ToList();
        var unavailable = matched.Where(r => store.Unavailable.Contains(r.Id)).ToList();
        var kept = matched.Where(r => !store.Unavailable.Contains(r.Id)).ToList();
        // Tiny images are left out of the catalogue.
        var images = kept.Where(r => r.Kind == ArtifactKind.Image && !_previews.IsTiny(r)).ToList();
        // Files are the non-image kinds, narrowed to _filter when one is set. With the Image
        // filter this list is never drawn.
        var files = kept.Where(r => r.Kind is not ArtifactKind.Image && (_filter == null || r.Kind == _filter)).ToList();
        var shown = 0;
        // Images show with no filter, as the first 24 under a heading plus a show-all button when
        // there are more. With the Image filter they all show, with no heading.
        if (_filter is null or ArtifactKind.Image)
        {
            // With 30 matched images and no filter, 24 tiles and ShowAllImages(30) are drawn. With
            // the Image filter, all 30 tiles are drawn.
            var visible = _filter.HasValue ? images : images.Take(24).ToList();
            _visibleImages = images;
            if (visible.Count > 0)
            {
                if (_filter is null) _list.Children.Add(Head("Images", images.Count));
                _list.Children.Add(ArtifactGrid(visible, images: true));
            }
            if (_filter is null && images.Count > 24) _list.Children.Add(ShowAllImages(images.Count));
            // Counts every matched image, not just the ones drawn, so the Empty view depends on
            // what matched.
            shown += images.Count;
        }
        else _visibleImages = [];
        // Files, grouped by when they were sent: Today, Yesterday, a weekday, then a date.
        if (_filter is not ArtifactKind.Image)
        {
            // Only the first _fileLimit files are grouped. Each pair from DaysOf becomes a heading
            // and a card grid.
            foreach (var (day, dayRecords) in ArtifactListWords.DaysOf(files.Take(_fileLimit).ToList()))
            {
                _list.Children.Add(Head(day, dayRecords.Count));
                _list.Children.Add(ArtifactGrid(dayRecords, images: false));
            }
            // LoadMore appears only when more files matched than the window holds.
            if (files.Count > _fileLimit) _list.Children.Add(LoadMore());
            shown += files.Count;
        }
        // Unavailable records follow the same kind filter. With the Image filter, only unavailable
        // images are counted and listed.
        var unavailableKind = unavailable.Where(r => _filter is null || r.Kind == _filter).ToList();
        if (unavailableKind.Count > 0)
        {
            _list.Children.Add(UnavailableHead(unavailableKind.Count));
            // Unavailable cards go straight into the list rather than into a grid.
            if (_unavailableOpen) foreach (var r in unavailableKind) _list.Children.Add(Card(r, missing: true));
        }
        // The view comes from load state, item count, refresh state and error. Every view other
        // than List counts as bare.
        var view = ArtifactIndex.View(store.Loaded, shown + unavailableKind.Count, store.Refreshing, store.LoadError);
        var bare = view != ArtifactsView.List;
        switch (view)
        {
            case ArtifactsView.Loading:
                // Placeholder bars appear only after the timer has fired. Before that, Loading
                // adds nothing, so a quick load never flashes placeholders.
                if (_skeletonShown) for (var i = 0; i < 8; i++) _list.Children.Add(Skeleton());
                else ScheduleSkeleton();
                break;
            case ArtifactsView.Error:
                // Try Again forces a refresh of this store. Copy Details copies the title and the
                // reason together.
                var reason = store.LoadError ?? "";
                _list.Children.Add(Look.State("\uE7BA", "Couldn’t Load Artifacts", reason, ("Try Again", () => store.RefreshAsync(true)), ("Copy Details", () => ArtifactActions.Copy("Couldn’t Load Artifacts\n" + reason))));
                break;
            case ArtifactsView.Empty:
                // The wording comes from the filter, the scoped bot's name (none for all bots) and
                // the query. A different glyph marks a search with no hits.
                var scopeName = store.Scope == "all" ? null : BotName(store.Scope);
                var (stateTitle, stateDetail) = ArtifactListWords.Empty(_filter, scopeName, _query);
                var empty = Look.State(_query.Trim().Length == 0 ? "\uE91B" : "\uE721", stateTitle, stateDetail);
                empty.Margin = new Thickness(24, 80, 24, 24);
                _list.Children.Add(empty);
                break;
        }
        // The skeleton waits 1.5s before showing: a fast first page repaints once, with content.
        if (view != ArtifactsView.Loading) { _skeletonShown = false; _skeletonTimer?.Stop(); }
        // When there is nothing to narrow (no content, no query, no filter, all bots), search and
        // scope are hidden. A query or filter keeps search visible so it can be cleared.
        var nothingToSearch = bare && _query.Trim().Length == 0 && _filter is null && store.Scope == "all";
        _search.Visibility = nothingToSearch ? Visibility.Collapsed : Visibility.Visible;
        if (nothingToSearch) _scope.Visibility = Visibility.Collapsed;
        else UpdateScopeButton();
    }

    /// <summary>Placeholder bars appear only if loading lasts longer than 1.5s.</summary>
    void ScheduleSkeleton()
    {
        if (_skeletonTimer is { IsRunning: true }) return;   // already scheduled
        // The timer is created once. Tick is removed before it is added, so scheduling again never
        // stacks handlers.
        _skeletonTimer ??= DispatcherQueue.CreateTimer();
        _skeletonTimer.Interval = TimeSpan.FromSeconds(1.5);
        _skeletonTimer.IsRepeating = false;
        _skeletonTimer.Tick -= SkeletonTick;
        _skeletonTimer.Tick += SkeletonTick;
        _skeletonTimer.Start();
    }
    void SkeletonTick(DispatcherQueueTimer timer, object _)
    {
        // The handler detaches itself, and ScheduleSkeleton attaches it again next time.
        timer.Tick -= SkeletonTick;
        _skeletonShown = true;
        // If loading is still under way, this Reload now adds the skeleton bars.
        Reload();
    }

    static Border Skeleton() =>
        new() { Height = 64, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 0, Gap), MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Left, Width = 360,
            Background = Look.Brush("ControlAltFillColorSecondaryBrush") };

    static TextBlock Head(string name, int count)
    {
        // The heading reads as the name in semibold followed by the count in a dimmer run.
        var head = new TextBlock { FontSize = 14, Margin = new Thickness(0, 14, 0, 8) };
        head.Inlines.Add(new Run { Text = name, FontWeight = FontWeights.SemiBold, Foreground = Look.Brush("TextFillColorSecondaryBrush") });
        head.Inlines.Add(new Run { Text = $" {count}", Foreground = Look.Brush("TextFillColorTertiaryBrush") });
        AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level2);
        // Screen readers hear the two parts joined, for example "Images, 30".
        AutomationProperties.SetName(head, $"{name}, {count}");
        return head;
    }

    /// <summary>Cards or tiles in a grid laid out by PlaceGrid. Rebuilt here;
    /// QueueRelayout only repositions these grids.</summary>
    Grid ArtifactGrid(List<ArtifactRecord> records, bool images)
    {
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left, ColumnSpacing = Gap, RowSpacing = Gap };
        foreach (var record in records) grid.Children.Add(images ? Tile(record) : Card(record, missing: false));
        PlaceGrid(grid, images);
        // Registered so that QueueRelayout can re-place the grid without rebuilding it.
        _grids.Add((grid, images));
        return grid;
    }

    /// <summary>An image tile. The preview is requested at the tile's drawn size.
    /// The whole tile is one hit area, with the file name announced on it.</summary>
    Button Tile(ArtifactRecord record)
    {
        // Captured for the size handler below.
        var previews = _previews!;
        var face = new Border { CornerRadius = new CornerRadius(10) };
        // Indexed by id. If a record appears twice, the last face built is the one PreviewUpdated
        // repaints.
        _tiles[record.Id] = face;
        Paint(face, record);
        face.SizeChanged += (_, e) =>
        {
            // The preview is requested at the tile's pixel width, at least 1. A 120-DIP tile at
            // scale 1.5 asks for 180 px.
            if (e.NewSize.Width > 0) previews.Request(record, Math.Max(1, (int)(e.NewSize.Width * (XamlRoot?.RasterizationScale ?? 1))));
        };

        var tile = new Button
        {
            Content = face,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            MinWidth = 0, MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        // A failed preview with Hosted set changes how the tile is announced.
        var failed = previews.StateOf(record) as ArtifactPreviews.Failed;
        AutomationProperties.SetName(tile, ArtifactPageWords.TileSpoken(record, failed is { Hosted: true }));
        AutomationProperties.SetAutomationId(tile, "artifact-tile-" + record.Label);
        // A click opens the zoomed image viewer, and a right-click opens the same actions as a
        // card.
        tile.Click += (_, _) => OpenImage(record);
        tile.ContextFlyout = Menu(record, false);
        return tile;
    }

    /// <summary>Paints a tile: the preview once shown, a glyph when it failed, else a plain fill.</summary>
    void Paint(Border face, ArtifactRecord record)
    {
        // The child is cleared first, so a tile that moves from Failed to Shown loses its glyph.
        face.Child = null;
        switch (_previews!.StateOf(record))
        {
            case ArtifactPreviews.Shown shown:
                face.Background = new ImageBrush { ImageSource = shown.Image, Stretch = Stretch.UniformToFill };
                break;
            case ArtifactPreviews.Failed failed:
                face.Background = Look.Brush("ControlAltFillColorSecondaryBrush");
                face.Child = new FontIcon { Glyph = failed.Hosted ? "\uE774" : "\uE783", FontSize = 22, Foreground = Look.Brush("TextFillColorTertiaryBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                break;
            default:
                face.Background = Look.Brush("ControlAltFillColorSecondaryBrush");
                break;
        }
    }

    /// <summary>When a preview resolves, its tile repaints. A missing image is
    /// marked unavailable instead.</summary>
    void PreviewUpdated(string id)
    {
        // Ids missing from _records, meaning not in the store's list at the last Reload, are
        // ignored.
        if (_store is null || _previews is null || !_records.TryGetValue(id, out var record)) return;
        // Only images are moved to Unavailable this way, and the tile is not repainted.
        if (_previews.StateOf(record) is ArtifactPreviews.Failed { Missing: true } && record.Kind == ArtifactKind.Image) { _store.MarkUnavailable(id); return; }
        // A preview that turns out tiny takes the image out of the grid:
        // a rebuild, not a repaint.
        if (_previews.IsTiny(record)) { StoreChanged(); return; }
        // Otherwise only the one tile repaints, and the rest of the list stays as drawn.
        if (_tiles.TryGetValue(id, out var face)) Paint(face, record);
    }

    Button ShowAllImages(int count)
    {
        // This local Inset shadows the class constant. The button is shifted left by 8.
        const double Inset = 8;
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Margin = new Thickness(-Inset, 8, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    new TextBlock { Text = ArtifactPageWords.ShowAllImages(count), Foreground = Look.Brush("AccentTextFillColorPrimaryBrush") },
                    new FontIcon { Glyph = "\uE76C", FontSize = 11, Foreground = Look.Brush("TextFillColorTertiaryBrush") },
                },
            },
        };
        AutomationProperties.SetAutomationId(button, "artifacts.show-all-images");
        // Switches to the Image filter and scrolls to the top. Prefs are not written here, unlike
        // PickSegment.
        button.Click += (_, _) => { _filter = ArtifactKind.Image; _scroller.ChangeView(null, 0, null, true); Reload(); };
        return button;
    }

    /// <summary>A file's icon stands for its kind; cards are what the by-day groups show.</summary>
    Grid Card(ArtifactRecord record, bool missing)
    {
        // The row being opened shows a progress ring instead of its kind glyph. Missing images get
        // their own glyph.
        var chrome = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
            Background = Look.Brush("ControlAltFillColorSecondaryBrush"),
            Child = _openingRow == record.Id
                ? new ProgressRing { IsActive = true, Width = 18, Height = 18 }
                : new FontIcon
                {
                    Glyph = missing && record.Kind == ArtifactKind.Image ? "\uE783" : ArtifactActions.Glyph(ArtifactPageWords.Glyph(record)), FontSize = 17,
                    Foreground = Look.Brush(missing ? "TextFillColorTertiaryBrush" : "AccentTextFillColorPrimaryBrush"),
                },
        };
        // An empty label falls back to the record's value.
        var name = new TextBlock { Text = record.Label.Length == 0 ? record.Value : record.Label, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Foreground = Look.Brush(missing ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush") };
        // Parts splits the subtitle into chat and time for the swap below. Subtitle is the full
        // line shown first.
        var (chat, when) = ArtifactListWords.Parts(record.SessionTitle, record.Timestamp);
        var subtitle = ArtifactListWords.Subtitle(record.SessionTitle, record.Timestamp);
        var second = new TextBlock { Text = subtitle, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Foreground = Look.Brush("TextFillColorSecondaryBrush") };
        // When the subtitle is cut short, the hour goes first.
        second.SizeChanged += (_, _) =>
        {
            // Swaps at most once. Afterwards Text no longer equals subtitle, so later size changes
            // leave it alone. Both parts must be non-empty.
            if (second.IsTextTrimmed && chat.Length > 0 && second.Text == subtitle && when.Length > 0) second.Text = when + " · " + chat;
        };
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = { name } };
        if (subtitle.Length > 0) text.Children.Add(second);

        var body = new Grid { ColumnSpacing = Gap };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(chrome);
        Grid.SetColumn(text, 1);
        body.Children.Add(text);
        // The repeat badge goes in the third column, using the spoken form for screen readers when
        // one is given.
        if (record.RepeatBadge is { } badge)
        {
            var repeats = new TextBlock { Text = badge, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = Look.Brush("TextFillColorSecondaryBrush") };
            AutomationProperties.SetName(repeats, record.RepeatSpoken ?? badge);
            AutomationProperties.SetAutomationId(repeats, "artifact-repeats");
            Grid.SetColumn(repeats, 2);
            body.Children.Add(repeats);
        }

        // Pad covers the ⋯ button's width so the label never runs beneath it.
        var open = new Button { Content = body, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 10, 48, 10), MinHeight = 64,
            CornerRadius = new CornerRadius(10),
            Background = missing ? new SolidColorBrush(Microsoft.UI.Colors.Transparent) : Look.Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = missing ? new SolidColorBrush(Microsoft.UI.Colors.Transparent) : Look.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1) };
        // The open file's row gets the system accent at alpha 48 of 255. Missing cards are never
        // marked.
        if (!missing && _markedId == record.Id)
        {
            var accent = (Windows.UI.Color)Application.Current.Resources["SystemAccentColor"];
            open.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(48, accent.R, accent.G, accent.B));
        }
        // The spoken name joins label, subtitle and repeat wording, skipping empty parts.
        AutomationProperties.SetName(open, string.Join(", ", new[] { record.Label, subtitle, record.RepeatSpoken ?? "" }.Where(s => s.Length > 0)));
        AutomationProperties.SetAutomationId(open, "artifact-row-" + record.Label);
        if (!missing && _markedId == record.Id) AutomationProperties.SetItemStatus(open, "open");
        open.Click += (_, _) => Open(record);
        open.ContextFlyout = Menu(record, missing);

        // The ⋯ button sits over the card's right edge.
        var overflow = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
            Width = 36, Height = 36, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0), Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Flyout = Menu(record, missing),
        };
        AutomationProperties.SetName(overflow, $"Actions for {record.Label}");

        // Unavailable cards sit outside any grid, so they get their own 420 width cap and bottom
        // spacing.
        var grid = new Grid { Margin = missing ? new Thickness(0, 0, 0, 4) : new Thickness(0) };
        if (missing) grid.MaxWidth = 420;
        grid.Children.Add(open);
        // Added after the card, so it draws on top and takes clicks at the card's right edge.
        grid.Children.Add(overflow);
        return grid;
    }

    Button LoadMore()
    {
        // The button shows only a spinner. It widens the window by 100 on a click, or when
        // scrolled within 40 px of view.
        var spinner = new ProgressRing { IsActive = true, Width = 22, Height = 22 };
        var button = new Button { Content = spinner, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, Gap, 0, 0), Style = (Style)Application.Current.Resources["QuietButtonStyle"] };
        void grow()
        {
            _fileLimit += 100;
            Reload();
        }
        AutomationProperties.SetName(button, "Show More");
        button.Click += (_, _) => grow();
        var queued = false;
        button.EffectiveViewportChanged += (_, e) =>
        {
            // queued stops repeated viewport events from queuing more than one grow. grow's Reload
            // replaces this button, so with 250 files the window goes from 100 to 200 to 300, and
            // at 300 no button is drawn.
            if (e.BringIntoViewDistanceY < 40 && button.IsLoaded && !queued) queued = DispatcherQueue.TryEnqueue(grow);
        };
        return button;
    }

    Button UnavailableHead(int count)
    {
        var label = new TextBlock { FontSize = 14 };
        label.Inlines.Add(new Run { Text = "Unavailable", FontWeight = FontWeights.SemiBold, Foreground = Look.Brush("TextFillColorSecondaryBrush") });
        // The glyph run flips with _unavailableOpen, and the count run shows only while the
        // section is collapsed.
        label.Inlines.Add(new Run { Text = _unavailableOpen ? "  \uE70D" : "  \uE76C", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 10, Foreground = Look.Brush("TextFillColorTertiaryBrush") });
        if (!_unavailableOpen) label.Inlines.Add(new Run { Text = $"  {count}", Foreground = Look.Brush("TextFillColorTertiaryBrush") });
        var button = new Button { Content = label, Style = (Style)Application.Current.Resources["QuietButtonStyle"], Margin = new Thickness(-8, 14, 0, 6) };
        AutomationProperties.SetName(button, ArtifactPageWords.UnavailableSpoken(count));
        AutomationProperties.SetAutomationId(button, "artifacts.unavailable");
        AutomationProperties.SetItemStatus(button, _unavailableOpen ? "open" : "closed");
        // Toggles the section, then Reload redraws the head with its new state.
        button.Click += (_, _) => { _unavailableOpen = !_unavailableOpen; Reload(); };
        return button;
    }

    MenuFlyout Menu(ArtifactRecord record, bool missing)
    {
        var menu = new MenuFlyout();
        // A disabled first item shows the repeat wording when there is any.
        if (record.RepeatSpoken is { } repeated)
            menu.Items.Add(new MenuFlyoutItem { Text = repeated, IsEnabled = false });
        // Adds the entry to the menu and returns it, so callers can style it further.
        MenuFlyoutItem item(string text, string glyph, Action act)
        {
            var entry = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
            entry.Click += (_, _) => act();
            menu.Items.Add(entry);
            return entry;
        }
        // HTML openings get a different icon on Open.
        var isPage = ArtifactFiles.Opening(record).Kind == ArtifactOpeningKind.Html;
        item("Open", isPage ? "\uE774" : "\uE8A7", () => Open(record));
        item("Show in Chat", "\uE8BD", () => ArtifactActions.ShowInChat(record));
        // Share and Save As are offered only for available records, and Save As only for gateway
        // files that aren't links.
        if (!missing)
        {
            item("Share…", "\uE72D", () => Share(record));
            if (record.Kind != ArtifactKind.Link && ArtifactFiles.IsGatewayFile(record))
                item("Save As…", "\uE74E", () => SaveAs(record));
        }
        // Copy always copies record.Value. Only the label depends on the kind.
        item(ArtifactPageWords.CopyAction(record.Kind), "\uE8C8", () => { ArtifactActions.Copy(record.Value); ShowNotice("Copied", TimeSpan.FromSeconds(1.5)); });
        menu.Items.Add(new MenuFlyoutSeparator());
        // Remove comes last, after a separator, in the critical colour.
        var remove = item("Remove", "\uE74D", () => RemoveAsync(record));
        remove.Foreground = Look.Brush("SystemFillColorCriticalBrush");
        AutomationProperties.SetAutomationId(remove, "artifact.remove");
        return menu;
    }

    async Task RemoveAsync(ArtifactRecord record)
    {
        // Nothing happens unless the user confirms.
        if (_store is null || !await ArtifactActions.ConfirmRemoveAsync(XamlRoot, record)) return;
        _store.Hidden.Hide(record);
        // If this record's file is open it closes first, and CloseFile reloads too.
        if (_markedId == record.Id) CloseFile();
        ArtifactActions.Log($"artifact removed ({ArtifactKinds.Raw(record.Kind)})");
        ShowNotice("Removed", TimeSpan.FromSeconds(1.5));
        Reload();
    }

    /// <summary>Where this account's downloaded files land.</summary>
    string FilesRoot => Path.Combine(ArtifactsHub.CacheRoot(_client!.AccountId), "files");

    /// <summary>Opens the picture zoomed, in whatever list of pictures is on screen.</summary>
    void OpenImage(ArtifactRecord record)
    {
        if (_previews is null) return;
        // The viewer pages through every matched image when the record is among them, not just the
        // 24 drawn. Otherwise, as for an image opened from a card, it shows only this one.
        List<ArtifactRecord> set = _visibleImages.Count > 0 && _visibleImages.Contains(record) ? _visibleImages : [record];
        ArtifactImageWindow.Show(set, set.IndexOf(record), _previews);
    }

    void Open(ArtifactRecord record)
    {
        if (_store is null) return;
        // The opening kind decides the route: links leave the app, images go to the viewer, and
        // everything else downloads first.
        var opening = ArtifactFiles.Opening(record);
        // Web links go to the default app.
        if (opening.Kind == ArtifactOpeningKind.Link) { ArtifactActions.OpenOutside(record.Value); return; }
        if (opening.Kind == ArtifactOpeningKind.Image) { OpenImage(record); return; }
        // Store and source are captured before any await, so the work uses the store that was
        // current at the click.
        var store = _store;
        var source = store.Source;
        var file = ArtifactFiles.PreviewPath(FilesRoot, record);
        StartOpening(record, "Open", async ct =>
        {
            // Downloads into the account's files folder, then clears any unavailable mark the
            // record had.
            await source.DownloadAsync(record, file, ct);
            store.MarkAvailable(record.Id);
            // A text file opens beside the list only if OpensAsText accepts its downloaded size.
            // Otherwise it falls through to a separate window in the last branch.
            if (opening.Kind == ArtifactOpeningKind.Text &&
                ArtifactFiles.OpensAsText(opening, new FileInfo(file).Length))
            {
                // The reader loads through ReadText when it needs the text, ignoring the token it
                // is given.
                var reader = new ArtifactTextView(opening.Markdown, _ => ReadText(file))
                {
                    Title = record.Label,
                    Record = record,
                    ShareFile = () => Task.FromResult(file),
                    OpenElsewhere = () => ArtifactActions.OpenInDefaultAppAsync(file, record.Label),
                };
                // Markdown readers can follow links to other notes.
                if (opening.Markdown) WireLinkedNotes(reader, record);
                ShowBeside(reader, record);
            }
            else if (opening.Kind == ArtifactOpeningKind.Html)
            {
                // Only a capped prefix of the page becomes text.
                var bytes = await File.ReadAllBytesAsync(file, ct);
                // At most 2 MiB (2,097,152 bytes) is decoded as UTF-8. A multi-byte character cut
                // at that boundary decodes to a replacement character.
                var prefix = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 2 * 1024 * 1024));
                var viewFile = file;
                // When PreviewHtml returns bytes, the view and the window load a written copy.
                // Share still hands out the original download.
                var copy = ArtifactFiles.PreviewHtml(bytes);
                if (copy is not null)
                {
                    viewFile = ArtifactFiles.PreviewCopyPath(file);
                    await File.WriteAllBytesAsync(viewFile, copy, ct);
                }
                var web = new ArtifactHtmlView(viewFile, prefix) { Title = record.Label, Record = record, ShareFile = () => Task.FromResult(file) };
                web.OpenInWindow = () => ArtifactFileWindow.Show(viewFile, record.Label, ArtifactOpeningKind.Html);
                ShowBeside(web, record);
            }
            else ArtifactFileWindow.Show(file, record.Label, opening.Kind);
        });
    }

    static async Task<string> ReadText(string file)
    {
        var data = await File.ReadAllBytesAsync(file);
        // Strict UTF-8 throws on invalid bytes, so binary data surfaces as an
        // ArtifactReadException with a readable message.
        try { return new UTF8Encoding(false, true).GetString(data); }
        catch (DecoderFallbackException) { throw new ArtifactReadException("This file isn’t plain text."); }
    }

    void ShowBeside(ArtifactViewer viewer, ArtifactRecord record)
    {
        // Marks the row, then narrows the list to 400 so the pane gets the rest.
        _markedId = record.Id;
        _pane.Visibility = Visibility.Visible;
        // The list narrows so the file gets the room.
        _listColumn.Width = new GridLength(NarrowList);
        _paneColumn.Width = new GridLength(1, GridUnitType.Star);
        _pane.Show(viewer);
        // Reload highlights the marked row, refits the grids to the narrow column, and moves the
        // segments into the list because SegmentsInBar is now false.
        Reload();
    }

    void CloseFile()
    {
        // Restores the star width for the list and zero for the pane. Reload moves the segments
        // back to the bar when the page is wide enough.
        _pane.Clear();
        _pane.Visibility = Visibility.Collapsed;
        _markedId = null;
        _listColumn.Width = new GridLength(1, GridUnitType.Star);
        _paneColumn.Width = new GridLength(0);
        Reload();
    }

    void Share(ArtifactRecord record)
    {
        // Non-gateway records are shared as a link to their value. Gateway files are downloaded
        // first.
        if (!ArtifactFiles.IsGatewayFile(record)) { ArtifactActions.ShareLink(record.Value); return; }
        FetchThen(record, "Share", file => ArtifactActions.ShareFileAsync(file, record.Label));
    }

    void SaveAs(ArtifactRecord record) =>
        FetchThen(record, "Save", async file =>
        {
            // The Saved notice shows only when SaveAsAsync returns true.
            if (await ArtifactActions.SaveAsAsync(file, record.Label)) ShowNotice("Saved", TimeSpan.FromSeconds(1.5));
        });

    /// <summary>Downloads the file, then hands it on.</summary>
    void FetchThen(ArtifactRecord record, string verb, Func<string, Task> deliver)
    {
        if (_store is null) return;
        var store = _store;
        // PreviewPath is called with the same arguments as in Open, so Open, Share and Save As use
        // one file location per record.
        var file = ArtifactFiles.PreviewPath(FilesRoot, record);
        StartOpening(record, verb, async ct =>
        {
            await store.Source.DownloadAsync(record, file, ct);
            store.MarkAvailable(record.Id);
            await deliver(file);
        });
    }

    /// <summary>Runs the work with the row marked as opening. If it is still
    /// running after half a second, a cancellable downloading notice appears;
    /// only the notice it raised is cleared.</summary>
    void StartOpening(ArtifactRecord record, string verb, Func<CancellationToken, Task> work)
    {
        // A new call cancels the previous work. That work's run then returns quietly, leaving the
        // clearing to this call.
        _opening?.Cancel();
        var cts = new CancellationTokenSource();
        _opening = cts;
        _openingRow = record.Id;
        // Reload draws the ring on this row.
        Reload();

        // Each call gets its own half-second timer.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(0.5);
        timer.IsRepeating = false;
        timer.Tick += (t, _) =>
        {
            t.Stop();
            // The notice shows only if this row is still opening and has not been cancelled. It
            // stays for up to 60 s and offers Cancel.
            if (_openingRow == record.Id && !cts.IsCancellationRequested)
                ShowNotice(ArtifactPageWords.Downloading(record.Label), TimeSpan.FromSeconds(60), ("Cancel", () => { cts.Cancel(); ClearOpening(); }));
        };
        timer.Start();

        // Stops the timer, and returns if another row has taken over, so it never clears that
        // row's ring or notice.
        void ClearOpening()
        {
            timer.Stop();
            if (_openingRow != record.Id) return;
            _openingRow = null;
            HideNotice();
            Reload();
        }

        async Task run()
        {
            try
            {
                await work(cts.Token);
                if (!cts.IsCancellationRequested) ClearOpening();
            }
            catch (Exception ex)
            {
                // Cancelled work ends silently, with no alert and no clearing, because Cancel or
                // the newer StartOpening has already done that.
                if (cts.IsCancellationRequested) return;
                ClearOpening();
                // A missing file moves the record to Unavailable. The log records only the
                // exception's type name.
                if (ArtifactFiles.IsMissing(ex)) _store?.MarkUnavailable(record.Id);
                ArtifactActions.Log($"{verb.ToLowerInvariant()} failed: {ex.GetType().Name}");
                await ArtifactActions.AlertAsync(XamlRoot, ArtifactPageWords.CouldntDo(verb, record.Label), ArtifactFiles.FailureText(ex, false));
            }
        }
        // Not awaited. run catches every exception itself.
        _ = run();
    }

    void WireLinkedNotes(ArtifactTextView viewer, ArtifactRecord record)
    {
        viewer.LinkOpener = (target, fragment) =>
        {
            // The link target is turned into a path relative to the note's own value. An empty
            // path is ignored.
            var path = ArtifactLinks.LinkedNotePath(record.Value, target);
            if (path.Length == 0) return;
            // A link to the same note only scrolls to its fragment.
            if (path == record.Value)
            {
                if (fragment is not null) viewer.ScrollTo(fragment);
                return;
            }
            OpenLinked(path, fragment, record);
        };
    }

    /// <summary>Opens a note linked from another: documents are pushed onto the
    /// pane and download when shown; anything else opens in its own window.</summary>
    void OpenLinked(string path, string? fragment, ArtifactRecord @base)
    {
        if (_store is null) return;
        var source = _store.Source;
        var name = ArtifactLinks.Name(path);
        // A new record copied from the linking one, with the path as value, the file name as
        // label, kind File and one repeat, so it opens like a sent file.
        var record = @base with
        {
            Value = path, Label = name,
            Kind = ArtifactKind.File, Repeats = 1,
        };
        var opening = ArtifactFiles.Opening(record);
        var file = ArtifactFiles.PreviewPath(FilesRoot, record);

        // Anything that is not text goes to OpenElsewhereAsync, which catches its own failures.
        if (opening.Kind != ArtifactOpeningKind.Text)
        {
            _ = OpenElsewhereAsync(record, opening, file);
            return;
        }
        // Set right after the download and before the size check, so Share and Open Elsewhere skip
        // a second download even for a note too large to show.
        var downloaded = false;
        var viewer = new ArtifactTextView(opening.Markdown, async ct =>
        {
            await source.DownloadAsync(record, file, ct);
            downloaded = true;
            // The same 2 MiB cap (2,097,152 bytes) used for HTML text.
            if (new FileInfo(file).Length > 2 * 1024 * 1024)
                throw new ArtifactReadException(ArtifactFiles.TooLargeText);
            return await ReadText(file);
        })
        {
            Title = name,
            Record = record,
            LoadingText = ArtifactPageWords.Loading(name),
            FailureTitle = ArtifactPageWords.CouldntOpenHere(name),
            PendingFragment = fragment,
        };
        // These downloads use CancellationToken.None, so they are not tied to the pane's lifetime.
        viewer.ShareFile = async () => { if (!downloaded) await source.DownloadAsync(record, file, CancellationToken.None); return file; };
        viewer.OpenElsewhere = async () => { if (!downloaded) await source.DownloadAsync(record, file, CancellationToken.None); await ArtifactActions.OpenInDefaultAppAsync(file, name); };
        if (opening.Markdown) WireLinkedNotes(viewer, record);
        _pane.Push(viewer);
    }

    async Task OpenElsewhereAsync(ArtifactRecord record, ArtifactOpening opening, string file)
    {
        try
        {
            // Pictures open in the image viewer.
            if (opening.Kind == ArtifactOpeningKind.Image) { ArtifactImageWindow.Show([record], 0, _previews); return; }
            // Reached only from OpenLinked after its _store null check.
            await _store!.Source.DownloadAsync(record, file, CancellationToken.None);
            ArtifactFileWindow.Show(file, record.Label, opening.Kind);
        }
        catch (Exception ex) { await ArtifactActions.AlertAsync(XamlRoot, ArtifactPageWords.CouldntOpenHere(record.Label), ArtifactFiles.FailureText(ex, false)); }
    }

    /// <summary>
    /// The IKeyRefreshing entry point, which does the same as the Refresh button and Ctrl+R.
    /// </summary>
    public void KeyRefresh() => Pulled();
    void Pulled()
    {
        if (_store is null) return;
        _previews?.ClearFailures();              // a Refresh retries previews that failed
        // Forces a refresh without awaiting it.
        _store.RefreshAsync(true);
    }

    void ShowNotice(string text, TimeSpan seconds) => ShowNotice(text, seconds, null);

    void ShowNotice(string text, TimeSpan seconds, (string Label, Action Act)? action)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Gap, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 });
        // With an action, the button runs it and then hides the notice. The right padding is
        // tighter to make room for the button.
        if (action is (string label, Action act))
        {
            var button = new Button { Content = label, Style = (Style)Application.Current.Resources["QuietButtonStyle"], Foreground = Look.Brush("AccentTextFillColorPrimaryBrush") };
            button.Click += (_, _) => { act(); HideNotice(); };
            content.Children.Add(button);
            _notice.Padding = new Thickness(16, 8, 10, 8);
        }
        else
        {
            _notice.Padding = new Thickness(16, 8, 16, 8);
        }
        _notice.Child = content;
        _notice.Visibility = Visibility.Visible;
        // A polite live region, so screen readers announce each new notice.
        AutomationProperties.SetName(_notice, text);
        AutomationProperties.SetLiveSetting(_notice, AutomationLiveSetting.Polite);
        // One timer serves every notice. It is stopped and re-armed with the new interval, so a
        // new notice restarts the countdown, and its handler is removed before being added.
        _noticeTimer ??= DispatcherQueue.CreateTimer();
        _noticeTimer.Stop();
        _noticeTimer.Interval = seconds;
        _noticeTimer.IsRepeating = false;
        _noticeTimer.Tick -= NoticeTick;
        _noticeTimer.Tick += NoticeTick;
        _noticeTimer.Start();
    }

    void NoticeTick(DispatcherQueueTimer timer, object _) => HideNotice();

    void HideNotice()
    {
        _noticeTimer?.Stop();
        _notice.Visibility = Visibility.Collapsed;
        // Restores the padding the field was created with.
        _notice.Padding = new Thickness(16, 8, 10, 8);
    }
}

/*
 * Builds a pinboard page for the connected gateway account: one cell per pinned item, laid out as
 * a packed grid, as cards or as list rows, with menus for sizing, paging, renaming, removing and
 * changing tiles. Shown takes the per-account stores from Ensure and starts four background loops
 * under one cancellation token, which Hidden cancels. Store Changed events and every UI action
 * lead into Render, which rebuilds the header, the page band and the cell set; Layout then
 * positions the cells on a canvas. Local edits call SyncSoon so the gateway copy follows. Making,
 * changing or rolling back a tile opens a bot chat, sends a prompt and reacts once that turn ends.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core;
using Taltedex.Core.Attachments;
using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace IxdaZo.Features.Insights;

/// <summary>Tiles — artifacts you keep: one card per artifact, sized like an app tile, live when it's a page.</summary>
public sealed partial class TilesPage : InsightsPage, IKeyRefreshing
{
    // the view choices, kept across restarts
    static readonly IKeyValueStore Prefs = new JsonFileStore(Path.Combine(AppPaths.Root, "tiles-view.json"));

    /// <summary>How the pinboard lays out.</summary>
    static TilesView View
    {
        // Only "cards" and "list" are matched; a missing or unknown stored value falls back to the
        // grid view.
        get => Prefs.Get("view") switch
        {
            "cards" => TilesView.Cards, "list" => TilesView.List, _ => TilesView.Grid
        };
        // Stores the lowercased enum name, for example TilesView.Cards becomes "cards", which is
        // exactly what the getter matches.
        set => Prefs.Set("view", value.ToString().ToLowerInvariant());
    }

    /// <summary>Names under tiles, on by default.</summary>
    static bool ShowsNames
    {
        // Names count as shown unless the stored value is exactly "off", so a missing key keeps
        // the default on.
        get => Prefs.Get("names") != "off";
        // Turning names on stores null rather than a marker, which the getter reads as shown
        // because null is not "off".
        set => Prefs.Set("names", value ? null : "off");
    }

    // one set per gateway account — a second gateway's tiles mustn't leak into this one
    static readonly Dictionary<string, (TilePinStore Pins, TileHidden Hidden, TileSync Sync, TileUpdates Updates)> Accounts = new();

    /// <summary>
    /// Caches one set of stores per AccountId in the static Accounts map, so every page instance
    /// and PinsFor share the same stores for an account. The pin, hidden and sync files sit under a
    /// "pages" folder and are named per account through TilePinStore.FileFor.
    /// </summary>
    static (TilePinStore, TileHidden, TileSync, TileUpdates) Ensure(TaltedexClient client)
    {
        var account = client.AccountId;
        if (Accounts.TryGetValue(account, out var existing)) return existing;
        var dir = Path.Combine(AppPaths.Root, "pages");
        var pins = new TilePinStore(TilePinStore.FileFor(Path.Combine(dir, "pins"), account));
        var hidden = new TileHidden(TilePinStore.FileFor(Path.Combine(dir, "hidden"), account));
        // The sync's request delegate reads AppState.Client at call time rather than capturing the
        // client passed in. When no client is connected, it throws a GatewayException coded
        // "offline", which the sync callers here catch.
        var sync = new TileSync(
            (m, p, t, ct) => AppState.Client is { } c ? c.Rpc.RequestAsync(m, p, t, ct)
                : throw new GatewayException("offline", "Not connected to the gateway.", 0),
            pins, hidden, TilePinStore.FileFor(Path.Combine(dir, "sync"), account));
        // The assignment both caches the new tuple for the account and returns it, so the next
        // call for the same account takes the early return.
        return Accounts[account] = (pins, hidden, sync, new TileUpdates(client.Session));
    }

    /// <summary>The tile store for a gateway — the chat post formatter needs it to style inline artifacts.</summary>
    internal static TilePinStore PinsFor(TaltedexClient client) => Ensure(client).Item1;

    /// <summary>
    /// The per-account stores stay null until Shown runs with a client. Most methods return early
    /// while they are null.
    /// </summary>
    TilePinStore? _pins;
    TileHidden? _hidden;
    TileSync? _sync;
    TileUpdates? _updates;
    /// <summary>
    /// A read cache of each tile's picture or page, keyed by pin id. ReadThen fills it; Health,
    /// MakeCell and the live loop read it.
    /// </summary>
    TilePictures? _pictures;
    IReadOnlyList<Bot> _bots = Array.Empty<Bot>();
    TaltedexClient? _client;
    string _scope = "all";      // "all" or a profile
    string _query = "";
    /// <summary>
    /// Arranging mode. It enables drag to reorder and selection, swaps the header to batch buttons,
    /// and makes Open do nothing.
    /// </summary>
    bool _editing;
    readonly HashSet<string> _selected = new();   // tile ids being arranged

    readonly Grid _header;
    readonly TextBlock _count;
    readonly StackPanel _headerButtons;
    readonly StackPanel _band;
    readonly ScrollViewer _scroll;
    readonly Canvas _canvas;
    readonly Grid _root;
    readonly Grid _overlay;
    readonly Border _toast;
    readonly TextBox _search;
    readonly Button _filter;
    readonly Button _newTileBar;
    readonly Button _activityBar;
    /// <summary>
    /// At most one viewer is tracked. Opening another closes this one first, and its Closed handler
    /// only clears the field while it is still the current viewer.
    /// </summary>
    TileViewer? _viewer;
    /// <summary>
    /// Shared by the four background loops started in Shown. It is cancelled and replaced on each
    /// Shown and cancelled on Hidden.
    /// </summary>
    CancellationTokenSource? _life;
    /// <summary>
    /// Cells reused across renders, keyed by pin id. Clearing this map forces every cell to be
    /// rebuilt on the next Render.
    /// </summary>
    readonly Dictionary<string, TileCell> _cells = new();

    // static so a switch away and back still knows they're working
    static readonly List<ActiveTileMaker> ActiveMakers = new();

    // Grid geometry, shared with TileCell.
    public const double GridInset = 20;
    /// <summary>
    /// Besides spacing the grid, this value also serves as the font size of the small header and
    /// band buttons.
    /// </summary>
    public const double GridSpacing = 12;
    /// <summary>
    /// Added to each grid row's height only when names show under the tiles.
    /// </summary>
    public const double NameHeight = 22;

    /// <summary>
    /// Builds the element tree once. The root grid has an auto header row, an auto page-band row
    /// and a star row for the scrolling canvas. The overlay layers the toast and any open viewer
    /// over that root.
    /// </summary>
    public TilesPage()
    {
        _search = new TextBox
        {
            PlaceholderText = "Search Tiles", Width = 200, VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_search, "Search Tiles");
        AutomationProperties.SetAutomationId(_search, "pins.search");
        // Each keystroke re-renders. A non-empty query also switches off page division, because
        // ShowsPages needs an empty query.
        _search.TextChanged += (_, _) => { _query = _search.Text.Trim(); Render(); };

        _count = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Kit.Brush("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center,
        };
        _headerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        _header = new Grid
        {
            Padding = new Thickness(GridInset, 0, GridSpacing, 4), MinHeight = 32,
            Children = { _count, _headerButtons },
        };

        _band = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Padding = new Thickness(GridInset, 2, GridInset, 8), Visibility = Visibility.Collapsed,
        };
        // A name for the band of page tabs.
        AutomationProperties.SetName(_band, "Pages");

        _canvas = new Canvas();
        _scroll = new ScrollViewer
        {
            Content = _canvas, HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // The scroll host is what automation finds as the tile list.
        AutomationProperties.SetAutomationId(_scroll, "pinned.list");
        // Layout depends on the scroll host's actual width, so any resize re-places the cells, and
        // the grid's column count or the number of card columns follows the new width.
        _scroll.SizeChanged += (_, _) => Layout();

        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_header);
        Grid.SetRow(_band, 1);
        _root.Children.Add(_band);
        Grid.SetRow(_scroll, 2);
        _root.Children.Add(_scroll);

        _toast = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 24), Padding = new Thickness(16, 8, 10, 8),
            CornerRadius = new CornerRadius(18), Visibility = Visibility.Collapsed,
            Background = Kit.Brush("AcrylicInAppFillColorDefaultBrush"),
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
        };
        // The toast is the overlay's second child so it draws above the tile area. Viewers are
        // added to this same grid later and draw above both.
        _overlay = new Grid { Children = { _root, _toast } };

        // New is always one click on this page: the shared bar carries it.
        _newTileBar = Kit.BarButton("\uE710", "New Tile", () => ShowNewTileAsync());
        AutomationProperties.SetAutomationId(_newTileBar, "tile.new.bar");
        _activityBar = Kit.BarButton("\uE823", "Tile Activity", () => ShowActivityAsync());
        AutomationProperties.SetAutomationId(_activityBar, "tile.activity");
        // The button's own action does nothing; BuildFilter assigns the flyout that holds the bot
        // choices.
        _filter = Kit.BarButton("\uE71C", "All Bots", () => { }); // built in BuildFilter
        AutomationProperties.SetAutomationId(_filter, "pins.filter");
        BarActions.Children.Add(_newTileBar);
        BarActions.Children.Add(_activityBar);
        BarActions.Children.Add(_filter);
        BarActions.Children.Add(_search);

        // Ctrl+N makes a new tile here.
        var n = new KeyboardAccelerator { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control };
        // Marks the key as handled so the shortcut goes no further once a new tile is started.
        n.Invoked += (_, e) => { e.Handled = true; ShowNewTileAsync(); };
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(n);
        // A themed tile's picture was drawn for one theme, so a theme change rebuilds the cells.
        ActualThemeChanged += (_, _) => { _cells.Clear(); Render(); };
    }

    /// <summary>
    ///     Refresh here is a manual check of every live page tile — the crons already
    ///     refresh themselves; this is the same read, now.
    /// </summary>
    public void KeyRefresh() => RefreshAllTiles();

    /// <summary>
    /// Does nothing before Shown has wired the stores. It rereads every page pin in the store,
    /// including ones outside the current scope, page or search, since the loop runs over
    /// _pins.Pins and not Visible.
    /// </summary>
    void RefreshAllTiles()
    {
        if (_pins == null) return;
        foreach (var pin in _pins.Pins.Where(p => p.IsPage)) Reread(pin.Id);
        SyncSoon(); // a gateway edit nothing here saw first re-imports through the same door
        Toast("Refreshed Tiles");
    }

    /// <summary>
    /// The order matters. Old loops are cancelled, and handlers are detached before they are
    /// attached again further down, so a second Shown never leaves OnPinsChanged subscribed twice.
    /// Cells are cleared because the account behind them may have changed.
    /// </summary>
    protected override void Shown()
    {
        _life?.Cancel();
        _life = new CancellationTokenSource();
        if (_pins != null) _pins.Changed -= OnPinsChanged;
        if (_hidden != null) _hidden.Changed -= OnPinsChanged;
        _client = Client;
        _cells.Clear();
        _canvas.Children.Clear();
        // With no client, the bar controls are hidden and a static empty state replaces the body.
        // The stores from a previous account stay in the fields but no longer raise renders here.
        if (_client == null)
        {
            _filter.Visibility = _search.Visibility = _newTileBar.Visibility = _activityBar.Visibility = Visibility.Collapsed;
            SetBody(Kit.Empty("\uE718", "No Tiles Yet",
                "Pin the pages, pictures and files your bots make, and keep them one click away."));
            return;
        }
        var account = _client.AccountId;
        (_pins, _hidden, _sync, _updates) = Ensure(_client);
        _pictures = TilePictures.Of(account);
        _pins.Changed += OnPinsChanged;
        _hidden.Changed += OnPinsChanged; // a remove done from a chat must take the card away here too
        // The client's cached bot list is used until LoadBotsAsync reads a fresh one.
        _bots = _client.Bots ?? Array.Empty<Bot>();

        // Scope is remembered per account, but a bot deleted since last time must not
        // strand an empty filter with no way out.
        _scope = Prefs.Get("scope." + account) is { } s && (s == "all" || _bots.Any(b => b.Name == s))
            ? s : "all";

        BuildFilter();
        SetBody(_overlay);
        Render();
        // The loops run without being awaited. Each one stops only when this token is cancelled,
        // by Hidden or by the next Shown.
        LoadBotsAsync(_life.Token);
        SyncLoopAsync(_life.Token);
        WatchJobsAsync(_life.Token);
        LiveLoopAsync(_life.Token);
    }

    /// <summary>
    /// Mirrors Shown's teardown. The stores themselves stay cached in Accounts, so a later Shown
    /// reuses them.
    /// </summary>
    protected override void Hidden()
    {
        _life?.Cancel(); _life = null;
        if (_pins != null) _pins.Changed -= OnPinsChanged;
        if (_hidden != null) _hidden.Changed -= OnPinsChanged;
        _viewer?.Close();
        _cells.Clear();
        _canvas.Children.Clear();
        _selected.Clear(); // arranging never carries past an unmount
    }

    /// <summary>
    /// Store events are marshalled to the UI thread through OnUi before Render touches any element.
    /// </summary>
    void OnPinsChanged() => OnUi(Render);

    /// <summary>
    /// Rereads the bot list from the gateway, then rebuilds the filter and re-renders so new bots
    /// show up as scope choices.
    /// </summary>
    async Task LoadBotsAsync(CancellationToken ct)
    {
        if (_client is null) return;
        try
        {
            // On a gateway failure the list taken in Shown stays in use. A saved scope that Shown
            // could not find among the bots is restored once they are read.
            var account = _client.AccountId;
            _bots = await _client.BotsAsync(ct);
            OnUi(() =>
            {
                // Whenever the saved scope's bot is in the fresh list, that saved scope is
                // applied.
                if (Prefs.Get("scope." + account) is { } s && _bots.Any(b => b.Name == s)) _scope = s;
                BuildFilter(); Render();
            });
        }
        catch (Exception ex) when (ex is GatewayException or OperationCanceledException) { }
    }

    /// <summary>Syncs the pinboard with the gateway once a minute while the page is up.</summary>
    async Task SyncLoopAsync(CancellationToken ct)
    {
        // Syncs right away, then every 60 seconds. Gateway and cancellation errors from a sync are
        // swallowed so one failure doesn't end the loop; only a cancelled delay breaks out.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_sync is not null) await _sync.SyncAsync(ct);
            }
            catch (Exception ex) when (ex is GatewayException or OperationCanceledException) { }
            try { await Task.Delay(TimeSpan.FromSeconds(60), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Syncs the pinboard with the gateway in the background, after an edit.</summary>
    void SyncSoon()
    {
        // Copies the current store into a local, so a later Shown that swaps _sync does not change
        // which store this run syncs. The sync runs on the thread pool with no token, and its
        // gateway errors are dropped.
        var sync = _sync;
        if (sync is null) return;
        _ = Task.Run(async () =>
        {
            try { await sync.SyncAsync(); }
            catch (Exception ex) when (ex is GatewayException or OperationCanceledException) { }
        });
    }

    /// <summary>Watches the jobs behind page tiles: marks their health and re-reads the ones that just ran.</summary>
    async Task WatchJobsAsync(CancellationToken ct)
    {
        // The loop condition is checked again on every pass, so the loop also ends once the stores
        // are gone or the token is cancelled.
        while (!ct.IsCancellationRequested && _pins is not null && _updates is not null)
        {
            // Only page tiles have jobs to watch. The list is a snapshot, so pins added during the
            // await wait for the next pass.
            var pages = _pins.Pins.Where(p => p.IsPage).ToList();
            if (pages.Count > 0)
            {
                try
                {
                    // Returns two id sets. "marks" are the tiles whose health is set again here;
                    // "ran" are the tiles that are reread.
                    var (marks, ran) = await _updates.RefreshAsync(pages, DateTimeOffset.Now, ct);
                    OnUi(() =>
                    {
                        foreach (var id in marks)
                            if (_cells.TryGetValue(id, out var cell)) cell.SetHealth(Health(id));
                        foreach (var id in ran) Reread(id);
                    });
                }
                catch (Exception ex) when (ex is GatewayException or OperationCanceledException) { }
            }
            // Polls every 15 seconds while any job is updating, otherwise every 60 seconds.
            try { await Task.Delay(_updates.AnyUpdating ? TimeSpan.FromSeconds(15) : TimeSpan.FromSeconds(60), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Re-reads every shown tile whose page asks to be refreshed every so many seconds.</summary>
    async Task LiveLoopAsync(CancellationToken ct)
    {
        // Waits 10 seconds, then checks the cached entry of each shown cell. A page whose head
        // asks for a refresh every 30 seconds and was read 35 seconds ago is reread. Because
        // checks only happen on this 10-second tick, the real interval rounds up to the next tick.
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); }
            catch (OperationCanceledException) { break; }
            OnUi(() =>
            {
                if (_pictures is null) return;
                // Iterates a copy of the keys rather than the live map.
                foreach (var id in _cells.Keys.ToList())
                {
                    if (_pictures.Get(id) is { Head.RefreshSeconds: { } seconds } entry
                        && DateTimeOffset.UtcNow - entry.ReadAt >= TimeSpan.FromSeconds(seconds))
                        Reread(id);
                }
            });
        }
    }

    /// <summary>
    /// Looks the pin up again by id, so an id that is no longer pinned is ignored. The read is
    /// forced fresh, and an open viewer showing the same tile reloads too.
    /// </summary>
    void Reread(string id)
    {
        if (_client is null || _pins is null || _pictures is null) return;
        var pin = _pins.Pins.FirstOrDefault(p => p.Id == id);
        if (pin is null) return;
        ReadThen(pin, fresh: true);
        if (_viewer?.Pin.Id == id) _viewer.ReloadAsync();
    }

    /// <summary>Reads a tile's picture or page, then shows it on its cell.</summary>
    async Task ReadThen(TilePin pin, bool fresh)
    {
        // Reads into the picture cache first, then works from the cached entry.
        if (_client is null || _pictures is null) return;
        await _pictures.ReadAsync(_client.Session, pin, fresh);
        var entry = _pictures.Get(pin.Id);
        // A page head that was read is recorded on the pin store, so other surfaces see what the
        // page declared.
        if (entry?.Head is { } head && _pins is not null) _pins.NotePage(pin.Id, head);
        // A page the gateway no longer has is marked gone for its job watcher as well.
        if (entry is { Gone: true } && pin.IsPage) _updates?.MarkGone(pin.Id);
        // A tile without a cell, for example one scrolled out by a filter, still gets its cache
        // filled but nothing is drawn.
        if (!_cells.TryGetValue(pin.Id, out var cell)) return;
        // A cell already hosting web content gets the new HTML in place; otherwise the whole
        // picture is drawn again from the entry, which may be null.
        if (cell.HasWeb && entry?.Html is { } html) cell.Reload(html);
        else cell.ShowPicture(entry, ShowsNames, ActualTheme == ElementTheme.Dark, allowWeb: true);
        cell.SetHealth(Health(pin.Id));
    }

    TileJobs.Health Health(string id)
    {
        // A page that is gone overrides whatever its job reports, shown as a failure with a fixed
        // reason.
        if (_pictures?.Get(id) is { Gone: true })
            return new TileJobs.Health(TileJobs.HealthKind.Failed, "The page isn’t on your gateway anymore.");
        return _updates?.Health(id) ?? TileJobs.Health.None;
    }

    /// <summary>A profile's display name, or a title-cased stand-in when no bot carries it.</summary>
    string BotName(string profile)
        => _bots.FirstOrDefault(b => b.Name == profile)?.DisplayName
           ?? (profile == "default" ? "Taltedex" : ModelNames.TitleCase(profile.Replace('-', ' ')));

    /// <summary>Pages divide the unfiltered view; a search finds what a bot filter finds.</summary>
    bool ShowsPages => _scope == "all" && _query.Length == 0;

    /// <summary>The tiles this view shows: not removed, in scope, on the current page and matching the search.</summary>
    List<TilePin> Visible()
    {
        // Filters in this order: removed tiles out, then scope, then the current page (only while
        // pages divide the view), then the search. For example, with scope "all" and no query, the
        // result is the non-removed pins on the current page.
        if (_pins is null || _hidden is null) return new();
        IEnumerable<TilePin> pins = _hidden.Visible(_pins.Pins);
        if (_scope != "all") pins = pins.Where(p => p.Profile == _scope);
        if (ShowsPages) pins = pins.Where(p => _pins.PageId(p) == _pins.CurrentPage);
        if (_query.Length > 0)
        {
            // A tile is found by its name, its label or the chat it came from.
            pins = pins.Where(p => _pins.Name(p).Contains(_query, StringComparison.CurrentCultureIgnoreCase)
                                   || p.Label.Contains(_query, StringComparison.CurrentCultureIgnoreCase)
                                   || p.SessionTitle.Contains(_query, StringComparison.CurrentCultureIgnoreCase));
        }
        return pins.ToList();
    }

    /// <summary>The line under a tile's name: its bot and the chat it came from.</summary>
    string Subtitle(TilePin pin)
    {
        // With a bot filter on, the bot name would repeat on every card, so a chat title alone is
        // shown; a tile without a chat title still falls through to the bot name.
        var who = BotName(pin.Profile);
        if (_scope != "all" && pin.SessionTitle.Length > 0) return pin.SessionTitle;
        // "Taltedex · Trip plan" with a chat title, just the bot name without.
        return pin.SessionTitle.Length == 0 ? who : who + " · " + pin.SessionTitle;
    }

    /// <summary>
    /// Rebuilds the whole page state from the stores. It sets the bar and header visibility, the
    /// count, the header buttons and the page band, then reconciles the cells. Every store change
    /// and most UI actions end here.
    /// </summary>
    void Render()
    {
        if (_pins is null || _client is null) return; // Shown hasn't wired the store yet
        var shown = Visible();
        // True only when nothing at all is pinned in the unfiltered, unsearched view. In that case
        // the bar hides everything except Tile Activity, which stays while makers are running.
        var wholePinboard = shown.Count == 0 && _query.Length == 0 && _scope == "all";
        // The bot filter is only worth showing when there are at least two bots.
        _filter.Visibility = !wholePinboard && _bots.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _search.Visibility = wholePinboard ? Visibility.Collapsed : Visibility.Visible;
        _newTileBar.Visibility = wholePinboard ? Visibility.Collapsed : Visibility.Visible;
        _activityBar.Visibility = !wholePinboard || ActiveMakers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _header.Visibility = wholePinboard && !_editing ? Visibility.Collapsed : Visibility.Visible;
        // Arranging ends by itself once the view has nothing left to arrange, and the header
        // visibility is recomputed without the editing exception.
        if (shown.Count == 0 && _editing)
        {
            _editing = false; _selected.Clear();
            _header.Visibility = wholePinboard ? Visibility.Collapsed : Visibility.Visible;
        }
        // While arranging with a selection, the count reads like "3 Selected"; otherwise it is the
        // item count of the shown tiles.
        _count.Text = _editing && _selected.Count > 0 ? $"{_selected.Count} Selected" : TileWords.ItemCount(shown.Count);
        BuildHeaderButtons(shown);
        BuildBand();

        // An empty view drops every cell and swaps the scroll content for the empty-state element,
        // which Layout then skips.
        if (shown.Count == 0)
        {
            _cells.Clear();
            _canvas.Children.Clear();
            _scroll.Content = EmptyState();
            return;
        }
        // Puts the canvas back after an empty state was showing.
        if (!ReferenceEquals(_scroll.Content, _canvas)) _scroll.Content = _canvas;
        var view = View;
        // Only what left the view goes; the rest keep their cells.
        var ids = shown.Select(p => p.Id).ToHashSet();
        // Cells for tiles that left the view are dropped, and the selection is trimmed to tiles
        // still shown, so batch actions never touch hidden tiles.
        foreach (var id in _cells.Keys.Where(k => !ids.Contains(k)).ToList()) _cells.Remove(id);
        _selected.IntersectWith(ids);
        // Children are re-added in the order of the shown list. Layout reads them back in that
        // order to pack or place them.
        _canvas.Children.Clear();
        foreach (var pin in shown)
        {
            // A cached cell is reused only while its Tag key matches the current view and names
            // setting. For example, a cell tagged "Grid+names" is rebuilt once names are switched
            // off, because the key becomes "Grid".
            if (!_cells.TryGetValue(pin.Id, out var cell) || (string)cell.Tag! != Key(view))
            {
                cell = MakeCell(pin, view);
                _cells[pin.Id] = cell;
            }
            // Reused cells get their pin, name, subtitle, editing, selection and health state
            // again, since any of these may have changed since the last render.
            cell.Update(pin);
            cell.SetName(_pins.Name(pin));
            cell.SetSubtitle(Subtitle(pin));
            cell.SetEditing(_editing);
            cell.SetSelected(_selected.Contains(pin.Id));
            cell.SetHealth(Health(pin.Id));
            _canvas.Children.Add(cell);
        }
        Layout();
    }

    /// <summary>What a cell depends on beyond its tile — the view and whether names show.</summary>
    static string Key(TilesView view) => view + (ShowsNames ? "+names" : "");

    /// <summary>
    /// Creates a cell and routes its events back to this page: activation opens, unpin unpins,
    /// resize and drop write to the store and sync, and web messages go to OnWebMessage.
    /// </summary>
    TileCell MakeCell(TilePin pin, TilesView view)
    {
        var cell = new TileCell(pin, view, ShowsNames, Subtitle(pin)) { Tag = Key(view) };
        cell.Activated += c => Open(c.Pin);
        cell.UnpinRequested += c => Unpin(c.Pin);
        cell.ResizeRequested += (c, size) => { _pins?.SetSize(size, c.Pin.Id); SyncSoon(); };
        // HashSet.Add returns false when the id is already selected, so a second toggle removes
        // it.
        cell.SelectionToggled += c => { if (!_selected.Add(c.Pin.Id)) _selected.Remove(c.Pin.Id); Render(); };
        cell.WebMessage += (c, m, web) => OnWebMessage(c.Pin, m, web);

        var flyout = new MenuFlyout();
        // The menu is filled again each time it opens, from the cell's current pin.
        flyout.Opening += (_, _) => FillMenu(flyout, cell.Pin);
        cell.ContextFlyout = flyout;

        // Drag to reorder, only while arranging.
        cell.CanDrag = cell.AllowDrop = true;
        // Drag is always enabled on the cell, but a drag started outside arranging mode is
        // cancelled here. The pin id travels as the drag's text.
        cell.DragStarting += (_, e) =>
        {
            if (!_editing) { e.Cancel = true; return; }
            e.Data.SetText(cell.Pin.Id);
            e.Data.RequestedOperation = DataPackageOperation.Move;
        };
        cell.DragOver += (_, e) =>
        {
            if (_editing) e.AcceptedOperation = DataPackageOperation.Move;
        };
        cell.Drop += async (_, e) =>
        {
            if (!_editing || !e.DataView.Contains(StandardDataFormats.Text)) return;
            var from = await e.DataView.GetTextAsync();
            // Moves the dragged tile to the target tile's slot. A drop on the tile's own cell is
            // ignored.
            if (from != cell.Pin.Id) { _pins?.Move(from, cell.Pin.Id); SyncSoon(); }
        };

        // Draws whatever is cached straight away so a new cell is never blank while a read runs.
        var local = _pictures?.Get(pin.Id);

        cell.ShowPicture(local, ShowsNames, ActualTheme == ElementTheme.Dark, allowWeb: true);
        // A read starts only when nothing is cached or the entry has no HTML, no image, no gone
        // flag and no failure. A cached failure or gone entry is not retried here, and this read
        // is not forced fresh.
        if (local is null || (local.Html is null && local.Image is null && !local.Gone && local.Failure is null))
            ReadThen(pin, fresh: false);
        return cell;
    }

    /// <summary>Places the cells for the current view: a packed grid of tiles, cards in columns, or list rows.</summary>
    void Layout()
    {
        // Skips placement until the scroll host has a width, and while the empty state occupies
        // the scroll host.
        double width = _scroll.ActualWidth;
        if (width <= 0 || !ReferenceEquals(_scroll.Content, _canvas)) return;
        var cells = _canvas.Children.OfType<TileCell>().ToList();
        switch (View)
        {
            case TilesView.Grid:
                // Metrics turns the width inside both insets into a column count and a square unit
                // size; Place then packs each cell's span into those columns.
                var (columns, unit) = TileGridPacking.Metrics(width - 2 * GridInset, GridSpacing);
                // For example, with 4 columns of unit 150, spacing 12 and names on, a row is 172
                // high. A 2x2 tile at column 2, row 1 sits at left 20+2*162=344 and top
                // 8+1*184=192, and measures 2*150+12=312 wide by 2*172+12=356 high.
                double cellHeight = unit + (ShowsNames ? NameHeight : 0);
                var (spots, rows) = TileGridPacking.Place(cells.Select(c => TileSizes.Span(c.Pin.TileSize)), columns);
                for (int i = 0; i < cells.Count; i++)
                {
                    var spot = spots[i];
                    var cell = cells[i];
                    cell.SetGridMetrics(columns, unit, GridSpacing);
                    Canvas.SetLeft(cell, GridInset + spot.Column * (unit + GridSpacing));
                    Canvas.SetTop(cell, 8 + spot.Row * (cellHeight + GridSpacing));
                    cell.Width = spot.Columns * unit + (spot.Columns - 1) * GridSpacing;
                    cell.Height = spot.Rows * cellHeight + (spot.Rows - 1) * GridSpacing;
                }
                _canvas.Width = width;
                // The canvas height is an 8 top margin, plus the rows with their gaps, plus a 16
                // bottom margin. This lets the scroll viewer scroll the absolutely placed cells.
                _canvas.Height = 8 + rows * cellHeight + Math.Max(0, rows - 1) * GridSpacing + 16;
                break;
            case TilesView.Cards:
                // Fits one card column per 320 of width after 32 is taken off, and never fewer
                // than one. For example, a width of 1000 gives (968/320) = 3 columns, a card width
                // of 980/3-12 ≈ 314.7 and a height of 230+56 = 286.
                int columnsWide = Math.Max(1, (int)((width - 32) / 320));
                double cardWidth = (width - GridInset) / columnsWide - GridSpacing;
                int cardHeight = (width >= 600 ? 230 : 210) + 56; // hero + 56 bar, either layout band
                for (int i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    // Cards fill row by row: card 4 of 3 columns lands in column 1 of row 1, at
                    // left 16+326.7 and top 8+298.
                    Canvas.SetLeft(cell, 16 + i % columnsWide * (cardWidth + GridSpacing));
                    Canvas.SetTop(cell, 8 + i / columnsWide * (cardHeight + 12));
                    cell.Width = cardWidth;
                    cell.Height = cardHeight;
                }
                _canvas.Width = width;
                _canvas.Height = 8 + Math.Ceiling((double)cells.Count / columnsWide) * (cardHeight + 12) + 16;
                break;
            default:
                // The list view uses full-width rows 56 high on a 57 stride, leaving a one-unit
                // gap between rows.
                for (int i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    Canvas.SetLeft(cell, 0);
                    Canvas.SetTop(cell, i * 57);
                    cell.Width = width;
                    cell.Height = 56;
                }
                _canvas.Width = width;
                _canvas.Height = cells.Count * 57 + 16;
                break;
        }
    }

    /// <summary>
    /// Rebuilds the header buttons on every render. Arranging mode gets selection and batch actions
    /// plus Done. The normal view gets a View As menu with update sweeps and, when pages divide the
    /// view, New Page.
    /// </summary>
    void BuildHeaderButtons(List<TilePin> shown)
    {
        _headerButtons.Children.Clear();
        if (_editing)
        {
            // Captured at build time, so the click acts on the state the button showed: clearing
            // everything or selecting every shown tile.
            var allSelected = shown.Count > 0 && _selected.Count == shown.Count;
            var selectAll = new Button { Content = allSelected ? "Clear Selection" : "Select All", FontSize = GridSpacing, Padding = new Thickness(10, 4, 10, 5) };
            AutomationProperties.SetAutomationId(selectAll, "tiles.batch.select");
            selectAll.Click += (_, _) =>
            {
                if (allSelected) _selected.Clear();
                else foreach (var p in shown) _selected.Add(p.Id);
                Render();
            };
            _headerButtons.Children.Add(selectAll);
            // Batch edits apply to every selected tile at once. Size
            // and Move To work on whatever's selected — Unpin below is the destructive one and
            // already only runs on that selection too.
            if (_selected.Count > 0 && _pins is { } batchStore)
            {
                var size = new DropDownButton { Content = "Size", FontSize = GridSpacing, Padding = new Thickness(10, 4, 8, 5) };
                AutomationProperties.SetAutomationId(size, "tiles.batch.size");
                var sizes = new MenuFlyout();
                foreach (var s in TileSizes.All)
                {
                    var preset = s;
                    var item = new MenuFlyoutItem { Text = TileSizes.Title(preset) };
                    item.Click += (_, _) =>
                    {
                        // Iterates a copy, because each store change can raise Changed, and the
                        // resulting Render may trim _selected.
                        foreach (var id in _selected.ToList()) batchStore.SetSize(preset, id);
                        SyncSoon();
                    };
                    sizes.Items.Add(item);
                }
                size.Flyout = sizes;
                _headerButtons.Children.Add(size);

                // Moving to a page is only offered when there is another page to move to.
                if (batchStore.Pages.Count > 1)
                {
                    var move = new DropDownButton { Content = "Move to Page", FontSize = GridSpacing, Padding = new Thickness(10, 4, 8, 5) };
                    AutomationProperties.SetAutomationId(move, "tiles.batch.move");
                    var pages = new MenuFlyout();
                    foreach (var page in batchStore.Pages)
                    {
                        var item = new MenuFlyoutItem { Text = page.Name };
                        item.Click += (_, _) =>
                        {
                            foreach (var id in _selected.ToList()) batchStore.SetPage(page.Id, id);
                            // The selection is cleared after a move, because the moved tiles leave
                            // the current page's view.
                            _selected.Clear();
                            SyncSoon();
                            Toast(TileWords.MovedTo(page.Name));
                        };
                        pages.Items.Add(item);
                    }
                    move.Flyout = pages;
                    _headerButtons.Children.Add(move);
                }

                var unpin = new Button { Content = $"Unpin ({_selected.Count})", FontSize = GridSpacing, Padding = new Thickness(10, 4, 10, 5) };
                AutomationProperties.SetAutomationId(unpin, "tiles.batch.unpin");
                unpin.Click += (_, _) =>
                {
                    var count = _selected.Count;
                    // Unlike the single-tile Unpin, the batch unpin has no Undo; the toast only
                    // reports the count.
                    foreach (var id in _selected.ToList()) _pins?.Unpin(id);
                    _selected.Clear();
                    SyncSoon();
                    Toast($"Unpinned {count} {(count == 1 ? "tile" : "tiles")}");
                };
                _headerButtons.Children.Add(unpin);
            }
            // One sweep of every tile update on this page.
            var sweep = new DropDownButton { Content = "Updates", FontSize = GridSpacing, Padding = new Thickness(10, 4, 8, 5) };
            AutomationProperties.SetAutomationId(sweep, "tiles.batch.updates");
            var updates = new MenuFlyout();
            Item(updates, "Update All Now", "\uE72C", () => UpdateAllPageTilesAsync());
            Item(updates, "Pause All Updates", "\uE769", () => SetAllPageTilesPausedAsync(true));
            Item(updates, "Resume All Updates", "\uE768", () => SetAllPageTilesPausedAsync(false));
            sweep.Flyout = updates;
            _headerButtons.Children.Add(sweep);

            var done = new Button { Content = "Done", Style = Kit.Style("AccentButtonStyle"), FontWeight = FontWeights.SemiBold };
            AutomationProperties.SetAutomationId(done, "tiles.edit.done");
            done.Click += (_, _) => SetEditing(false);
            _headerButtons.Children.Add(done);
        }
        else
        {
            // The button's glyph follows the current view. Its action does nothing, so the flyout
            // is what opens.
            var view = Kit.BarButton(View switch { TilesView.Grid => "\uF0E2", TilesView.Cards => "\uE8A9", _ => "\uE8FD" }, "View As", () => { });
            AutomationProperties.SetAutomationId(view, "pins.view");
            var flyout = new MenuFlyout();
            flyout.Items.Add(new MenuFlyoutItem { Text = "View As", IsEnabled = false });
            foreach (var mode in new[] { TilesView.Grid, TilesView.Cards, TilesView.List })
            {
                var item = new RadioMenuFlyoutItem { Text = TileWords.ViewTitle(mode), GroupName = "view", IsChecked = View == mode };
                AutomationProperties.SetAutomationId(item, "pins.view." + mode.ToString().ToLowerInvariant());
                // Changing the view clears every cell, since cells are built for one view.
                item.Click += (_, _) => { View = mode; _cells.Clear(); Render(); };
                flyout.Items.Add(item);
            }
            // Names and Edit Tiles are only offered in the grid view, so arranging is entered from
            // the grid.
            if (View == TilesView.Grid) // names are this layout's choice
            {
                flyout.Items.Add(new MenuFlyoutSeparator());
                var names = new ToggleMenuFlyoutItem { Text = "Show Names", IsChecked = ShowsNames };
                names.Click += (_, _) => { ShowsNames = !ShowsNames; _cells.Clear(); Render(); };
                flyout.Items.Add(names);
                var edit = new MenuFlyoutItem { Text = "Edit Tiles", Icon = new FontIcon { Glyph = "\uE740" } };
                edit.Click += (_, _) => SetEditing(true);
                flyout.Items.Add(edit);
            }
            // One sweep of every tile update on this page.
            flyout.Items.Add(new MenuFlyoutSeparator());
            Item(flyout, "Update All Now", "\uE72C", () => UpdateAllPageTilesAsync());
            Item(flyout, "Pause All Updates", "\uE769", () => SetAllPageTilesPausedAsync(true));
            Item(flyout, "Resume All Updates", "\uE768", () => SetAllPageTilesPausedAsync(false));

            // Pages only divide the unfiltered view.
            if (ShowsPages)
            {
                flyout.Items.Add(new MenuFlyoutSeparator());
                var addPage = new MenuFlyoutItem { Text = "New Page…", Icon = new FontIcon { Glyph = "\uE710" } };
                // AskName returns null on Cancel, so only a confirmed name adds a page.
                addPage.Click += async (_, _) => { var name = await AskName("New Page", "", "Add"); if (name != null) { _pins?.AddPage(name); SyncSoon(); } };
                flyout.Items.Add(addPage);
            }
            view.Flyout = flyout;
            _headerButtons.Children.Add(view);
        }
    }

    /// <summary>
    /// Leaving arranging always clears the selection, so selected ids never linger into the normal
    /// view.
    /// </summary>
    void SetEditing(bool on)
    {
        if (_editing == on) return;
        _editing = on;
        if (!on) _selected.Clear();
        Render(); // Render owns the header visibility — a search box stays reachable while selecting
    }

    /// <summary>The band of page tabs above the tiles, with an add button and the current page's options.</summary>
    void BuildBand()
    {
        // The band only shows when pages divide the view and there are at least two pages; a
        // single page needs no tabs.
        _band.Children.Clear();
        if (_pins is null || !ShowsPages || _pins.Pages.Count < 2)
        {
            _band.Visibility = Visibility.Collapsed;
            return;
        }
        var pins = _pins;
        _band.Visibility = Visibility.Visible;
        var pagesList = pins.Pages;
        // Tap jumps to a page; right-click offers its menu.
        for (int i = 0; i < pagesList.Count; i++)
        {
            var page = pagesList[i];
            // The loop index is copied per iteration so each tab's menu gets its own position.
            int index = i;
            // An icon only shows when one's been chosen — the ordinary page stays just a name.
            UIElement content = string.IsNullOrEmpty(page.Symbol)
                ? new TextBlock { Text = page.Name }
                : new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    Children =
                    {
                        // A page's own symbol, mapped straight to its glyph.
                        new FontIcon
                        {
                            Glyph = TileSymbolGlyphs.Glyph(page.Symbol),
                            FontSize = GridSpacing, VerticalAlignment = VerticalAlignment.Center,
                        },
                        new TextBlock { Text = page.Name, VerticalAlignment = VerticalAlignment.Center },
                    },
                };
            var button = new ToggleButton
            {
                Content = content,
                IsChecked = page.Id == pins.CurrentPage,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(GridSpacing, 4, GridSpacing, 5),
            };
            AutomationProperties.SetName(button, page.Name);
            AutomationProperties.SetAutomationId(button, "dashboard.page." + page.Id);
            // Switching pages clears every cell, so the new page's tiles are built from scratch.
            button.Click += (_, _) => { pins.CurrentPage = page.Id; _cells.Clear(); Render(); };
            button.ContextFlyout = PageMenu(pins, page, index, pagesList.Count);
            _band.Children.Add(button);
        }
        var add = new Button
        {
            Content = new FontIcon { Glyph = "\uE710", FontSize = GridSpacing },
            CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 6, 10, 6),
        };
        AutomationProperties.SetName(add, "New Page");
        AutomationProperties.SetAutomationId(add, "dashboard.page.add");
        add.Click += async (_, _) => { var name = await AskName("New Page", "", "Add"); if (name != null) { pins.AddPage(name); SyncSoon(); } };
        _band.Children.Add(add);

        // FindIndex returns -1 when the current page id is not in the list, so Math.Max falls back
        // to the first page for the options button.
        var currentIndex = Math.Max(0, pagesList.ToList().FindIndex(p => p.Id == pins.CurrentPage));
        var current = pagesList[currentIndex];
        var pageActions = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = GridSpacing },
            CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 6, 10, 6),
        };
        AutomationProperties.SetName(pageActions, "Page Options");
        AutomationProperties.SetAutomationId(pageActions, "dashboard.page.menu");
        // The options button reuses the page menu and adds the update sweeps, which act on the
        // tiles currently visible.
        var pageMenu = PageMenu(pins, current, currentIndex, pagesList.Count);
        pageMenu.Items.Add(new MenuFlyoutSeparator());
        Item(pageMenu, "Update All Now", "\uE72C", () => UpdateAllPageTilesAsync());
        Item(pageMenu, "Pause All Updates", "\uE769", () => SetAllPageTilesPausedAsync(true));
        Item(pageMenu, "Resume All Updates", "\uE768", () => SetAllPageTilesPausedAsync(false));
        pageActions.Flyout = pageMenu;
        _band.Children.Add(pageActions);
    }

    /// <summary>
    /// Builds a page's menu: rename, an icon picker and, for every page except "main", moves and
    /// delete. Every write is followed by SyncSoon.
    /// </summary>
    MenuFlyout PageMenu(TilePinStore pins, TilePage page, int index, int total)
    {
        var menu = new MenuFlyout();
        var rename = new MenuFlyoutItem { Text = "Rename…", Icon = new FontIcon { Glyph = "\uE8AC" } };
        rename.Click += async (_, _) => { var n = await AskName("Rename Page", page.Name, "Rename"); if (n != null) { pins.RenamePage(page.Id, n); SyncSoon(); } };
        menu.Items.Add(rename);

        // A symbol picker from the fixed set of choices; "No Icon" is always there too.
        var icon = new MenuFlyoutSubItem { Text = "Icon", Icon = new FontIcon { Glyph = "\uE735" } };
        var none = new RadioMenuFlyoutItem { Text = "No Icon", GroupName = "page-icon", IsChecked = string.IsNullOrEmpty(page.Symbol) };
        none.Click += (_, _) => { pins.SetPageSymbol(page.Id, null); SyncSoon(); };
        icon.Items.Add(none);
        icon.Items.Add(new MenuFlyoutSeparator());
        foreach (var (symbol, label) in TilePage.SymbolChoices)
        {
            var choice = symbol;
            var item = new RadioMenuFlyoutItem
            {
                Text = label, GroupName = "page-icon", IsChecked = page.Symbol == symbol,
                Icon = new FontIcon { Glyph = TileSymbolGlyphs.Glyph(symbol) },
            };
            item.Click += (_, _) => { pins.SetPageSymbol(page.Id, choice); SyncSoon(); };
            icon.Items.Add(item);
        }
        menu.Items.Add(icon);
        // The page with id "main" can be renamed and given an icon, but it cannot be moved or
        // deleted.
        if (page.Id != "main")
        {
            // Move Left appears only from the third position onward, so nothing offered here moves
            // a page into the first slot.
            if (index > 1)
            {
                var left = new MenuFlyoutItem { Text = "Move Left", Icon = new FontIcon { Glyph = "\uE72B" } };
                left.Click += (_, _) => { pins.MovePage(page.Id, -1); SyncSoon(); };
                menu.Items.Add(left);
            }
            // Move Right is offered for every position except the last.
            if (index < total - 1)
            {
                var right = new MenuFlyoutItem { Text = "Move Right", Icon = new FontIcon { Glyph = "\uE72A" } };
                right.Click += (_, _) => { pins.MovePage(page.Id, 1); SyncSoon(); };
                menu.Items.Add(right);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            var delete = new MenuFlyoutItem { Text = "Delete Page", Icon = new FontIcon { Glyph = "\uE74D" } };
            delete.Click += async (_, _) => await ConfirmDeletePage(page);
            menu.Items.Add(delete);
        }
        return menu;
    }

    /// <summary>
    /// Asks for confirmation only when the page still holds tiles; an empty page is deleted
    /// straight away.
    /// </summary>
    async Task ConfirmDeletePage(TilePage page)
    {
        if (_pins is null) return;
        int count = _pins.OnPage(page.Id).Count();
        if (count > 0)
        {
            // The message names the first page, or "Main" when the page list is empty.
            var fallback = _pins.Pages.FirstOrDefault()?.Name ?? "Main";
            if (!await Confirm(TileWords.DeletePageTitle(page.Name), TileWords.DeletePageMessage(count, fallback), "Delete Page"))
                return;
        }
        _pins.DeletePage(page.Id);
        SyncSoon();
    }

    /// <summary>
    /// Picks the empty-state text. A search gives "No Results". Visible tiles in scope on another
    /// page give "This Page Is Empty". A bot filter while some tile is visible anywhere gives the
    /// per-bot title. Anything else gives "No Tiles Yet".
    /// </summary>
    FrameworkElement EmptyState()
    {
        if (_query.Length > 0) return Kit.Empty("\uE721", "No Results", TileWords.NoTileMatches(_query));
        bool onPage = (_pins is not null && _hidden is not null ? _hidden.Visible(_pins.Pins) : new List<TilePin>())
            .Any(p => (_scope == "all" || p.Profile == _scope) && _pins!.PageId(p) != _pins.CurrentPage);
        // While a bot filter is on, ShowsPages is false, so this counts any visible tile from any
        // bot. For example, filtering to a bot with no tiles while other bots have some gives the
        // per-bot title.
        bool hereEmpty = _scope != "all" && (_pins is not null && _hidden is not null ? _hidden.Visible(_pins.Pins) : new List<TilePin>()).Any(p => !ShowsPages || _pins!.PageId(p) == _pins.CurrentPage);
        string title = onPage ? "This Page Is Empty" : hereEmpty ? TileWords.NoTilesFor(BotName(_scope)) : "No Tiles Yet";
        var newTile = new Button { Content = "New Tile", Style = Kit.Style("AccentButtonStyle") };
        AutomationProperties.SetAutomationId(newTile, "tile.new");
        newTile.Click += (_, _) => ShowNewTileAsync();
        var openArtifacts = new Button { Content = "Open Artifacts" };
        AutomationProperties.SetAutomationId(openArtifacts, "tile.open-artifacts");
        openArtifacts.Click += (_, _) => Navigator.Open("artifacts");
        var empty = Kit.Empty("\uE718", title,
            "Pin the pages, pictures and files your bots make, and keep them one click away.",
            newTile, openArtifacts);
        // Say where pinning happens: from a chat or from Artifacts.
        if (empty is Grid emptyGrid && emptyGrid.Children.Count > 0
            && emptyGrid.Children[0] is StackPanel emptyStack)
        {
            var steps = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var (glyph, line) in new[]
            {
                ("\uE8BD", "In a chat, right-click one and choose Pin as Tile."),
                ("\uEB9F", "In Artifacts, right-click one and choose Pin as Tile."),
            })
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 13, Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush") });
                row.Children.Add(Kit.Text(line, 14, true, false, false));
                steps.Children.Add(row);
            }
            emptyStack.Children.Insert(Math.Max(0, emptyStack.Children.Count - 1), steps); // just above the buttons
        }
        return empty;
    }

    /// <summary>
    /// Offers the loaded bots, or the client's cached list when none are loaded. The bot filter's
    /// bot, or else the first bot, is preselected.
    /// </summary>
    async Task ShowNewTileAsync()
    {
        if (_client is null || _pins is null || XamlRoot is null) return;
        var bots = _bots.Count > 0 ? _bots : _client.Bots ?? Array.Empty<Bot>();
        var profile = _scope != "all" ? _scope : bots.FirstOrDefault()?.Name;
        var request = await NewTileDialog.ShowAsync(XamlRoot, bots, profile, _pins.Pages, _pins.CurrentPage,
            ShowDialog);
        if (request is null) return;
        var prompt = TilePromptBuilder.NewTilePrompt(request.What, request.Size, request.Schedule);
        // The maker runs without being awaited; its progress shows through ActiveMakers and
        // toasts.
        _ = StartTileMakerAsync(request.Bot, request.What, prompt, request.Size, request.PageId, null);
    }

    /// <summary>
    /// Works only for tiles that have a gateway path. Duplicate passes no tile to change, so the
    /// result is pinned as a new tile; Change passes the tile, so the result is reread in place.
    /// </summary>
    async Task ShowChangeTileAsync(TilePin pin, bool duplicate)
    {
        if (_client is null || _pins is null || XamlRoot is null || pin.GatewayPath is not { } path) return;
        // The bot is looked up in the loaded list first, then in the client's cached list.
        var bot = _bots.FirstOrDefault(b => b.Name == pin.Profile)
                  ?? _client.Bots?.FirstOrDefault(b => b.Name == pin.Profile);
        if (bot is null) { Toast("This Tile’s Bot Is Gone"); return; }

        // The dialog says how the tile is kept updated, when a job does that.
        string? status = null;
        if (_updates != null)
        {
            // The job lookup only supplies a status line for the dialog; without a job the dialog
            // shows none.
            var (job, found) = await _updates.LookupAsync(pin);
            if (found && job != null) status = TileJobs.Status(job, DateTimeOffset.Now);
        }
        var tileName = _pins.Name(pin);
        var what = await ChangeTileDialog.ShowAsync(XamlRoot, tileName, bot, duplicate, status, "",
            ShowDialog);
        if (what is null) return;
        var prompt = duplicate
            ? TileJobs.DuplicatePrompt(path, tileName, what, pin.TileSize)
            : TilePromptBuilder.ChangePrompt(path, what);
        _ = StartTileMakerAsync(bot, what, prompt, pin.TileSize, _pins.PageId(pin), duplicate ? null : pin);
    }

    /// <summary>
    /// Opens a chat with the bot, registers an ActiveTileMaker, sends the prompt and, when the turn
    /// ends, either rereads the changed tile or pins the file the reply names. A refused send or a
    /// gateway error undoes the registration and reports that the tile couldn't be sent to.
    /// </summary>
    async Task StartTileMakerAsync(Bot bot, string what, string prompt, TileSize desiredSize, string pageId, TilePin? changingPin)
    {
        if (_client is null || _pins is null) return;
        ChatSession? chat = null;
        ActiveTileMaker? maker = null;
        try
        {
            // Uses the lists hub for a new chat when one is current; otherwise the client supplies
            // the bot's chat id.
            var chatId = ListsHub.Current is { } hub
                ? await hub.Sessions.NewChatAsync(bot.Name)
                : await _client.BotChatIdAsync(bot);
            chat = _client.OpenChat(bot.Name, chatId, changingPin is not null ? "Change tile: " + what : "New tile: " + what);
            await chat.OpenAsync();
            // The maker lives in the static ActiveMakers list, so the Activity dialog still sees
            // it after the page is left and shown again. Cancel removes it, stops the chat and
            // disposes it.
            maker = new ActiveTileMaker { Id = Guid.NewGuid().ToString("N"), AccountId = _client.AccountId, Bot = bot, What = what, SessionId = chatId,
                PinId = changingPin?.Id, PinName = changingPin is not null ? _pins.Name(changingPin) : null,
                Status = "Working…",
                CancelAction = () => { ActiveMakers.Remove(maker!); chat.StopAsync(); _ = chat.DisposeAsync(); OnUi(Render); } };
            ActiveMakers.Add(maker);
            OnUi(Render);
            Toast(changingPin is not null ? "Changing “" + _pins.Name(changingPin) + "”…" : "Making tile with " + bot.DisplayName + "…");
            Action<bool>? onEnded = null;
            // The handler detaches itself first, so it runs for one turn only. It then takes the
            // last assistant message as the reply to read.
            onEnded = ended =>
            {
                chat.TurnEnded -= onEnded;
                ActiveMakers.Remove(maker!);

                var sentReply = chat.Messages.LastOrDefault(m => m.Role == Role.Assistant)?.Text ?? "";
                OnUi(() =>
                    {
                        if (changingPin != null)
                        {
                            Reread(changingPin.Id);
                            Toast($"Updated “{_pins.Name(changingPin)}”");
                        }
                        else
                        {
                            // A new tile is pinned only when the reply carries a MEDIA line.
                            // Without one, nothing is pinned and the view just re-renders.
                            var newPath = ExtractMediaPath(sentReply);
                            if (newPath != null)
                            {
                                // The new pin is a File tile with the requested size. The "main"
                                // page is stored as a null page.
                                var pin = TilePin.Make(TileKind.File, newPath, "", bot.Name, chatId, $"New tile: {what}")
                                          with { Size = desiredSize, Page = pageId == "main" ? null : pageId };
                                _pins.Pin(pin);
                                SyncSoon();
                                Toast($"Pinned “{_pins.Name(pin)}”");
                            }
                        }
                        Render();
                    });
                _ = chat.DisposeAsync();
            };
            chat.TurnEnded += onEnded;
            // Any outcome other than Refused leaves the turn handler to finish the work, so the
            // method returns without disposing the chat.
            if (await chat.SendAsync(prompt) != SendOutcome.Refused)
                return;
            // A refused send never ends a turn, so the handler is detached and the maker removed
            // by hand.
            chat.TurnEnded -= onEnded;
            ActiveMakers.Remove(maker);
            await chat.DisposeAsync();
            OnUi(() => { Toast("Couldn’t Send to This Tile"); Render(); });
        }
        catch (GatewayException)
        {
            if (maker != null) ActiveMakers.Remove(maker);
            if (chat != null) await chat.DisposeAsync();
            OnUi(() => { Toast("Couldn’t Send to This Tile"); Render(); });
        }
    }

    /// <summary>Pulls the MEDIA:path marker the agent emits on its own line.</summary>
    static string? ExtractMediaPath(string text)
    {
        // Takes the first line that starts with "MEDIA:" and returns the run of non-whitespace
        // after it. For example, "Done.\nMEDIA:pages/trip.html" gives "pages/trip.html"; a path
        // with a space is cut at that space.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var match = MediaPathRx().Match(text);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    //
    // Tile jobs outlive any one chat: this lists the tiles being made and the jobs
    // that keep page tiles updated.
    //
    async Task ShowActivityAsync()
    {
        // Looks up every non-removed page tile's job one at a time, and keeps only tiles that have
        // a job, for the dialog's scheduled list.
        if (_client is null || _pins is null || _updates is null || XamlRoot is null) return;
        var shown = (_hidden is null ? (IEnumerable<TilePin>)_pins.Pins : _hidden.Visible(_pins.Pins))
            .Where(p => p.IsPage).ToList();
        // Which ones still have a job at all — read live, so a job added or removed since
        // this window last looked shows up here too, not just the snapshot taken at open.
        var scheduled = new List<TileActivityRow>();
        foreach (var pin in shown)
        {
            var (job, found) = await _updates.LookupAsync(pin);
            if (!found || job is null) continue;
            // The model name is shown only when the tile's bot has a non-empty model.
            var modelName = _bots.FirstOrDefault(b => b.Name == pin.Profile)?.Model is { Length: > 0 } m ? ModelNames.DisplayModelName(m) : null;
            scheduled.Add(new TileActivityRow(pin, _pins.Name(pin), BotName(pin.Profile), modelName, job));
        }
        // The dialog gets callbacks to open a maker's chat, cancel a maker, run or pause a single
        // job, and run the page-wide sweeps.
        await TileActivityDialog.ShowAsync(
            XamlRoot, ActiveMakers.ToList(), scheduled,
            m => Navigator.Go(new ChatDestination(m.Bot.Name, m.SessionId, m.DisplayTitle)),
            m => m.CancelAction?.Invoke(),
            async job => await Write(() => _updates.RunNowAsync(job), "Updating…", "Couldn’t Update"),
            async (job, pause) => await Write(() => _updates.SetPausedAsync(job, pause), pause ? "Updates Paused" : "Updates Resumed", "Couldn’t Change Updates"),
            UpdateAllPageTilesAsync,
            pause => SetAllPageTilesPausedAsync(pause),
            ShowDialog);
    }

    /// <summary>
    ///     Starts what the Updates flyout's Update Now does, for every one of this page's tiles
    ///     that has a job at all — paused jobs are skipped.
    /// </summary>
    async Task UpdateAllPageTilesAsync()
    {
        // Works on Visible, so the current scope, page and search all narrow which tiles are run.
        // Paused jobs and tiles without a job are skipped; each triggered tile is reread straight
        // away.
        if (_updates is null) return;
        var onPage = Visible().Where(p => p.IsPage).ToList();
        var triggered = 0;
        foreach (var pin in onPage)
        {
            var (job, found) = await _updates.LookupAsync(pin);
            if (!found || job is null || TileJobs.IsPaused(job)) continue;
            if (await Write(() => _updates.RunNowAsync(job), null, "Couldn’t Update"))
            {
                triggered++;
                Reread(pin.Id);
            }
        }
        Toast(triggered == 0 ? "No active tile jobs on this page" : $"Updating {triggered} {(triggered == 1 ? "tile" : "tiles")}…");
    }

    /// <summary>Sets pause on every one of this page's tiles' jobs that has one at all, skipping any already in that state.</summary>
    async Task SetAllPageTilesPausedAsync(bool pause)
    {
        // Tiles whose job is already in the requested state are skipped, so the toast reports only
        // real changes; zero changes gets its own message.
        if (_updates is null) return;
        var onPage = Visible().Where(p => p.IsPage).ToList();
        var changed = 0;
        foreach (var pin in onPage)
        {
            var (job, found) = await _updates.LookupAsync(pin);
            if (!found || job is null || TileJobs.IsPaused(job) == pause) continue;
            if (await Write(() => _updates.SetPausedAsync(job, pause), null, "Couldn’t Change Updates")) changed++;
        }
        Toast(changed == 0
            ? (pause ? "All tile updates already paused" : "No paused tile updates on this page")
            : (pause ? "Updates Paused" : "Updates Resumed"));
    }

    // The tile's right-click menu, rebuilt each time it opens.
    void FillMenu(MenuFlyout menu, TilePin pin)
    {
        // Builds the tile menu from scratch each time it opens, so it reflects the pin, the view
        // and the pages as they are now.
        menu.Items.Clear();
        if (_pins is null) return;
        var pins = _pins;
        var name = pins.Name(pin); // the custom name, else what the title said
        menu.Items.Add(new MenuFlyoutItem { Text = name, IsEnabled = false });

        // Size only applies to the tile view; other views use their own layouts and ignore TileSize.
        if (View == TilesView.Grid)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(new MenuFlyoutItem { Text = "Size", IsEnabled = false });
            foreach (var size in TileSizes.All)
            {
                var choice = size;
                var item = new RadioMenuFlyoutItem { Text = TileSizes.Title(choice), GroupName = "size", IsChecked = pin.TileSize == choice };
                AutomationProperties.SetAutomationId(item, "pin.size." + TileSizes.Raw(choice));
                item.Click += (_, _) => { pins.SetSize(choice, pin.Id); SyncSoon(); };
                menu.Items.Add(item);
            }
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        Item(menu, "Open", pin.IsPage ? "\uE774" : "\uE8A7", () => Open(pin));
        // Show in Chat needs a chat id, so tiles without one don't offer it.
        if (pin.SessionId.Length > 0) Item(menu, "Show in Chat", "\uE8BD", () => ShowInChat(pin));
        if (pin.Kind != TileKind.Link) Item(menu, "Share…", "\uE72D", () => Share(pin));
        // Save As needs a file held on the gateway, and never applies to a link.
        if (pin.Kind != TileKind.Link && TileFiles.IsGatewayFile(pin)) Item(menu, "Save As…", "\uE74E", () => SaveAs(pin));
        Item(menu, pin.Kind == TileKind.Link ? "Copy Link" : "Copy Path", "\uE8C8", () =>
        {
            // Copies the pin's raw value, a link or a path, depending on the tile's kind.
            MediaActions.CopyText(pin.Value);
            Toast("Copied");
        });

        menu.Items.Add(new MenuFlyoutSeparator());
        if (pin.IsPage)
        {
            // Change / Duplicate send a chat prompt, so not offered on a read-only gateway.
            if (!ReadOnlyGateway && pin.GatewayPath != null)
            {
                Item(menu, "Change…", "\uE70F", () => ShowChangeTileAsync(pin, false));
                Item(menu, "Duplicate…", "\uE8C8", () => ShowChangeTileAsync(pin, true));
            }
            // The submenu shows a placeholder row and fills itself in once the job lookup returns.
            menu.Items.Add(UpdatesMenu(pin));
        }
        // Versions, where this tile's saves are kept. A tile with no such path has none.
        if (VersionsItem(pin) is { } versions) menu.Items.Add(versions);
        Item(menu, "Rename…", "\uE8AC", () => RenameTile(pin));
        // The favorites action is keyed by pin id and uses the name shown when the menu was filled.
        menu.Items.Add(QuickActions.FavoritesPinAction.ForDashboardTile(pin.Id, pins.Name(pin), null,
            added => Toast(added ? "Added to Favorites" : "Removed from Favorites")));
        // Move to Page, only where pages divide the view.
        if (ShowsPages)
        {
            // A submenu — a page list can outgrow the flyout itself — with
            // a new page one of its own rows.
            var moveTo = new MenuFlyoutSubItem { Text = "Move to Page", Icon = new FontIcon { Glyph = "\uE8AB" } };
            var here = pins.PageId(pin);
            foreach (var page in pins.Pages.Where(p => p.Id != here))
            {
                var target = page;
                var row = new MenuFlyoutItem { Text = target.Name };
                row.Click += (_, _) => { pins.SetPage(target.Id, pin.Id); SyncSoon(); Toast(TileWords.MovedTo(target.Name)); };
                moveTo.Items.Add(row);
            }
            // The separator is only added when other pages were listed above the New Page row.
            if (moveTo.Items.Count > 0) moveTo.Items.Add(new MenuFlyoutSeparator());
            var newPage = new MenuFlyoutItem { Text = "New Page…", Icon = new FontIcon { Glyph = "\uE710" } };
            newPage.Click += async (_, _) =>
            {
                var name = await AskName("New Page", "", "Add");
                if (name is null) return;
                // A page made from here receives this tile straight away.
                var added = pins.AddPage(name);
                pins.SetPage(added.Id, pin.Id);
                SyncSoon();
            };
            moveTo.Items.Add(newPage);
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(moveTo);
        }
        if (View == TilesView.Grid)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            Item(menu, "Edit Tiles", "\uE740", () => SetEditing(true));
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        Item(menu, "Unpin", "\uE77A", () => Unpin(pin));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Remove uses the name read when the menu was filled, for the confirmation title.
        Item(menu, "Remove", "\uE74D", () => ConfirmRemove(pin, name));
    }

    /// <summary>One menu row with an icon and an action.</summary>
    static void Item(MenuFlyout menu, string text, string glyph, Action run)
    {
        // Each row runs its action without awaiting it, so async actions continue after the click
        // returns.
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += (_, _) => run();
        menu.Items.Add(item);
    }

    /// <summary>Whether the gateway can only be read; this build always writes.</summary>
    static bool ReadOnlyGateway => false;

    MenuFlyoutItem? VersionsItem(TilePin pin)
    {
        // Offer decides among hidden, enabled and shown but disabled; a tile with no file gets no
        // row at all.
        var offer = TileVersionsModel.Offer(pin, ReadOnlyGateway, true);
        if (offer == TileVersionsOffer.Hidden) return null; // no file, no saves
        var item = new MenuFlyoutItem
        {
            Text = "Versions",
            Icon = new FontIcon { Glyph = "\uE81C" },
            IsEnabled = offer == TileVersionsOffer.Enabled,
        };
        AutomationProperties.SetAutomationId(item, "tile.versions");
        if (TileVersionsModel.MenuSubtitle(pin) is { } subtitle) ToolTipService.SetToolTip(item, subtitle);
        item.Click += (_, _) => ShowVersions(pin);
        return item;
    }

    async Task ShowVersions(TilePin kept)
    {
        // Opens the versions sheet for the tile's current pin. Picking a version records it on the
        // pin, syncs, rereads the tile and, when a job keeps the tile updated, tells the tile's
        // bot.
        if (_client is null || _pins is null || XamlRoot is null) return;
        var session = _client.Session;
        // Re-read the pin by id, like the job read below — it may have moved page since
        // the flyout was built, and "Show" should act on where it is now.
        var pin = _pins.Pins.FirstOrDefault(p => p.Id == kept.Id) ?? kept;
        var name = _pins.Name(pin);
        bool hasJob = false;
        if (_updates != null)
        {
            // Knowing whether a job exists decides whether the bot is told about a rollback, and
            // it is passed to the sheet too.
            var (job, found) = await _updates.LookupAsync(pin);
            hasJob = found && job is not null;
        }
        var model = ReadOnlyGateway
            ? new TileVersionsModel(pin, name, path => new TileVersionReader(session, pin.Profile, path))
            : TileVersionsModel.WritableFor(pin, name, path => new TileVersionStore(session, pin.Profile, path))!;
        await TileVersionsSheet.ShowAsync(XamlRoot, model,
            OpenVersion,
            ShowDialog,
            number =>
            {
                // Records the chosen version number on the pin itself, so every surface reading
                // the store shows the same version.
                _pins.NoteVersion(pin.Id, number); // the placement pin, so every surface knows
                SyncSoon();
                Reread(pin.Id);
                Toast(TileWords.VersionShownToast(name, number));
                // A job rewrites the file, so its bot has to hear about the rollback too.
                if (hasJob && pin.GatewayPath is { } path && _bots.FirstOrDefault(b => b.Name == pin.Profile) is { } bot)
                    _ = NotifyRolledBackAsync(pin, path, bot, name, number);
            },
            BotName(pin.Profile),
            hasJob);
    }

    /// <summary>Tells the tile's bot, in the tile's chat, which version is now the one showing.</summary>
    async Task NotifyRolledBackAsync(TilePin pin, string path, Bot bot, string name, int version)
    {
        // Sends the rollback prompt in the tile's own chat, or in the bot's chat when the tile has
        // none. It rereads the tile once the turn ends and disposes the chat on a refusal or a
        // gateway error.
        if (_client is null) return;
        ChatSession? chat = null;
        try
        {
            var sessionId = pin.SessionId.Length > 0
                ? pin.SessionId
                : await _client.BotChatIdAsync(bot);
            chat = _client.OpenChat(bot.Name, sessionId, pin.SessionTitle);
            await chat.OpenAsync();
            Action<bool>? onEnded = null;
            onEnded = ended =>
            {
                chat.TurnEnded -= onEnded;
                OnUi(() => Reread(pin.Id)); // this same tile's own preview/history must see the restore land too
                _ = chat.DisposeAsync();
            };
            chat.TurnEnded += onEnded;
            if (await chat.SendAsync(TilePromptBuilder.RolledBackPrompt(path, name, version)) != SendOutcome.Refused)
                return;
            chat.TurnEnded -= onEnded;
            await chat.DisposeAsync();
        }
        catch (GatewayException) { if (chat != null) await chat.DisposeAsync(); }
    }

    /// <summary>One read-only snapshot, titled with the version's own number — the placement pin passed here carries the version's own path/kind, which the viewer loads directly, not the pin's.</summary>
    void OpenVersion(TilePin version, string title)
    {
        // The version viewer replaces any open viewer, and like Open it clears _viewer on close
        // only while it is still the current one.
        if (_client is null) return;
        _viewer?.Close();
        var viewer = new TileViewer(_client.Session, version, title);
        viewer.Closed += () =>
        {
            _overlay.Children.Remove(viewer);
            if (ReferenceEquals(_viewer, viewer)) _viewer = null;
        };
        viewer.ShareRequested += p => Share(p);
        _viewer = viewer;
        _overlay.Children.Add(viewer);
    }

    /// <summary>
    /// Returns at once with a placeholder row. FillUpdates replaces the rows after an unawaited
    /// lookup, which may finish while the menu is open.
    /// </summary>
    MenuFlyoutSubItem UpdatesMenu(TilePin pin)
    {
        var sub = new MenuFlyoutSubItem { Text = "Updates", Icon = new FontIcon { Glyph = "\uE823" } };
        AutomationProperties.SetAutomationId(sub, "tile.updates");
        sub.Items.Add(new MenuFlyoutItem { Text = "Updating…", IsEnabled = false });
        _ = FillUpdates(sub, pin);
        return sub;
    }

    async Task FillUpdates(MenuFlyoutSubItem sub, TilePin pin)
    {
        if (_updates is null) return;
        // found false means the lookup couldn't reach the gateway; found with a null job means no
        // job rewrites this tile. Each case gets its own disabled row.
        var (job, found) = await _updates.LookupAsync(pin);
        sub.Items.Clear();
        if (!found) { sub.Text = "Couldn’t Read Updates"; sub.Items.Add(new MenuFlyoutItem { Text = "Can’t reach your gateway", IsEnabled = false }); return; }
        if (job is null) { sub.Text = "Not Kept Updated"; AutomationProperties.SetAutomationId(sub, "tile.updates.none"); sub.Items.Add(new MenuFlyoutItem { Text = "No job rewrites this tile", IsEnabled = false }); return; }

        var profile = _bots.FirstOrDefault(b => b.Name == pin.Profile)?.Model;
        var effectiveModel = profile is { Length: > 0 } ? ModelNames.DisplayModelName(profile) : null;
        ToolTipService.SetToolTip(sub, TileJobs.UpdatesSubtitle(job, effectiveModel, DateTimeOffset.Now));

        // Which model runs the job.
        sub.Items.Add(new MenuFlyoutItem { Text = TileJobs.ModelWords(job, BotName(pin.Profile), effectiveModel), IsEnabled = false, Icon = new FontIcon { Glyph = "\uE950" } });

        // A failing job says why.
        var health = TileJobs.HealthOf(job, DateTimeOffset.Now);
        if (health.Kind == TileJobs.HealthKind.Failed)
            sub.Items.Add(new MenuFlyoutItem { Text = "Last Update Failed" + (health.Why is { } why ? " — " + (why.Length > 120 ? why[..120] : why) : ""), IsEnabled = false });

        sub.Items.Add(new MenuFlyoutSeparator());
        sub.Items.Add(new MenuFlyoutItem { Text = "How Often", IsEnabled = false });
        var current = TileJobs.FrequencyOf(job);
        // When the job's schedule matches no preset, a checked row shows its own wording with the
        // first letter uppercased, so "every 3 hours" reads "Every 3 hours". An empty wording
        // gives an empty row.
        if (current is null) sub.Items.Add(new RadioMenuFlyoutItem { Text = TileJobs.HowOften(job) is [var c, ..] hour ? char.ToUpperInvariant(c) + hour[1..] : "", IsChecked = true, GroupName = "often" }); // a saved schedule no preset names
        foreach (var freq in TileJobs.Frequencies)
        {
            var item = new RadioMenuFlyoutItem { Text = freq.Title, GroupName = "often", IsChecked = current == freq };
            AutomationProperties.SetAutomationId(item, $"tile.updates.every-{freq.Minutes}");
            // Each preset sets the job's frequency through Write, which toasts either the new
            // cadence or the failure.
            item.Click += async (_, _) => await Write(() => _updates.SetFrequencyAsync(job, freq), TileWords.UpdatesEvery(freq.Title), "Couldn’t Change Updates");
            sub.Items.Add(item);
        }
        sub.Items.Add(new MenuFlyoutSeparator());
        var runNow = new MenuFlyoutItem { Text = "Update Now", Icon = new FontIcon { Glyph = "\uE72C" } };
        // After a successful run, the tile is reread after 20, 60 and 180 more seconds, that is at
        // about 20, 80 and 260 seconds, so the card catches the job's new output.
        runNow.Click += async (_, _) =>
        {
            Toast("Updating…");
            if (!await Write(() => _updates.RunNowAsync(job), null, "Couldn’t Update")) return;
            // The subtitle/status above still say what was, until a read sees the job move on
            foreach (var delay in new[] { 20, 60, 180 })
            {
                await Task.Delay(TimeSpan.FromSeconds(delay));
                Reread(pin.Id);
            }
        };
        sub.Items.Add(runNow);
        var paused = TileJobs.IsPaused(job);
        // The label and the action come from the paused state read when the menu was filled, so
        // the click always flips that state.
        var togglePause = new MenuFlyoutItem { Text = paused ? "Resume Updates" : "Pause Updates", Icon = new FontIcon { Glyph = paused ? "\uE768" : "\uE769" } };
        togglePause.Click += async (_, _) => await Write(() => _updates.SetPausedAsync(job, !paused), paused ? "Updates Resumed" : "Updates Paused", "Couldn’t Change Updates");
        sub.Items.Add(togglePause);
    }

    /// <summary>Runs a write on the gateway and toasts how it went.</summary>
    async Task<bool> Write(Func<Task> write, string? done, string failed)
    {
        // Only gateway errors are turned into a failure toast and a false result; any other
        // exception reaches the caller. A null success text means no success toast.
        try { await write(); if (done != null) Toast(done); return true; }
        catch (GatewayException) { Toast(failed); return false; }
    }

    /// <summary>
    /// Does nothing while arranging, so taps there only select. Links open in the browser, and
    /// kinds the viewer doesn't handle go through a local copy to the system; everything else opens
    /// in an overlay viewer.
    /// </summary>
    void Open(TilePin pin)
    {
        if (_client is null || _editing) return;
        var opening = TileFiles.OpeningOf(pin);
        if (opening == TileFiles.Opening.Link)
        {
            // A link opens in the browser; only http and https are launched.
            if (Uri.TryCreate(pin.Value, UriKind.Absolute, out var url)
                && url.Scheme is "http" or "https")
                Windows.System.Launcher.LaunchUriAsync(url);
            return;
        }
        if (opening == TileFiles.Opening.Other)
        {
            OpenOutside(pin);
            return;
        }
        _viewer?.Close();
        var viewer = new TileViewer(_client.Session, pin, _pins?.Name(pin) ?? pin.Name);
        viewer.Closed += () =>
        {
            _overlay.Children.Remove(viewer);
            if (ReferenceEquals(_viewer, viewer)) _viewer = null;
        };
        viewer.ShareRequested += p => Share(p);
        viewer.WebMessage += (p, m, web) => OnWebMessage(p, m, web);
        _viewer = viewer;
        _overlay.Children.Add(viewer);

        // The viewer's status line says how a page tile is kept updated, when a job does that.
        if (pin.IsPage && _updates is { } updates)
            _ = Task.Run(async () =>
            {
                var (job, found) = await updates.LookupAsync(pin);
                if (job is not null) OnUi(() => viewer.SetStatus(TileJobs.ShortStatus(job, DateTimeOffset.Now)));
            });
    }

    async Task OpenOutside(TilePin pin)
    {
        if (await LocalCopy(pin) is { } path) await MediaActions.OpenAsync(path, pin.Label);
    }

    /// <summary>Downloads a tile's file to a temp folder under its real name — the card shows a picture, the file keeps its own type.</summary>
    async Task<string?> LocalCopy(TilePin pin)
    {
        // Every call writes to a fresh uniquely named temp folder, so two copies of the same tile
        // never collide. The file is named after the sanitized label, or "file" when there is no
        // label.
        if (_client is null) return null;
        try
        {
            var bytes = await TileFiles.BytesAsync(_client.Session, pin);
            var dir = Path.Combine(Path.GetTempPath(), "HQNTiles-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, AttachmentCenter.SafeName(pin.Label.Length > 0 ? pin.Label : "file"));
            await File.WriteAllBytesAsync(path, bytes);
            return path;
        }
        catch (Exception ex) when (ex is GatewayException or PagesMessageException or IOException)
        {
            await MediaActions.AlertAsync(XamlRoot, "Couldn’t Open File", TileFiles.FailureText(ex, pin.Kind == TileKind.Image));
            return null;
        }
    }

    async Task Share(TilePin pin)
    {
        if (await LocalCopy(pin) is { } path) await MediaActions.ShareAsync(path, pin.Label);
    }

    async Task SaveAs(TilePin pin)
    {
        if (await LocalCopy(pin) is { } path) await MediaActions.SaveAsAsync(path, pin.Label);
    }

    static void ShowInChat(TilePin pin)
    {
        // A tile without a chat title opens its chat titled "Chat".
        Navigator.Go(new ChatDestination(pin.Profile, pin.SessionId, pin.SessionTitle.Length > 0 ? pin.SessionTitle : "Chat"));
    }

    void Unpin(TilePin pin)
    {
        if (_pins is null) return;
        var pins = _pins;
        // Remember the slot — a removal is undoable, and Undo puts the card back
        // where it was rather than at the end of the pinboard.
        int index = pins.IndexOf(pin.Id);
        var name = pins.Name(pin);
        pins.Unpin(pin.Id);
        SyncSoon();
        // Undo restores the pin to that slot in the same store, even after the page has moved on
        // to another account.
        Toast(TileWords.Unpinned(name), () => { pins.Restore(pin, index); SyncSoon(); });
    }

    async Task ConfirmRemove(TilePin pin, string name)
    {
        // Close is the default button, so Enter cancels this permanent removal.
        if (!await Confirm(TileWords.RemoveTitle(name),
                "It’s removed from Artifacts, Tiles and Bot Info in every chat that names it. "
                    + "The file or link itself isn’t deleted. This can’t be undone.",
                "Remove Artifact"))
            return;
        // The removal is recorded in the hidden store, which also takes the pin off the pinboard.
        _hidden?.Hide(pin.Id, _pins); // Hidden is the removal's record; the pin leaves the pinboard too
        SyncSoon();
        Toast("Removed");
    }

    async Task RenameTile(TilePin pin)
    {
        if (_pins is null) return;
        // The automatic title — what clearing the name goes back to.
        var automatic = pin.NamedByFile ? _pins.Name(pin) : pin.AutomaticName;
        var box = new TextBox { Text = _pins.Name(pin), PlaceholderText = automatic };
        AutomationProperties.SetAutomationId(box, "tile.rename.field");
        var ok = await ShowDialog(new ContentDialog
        {
            Title = "Rename Tile",
            XamlRoot = XamlRoot!,
            Content = new StackPanel
            {
                Spacing = 10,
                Children = { Kit.Text(TileWords.RenameMessage(pin), 13, true, false, true), box },
            },
            PrimaryButtonText = "Rename", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        });
        if (ok != ContentDialogResult.Primary) return;
        var typed = box.Text.Trim();
        // Typing back either automatic name stores an empty name, which clears the custom one. The
        // comparison uses the trimmed text; any other name is stored as typed.
        _pins.Rename(pin.Id, typed == automatic || typed == pin.AutomaticName ? "" : box.Text);
        SyncSoon();
    }

    /// <summary>
    ///     Messages a live tile's own page sends: open, refresh, or a
    ///     short prompt for the tile's bot, acknowledged back to the page by its id.
    /// </summary>
    void OnWebMessage(TilePin pin, TileWeb.Message m, WebView2 web)
    {
        // Open and refresh requests win over a prompt. A prompt is only handled when the message
        // carries an id to acknowledge it by.
        if (m.Open) { Open(pin); return; }
        if (m.Refresh) { Reread(pin.Id); return; }
        if (m.Id is not { } id) return;
        var prompt = m.Prompt?.Trim() ?? "";
        // An empty prompt after trimming is refused as "empty", and anything over 500 characters
        // as "too_long". For example, a 501-character prompt is never sent.
        if (prompt.Length == 0) { TileWeb.Ack(web, id, false, "empty"); return; }
        if (prompt.Length > 500) { TileWeb.Ack(web, id, false, "too_long"); return; }
        // Tiles without a gateway path, or whose bot is gone, get a toast and a negative
        // acknowledgement.
        if (_client is null || pin.GatewayPath is not { } path) { Toast("Couldn’t Send to This Tile"); TileWeb.Ack(web, id, false); return; }
        if (_bots.FirstOrDefault(b => b.Name == pin.Profile) is not { } bot) { Toast("This Tile’s Bot Is Gone"); TileWeb.Ack(web, id, false); return; }
        _ = SendFromTile(pin, path, bot, prompt, web, id);
    }

    /// <summary>
    /// Sends the page's prompt in the tile's chat, acknowledges the page as soon as the send
    /// outcome is known, and rereads the tile once the turn ends.
    /// </summary>
    async Task SendFromTile(TilePin pin, string path, Bot bot, string prompt, WebView2 web, int id)
    {
        if (_client is null) return;
        ChatSession? chat = null;
        try
        {
            var sessionId = pin.SessionId.Length > 0
                ? pin.SessionId
                : await _client.BotChatIdAsync(bot);
            chat = _client.OpenChat(bot.Name, sessionId, pin.SessionTitle);
            await chat.OpenAsync();
            Action<bool>? onEnded = null;
            onEnded = fromTile =>
            {
                chat.TurnEnded -= onEnded;
                OnUi(() => Reread(pin.Id)); // this same tile's own preview/history must see the write land too
                _ = chat.DisposeAsync().AsTask();
            };
            chat.TurnEnded += onEnded;
            var outcome = await chat.SendAsync(TileWords.ActionPrompt(path, _pins?.Name(pin) ?? pin.Name, prompt));
            // The acknowledgement is positive for any outcome except Refused, even though the turn
            // has not finished yet.
            OnUi(() => TileWeb.Ack(web, id, outcome != SendOutcome.Refused));
            if (outcome != SendOutcome.Refused)
                return;
            chat.TurnEnded -= onEnded;
            await chat.DisposeAsync();
        }
        catch (GatewayException)
        {
            if (chat != null) await chat.DisposeAsync();
            OnUi(() => { Toast("Couldn’t Send to This Tile"); TileWeb.Ack(web, id, false); });
        }
    }

    /// <summary>A short message at the bottom of the page, announced to screen readers, with an optional Undo.</summary>
    void Toast(string text, Action? undo = null)
    {
        // Each toast replaces the previous one. The old timer is stopped so its Tick can't hide
        // the new toast early. A toast with Undo stays 5 seconds, a plain one 2 seconds.
        OnUi(() =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = GridSpacing, Children = { Kit.Text(text) } };
            if (undo != null)
            {
                var undoLink = new HyperlinkButton { Content = "Undo", Padding = new Thickness(4, 0, 4, 0) };
                // Undo runs at most from this one link, and hides the toast right after.
                undoLink.Click += (_, _) => { undo(); _toast.Visibility = Visibility.Collapsed; };
                row.Children.Add(undoLink);
            }
            _toast.Child = row;
            _toast.Visibility = Visibility.Visible;
            AutomationProperties.SetName(_toast, text);
            // MostRecent processing makes a screen reader drop older queued toasts in favour of
            // this one.
            FrameworkElementAutomationPeer.FromElement(_toast)?.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.MostRecent, text, "tiles");
            _toastTimer?.Stop();
            _toastTimer = Ui.CreateTimer();
            _toastTimer.Interval = TimeSpan.FromSeconds(undo != null ? 5 : 2);
            _toastTimer.IsRepeating = false;
            _toastTimer.Tick += (_, _) => _toast.Visibility = Visibility.Collapsed;
            _toastTimer.Start();
        });
    }

    /// <summary>
    /// Returns the trimmed text on the primary button, and null on Cancel or when the dialog
    /// couldn't open.
    /// </summary>
    async Task<string?> AskName(string title, string name, string action)
    {
        var box = new TextBox { Text = name, PlaceholderText = "Name" };
        AutomationProperties.SetAutomationId(box, "dashboard.page.name");
        var ok = await ShowDialog(new ContentDialog
        {
            Title = title, Content = box, XamlRoot = XamlRoot!,
            PrimaryButtonText = action, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        });
        return ok == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }

    /// <summary>
    /// Close is the default button, so only an explicit click on the action confirms.
    /// </summary>
    async Task<bool> Confirm(string title, string message, string action)
    {
        var ok = await ShowDialog(new ContentDialog
        {
            Title = title, XamlRoot = XamlRoot!,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = action, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
        });
        return ok == ContentDialogResult.Primary;
    }

    /// <summary>Shows a dialog; one that can't open (another is already up) counts as dismissed.</summary>
    static async Task<ContentDialogResult> ShowDialog(ContentDialog dialog)
    {
        // A dialog that throws on show, for example because another one is already open, counts as
        // dismissed rather than failing the caller.
        try { return await dialog.ShowAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { return ContentDialogResult.None; }
    }

    /// <summary>
    /// The one running toast timer, replaced by each new toast.
    /// </summary>
    DispatcherQueueTimer? _toastTimer;

    /// <summary>
    /// Rebuilds the scope flyout with a radio row per bot. Picking one saves it per account, drops
    /// every cell, re-renders and rebuilds this menu so the check mark and tooltip follow.
    /// </summary>
    void BuildFilter()
    {
        var flyout = new MenuFlyout();
        void Entry(string id, string title)
        {
            var item = new RadioMenuFlyoutItem { Text = title, GroupName = "scope", IsChecked = _scope == id };
            item.Click += (_, _) =>
            {
                _scope = id;
                if (_client is not null) Prefs.Set("scope." + _client.AccountId, id);
                _cells.Clear();
                Render();
                BuildFilter();
            };
            flyout.Items.Add(item);
        }
        Entry("all", "All Bots");
        // OrderBy is stable, so the "default" bot comes first and the others keep their order.
        foreach (var bot in _bots.OrderBy(b => b.Name == "default" ? 0 : 1))
            Entry(bot.Name, bot.DisplayName);
        _filter.Flyout = flyout;

        // A bare glyph has no name either — say which bot the filter's on.
        var filterTitle = _scope == "all" ? "All Bots" : BotName(_scope);
        ToolTipService.SetToolTip(_filter, filterTitle);
        AutomationProperties.SetName(_filter, filterTitle);
    }

    /// <summary>
    /// Multiline makes ^ match at the start of every line, so the marker is found on any line of
    /// the reply, not only the first.
    /// </summary>
    [GeneratedRegex(@"^MEDIA:(\S+)", RegexOptions.Multiline)]
    private static partial Regex MediaPathRx();
}

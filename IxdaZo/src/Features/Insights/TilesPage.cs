/*
 * Shows one account's pinned pages, pictures and files as cells on a scrolling canvas, with a
 * header, a pages band, a making strip and a toast layered over them. Shown binds the account's
 * cached stores from Ensure, subscribes to their Changed events and starts four loops (bots,
 * roster sync, job watch, live refresh) that share one cancellation token; Hidden cancels that
 * token, unsubscribes and shrinks the warm pool. The loops feed Reread and ReadThen, which fill
 * the TilePictures cache and then refresh only the cells in _cells. The scope and query decide
 * what Render shows, and also whether page shortcuts work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using IxdaZo.Features.Chat;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace IxdaZo.Features.Insights;

/// <summary>
/// Tiles: the pages, pictures and files your bots make, pinned per account
/// and laid out on a grid, with pages, a bot filter and search.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed partial class TilesPage : InsightsPage, IKeyRefreshing
{
    /// <summary>Tiles warm in the Web pool at most.</summary>
    public const int WarmLimit = 4;
    private const string PageDragPrefix = "hq-page:";
    private const string TileDragPrefix = "hq-tile:";
    private readonly Grid _header;
    private readonly TextBlock _count;
    private readonly StackPanel _headerButtons;
    private readonly StackPanel _band;
    private readonly StackPanel _makingBar;
    private readonly ScrollViewer _scroll;
    private readonly Canvas _canvas;
    private readonly Grid _root;
    private readonly Grid _overlay;
    private readonly Border _toast;
    private readonly TextBox _search;
    private readonly Button _filter;
    private readonly Button _newTileBar;
    private readonly Button _activityBar;
    private Taltedex.Core.Insights.TilePinStore? _pins;
    private Taltedex.Core.Insights.TileHidden? _hidden;
    private Taltedex.Core.Insights.TileSync? _sync;
    private Taltedex.Core.Insights.TileUpdates? _updates;
    private TilePictures? _pictures;
    private TileViewer? _viewer;
    private TaltedexClient? _client;
    private string? _warmAccount;
    private CancellationTokenSource? _life;
    private DispatcherQueueTimer? _toastTimer;
    private IReadOnlyList<Bot> _bots = Array.Empty<Bot>();
    /// <summary>
    /// Either "all" or a bot's Name; Shown restores it per account and BuildFilter's menu changes
    /// it.
    /// </summary>
    private string _scope = "all";
    /// <summary>
    /// The trimmed search text; a non-empty query hides the pages band through ShowsPages.
    /// </summary>
    private string _query = "";

    // the grid's measures
    public const double GridInset = 20;
    public const double GridSpacing = 12;
    public const double NameHeight = 22;
    /// <summary>
    /// Ids of selected tiles, cleared whenever the bot scope changes and when the page is hidden.
    /// </summary>
    private readonly HashSet<string> _selected = new();
    private readonly HashSet<string> _ringedPins = new(StringComparer.Ordinal);
    private bool _editing;
    /// <summary>
    /// Built cells keyed by pin id; this is the warm pool that TrimWarmPool caps and that belongs
    /// to _warmAccount.
    /// </summary>
    private readonly Dictionary<string, TileCell> _cells = new();
    private readonly TileLiveGuard _liveGuard = new();

    /// <summary>The saved view: cards, list or the grid.</summary>
    private static TilesView View
    {
        // Any saved value other than "cards" or "list", including none, falls back to the grid.
        get => Prefs.Get("view") switch
        {
            "cards" => TilesView.Cards,
            "list" => TilesView.List,
            _ => TilesView.Grid,
        };
        // Stores the lowercase enum name, so TilesView.Cards is saved as "cards", which the getter
        // maps back.
        set => Prefs.Set("view", value.ToString().ToLowerInvariant());
    }

    private static bool ShowsNames
    {
        // Names show unless the stored value is exactly "off".
        get => Prefs.Get("names") != "off";
        set => Prefs.Set("names", value ? null! : "off");
    }

    public TilesPage()
    {
        _search = new TextBox
        {
            PlaceholderText = "Search Tiles",
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_search, "Search Tiles");
        AutomationProperties.SetAutomationId(_search, "pins.search");
        // Every keystroke re-renders with the trimmed text, so a query of only spaces counts as
        // empty and keeps the pages band.
        _search.TextChanged += (_, _) => { _query = _search.Text.Trim(); Render(); };

        _count = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Kit.Brush("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _headerButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        _header = new Grid
        {
            Padding = new Thickness(GridInset, 0, GridSpacing, 4),
            MinHeight = 32,
            Children = { _count, _headerButtons },
        };

        _band = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Padding = new Thickness(GridInset, 2, GridInset, 8),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetName(_band, "Pages");

        _makingBar = new StackPanel
        {
            Spacing = 6,
            Padding = new Thickness(GridInset, 2, GridInset, 8),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_makingBar, "tiles.making.list");

        _canvas = new Canvas();
        _scroll = new ScrollViewer
        {
            Content = _canvas,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetAutomationId(_scroll, "pinned.list");
        _scroll.SizeChanged += (_, _) => Layout(); // the wrap width changed

        // Four rows: header, pages band, making strip, and the scrolling canvas, which takes all
        // remaining height.
        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_header);
        Grid.SetRow(_band, 1);
        _root.Children.Add(_band);
        Grid.SetRow(_makingBar, 2);
        _root.Children.Add(_makingBar);
        Grid.SetRow(_scroll, 3);
        _root.Children.Add(_scroll);

        _toast = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 24),
            Padding = new Thickness(16, 8, 10, 8),
            CornerRadius = new CornerRadius(18),
            Visibility = Visibility.Collapsed,
            Background = Kit.Brush("AcrylicInAppFillColorDefaultBrush"),
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };

        // The toast shares the grid cell with _root, so it floats over the bottom of the content
        // instead of taking a row.
        _overlay = new Grid { Children = { _root, _toast } };

        _newTileBar = Kit.BarButton("\uE710", "New Tile", () => ShowNewTileAsync());
        AutomationProperties.SetAutomationId(_newTileBar, "tile.new.bar");
        _activityBar = Kit.BarButton("\uE823", "Tile Activity", () => ShowActivityAsync());
        AutomationProperties.SetAutomationId(_activityBar, "tile.activity");
        // The click action does nothing; clicking opens the MenuFlyout that BuildFilter assigns to
        // the button.
        _filter = Kit.BarButton("\uE71C", "All Bots", () => { });
        AutomationProperties.SetAutomationId(_filter, "pins.filter");
        BarActions.Children.Add(_newTileBar);
        BarActions.Children.Add(_activityBar);
        BarActions.Children.Add(_filter);
        BarActions.Children.Add(_search);

        // Ctrl+N: a new Tile; absent on a Read only gateway
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        var ctrlN = new KeyboardAccelerator { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control };
        ctrlN.Invoked += (_, e) =>
        {
            // Returning without setting Handled leaves the key press unclaimed on a read-only
            // gateway.
            if (ReadOnlyGateway) return;
            e.Handled = true;
            _ = ShowNewTileAsync();
        };
        KeyboardAccelerators.Add(ctrlN);

        // Ctrl+1–9: switch Pages while they show
        for (int i = 0; i < 9; i++)
        {
            // A per-iteration copy, so each handler keeps its own index instead of the loop
            // variable's final value.
            int pageIndex = i;
            var ctrl = new KeyboardAccelerator { Key = (VirtualKey)((int)VirtualKey.Number1 + i), Modifiers = VirtualKeyModifiers.Control };
            ctrl.Invoked += (_, e) =>
            {
                // Works only while the band shows and there are at least two pages. Ctrl+3 gives
                // index 2, which needs three or more pages.
                if (!ShowsPages || _pins == null || _pins.Pages.Count <= 1 || pageIndex >= _pins.Pages.Count) return;
                e.Handled = true;
                SwitchToPage(_pins.Pages[pageIndex].Id);
            };
            KeyboardAccelerators.Add(ctrl);
        }

        // the cards follow the theme live
        ActualThemeChanged += (_, _) => ApplyThemeToCells();
    }

    private void OnThemeServiceChanged() => OnUi(ApplyThemeToCells);

    private void ApplyThemeToCells()
    {
        // Skipped while the app is stopping.
        if (AppShutdown.Stopping) return;
        var dark = ActualTheme == ElementTheme.Dark;
        // Each cell restyles itself; the returned tasks are not awaited, so all cells start
        // together.
        foreach (var cell in _cells.Values) cell.ApplyThemeAsync(dark);
    }

    /// <summary>Closes and forgets every built cell. Never its picture
    /// data: that lives in TilePictures and survives.</summary>
    private void ClearCells()
    {
        foreach (var cell in _cells.Values) cell.CloseWeb();
        _cells.Clear();
        _canvas.Children.Clear();
    }

    /// <summary>Closes the cells beyond the warm cap, keeping Web cells and
    /// the latest shown first.</summary>
    private void TrimWarmPool(HashSet<string>? keepIds = null)
    {
        // Ranks the candidate cells so that ones with a web view come first and the most recently
        // shown come next. The cells after the first budget entries are closed.
        var toClose = _cells.Where(kv => keepIds == null || !keepIds.Contains(kv.Key))
            .OrderByDescending(kv => kv.Value.HasWeb)
            .ThenByDescending(kv => kv.Value.ShownAt)
            .Select(kv => kv.Key)
            .ToList();
        // With keepIds, the kept cells use up part of the cap. If six cells exist and one id is
        // kept, five are ranked, budget is 3 and the two lowest are closed. If keepIds holds four
        // or more ids, budget is 0 and every other cell closes.
        int budget = keepIds == null ? WarmLimit : Math.Max(0, WarmLimit - keepIds.Count);
        foreach (var id in toClose.Skip(budget))
        {
            // A missing id is skipped instead of failing.
            if (!_cells.Remove(id, out var cell)) continue;
            cell.CloseWeb();
            _canvas.Children.Remove(cell);
        }
    }

    /// <summary>Ctrl+R: every Page re-reads its source and redraws.</summary>
    public void KeyRefresh() => RefreshAllTiles();

    /// <summary>Re-reads every page, then syncs the roster.</summary>
    private void RefreshAllTiles()
    {
        if (_pins == null) return;
        // Only pins that are pages are read again; pictures and files are left as cached.
        foreach (var pin in _pins.Pins.Where(p => p.IsPage)) Reread(pin.Id);
        SyncSoon();
        Toast("Refreshed Tiles");
    }

    /// <summary>One account's stores — tiles are per account — cached for
    /// the app's life.</summary>
    private static (Taltedex.Core.Insights.TilePinStore Pins, Taltedex.Core.Insights.TileHidden Hidden, Taltedex.Core.Insights.TileSync Sync, Taltedex.Core.Insights.TileUpdates Updates)
        Ensure(TaltedexClient client)
    {
        string account = client.AccountId;
        // Each account's stores are built once and then reused from Accounts for every later visit
        // and caller.
        if (Accounts.TryGetValue(account, out var pair)) return pair;
        var dir = Path.Combine(AppPaths.Root, "pages");
        // The pins, hidden and sync stores each get their own file under AppPaths.Root/pages,
        // chosen per account by FileFor.
        var pins = new Taltedex.Core.Insights.TilePinStore(Taltedex.Core.Insights.TilePinStore.FileFor(Path.Combine(dir, "pins"), account));
        var hidden = new Taltedex.Core.Insights.TileHidden(Taltedex.Core.Insights.TilePinStore.FileFor(Path.Combine(dir, "hidden"), account));
        var sync = new Taltedex.Core.Insights.TileSync(
            (method, p, t, ct) =>
            {
                // AppState.Client is read fresh: reconnects swap the client
                var c = AppState.Client;
                // Calls made with no client fail with a GatewayException carrying "offline"; the
                // sync loop and SyncSoon drop such failures.
                return c == null
                    ? throw new Taltedex.Core.Net.GatewayException("offline", "Not connected to the gateway.")
                    : c.Rpc.RequestAsync(method, p, t, ct);
            }, pins, hidden, Taltedex.Core.Insights.TilePinStore.FileFor(Path.Combine(dir, "sync"), account));
        // The updates store is bound to the Session of the client passed on the first call for
        // this account.
        var updates = new Taltedex.Core.Insights.TileUpdates(client.Session);
        pair = (pins, hidden, sync, updates);
        Accounts[account] = pair;
        return pair;
    }

    /// <summary>The account's pin store, shared with other views.</summary>
    internal static Taltedex.Core.Insights.TilePinStore PinsFor(TaltedexClient client) => Ensure(client).Pins;

    protected override void Shown()
    {
        // Cancels the loops from any earlier showing before new ones start, so loops never run
        // twice.
        _life?.Cancel();
        _life = new CancellationTokenSource();
        if (_pins != null) _pins.Changed -= OnPinsChanged;
        if (_hidden != null) _hidden.Changed -= OnPinsChanged;

        _client = Client;
        // Removing the handler before adding it keeps a single subscription however often Shown
        // runs.
        ThemeService.Changed -= OnThemeServiceChanged;
        ThemeService.Changed += OnThemeServiceChanged;
        if (_client == null)
        {
            ClearCells();
            _warmAccount = null;
            _filter.Visibility = _search.Visibility = _newTileBar.Visibility = _activityBar.Visibility = Visibility.Collapsed;
            SetBody(Kit.Empty("\uE718", "No Tiles Yet", "Pin the pages, pictures and files your bots make, and keep them one click away."));
            return;
        }
        var account = _client.AccountId;
        // Switching accounts drops every warm cell, since cells carry the previous account's
        // content.
        if (_warmAccount != account)
        {
            ClearCells(); // the warm tiles belong to the account that built them
            _warmAccount = account;
        }
        var stores = Ensure(_client);
        _pins = stores.Pins;
        _hidden = stores.Hidden;
        _sync = stores.Sync;
        _updates = stores.Updates;
        _pictures = TilePictures.Of(account);
        // These subscriptions are removed in Hidden and at the top of Shown, so a Shown without a
        // matching Hidden adds no second Render per change.
        _pins.Changed += OnPinsChanged;
        _hidden.Changed += OnPinsChanged;
        _bots = _client.Bots ?? Array.Empty<Bot>();
        // The saved scope is kept only if it is "all" or a bot in the client's current list;
        // otherwise it resets to "all". LoadBotsAsync later restores it and rebuilds the filter
        // with the fetched list.
        _scope = Prefs.Get("scope." + account) is { } s &&
                 (s == "all" || _bots.Any(b => b.Name == s)) ? s : "all";
        BuildFilter();
        SetBody(_overlay);
        // the chats of pending Makers are remembered again
        foreach (var chat in TileChats.ChatIds(account, PendingPrefs)) TileChats.RememberSession(chat);
        RestorePendingMakers();
        Render();

        // All four loops share this token and end together when Hidden cancels it.
        var ct = _life.Token;
        _ = LoadBotsAsync(ct);
        _ = SyncLoopAsync(ct);
        _ = WatchJobsAsync(ct);
        _ = LiveLoopAsync(ct);
    }

    protected override void Hidden()
    {
        // Stops every loop started in Shown and drops the token so a later Shown starts fresh.
        _life?.Cancel();
        _life = null;
        ThemeService.Changed -= OnThemeServiceChanged;
        _toastTimer?.Stop();
        _toastTimer = null;
        if (_pins != null) _pins.Changed -= OnPinsChanged;
        if (_hidden != null) _hidden.Changed -= OnPinsChanged;
        // update polls carry no page lifetime of their own — they stop here
        _updates?.CancelAllPolls();
        _viewer?.Close();
        // the making strip's rings go to sleep; the warm pool shrinks to the cap
        UiTree.DeactivateProgressRings(_makingBar);
        // With no kept ids the pool shrinks to WarmLimit, favouring web cells and then the ones
        // shown most recently.
        TrimWarmPool();
        _selected.Clear();
    }

    private void OnPinsChanged() => OnUi(Render);

    // ---- Data ------------------------------------------------------------
    private async Task LoadBotsAsync(CancellationToken ct)
    {
        if (_client == null) return;
        try
        {
            // Replaces the client's cached bot list, then restores the saved scope, rebuilds the
            // filter, restores pending makers and re-renders. A failure keeps the earlier list.
            var account = _client.AccountId;
            _bots = await _client.BotsAsync(ct);
            OnUi(() =>
            {
                if (Prefs.Get("scope." + account) is { } s && s != _scope && _bots.Any(b => b.Name == s))
                {
                    _scope = s;
                    _selected.Clear();
                }
                BuildFilter(); RestorePendingMakers(); Render();
            });
        }
        catch (Exception) { }
    }

    /// <summary>The roster sync, once a minute.</summary>
    private async Task SyncLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Syncs first and then waits, so a sync runs as soon as the page shows. Sync failures
            // are dropped so the loop keeps going, and cancellation during the wait ends it.
            if (_sync != null) try { await _sync.SyncAsync(ct); } catch (Exception) { }
            try { await Task.Delay(TimeSpan.FromSeconds(60), ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Syncs now and off the UI thread.</summary>
    private void SyncSoon()
    {
        // Takes the store at call time into a local so the background task uses it even if the
        // field changes. It has no token and runs to completion even after the page is hidden.
        var sync = _sync;
        if (sync == null) return;
        _ = Task.Run(async () => { try { await sync.SyncAsync(); } catch (Exception) { } });
    }

    /// <summary>Watches the pages' jobs: cards whose health changed are
    /// marked anew and pages whose job ran are read again.</summary>
    private async Task WatchJobsAsync(CancellationToken ct)
    {
        // The loop also ends if the stores are unset, although Shown sets them before it starts.
        while (!ct.IsCancellationRequested && _pins != null && _updates != null)
        {
            var pages = _pins.Pins.Where(p => p.IsPage).ToList();
            if (pages.Count > 0)
            {
                try
                {
                    // Returns the ids whose health marks changed and the ids whose jobs ran; both
                    // are applied on the UI thread, and only built cells get a new health mark.
                    var (marks, ran) = await _updates.RefreshAsync(pages, DateTimeOffset.Now, ct);
                    OnUi(() =>
                    {
                        foreach (var id in marks) if (_cells.TryGetValue(id, out var cell)) cell.SetHealth(Health(id));
                        foreach (var id in ran) Reread(id);
                    });
                }
                catch (Exception) { }
            }

            // quick only while something runs; a minute the rest of the time
            try { await Task.Delay(_updates.AnyUpdating ? TimeSpan.FromSeconds(15) : TimeSpan.FromSeconds(60), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Tiles on screen check in every ten seconds: one whose head
    /// names a refresh cadence is read again once it's due.</summary>
    private async Task LiveLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Waits before the first check, so the first check comes ten seconds after showing.
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch (OperationCanceledException) { break; }
            OnUi(() =>
            {
                if (_pictures == null) return;
                // Works on a copy of the keys, so only the cells built at that moment are checked.
                foreach (var id in _cells.Keys.ToList())
                {
                    var entry = _pictures.Get(id);
                    if (entry == null) continue;
                    TileNames.Head? head = entry.Head;
                    // Example: a head with RefreshSeconds 30, read 35 seconds ago, is re-read. One
                    // read 20 seconds ago waits for a later tick. Entries without a head or
                    // cadence are never re-read here.
                    if (head != null && head.RefreshSeconds is { } every &&
                        DateTimeOffset.UtcNow - entry.ReadAt >= TimeSpan.FromSeconds(every)) Reread(id);
                }
            });
        }
    }

    /// <summary>Reads one pin afresh, and reloads the open viewer when it
    /// shows that pin.</summary>
    private void Reread(string id)
    {
        if (_client == null || _pins == null || _pictures == null) return;
        var pin = _pins.Pins.FirstOrDefault(p => p.Id == id);
        if (pin == null) return;
        // Always forces a fresh read; the returned task is not awaited, so the viewer reload below
        // starts alongside it.
        _ = ReadThen(pin, true);
        if (_viewer?.Pin.Id == id) _viewer.ReloadAsync();
    }

    /// <summary>Reads one pin into the picture cache, notes its head, and
    /// refreshes its card when one is built.</summary>
    private async Task ReadThen(Taltedex.Core.Insights.TilePin pin, bool fresh)
    {
        if (_client == null || _pictures == null) return;
        // The cache is filled before anything else, so a pin with no built cell still gets its
        // head noted and its gone state reported.
        await _pictures.ReadAsync(_client.Session, pin, fresh);
        var entry = _pictures.Get(pin.Id);
        if (entry?.Head is { } head) _pins?.NotePage(pin.Id, head);
        // Only pages are reported to the updates store as gone.
        if (entry is { Gone: true } && pin.IsPage) _updates?.MarkGone(pin.Id);
        if (!_cells.TryGetValue(pin.Id, out var cell)) return;
        // A cell that already holds a web view reloads in place with the new HTML; any other cell
        // redraws from the cached entry with the current names setting and theme.
        if (cell.HasWeb && entry?.Html is { } freshHtml)
            cell.Reload(freshHtml);
        else cell.ShowPicture(entry!, ShowsNames, ActualTheme == ElementTheme.Dark, true);
        cell.SetHealth(Health(pin.Id));
    }

    /// <summary>The health one page shows now: gone outranks what the
    /// updates report.</summary>
    private Taltedex.Core.Insights.TileJobs.Health Health(string id)
    {
        var entry = _pictures?.Get(id);
        // A gone entry always wins; otherwise the updates store's health is used, and None is used
        // when that store is unset.
        return entry is { Gone: true }
            ? new(Taltedex.Core.Insights.TileJobs.HealthKind.Gone, "The page isn’t on your gateway anymore.")
            : _updates?.Health(id) ?? Taltedex.Core.Insights.TileJobs.Health.None;
    }

    // ---- Bot filter --------------------------------------------------------
    private void BuildFilter()
    {
        // The menu is rebuilt from scratch each time, since the check mark follows the current
        // _scope.
        var flyout = new MenuFlyout();
        void Item(string profile, string label)
        {
            var mi = new MenuFlyoutItem
            {
                Text = label,
                Icon = new FontIcon { Glyph = profile == _scope ? "\uE73E" : "\uE7C3" },
                Style = Kit.MenuItem,
            };
            AutomationProperties.SetAutomationId(mi, profile == "all" ? "pins.filter.all" : $"pins.filter.{profile}");
            // A choice saves the scope for this account, clears the selection, and rebuilds the
            // menu before rendering so the check mark moves.
            mi.Click += (_, _) => { _scope = profile; Prefs.Set("scope." + _client!.AccountId, profile); _selected.Clear(); BuildFilter(); Render(); };
            flyout.Items.Add(mi);
        }
        Item("all", "All Bots");
        // A stable sort that puts the bot named "default" first and keeps the others in their
        // given order.
        foreach (var b in _bots.OrderBy(b => b.Name == "default" ? 0 : 1))
            Item(b.Name, b.DisplayName);

        _filter.Flyout = flyout;
        var tip = _scope == "all" ? "All Bots" : BotName(_scope);
        ToolTipService.SetToolTip(_filter, tip);
        AutomationProperties.SetName(_filter, tip);
    }

    /// <summary>
    /// Uses the bot's DisplayName when it is known. Otherwise "default" becomes "Taltedex", and any
    /// other name has its hyphens turned into spaces, so "night-owl" is passed to
    /// ModelNames.TitleCase as "night owl".
    /// </summary>
    private string BotName(string profile) =>
        _bots.FirstOrDefault(b => b.Name == profile)?.DisplayName
        ?? (profile == "default" ? "Taltedex" : ModelNames.TitleCase(profile.Replace('-', ' ')));

    /// <summary>
    /// The pages band and the Ctrl+1–9 shortcuts apply only with all bots in scope and an empty
    /// search; picking one bot or typing a query turns both off.
    /// </summary>
    private bool ShowsPages => _scope == "all" && _query.Length == 0;
}

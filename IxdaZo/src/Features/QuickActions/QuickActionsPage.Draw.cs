/*
 * Loads the tile list from the store and, on first run, polls for the bot roster so a starter set
 * can be seeded before the page draws. Every edit copies the list, saves it, pushes it to the live
 * updater and redraws. Drawing filters tiles by page, search text and gateway, then lays them out
 * from the scroll width and text scale. The layout is either stacked rows of star columns or a
 * bento canvas with absolute positions. Focus is captured by automation id before the grid is
 * cleared and restored afterwards, with badges keyed by the tile beside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Jobs;
using IxdaZo.Services;
using IxdaZo.Shell;
using IxdaZo.Pages;
using IxdaZo.Features.Kanban;
using Taltedex.Core.Bots;
using Taltedex.Core.Jobs;
using Taltedex.Core.QuickActions;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage : Page, IKeyRefreshing
{
    async Task AddSectionHeaderAsync()
    {
        var name = await PageKit.PromptAsync(XamlRoot, "Add Section Header", "Group tiles under a collapsible heading.", "", "Add", "Daily Ops");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The main page is stored as a null PageId, so a section added on main carries no page id
        // while sections on other pages keep theirs.
        var tile = QuickTile.Create(QuickTileKind.Section, null, name.Trim(), null, null, false, null) with { PageId = _currentPage == "main" ? null : _currentPage };
        Change(l => l.Add(tile));
        _notice.Show("Added section " + tile.Name, 2, null, null, null);
    }

    void LoadList()
    {
        _list = QuickTileStore.Load(QuickActionsFeature.Store);
        _currentPage = QuickTileStore.CurrentPage(QuickActionsFeature.Store);
        // A stored current page that no longer exists falls back to main.
        if (_list.AllPages.All(p => p.Id != _currentPage)) _currentPage = "main";
        _hideOtherGateways = QuickTileStore.HidesOtherGateways(QuickActionsFeature.Store);
        // A list that already has tiles, or was seeded before, needs no starter set and draws
        // straight away.
        if (_list.Tiles.Count > 0 || _list.Seeded)
        {
            Reload();
            return;
        }
        // first run: show the page empty while the roster loads, then seed the starter set
        _seeding = true;
        Reload();
        // The source is also kept in _seedWait; the seeding task is not awaited, so LoadList
        // returns while the poll runs.
        var wait = _seedWait = new CancellationTokenSource();
        _ = SeedAsync(wait.Token);
    }

    async Task SeedAsync(CancellationToken ct)
    {
        // Polls up to 30 times at 200 ms, about six seconds, and stops early once SeedIfReady
        // settles a list. If the roster never arrives, the loop ends and the page still redraws
        // with _seeding cleared.
        for (int i = 0; i < 30 && !ct.IsCancellationRequested; i++)
        {
            if (SeedIfReady()) break;
            // Cancellation during the delay returns at once, leaving _seeding set and skipping the
            // redraw.
            try { await Task.Delay(200, ct); }
            catch (TaskCanceledException) { return; }
        }
        _seeding = false;
        Reload();
    }

    bool SeedIfReady()
    {
        // Tiles or the seeded flag may already be in the store from another path, and that list is
        // taken as settled.
        var stored = QuickTileStore.Load(QuickActionsFeature.Store);
        if (stored.Tiles.Count > 0 || stored.Seeded)
        {
            _list = stored;
            return true;
        }
        var hub = ListsHub.Current;
        // Without a hub, a loaded roster or at least one bot row, seeding waits for the next poll.
        if (hub == null || !hub.Bots.HasRoster || hub.Bots.Rows.FirstOrDefault() is not BotRow first) return false;
        // The stored list and the first bot's id and display name decide whether a starter set is
        // built; only a freshly seeded list is saved.
        var (list, seeded) = QuickTileStore.ListToShow(stored, (first.Id, first.Model.DisplayName));
        if (seeded)
        {
            QuickTileStore.Save(list, QuickActionsFeature.Store, true);
            AppLog.Note("quick-actions", "seeded the starter set");
        }
        _list = list;
        return true;
    }

    void Change(Action<QuickTileList> edit)
    {
        // The edit runs on a copy, so _list is replaced only after the edit returns; the new list
        // is then saved, sent to the live updater and redrawn, in that order.
        var copy = _list.Copy();
        edit(copy);
        _list = copy;
        QuickTileStore.Save(_list, QuickActionsFeature.Store, true);
        _live.UpdateTiles(_list.Tiles);
        Reload();
    }

    void Reload()
    {
        var stored = QuickTileStore.Load(QuickActionsFeature.Store);
        // The store replaces the in-memory list only when it holds something, so an empty store
        // read during first run does not wipe a list already in memory.
        if (stored.Seeded || stored.Tiles.Count > 0 || stored.Pages.Count > 0) _list = stored;
        if (_list.AllPages.All(p => p.Id != _currentPage)) _currentPage = "main";
        // Edit mode is dropped when no tiles exist anywhere, which matches the Edit button being
        // collapsed in that case.
        if (_list.TilesOn(_currentPage).Count == 0 && _list.Tiles.Count == 0) _editing = false;
        _edit.Content = _editing ? "Done" : "Edit";
        if (_editing) _edit.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        else _edit.ClearValue(FrameworkElement.StyleProperty);
        _edit.Visibility = _list.Tiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _pagesBar.Update(_list.AllPages, _currentPage, QuickTileLayout.SideFor(_scroll.ActualWidth));
        Draw();
    }

    List<QuickTile> CurrentVisibleTiles(QuickTileWorld world = null)
    {
        bool searching = _searchQuery.Length > 0;
        // VisibleTiles is told whether edit mode or a search is active.
        var tiles = _list.VisibleTiles(_currentPage, _editing | searching);
        // The gateway filter needs a world, so a call without one returns tiles unfiltered.
        if (_hideOtherGateways && world != null)
            tiles = tiles.Where(t => !QuickTileRules.IsOtherGateway(t, world)).ToList();
        if (searching)
        {
            var q = _searchQuery;
            // Section headers never match a search. A tile matches when the query appears,
            // case-insensitively, in its name, subtitle, bot name, command or url, and null fields
            // count as no match. For example, the query "deploy" matches a tile whose command is
            // "Deploy-All".
            tiles = tiles.Where(t => t.Known.GetValueOrDefault() != QuickTileKind.Section
                && (t.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || t.Subtitle(BotName(t.Bot)).Contains(q, StringComparison.OrdinalIgnoreCase)
                    || (t.BotName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (t.Command?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (t.Url?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))).ToList();
        }
        return tiles;
    }

    double TextScale()
    {
        // Any failure reading the text scale falls back to 1, the unscaled size.
        try { return _ui.TextScaleFactor; }
        catch (Exception) { return 1; }
    }

    (bool Compact, double Width, double Scale) Key() => QuickTileLayout.Key(_scroll.ActualWidth, TextScale());

    void TextScaleChanged(UISettings sender, object args)
    {
        // The event arrives off the UI thread and is queued onto the dispatcher. Shutdown is
        // checked on both sides because the queued work may run after shutdown begins.
        if (AppShutdown.Stopping) return;
        DispatcherQueue?.TryEnqueue(() =>
        {
            if (AppShutdown.Stopping || !IsLoaded) return;
            // Redraws only when width and scale give a different layout key from the last draw.
            if (_drawnKey != Key()) Draw();
        });
    }

    void Draw()
    {
        // Focus is captured before the grid is cleared, and only for controls inside the grid. The
        // key and state are replayed at the end of both the empty path and the full path.
        var focused = XamlRoot != null ? FocusManager.GetFocusedElement(XamlRoot) as Control : null;
        var focusKey = focused != null && Within(focused, _grid) ? FocusKey(focused) : null;
        var focusState = focused?.FocusState ?? FocusState.Unfocused;
        // A pending focus request is consumed once and queued at low priority so it runs after the
        // new cells exist, always as keyboard focus.
        if (_focusAfter != null)
        {
            var after = _focusAfter;
            _focusAfter = null;
            DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => Refocus(after, FocusState.Keyboard));
        }

        double scale = TextScale();
        _drawnKey = Key();
        _drawnBentoKey = QuickTileLayout.BentoKey(_scroll.ActualWidth, scale);
        // Progress rings in the old cells are deactivated before the children are dropped.
        UiTree.DeactivateProgressRings(_grid);
        _grid.Children.Clear();
        _pagesBar.Update(_list.AllPages, _currentPage, QuickTileLayout.SideFor(_scroll.ActualWidth));

        var world = World();
        var visible = CurrentVisibleTiles(world);
        // With nothing to show outside edit mode, the grid loses its padding. The empty view is
        // held back during seeding so it does not flash before the starter set appears.
        if (visible.Count == 0 && !_editing)
        {
            _grid.Padding = new Thickness(0);
            if (!_seeding) _grid.Children.Add(Empty());
            Refocus(focusKey, focusState);
            return;
        }

        var tiles = visible.ToList();
        // Stays -1 outside edit mode so no slot can match it; in edit mode it marks the Add tile
        // appended after the real tiles.
        int addIndex = -1;
        if (_editing)
        {
            addIndex = tiles.Count;
            tiles.Add(QuickTile.Create(QuickTileKind.Page, "quick-actions.add", null, null, null, false, null));
        }

        var plan = QuickTileLayout.Fit(tiles, _scroll.ActualWidth, scale);
        // Each stacked row becomes its own Grid of equal star columns, and each slot is placed by
        // its column and span.
        if (plan.Stacked)
        {
            _grid.Spacing = plan.Gap;
            _grid.Padding = new Thickness(plan.Side, plan.Top, plan.Side, plan.Bottom);
            foreach (var row in plan.Rows)
            {
                var line = new Grid { ColumnSpacing = plan.Gap };
                for (int c = 0; c < row.Columns; c++)
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                foreach (var slot in row.Slots)
                {
                    FrameworkElement cell = slot.Index == addIndex ? AddTile(plan) : BuildCell(tiles[slot.Index], world, plan);
                    Grid.SetColumn(cell, slot.Column);
                    Grid.SetColumnSpan(cell, slot.Span);
                    line.Children.Add(cell);
                }
                _grid.Children.Add(line);
            }
        }
        else
        {
            // The base width is the scroll width, or 800 before the first layout pass. Both side
            // margins are subtracted, with a floor of 240; for example, 1000 with a side of 24
            // gives 952.
            double width = Math.Max(240, (_scroll.ActualWidth > 0 ? _scroll.ActualWidth : 800) - 2 * plan.Side);
            var metrics = new QuickTileBentoMetrics(width, plan.Gap, false, QuickTileLayout.ScaleFor(scale), 116, 58, 76, 32, 22);
            // Bento placement uses only the visible tiles. The placement whose index equals
            // visible.Count is the Add tile, so the list with the appended Add entry is not used
            // here.
            var bento = QuickTileBento.Compute(visible, metrics, _editing);
            _grid.Spacing = 0;
            _grid.Padding = new Thickness(plan.Side, plan.Top, plan.Side, plan.Bottom);
            var canvas = new Canvas { Width = width, Height = Math.Max(0, bento.TotalHeight) };
            foreach (var place in bento.Placements)
            {
                FrameworkElement cell = place.Index == visible.Count ? AddTile(plan) : BuildCell(visible[place.Index], world, plan);
                cell.Width = place.Frame.Width;
                cell.Height = place.Frame.Height;
                Canvas.SetLeft(cell, place.Frame.X);
                Canvas.SetTop(cell, place.Frame.Y);
                canvas.Children.Add(cell);
            }
            _grid.Children.Add(canvas);
        }
        Refocus(focusKey, focusState);
    }

    static string FocusKey(Control focused)
    {
        var id = AutomationProperties.GetAutomationId(focused);
        // Ordinary controls are keyed by their automation id alone.
        if (id != BadgeId && id != ResizeId) return id;
        // a badge's own id is shared by every tile, so key it by the tile it sits beside
        if (VisualTreeHelper.GetParent(focused) is not Panel panel || panel.Children is not { Count: > 0 } || panel.Children[0] is not Control tile)
            return null;
        // The first child of the badge's panel is taken as the tile. For example, a tile with id
        // tile-7 gives "tile-7|" followed by the badge id, which Refocus splits apart again.
        return AutomationProperties.GetAutomationId(tile) + "|" + id;
    }

    void Refocus(string id, FocusState state)
    {
        // Nothing is restored when no control in the grid had focus.
        if (string.IsNullOrEmpty(id) || state == FocusState.Unfocused) return;
        string childId = null;
        string tileId = id;
        if (id.EndsWith("|" + BadgeId, StringComparison.Ordinal))
        {
            childId = BadgeId;
            // Strips the separator and the child id, leaving the tile's own id to search for.
            tileId = id.Substring(0, id.Length - (BadgeId.Length + 1));
        }
        else if (id.EndsWith("|" + ResizeId, StringComparison.Ordinal))
        {
            childId = ResizeId;
            tileId = id.Substring(0, id.Length - (ResizeId.Length + 1));
        }
        var target = Find(_grid, tileId);
        if (target == null) return;
        // If the tile's panel holds a sibling with the child id, that sibling takes focus instead
        // of the tile.
        if (childId != null && VisualTreeHelper.GetParent(target) is Panel panel)
        {
            var badge = panel.Children.OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == childId);
            if (badge != null) target = badge;
        }
        // Pointer focus is reapplied as programmatic, while keyboard focus stays keyboard.
        target.Focus(state == FocusState.Pointer ? FocusState.Programmatic : state);
    }

    static Control Find(DependencyObject at, string id)
    {
        // Searches depth-first through panels and border children only, so content inside other
        // controls is not searched.
        if (at is Control control && AutomationProperties.GetAutomationId(control) == id) return control;
        if (at is Panel panel)
        {
            foreach (var child in panel.Children)
                if (Find(child, id) is Control found) return found;
        }
        else if (at is Border border && border.Child is UIElement inner && Find(inner, id) is Control found)
        {
            return found;
        }
        return null;
    }

    static bool Within(DependencyObject element, DependencyObject ancestor)
    {
        // Walks up visual parents until it reaches the ancestor or the root.
        for (var at = element; at != null; at = VisualTreeHelper.GetParent(at))
            if (at == ancestor) return true;
        return false;
    }

    QuickTileWorld World()
    {
        var hub = ListsHub.Current;
        // Bot names are keyed by id, and the first row wins when ids repeat. Without a loaded
        // roster the map is null rather than empty.
        Dictionary<string, string> bots = hub == null || !hub.Bots.HasRoster
            ? null
            : hub.Bots.Rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().Model.DisplayName);
        var jobs = JobsServices.Store;
        var world = new QuickTileWorld(
            bots,
            QuickTileRun.WorldJobs(KnownJobs(jobs), jobs?.Scope ?? "all"),
            PageChoices().ToDictionary(p => p.Id, p => p.Title),
            null, null, null, null, null, null, null, null, null);
        // The live updater completes the world with its own data and the dashboard tiles.
        return _live.FillWorld(world, _dashboardTiles);
    }

    /// <summary>
    /// Null means no list is loaded yet, which is kept distinct from an empty list.
    /// </summary>
    static IReadOnlyList<CronJob> KnownJobs(JobsStore store) => store == null || !store.HasList ? null : store.Jobs;

    static IReadOnlyList<(string Key, string Title)> Jobs()
    {
        var store = JobsServices.Store;
        // Returns an empty list rather than null when no jobs are loaded.
        if (store == null || !store.HasList) return new List<(string, string)>();
        return store.Jobs.Select(j => (j.Key, store.Title(j))).ToList();
    }

    /// <summary>
    /// Leaves out this page and placeholder places, keeps the first place for each id, and labels
    /// places in the tools section as Tools and all others as Places.
    /// </summary>
    static IReadOnlyList<(string Id, string Title, string Group)> PageChoices() =>
        Places.All
            .Where(p => p.Id != "quick-actions" && p.Page != typeof(PlaceholderPage))
            .GroupBy(p => p.Id)
            .Select(g => g.First())
            .Select(p => (p.Id, p.Title, p.Section == "tools" ? "Tools" : "Places"))
            .ToList();

    /// <summary>
    /// Null when there is no profile or hub, or when the bot is unknown.
    /// </summary>
    static string BotName(string profile) =>
        profile != null && ListsHub.Current?.Bots.Bot(profile) is BotRow row ? row.Model.DisplayName : null;
}

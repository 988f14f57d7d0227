/*
 * Filters this account's pinned tiles, builds or reuses one cell per visible pin, and places the
 * cells on a canvas as a grid, gallery or list. Render is the main path: it gathers the visible
 * pins and live makers, sets which bars and header show, refreshes cached cells from _cells, then
 * calls Layout. _pins, _client, _scope, _query, _editing and _selected are shared state; cell
 * events change it and then redraw or update only the header. Layout needs the cells already on
 * the canvas and a scroll viewer with a positive width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core;
using Taltedex.Core.Insights;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Insights;

public sealed partial class TilesPage : InsightsPage, IKeyRefreshing
{
    /// <summary>All watching makers on THIS page's account right now.</summary>
    List<ActiveTileMaker> AccountMakers()
    {
        // With no client there is no account to match, so callers get an empty list and their
        // Count checks still work.
        if (_client is null) return new();
        // Makers for other accounts and makers that are not watching share ActiveMakers but are
        // left out here.
        return ActiveMakers.Where(m => m.AccountId == _client.AccountId && m.Watching).ToList();
    }

    /// <summary>The maker in progress on this pin, or null.</summary>
    ActiveTileMaker? WorkingMakerFor(string pinId)
    {
        if (_client is null) return null;
        // The first match wins, so if several watching makers share a pin only one is reported.
        return ActiveMakers.FirstOrDefault(
            m => m.AccountId == _client.AccountId && m.Watching && m.PinId == pinId);
    }

    /// <summary>True while a maker is in progress on this pin.</summary>
    bool IsWorkingOn(string pinId) => WorkingMakerFor(pinId) is not null;

    /// <summary>Header suffix describing the live makers, or null when there
    /// are none.</summary>
    static string? MakersHeaderSuffix(IReadOnlyList<ActiveTileMaker> makers)
    {
        // Null means no suffix, so Render's pattern match adds nothing to the count text.
        if (makers.Count == 0) return null;
        // A maker with no PinId is making a new tile, and one with a PinId is changing an existing
        // tile; two new and one change give "Making 2, changing 1…".
        int made = makers.Count(m => m.PinId is null);
        int changes = makers.Count(m => m.PinId is not null);
        if (made > 0 && changes > 0) return $"Making {made}, changing {changes}…";
        if (made > 0) return made == 1 ? "Making a tile…" : $"Making {made} tiles…";
        return changes == 1 ? "Changing a tile…" : $"Changing {changes} tiles…";
    }

    /// <summary>The one change page-view cells make: switch the current page
    /// and redraw.</summary>
    void SwitchToPage(string pageId)
    {
        // When the page is already current, returning early avoids a full Render for a repeated
        // page message.
        if (_pins is null || _pins.CurrentPage == pageId) return;
        _pins.CurrentPage = pageId;
        Render();
    }

    /// <summary>
    /// Filters run in order: hidden pins, then bot scope unless "all", then the current page when
    /// pages show, then search text matched case-insensitively in the current culture against name,
    /// label or session title.
    /// </summary>
    List<Taltedex.Core.Insights.TilePin> Visible()
    {
        if (_pins is null || _hidden is null) return new();
        IEnumerable<Taltedex.Core.Insights.TilePin> pins = _hidden.Visible(_pins.Pins);
        if (_scope != "all") pins = pins.Where(p => p.Profile == _scope);
        if (ShowsPages) pins = pins.Where(p => _pins.PageId(p) == _pins.CurrentPage);
        if (_query.Length > 0)
            pins = pins.Where(p =>
                _pins.Name(p).Contains(_query, StringComparison.CurrentCultureIgnoreCase) ||
                p.Label.Contains(_query, StringComparison.CurrentCultureIgnoreCase) ||
                p.SessionTitle.Contains(_query, StringComparison.CurrentCultureIgnoreCase));
        return pins.ToList();
    }

    string Subtitle(Taltedex.Core.Insights.TilePin pin)
    {
        string bot = BotName(pin.Profile);
        // In a single-bot scope the bot name adds nothing, so only the session title shows; in
        // "all", bot B with title "Notes" reads "B · Notes", and an empty title leaves just the
        // bot name.
        if (_scope != "all" && pin.SessionTitle.Length > 0) return pin.SessionTitle;
        return pin.SessionTitle.Length == 0 ? bot : bot + " · " + pin.SessionTitle;
    }

    void RenderMakingBar(IReadOnlyList<ActiveTileMaker> makers)
    {
        // Progress rings in the old cards are deactivated before Clear removes the cards.
        UiTree.DeactivateProgressRings(_makingBar);
        _makingBar.Children.Clear();
        if (makers.Count == 0) { _makingBar.Visibility = Visibility.Collapsed; return; }
        _makingBar.Visibility = Visibility.Visible;
        foreach (ActiveTileMaker m in makers)
        {
            ActiveTileMaker snap = m;
            // open goes to the maker's chat session, and cancel runs its CancelAction only when
            // one is set.
            _makingBar.Children.Add(TileMakingCard.Create(m,
                open: () => Navigator.Go(new ChatDestination(snap.Bot.Name, snap.SessionId, snap.DisplayTitle, "")),
                cancel: () => snap.CancelAction?.Invoke()));
        }
    }

    void Render()
    {
        if (_pins is null || _client is null) return;
        List<Taltedex.Core.Insights.TilePin> pins = Visible();
        var makers = AccountMakers();
        RenderMakingBar(makers);
        // "empty" means nothing at all: no pins, no search, no scope and no makers. A search or
        // scope that filters everything out does not count as empty, so its controls stay visible.
        bool empty = pins.Count == 0 && _query.Length == 0 && _scope == "all" && makers.Count == 0;
        // The bot filter only appears when there is more than one bot to choose from.
        _filter.Visibility = !empty && _bots.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _search.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        _newTileBar.Visibility = !empty && !ReadOnlyGateway ? Visibility.Visible : Visibility.Collapsed;
        _activityBar.Visibility = !empty || makers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _header.Visibility = empty && !_editing ? Visibility.Collapsed : Visibility.Visible;
        // When no pins remain while editing, edit mode ends, the selection clears and the header
        // is worked out again, since the earlier check kept it visible for editing.
        if (pins.Count == 0 && _editing)
        {
            _editing = false; _selected.Clear();
            _header.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        }
        // With 3 pins and one new maker, this is the item-count text for 3 followed by " · Making
        // a tile…".
        _count.Text = _editing && _selected.Count > 0
            ? $"{_selected.Count} Selected"
            : TileWords.ItemCount(pins.Count) + (MakersHeaderSuffix(makers) is { } suffix ? " · " + suffix : null);
        BuildHeaderButtons(pins);
        BuildBand();
        if (pins.Count == 0)
        {
            _canvas.Children.Clear();
            TrimWarmPool(null);                          // hold nothing off-screen
            _scroll.Content = EmptyState();
            return;
        }
        if (_scroll.Content != _canvas) _scroll.Content = _canvas;
        TilesView view = View;
        // Ids of the pins about to show; cached cells outside this set are trimmed and selections
        // outside it are dropped.
        var poolSet = pins.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        TrimWarmPool(poolSet);
        _selected.IntersectWith(poolSet);       // drop selections for pins that dropped out of the filter
        _canvas.Children.Clear();
        foreach (Taltedex.Core.Insights.TilePin p in pins)
        {
            TileCell cell;
            // A cached cell is reused only when its Tag matches the current view key. A change of
            // view or of name display builds a new cell, and the old cell's web content is closed
            // first.
            if (!_cells.TryGetValue(p.Id, out cell) || (string?)cell.Tag != Key(view))
            {
                if (_cells.TryGetValue(p.Id, out var gone)) gone.CloseWeb();
                cell = MakeCell(p, view);
                _cells[p.Id] = cell;
            }
            // Every cell is refreshed on every render, including its shown time, name, subtitle,
            // editing, selection, health, working and ring state.
            cell.ShownAt = DateTimeOffset.UtcNow;
            cell.Update(p);
            cell.SetName(_pins.Name(p));
            cell.SetSubtitle(Subtitle(p));
            cell.SetEditing(_editing);
            cell.SetSelected(_selected.Contains(p.Id));
            cell.SetHealth(Health(p.Id));
            cell.SetWorking(WorkingMakerFor(p.Id)?.TileWords);
            cell.SetRinged(_ringedPins.Contains(p.Id));
            _canvas.Children.Add(cell);
        }
        Layout();
    }

    /// <summary>
    /// Grid with names gives "Grid+names", so toggling ShowsNames also forces new cells.
    /// </summary>
    static string Key(TilesView view) => view + (ShowsNames ? "+names" : "");

    TileCell MakeCell(Taltedex.Core.Insights.TilePin pin, TilesView view)
    {
        var cell = new TileCell(pin, view, ShowsNames, Subtitle(pin)) { Tag = Key(view) };
        // While editing, activation does not open the page.
        cell.Activated += c => { if (!_editing) OpenPage(c.Pin); };
        cell.UnpinRequested += c =>
        {
            PickName? tile = TilePickName.FromPin(c.Pin);
            // The warning is added only when more than one maker for this bot and pin is running.
            string stillMaking = tile is null ? ""
                : ActiveMakers.Count(m => m.Bot.Name == tile.Origin.Profile && m.PinId == tile.PinId) > 1
                    ? " There are more in the making."
                    : "";
            Ask("Delete picture and tile?",
                $"The tile's name and the chat are not deleted." + stillMaking,
                "Delete tile and picture",
                delegate
                {
                    // On confirm, every maker for this bot and pin is shut down, iterating a
                    // ToList snapshot while Shutdown runs, before the picture is deleted.
                    if (tile is not null)
                        foreach (ActiveTileMaker m in ActiveMakers.Where(
                            x => x.Bot.Name == tile.Origin.Profile && x.PinId == tile.PinId).ToList())
                            m.Shutdown();
                    _pictures?.DeletePicture(c.Pin);
                });
        };
        cell.ResizeRequested += (c, size) => Resize(c.Pin, size);
        cell.SelectionToggled += c =>
        {
            // HashSet.Add returns false when the id is already selected, so one call decides
            // between selecting and deselecting.
            if (_selected.Add(c.Pin.Id)) c.SetSelected(true);
            else { _selected.Remove(c.Pin.Id); c.SetSelected(false); }
            _editing = true;   // Ctrl+click and a tile right-click start editing too
            _count.Text = $"{_selected.Count} Selected";
            // Only the header buttons are rebuilt here; the other cells are left alone, with no
            // full Render.
            BuildHeaderButtons(Visible());
        };
        // A page's JS error or size request came home.
        cell.WebMessage += (c, msg, web) =>
        {
            if (msg.Type == "resize")
            {
                // Both dimensions must be positive to fit the cell; any zero or negative value
                // clears the fitted size instead.
                double w = msg.Add("width"), h = msg.Add("height");
                if (w > 0 && h > 0) c.SetVisualSize(w, h);
                else ClearFittedSize(c.Pin.Id);          // gone: back to its own size
                return;
            }
            if (msg.Type == "_error")
            {
                // An empty error text becomes a generic message, and the replace panel only
                // redraws when this cell's health panel is the one open.
                _webErrors[c.Pin.Id] = msg.Error.Length > 0 ? msg.Error : "This page has stopped working.";
                if (_healthCell == c) RenderReplacePanel(c.Pin);
                return;
            }
            // All other message types go to TileWeb.Dispatch, whose outcome picks a chooser to
            // open or a page to switch to.
            TileWeb.Outcome outcome = TileWeb.Dispatch(c.Pin, msg, web, ReadyFeed(c.Pin), _client);
            switch (outcome)
            {
                case TileWeb.UserChat: ChooseUsers(c.Pin); break;
                case TileWeb.Tiles t: ChooseTiles(c.Pin, t.Sending); break;
                case TileWeb.Sessions se: ChooseSession(c.Pin, se.Sending); break;
                case TileWeb.Page pg: SwitchToPage(pg.PageId); break;
                // An error is recorded only when the message type needs a capability and the
                // missing piece is the service; other denials change nothing here.
                case TileWeb.Denied:
                    // When the installed service is too old for what the page
                    // asked for, say so.
                    if (TileWeb.Required(msg.Type).Length > 0
                        && WebCapabilities.For(c.Pin)
                               .Missing(c.Pin, _client?.BotListFeature() ?? BotListFeature.Unknown) is { } miss
                        && miss.Reason == WebCapabilities.MissService)
                        _webErrors[c.Pin.Id] =
                            $"A tile here can't {miss.Verb}: your installed Sessions Gateway is "
                            + $"{Cap(miss.Version)}, and it shipped in {Cap(miss.ServiceSince)}. "
                            + $"Update it and restart {c.Pin.DisplayProfile()}.";
                    break;
            }
        };
        var flyout = new MenuFlyout();
        flyout.Opening += (_, _) => BuildCellMenu(cell, flyout);
        cell.ContextFlyout = flyout;                 // single right-click path: Opening rebuilds it live
        // Every cell is both a drag source and a drop target, and the drag carries the pin id
        // under DragKey.
        cell.CanDrag = true; cell.AllowDrop = true;
        cell.DragStarting += (_, a) =>
        {
            a.Data.RequestedOperation = DataPackageOperation.Move;
            a.Data.SetData(DragKey, cell.Pin.Id);
        };
        cell.DragOver += (_, a) => { if (a.DataView.Contains(DragKey)) a.AcceptedOperation = DataPackageOperation.Move; };
        cell.Drop += async (_, a) =>
        {
            if (!a.DataView.Contains(DragKey)) return;
            a.AcceptedOperation = DataPackageOperation.None;
            var deferral = a.GetDeferral();
            var id = (string)await a.DataView.GetDataAsync(DragKey);
            deferral.Complete();
            if (_pins is null || _client is null) return;
            // The "all" scope maps to an empty scope string; the dragged id is moved relative to
            // the drop target's pin.
            string scope = _scope == "all" ? "" : _scope;
            _pins.Move(_pins.ListViewItems(scope), id, cell.Pin.Id);
            Redraw();
        };
        TilePictures.Entry? pic = _pictures?.Get(pin.Id);
        cell.ShowPicture(pic, ShowsNames, ActualTheme == ElementTheme.Dark,
            kick: true);
        // A read starts when there is no entry yet or the entry has no html, no image and no gone
        // or failure mark.
        if (pic is null || pic.Html is null && pic.Image is null && !pic.Gone && pic.Failure is null)
            ReadThen(pin, stopAfter: false);   // gone and failure count as resolved
        return cell;
    }

    void Layout()
    {
        double width = _scroll.ActualWidth;
        // Nothing is placed before the scroll viewer has a width, or while the empty state
        // replaces the canvas.
        if (width <= 0 || _scroll.Content != _canvas) return;
        var tiles = _canvas.Children.OfType<TileCell>().ToList();
        double height;
        switch (View)
        {
            case TilesView.Grid:
                (int columns, double size) = TileGridPacking.Metrics(width - GridInset * 2, GridSpacing, 1);
                // Square rows grow by NameHeight when names show under tiles.
                double square = size + (ShowsNames ? NameHeight : 0);   // height of one square row
                var placed = TileGridPacking.Place(tiles.Select(c => TileSizes.Span(c.Pin.TileSize)), columns);
                List<TileGridPacking.Cell> cells = placed.cells;
                for (int i = 0; i < tiles.Count; i++)
                {
                    TileGridPacking.Cell c = cells[i];
                    TileCell cell = tiles[i];
                    cell.SetGridMetrics(columns, size, GridSpacing);
                    Canvas.SetLeft(cell, GridInset + c.Column * (size + GridSpacing));
                    Canvas.SetTop(cell, 8 + c.Row * (square + GridSpacing));
                    cell.Width = c.Columns * size + (c.Columns - 1) * GridSpacing;
                    cell.Height = c.Rows * square + (c.Rows - 1) * GridSpacing;
                }
                // 8 top inset + block + 16 bottom gap
                height = 8 + placed.rowCount * square + Math.Max(0, placed.rowCount - 1) * GridSpacing + 16;
                break;

            case TilesView.Gallery:
                // A width of 1000 gives (1000-32)/320 = 3 columns, and Max keeps at least one on
                // narrow windows.
                int galleryCols = Math.Max(1, (int)((width - 32) / 320));   // page's column floor: 320px per tile
                double galleryWidth = (width - GridInset) / galleryCols - GridSpacing;
                // Tiles are 230+56 = 286 high from 600 wide upward, and 210+56 = 266 below that.
                double tileHeight = (width >= 600 ? 230 : 210) + 56;
                for (int i = 0; i < tiles.Count; i++)
                {
                    TileCell c = tiles[i];
                    Canvas.SetLeft(c, 16 + (i % galleryCols) * (galleryWidth + GridSpacing));
                    Canvas.SetTop(c, 8 + (i / galleryCols) * (tileHeight + 12));
                    c.Width = galleryWidth; c.Height = tileHeight;
                }
                // Row count is rounded up, so 7 tiles in 3 columns take 3 rows.
                height = 8 + Math.Ceiling((double)tiles.Count / galleryCols) * (tileHeight + 12) + 16;
                break;

            default:   // List
                for (int i = 0; i < tiles.Count; i++)
                {
                    TileCell c = tiles[i];
                    // Rows are 56 high on a 57 pitch, leaving a one-pixel gap between rows.
                    Canvas.SetLeft(c, 0); Canvas.SetTop(c, i * 57);
                    c.Width = width; c.Height = 56;
                }
                height = tiles.Count * 57 + 16;
                break;
        }
        // Canvas does not size itself from its children, so the width and height are set here to
        // give the scroll viewer a scrollable extent.
        _canvas.Width = width;
        _canvas.Height = height;
    }
}

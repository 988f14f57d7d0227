/*
 * Connects a tile page's menus, scope filter and drag-and-drop events to the page's shared state:
 * the pin store, the cell map, the selection and ring sets, and the page lifetime token. Menu
 * handlers pass each model, update, pause or frequency action to an async helper, together with
 * the messages for success and failure. Layout changes go through the pin store and are then
 * followed by SyncSoon. Drag payloads are text with a prefix, so a tile cell can ignore page-pill
 * drops and pull the tile id out of tile drops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Insights;

public sealed partial class TilesPage : InsightsPage, IKeyRefreshing
{
    /// <summary>drops a tile's ring highlight a few seconds after it was set.</summary>
    async Task ClearRingLaterAsync(string pinId)
    {
        // The ring stays for four seconds. The removal then runs on the UI thread, because the
        // ring set and the cells belong to the page.
        await Task.Delay(TimeSpan.FromSeconds(4));
        OnUi(() =>
        {
            // The id always leaves the ring set, even if its cell is already gone, so a stale id
            // never lingers.
            _ringedPins.Remove(pinId);
            if (_cells.TryGetValue(pinId, out var cell)) cell.SetRinged(false);
        });
    }

    static bool IsProfileBot(Bot bot, TilePin pin) => bot.Name == pin.Profile;

    /// <summary>
    /// A null pick is the only thing that separates a reset from PickTileModel.
    /// </summary>
    void ResetTileModel(TilePin pin, TileCronJob job) => ApplyTileModelAsync(pin, job, null);

    async void ChooseTileModel(TilePin pin, TileCronJob job, TaltedexClient client, string botName, TileModelPick modelOverride)
    {
        var pick = await TileModelChooserDialog.ShowAsync(XamlRoot, client.Session, pin.Profile, botName, modelOverride, ShowDialog);
        // A null result means the dialog was dismissed, so nothing is applied.
        if (pick != null) await ApplyTileModelAsync(pin, job, pick);
    }

    static void OpenJob(TileCronJob job) => Navigator.Open("jobs", job.Key);

    async void UpdateTileNow(TileUpdates updates, TileCronJob job, TilePin pin)
    {
        Toast("Updating…", null);
        // With no page lifetime, the fallback token means the poll can't be cancelled by leaving
        // the page.
        var token = _life?.Token ?? CancellationToken.None;
        try
        {
            await updates.UpdateNowAndPollAsync(job, pin, _ => OnUi(() =>
            {
                // Progress callbacks can arrive after shutdown or after the page's lifetime has
                // ended, so they stop here before touching the tile.
                if (AppShutdown.Stopping || _life == null) return;
                Reread(pin.Id);
            }), 45, token);
        }
        catch (GatewayException)
        {
            // A gateway failure becomes a toast instead of escaping the async void handler.
            Toast("Couldn’t Update", null);
        }
        catch (OperationCanceledException)
        {
            // Leaving the page ends the poll quietly.
        }
    }

    void FixTile(TilePin pin, TileJobs.Health health) => ShowChangeTileAsync(pin, false, TileJobs.FixPrefill(health.Why));

    async void ToggleTilePaused(TileUpdates updates, TileCronJob job, bool paused)
    {
        // The new state is the inverse of paused, and the message follows it. For example, paused
        // true resumes and reports "Updates Resumed".
        await Write(() => updates.SetPausedAsync(job, !paused, default),
            paused ? "Updates Resumed" : "Updates Paused", "Couldn’t Change Updates");
    }

    void KeepTileUpdated(TilePin pin, TileJobs.Frequency freq) => StartKeepUpdatedAsync(pin, freq);

    void PickTileModel(TilePin pin, TileCronJob job, TileModelPick pick) => ApplyTileModelAsync(pin, job, pick);

    async void SetTileFrequency(TileUpdates updates, TileCronJob job, TileJobs.Frequency freq)
    {
        await Write(() => updates.SetFrequencyAsync(job, freq, default),
            TileWords.UpdatesEvery(freq.Title), "Couldn’t Change Updates");
    }

    void AddScopeItem(MenuFlyout flyout, string id, string title)
    {
        var item = new RadioMenuFlyoutItem { Text = title, GroupName = "scope", IsChecked = _scope == id };
        item.Click += (_, _) =>
        {
            _scope = id;
            // The scope is stored per account under "scope." plus the account id. Without a client
            // it lasts only in memory.
            if (_client != null) Prefs.Set("scope." + _client.AccountId, id);
            // The tiles are re-rendered under the new scope before the filter control is rebuilt.
            Render();
            BuildFilter();
        };
        flyout.Items.Add(item);
    }

    void OpenCell(TileCell cell) => Open(cell.Pin);

    void UnpinCell(TileCell cell) => Unpin(cell.Pin);

    void ResizeCell(TileCell cell, TileSize size)
    {
        _pins?.SetSize(size, cell.Pin.Id);
        SyncSoon();
    }

    void ToggleCellSelected(TileCell cell)
    {
        // Add returns false when the id is already present, so a second click removes it, which
        // makes this a toggle.
        if (!_selected.Add(cell.Pin.Id)) _selected.Remove(cell.Pin.Id);
        Render();
    }

    void CellWebMessage(TileCell cell, TileWeb.Message message, WebView2 web) => OnWebMessage(cell.Pin, message, web);

    void CellMenuOpening(MenuFlyout flyout, TileCell cell) => FillMenu(flyout, cell.Pin);

    void CellDragStarting(TileCell cell, DragStartingEventArgs e)
    {
        // outside edit mode a tile can only be dragged onto another page
        if (!_editing)
        {
            // With fewer than two pages there is nowhere to move the tile, so the drag is
            // cancelled.
            if (_pins == null || _pins.Pages.Count < 2)
            {
                e.Cancel = true;
                return;
            }
        }
        e.Data.SetText(TileDragPrefix + cell.Pin.Id);
        e.Data.RequestedOperation = DataPackageOperation.Move;
    }

    void CellDragOver(DragEventArgs e)
    {
        // Leaving AcceptedOperation unset outside edit mode refuses the drop.
        if (_editing) e.AcceptedOperation = DataPackageOperation.Move;
    }

    async void CellDrop(TileCell cell, DragEventArgs e)
    {
        if (!_editing) return;
        bool hasText;
        // A failing format query is treated as having no usable data.
        try { hasText = e.DataView.Contains(StandardDataFormats.Text); }
        catch (Exception) { return; }
        if (!hasText) return;
        // The deferral keeps the drag data readable across the await. The finally block completes
        // it on every path, including early returns.
        var deferral = e.GetDeferral();
        try
        {
            var text = await e.DataView.GetTextAsync();
            // Page pills dropped on a tile are ignored.
            if (text.StartsWith(PageDragPrefix, StringComparison.Ordinal)) return;
            // Text without the tile prefix is taken as a raw id.
            var id = text.StartsWith(TileDragPrefix, StringComparison.Ordinal) ? text[TileDragPrefix.Length..] : text;
            // Dropping a tile onto itself moves nothing.
            if (id != cell.Pin.Id)
            {
                _pins?.Move(id, cell.Pin.Id);
                SyncSoon();
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            AppLog.Note("tiles", "drop failed: " + ex.GetType().Name);
        }
        finally
        {
            deferral.Complete();
        }
    }

    async void AddPageClick(TilePinStore pins)
    {
        var name = await AskName("New Page", "", "Add");
        // A null name means the prompt was cancelled, so no page is added.
        if (name != null)
        {
            pins.AddPage(name, null);
            SyncSoon();
        }
    }

    static bool IsCurrentPage(TilePinStore pins, TilePage page) => page.Id == pins.CurrentPage;

    void UpdateAllPageTiles() => UpdateAllPageTilesAsync();

    void PauseAllPageTiles() => SetAllPageTilesPausedAsync(true);

    void ResumeAllPageTiles() => SetAllPageTilesPausedAsync(false);

    void PagePillClick(TilePage page) => SwitchToPage(page.Id);

    static void PagePillDragStarting(TilePage page, DragStartingEventArgs e)
    {
        e.Data.SetText(PageDragPrefix + page.Id);
        e.Data.RequestedOperation = DataPackageOperation.Move;
    }

    static void PagePillDragOver(ToggleButton pill, DragEventArgs e)
    {
        e.AcceptedOperation = DataPackageOperation.Move;
        pill.BorderBrush = Kit.Brush("AccentFillColorDefaultBrush");
        pill.BorderThickness = new Thickness(2);
    }

    static void PagePillDragLeave(ToggleButton pill)
    {
        // ClearValue returns both properties to their style defaults instead of pinning fixed
        // values.
        pill.ClearValue(Control.BorderBrushProperty);
        pill.ClearValue(Control.BorderThicknessProperty);
    }
}

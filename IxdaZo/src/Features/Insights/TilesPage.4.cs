/*
 * Serves the tile dashboard's activity sheet, each tile's context menu, version history, model
 * override and tile opening. Pins come from `_pins` and update jobs from `_updates`. Every bulk
 * path first awaits `PrefetchAsync` for the tiles' profiles, then looks each pin up with
 * `LookupAsync`. Gateway writes go through `Write`, which turns a `GatewayException` into a toast
 * and a false result. Local edits to pins are followed by `SyncSoon`. `_viewer` and `_overlay`
 * hold the one open tile viewer, and `ReadOnlyGateway` keeps write actions away from a gateway
 * that refuses them.
 */
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using IxdaZo.Features.Attachments;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

// The Taltedex tab — an editable tile dashboard for the connected Taltedex instance.

namespace IxdaZo.Features.Insights;

public sealed partial class TilesPage : InsightsPage, IKeyRefreshing
{
    // ----- activity -----

    private async Task ShowActivityAsync()
    {
        // Without a client, pin store, update service and a XamlRoot to host the dialog, the
        // method returns silently and shows nothing.
        if (_client is null || _pins is null || _updates is null || XamlRoot is null) return;
        // The sheet lists LIVE tiles only — a hidden tile stays where it is (bar), it just
        // isn't announced.
        var pages = (_hidden?.Visible(_pins.Pins) ?? _pins.Pins).Where(p => p.IsPage).ToList();
        // The prefetch is awaited before the loop, so every per-pin lookup below runs after it has
        // completed.
        await _updates.PrefetchAsync(pages.Select(p => p.Profile));
        var scheduled = new List<TileActivityRow>();
        foreach (var pin in pages)
        {
            var (job, found) = await _updates.LookupAsync(pin);
            // Tiles whose lookup finds nothing, or finds a null job, are left off, so the sheet
            // can open with no rows.
            if (!found || job is null) continue;
            // The first bot whose name equals the pin's profile supplies the model. A missing bot
            // or an empty model leaves the label null instead of passing an empty string to
            // `DisplayModelName`.
            var modelFull = _bots.FirstOrDefault(b => b.Name == pin.Profile)?.Model;
            var model = modelFull is { Length: > 0 } ? ModelNames.DisplayModelName(modelFull) : null;
            scheduled.Add(new TileActivityRow(pin, _pins.Name(pin), BotName(pin.Profile), model, job));
        }
        // A single-tile run or pause toasts its own result. The two all-page callbacks instead
        // collect counts and toast once at the end.
        await TileActivityDialog.ShowAsync(
            XamlRoot,
            AccountMakers(),
            scheduled,
            m => Navigator.Go(new ChatDestination(m.Bot.Name, m.SessionId, m.DisplayTitle)),
            m => m.CancelAction?.Invoke(),
            async job =>
            {
                // `Write` absorbs gateway failures as a toast, so this callback never throws a
                // `GatewayException` back into the dialog.
                await Write(() => _updates.RunNowAsync(job), "Updating…", "Couldn’t Update");
            },
            async (job, pause) => await Write(
                () => _updates.SetPausedAsync(job, pause), pause ? "Updates Paused" : "Updates Resumed",
                "Couldn’t Change Updates"),
            UpdateAllPageTilesAsync,
            SetAllPageTilesPausedAsync,
            ShowDialog);
    }

    /// Update ALL of the CURRENT page's tiles in one gesture — the activity sheet's
    /// "Update All" button. Runs every tile on the shown page that has updates
    /// configured and isn't paused.
    private async Task UpdateAllPageTilesAsync()
    {
        if (_updates is null || ReadOnlyGateway) return;
        // `Visible()` scopes the run to the shown page's tiles, not to every live page tile the
        // sheet lists.
        var pages = Visible().Where(p => p.IsPage).ToList();
        await _updates.PrefetchAsync(pages.Select(p => p.Profile));
        int triggered = 0;
        foreach (var pin in pages)
        {
            var (job, found) = await _updates.LookupAsync(pin);
            // Paused jobs are skipped, so Update All never runs a tile whose updates were paused.
            if (!found || job is null || TileJobs.IsPaused(job)) continue;
            // A null `done` suppresses per-tile success toasts in favor of the one summary below.
            // Each failing tile still toasts "Couldn’t Update" and is not counted.
            if (await Write(() => _updates.RunNowAsync(job), done: null, failed: "Couldn’t Update"))
            {
                triggered++;
                // Only tiles whose run was accepted are reread.
                Reread(pin.Id);
            }
        }
        // The toast reads "No active tile jobs on this page" for 0 runs, "Updating 1 tile…" for 1,
        // and "Updating 3 tiles…" for 3.
        Toast(triggered == 0
            ? "No active tile jobs on this page"
            : $"Updating {triggered} {(triggered == 1 ? "tile" : "tiles")}…");
    }

    /// Pause/resume ALL of the CURRENT page's tiles' updates — the activity sheet's
    /// pause/resume-all. Tiles already in the requested state are left alone.
    private async Task SetAllPageTilesPausedAsync(bool pause)
    {
        if (_updates is null || ReadOnlyGateway) return;
        var pages = Visible().Where(p => p.IsPage).ToList();
        await _updates.PrefetchAsync(pages.Select(p => p.Profile));
        int changed = 0;
        foreach (var pin in pages)
        {
            var (job, found) = await _updates.LookupAsync(pin);
            // A job already in the requested state is skipped. With pause true and the job already
            // paused, `IsPaused(job) == pause` holds and the tile is left alone.
            if (!found || job is null || TileJobs.IsPaused(job) == pause) continue;
            if (await Write(() => _updates.SetPausedAsync(job, pause),
                done: null, failed: "Couldn’t Change Updates"))
                changed++;
        }
        // A zero count also results when every attempted write failed, so this message follows the
        // failure toasts.
        Toast(changed == 0
            ? pause ? "All tile updates already paused" : "No paused tile updates on this page"
            : pause ? "Updates Paused" : "Updates Resumed");
    }

    // ----- context menu -----

    private void FillMenu(MenuFlyout menu, TilePin pin)
    {
        // The flyout is cleared first so a refill never stacks on items from an earlier fill.
        // Without a pin store it stays empty.
        menu.Items.Clear();
        if (_pins is null) return;
        // The store is captured in a local so the click handlers below keep using this same
        // instance even if `_pins` changes later.
        var pins = _pins;
        var name = pins.Name(pin);
        // The disabled first entry only shows the tile's display name as a header.
        menu.Items.Add(new MenuFlyoutItem { Text = name, IsEnabled = false });

        // Size on the grid only.
        if (View == TilesView.Grid)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(new MenuFlyoutItem { Text = "Size", IsEnabled = false });
            foreach (var size in TileSizes.All)
            {
                // The shared `GroupName` makes the size entries mutually exclusive, and the tile's
                // current size starts checked.
                var item = new RadioMenuFlyoutItem
                {
                    Text = TileSizes.Title(size),
                    GroupName = "size",
                    IsChecked = pin.TileSize == size,
                };
                AutomationProperties.SetAutomationId(item, "pin.size." + TileSizes.Raw(size));
                // `foreach` gives each iteration its own `size`, so every handler sets the size it
                // was built for.
                item.Click += (_, _) => { pins.SetSize(size, pin.Id); SyncSoon(); };
                menu.Items.Add(item);
            }
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        Item(menu, "Open", pin.IsPage ? "\uE774" : "\uE8A7", () => Open(pin));
        // The entry appears only when the pin recorded a non-empty session id.
        if (pin.SessionId.Length > 0)
            // Chat's own jump-link vocabulary — the pin remembered the session.
            Item(menu, "Show in Chat", "\uE8BD", () => ShowInChat(pin));
        if (pin.IsPage)
        {
            var imageItem = new MenuFlyoutItem
            {
                Text = "Share as Image…",
                Icon = new FontIcon { Glyph = "\uEB9F" },
            };
            AutomationProperties.SetAutomationId(imageItem, "tile.share-image");
            // Fire-and-forget: the click handler neither awaits the share nor sees its errors.
            imageItem.Click += (_, _) => _ = ShareAsImageAsync(pin);
            menu.Items.Add(imageItem);
        }
        // URL tiles get neither Share nor Save As. Save As additionally needs
        // `TileFiles.IsGatewayFile` to accept the pin.
        if (pin.Kind != TileKind.Url)
            Item(menu, "Share…", "\uE72D", () => this.Share(pin));
        if (pin.Kind != TileKind.Url && TileFiles.IsGatewayFile(pin))
            Item(menu, "Save As…", "\uE74E", () => SaveAs(pin));
        // Either label copies `pin.Value`; only the wording follows the tile kind.
        Item(menu, pin.Kind == TileKind.Url ? "Copy Link" : "Copy Path", "\uE8C8", () =>
        {
            MediaActions.CopyText(pin.Value);
            Toast("Copied");
        });

        menu.Items.Add(new MenuFlyoutSeparator());
        if (pin.IsPage)
        {
            // Change rewrites this tile; Duplicate starts a copy of it. Both need a
            // writable gateway and a tile file on it.
            if (!ReadOnlyGateway && pin.GatewayPath is not null)
            {
                Item(menu, "Change…", "\uE70F", () => ShowChangeTileAsync(pin));
                Item(menu, "Duplicate…", "\uE8C8", () => ShowChangeTileAsync(pin, duplicate: true));
            }
            // Every page tile gets the Updates submenu, even on a read-only gateway. Its contents
            // are filled asynchronously.
            menu.Items.Add(UpdatesMenu(pin));
        }
        var versionsItem = VersionsItem(pin);
        // The entry is left out when `VersionsItem` returns null.
        if (versionsItem is not null) menu.Items.Add(versionsItem);
        Item(menu, "Rename…", "\uE8AC", () => RenameTile(pin));
        if (ShowsPages)
        {
            var move = new MenuFlyoutSubItem { Text = "Move to Page", Icon = new FontIcon { Glyph = "\uE8AB" } };
            // A pin moves to any page but the one it is on.
            var here = pins.PageId(pin);
            // The pin's current page is excluded. With a single page the submenu gets no page
            // entries, so the check below skips the separator and only New Page… remains.
            foreach (var p in pins.Pages.Where(p => p.Id != here))
            {
                var page = p;
                var to = new MenuFlyoutItem { Text = page.Name };
                to.Click += (_, _) =>
                {
                    pins.SetPage(page.Id, pin.Id);
                    SyncSoon();
                    Toast(TileWords.MovedTo(page.Name));
                };
                move.Items.Add(to);
            }
            if (move.Items.Count > 0) move.Items.Add(new MenuFlyoutSeparator());
            var newPage = new MenuFlyoutItem { Text = "New Page…", Icon = new FontIcon { Glyph = "\uE710" } };
            newPage.Click += async (_, _) =>
            {
                // Cancelling the name prompt yields null, and nothing is created.
                var title = await AskName("New Page", "", "Add");
                if (title is null) return;
                // The page must exist before its id can be passed to `SetPage`, so creation comes
                // first.
                var page = pins.AddPage(title);
                pins.SetPage(page.Id, pin.Id);
                SyncSoon();
            };
            move.Items.Add(newPage);

            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(move);
        }
        if (View == TilesView.Grid)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            Item(menu, "Edit Tiles", "\uE740", () => SetEditing(true));
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        // The favorites action is keyed by pin id and uses the name read when the menu was filled.
        menu.Items.Add(QuickActions.FavoritesPinAction.ForDashboardTile(pin.Id, name, null,
            added => Toast(added ? "Added to Favorites" : "Removed from Favorites")));
        Item(menu, "Unpin", "\uE77A", () => Unpin(pin));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Remove passes through a confirmation carrying the tile's name, while Unpin runs at once.
        Item(menu, "Remove", "\uE74D", () => ConfirmRemove(pin, name));
    }

    /// <summary>
    /// Every item this helper adds runs its action on click and gets no automation id.
    /// </summary>
    private static void Item(MenuFlyout menu, string text, string glyph, Action run)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += (_, _) => run();
        menu.Items.Add(item);
    }

    /// Whether the connected gateway refuses writes — gates Change/Duplicate and the
    /// update actions.
    private bool ReadOnlyGateway => CommandCenterModel.IsReadOnlyGateway(_client);

    /// The menu's version-history ENTRY + its offer rule (TileVersionsModel.Offer).
    /// Null when the tile can't own/read history at all.
    private MenuFlyoutItem? VersionsItem(TilePin pin)
    {
        // `None` hides the entry, `Full` enables it, and any other offer shows it greyed out.
        var offer = TileVersionsModel.Offer(pin, ReadOnlyGateway, includeRolledBack: true);
        if (offer == TileVersionsOffer.None) return null;
        var item = new MenuFlyoutItem
        {
            Text = "Versions",
            Icon = new FontIcon { Glyph = "\uE81C" },
            IsEnabled = offer == TileVersionsOffer.Full,
        };
        AutomationProperties.SetAutomationId(item, "tile.versions");
        // The tooltip is set only when the model supplies a non-null subtitle.
        if (TileVersionsModel.MenuSubtitle(pin) is { } subtitle)
            ToolTipService.SetToolTip(item, subtitle);
        item.Click += (_, _) => ShowVersions(pin);
        return item;
    }

    /// Opens the tile's version history.
    private async Task ShowVersions(TilePin kept)
    {
        if (_client is null || _pins is null || XamlRoot is null) return;
        var session = _client.Session;
        // The pin may have been edited while the menu was up (a rename is the realistic
        // race) — the model must present the CURRENT pin, not the right-click instant's.
        var pin = _pins.Pins.FirstOrDefault(p => p.Id == kept.Id) ?? kept;
        var name = _pins.Name(pin);
        // Without an update service `hasJob` stays false, and a shown version is never reported to
        // the bot.
        bool hasJob = false;
        if (_updates is not null)
        {
            var (job, found) = await _updates.LookupAsync(pin);
            hasJob = found && job is not null;
        }
        // A read-only gateway gets a reader that refuses every mutation.
        var model = ReadOnlyGateway
            ? new TileVersionsModel(pin, name, path => new TileVersionReader(session, pin.Profile, path))
            : TileVersionsModel.WritableFor(pin, name, path => new TileVersionStore(session, pin.Profile, path));
        await TileVersionsSheet.ShowAsync(
            XamlRoot,
            model,
            (version, title) => OpenVersion(version, title),
            ShowDialog,
            number =>
            {
                // Recording the shown version, syncing and rereading happen before the toast. The
                // bot is told only when a job exists, the tile has a gateway path and a bot with
                // the tile's profile name is found.
                _pins.NoteVersion(pin.Id, number);
                SyncSoon();
                Reread(pin.Id);
                Toast(TileWords.VersionShownToast(name, number));
                if (hasJob && pin.GatewayPath is { } path)
                {
                    var bot = _bots.FirstOrDefault(b => b.Name == pin.Profile);
                    if (bot is not null)
                        _ = NotifyRolledBackAsync(pin, path, bot, name, number);
                }
            },
            BotName(pin.Profile),
            hasJob);
    }

    /// Tells the tile's producing bot that the tile was rolled back, so its updates
    /// follow the restored version.
    private async Task NotifyRolledBackAsync(
        TilePin pin, string path, Bot bot, string name, int version)
    {
        if (_client is null) return;
        await StartTileMakerAsync(
            bot,
            subtitle: $"its updates follow Version {version}",
            instruction: TilePromptBuilder.RolledBackPrompt(path, name, version),
            toast: $"Rolled back {name} to Version {version}",
            size: pin.TileSize, pageId: _pins?.PageId(pin) ?? "main",
            pin: pin, jobHome: true, updatePath: path);
    }

    /// Preview a stored version in a tile viewer; the title names the version.
    private void OpenVersion(TilePin version, string title)
    {
        if (_client is null) return;
        // Only one viewer is open at a time; an earlier one is closed before the new one is built.
        _viewer?.Close();
        var viewer = new TileViewer(_client.Session, version, title, model: null);
        viewer.Closed += () =>
        {
            _overlay.Children.Remove(viewer);
            // The identity check keeps a late `Closed` from an older viewer from clearing a newer
            // `_viewer`.
            if (_viewer == viewer) _viewer = null;
        };
        // Every tile preview carries Share — it lands on the PREVIEWED version.
        viewer.ShareRequested += p => this.Share(p);
        _viewer = viewer;
        _overlay.Children.Add(viewer);
    }

    // ----- updates -----

    private MenuFlyoutSubItem UpdatesMenu(TilePin pin)
    {
        var sub = new MenuFlyoutSubItem { Text = "Updates", Icon = new FontIcon { Glyph = "\uE823" } };
        AutomationProperties.SetAutomationId(sub, "tile.updates");
        // This disabled placeholder is shown while `FillUpdatesMenuAsync` runs. The submenu is returned
        // without waiting for it.
        sub.Items.Add(new MenuFlyoutItem { Text = "Updating…", IsEnabled = false });
        _ = FillUpdatesMenuAsync(pin, sub);
        return sub;
    }

    /// Sets (or clears, with a null pick) the tile's model override and reconciles the
    /// tile's update job with it.
    private async Task ApplyTileModelAsync(TilePin pin, TileCronJob job, TileModelPick? pick)
    {
        if (_client is null || _updates is null || _pins is null || ReadOnlyGateway) return;
        var accountId = _client.AccountId;
        // The override is stored under the job's key before the pin itself records the same
        // provider and model.
        new TileModelSettings(accountId, TileModelPrefs).SetOverride(pick, job.Key);
        _pins.SetModelOverride(pin.Id, pick?.Provider, pick?.Model);
        // Cards/caches follow the change NOW, before the job is reconciled.
        SyncSoon();
        var outcome = await TileModelSync.Shared.ReconcileAsync(
            job, accountId, TileModelPrefs, _updates, ReadOnlyGateway, push: true);
        // The tile's next lookup reads the effective model fresh rather than any job
        // lookup cached earlier.
        _updates.Forget(pin.Profile);
        // Only a `Failed` outcome reports an error. Any other outcome toasts the new choice, and a
        // null pick shows "Tile Default".
        if (outcome.Kind == TileModelSync.OutcomeKind.Failed)
            Toast("Couldn’t Change the Model");
        else
            Toast(pick is null ? "Tile Default" : TileModels.Name(pick));
    }

    // ----- tile actions -----

    private async Task<bool> Write(Func<Task> write, string? done, string failed)
    {
        // Only `GatewayException` is caught; any other exception reaches the caller. The bool
        // result feeds the all-page counters.
        try
        {
            await write();
            if (done is not null) Toast(done);
            return true;
        }
        catch (GatewayException)
        {
            Toast(failed);
            return false;
        }
    }

    private void Open(TilePin pin)
    {
        // Tiles don't open while the dashboard is in editing mode.
        if (_client is null || _editing) return;
        // A URL tile is a navigation target, not a file path.
        switch (TileFiles.OpeningOf(pin))
        {
            case TileFiles.Opening.Url:
                if (Uri.TryCreate(pin.Value, UriKind.Absolute, out var url) && url.Scheme is "http" or "https")
                    _ = Launcher.LaunchUriAsync(url);
                return;

            case TileFiles.Opening.External:
                OpenOutside(pin);
                return;
        }
        // Tiles that are neither URL nor external openings fall through to the in-app viewer.
        _viewer?.Close();
        var viewer = new TileViewer(_client.Session, pin, _pins?.Name(pin) ?? pin.Name);
        viewer.ShareRequested += p => this.Share(p);
        viewer.Closed += () =>
        {
            _overlay.Children.Remove(viewer);
            if (_viewer == viewer) _viewer = null;
        };
        viewer.WebMessage += (p, m, web) => OnWebMessage(p, m, web);
        _viewer = viewer;
        _overlay.Children.Add(viewer);
        // The update service is captured in a local so the background lookup isn't affected by
        // later changes to `_updates`.
        var updates = _updates;
        if (pin.IsPage && updates is not null)
        {
            // Look up the tile's update job and show its status on the open viewer.
            _ = Task.Run(async () =>
            {
                var (job, _) = await updates.LookupAsync(pin);
                // The short status is computed against the local time at the moment the lookup
                // finishes.
                if (job is not null) OnUi(() => viewer.SetStatus(TileJobs.ShortStatus(job, DateTimeOffset.Now)));
            });
        }
    }
}

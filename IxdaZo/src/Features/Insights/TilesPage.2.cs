/*
 * Builds the page's controls from scratch on every render: the header buttons, the band of page
 * pills and the menus for each page. Each builder clears its panel and makes every control again,
 * so its handlers capture the selection, the shown tiles and the page list as they stood at that
 * render. A command changes the pin store and then calls SyncSoon, or changes page state and calls
 * Render; the next render builds the controls again from the new state. In edit mode the header
 * offers batch actions on the selected tile ids. Otherwise one view button carries a flyout with
 * view choices, editing, updates and new pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Insights;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Insights;

public sealed partial class TilesPage
{
    /// <summary>The header buttons follow the mode. Normally that is how the
    /// view is chosen and how the page switcher is reached.</summary>
    void BuildHeaderButtons(List<TilePin> shown)
    {
        // Each call rebuilds the header, so the old buttons and their handlers are dropped first
        // and do not pile up.
        _headerButtons.Children.Clear();
        if (_editing)
        {
            // Done stands alone at the right. The selection buttons would squeeze it
            // or wrap the header to a second line, so they open as flyouts.
            var allSelected = shown.Count > 0 && _selected.Count == shown.Count;
            var all = new Button
            {
                Content = allSelected ? "Clear Selection" : "Select All",
                FontSize = 12,
                Padding = new Thickness(10, 4, 10, 5)
            };
            AutomationProperties.SetAutomationId(all, "tiles.batch.select");
            all.Click += (_, _) =>
            {
                // Select All adds ids to the set, so ids selected earlier stay selected; Render
                // then rebuilds the header with the new label.
                if (allSelected) _selected.Clear();
                else foreach (var pin in shown) _selected.Add(pin.Id);
                Render();
            };
            _headerButtons.Children.Add(all);

            // Size, Move and Unpin need both a selection and a store, so with nothing selected
            // only Select All, Updates and Done remain.
            if (_selected.Count > 0 && _pins != null)
            {
                var size = new DropDownButton { Content = "Size", FontSize = 12, Padding = new Thickness(10, 4, 8, 5) };
                AutomationProperties.SetAutomationId(size, "tiles.batch.size");
                var sizes = new MenuFlyout();
                foreach (var value in TileSizes.All)
                {
                    var item = new MenuFlyoutItem { Text = TileSizes.Title(value) };
                    // Each item walks a snapshot of the selected ids and gives every one the
                    // chosen size; unlike Move and Unpin, it leaves the selection in place.
                    item.Click += (_, _) => { foreach (var id in _selected.ToList()) _pins.SetSize(value, id); SyncSoon(); };
                    sizes.Items.Add(item);
                }
                size.Flyout = sizes;
                _headerButtons.Children.Add(size);

                // Moving is offered only when there is more than one page, and the list holds
                // every page, the current one included.
                if (_pins.Pages.Count > 1)
                {
                    var move = new DropDownButton { Content = "Move to Page", FontSize = 12, Padding = new Thickness(10, 4, 8, 5) };
                    AutomationProperties.SetAutomationId(move, "tiles.batch.move");
                    var pages = new MenuFlyout();
                    foreach (var page in _pins.Pages)
                    {
                        var p = page;
                        var item = new MenuFlyoutItem { Text = p.Name };
                        item.Click += (_, _) =>
                        {
                            // After the move the selection is cleared and a toast names the target
                            // page.
                            foreach (var id in _selected.ToList()) _pins.SetPage(p.Id, id);
                            _selected.Clear();
                            SyncSoon();
                            Toast(TileWords.MovedTo(p.Name));
                        };
                        pages.Items.Add(item);
                    }
                    move.Flyout = pages;
                    _headerButtons.Children.Add(move);
                }

                var unpin = new Button
                {
                    Content = $"Unpin ({_selected.Count})",
                    FontSize = 12,
                    Padding = new Thickness(10, 4, 10, 5)
                };
                AutomationProperties.SetAutomationId(unpin, "tiles.batch.unpin");
                unpin.Click += (_, _) =>
                {
                    // The count is read before the selection is cleared, so the toast can report
                    // it: 3 gives "Unpinned 3 tiles" and 1 gives "Unpinned 1 tile".
                    var n = _selected.Count;
                    foreach (var id in _selected.ToList()) _pins.Unpin(id);
                    _selected.Clear();
                    SyncSoon();
                    Toast($"Unpinned {n} {(n == 1 ? "tile" : "tiles")}");
                };
                _headerButtons.Children.Add(unpin);
            }

            // With ReadOnlyGateway the update commands are left out. The tasks they start are
            // discarded, not awaited, so the click handler returns without waiting for them.
            if (!ReadOnlyGateway)
            {
                var updates = new DropDownButton { Content = "Updates", FontSize = 12, Padding = new Thickness(10, 4, 8, 5) };
                AutomationProperties.SetAutomationId(updates, "tiles.batch.updates");
                var menu = new MenuFlyout();
                Item(menu, "Update All Now", "\uE72C", () => _ = UpdateAllPageTilesAsync());
                Item(menu, "Pause All Updates", "\uE769", () => _ = SetAllPageTilesPausedAsync(true));
                Item(menu, "Resume All Updates", "\uE768", () => _ = SetAllPageTilesPausedAsync(false));
                updates.Flyout = menu;
                _headerButtons.Children.Add(updates);
            }

            var done = new Button { Content = "Done", Style = Kit.Style("AccentButtonStyle"), FontWeight = FontWeights.SemiBold };
            AutomationProperties.SetAutomationId(done, "tiles.edit.done");
            // Leaving edit mode through SetEditing also clears the selection.
            done.Click += (_, _) => SetEditing(false);
            _headerButtons.Children.Add(done);
            return;
        }

        // The icon follows the current view, and any view other than Grid or List gets the third
        // glyph. The click action is empty, so the button works only through the flyout attached
        // further down.
        var view = Kit.BarButton(View switch { TilesView.Grid => "\uF0E2", TilesView.List => "\uE8A9", _ => "\uE8FD" }, "View As", () => { });
        AutomationProperties.SetAutomationId(view, "pins.view");
        var menu2 = new MenuFlyout();
        // A disabled item serves as the title above the view choices.
        menu2.Items.Add(new MenuFlyoutItem { Text = "View As", IsEnabled = false });
        foreach (var kind in new[] { TilesView.Grid, TilesView.List, TilesView.Compact })
        {
            var k = kind;
            // The shared group name keeps one view checked. The automation id uses the lowercased
            // view name, such as pins.view.compact.
            var radio = new RadioMenuFlyoutItem { Text = TileWords.ViewTitle(k), GroupName = "view", IsChecked = View == k };
            AutomationProperties.SetAutomationId(radio, "pins.view." + k.ToString().ToLowerInvariant());
            radio.Click += (_, _) => { View = k; Render(); };
            menu2.Items.Add(radio);
        }

        // Show Names and Edit Tiles appear only in Grid view, so edit mode can be entered only
        // from the grid.
        if (View == TilesView.Grid)
        {
            menu2.Items.Add(new MenuFlyoutSeparator());
            var names = new ToggleMenuFlyoutItem { Text = "Show Names", IsChecked = ShowsNames };
            names.Click += (_, _) => { ShowsNames = !ShowsNames; Render(); };
            menu2.Items.Add(names);
        }

        // Editing lives here with the other settings. A gallery is a
        // dashboard, not a room for a permanent pencil.
        if (View == TilesView.Grid)
        {
            var edit = new MenuFlyoutItem { Text = "Edit Tiles", Icon = new FontIcon { Glyph = "\uE740" } };
            edit.Click += (_, _) => SetEditing(true);
            menu2.Items.Add(edit);
        }

        if (!ReadOnlyGateway)
        {
            menu2.Items.Add(new MenuFlyoutSeparator());
            Item(menu2, "Update All Now", "\uE72C", () => _ = UpdateAllPageTilesAsync());
            Item(menu2, "Pause All Updates", "\uE769", () => _ = SetAllPageTilesPausedAsync(true));
            Item(menu2, "Resume All Updates", "\uE768", () => _ = SetAllPageTilesPausedAsync(false));
        }

        // New Page stays reachable here even when the band is hidden, which happens with fewer
        // than two pages. A null name from AskName skips the add.
        if (ShowsPages)
        {
            menu2.Items.Add(new MenuFlyoutSeparator());
            var page = new MenuFlyoutItem { Text = "New Page…", Icon = new FontIcon { Glyph = "\uE710" } };
            page.Click += async (_, _) =>
            {
                var name = await AskName("New Page", "", "Add");
                if (name != null) { _pins?.AddPage(name, null); SyncSoon(); }
            };
            menu2.Items.Add(page);
        }

        view.Flyout = menu2;
        _headerButtons.Children.Add(view);
    }

    void SetEditing(bool on)
    {
        // A repeated call does nothing, so it causes no extra render. Turning editing off drops
        // the selection, so old ids do not carry into the next edit session.
        if (_editing == on) return;
        _editing = on;
        if (!on) _selected.Clear();
        Render();
    }

    void BuildBand()
    {
        _band.Children.Clear();
        // The band shows only when there is a store, pages are shown and there are at least two
        // pages. With one page it stays hidden, and New Page in the view menu is the way to add
        // another.
        if (_pins == null || !ShowsPages || _pins.Pages.Count < 2) { _band.Visibility = Visibility.Collapsed; return; }
        // The store is held in a local, so every handler built here acts on this store.
        var pins = _pins;
        _band.Visibility = Visibility.Visible;
        var pages = pins.Pages;
        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var index = i;
            // A page with a symbol gets its glyph beside its name; a null or empty symbol shows
            // the name alone.
            UIElement content = !string.IsNullOrEmpty(page.Symbol)
                ? new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = {
                        new FontIcon { Glyph = TileSymbolGlyphs.Glyph(page.Symbol), FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = page.Name, VerticalAlignment = VerticalAlignment.Center }
                    }
                }
                : new TextBlock { Text = page.Name };
            // The pill is checked when its page is the current page. The page with id main can
            // receive drops but cannot be dragged.
            var pill = new ToggleButton
            {
                Content = content,
                IsChecked = page.Id == pins.CurrentPage,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 4, 12, 5),
                AllowDrop = true,
                CanDrag = page.Id != "main"
            };
            AutomationProperties.SetName(pill, page.Name);
            AutomationProperties.SetAutomationId(pill, "dashboard.page." + page.Id);
            // Clicking a pill makes its page current and renders the whole view again.
            pill.Click += (_, _) => { pins.SetCurrentPage(page.Id); Render(); };
            pill.ContextFlyout = PageMenu(pins, page, index, pages.Count);
            // The drag carries only the page id, stored under the PageDrag key.
            if (page.Id != "main") pill.DragStarting += (_, e) => e.Data.Properties[PageDrag] = page.Id;
            // A move is accepted only when the data holds a page id other than this pill's own, so
            // dropping a pill on itself does nothing.
            pill.DragOver += (_, e) => { e.AcceptedOperation = e.DataView.Properties.TryGetValue(PageDrag, out var d) && (string)d != page.Id ? DataPackageOperation.Move : DataPackageOperation.None; };
            pill.DragLeave += (_, e) => { e.AcceptedOperation = DataPackageOperation.None; };
            pill.Drop += (_, e) =>
            {
                // The drop repeats the DragOver check before it passes the dragged id and this
                // pill's id to MovePage.
                if (e.DataView.Properties.TryGetValue(PageDrag, out var d) && (string)d != page.Id)
                { pins.MovePage((string)d, page.Id); SyncSoon(); }
            };
            _band.Children.Add(pill);
        }
        var add = new Button
        {
            Content = new FontIcon { Glyph = "\uE710", FontSize = 12 },
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 6, 10, 6)
        };
        AutomationProperties.SetName(add, "New Page");
        AutomationProperties.SetAutomationId(add, "dashboard.page.add");
        add.Click += async (_, _) =>
        {
            var name = await AskName("New Page", "", "Add");
            if (name != null) { pins.AddPage(name, null); SyncSoon(); }
        };
        _band.Children.Add(add);
        // FindIndex gives -1 when the current page id matches no page, and Math.Max turns that
        // into 0, so the options menu then serves the first page. The early return above ensures
        // at least two pages, so pages[current] is in range.
        var current = Math.Max(0, pages.ToList().FindIndex(p => p.Id == pins.CurrentPage));
        var currentPage = pages[current];
        var options = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 12 },
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 6, 10, 6)
        };
        AutomationProperties.SetName(options, "Page Options");
        AutomationProperties.SetAutomationId(options, "dashboard.page.menu");
        var optionsMenu = PageMenu(pins, currentPage, current, pages.Count);
        // The options menu is the current page's menu plus the update commands, which are added
        // only when the gateway is not read-only.
        if (!ReadOnlyGateway)
        {
            optionsMenu.Items.Add(new MenuFlyoutSeparator());
            Item(optionsMenu, "Update All Now", "\uE72C", () => _ = UpdateAllPageTilesAsync());
            Item(optionsMenu, "Pause All Updates", "\uE769", () => _ = SetAllPageTilesPausedAsync(true));
            Item(optionsMenu, "Resume All Updates", "\uE768", () => _ = SetAllPageTilesPausedAsync(false));
        }
        options.Flyout = optionsMenu;
        _band.Children.Add(options);
    }

    /// <summary>
    /// Builds the menu used both by a pill's context flyout and by the options button; index and
    /// total decide which moves it offers.
    /// </summary>
    MenuFlyout PageMenu(TilePinStore pins, TilePage page, int index, int total)
    {
        var menu = new MenuFlyout();
        var rename = new MenuFlyoutItem { Text = "Rename…", Icon = new FontIcon { Glyph = "\uE8AC" } };
        rename.Click += async (_, _) =>
        {
            var name = await AskName("Rename Page", page.Name, "Rename");
            if (name != null) { pins.RenamePage(page.Id, name); SyncSoon(); }
        };
        menu.Items.Add(rename);

        // Every page can wear a glyph, Main included: it is part of how the
        // owner tells pages apart. No icon is the default.
        var icon = new MenuFlyoutSubItem { Text = "Icon", Icon = new FontIcon { Glyph = "\uE735" } };
        // No Icon shares the radio group with the symbol items, so at most one of them is checked.
        // It is checked for a null or empty symbol, and choosing it stores null.
        var noIcon = new RadioMenuFlyoutItem { Text = "No Icon", GroupName = "page-icon", IsChecked = string.IsNullOrEmpty(page.Symbol) };
        noIcon.Click += (_, _) => { pins.SetPageSymbol(page.Id, null); SyncSoon(); };
        icon.Items.Add(noIcon);
        icon.Items.Add(new MenuFlyoutSeparator());
        foreach (var (symbol, title) in TilePage.SymbolChoices)
        {
            var name = symbol;
            // Each choice is checked when it equals the page's symbol, and clicking it stores that
            // symbol.
            var radio = new RadioMenuFlyoutItem { Text = title, GroupName = "page-icon", IsChecked = page.Symbol == name, Icon = new FontIcon { Glyph = TileSymbolGlyphs.Glyph(name) } };
            radio.Click += (_, _) => { pins.SetPageSymbol(page.Id, name); SyncSoon(); };
            icon.Items.Add(radio);
        }

        menu.Items.Add(icon);

        // The page with id main gets only Rename and Icon, so it cannot be moved or deleted from
        // this menu.
        if (page.Id != "main")
        {
            // Move Left needs index 2 or more, so no page is moved into index 0. With four pages,
            // index 1 offers only Move Right, index 2 offers both and index 3 offers only Move
            // Left.
            if (index > 1)
            {
                var left = new MenuFlyoutItem { Text = "Move Left", Icon = new FontIcon { Glyph = "\uE72B" } };
                left.Click += (_, _) => { pins.MovePage(page.Id, -1); SyncSoon(); };
                menu.Items.Add(left);
            }
            if (index < total - 1)
            {
                var right = new MenuFlyoutItem { Text = "Move Right", Icon = new FontIcon { Glyph = "\uE72A" } };
                right.Click += (_, _) => { pins.MovePage(page.Id, 1); SyncSoon(); };
                menu.Items.Add(right);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            var delete = new MenuFlyoutItem { Text = "Delete Page", Icon = new FontIcon { Glyph = "\uE74D" } };
            // The click waits for the confirmation flow below to finish.
            delete.Click += async (_, _) => { await ConfirmDeletePage(page); };
            menu.Items.Add(delete);
        }
        return menu;
    }

    /// <summary>
    /// Deletes a page and asks first only when the page holds tiles; an empty page is deleted
    /// without a prompt.
    /// </summary>
    async Task ConfirmDeletePage(TilePage page)
    {
        if (_pins == null) return;
        var tiles = _pins.OnPage(page.Id).Count();
        if (tiles > 0)
        {
            // The message gets the tile count and the first page's name, or Main when there are no
            // pages.
            var main = _pins.Pages.FirstOrDefault()?.Name ?? "Main";
            // Declining leaves the page and its tiles untouched.
            if (!await Confirm(TileWords.DeletePageTitle(page.Name),
                               TileWords.DeletePageMessage(tiles, main), "Delete Page")) return;
        }
        // The delete runs after a confirmed prompt, or at once for an empty page. SyncSoon follows
        // it, as it follows the other store changes here.
        _pins.DeletePage(page.Id);
        SyncSoon();
    }
}

/*
 * Adds icon menu entries that run a callback on click, and routes page menu choices to the folder,
 * page and preset actions.
 */
using System;
using Taltedex.Core.QuickActions;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage
{
    void MenuItem(MenuFlyout menu, string text, string glyph, Action run)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += (_, _) => run();
        menu.Items.Add(item);
    }

    /// <summary>
    /// The returned task is not awaited, so the menu click returns straight away.
    /// </summary>
    void MenuNewFolder() => AddSectionHeaderAsync();
    void MenuNewPage() => AddPageAsync();
    void MenuPresets() => ShowPresetsAsync();
    void MenuToggleOtherGateways(ToggleMenuFlyoutItem gwFilter)
    {
        // The checked state is saved to the store and then applied by a full redraw.
        _hideOtherGateways = gwFilter.IsChecked;
        QuickTileStore.SetHidesOtherGateways(_hideOtherGateways, QuickActionsFeature.Store);
        Draw();
    }
}

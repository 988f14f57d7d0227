/*
 * Adds the picked preset's shortcut tiles to the current quick-actions page. A dialog picks the
 * preset, and the tiles are generated from the first bot and the goal in progress. Only tiles the
 * list lacks are merged in, and then the live view is refreshed from the list.
 */
using IxdaZo.Features.Bots;
using IxdaZo.Shell;
using Taltedex.Core.Bots;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage : Page, IKeyRefreshing
{
    /// <summary>
    /// Preset flyout: build the picked preset's tiles from the first bot and
    /// the in-progress goal, then add the ones the page doesn't have yet —
    /// after clearing the page when the pick asked to replace it.
    /// </summary>
    private async Task<FavoritePresetsDialog.Result?> PresetsAsync()
    {
        // The dialog is given the current page's name, or "Home" when no page matches the current
        // id.
        var name = _list.AllPages.FirstOrDefault(p => p.Id == _currentPage)?.Name ?? "Home";
        var picked = await FavoritePresetsDialog.ShowAsync(XamlRoot, name);
        // A null pick ends here, leaving the tiles unchanged.
        if (picked == null) return null;
        // Generation's inputs: the first bot's id and model, if there is one.
        var bot = ListsHub.Current?.Bots.Rows.FirstOrDefault();
        // Without a bot, null is passed and generation gets no bot input.
        var botIn = bot is null ? ((string, string)?)null : (bot.Id, bot.Model.DisplayName);
        // Goal-heading tiles use the goal that is active.
        var goal = _live.Tasks?.Goals.FirstOrDefault(g => g.State == Taltedex.Core.Tasks.GoalState.Active);
        var taskIn = goal is null ? ((string, string)?)null : (goal.Id, goal.Shown);
        var generated = FavoritePresets.Tiles(picked.Preset, botIn, taskIn, _currentPage);
        // Tiles are merged into the list before the live view below is handed the list's tiles, so
        // the refresh includes the new ones.
        Change(l =>
        {
            if (picked.ReplaceCurrentPage)
                l.RemoveOnPage(_currentPage);
            l.AddMissing(generated);
        });
        _live.UpdateTiles(_list.Tiles);
        _notice.Show($"Applied {FavoritePresets.Title(picked.Preset)}");
        return picked;
    }
}

/*
 * Shows the presets dialog and, outside edit mode, adds the generated tiles in a single list
 * change, first clearing the current page when the user chose to replace it.
 */
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.QuickActions;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage
{
    async Task ShowPresetsAsync()
    {
        // This is true only when the current page id matches an existing page; the same value
        // fills both context flags.
        bool onPage = _list.Pages.Any(p => p.Id == _currentPage);
        var picked = await FavoritePresetsDialog.ShowAsync(XamlRoot,
            new FavoritePresetsDialog.Context(onPage, onPage), _editing);
        // A null result or null tile list changes nothing, and neither does anything picked while
        // editing.
        if (picked?.Tiles is { } generated && !_editing)
            _list.Modify(l =>
            {
                if (picked.ReplaceCurrentPage)
                    l.RemoveOnPage(_currentPage);
                foreach (var t in generated) l.Add(t);
            });
    }
}

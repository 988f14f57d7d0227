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
    async Task<FavoritePresetsDialog.Result?> ShowPresetsAsync()
    {
        // Nothing picked while editing changes the page, so the picker waits until editing is
        // done; PresetsAsync shows it, clears the page when asked and adds the preset's tiles in
        // a single list change.
        if (_editing) return null;
        return await PresetsAsync();
    }
}

/*
 * A place counts as real only when its id matches the route and its page is not the placeholder; a
 * section toggle goes through one list change.
 */
using Taltedex.Core.QuickActions;
using IxdaZo.Pages;
using IxdaZo.Shell;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage
{
    bool OpensRealPlace(Place x, QuickTileRoute.Page r) => x.Id == r.Id && x.Page != typeof(PlaceholderPage);
    void ToggleRouteSection(QuickTileRoute.ToggleSection r) => Change(l => l.ToggleSection(r.Id));
}

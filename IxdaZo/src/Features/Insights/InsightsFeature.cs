/*
 * Registers the five insights pages under their place ids and installs the update hook.
 */
using IxdaZo.Features.Gateways;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Insights;

public static class InsightsFeature
{
    public static void Register()
    {
        Places.Register("command-center", typeof(CommandCenterPage));
        Places.Register("usage", typeof(UsagePage));
        Places.Register("spawn-tree", typeof(SpawnTreePage));
        Places.Register("star-map", typeof(StarMapPage));
        Places.Register("tiles", typeof(TilesPage));
        // The hook does nothing unless AppState has a client.
        UpdateTaltedexView.UpdateHook = (root, afterUpdated) =>
        {
            if (AppState.Client is { } client) UpdateSheet.Update(client, root, afterUpdated);
        };
    }
}

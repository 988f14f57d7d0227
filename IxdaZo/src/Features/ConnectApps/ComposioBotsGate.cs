namespace IxdaZo.Features.ConnectApps;

/// <summary>
/// Set while the page turns Composio on or off for bots, so the reconciler leaves the bots alone
/// until that change is through.
/// </summary>
internal static class ComposioBotsGate
{
    private static volatile bool _applying;

    public static bool Applying
    {
        get => _applying;
        set => _applying = value;
    }
}

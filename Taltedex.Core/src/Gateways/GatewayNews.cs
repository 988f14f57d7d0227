namespace Taltedex.Core.Gateways;

/// <summary>The words for a gateway's alert count.</summary>
public static class GatewayNews
{
    /// <summary>"1 Alert", "3 Alerts"; null for none.</summary>
    public static string? NewsLabel(int news) => news switch
    {
        <= 0 => null,
        1 => "1 Alert",
        _ => $"{news} Alerts",
    };
}

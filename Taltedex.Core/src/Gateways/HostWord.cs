namespace Taltedex.Core.Gateways;

/// <summary>How the copy names the gateway in use: its title when it has one of its own.</summary>
public static class HostWord
{
    /// <summary>The title of the gateway in use; null while it has only the default title.</summary>
    public static string? GatewayName { get; set; }

    /// <summary>Where Taltedex gets updated: "Update Taltedex on {UpdateTarget}".</summary>
    public static string UpdateTarget => GatewayName ?? "the computer running your gateway";
}

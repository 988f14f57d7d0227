namespace Taltedex.Core.Net;

/// <summary>The <see cref="GatewayException.Code"/> words that sign-in branches on.</summary>
public static class GatewayErrors
{
    /// <summary>No answer at the address (refused, dropped or never connected).</summary>
    public const string Unreachable = "offline";
    /// <summary>The gateway refused the username or password.</summary>
    public const string AuthFailed = "bad-password";
    /// <summary>The gateway's Taltedex is too old for this app.</summary>
    public const string Upgrade = "gateway-outdated";
    /// <summary>The gateway turned this address away (its public URL isn't set to it).</summary>
    public const string Misconfigured = "host-rejected";
}

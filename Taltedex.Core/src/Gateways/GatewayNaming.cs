using System.Net;

namespace Taltedex.Core.Gateways;

/// <summary>How a gateway is named back to the person: its label, else a name read off its address.</summary>
public static class GatewayNaming
{
    public const string Unnamed = "Your Gateway";

    /// <summary>This PC's name, for a gateway that runs on it.</summary>
    public static string? ThisComputer { get; set; }

    /// <summary>The name read off the address: this PC for a loopback address, the machine's
    /// own label for a Tailscale name, the host otherwise; <see cref="Unnamed"/> without a host.</summary>
    public static string FriendlyName(Uri url)
    {
        var host = url.IsAbsoluteUri ? url.Host : "";
        if (host.Length == 0) return Unnamed;
        if (url.IsLoopback) return ThisComputer is { Length: > 0 } pc ? pc : "This PC";
        if (host.EndsWith(".ts.net", StringComparison.OrdinalIgnoreCase) && !IPAddress.TryParse(host, out _))
            return host[..host.IndexOf('.')];
        return host;
    }

    /// <summary>The host, with its port when <paramref name="unnamedPort"/> asks for a port the
    /// scheme doesn't imply.</summary>
    public static string Host(Uri url, bool unnamedPort)
    {
        if (!url.IsAbsoluteUri || url.Host.Length == 0) return "";
        return unnamedPort && !url.IsDefaultPort ? $"{url.Host}:{url.Port}" : url.Host;
    }

    /// <summary>A person's label wins; the friendly name stands in without one.</summary>
    public static string Title(Uri url, string? label) =>
        label?.Trim() is { Length: > 0 } given ? given : FriendlyName(url);

    /// <summary>The name an update sheet gives the gateway.</summary>
    public static string UpdateName(Uri url, string? label) => Title(url, label);

    /// <summary>The account a gateway signed in with, as a person reads it.</summary>
    public static string AccountName(string username) =>
        username.StartsWith("quavavan:", StringComparison.Ordinal) ? "Quavavan account" : username.Trim();
}

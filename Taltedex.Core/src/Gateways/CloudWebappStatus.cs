/*
 * Turns a gateway status JSON into a chat state plus an optional chat URL. From trims the
 * webapp_state text, lowercases it and maps it to one of four states, returning null for any other
 * value. The URL goes through ValidateUrl, which keeps it only for HTTPS on the gateway's own host
 * or the fixed cloud domain and its subdomains. A known state with a rejected URL still yields a
 * status, with a null WebappUrl.
 */
using System;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Gateways;

/// <summary>
/// Normalized managed Cloud chat availability from a gateway status response.
/// </summary>
public sealed record CloudWebappStatus(
    CloudWebappState State,
    Uri? WebappUrl)
{
    public static CloudWebappStatus? From(
        JsonNode? status,
        Uri? gatewayUrl = null)
    {
        // For example, " Ready " maps to Ready, while "not available" written with a space maps to
        // null.
        var state = J.Str(status, "webapp_state")?.Trim().ToLowerInvariant() switch
        {
            "ready" => CloudWebappState.Ready,
            "starting" => CloudWebappState.Starting,
            "down" => CloudWebappState.Down,
            "not_available" => CloudWebappState.NotAvailable,
            _ => (CloudWebappState?)null
        };
        if (state is null) return null;
        var url = ValidateUrl(J.Str(status, "webapp_url")?.Trim(), gatewayUrl);
        return new CloudWebappStatus(state.Value, url);
    }

    /// <summary>
    /// Accepts HTTPS URLs on the configured gateway host or the vendor's cloud domain.
    /// Anything else is ignored fail-closed by returning null.
    /// </summary>
    public static Uri? ValidateUrl(string? raw, Uri? gatewayUrl)
    {
        if (string.IsNullOrWhiteSpace(raw) ||
            !Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (!string.Equals(uri.Scheme,
                "https",
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var host = uri.Host.ToLowerInvariant();
        if (host.Length == 0) return null;
        // The gateway match compares hosts only, so the port and the gateway's own scheme are
        // ignored.
        if (gatewayUrl is not null &&
            string.Equals(host,
                gatewayUrl.Host,
                StringComparison.OrdinalIgnoreCase))
        {
            return uri;
        }

        // The leading dot in the suffix stops a host that only ends with the domain's letters,
        // without a dot, from matching.
        var trustedRoot = host == "vendor-cloud.example" ||
            host.EndsWith(".vendor-cloud.example", StringComparison.Ordinal);
        return trustedRoot ? uri : null;
    }
}

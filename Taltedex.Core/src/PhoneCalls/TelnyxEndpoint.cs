namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// The one trusted network endpoint this app ever sends Telnyx API keys to
/// (the Bearer token on every Telnyx request). Centralised so the HTTP client
/// and the live smoke test share a single definition, and so a scheme/host
/// check exists before any authenticated request is made.
/// </summary>
public static class TelnyxEndpoint
{
    /// <summary>Production Telnyx API base (HTTPS, host <c>api.telnyx.com</c>).</summary>
    public static readonly Uri Production = new Uri("https://api.telnyx.com/v2");

    /// <summary>
    /// <c>true</c> only when <paramref name="uri"/> is absolute and either the
    /// production Telnyx host over HTTPS, or (only if <paramref name="allowLoopback"/>)
    /// an HTTPS (or plain HTTP for injected local/testnet endpoints) loopback host.
    /// This gates where API keys may ever be sent.
    /// </summary>
    public static bool IsAllowed(Uri uri, bool allowLoopback = false)
    {
        // Reading Scheme or Host on a relative Uri throws, so relative input is rejected before
        // either is touched.
        if (!uri.IsAbsoluteUri)
            return false;
        // Host match is exact and case-insensitive, so a longer lookalike host such as one ending
        // in a further suffix never passes.
        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "api.telnyx.com", StringComparison.OrdinalIgnoreCase))
            return true;
        // Loopback is opt-in, and plain HTTP is accepted only on this path, never for the
        // production host.
        if (allowLoopback && uri.IsLoopback
            && (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
            return true;
        return false;
    }
}

/*
 * Builds and checks the request details for watching a browser session: identifiers, watch paths,
 * the socket address, the viewer identity and the clamped view size. SocketUrl accepts only paths
 * under the two plugin bases, turns an http or https base into ws or wss, and puts the ticket last
 * in the query. ViewerId keeps one identifier per store, creating and saving it on first use.
 */
namespace Taltedex.Core.Browser;

/// <summary>Route rules: only HQ's own browser routes, with the ticket last and alone.</summary>
public static class BrowserWire
{
    /// <summary>
    /// SocketUrl accepts paths only under this base or the legacy one below.
    /// </summary>
    public const string Plugin = "/api/plugins/ixdazo-browser";
    public const string LegacyPlugin = "/api/plugins/dispatch-browser";
    public const int ProtocolVersion = 3;
    public const int MaxFrameImage = 4_194_304;
    public const int MaxMessage = 4_198_400;
    /// <summary>
    /// Minimum spacing between frame acknowledgements sent by a watch session.
    /// </summary>
    public static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(33);
    public static readonly TimeSpan ActiveFor = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Store key under which ViewerId keeps the viewer identifier.
    /// </summary>
    public const string ViewerIdKey = "hq.browser.viewer";

    /// <summary>A browser identifier is exactly twenty-four lowercase hexadecimal characters.</summary>
    public static bool IsBrowserId(string? id) => id != null && id.Length == 24
        && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>Request path for watching a session; null unless <paramref name="id"/> is a valid browser identifier.</summary>
    public static string? WatchPath(string? id, string @base = Plugin)
        => IsBrowserId(id) ? $"{@base}/sessions/{id}/watch" : null;

    /// <summary>Socket address: scheme, host and base path kept; ticket replaces anything existing.</summary>
    public static Uri? SocketUrl(Uri @base, string path, IEnumerable<KeyValuePair<string, string?>> query, string ticket)
    {
        if (!@base.IsAbsoluteUri) return null;
        if (!path.StartsWith(Plugin + "/", StringComparison.Ordinal)
            && !path.StartsWith(LegacyPlugin + "/", StringComparison.Ordinal)) return null;
        // A path carrying its own query, fragment or ".." step is refused.
        if (path.Contains('?') || path.Contains('#') || path.Contains("..", StringComparison.Ordinal)) return null;
        var scheme = @base.Scheme.ToLowerInvariant() switch { "https" => "wss", "http" => "ws", _ => null };
        if (scheme == null) return null;
        // A trailing slash on the base is trimmed, so a base path "/hq/" joined with
        // "/api/plugins/…" gives "/hq/api/plugins/…".
        var basePath = @base.AbsolutePath.EndsWith('/') ? @base.AbsolutePath[..^1] : @base.AbsolutePath;
        var sb = new System.Text.StringBuilder();
        foreach (var (name, value) in query)
        {
            // Caller entries named ticket or token, in any case, are dropped so the appended
            // ticket is the only one.
            if (string.Equals(name, "ticket", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "token", StringComparison.OrdinalIgnoreCase)) continue;
            if (sb.Length > 0) sb.Append('&');
            sb.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value!));
        }
        if (sb.Length > 0) sb.Append('&');
        sb.Append("ticket=").Append(Uri.EscapeDataString(ticket));
        return new UriBuilder(@base) { Scheme = scheme, Port = @base.IsDefaultPort ? -1 : @base.Port,
            UserName = "", Password = "", Fragment = "", Path = basePath + path, Query = sb.ToString() }.Uri;
    }

    /// <summary>A stable per-installation identifier made of thirty-two lowercase hexadecimal characters.</summary>
    public static string ViewerId(Composer.IKeyValueStore store)
    {
        var stored = store.Get(ViewerIdKey);
        // A stored value of 32 hex characters is returned as is, uppercase included; anything else
        // is replaced.
        if (stored is { Length: 32 } && stored.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F')) return stored;
        // Sixteen random bytes give thirty-two lowercase hex characters.
        var fresh = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        store.Set(ViewerIdKey, fresh);
        return fresh;
    }

    /// <summary>Integer dimensions in [64, 2048] and a finite scale in [1, 3].</summary>
    public static (int width, int height, double scale) ViewSize(double width, double height, double scale)
    {
        // Rounds halves away from zero and clamps: 1023.5 becomes 1024, 5000 becomes 2048, 10
        // becomes 64, and NaN or infinity becomes 64.
        static int Size(double v) => double.IsFinite(v) ? (int)Math.Max(64, Math.Min(2048, Math.Round(v, MidpointRounding.AwayFromZero))) : 64;
        // Scale is clamped to between 1 and 3, and a scale that is not finite becomes 1.
        var safeScale = double.IsFinite(scale) ? Math.Min(3, Math.Max(1, scale)) : 1;
        return (Size(width), Size(height), safeScale);
    }

    /// <summary>
    /// The host suffix is compared ignoring case; a null address gives false.
    /// </summary>
    public static bool IsCloudHost(Uri? baseUrl) => baseUrl?.Host?.EndsWith(".agents.hosted.example", StringComparison.OrdinalIgnoreCase) == true;
}

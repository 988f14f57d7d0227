namespace Taltedex.Core.Capabilities;

using Taltedex.Core.Gateways;

public static class McpSignInRules
{
    /// The sign-in address when it is safe and asks to return to `redirect`, or `null`.
    public static Uri? Accepts(string authUrl, string redirect, bool allowLoopbackHttp = false)
    {
        if (!Uri.TryCreate(authUrl, UriKind.Absolute, out var address)) return null;
        if (address.Scheme != "https" && !(allowLoopbackHttp && address.Scheme == "http" &&
            (address.Host is "127.0.0.1" or "localhost"))) return null;
        var asked = address.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).FirstOrDefault(p => Uri.UnescapeDataString(p[0]) == "redirect_uri");
        // Only the first redirect_uri is compared, after '+' becomes a space and the value is
        // unescaped; a parameter without '=' rejects the address.
        return asked is { Length: 2 } && Uri.UnescapeDataString(asked[1].Replace('+', ' ')) == redirect ? address : null;
    }

    public static string TooOld => $"This gateway’s Taltedex is too old to sign in to connectors from your PC. Update Taltedex on {HostWord.UpdateTarget}, or sign in there.";
}

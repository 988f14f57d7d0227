using System;
using System.Linq;

namespace Taltedex.Core.Browser;

/// <summary>
/// What a page's caption names instead of its address.
/// </summary>
public static class BrowserLastPageAddress {
    /// <summary>The host a remembered page's caption names, or the URL itself (at most 80
    /// characters) when it names none; empty for no URL.</summary>
    public static string? Host(string? url) {
        // No URL gives an empty string, never null.
        if (string.IsNullOrEmpty(url)) return "";
        var colon = url.IndexOf(':');
        if (colon <= 0 || !IsScheme(url[..colon])) return Prefix(url);
        // Lowercased, so "DATA:" and "About:" match too.
        switch (url[..colon].ToLowerInvariant()) {
            case "data": case "blob": return "Local page";
            case "about": return url == "about:blank" ? "New Tab" : Prefix(url);
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.IdnHost))
            return Prefix(url);
        var host = uri.Host;
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        // A port the URL spells out is shown even when it is the default one.
        if (!uri.IsDefaultPort || HasExplicitPort(url)) host += ":" + uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return host.Length == 0 ? Prefix(url) : host;
    }

    /// <summary>RFC-ish scheme shape: a letter, then letters, digits and the three + - . marks.</summary>
    private static bool IsScheme(string s) =>
        s.Length > 0 && char.IsAsciiLetter(s[0])
        && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.');

    /// <summary>Whether the authority spells a port, with userinfo's at stepped over so an
    /// address in the user part can never pass for one.</summary>
    private static bool HasExplicitPort(string url) {
        var start = url.IndexOf("//", StringComparison.Ordinal);
        if (start < 0) return false;
        var rest = url[(start + 2)..];
        var stop = rest.IndexOfAny(new[] { '/', '?', '#' });
        var authority = stop < 0 ? rest : rest[..stop];
        var at = authority.LastIndexOf('@');
        if (at >= 0) authority = authority[(at + 1)..];
        var bracket = authority.LastIndexOf(']');
        var colon = authority.LastIndexOf(':');
        return colon > bracket && colon < authority.Length - 1;
    }

    /// <summary>
    /// Cut to the first 80 characters.
    /// </summary>
    private static string Prefix(string url) => url.Length > 80 ? url[..80] : url;
}

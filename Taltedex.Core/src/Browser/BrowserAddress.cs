namespace Taltedex.Core.Browser;

using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Turns a page's address into the host to show, and what someone types in an address bar into
/// the address to open.
/// </summary>
/// <remarks>
/// A form with an http or https scheme is already a web address; a bare host gets https:// added;
/// everything else becomes a search.
/// </remarks>
public readonly record struct BrowserAddress(string Host, bool Secure)
{
    /// <summary>What counts as already being a web page the user typed: https, or http.</summary>
    private static readonly Regex HttpScheme = new(@"^https?://", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// What counts as a host the user typed without a scheme: two or more labels of ASCII letters,
    /// digits or hyphens joined by dots, then an optional port, then an optional "/" path.
    /// </summary>
    private static readonly Regex BareHost = new(@"^[a-z0-9-]+(\.[a-z0-9-]+)+(:\d+)?(/\S*)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The host of a page's address, and whether the address is https with a host that can be read.
    /// </summary>
    public static BrowserAddress Parse(string url)
    {
        // Null or empty gives an empty host that is not secure.
        if (string.IsNullOrEmpty(url)) return new("", false);
        var host = BrowserLastPageAddress.Host(url);
        // Secure needs the text before the first colon to be "https" in any case, and a parsed
        // absolute Uri with a host. A leading colon gives 0, which fails the check.
        var scheme = url.IndexOf(':');
        var secure = scheme > 0
            && url.Substring(0, scheme).Equals("https", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && !string.IsNullOrEmpty(uri.IdnHost);
        return new(host, secure);
    }

    /// <summary>
    /// The address the browser should go to for what was typed, or null when the box is empty:
    /// as-is when it is already a web address, https:// on when it names a host, otherwise a search.
    /// </summary>
    public static string UrlFrom(string input)
    {
        var text = input.Trim();
        // Whitespace-only input counts as empty and returns null rather than a search.
        if (text.Length == 0) return null;
        if (HttpScheme.IsMatch(text)) return BrowserJson.Prefix(text, 2048);
        if (BareHost.IsMatch(text)) return BrowserJson.Prefix("https://" + text, 2048);
        // For example, "a b&c" becomes "a%20b%26c". An accented letter is a letter, so it stays
        // unescaped.
        var search = EscapeAlphanumerics(text);
        return BrowserJson.Prefix("https://duckduckgo.com/?q=" + search, 2048);
    }

    /// <summary>
    /// Turns what someone types into a search: every letter or number stays as-is, everything else
    /// (a space, "&amp;", "?", "/") becomes the "%XX" form of its UTF-8 bytes, so the query keeps
    /// meaning the same thing after it is joined onto a search address.
    /// </summary>
    private static string EscapeAlphanumerics(string value)
    {
        var result = new StringBuilder(value.Length);
        // Four bytes is the most UTF-8 ever needs for one rune.
        Span<byte> bytes = stackalloc byte[4];
        foreach (var rune in value.EnumerateRunes())
        {
            if (Rune.IsLetterOrDigit(rune))
            {
                result.Append(rune);
            }
            else
            {
                var count = rune.EncodeToUtf8(bytes);
                for (var i = 0; i < count; i++)
                    result.Append('%').Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return result.ToString();
    }

    public static bool IsBlank(string url) =>
        string.IsNullOrEmpty(url) || url == "about:blank" || url.StartsWith("chrome://newtab", StringComparison.Ordinal);
}

using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Composer;

/// <summary>
/// Shared pieces of the Add Link modal: the URL normalisation and validation rules, so the desktop
/// and HarmonyOS clients stay in step rather than each inventing their own.
/// </summary>
public static class LinkText
{
    public const string Title = "Add Link";
    public const string Message = "The page is fetched and included with your next message.";
    public const string NotALink = "Include the full URL, e.g. https://…";
    public const string Placeholder = "https://example.com/post";

    private static readonly Regex Scheme = new(@"^[a-z][a-z\d+.-]*://", RegexOptions.IgnoreCase);

    // A bare host is a dot-separated run of DNS labels with a letter TLD — `example.com`,
    // `localhost.localdomain`. Anything else (prose, `v1.2.3`) stays prose.
    private static readonly Regex Host = new(
        @"^(?:[a-z\d](?:[a-z\d-]*[a-z\d])?\.)+[a-z]{2,}(?::\d{1,5})?$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Octets are not range-checked, so any four groups of one to three digits qualify.
    /// </summary>
    private static readonly Regex Ip = new(@"^\d{1,3}(?:\.\d{1,3}){3}(?::\d{1,5})?$");

    private static readonly Regex Http = new(@"^https?://.", RegexOptions.IgnoreCase);

    /// <summary>
    /// The URL to fetch once it has been fixed up: trimmed, with the https the user never has to
    /// type when the rest is clearly a link, and left alone otherwise.
    /// </summary>
    public static string Normalised(string text)
    {
        string trimmed = text.Trim();
        // Whitespace anywhere marks prose, which is returned trimmed and never prefixed; empty
        // input returns empty.
        if (trimmed.Length == 0 || trimmed.Any(char.IsWhiteSpace) || Scheme.IsMatch(trimmed))
            return trimmed;

        // These schemes have no "//", so Scheme misses them. Comparing the lowered copy keeps the
        // user's casing in the result.
        string lowered = trimmed.ToLowerInvariant();
        foreach (string scheme in new[] { "mailto:", "tel:", "data:", "blob:", "file:" })
        {
            if (lowered.StartsWith(scheme, StringComparison.Ordinal)) return trimmed;
        }

        // The host part: everything up to a path, query or fragment.
        string host = new string(trimmed.TakeWhile(c => c is not ('/' or '?' or '#')).ToArray());
        return Host.IsMatch(host) || Ip.IsMatch(host) ? $"https://{trimmed}" : trimmed;
    }

    /// <summary>Whether the text takes the Link button on a composer, counting the scheme as typed.</summary>
    public static bool IsLink(string text)
        => Http.IsMatch(text);

    /// <summary>The label a Link chip shows: the address without its scheme.</summary>
    public static string Display(string url)
    {
        foreach (string prefix in new[] { "https://", "http://" })
        {
            if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return url[prefix.Length..];
        }
        return url;
    }
}

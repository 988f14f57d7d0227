using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>Reads a fetched page for its card: text encoding, title, icon addresses, and the words for a bare link.</summary>
public static class LinkPreviewParsing
{
    /// <summary>The longest title a card keeps.</summary>
    public const int MaxTitle = 300;

    /// <summary>The page as text, in the charset its header names, else the one its markup declares, else UTF-8.</summary>
    public static string Decode(byte[] data, string contentType)
    {
        Encoding encoding = EncodingNamed(CharsetRx.Match(contentType ?? "").Groups[1].Value)
            ?? EncodingNamed(MetaCharsetRx.Match(Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 2048))).Groups[1].Value)
            ?? Encoding.UTF8;
        return encoding.GetString(data);
    }

    private static Encoding? EncodingNamed(string name)
    {
        if (name.Trim().Trim('"', '\'') is not { Length: > 0 } clean) return null;
        try { return Encoding.GetEncoding(clean); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The page's own title: its Open Graph title, else its &lt;title&gt;; entities decoded,
    /// spaces collapsed; empty when it has none.</summary>
    public static string TitleFromHtml(string html)
    {
        string raw = MetaContent(html, "og:title") ?? MetaContent(html, "twitter:title")
            ?? (TitleTagRx.Match(html) is { Success: true } m ? m.Groups[1].Value : "");
        string title = SpacesRx.Replace(DecodeEntities(raw), " ").Trim();
        return title.Length > MaxTitle ? title[..(MaxTitle - 1)].TrimEnd() + "…" : title;
    }

    private static string? MetaContent(string html, string property)
    {
        foreach (Match tag in MetaTagRx.Matches(html))
        {
            string attributes = tag.Value;
            if (Attribute(attributes, "property") != property && Attribute(attributes, "name") != property) continue;
            return Attribute(attributes, "content");
        }
        return null;
    }

    private static string? Attribute(string tag, string name) =>
        Regex.Match(tag, $@"\b{name}\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase) is { Success: true } m
            ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value)
            : null;

    /// <summary>
    /// The addresses to try for the page's icon, best first: the icons its markup links, then the
    /// site's <c>/favicon.ico</c>. Relative links resolve against the page.
    /// </summary>
    public static List<string> IconCandidates(string html, string pageUrl)
    {
        var found = new List<string>();
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri? page)) return found;
        Uri baseUri = LinkTags(html, "base") is [var first, ..] && Attribute(first, "href") is { } b
            && Uri.TryCreate(page, DecodeEntities(b), out Uri? declared) ? declared : page;
        // Apple touch icons are larger, so they read better on a card than a 16-pixel favicon.
        foreach (string kind in new[] { "apple-touch-icon", "icon", "shortcut icon" })
            foreach (string link in LinkTags(html, "link"))
                if (Attribute(link, "rel")?.Trim().ToLowerInvariant() == kind && Attribute(link, "href") is { } href
                    && Uri.TryCreate(baseUri, DecodeEntities(href.Trim()), out Uri? icon))
                    found.Add(icon.AbsoluteUri);
        found.Add(new Uri(page, "/favicon.ico").AbsoluteUri);
        return found.Distinct().ToList();
    }

    private static List<string> LinkTags(string html, string tag) =>
        Regex.Matches(html, $@"<{tag}\b[^>]*>", RegexOptions.IgnoreCase).Select(m => m.Value).ToList();

    /// <summary>True when the fetch ended on a sign-in page, whose title names the sign-in, not the link.</summary>
    public static bool IsSignInArrival(Uri url)
    {
        string where = (url.Host + url.AbsolutePath).ToLowerInvariant();
        return where.StartsWith("accounts.", StringComparison.Ordinal) || where.StartsWith("login.", StringComparison.Ordinal)
            || SignInPathRx.IsMatch(url.AbsolutePath);
    }

    /// <summary>The image type the bytes are, by their signature, else by the declared type; empty when neither.</summary>
    public static string ImageMime(byte[] data, string type)
    {
        ReadOnlySpan<byte> d = data;
        if (d.StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47])) return "image/png";
        if (d.StartsWith((byte[])[0xFF, 0xD8, 0xFF])) return "image/jpeg";
        if (d.StartsWith("GIF8"u8)) return "image/gif";
        if (d.Length >= 12 && d.StartsWith("RIFF"u8) && d[8..12].SequenceEqual("WEBP"u8)) return "image/webp";
        if (d.StartsWith((byte[])[0x00, 0x00, 0x01, 0x00])) return "image/x-icon";
        if (d.StartsWith("BM"u8)) return "image/bmp";
        string declared = (type ?? "").Split(';')[0].Trim().ToLowerInvariant();
        if (declared == "image/svg+xml" || Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 256)).TrimStart().StartsWith("<svg", StringComparison.OrdinalIgnoreCase))
            return "image/svg+xml";
        return "";
    }

    /// <summary>The host as a card names it, without a leading "www.".</summary>
    public static string DisplayHost(Uri url)
    {
        string host = url.Host;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    /// <summary>
    /// The words for a link with no published title: <paramref name="title"/> when given, else the
    /// address's last path segment made readable, else its host.
    /// </summary>
    public static string BareLinkLabel(string? title, string raw)
    {
        if (!string.IsNullOrWhiteSpace(title)) return title.Trim();
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out Uri? url)) return raw.Trim();
        string segment = Uri.UnescapeDataString(url.AbsolutePath.TrimEnd('/').Split('/')[^1]);
        int dot = segment.LastIndexOf('.');
        if (dot > 0) segment = segment[..dot];
        string words = SpacesRx.Replace(segment.Replace('-', ' ').Replace('_', ' '), " ").Trim();
        return words.Length > 0 ? words : DisplayHost(url);
    }

    /// <summary>HTML character references to text: "&amp;amp;" is "&amp;".</summary>
    public static string DecodeEntities(string text) => WebUtility.HtmlDecode(text ?? "");

    private static readonly Regex CharsetRx = new(@"charset\s*=\s*([^\s;]+)", RegexOptions.IgnoreCase);

    private static readonly Regex MetaCharsetRx = new(@"<meta[^>]+charset\s*=\s*[""']?([A-Za-z0-9_\-:.]+)", RegexOptions.IgnoreCase);

    private static readonly Regex TitleTagRx = new(@"<title[^>]*>([\s\S]*?)</title>", RegexOptions.IgnoreCase);

    private static readonly Regex MetaTagRx = new(@"<meta\b[^>]*>", RegexOptions.IgnoreCase);

    private static readonly Regex SpacesRx = new(@"\s+");

    private static readonly Regex SignInPathRx = new(@"/(login|signin|sign-in|sign_in|auth|sso)(/|$)", RegexOptions.IgnoreCase);
}

using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Insights;

/// <summary>
/// Turns a funny, freeform, or clunky artifact name into something pleased to be greeted by on a Home tile,
/// and finds the two small read-throughs that ride along for free: the artifact's own &lt;title&gt; and the
/// background job that feeds it. Pure text work with no I/O.
/// </summary>
public static partial class TileNames
{
    /// <summary>The longest a tile heading reads before it earns an ellipsis.</summary>
    public const int Longest = 40;

    /// <summary>
    /// The shortest refresh, in seconds, an artifact may declare; a faster declaration is held to this.
    /// </summary>
    public const int ShortestRefresh = 30;

    /// <summary>The extension-bearing tail of a file name, or empty when it has none.</summary>
    private static string PathExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        // A leading dot is not treated as an extension: ".env" gives "", "report.html" gives
        // "html", and a trailing dot gives "".
        return dot > 0 && dot != name.Length - 1 ? name[(dot + 1)..] : "";
    }

    /// <summary>
    /// A file name with its extension and directory stripped, words split at hyphens, underscores, dots,
    /// plus signs, and case changes before capitalizing. "sales_Q4-2025.html" → "Sales Q4 2025". Words that
    /// already hold a capital letter or a digit keep their spelling, and short joining words keep their place
    /// ("tokyo in may" keeps "in" lowercased mid-title). Falls back to the original name when nothing readable is left.
    /// </summary>
    public static string Pretty(string fileName)
    {
        var name = fileName;
        var slash = name.LastIndexOfAny(['/', '\\']);
        if (slash >= 0) name = name[(slash + 1)..];

        var ext = PathExtension(name);
        // Only extensions of one to five characters are stripped, so "notes.markdown" keeps
        // "markdown" as a word, and "a.tar.gz" loses only "gz".
        if (ext.Length is > 0 and <= 5) name = name[..^(ext.Length + 1)];

        var sb = new StringBuilder();
        char? previous = null;
        foreach (var c in name)
        {
            bool separator = c is '-' or '_' or '+' or '.';
            if (separator) sb.Append(' ');
            else
            {
                // A lower-to-upper change starts a new word, so "salesReport" becomes "sales
                // Report". Runs of capitals such as "HTMLPage" are not split.
                if (previous is { } p && char.IsLower(p) && char.IsUpper(c)) sb.Append(' ');
                sb.Append(c);
            }
            previous = c;
        }

        // Splitting on whitespace with empty entries removed collapses runs of separators, so
        // "a--b" gives two words.
        var words = sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // The untouched input, path and extension included, comes back here. The two-argument
        // overload relies on that equality to spot this fallback.
        if (words.Length == 0) return fileName;

        return string.Join(' ', words.Select((w, i) =>
        {
            // Any capital or digit keeps the word as written, so "Q4" and "iPhone" survive.
            if (w.Any(c => char.IsUpper(c) || char.IsDigit(c))) return w;
            // The first word is always capitalized, even when it is a joining word such as "the".
            if (i > 0 && Small.Contains(w)) return w;
            return char.ToUpperInvariant(w[0]) + w[1..];
        }));
    }

    /// <summary>
    /// Like <see cref="Pretty"/>, but a name that ended in a short extension keeps it, lowercased, when
    /// <paramref name="keepsExtension"/> is set. Missing or longer extensions are dropped the way
    /// <see cref="Pretty"/> drops them.
    /// </summary>
    public static string Pretty(string fileName, bool keepsExtension)
    {
        var heading = Pretty(fileName);

        // The last non-empty path segment is used, so a trailing slash does not hide the file
        // name.
        var last = fileName.Split(['/', '\\']).LastOrDefault(s => s.Length > 0) ?? fileName;
        var ext = PathExtension(last);
        // Comparing against the input keeps an extension from being glued onto the fallback name.
        return keepsExtension && ext.Length is > 0 and <= 5 && heading != fileName
            ? $"{heading}.{ext.ToLowerInvariant()}"
            : heading;
    }

    /// <summary>
    /// Where <see cref="Pretty"/> alone leaves two artifacts wearing identical tile headings (compared
    /// case-insensitively), the files among them whose third field is set come back so each can name itself.
    /// Whether two clash is a fact about the set, not about one name.
    /// </summary>
    public static HashSet<string> Clashing(IEnumerable<(string File, string Heading, bool HasTitle)> names)
    {
        var list = names.ToList();
        // Entries without a title still count toward a clash. A titled "report" next to an
        // untitled "Report" is returned.
        var count = new Dictionary<string, int>();
        foreach (var n in list)
            count[n.Heading.ToLowerInvariant()] = count.GetValueOrDefault(n.Heading.ToLowerInvariant()) + 1;

        // The same file listed twice counts as its own clash. The set removes the repeated file
        // name, and empty input gives an empty set.
        var clash = (
            from n in list
            where n.HasTitle && count.GetValueOrDefault(n.Heading.ToLowerInvariant()) > 1
            select n.File).ToHashSet();
        return clash;
    }

    /// <summary>
    /// Finished shape of a &lt;title&gt; when the artifact brought one: whitespace collapsed, a trailing
    /// .html or .htm stripped (a single leftover word is prettied like a file name), and held to a short
    /// read. Returns null when nothing readable is left.
    /// </summary>
    public static string? CleanTitle(string? title)
    {
        if (title is null) return null;

        // A title that is only whitespace becomes empty here and returns null below.
        var t = string.Join(' ', title.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        foreach (var page in new[] { ".html", ".htm" })
        {
            if (!t.EndsWith(page, StringComparison.OrdinalIgnoreCase)) continue;

            t = t[..^page.Length].Trim();
            // A single leftover word is handled like a file name: "weekly_report.html" becomes
            // "Weekly Report".
            if (!t.Contains(' ')) t = Pretty(t);
        }
        if (!t.Any(char.IsLetterOrDigit)) return null;

        // Length is counted in text elements so an emoji or combining mark is never cut in half.
        var see = new System.Globalization.StringInfo(t);
        if (see.LengthInTextElements > Longest)
        {
            var head = see.SubstringByTextElements(0, Longest);
            var space = head.LastIndexOf(' ');
            // The cut falls at the last space inside the first 40 elements, or hard at 40 when
            // there is none. With the ellipsis added, a heading can run to 41 elements.
            t = (space >= 0 ? head[..space] : head).Trim(' ', '-', '–', '—', ':', '·', '|', ',') + "…";
        }
        return t;
    }

    /// <summary>
    /// What one artifact's &lt;head&gt; volunteered: its title, the background job that feeds it, whether
    /// it is live, and how often it asks to refresh. Every field is optional.
    /// </summary>
    public sealed record Head
    {
        public string? Title { get; init; }
        public string? JobId { get; init; }
        public bool Live { get; init; }

        /// <summary>Seconds between the artifact's own wake-ups; null for one that only goes stale.</summary>
        public int? RefreshSeconds { get; init; }
    }

    /// <summary>
    /// Reads whatever an artifact volunteered about itself — its own title, its job meta, whether it is
    /// live, and how often it refreshes — from a bounded prefix, so a large artifact is never read whole
    /// for its tile's sake.
    /// </summary>
    public static Head ReadHead(string html)
    {
        // Markers that start after the first 64000 characters are never seen.
        var text = html.Length > 64000 ? html[..64000] : html;
        string? title = null;
        string? job = null;
        int? refreshSeconds = null;

        var m = TitleRx().Match(text);
        // Entities are decoded before cleaning, so "&amp;" counts as one character toward the
        // length limit.
        if (m.Success) title = CleanTitle(Entities(m.Groups[1].Value));

        var meta = JobMetaRx().Match(text);
        if (meta.Success)
        {
            // Only the first matching meta tag is read, and its content is looked for inside that
            // tag alone.
            var content = ContentRx().Match(meta.Value);
            if (content.Success)
            {
                var trimmed = content.Groups[1].Value.Trim();
                job = trimmed.Length == 0 ? null : trimmed;
            }
        }

        var refresh = RefreshMetaRx().Match(text);
        if (refresh.Success)
        {
            var secs = RefreshContentRx().Match(refresh.Value);
            // A non-numeric, zero or overflowing value leaves the refresh unset. Values are raised
            // to the floor: 10 becomes 30, 300 stays 300.
            if (secs.Success && int.TryParse(secs.Groups[1].Value, out var n) && n > 0)
                refreshSeconds = Math.Max(ShortestRefresh, n);
        }

        var live = LiveMetaRx().IsMatch(text);

        // Declaring a refresh, or using either send hook (matched case-sensitively), marks the
        // page live without the live meta.
        return new Head
        {
            Title = title,
            JobId = job,
            RefreshSeconds = refreshSeconds,
            Live = live || refreshSeconds is not null
                        || text.Contains("data-taltedex-send", StringComparison.Ordinal)
                        || text.Contains("taltedex.send(", StringComparison.Ordinal),
        };
    }

    /// <summary>
    /// Ordinal and lowercase only. Capitalized forms never reach this check because the earlier
    /// rule keeps them as written.
    /// </summary>
    private static readonly HashSet<string> Small = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "as", "at", "by", "for", "in", "of", "on", "or", "the", "to", "vs", "with",
    };

    /// <summary>
    /// Only the entities listed here are decoded. Any other entity stays as literal text in the
    /// title.
    /// </summary>
    private static string Entities(string text)
    {
        foreach (var (from, to) in new[]
        {
            ("&lt;", "<"), ("&gt;", ">"), ("&quot;", "\""),
            ("&#39;", "'"), ("&apos;", "'"), ("&nbsp;", " "), ("&middot;", "·"),
            ("&mdash;", "—"), ("&ndash;", "–"), ("&amp;", "&"),
        }) text = text.Replace(from, to);
        return text;
    }

    /// <summary>
    /// The lazy match spans newlines and stops at the first closing tag.
    /// </summary>
    [GeneratedRegex(@"<title[^>]*>([\s\S]*?)</title>", RegexOptions.IgnoreCase)]
    private static partial Regex TitleRx();

    [GeneratedRegex(@"<meta[^>]*hq-tile-job[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex JobMetaRx();

    [GeneratedRegex(@"content\s*=\s*[""']([^""']+)[""']")]
    private static partial Regex ContentRx();

    [GeneratedRegex(@"<meta[^>]*hq-tile-refresh[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex RefreshMetaRx();

    [GeneratedRegex(@"content\s*=\s*[""']\s*(\d+)")]
    private static partial Regex RefreshContentRx();

    /// <summary>
    /// Matches only when name is written before content inside the tag.
    /// </summary>
    [GeneratedRegex(@"<meta[^>]*name\s*=\s*[""']hq-tile[""'][^>]*content\s*=\s*[""']live[""']", RegexOptions.IgnoreCase)]
    private static partial Regex LiveMetaRx();
}

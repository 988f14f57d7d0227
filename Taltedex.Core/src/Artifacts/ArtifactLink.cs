using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// What activating an artifact does. Classification is the security boundary;
/// consumers may only <c>switch</c> on the kind, never re-parse the href.
/// </summary>
public sealed record ArtifactLink(
    ArtifactLinkKind Kind, Uri? Url = null, string? Target = null, string? Fragment = null)
{
    /// <summary>Recognized but deliberately not actionable.</summary>
    public static readonly ArtifactLink Inert = new(ArtifactLinkKind.Inert);
}

/// <summary>
/// Classifies artifact hrefs into navigation intents. Error shape: none, inert on a miss.
/// <para/>
/// <list type="bullet">
/// <item/>A recognized web URL becomes an <c>External</c> intent (http and https only).
/// <item/>A leading <c>#</c> becomes a <c>Hash</c> intent; <c>file:</c> URLs, drive paths and
///   scheme-less paths become <c>File</c> intents.
/// <item/>Any other scheme, and anything that does not resolve to a usable web address or
///   local path, is <c>Inert</c>.
/// </list>
/// </summary>
public static class ArtifactLinks
{
    static readonly Regex Drive = new(@"^[A-Za-z]:[\\/]", RegexOptions.CultureInvariant);
    static readonly Regex Scheme = new(@"^([A-Za-z][A-Za-z0-9+.-]*):", RegexOptions.CultureInvariant);
    /// <summary>
    /// A key must start in the first column with a letter or underscore, so indented lines and "-
    /// item" lines become continuations of the previous key.
    /// </summary>
    static readonly Regex FactLine = new(@"^([A-Za-z_][\w-]*):\s*(.*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Up to three leading spaces are allowed, and the hashes must be followed by whitespace. A
    /// closing hash run and trailing whitespace are left out of the captured text, including a "\r"
    /// left by splitting on "\n".
    /// </summary>
    static readonly Regex Heading = new(@"^ {0,3}#{1,6}\s+(.*?)(?:\s+#+)?\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Strips emphasis and code marks, and replaces a markdown link with its bracket text through
    /// group 1.
    /// </summary>
    static readonly Regex InlineMarks = new(@"[*_`]|\[([^\]]*)\]\([^)]*\)", RegexOptions.CultureInvariant);

    public static ArtifactLink Classify(string href)
    {
        var text = href.Trim();
        if (text.Length == 0) return ArtifactLink.Inert;

        if (text.StartsWith('#'))
        {
            // The fragment is decoded, so "#a%20b" yields "a b". A bare "#" is inert.
            var hash = Decoded(text[1..]);
            return hash.Length == 0 ? ArtifactLink.Inert : new ArtifactLink(ArtifactLinkKind.Hash, null, null, hash);
        }
        // A protocol-relative "//host/path" is taken as https.
        if (text.StartsWith("//", StringComparison.Ordinal)) return Web("https:" + text);
        if (text.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) return Web("https://" + text);

        // `C:/...` is a path, not a scheme; everything else that looks like one resolves as the
        // scheme it names. An unknown scheme is never coerced into a local path.
        var drivePath = Drive.IsMatch(text);
        var schemeMatch = Scheme.Match(text);
        if (schemeMatch.Success && !drivePath)
        {
            var scheme = schemeMatch.Groups[1].Value.ToLowerInvariant();
            switch (scheme)
            {
                // A file: URL falls through to the path branch below, with the "file:" prefix left
                // in Target.
                case "file":
                    break;
                case "http" or "https":
                    return Web(text);
                default:
                    return ArtifactLink.Inert;
            }
        }

        var pathOnly = text;
        string? fragment = null;
        // The text is split at the first "#" before decoding, so an encoded "%23" stays in the
        // path. For example, "a%23b.md#top" gives Target "a#b.md" and Fragment "top".
        var fragmentIndex = pathOnly.IndexOf('#');
        if (fragmentIndex >= 0)
        {
            var decodedFragment = Decoded(pathOnly[(fragmentIndex + 1)..]);
            // "note.md#" yields no fragment rather than an empty one.
            fragment = decodedFragment.Length == 0 ? null : decodedFragment;
            pathOnly = pathOnly[..fragmentIndex];
        }
        var path = Decoded(pathOnly);
        // The NUL check runs after decoding, so "%00" is rejected too.
        if (path.Length == 0 || path.Contains('\0')) return ArtifactLink.Inert;
        return new ArtifactLink(ArtifactLinkKind.File, null, path, fragment);
    }

    static ArtifactLink Web(string text)
    {
        // An absolute URI with an empty host is inert.
        var ok = Uri.TryCreate(text, UriKind.Absolute, out var parsed)
                 && parsed.Scheme is "http" or "https"; // only web schemes become External
        return ok && parsed!.Host.Length > 0 ? new ArtifactLink(ArtifactLinkKind.External, Url: parsed) : ArtifactLink.Inert;
    }

    /// <summary>
    /// When PercentDecode yields null, the text is kept as written.
    /// </summary>
    static string Decoded(string text) => ArtifactCollector.PercentDecode(text) ?? text;

    /// <summary>
    /// Expands a note cross-link href to the path of the note it points at: root and home paths
    /// stand alone, relative paths join the directory of the note holding the link, `.` and `..`
    /// collapse, and any `file://` prefix is dropped.
    /// </summary>
    public static string LinkedNotePath(string from, string target)
    {
        var normalized = target.Trim();
        if (normalized.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[7..];
        if (normalized.StartsWith('/') || normalized == "~" || normalized.StartsWith("~/", StringComparison.Ordinal))
            return Collapse(normalized);
        var trimmedFrom = from.Trim();
        // A from without a slash has no directory, so the target is used alone. From
        // "notes/day/a.md", the target "../b.md" gives "notes/b.md".
        var slash = trimmedFrom.LastIndexOf('/');
        return Collapse((slash >= 0 ? trimmedFrom[..(slash + 1)] : "") + normalized);
    }

    static string Collapse(string path)
    {
        // Empty segments and "." are dropped, so "a//./b/" becomes "a/b" and a trailing slash is
        // lost.
        var absolute = path.StartsWith('/');
        var kept = new System.Collections.Generic.List<string>();
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0 || part == ".") continue;
            if (part == "..")
            {
                // ".." cancels the previous segment unless that segment is itself ".." or "~". On
                // an absolute path a surplus ".." is dropped ("/../a" gives "/a"); on a relative
                // path it is kept ("../../a" stays).
                if (kept.Count > 0 && kept[^1] != ".." && kept[^1] != "~") kept.RemoveAt(kept.Count - 1);
                else if (!absolute) kept.Add("..");
            }
            else kept.Add(part);
        }
        return (absolute ? "/" : "") + string.Join("/", kept);
    }

    /// <summary>The final path segment, ignoring any trailing slash.</summary>
    public static string Name(string path)
    {
        var trimmed = path.EndsWith('/') ? path[..^1] : path;
        // For "/" every segment is empty, so the input itself is returned.
        return System.Linq.Enumerable.LastOrDefault(trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries))
               ?? path;
    }

    /// <summary>
    /// Back buttons show the page name when the name is short; longer names collapse to a plain
    /// Back. Length is measured in grapheme clusters — combining marks and emoji
    /// sequences are still one character.
    /// </summary>
    public static bool BackUsesName(string name)
    {
        var info = new System.Globalization.StringInfo(name);
        // Names of at most twelve text elements are shown.
        return info.LengthInTextElements <= 12;
    }

    /// <summary>
    /// GitHub-style heading anchor: NFC + trim + lowercase, keep Unicode letters, marks and
    /// numbers, spaces, hyphens and underscores, map space runs to hyphens, collapse hyphen
    /// runs, trim hyphens from both ends.
    /// </summary>
    public static string HeadingSlug(string text)
    {
        // NFC runs first, so a letter followed by a combining accent becomes one precomposed
        // letter before filtering.
        var folded = text.Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant();
        var sb = new StringBuilder();
        foreach (var rune in folded.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            var keep = Rune.IsLetter(rune)
                       || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                           or UnicodeCategory.EnclosingMark or UnicodeCategory.DecimalDigitNumber
                           or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber
                       || rune.Value is ' ' or '-' or '_';
            if (keep) sb.Append(rune.ToString());
        }
        // "A - B" becomes "a - b", then "a---b", then "a-b".
        return Regex.Replace(Regex.Replace(sb.ToString(), " +", "-"), "-+", "-").Trim('-');
    }

    /// <summary>
    /// Front matter splitting. A note is front-matter-shaped only when <c>---\n</c> opens the
    /// text and a later <c>\n---</c> terminates it; otherwise the remainder is the input
    /// verbatim and the fact list is empty. Each <c>key: value</c> line opens a fact, following
    /// lines continue it; continuation lines that are all <c>- item</c> join with ", ", others
    /// with "; ". Keys are title-cased and quotes are trimmed from values. The remainder follows
    /// the terminator, with one optional newline consumed.
    /// </summary>
    public static (System.Collections.Generic.List<(string Key, string Value)> Facts, string Remainder)
        FrontMatter(string text)
    {
        // The opener must be exactly "---\n", so text starting "---\r\n" has no front matter.
        if (!text.StartsWith("---\n", StringComparison.Ordinal))
            return ([], text);
        // Any line beginning with three dashes ends the block, including "----".
        var close = text.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (close < 0) return ([], text);
        var header = close < 4 ? "" : text[4..close];
        var facts = new System.Collections.Generic.List<(string Key, string Value)>();

        string? key = null;
        System.Collections.Generic.List<string> lines = [];

        void Flush()
        {
            if (key == null) return;
            // Blank continuation lines are ignored.
            var body = lines.Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
            string value;
            // "tags:\n- a\n- b" gives Tags = "a, b". The empty inline value was filtered out
            // first.
            if (body.Count > 0 && body.All(line => line.StartsWith("- ", StringComparison.Ordinal)))
                value = string.Join(", ", body.Select(line => line[2..]));
            else
                value = string.Join("; ", body);
            // A key with no non-blank value is dropped. Quote characters are trimmed from both
            // ends of the joined value.
            if (value.Length > 0)
                facts.Add((TitleCase(key), value.Trim('"', '\'')));
        }

        foreach (var line in header.Split('\n'))
        {
            var match = FactLine.Match(line);
            if (match.Success)
            {
                Flush();
                key = match.Groups[1].Value;
                lines = [match.Groups[2].Value];
            }
            else lines.Add(line);
        }
        Flush();

        var rest = text[(close + 4)..];
        // Text after the three dashes on the terminator line stays in the remainder.
        if (rest.StartsWith('\n')) rest = rest[1..];
        return (facts, rest);
    }

    public static string TitleCase(string key)
    {
        // Only the first letter of each word is raised. "last_updated-at" gives "Last Updated At",
        // and "mtime_UTC" keeps "UTC".
        return string.Join(" ", key.Replace('_', ' ').Replace('-', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>
    /// Outline extraction for the indexer: each ATX heading becomes
    /// (anchor, display text) under <see cref="HeadingSlug"/> rules.
    /// Fence-aware ("#" inside ```/~~~ blocks is content); duplicate anchors
    /// get "-1", "-2" suffixes in document order.
    /// </summary>
    public static System.Collections.Generic.List<(string Anchor, string Text)> Headings(string markdown)
    {
        var result = new System.Collections.Generic.List<(string, string)>();
        var seen = new System.Collections.Generic.Dictionary<string, int>();
        string? fence = null;
        foreach (var line in markdown.Split('\n'))
        {
            // Fence markers may be indented by spaces or tabs, while headings are matched against
            // the untrimmed line.
            var trimmed = line.Trim(' ', '\t');
            if (fence != null)
            {
                // A fence closes only with its own marker, so "~~~" inside a ``` block is content.
                if (trimmed.StartsWith(fence, StringComparison.Ordinal)) fence = null;
                continue;
            }
            if (trimmed.StartsWith("```", StringComparison.Ordinal)) { fence = "```"; continue; }
            if (trimmed.StartsWith("~~~", StringComparison.Ordinal)) { fence = "~~~"; continue; }

            var match = Heading.Match(line);
            if (!match.Success || match.Groups[1].Value.Length == 0) continue;
            // Display text has its marks stripped, so "snake_case" shows as "snakecase" and
            // "[Docs](d.md)" as "Docs".
            var display = InlineMarks.Replace(match.Groups[1].Value, "$1");
            var base_ = HeadingSlug(display);
            // Headings whose slug is empty, such as punctuation-only text, get no entry.
            if (base_.Length == 0) continue;
            // Three "Intro" headings give "intro", "intro-1" and "intro-2".
            var count = seen.GetValueOrDefault(base_);
            seen[base_] = count + 1;
            result.Add((count == 0 ? base_ : $"{base_}-{count}", display));
        }
        return result;
    }
}

public static class ArtifactKinds
{
    /// <summary>
    /// Any kind other than Image and File, including Link, gives "link".
    /// </summary>
    public static string Raw(this ArtifactKind kind) => kind switch
    {
        ArtifactKind.Image => "image",
        ArtifactKind.File => "file",
        _ => "link",
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Anything else yields null.
    /// </summary>
    public static ArtifactKind? Parse(string raw) => raw switch
    {
        "image" => ArtifactKind.Image,
        "file" => ArtifactKind.File,
        "link" => ArtifactKind.Link,
        _ => null,
    };
}

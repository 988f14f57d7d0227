using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// Finds the artifacts in a session's messages (the grammar <see cref="ArtifactIndex.CollectorVersion"/>
/// names): markdown images, <c>MEDIA:</c> lines, markdown links, bare web addresses and quoted
/// absolute paths. Pictures and files count in the bot's replies; links count in every turn.
/// </summary>
public static class ArtifactCollector
{
    static readonly HashSet<string> ImageExtensions = ["png", "jpg", "jpeg", "gif", "webp", "bmp", "svg", "heic", "tif", "tiff"];

    static readonly Regex MarkdownImage = new(@"!\[([^\]]*)\]\(\s*<?([^)\s>]+)>?(?:\s+""[^""]*"")?\s*\)", RegexOptions.CultureInvariant);
    static readonly Regex MarkdownLink = new(@"(?<!!)\[([^\]]*)\]\(\s*<?([^)\s>]+)>?(?:\s+""[^""]*"")?\s*\)", RegexOptions.CultureInvariant);
    static readonly Regex MediaLine = new(@"^\s*MEDIA:\s*(.+?)\s*$", RegexOptions.CultureInvariant | RegexOptions.Multiline);
    static readonly Regex BareUrl = new(@"https?://[^\s<>()\[\]""'`]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    static readonly Regex QuotedPath = new(@"`((?:/|~/)[^`\n]*?\.[A-Za-z0-9]{1,8})`", RegexOptions.CultureInvariant);
    /// <summary>A line that is only a link to a saved file: a markdown link, or a file: URL.</summary>
    static readonly Regex SavedReference = new(@"^(?:\[[^\]]*\]\(\s*<?([^)>]+?)>?\s*\)|<?(file://[^\s>]+)>?)$", RegexOptions.CultureInvariant);

    /// <summary>The artifacts of one session's message rows, in message order.</summary>
    public static List<ArtifactRecord> Collect(IEnumerable<JsonNode?> rows, ArtifactSessionRow session)
    {
        var found = new List<ArtifactRecord>();
        var title = session.DisplayTitle;
        foreach (var row in rows)
        {
            if (row is not JsonObject) continue;
            var role = J.Str(row, "role");
            if (role is not ("assistant" or "user")) continue;
            var text = Content(row);
            if (text.Length == 0) continue;
            var ours = role == "assistant";
            // A message without its own time takes the session's.
            var at = (J.Num(row, "timestamp") ?? session.LastActive ?? session.StartedAt ?? 0) * 1000;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            void Add(ArtifactKind kind, string value, string? label = null)
            {
                if (kind != ArtifactKind.Link && !ours || value.Length == 0 || !seen.Add(value)) return;
                var shown = string.IsNullOrWhiteSpace(label) ? Label(value, kind) : label.Trim();
                found.Add(new ArtifactRecord(kind, value, shown, session.Profile, session.Id, title, at));
            }
            foreach (Match m in MarkdownImage.Matches(text)) Add(ArtifactKind.Image, m.Groups[2].Value);
            foreach (Match m in MediaLine.Matches(text))
            {
                var value = Unquote(m.Groups[1].Value);
                Add(KindOf(value), value);
            }
            foreach (Match m in MarkdownLink.Matches(text))
            {
                var target = m.Groups[2].Value;
                if (IsWeb(target)) Add(ArtifactKind.Link, target, m.Groups[1].Value);
                else if (LocalPath(target) is { } path) Add(KindOf(path), path);
            }
            // Addresses already taken from a markdown link or image are skipped by the seen set.
            foreach (Match m in BareUrl.Matches(text)) Add(ArtifactKind.Link, m.Value.TrimEnd('.', ',', ';', ':', '!', '?'));
            foreach (Match m in QuotedPath.Matches(text)) Add(KindOf(m.Groups[1].Value), m.Groups[1].Value);
        }
        return found;
    }

    /// <summary>One record per profile, kind and value, the newest kept with the count of its
    /// showings in <see cref="ArtifactRecord.Repeats"/>; newest first.</summary>
    public static List<ArtifactRecord> Unique(IEnumerable<ArtifactRecord> records)
    {
        var newest = new Dictionary<string, ArtifactRecord>(StringComparer.Ordinal);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in records)
        {
            var key = ArtifactHidden.Key(r.Profile, r.Kind.Raw() + "\u001F" + r.Value);
            counts[key] = counts.GetValueOrDefault(key) + r.Repeats;
            if (!newest.TryGetValue(key, out var held) || r.Timestamp > held.Timestamp) newest[key] = r;
        }
        return newest.Select(p => p.Value with { Repeats = counts[p.Key] })
            .OrderByDescending(r => r.Timestamp).ThenBy(r => r.Value, StringComparer.Ordinal).ToList();
    }

    /// <summary>The words a tile shows for a value: a link's host and path, otherwise the last
    /// segment of the path, decoded.</summary>
    public static string Label(string value, ArtifactKind kind)
    {
        if (value.StartsWith("data:", StringComparison.Ordinal)) return kind == ArtifactKind.Image ? "Image" : "File";
        if (kind == ArtifactKind.Link && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
        {
            var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
            var path = uri.AbsolutePath.TrimEnd('/');
            return host + (PercentDecode(path) ?? path);
        }
        var trimmed = value.TrimEnd('/', '\\');
        var cut = trimmed.LastIndexOfAny(['/', '\\']);
        var name = cut < 0 ? trimmed : trimmed[(cut + 1)..];
        return PercentDecode(name) ?? name;
    }

    /// <summary>%XX escapes decoded as UTF-8; null when an escape is malformed or the bytes are
    /// not UTF-8.</summary>
    public static string? PercentDecode(string text)
    {
        if (!text.Contains('%')) return text;
        var bytes = new List<byte>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '%')
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(text[i].ToString()));
                continue;
            }
            if (i + 2 >= text.Length || !Uri.IsHexDigit(text[i + 1]) || !Uri.IsHexDigit(text[i + 2])) return null;
            bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
            i += 2;
        }
        try { return new UTF8Encoding(false, true).GetString(bytes.ToArray()); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>The local path a line names when the line is only a link to a saved file, else
    /// null.</summary>
    public static string? PreviewPath(string line)
    {
        var m = SavedReference.Match(line.Trim());
        if (!m.Success) return null;
        var target = m.Groups[1].Success ? m.Groups[1].Value.Trim() : m.Groups[2].Value;
        return LocalPath(target);
    }

    /// <summary>A file: URL, an absolute or home path, or a drive path, as a plain path.</summary>
    static string? LocalPath(string target)
    {
        var t = target.Trim();
        if (t.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            t = t[7..];
            // file:///C:/x keeps the drive; file:///x keeps its root.
            if (t.Length > 2 && t[0] == '/' && char.IsAsciiLetter(t[1]) && t[2] == ':') t = t[1..];
            t = PercentDecode(t) ?? t;
        }
        if (t.StartsWith('/') || t.StartsWith("~/", StringComparison.Ordinal)
            || t.Length > 2 && char.IsAsciiLetter(t[0]) && t[1] == ':' && t[2] is '/' or '\\')
            return t.Contains('\0') ? null : t;
        return null;
    }

    static bool IsWeb(string target) =>
        target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    static ArtifactKind KindOf(string value)
    {
        if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return ArtifactKind.Image;
        return ImageExtensions.Contains(ArtifactFiles.FileExtension(value)) ? ArtifactKind.Image : ArtifactKind.File;
    }

    static string Unquote(string v) =>
        v.Length >= 2 && v[0] == v[^1] && v[0] is '"' or '\'' or '`' ? v[1..^1].Trim() : v.Trim();

    /// <summary>A row's text: a string content, or the text parts of a list content.</summary>
    static string Content(JsonNode row) => J.Get(row, "content") switch
    {
        JsonValue v => J.AsString(v) ?? "",
        JsonArray parts => string.Join("\n", parts.Select(p => J.Str(p!, "text")).OfType<string>()),
        _ => "",
    };
}

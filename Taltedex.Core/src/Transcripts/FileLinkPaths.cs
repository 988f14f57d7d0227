namespace Taltedex.Core.Transcripts;

/// A found path, offset and length into the text that held it.
public readonly record struct BarePath(int Start, int Length, string Path);

/// A path made a link on its own, without backticks:
///
///   - a token is a path when it is rooted, opens with a drive letter, or under a
///     home everyone knows — each in a shape `PathInCode` accepts;
///   - not: a page link, an email, an option (`--config=/etc/x`), and not the
///     sentence punctuation trailing it.
public static class FileLinks {
    /// The path a piece of code names, or null when its shape is not a path's.
    public static string PathInCode(string code) {
        var path = TxText.TrimSpaces(code);
        // The length check runs before the line number is removed.
        if (path.Length < 4 || path.Length > 1024) return null!;
        if (path.Any(TxText.IsNewline) || path.Any("*?{}<>|$`\"';&".Contains)) return null!;
        // "/tmp/a.cs:12:4" yields "/tmp/a.cs".
        path = LineNumber.Replace(path, "");   // `file.cs:12`, `file.cs:12:4`
        var windows = Drive.Test(path);
        var home = path.StartsWith("~/", StringComparison.Ordinal);
        // A path opening with "//" is refused.
        if (!windows && !home && (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal))) return null!;
        var seps = windows ? new[] { '/', '\\' } : new[] { '/' };
        var fields = path.Split(seps, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length == 0) return null!;
        var named = HasExtension(fields[^1]);
        // Spaces are kept only when the last field has an extension and no " -" looks like an
        // option.
        if (path.Any(char.IsWhiteSpace) && (!named || path.Contains(" -"))) return null!;
        // "C:\x" has fields "C:" and "x", so it passes. "~/" alone has one field and is refused.
        if (windows || home) return fields.Length >= 2 ? path : null!;
        if (fields.Length < 2) return null!;
        // A rooted path needs a known first folder or a named file: "/usr/bin" passes, "/foo/bar"
        // does not.
        return named || Roots.Contains(fields[0]) ? path : null!;
    }

    private static readonly HashSet<string> Roots = new() {
        "Users", "home", "root", "tmp", "private", "var", "etc", "opt", "usr", "Volumes",
        "Applications", "Library", "mnt", "srv", "workspace",
    };
    private static readonly TranscriptRx LineNumber = new(@":\d+(?::\d+)?$");
    private static readonly TranscriptRx Drive = new(@"^[A-Za-z]:[\\/]");
    private static readonly TranscriptRx BareWord = new(
        @"(?<![\w/\\:.~@%+=-])(?:~/|/(?!/)|[A-Za-z]:\\)[^\s`]+");

    public static List<BarePath> Bare(string text) {
        if (!text.Contains('/') && !text.Contains('\\')) return new();
        var found = new List<BarePath>();
        foreach (System.Text.RegularExpressions.Match m in BareWord.Re.Matches(text)) {
            var w = m.Value;
            while (w.Length > 0 && Trails(w[^1], w)) w = w[..^1];
            // Only the end is trimmed, so the match index is still the start.
            if (PathInCode(w) is { } path) found.Add(new BarePath(m.Index, w.Length, path));
        }
        return found;
    }

    private static bool Trails(char c, string word) => c switch {
        '!' or '"' or '\'' or ',' or '.' or ':' or ';' or '?' or '’' or '”' or '…' => true,
        ')' => word.Count(x => x == '(') < word.Count(x => x == ')'),
        ']' => word.Count(x => x == '[') < word.Count(x => x == ']'),
        _ => false,
    };

    /// Whether a name ends in a short extension of ASCII letters and digits, with at
    /// least one letter.
    public static bool HasExtension(string name) {
        var dot = name.LastIndexOf('.');
        // A leading dot, as in ".bashrc", is not an extension.
        if (dot <= 0) return false;
        var part = name[(dot + 1)..];
        return part.Length is >= 1 and <= 10 && part.All(char.IsAsciiLetterOrDigit) && part.Any(char.IsAsciiLetter);
    }

    public const string Prefix = "#file:";

    /// The destination of the path's own link: the prefix, then the path's UTF-8
    /// bytes, each one outside A–Z a–z 0–9 written '%XX'.
    public static string Url(string path) {
        // "/a b" becomes "#file:%2Fa%20b".
        var text = new System.Text.StringBuilder(Prefix);
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(path))
            if (b < 0x80 && char.IsAsciiLetterOrDigit((char)b)) text.Append((char)b);
            else text.Append('%').Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
        return text.ToString();
    }

    /// The path a link destination carries — null for any other link.
    public static string? PathFromLink(string link) {
        if (!link.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var rest = link[Prefix.Length..];
        // A malformed escape leaves the text as it was.
        try { rest = Uri.UnescapeDataString(rest); } catch (UriFormatException) { /* keep coded */ }
        return rest.Length == 0 ? null : rest;
    }

    /// Where a path reveals: the folder holding it and the name to select there —
    /// or, for a path ending in a separator, that folder itself.
    public static (string Place, string? Selects) Place(string path) {
        var windows = Drive.Test(path);
        bool Separator(char j) => j is '/' || windows && j == '\\';
        // "/tmp/" reveals "/tmp". A root such as "/" or "C:\" stays as it is.
        if (path.Length > 0 && Separator(path[^1])) {               // a folder
            var folder = path[..^1];
            return (folder.Length == 0 || windows && folder.Length == 2 ? path : folder, null);
        }
        var cut = -1;
        for (var j = path.Length - 1; j >= 0; j--) if (Separator(path[j])) { cut = j; break; }
        if (cut < 0) return (path, null);
        // The parent of "/a" is "/", and the parent of "C:\a" is "C:\", so a drive root keeps its
        // separator.
        return (path[..cut] is (null or "") ? path[..(cut + 1)]
                   : windows && path[..cut].Length == 2 ? path[..(cut + 1)] : path[..cut],
                path[(cut + 1)..]);
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Workspace;

/// <summary>Where the files pages start browsing, and the paths, labels and
/// wording they show.</summary>
public static class WorkspaceRoot
{
    /// <summary>The preview cap, in KB, that the truncation notice names.</summary>
    public const int PreviewKB = 512;

    /// <summary>The title shown when the gateway lacks a page.</summary>
    public const string NotAvailableTitle = "Not Available on This Taltedex";

    /// <summary>Where the browse may start: the chosen folder, else the open
    /// chat's, else the computer's default. Null when none of them is a folder.</summary>
    public static Root Resolve(string chosen, string chatFolder, string gatewayDefault)
    {
        // Each candidate goes through Folder, so a blank or relative chosen path falls through to
        // the chat's folder.
        var c = Folder(chosen);
        if (c != null) return new Root(c, Source.Chosen);
        var ch = Folder(chatFolder);
        if (ch != null) return new Root(ch, Source.Chat);
        var g = Folder(gatewayDefault);
        return g == null ? null : new Root(g, Source.Gateway);
    }

    /// <summary>An absolute path with its trailing slashes trimmed, or null when
    /// it is not absolute.</summary>
    public static string Folder(string raw)
    {
        var p = raw?.Trim();
        // Null, blank and relative input give null, and "/" survives trimming as "/". Example: "
        // /a/b// " gives "/a/b".
        if (p == null || !p.StartsWith('/')) return null;
        while (p.Length > 1 && p.EndsWith('/')) p = p[..^1];
        return p;
    }

    /// <summary>True when only the gateway's default is left to use.</summary>
    public static bool NeedsGatewayDefault(string chosen, string chatFolder)
        => Folder(chosen) == null && Folder(chatFolder) == null;

    /// <summary>The preference a choice is remembered under, per account and
    /// profile.</summary>
    public static string Key(string account, string profile)
        => "pages.filesRoot." + account + "." + (profile.Length == 0 ? "default" : profile);

    public static string Chosen(IPreferences prefs, string account, string profile)
        => Folder(prefs.Get(Key(account, profile)));

    /// <summary>
    /// The path is normalised before storing, so a relative path is stored as null.
    /// </summary>
    public static void SetChosen(IPreferences prefs, string path, string account, string profile)
        => prefs.Set(Key(account, profile), Folder(path));

    /// <summary>The gateway's home, derived from the default profile's path by
    /// cutting it at /.taltedex. Null whenever the path does not have that shape.</summary>
    public static string GatewayHome(string defaultProfilePath)
    {
        // Example: "/Users/x/.taltedex/profiles/default" gives "/Users/x". Only the first "/.taltedex"
        // counts, and it must be a whole component: in "/x/.hermesold" the rest "old" does not
        // start with a slash, so the result is null. A path that starts with "/.taltedex" leaves an
        // empty home, which also gives null.
        var path = (defaultProfilePath ?? "").Trim();
        if (!path.StartsWith('/')) return null;
        var at = path.IndexOf("/.taltedex", System.StringComparison.Ordinal);
        if (at < 0) return null;
        var rest = path[(at + "/.taltedex".Length)..];
        if (rest.Length > 0 && !rest.StartsWith('/')) return null;
        var home = path[..at];
        return home.Length == 0 ? null : home;
    }

    public static string GatewayHome(JsonNode json)
    {
        // Accepts either an object with a "profiles" array or a bare array. Anything else is
        // treated as no profiles.
        var rows = (J.Arr(json, "profiles") ?? json as JsonArray ?? new JsonArray()).OfType<JsonNode>().ToList();
        // An explicit is_default flag wins over a row merely named "default".
        var row = rows.FirstOrDefault(r => J.Bool(r, "is_default") == true) ?? rows.FirstOrDefault(r => J.Str(r, "name") == "default");
        return GatewayHome(J.Str(row, "path"));
    }

    /// <summary>A folder for display, with the gateway's home shown as ~.</summary>
    public static string Display(string path, string home)
    {
        var p = path.Trim();
        while (p.Length > 1 && p.EndsWith('/')) p = p[..^1];
        // Without a home, or for a relative path, only the trailing slashes are trimmed.
        if (string.IsNullOrEmpty(home) || !p.StartsWith('/')) return p;
        if (p == home) return "~";
        // The home must be followed by a slash: with home "/Users/x", "/Users/x/src" becomes
        // "~/src", but "/Users/xy" stays as it is.
        return p.StartsWith(home + "/", System.StringComparison.Ordinal) ? "~" + p[home.Length..] : p;
    }

    /// <summary>A path's last component; "/" for the filesystem root itself.</summary>
    public static string Name(string path)
        => path.Split('/', System.StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "/";

    public static string Parent(string path)
    {
        var folder = Folder(path);
        if (folder == null || folder == "/") return null;
        var at = folder.LastIndexOf('/');
        // "/a" has its only slash at 0 and yields "/". "/a/b" yields "/a".
        return at <= 0 ? "/" : folder[..at];
    }

    /// <summary>Whether a path is the root itself or lies below it.</summary>
    public static bool IsUnder(string path, string root)
        => path == root || path.StartsWith(root.EndsWith('/') ? root : root + "/", System.StringComparison.Ordinal);

    /// <summary>The line under the heading, naming where the root came from.</summary>
    public static string SourceLine(Source source, string chatTitle) => source switch
    {
        Source.Chosen => "Folder you chose",
        Source.Chat => (chatTitle?.Trim() ?? "") is { Length: > 0 } title
            ? "The folder of \u201C" + title + "\u201D"
            : "The folder of your last chat",
        _ => "The default folder on the computer running Taltedex",
    };

    /// <summary>The root, then every component below it, each path under its name.</summary>
    public static List<(string Title, string Path)> Crumbs(string root, string browsed)
    {
        var crumbs = new List<(string, string)> { (Name(root), root) };
        // A browsed path outside the root, or equal to it, gives the root crumb alone.
        if (browsed == null || browsed == root || !IsUnder(browsed, root)) return crumbs;
        var path = root;
        // The root's length is cut off before splitting. With root "/" and browsed "/a/b" the
        // remainder "a/b" gives crumbs "/", "/a", "/a/b".
        foreach (var part in browsed[root.Length..].Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // The slash check keeps a root of "/" from producing "//a".
            path = (path.EndsWith('/') ? path : path + "/") + part;
            crumbs.Add((part, path));
        }
        return crumbs;
    }

    /// <summary>The product words for a folder listing that failed, by its error
    /// code; an unknown code becomes the body as it is.</summary>
    public static Words FolderErrorText(string code, bool chatFolder)
    {
        var b = chatFolder ? "This chat\u2019s folder" : "This folder";
        var reason = code.Trim();

        // A code matches only as a whole word at the start.
        bool Starts(string word)
            => reason.StartsWith(word, System.StringComparison.Ordinal)
               && (reason.Length == word.Length || !(char.IsLetterOrDigit(reason[word.Length]) || reason[word.Length] == '_'));

        if (Starts("ENOENT"))
            return new Words("Folder Not Found", b + " no longer exists on the computer running Taltedex.");
        if (Starts("EACCES") || Starts("EPERM"))
            return new Words("Can\u2019t Open This Folder", "The computer running Taltedex doesn\u2019t allow IxdaZo to read " + (chatFolder ? "this chat\u2019s folder" : "this folder") + ".");
        if (Starts("ENOTDIR"))
            return new Words("Not a Folder", b + " is a file on the computer running Taltedex, not a folder.");
        // An unrecognised reason is shown as the body, trimmed. An empty one gets the generic
        // sentence instead.
        return new Words("Couldn\u2019t Read This Folder", reason.Length == 0 ? "The computer running Taltedex did not say why." : reason);
    }

    /// <summary>1.3 MB with one decimal, smaller sizes in whole KB.</summary>
    public static string FileSize(long bytes)
    {
        // 1048576 is 1024 × 1024. Example: 1363149 bytes gives "1.3 MB", and 2097152 gives "2.0",
        // which shows as "2 MB".
        if (bytes >= 1048576)
        {
            var mb = (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            return (mb.EndsWith(".0") ? mb[..^2] : mb) + " MB";
        }
        // Halves round up: 1536 bytes is 1.5, which shows "2 KB". Just under the MB threshold,
        // 1048575 bytes shows "1024 KB".
        return $"{(long)System.Math.Round(bytes / 1024.0, System.MidpointRounding.AwayFromZero)} KB";
    }

    /// <summary>
    /// 524288 is PreviewKB × 1024. The full size is named only when the file is larger than the
    /// cap. Null or a smaller size gives the short form.
    /// </summary>
    public static string TruncatedNotice(long? byteSize)
        => byteSize is > 524288
            ? $"Showing the first {PreviewKB} KB of {FileSize(byteSize.Value)}."
            : $"Showing the first {PreviewKB} KB.";

    public static bool IsNotGit(string reason) => reason.ToLowerInvariant() switch
    {
        var x => x.Contains("not a git repository") || x.Contains("not a git repo"),
    };

    // ---------------------------------------------------------------- changes

    /// <summary>The state shown when nothing changed; a folder without a
    /// repository is NotGit instead.</summary>
    public static readonly Words NoChanges = new("No Changes", "Nothing has changed in this folder since its last saved version.");
    public static readonly Words NotGit = new("Not a Git Folder", "Changes shows what changed in a project that uses Git.");
    public static readonly Words NoFolderYet = new("No Folder Yet", "Choose a folder on the computer running Taltedex to browse.");
    public static readonly Words EmptyFolder = new("Empty Folder", "There is nothing in this folder.");

    public static readonly HashSet<string> TextExtensions = new()
    {
        "md", "markdown", "mdx", "txt", "text", "log", "json", "jsonl", "yaml", "yml", "toml", "ini", "cfg", "conf",
        "xml", "py", "js", "mjs", "cjs", "ts", "tsx", "jsx", "sh", "zsh", "bash", "swift", "rb", "go", "rs", "java",
        "kt", "c", "h", "cc", "cpp", "hpp", "css", "scss", "sql",
    };

    public static readonly HashSet<string> MarkdownExtensions = new() { "md", "markdown", "mdx" };

    /// <summary>"+8 −3": added first, removed marked with U+2212, neither count
    /// ever below zero.</summary>
    public static string Counts(long added, long removed)
    {
        // Negative counts clamp to zero. (8, 3) gives "+8 −3", (0, 3) gives "−3", and (0, 0) gives
        // "+0".
        var a = System.Math.Max(0L, added);
        var d = System.Math.Max(0L, removed);
        if (a > 0 && d > 0) return $"+{a} \u2212{d}";
        return d > 0 ? $"\u2212{d}" : $"+{a}";
    }

    /// <summary>The word a row without line counts shows: a rename or copy shows
    /// nothing, a file that does not open as text is Binary, anything else a dash.</summary>
    public static string LinesWord(long added, long removed, string status, string path)
    {
        // Null means the row has counts to show through Counts instead.
        if (added > 0 || removed > 0) return null;
        var code = StatusLetter(status);
        // Renames and copies without counts show an empty word, not Binary or a dash.
        if (code is "R" or "C") return "";
        return Opening(path) == OpeningKind.Download ? "Binary" : "—";
    }

    public static string StatusLetter(string status)
    {
        // Anything not in the list falls to "M", for example "MM" or "T", so it tints as Changed
        // and takes the last glyph.
        var x = status.Trim().ToUpperInvariant();
        return x is "?" or "A" or "C" or "D" or "M" or "R" or "U" ? x : "M";
    }

    public static ChangeTint Tint(string status) => StatusLetter(status) switch
    {
        "A" or "?" => ChangeTint.Added,
        "D" => ChangeTint.Deleted,
        _ => ChangeTint.Changed,
    };

    public static string StatusGlyph(string status) => StatusLetter(status) switch
    {
        "A" or "?" => "\uE710",
        "D" => "\uE738",
        "R" => "\uE72A",
        "C" => "\uE8C8",
        "U" => "\uE7BA",
        _ => "\uE70F",
    };

    public static string ItemCount(int n) => n == 1 ? "1 item" : $"{n} items";
    public static string ChangeCount(int n) => n == 1 ? "1 changed file" : $"{n} changed files";

    // ------------------------------------------------------------------ filer

    /// <summary>How a file opens: as text, or as a download.</summary>
    public enum OpeningKind { Text, Download }

    public static OpeningKind Opening(string name)
    {
        var cut = name.LastIndexOf('/');
        var leaf = cut < 0 ? name : name[(cut + 1)..];
        var dot = leaf.LastIndexOf('.');
        // A dot at position 0 is a hidden name such as ".gitignore", not an extension. Such names,
        // and names with no dot, open as text.
        if (dot <= 0) return OpeningKind.Text;
        var ext = leaf[(dot + 1)..].ToLowerInvariant();
        // A trailing dot, as in "notes.", leaves an empty extension, which counts as text.
        if (ext.Length == 0) return OpeningKind.Text;
        // These few extensions open as text without being in TextExtensions.
        return TextExtensions.Contains(ext) || ext is "html" or "lock" or "htm" or "csv" or "tsv" or "env" or "gitignore"
            ? OpeningKind.Text : OpeningKind.Download;
    }

    /// <summary>Whether a file name has a Markdown extension.</summary>
    public static bool IsMarkdown(string name)
    {
        var cut = name.LastIndexOf('.');
        // The dot must not be the first character, so ".md" alone is not Markdown.
        return cut > 0 && MarkdownExtensions.Contains(name[(cut + 1)..].ToLowerInvariant());
    }

    /// <summary>The first row per path; a listing can state the same path twice.</summary>
    public static List<WorkspaceEntry> Deduped(IEnumerable<WorkspaceEntry> entries)
    {
        var seen = new HashSet<string>();
        // The first row per path wins and order is kept. Paths are compared by the default string
        // comparer, which is case-sensitive.
        return entries.Where(e => seen.Add(e.Path)).ToList();
    }

    public static List<WorkspaceChange> Deduped(IEnumerable<WorkspaceChange> changes)
    {
        var seen = new HashSet<string>();
        // Staged is part of the key, so one path can appear once staged and once unstaged.
        return changes.Where(c => seen.Add(c.Staged + "|" + c.Path)).ToList();
    }

    /// <summary>A change's full path: an absolute one is itself, otherwise under the
    /// repository root (or this folder, when no root was stated).</summary>
    public static string FullPath(WorkspaceChange change, string repoRoot, string directory)
    {
        if (change.Path.StartsWith('/')) return change.Path;
        var root = repoRoot ?? directory;
        // Null when neither a repository root nor a folder is known. The slash check avoids "//"
        // under "/".
        return root == null ? null : (root.EndsWith('/') ? root : root + "/") + change.Path;
    }

    /// <summary>The word below an item's name: Folder, a known kind, or Document
    /// for anything not named.</summary>
    public static string KindWord(string name, bool isDirectory)
    {
        if (isDirectory) return "Folder";
        var cut = name.LastIndexOf('/');
        var leaf = (cut < 0 ? name : name[(cut + 1)..]).ToLowerInvariant();
        // ".env.local" would otherwise be judged by "local". It is checked before the extension.
        if (leaf == ".env" || leaf.StartsWith(".env.")) return "Environment File";
        var dot = leaf.LastIndexOf('.');
        // With no extension the empty string misses every case. The whole lowercased name then
        // goes to Attachments.MediaKinds.TypeWord, and "Document" is used when that returns null.
        var ext = dot <= 0 ? "" : leaf[(dot + 1)..];
        return ext switch
        {
            "log" => "Log File",
            "lock" => "Lock File",
            "env" => "Environment File",
            "ini" or "cfg" or "conf" => "Settings File",
            "zsh" or "bash" or "sh" => "Shell Script",
            "py" => "Python Script",
            "rb" => "Ruby Script",
            "cjs" or "mjs" or "js" => "JavaScript",
            "ts" => "TypeScript",
            "swift" => "Swift Source",
            "go" => "Go Source",
            "rs" => "Rust Source",
            "java" => "Java Source",
            "kt" => "Kotlin Source",
            "c" => "C Source",
            "h" => "C Header",
            "cpp" or "hpp" or "cc" => "C++ Source",
            "yml" => "YAML",
            "htm" => "HTML",
            "tif" or "tiff" => "TIFF",
            "mov" => "QuickTime Movie",
            "doc" or "docx" => "Word Document",
            "xls" or "xlsx" => "Excel Spreadsheet",
            "ppt" or "pptx" => "PowerPoint Presentation",
            "numbers" => "Numbers Spreadsheet",
            "pages" => "Pages Document",
            "key" => "Key File",
            _ => Attachments.MediaKinds.TypeWord(leaf) ?? "Document",
        };
    }

    /// <summary>The body for a page the gateway lacks, naming the page when given.</summary>
    public static string NotAvailableBody(string page)
        => string.IsNullOrEmpty(page) ? "Not available on this Taltedex. Updating Taltedex may add it."
                                      : "This Taltedex doesn\u2019t have " + page + ". Updating Taltedex may add it.";

    /// <summary>Only a missing route (404 or 405) may fall back to an older endpoint.</summary>
    public static bool IsMissingRoute(System.Exception e) => e is Net.GatewayException g && g.Status is 404 or 405;

    public enum Source
    {
        Chosen,
        Chat,
        Gateway,
    }

    /// <param name="Path">An absolute path, no trailing slash.</param>
    public sealed record Root(string Path, Source Source);

    /// <summary>A title and a body to show.</summary>
    public sealed record Words(string Title, string Body);

    /// <summary>Added covers untracked files, Deleted deleted ones, and Changed
    /// everything else.</summary>
    public enum ChangeTint
    {
        Added,
        Deleted,
        Changed,
    }
}

/// <summary>What the last chat had open, remembered per account as one JSON
/// preference.</summary>
public sealed record ChatFolderRecord(string Profile, string SessionId, string Cwd, string Title)
{
    /// <summary>The preference key, per account.</summary>
    public static string Key(string account) => "pages.filesChat." + account;

    /// <summary>The saved record for this account, or null when there is none or
    /// the preference does not read back.</summary>
    public static ChatFolderRecord Read(IPreferences prefs, string account)
    {
        var s = prefs.Get(Key(account));
        if (s == null) return null;
        // A stored value that is not valid JSON reads back as null rather than throwing.
        try { return System.Text.Json.JsonSerializer.Deserialize<ChatFolderRecord>(s); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Rewrites only when the stored value would change.</summary>
    public void Write(IPreferences prefs, string account)
    {
        var s = System.Text.Json.JsonSerializer.Serialize(this);
        // The serialized text is compared, so an unchanged record causes no write.
        if (prefs.Get(Key(account)) != s) prefs.Set(Key(account), s);
    }

    public static void Forget(IPreferences prefs, string account)
        => prefs.Set(Key(account), null);

    /// <summary>The folder a saved chat browses for a profile, or null when this
    /// record is another profile's or says nothing usable: the chat's own cwd,
    /// else its session's folder when one was mapped.</summary>
    public string FolderFor(string profile, IReadOnlyDictionary<string, string> sessionFolders = null)
    {
        // An empty profile means "default" on both sides.
        if ((Profile.Length == 0 ? "default" : Profile) != (profile.Length == 0 ? "default" : profile)) return null;
        var own = WorkspaceRoot.Folder(Cwd);
        if (own != null) return own;
        // The chat's own cwd wins. A mapped session folder is still normalised, so a relative one
        // gives null.
        return SessionId != null && sessionFolders != null && sessionFolders.TryGetValue(SessionId, out var folder)
            ? WorkspaceRoot.Folder(folder) : null;
    }

    /// <summary>Keeps the saved record when the new one is for another profile,
    /// another known session, or is the same; otherwise takes the new one, unless
    /// it names no folder, when the saved folder stays and only the title and
    /// session id are filled in.</summary>
    public static ChatFolderRecord Merge(ChatFolderRecord saved, ChatFolderRecord now)
    {
        if (now.Profile != saved.Profile) return saved;
        // A saved session id pins the record: a different session for the same profile is ignored
        // unless the saved id is null. Equal records compare by value and keep the saved instance.
        // Profiles are compared exactly as stored here, so "" and "default" count as different.
        if ((now.SessionId != saved.SessionId && saved.SessionId != null) || now == saved) return saved;
        // A new record with no cwd keeps the saved folder and only fills in title and session id
        // where it has them. A record with a cwd replaces the saved one whole.
        return now.Cwd == null ? saved with { Title = now.Title ?? saved.Title, SessionId = now.SessionId ?? saved.SessionId } : now;
    }
}

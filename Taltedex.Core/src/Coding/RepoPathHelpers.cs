using System.Text.RegularExpressions;

namespace Taltedex.Core.Coding;

/// <summary>
/// Validation helpers for the project editor's folder and public repository
/// fields, and the presets for a project's look.
/// </summary>
public static partial class RepoPathHelpers
{
    [GeneratedRegex(@"^[A-Za-z0-9._-]+/[A-Za-z0-9._-]+$")]
    private static partial Regex OwnerRepoRegex();

    /// <summary>
    /// Validate and normalize a public GitHub repository entry into
    /// <c>owner/repo</c>, or return null when it isn't a valid public GitHub
    /// repository reference. Accepts a bare <c>owner/repo</c>, with or
    /// without a <c>https://github.com/</c> / <c>git@github.com:</c> prefix
    /// or a trailing <c>.git</c>. Pure validation; no Gateway call.
    /// </summary>
    public static string? NormalizePublicRepo(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var s = input.Trim();

        if (s.StartsWith("git@github.com:", StringComparison.OrdinalIgnoreCase))
            s = s["git@github.com:".Length..];
        else if (s.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
            s = s["https://github.com/".Length..];
        else if (s.StartsWith("http://github.com/", StringComparison.OrdinalIgnoreCase))
            s = s["http://github.com/".Length..];
        else if (s.StartsWith("github.com/", StringComparison.OrdinalIgnoreCase))
            s = s["github.com/".Length..];

        // Slashes are trimmed before the .git check, so "acme/widget.git/" still loses its suffix.
        s = s.Trim('/');
        if (s.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            s = s[..^4];

        // Empty segments collapse and anything past the second segment is dropped, so
        // "acme/widget/tree/main" gives "acme/widget".
        var parts = s.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return null;

        var normalized = $"{parts[0]}/{parts[1]}";
        return OwnerRepoRegex().IsMatch(normalized) ? normalized : null;
    }

    public static bool IsValidPublicRepo(string? input) => NormalizePublicRepo(input) is not null;

    /// <summary>
    /// Normalize a user-typed folder path before it is saved: trim surrounding
    /// whitespace and any trailing path separators.
    /// </summary>
    public static string NormalizeFolderPath(string? path)
    {
        // Blank input returns an empty string, never null.
        if (string.IsNullOrWhiteSpace(path)) return "";
        var s = path.Trim();
        // Length > 1 keeps a lone "/" as the filesystem root instead of trimming it to nothing.
        while (s.Length > 1 && (s.EndsWith('/') || s.EndsWith('\\')))
            s = s[..^1];
        return s;
    }

    /// <summary>A path on the gateway's machine that stands on its own: "/…", "~/…", a drive
    /// ("C:\\…" or "C:/…") or a share ("\\\\server\\…").</summary>
    public static bool IsAbsoluteFolderPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.Trim();
        return p.StartsWith('/') || p == "~" || p.StartsWith("~/", StringComparison.Ordinal)
            || p.StartsWith(@"\\", StringComparison.Ordinal)
            || (p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && p[2] is '/' or '\\');
    }

    /// <summary>A folder's own name, its last part: "/work/app" gives "app", "/" gives "/".</summary>
    public static string FolderName(string? path)
    {
        var p = NormalizeFolderPath(path);
        var cut = p.LastIndexOfAny(['/', '\\']);
        return cut < 0 || cut == p.Length - 1 ? p : p[(cut + 1)..];
    }

    /// <summary>The folder a folder sits in: "/work/app" gives "/work", "/work" gives "/", and a
    /// bare name gives "".</summary>
    public static string ParentFolder(string? path)
    {
        var p = NormalizeFolderPath(path);
        var cut = p.LastIndexOfAny(['/', '\\']);
        if (cut < 0 || p.Length == 1) return "";
        return cut == 0 ? p[..1] : p[..cut];
    }

    /// <summary>A folder as a header shows it: its last two parts ("src/app"), or the whole of a
    /// shorter path; blank for none.</summary>
    public static string ShortFolder(string? path)
    {
        var p = NormalizeFolderPath(path);
        var parts = p.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 2 ? p : string.Join("/", parts[^2..]);
    }

    // ── Project look (chip + accent) ───────────────────────────────────────
    // The eight hues and eight icon presets offered for a project.

    /// <summary>(color key, name, R, G, B)</summary>
    public static readonly IReadOnlyList<(string Key, string Name, byte R, byte G, byte B)> Swatches =
    [
        ("blue",   "Blue",     10,  132, 255),
        ("green",  "Green",    48,  185,  77),
        ("orange", "Orange",  255,  159,  10),
        ("purple", "Purple",  175,   82, 222),
        ("pink",   "Pink",    255,   45,  85),
        ("teal",   "Teal",     48,  176, 199),
        ("red",    "Red",     255,   59,  48),
        ("gray",   "Graphite",142,  142, 147),
    ];

    /// <summary>(symbol, name) preset icons, drawn as their own emoji.</summary>
    public static readonly IReadOnlyList<(string Symbol, string Name)> IconPresets =
    [
        ("🚀", "Shipping"), ("🛠\uFE0F", "Tools"), ("📦", "Package"), ("🧪", "Tests"),
        ("🌐", "Web"),     ("📱", "App"),    ("⚡", "Runtime"), ("🔒", "Security"),
    ];
}

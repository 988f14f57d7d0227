namespace Taltedex.Core.Attachments;

/// <summary>What a file is, judged by its name: its kind, a word for its type and its glyph.</summary>
public static class MediaKinds
{
    public static readonly IReadOnlyList<string> ImageExtensions =
        ["jpg", "jpeg", "png", "gif", "webp", "heic", "heif", "bmp", "tif", "tiff"];

    public static readonly IReadOnlyList<string> VideoExtensions = ["mp4", "mov", "m4v", "webm", "avi", "mkv"];

    private static readonly HashSet<string> AudioExtensions =
        ["mp3", "m4a", "wav", "aac", "ogg", "oga", "opus", "flac", "aif", "aiff", "amr", "caf"];

    private static readonly HashSet<string> OfficeExtensions =
        ["doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp", "rtf", "pages", "numbers", "key"];

    /// <summary>Known types that open with their own viewer or as text.</summary>
    private static readonly Dictionary<string, string> Words = new()
    {
        ["pdf"] = "PDF Document",
        ["txt"] = "Plain Text",
        ["md"] = "Markdown",
        ["markdown"] = "Markdown",
        ["json"] = "JSON",
        ["csv"] = "CSV",
        ["tsv"] = "TSV",
        ["xml"] = "XML",
        ["yaml"] = "YAML",
        ["html"] = "HTML",
        ["css"] = "CSS",
        ["svg"] = "SVG Image",
        ["zip"] = "ZIP Archive",
        ["gz"] = "Gzip Archive",
        ["tar"] = "Tar Archive",
        ["sql"] = "SQL",
        ["ipynb"] = "Notebook",
        ["epub"] = "EPUB Book",
    };

    /// <summary>The extension after the last dot, lowercased, without the dot; empty when none.</summary>
    public static string Ext(string name)
    {
        string leaf = NameOfPath(name ?? "");
        int dot = leaf.LastIndexOf('.');
        return dot <= 0 || dot == leaf.Length - 1 ? "" : leaf[(dot + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// The last segment of a path, either separator. An empty one reads "Photo" for a picture and
    /// "File" otherwise.
    /// </summary>
    public static string NameOfPath(string path, bool image = false)
    {
        string trimmed = (path ?? "").TrimEnd('/', '\\');
        int cut = trimmed.LastIndexOfAny(['/', '\\']);
        string leaf = cut < 0 ? trimmed : trimmed[(cut + 1)..];
        return leaf.Length > 0 ? leaf : image ? "Photo" : "File";
    }

    public static MediaKind Kind(string name)
    {
        string ext = Ext(name);
        if (ext.Length == 0) return MediaKind.Unsupported;
        if (ImageExtensions.Contains(ext)) return MediaKind.Image;
        if (AudioExtensions.Contains(ext)) return MediaKind.Audio;
        if (OfficeExtensions.Contains(ext)) return MediaKind.Office;
        return VideoExtensions.Contains(ext) || Words.ContainsKey(ext) ? MediaKind.Other : MediaKind.Unsupported;
    }

    /// <summary>A word for the type, such as "PNG Image" or "PDF Document"; null when unknown.</summary>
    public static string? TypeWord(string name)
    {
        string ext = Ext(name);
        if (ext.Length == 0) return null;
        if (Words.TryGetValue(ext, out string? word)) return word;
        string upper = ext == "jpg" ? "JPEG" : ext.ToUpperInvariant();
        return Kind(name) switch
        {
            MediaKind.Image => upper + " Image",
            MediaKind.Audio => upper + " Audio",
            MediaKind.Office => upper + " Document",
            _ when VideoExtensions.Contains(ext) => upper + " Video",
            _ => null,
        };
    }

    /// <summary>The line under a file's name: its type and its size, whichever are known.</summary>
    public static string Detail(string name, long? byteSize)
    {
        string type = TypeWord(name) ?? (Ext(name) is { Length: > 0 } ext ? ext.ToUpperInvariant() + " File" : "File");
        return byteSize is > 0 and { } size ? type + " · " + Workspace.WorkspaceRoot.FileSize(size) : type;
    }

    /// <summary>The icon glyph (Segoe Fluent Icons) for a kind.</summary>
    public static string Glyph(MediaKind kind) => kind switch
    {
        MediaKind.Image => "\uEB9F",
        MediaKind.Audio => "\uE8D6",
        MediaKind.Office => "\uE8A5",
        MediaKind.Folder => "\uE8B7",
        MediaKind.Link => "\uE71B",
        _ => "\uE7C3",
    };
}

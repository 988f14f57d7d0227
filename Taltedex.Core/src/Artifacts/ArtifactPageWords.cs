/*
 * Holds the fixed titles, actions and messages the Artifacts page shows, plus small functions that
 * fill names and counts into them. Segments and SegmentKinds are parallel arrays, so one index
 * gives both a segment's title and its kind filter. Glyph is the one method that makes a choice:
 * it picks a symbol name from a record's kind, then from its value's file extension.
 */
namespace Taltedex.Core.Artifacts;

/// <summary>The Artifacts page's own words: titles, actions, messages and spoken labels.</summary>
public static class ArtifactPageWords
{
    public const string Title = "Artifacts";
    public const string SearchPlaceholder = "Search Artifacts";
    public const string ImagesHeader = "Images";
    public const string AllBots = "All Bots";
    public const string CouldntLoad = "Couldn’t Load Artifacts";
    public const string CloseFile = "Close File";

    /// <summary>How many images the All segment shows before "Show All".</summary>
    public const int ImagesOnAll = 24;
    public const int FileLimit = 100;

    public const string Open = "Open";
    public const string ShowInChat = "Show in Chat";
    public const string Share = "Share…";
    public const string SaveAs = "Save As…";
    public const string CopyPath = "Copy Path";
    public const string CopyLink = "Copy Link";
    public const string Remove = "Remove";
    public const string Copied = "Copied";
    public const string Removed = "Removed";
    public const string RemoveMessage = "It’s removed from Artifacts, Tiles and Bot Info in every chat that names it. The file or link itself isn’t deleted. This can’t be undone.";
    public const string RemoveAction = "Remove Artifact";
    public const string RefreshFailed = "Couldn’t refresh. Showing what was saved.";
    public const string Preview = "Preview";
    public const string Source = "Source";
    public const string TryAgain = "Try Again";
    public const string CouldntOpenFile = "Couldn’t Open This File";
    public const string OpenInWindow = "Open in Window";
    public const string OpenInDefaultApp = "Open in Default App";
    public const string NotPlainText = "This file isn’t plain text.";
    public const string Back = "Back";

    /// <summary>The segment titles, paired by index with <see cref="SegmentKinds"/>.</summary>
    public static readonly string[] Segments = { "All", "Images", "Files", "Links" };

    /// <summary>
    /// Index 0, All, holds null, which means no kind filter; this array must stay in step with
    /// Segments when a segment is added or reordered.
    /// </summary>
    public static readonly ArtifactKind?[] SegmentKinds =
    {
        null, ArtifactKind.Image, ArtifactKind.File, ArtifactKind.Link,
    };

    public static string ShowAllImages(int count) => $"Show All {count} Images";

    public static string Unavailable(int count) => $"Unavailable ({count})";

    /// <summary>
    /// The spoken form swaps the parentheses of Unavailable for a comma, so count 3 reads
    /// "Unavailable, 3" instead of "Unavailable (3)".
    /// </summary>
    public static string UnavailableSpoken(int count) => $"Unavailable, {count}";

    /// <summary>Names where the reader is and words the control as the action it takes.</summary>
    public static string ShowingScope(string title) => "Showing " + title + ". Change";

    /// <summary>
    /// Only links copy as a link; images and files both copy their path.
    /// </summary>
    public static string CopyAction(ArtifactKind kind) =>
        kind == ArtifactKind.Link ? CopyLink : CopyPath;

    /// <summary>
    /// An empty name gets a generic question rather than a pair of empty quotes.
    /// </summary>
    public static string RemoveTitle(string name) =>
        name.Length == 0 ? "Remove This Artifact?" : "Remove “" + name + "”?";

    public static string Downloading(string label) => "Downloading " + label + "…";

    /// <summary>
    /// Verb and label are joined as given, so verb "save" and label "report.csv" give "Couldn’t
    /// save report.csv".
    /// </summary>
    public static string CouldntDo(string verb, string label) => "Couldn’t " + verb + " " + label;

    /// <summary>
    /// The names are joined with commas and the possessive follows the last one, so the whole list
    /// reads as one owner of the chats.
    /// </summary>
    public static string ListingFailed(IEnumerable<string> names) =>
        "Couldn’t list " + string.Join(", ", names) + "’s chats, so their artifacts are missing.";

    public static string Skipped(int failed, int total) =>
        $"Skipped {failed} of {total} recent sessions while indexing artifacts.";

    /// <summary>A tile's spoken label; a hosted one says it lives on another site.</summary>
    public static string TileSpoken(ArtifactRecord r, bool hosted) =>
        hosted ? r.Label + ", on another site, " + r.SessionTitle : r.Label + ", " + r.SessionTitle;

    /// <summary>The symbol name for a tile, by kind and then by file extension.</summary>
    public static string Glyph(ArtifactRecord record)
    {
        // Links and images are decided by kind alone, so their extension is never looked at; other
        // kinds fall to the extension switch below, where any extension not listed gives "doc".
        if (record.Kind == ArtifactKind.Link) return "link";
        if (record.Kind == ArtifactKind.Image) return "photo";
        return ArtifactFiles.FileExtension(record.Value) switch
        {
            "html" or "htm" => "safari",
            "md" or "markdown" or "mdx" or "txt" or "text" or "log" or "json" or "jsonl"
                or "yaml" or "yml" or "toml" or "xml" or "py" or "js" or "ts" or "swift"
                or "sh" or "rb" or "go" or "rs" or "java" or "kt" or "c" or "h" or "cpp"
                or "css" or "sql" => "doc.text",
            "pdf" => "doc.richtext",
            "csv" or "tsv" or "xlsx" or "xls" or "ods" => "tablecells",
            "mp3" or "wav" or "ogg" or "opus" or "m4a" or "flac" or "m2a" => "music.note",
            "mp4" or "mov" or "avi" or "mkv" or "webm" or "3gp" => "film",
            "zip" or "tar" or "gz" or "tgz" or "bz2" or "xz" or "7z" or "rar" => "doc.zipper",
            _ => "doc",
        };
    }

    public static string Loading(string name) => "Loading " + name + "…";

    public static string CouldntOpenHere(string name) => "Couldn’t open " + name + " here.";
}

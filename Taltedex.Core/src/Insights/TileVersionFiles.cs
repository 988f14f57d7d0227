using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Taltedex.Core.Kanban;

namespace Taltedex.Core.Insights;

/// <summary>
/// A tile's versions' place on disk, and the page reduced to what counts.
/// A design is the page with every embedded JSON script block emptied and
/// whitespace collapsed, so a page that differs only in its embedded data
/// is the same version.
/// </summary>
public static partial class TileVersionFiles
{
    /// <summary>The most versions kept; the first one is never dropped.</summary>
    public const int Limit = 60;

    /// <summary>
    /// The folder next to the tile's page - "Ourselves/standing.versions" -
    /// for "Ourselves/standing.html". One per tile, next to the page.
    /// </summary>
    public static string Folder(string tile)
    {
        // "standing.html" has no slash and gives "standing.versions". "dir/" has an empty file
        // name and gives "dir/tile.versions".
        var i = tile.LastIndexOf('/');
        var dir = i < 0 ? "" : tile[..i];
        // A page at the root, "/a.html", keeps its leading slash and gives "/a.versions".
        if (i == 0) { dir = "/"; }
        var file = i < 0 ? tile : tile[(i + 1)..];
        var dot = file.LastIndexOf('.');
        // A dot at position 0 is not taken as an extension, so ".page" gives ".page.versions".
        var stem = dot > 0 ? file[..dot] : file;
        var name = (stem.Length == 0 ? "tile" : stem) + ".versions";
        return dir.Length == 0 ? name
            : dir.EndsWith('/') ? dir + name
            : dir + "/" + name;
    }

    public static string IndexPath(string tile) => Folder(tile) + "/versions.json";

    public static string FileName(int number) => $"v{number}.html";

    public static string PathOf(TileVersion version, string tile) => Folder(tile) + "/" + version.File;

    /// <summary>
    /// The page reduced to what counts (see the class note): JSON script
    /// blocks emptied, then whitespace collapsed to single spaces.
    /// </summary>
    public static string Design(string html)
    {
        // Every JSON block becomes the same empty tag, so its attributes stop counting too.
        // Singleline with the lazy match lets a block span lines and end at its own closing tag.
        var stripped = JsonScriptRx().Replace(html, "<script type=\"application/json\"></script>");
        // Splitting on null splits on any whitespace, so "a \n  b" becomes "a b".
        return string.Join(' ', stripped.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>The first twenty hex characters of the page's design's SHA-256.</summary>
    public static string DesignHash(string html) =>
        System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Design(html)))).ToLowerInvariant()[..20];

    /// <summary>
    /// The list with the page noted as a new version, and that version - or
    /// the list unchanged and null where the page's design is the shown
    /// version's. The first version noted as "Outside" is marked "First".
    /// Making the folder is the caller's; at the cap the oldest after the
    /// first goes. <paramref name="at"/> is the time in unix seconds, now
    /// where not given.
    /// </summary>
    public static (TileVersionList List, TileVersion? Added) Noting(string html, TileVersionList list, TileVersionKind kind, string? what, double? at = null)
    {
        var design = DesignHash(html);
        // The design is compared only with the shown version's. Where Current names no kept
        // version, every page is a new version.
        if (list.Shown is { } shown && shown.Design == design) { return (list, null); }
        var first = list.Versions.Count == 0;
        var number = list.Next;
        // The note is trimmed, left null when blank, and cut to 600 characters.
        var note = (what ?? "").Trim();
        var version = new TileVersion(
            number,
            at ?? System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
            first && kind == TileVersionKind.Outside ? TileVersionKind.First : kind,
            note.Length == 0 ? null : note.Length > 600 ? note[..600] : note,
            FileName(number),
            design);
        var versions = new List<TileVersion>(list.Versions) { version };
        if (versions.Count > Limit)
        {
            // The sort is needed because the index may hold versions in any order.
            versions.Sort(static (a, b) => a.Number.CompareTo(b.Number));
            var drop = versions.Count - Limit;
            // With 61 versions numbered 1 to 61, drop is 1. v1 stays, Skip(2) keeps v3 to v61, and
            // v2 goes.
            versions = [versions[0], .. versions.Skip(drop + 1)];
        }
        // The new version becomes Current even where an older one was shown.
        return (new TileVersionList(number, versions), version);
    }

    [GeneratedRegex("<script\\b[^>]*type\\s*=\\s*[\"']?application/json[\"']?[^>]*>.*?</script\\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex JsonScriptRx();
}

using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Kanban;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>
/// The failures a tile's versioning raises: a page that can't be read, a
/// version's copy that is gone, the gateway's refusal to keep a file.
/// </summary>
public static class TileVersionError
{
    public const string Unreadable = "This tile’s page couldn’t be read, or is too large to keep versions of.";
    public const string Missing = "That version’s copy is gone from the bot’s computer.";

    /// <summary>
    /// The text a failure reads as, wherever the user sees it. Unreadable
    /// and missing read their own words, a refusal its message, anything
    /// else the kanban rest's reason.
    /// </summary>
    public static string Words(System.Exception e) => e switch
    {
        TileVersionUnreadable => Unreadable,
        TileVersionMissing => Missing,
        TileVersionRefused r => r.Message,
        _ => KanbanRest.Reason(e),
    };
}

public sealed class TileVersionUnreadable : System.Exception
{
    public TileVersionUnreadable() : base("This tile’s page couldn’t be read, or is too large to keep versions of.") { }
}

public sealed class TileVersionMissing : System.Exception
{
    public TileVersionMissing() : base("That version’s copy is gone from the bot’s computer.") { }
}

public sealed class TileVersionRefused : System.Exception
{
    public TileVersionRefused(string reason) : base(reason) { }
}

/// <summary>
/// A tile's version list, read from a profile's home through the gateway's
/// file API. A 404 reads as none.
/// </summary>
public sealed class TileVersionReader(GatewaySession session, string profile, string tile)
{
    /// <summary>
    /// The cap counts UTF-8 bytes: 6 × 1024 × 1024 = 6,291,456.
    /// </summary>
    public const int Largest = 6 * 1024 * 1024;

    public string Tile => tile;

    public async Task<TileVersionList> ListAsync(CancellationToken ct = default)
    {
        var query = new List<KeyValuePair<string, string>> { new("path", TileVersionFiles.IndexPath(tile)) };
        if (profile.Length > 0) { query.Add(new("profile", profile)); }
        var answer = await session.SendAsync(HttpMethod.Get, "/api/fs/download", query, null, TimeSpan.FromSeconds(60), refreshOn401: true, ct);
        // A missing index reads as none, so the first note starts a fresh list.
        if (answer.Status == 404) { return TileVersionList.Empty; }
        // At most the first 65,536 characters of the answer's body are carried in the error.
        if (!answer.Ok) { throw new GatewayException("http", $"The gateway answered {answer.Status}.", answer.Status, answer.Body is { Length: > 65536 } big ? big[..65536] : answer.Body); }
        // A body over the cap or holding the replacement character U+FFFD is refused rather than
        // read.
        if (System.Text.Encoding.UTF8.GetByteCount(answer.Body) > Largest || answer.Body.Contains('�')) { throw new TileVersionUnreadable(); }
        // An index that doesn't parse reads as none, so numbering starts again from 1.
        return TileVersionList.Parse(answer.Body) ?? TileVersionList.Empty;
    }
}

/// <summary>
/// A tile's versions: a folder next to the tile's page, one copy of the
/// page per version, the list kept in versions.json inside the folder.
/// </summary>
public sealed class TileVersionStore(GatewaySession session, string profile, string tile)
{
    /// <summary>The largest page or index that is read.</summary>
    public const int Largest = 6 * 1024 * 1024;

    public string Tile => tile;

    /// <summary>
    /// An empty profile sends no profile parameter at all.
    /// </summary>
    private List<KeyValuePair<string, string>> ProfileQuery()
    {
        var q = new List<KeyValuePair<string, string>>();
        if (profile.Length > 0) { q.Add(new("profile", profile)); }
        return q;
    }

    private async Task<string?> ReadTextAsync(string path, CancellationToken ct)
    {
        var query = new List<KeyValuePair<string, string>> { new("path", path) };
        if (profile.Length > 0) { query.Add(new("profile", profile)); }
        var answer = await session.SendAsync(HttpMethod.Get, "/api/fs/download", query, null, TimeSpan.FromSeconds(60), refreshOn401: true, ct);
        // A 404 gives null. Callers decide whether a missing file is none or an error.
        if (answer.Status == 404) { return null; }
        if (!answer.Ok) { throw new GatewayException("http", $"The gateway answered {answer.Status}.", answer.Status, answer.Body is { Length: > 65536 } b ? b[..65536] : answer.Body); }
        if (System.Text.Encoding.UTF8.GetByteCount(answer.Body) > Largest || answer.Body.Contains('�')) { throw new TileVersionUnreadable(); }
        return answer.Body;
    }

    private async Task WriteTextAsync(string path, string content, CancellationToken ct)
    {
        var body = new System.Text.Json.Nodes.JsonObject { ["path"] = path, ["content"] = content };
        var answer = await session.SendAsync(HttpMethod.Post, "/api/fs/write-text", ProfileQuery(), body, TimeSpan.FromSeconds(30), refreshOn401: true, ct);
        if (!answer.Ok) { throw new GatewayException("http", $"The gateway answered {answer.Status}.", answer.Status, answer.Body is { Length: > 65536 } b ? b[..65536] : answer.Body); }
        // A success status alone is not enough. The reply must parse to an object that doesn't
        // mark ok false and holds no error.
        if (J.Parse(answer.Body) is System.Text.Json.Nodes.JsonObject o && J.Bool(o, "ok") != false && J.Get(o, "error") == null) { return; }
        throw new TileVersionRefused("The gateway didn’t keep the file.");
    }

    private async Task MakeFolderAsync(CancellationToken ct)
    {
        var body = new System.Text.Json.Nodes.JsonObject { ["path"] = TileVersionFiles.Folder(tile) };
        var answer = await session.SendAsync(HttpMethod.Post, "/api/files/mkdir", ProfileQuery(), body, TimeSpan.FromSeconds(30), refreshOn401: true, ct);
        // A 409 is not taken as a failure, so a folder already present doesn't stop the first
        // note.
        if (!answer.Ok && answer.Status != 409) { throw new GatewayException("http", $"The gateway answered {answer.Status}.", answer.Status, answer.Body is { Length: > 65536 } b ? b[..65536] : answer.Body); }
    }

    public async Task<TileVersionList> ListAsync(CancellationToken ct = default)
    {
        var text = await ReadTextAsync(TileVersionFiles.IndexPath(tile), ct);
        return text is null ? TileVersionList.Empty : TileVersionList.Parse(text) ?? TileVersionList.Empty;
    }

    private Task KeepAsync(TileVersionList list, CancellationToken ct) =>
        WriteTextAsync(TileVersionFiles.IndexPath(tile), list.ToJsonString(), ct);

    /// <summary>
    /// Keeps the page as it is now as a new version, unless the shown
    /// version has its design; then the list stays as it is. The folder is
    /// made with the first version.
    /// </summary>
    public async Task<TileVersionList> NoteAsync(TileVersionKind kind, string? what, CancellationToken ct = default)
    {
        // A missing or blank page can't be kept, so either throws Unreadable.
        var html = await ReadTextAsync(tile, ct);
        if (string.IsNullOrWhiteSpace(html)) { throw new TileVersionUnreadable(); }
        var current = await ListAsync(ct);
        var (noted, added) = TileVersionFiles.Noting(html, current, kind, what);
        // The page's design is the shown one's, so nothing is written.
        if (added is null) { return current; }
        // The folder is made only when the list is empty; a list already kept implies the folder.
        if (current.Versions.Count == 0) { await MakeFolderAsync(ct); }
        // The copy is written before the index, so the index never names a copy that a failed
        // write left out. If the copy fails, the index stays as it was.
        await WriteTextAsync(TileVersionFiles.PathOf(added, tile), html, ct);
        await KeepAsync(noted, ct);
        return noted;
    }

    /// <summary>Back to one of the kept versions; the page as it is now is noted first, so it is kept too.</summary>
    public async Task<TileVersionList> RollBackAsync(int number, CancellationToken ct = default)
    {
        // The page as it is now is noted first, as Outside, so edits not yet kept survive the
        // rollback. The list it returns includes that version.
        var list = await NoteAsync(TileVersionKind.Outside, null, ct);
        // A number never kept, or dropped at the cap, throws Missing before anything is written.
        var version = list.Versions.FirstOrDefault(v => v.Number == number) ?? throw new TileVersionMissing();
        var text = await ReadTextAsync(TileVersionFiles.PathOf(version, tile), ct) ?? throw new TileVersionMissing();
        // The page is overwritten before the index. If the index write then fails, the page is
        // restored but Current still names the version before.
        await WriteTextAsync(tile, text, ct);
        // Only Current moves; every kept version stays. Later notes compare their design against
        // the restored version's.
        var next = list with { Current = number };
        await KeepAsync(next, ct);
        return next;
    }
}

/*
 * Reads a chat's workspace through a gateway's HTTP API. It covers directory listings, file text,
 * uncommitted git changes and their diffs, repository roots and downloads. ChatWorkspace builds
 * each request's query with Query, which adds the profile when one is set, and sends it through an
 * IWorkspaceRest; SessionWorkspaceRest is the implementation that forwards to a GatewaySession.
 * Most reads go through ReadAsync, which turns a 413 or any other non-2xx status into an
 * exception, while the git-root and home lookups catch failures and return null. Reason turns
 * those exceptions into text a user can read.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Workspace;

public sealed record WorkspaceFileText(string Path, string Text, bool Binary, bool Truncated, long? ByteSize = null);
public sealed record WorkspaceChange(string Path, long Added, long Removed, string Status, bool Staged)
{
    /// <summary>
    /// Matching ignores case, so "a" and "A" both give "Added", and any code not listed, such as
    /// the "M" that ChangesAsync defaults to, reads as "Changed".
    /// </summary>
    public string StatusName => Status.ToUpperInvariant() switch
    {
        "A" => "Added",
        "D" => "Deleted",
        "R" => "Renamed",
        "C" => "Copied",
        "U" => "Conflict",
        "?" => "New file",
        _ => "Changed"
    };
}
public sealed class WorkspaceReadException : Exception
{
    public WorkspaceReadException(string message) : base(message) { }
}

public sealed class SessionWorkspaceRest : IWorkspaceRest
{
    private GatewaySession session;
    public SessionWorkspaceRest(GatewaySession session) => this.session = session;

    /// <summary>
    /// Only the status and body of the gateway's response are passed back; ChatWorkspace decides
    /// what counts as an error.
    /// </summary>
    public async Task<(int Status, string Body)> GetAsync(string path, IReadOnlyList<KeyValuePair<string, string>> query, CancellationToken ct)
    {
        var r = await session.SendAsync(HttpMethod.Get, path, query: query, ct: ct);
        return (r.Status, r.Body);
    }
    public Task DownloadToFileAsync(string path, IReadOnlyList<KeyValuePair<string, string>> query, string file,
        long ceiling, CancellationToken ct)
        => session.DownloadToFileAsync(path, query, file, ceiling, ct: ct);
}

public sealed class ChatWorkspace
{
    // Path parts that mark environment noise; changes under any of them are left out of diffs.
    public static readonly HashSet<string> ExcludedChangeParts = new()
    {
        "node_modules", ".git", "dist", "build", ".next", ".cache",
        "__pycache__", ".venv", "venv", ".DS_Store", "Pods", "DerivedData",
        ".turbo", "coverage"
    };

    private IWorkspaceRest rest;
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes, which still fits in an int before it widens to long;
    /// it is passed only to downloads.
    /// </summary>
    public const long FileCeiling = 512 * 1024 * 1024;

    public ChatWorkspace(IWorkspaceRest rest, string? profile)
    {
        this.rest = rest;
        // An empty name and "default" both become null, so Query then sends no profile parameter
        // for them.
        Profile = profile is "" or "default" ? null : profile;
    }

    public string? Profile { get; }

    private List<KeyValuePair<string, string>> Query(params (string Name, string Value)[] items)
    {
        var query = items.Select(i => new KeyValuePair<string, string>(i.Name, i.Value)).ToList();
        // The profile is appended after the caller's items, so it is always the last query
        // parameter.
        if (Profile != null) query.Add(new KeyValuePair<string, string>("profile", Profile));
        return query;
    }

    private async Task<JsonNode> ReadAsync(string path, (string Name, string Value)[] items, CancellationToken ct)
    {
        var (status, body) = await rest.GetAsync(path, Query(items), ct);
        // 413 is checked before the general range so that it becomes TooLargeException, which
        // Reason reports with its own message rather than the gateway's detail.
        if (status == 413) throw new TooLargeException();
        if (status is < 200 or >= 300)
            throw new GatewayException("http", Detail(body) ?? "The gateway couldn’t do that.", status, body);
        // A body whose parse result is null is reported as the "not-taltedex" kind, keeping the
        // original status code.
        return J.Parse(body) ?? throw new GatewayException("not-taltedex",
            "The gateway sent something that isn't JSON.", status);
    }

    public static string? Detail(string body)
    {
        var node = J.Parse(body);
        // Keys are tried in order, so "detail" wins over "error", which wins over "message"; if
        // none is present the result is null and ReadAsync uses its generic text.
        return J.Text(node, "detail") ?? J.Text(node, "error") ?? J.Text(node, "message");
    }

    public sealed class TooLargeException : Exception
    {
        public TooLargeException() : base("This file is too large to open here.") { }
    }

    public async Task<List<WorkspaceEntry>> ListAsync(string directory, CancellationToken ct = default)
    {
        var node = await ReadAsync("/api/fs/list", new[] { ("path", directory) }, ct);
        // A 2xx body can still carry an "error" field, which is raised as a WorkspaceReadException
        // and shown as is by Reason.
        if (J.Text(node, "error") is { } text) throw new WorkspaceReadException(text);
        var entries = (J.Arr(node, "entries") ?? new JsonArray())
            .OfType<JsonNode>()
            .Select(e =>
            {
                var name = J.Text(e, "name");
                // Entries with no name are dropped by the OfType filter below.
                if (name == null) return null;
                // When the gateway omits a path, one is built from the directory: "/home/a" with
                // "x" gives "/home/a/x", and "/home/a/" gives the same, with no doubled slash.
                var path = J.Text(e, "path")
                           ?? (directory.EndsWith('/') ? directory : directory + "/") + name;
                // Both camelCase and snake_case keys are accepted; if both are missing, the entry
                // counts as a file.
                return new WorkspaceEntry(name, path, J.Bool(e, "isDirectory") ?? J.Bool(e, "is_directory") ?? false);
            })
            .OfType<WorkspaceEntry>();
        return Sorted(entries);
    }

    public static List<WorkspaceEntry> Sorted(IEnumerable<WorkspaceEntry> entries)
        => entries.OrderBy(e => e.IsDirectory ? 0 : 1).ThenBy(e => e.Name, NaturalComparer.Instance).ToList();

    public async Task<WorkspaceFileText> ReadTextAsync(string path, CancellationToken ct = default)
    {
        var n = await ReadAsync("/api/fs/read-text", new[] { ("path", path) }, ct);
        return new WorkspaceFileText(
            J.Text(n, "path") ?? path,
            J.Str(n, "text") ?? "",
            J.Bool(n, "binary") ?? false,
            J.Bool(n, "truncated") ?? false,
            J.Int(n, "byteSize") ?? J.Int(n, "byte_size"));
    }

    public async Task<List<WorkspaceChange>> ChangesAsync(string directory, CancellationToken ct = default)
    {
        var n = await ReadAsync("/api/git/review/list", new[] { ("path", directory), ("scope", "uncommitted") }, ct);
        if (J.Text(n, "error") is { } text) throw new WorkspaceReadException(text);
        return (J.Arr(n, "files") ?? new JsonArray())
            .OfType<JsonNode>()
            .Select(f =>
            {
                var path = J.Text(f, "path");
                // Changes with no path are dropped, and missing counts default to 0.
                return path == null ? null : new WorkspaceChange(
                    path, J.Int(f, "added") ?? 0, J.Int(f, "removed") ?? 0,
                    J.Str(f, "status") ?? "M", J.Bool(f, "staged") ?? false);
            })
            .OfType<WorkspaceChange>()
            .Where(c => !Excluded(c.Path))
            .ToList();
    }

    public static bool Excluded(string path)
        => path.Split('/').Any(ExcludedChangeParts.Contains);

    public async Task<string> DiffAsync(string directory, WorkspaceChange file, CancellationToken ct = default)
    {
        var n = await ReadAsync("/api/git/review/diff",
            new[]
            {
                ("path", directory),
                ("file", file.Path),
                ("scope", "uncommitted"),
                ("staged", file.Staged ? "true" : "false")
            }, ct);
        // The diff is requested for the change's own staged state, so a file with both staged and
        // unstaged edits needs one call per WorkspaceChange.
        return J.Str(n, "diff") ?? "";
    }

    /// The default working folder on the gateway host.
    public async Task<string?> DefaultCwdAsync(CancellationToken ct = default)
    {
        var node = await ReadAsync("/api/fs/default-cwd", Array.Empty<(string, string)>(), ct);
        return J.Str(node, "cwd");
    }

    /// The git repository root containing `path`, or null if there isn't one.
    public async Task<string?> GitRootAsync(string path, CancellationToken ct = default)
    {
        try
        {
            // Any failure except cancellation gives null, so a caller can't tell "no repository"
            // apart from "request failed"; IsRepositoryAsync makes that distinction.
            return J.Text(await ReadAsync("/api/fs/git-root", new[] { ("path", path) }, ct), "root");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    /// Whether `path` lies inside a git repository, or null if the gateway can't say.
    public async Task<bool?> IsRepositoryAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var node = await ReadAsync("/api/fs/git-root", new[] { ("path", path) }, ct);
            // A missing "root" key means the gateway gave no answer (null), while a root key
            // present with no text reads as false.
            if (node is not JsonObject obj || !obj.ContainsKey("root")) return null;
            return J.Text(node, "root") != null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    /// The gateway's own home directory (from /api/profiles). Null if it cannot be learned.
    public async Task<string?> HomeAsync(CancellationToken ct = default)
    {
        try
        {
            // Calls rest directly rather than ReadAsync, so no profile is added and a non-2xx
            // status gives null instead of throwing.
            var (status, body) = await rest.GetAsync("/api/profiles", Array.Empty<KeyValuePair<string, string>>(), ct);
            return status is >= 200 and < 300 ? WorkspaceRoot.GatewayHome(J.Parse(body)) : null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    public async Task DownloadAsync(string path, string file, CancellationToken ct = default)
    {
        await rest.DownloadToFileAsync("/api/fs/download",
            Query(("path", path)), file, FileCeiling, ct);
    }

    /// <summary>
    /// Arms are tried in order, so a 404 or 405 must match before the general GatewayException arm;
    /// a TaskCanceledException, being an OperationCanceledException, also gives "Cancelled.".
    /// </summary>
    public static string Reason(Exception e) => e switch
    {
        TooLargeException => "This file is too large to open here.",
        WorkspaceReadException w => w.Message,
        GatewayException { Status: 404 or 405 } =>
            "Not available on this Taltedex. Updating Taltedex may add it.",
        GatewayException g => g.Message,
        OperationCanceledException => "Cancelled.",
        _ => "The gateway couldn’t do that."
    };
}

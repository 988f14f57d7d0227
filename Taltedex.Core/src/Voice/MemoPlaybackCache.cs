using System.Net;
using Taltedex.Core.Net;

namespace Taltedex.Core.Voice;

/// <summary>
/// Local playback for gateway memo paths — the <c>{Hash}.{ext}</c> cache in
/// <see cref="MemoPaths.Caches(string)"/> and audio already recorded locally.
/// A memo is fetched once; every later play reaches the player as a local path.
/// The folder is bounded by <see cref="MaxFiles"/> and <see cref="MaxBytes"/>.
/// </summary>
public sealed class MemoPlaybackCache
{
    public const int DefaultMaxFiles = 64;
    /// <summary>
    /// 128 MiB, 134,217,728 bytes, which fits in an int.
    /// </summary>
    public const int DefaultMaxBytes = 128 * 1024 * 1024;
    private readonly MemoPaths _paths;

    public string Folder { get; }
    public int MaxFiles { get; }
    public int MaxBytes { get; }

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _aliases = new();
    private readonly Dictionary<string, Task<string>> _flights = new();

    public MemoPlaybackCache(MemoPaths paths, string accountKey, int maxFiles = DefaultMaxFiles, int maxBytes = DefaultMaxBytes)
    {
        _paths = paths;
        Folder = paths.Caches(accountKey);
        MaxFiles = maxFiles;
        MaxBytes = maxBytes;
    }

    /// <summary>The cache file named for a gateway path, keeping its extension.</summary>
    public string CacheUrl(string path)
    {
        var ext = PathExtension(path).ToLowerInvariant();
        // For example, a path ending "Memo.OGG" maps to the hex name plus ".ogg"; a path without
        // an extension gets none.
        return Path.Combine(Folder, MemoPaths.Hex(path) + (ext.Length == 0 ? "" : "." + ext));
    }

    /// <summary>The extension of the path's last segment, without the dot, or empty.</summary>
    internal static string PathExtension(string path)
    {
        var file = path.TrimEnd('/');
        file = file[(file.LastIndexOf('/') + 1)..];
        var dot = file.LastIndexOf('.');
        // A leading or trailing dot yields no extension: ".hidden" and "memo." both give "", and
        // "a/memo.m4a/" gives "m4a".
        return dot > 0 && dot != file.Length - 1 ? file[(dot + 1)..] : "";
    }

    /// <summary>
    /// The local file to play for a name: a local or temporary path, an aliased
    /// working copy, or the fetch cache — or null when the bytes must come from
    /// the gateway.
    /// </summary>
    public string? Local(string path)
    {
        // Local and temporary paths never use the alias or cache; a missing file yields null.
        if (_paths.IsLocal(path) || path.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
            return File.Exists(path) ? path : null;
        string? alias;
        lock (_gate) alias = _aliases.GetValueOrDefault(path);
        // An alias whose file is gone falls through to the cache.
        if (alias != null && File.Exists(alias)) return alias;
        var url = CacheUrl(path);
        if (!File.Exists(url)) return null;
        // Touched on hits, so eviction spares recently played memos.
        try { File.SetLastWriteTimeUtc(url, DateTime.UtcNow); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return url;
    }

    /// <summary>
    /// Serves a gateway path out of a local working copy, with no fetch, until
    /// <see cref="Adopt"/> moves that copy into the cache.
    /// </summary>
    public void Alias(string gatewayPath, string local)
    {
        lock (_gate) _aliases[gatewayPath] = local;
    }

    /// <summary>
    /// Moves a working copy into the fetch cache under the file name its fetch
    /// would have given, so a later play finds the cache. The source is dropped
    /// only once the cached copy is in place.
    /// </summary>
    public void Adopt(string local, string gatewayPath)
    {
        var target = CacheUrl(gatewayPath);
        _paths.Ensure(Folder);
        // Cleared first because File.Move here does not overwrite an existing target.
        try { File.Delete(target); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        try { File.Move(local, target); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        _paths.Remove(local);
        lock (_gate) _aliases.Remove(gatewayPath);
        Evict();
    }

    /// <summary>
    /// The local file for a memo, downloading it once on a miss (temp + move);
    /// concurrent fetches of one file share a flight.
    /// </summary>
    public Task<string> FetchAsync(string path, string? profile, IMemoGateway client)
    {
        var local = Local(path);
        if (local != null) return Task.FromResult(local);
        lock (_gate)
        {
            // Lookup and registration share the lock, so one path never has two downloads.
            if (_flights.TryGetValue(path, out var flight)) return flight;
            var task = Task.Run(async () =>
            {
                try
                {
                    var query = new List<KeyValuePair<string, string>> { new("path", path) };
                    if (!string.IsNullOrEmpty(profile)) query.Add(new KeyValuePair<string, string>("profile", profile));
                    var bytes = await client.RestAsync("GET", "/api/fs/download", query, null, CancellationToken.None);
                    // An empty body fails the flight, so no zero-byte file is cached; every caller
                    // sharing it sees the error.
                    if (bytes.Length == 0) throw new GatewayException("http", "HTTP 204", (int)HttpStatusCode.NoContent, "empty");
                    _paths.Ensure(Folder);
                    var target = CacheUrl(path);
                    // A unique temp name keeps a partly written file from ever sitting under the
                    // cache name.
                    var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    await File.WriteAllBytesAsync(temp, bytes);
                    File.Move(temp, target, overwrite: true);
                    Evict();
                    return target;
                }
                finally
                {
                    // This waits for the lock held until the task is registered, so removal always
                    // follows registration and a failed fetch can be retried.
                    lock (_gate) _flights.Remove(path);
                }
            });
            _flights[path] = task;
            return task;
        }
    }

    /// <summary>Removes the oldest files past <see cref="MaxFiles"/> files or <see cref="MaxBytes"/> bytes.</summary>
    public void Evict()
    {
        FileInfo[] files;
        try { files = new DirectoryInfo(Folder).GetFiles(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        long bytes = 0;
        int count = 0;
        // Newest first with a running total: with a 10-byte cap and sizes 6, 5, 1, only the 6
        // stays, because the total keeps counting deleted files.
        foreach (var file in files.OrderByDescending(f => f.LastWriteTimeUtc))
        {
            bytes += file.Length;
            if (count >= MaxFiles || bytes > MaxBytes)
                try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            count++;
        }
    }

    /// <summary>Removes everything this cache holds.</summary>
    public void Purge()
    {
        // Aliases are cleared first, so no play resolves to a working copy while the folder is
        // deleted.
        lock (_gate) _aliases.Clear();
        MemoPaths.DeleteTree(Folder);
    }

    /// <summary>The folder's current entry count.</summary>
    public int FileCount
    {
        get
        {
            // Counts every entry, folders included.
            try { return Directory.Exists(Folder) ? Directory.GetFileSystemEntries(Folder).Length : 0; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;

namespace Taltedex.Core.Attachments;

/// <summary>
/// Keeps loaded attachments on this machine, bounded, deduplicated, and walled off per connection <b>and</b> per profile.
/// </summary>
/// <remarks>
/// Every entry is keyed by a hash of the account, the profile and the gateway path, so the same path under
/// another profile or another account never shares an entry.
/// </remarks>
public sealed class MediaStore(GatewaySession session, string root)
{
    /// <summary>
    /// At most three downloads run at once.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(3, 3);

    /// <remarks>Keyed like the cache it protects, so the same path fetched under two profiles downloads twice and never shares.</remarks>
    private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _flights = new();

    /// <summary>
    /// Redirects are followed by hand in RemoteImageAsync, so every target passes IsPublicAsync
    /// before it is requested. Cookies and credentials are never sent.
    /// </summary>
    private static readonly HttpClient Public = new(new SocketsHttpHandler
    {
        UseCookies = false,
        AllowAutoRedirect = false,
        Credentials = null,
        MaxConnectionsPerServer = 4,
        ConnectTimeout = TimeSpan.FromSeconds(20),
        // The socket connects only to addresses resolved and judged here, in the same lookup. A
        // connection to a proxy, rather than to the image's own host, is not judged.
        ConnectCallback = async (context, ct) =>
        {
            var addrs = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct);
            if (context.DnsEndPoint.Host == context.InitialRequestMessage.RequestUri?.IdnHost
                && (addrs.Length == 0 || !addrs.All(IsPublicAddress)))
                throw new MediaLoadException(MediaLoadException.Kinds.Forbidden);
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(addrs, context.DnsEndPoint.Port, ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
    })
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    private const int MaxRedirects = 5;
    /// <summary>
    /// 32 MiB, which is 33,554,432 bytes. This limit applies to remote images only.
    /// </summary>
    private const long MaxRemoteBytes = 32L * 1024 * 1024;

    /// <summary>
    /// The largest single file a save downloads.
    /// </summary>
    public const long FileCeiling = 512L * 1024 * 1024;

    private string AccountKey => session.Account.Key;
    public string Root => root;

    /// <summary>
    /// One cap for the whole store, not per file. The trim removes the least recently used files first
    /// and never a file still being downloaded.
    /// </summary>
    public const long MaxTotalBytes = 256L * 1024 * 1024;

    /// <summary>
    /// The query a download carries: the path, the profile when there is one, and for a relative path
    /// the <c>session_id</c>, so the gateway resolves it against <em>this</em> session's working
    /// directory. An absolute path never carries the session.
    /// </summary>
    public static List<KeyValuePair<string, string>> DownloadQuery(string path, string profile, string? sessionId)
    {
        var query = new List<KeyValuePair<string, string>> { new("path", path) };
        if (profile.Length > 0) query.Add(new KeyValuePair<string, string>("profile", profile));
        // An absolute path is sent without the session, so the gateway never resolves it against a
        // working directory.
        if (!string.IsNullOrEmpty(sessionId) && IsRelative(path))
            query.Add(new KeyValuePair<string, string>("session_id", sessionId!));
        return query;
    }

    /// <returns>Whether <paramref name="path"/> is one the gateway will resolve against a session's own directory.</returns>
    public static bool IsRelative(string path)
    {
        // A path starting with two backslashes is a UNC path, which is absolute.
        if (path.StartsWith('/') || path.StartsWith('~') || path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("\\\\")) return false;
        // "C:x" has no separator after the colon and counts as relative; only "C:/" and "C:\"
        // start an absolute path.
        var drive = path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':';
        return !(drive && (path[2] == '/' || path[2] == '\\'));
    }

    public string GatewayKey(string profile, string path) => $"g|{AccountKey}|{profile}|{path}";
    private static string Hash(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();

    /// <remarks>
    /// The hash is over the key, not the content, so a path opens one download however many
    /// attachments carry it.
    /// </remarks>
    private string OriginalPath(string key, string name)
    {
        var ext = MediaKinds.Ext(name);
        // Extensions longer than eight characters are dropped. A ".png" name gives 64 hex digits
        // followed by ".png".
        return Path.Combine(root, "originals", Hash(key) + (ext.Length > 0 && ext.Length <= 8 ? "." + ext : ""));
    }

    /// <summary>
    /// The name a downloaded file is kept under: the asked name, with the uploaded file's extension
    /// appended when the asked name lacks it.
    /// </summary>
    /// <remarks>
    /// With no asked name the uploaded file's own name is used. An extension that does not survive being
    /// put after a <c>.</c> (one with a space) is not copied across.
    /// </remarks>
    public static string KeptName(string? name, string path)
    {
        var uploaded = MediaKinds.NameOfPath(path);
        var asked = (name ?? "").Trim();
        if (asked.Length == 0) return uploaded;
        var ext = MediaKinds.Ext(uploaded);
        if (ext.Length == 0 || ext.Contains(' ') || MediaKinds.Ext(asked) == ext) return name!;
        // The appended text is everything after the last dot of the uploaded name, so "a.tar.gz"
        // adds "gz".
        return asked + "." + uploaded[(uploaded.LastIndexOf('.') + 1)..];
    }

    private string FilePath(string key, string name) =>
        Path.Combine(root, "files", Hash(key), SafeLocalName(name));

    /// <summary>
    /// Makes a name safe to use as a local file name; what is left empty becomes <c>file</c>.
    /// </summary>
    /// <remarks>
    /// A path separator, a Windows-reserved character, control characters, what that leaves of a dotted
    /// prefix (<c>..</c>, so the name can never climb out of its directory), and a trailing dot.
    /// </remarks>
    private static string SafeLocalName(string name)
    {
        var bad = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        // ".." is emptied by TrimEnd and then becomes "file"; "a/b" becomes "ab".
        var kept = new string(name.Where(c => !bad.Contains(c) && !char.IsControl(c)).ToArray()).Trim().TrimEnd('.');
        return kept.Length == 0 ? "file" : kept;
    }

    /// <summary>
    /// The one place every <i>image</i> source resolves to a local file, for local, inline, hosted and
    /// gateway attachments alike, so every caller converges on the same cache.
    /// </summary>
    public Task<string> ImageAsync(MessageAttachment a, string profile, string? storedSessionId, CancellationToken ct = default) =>
        a.Source switch
        {
            AttachmentSource.Local local when File.Exists(local.LocalPath) => Task.FromResult(local.LocalPath),
            // Once the local file is gone, the copy uploaded to the gateway still resolves.
            AttachmentSource.Local when a.UploadedPath is { } uploaded => GatewayImageAsync(uploaded, a.Name, profile, storedSessionId, ct),
            AttachmentSource.Inline inline => InlineImageAsync(inline.MediaKey),
            AttachmentSource.Remote remote => RemoteImageAsync(remote.Url, ct),
            AttachmentSource.Gateway gateway => GatewayImageAsync(gateway.Path, a.Name, profile, storedSessionId, ct),
            AttachmentSource.TooLarge => Task.FromException<string>(new MediaLoadException(MediaLoadException.Kinds.TooLarge)),
            _ => Task.FromException<string>(new MediaLoadException(MediaLoadException.Kinds.Unavailable)),
        };

    private static Task<string> InlineImageAsync(string mediaKey)
    {
        var file = InlineMediaStore.PathFor(mediaKey);
        return File.Exists(file)
            ? Task.FromResult(file)
            : Task.FromException<string>(new MediaLoadException(MediaLoadException.Kinds.NotFound));
    }

    /// <summary>Whatever this gateway path last produced, without starting a download.</summary>
    public string? CachedImage(string profile, string path)
    {
        var file = OriginalPath(GatewayKey(profile, path), path);
        return File.Exists(file) ? file : null;
    }

    public Task<string> GatewayImageAsync(string path, string name, string profile, string? storedSessionId, CancellationToken ct = default)
    {
        var key = GatewayKey(profile, path);
        var target = OriginalPath(key, path);
        if (File.Exists(target)) { Touch(target); return Task.FromResult(target); }
        return Join(key, () => DownloadAsync(path, profile, storedSessionId, target, AttachmentLimit.Bytes, progress: null, ct));
    }

    /// <summary>
    /// What a user asked to save, under the name it was sent as, bounded by <see cref="FileCeiling"/>.
    /// </summary>
    /// <remarks>
    /// A cached copy is returned as it is, unless <paramref name="fresh"/> asks for it to be fetched
    /// again; when that fetch fails and <paramref name="keptOnFailure"/> is set, the cached copy is
    /// returned instead.
    /// </remarks>
    public async Task<string> GatewayFileAsync(
        string path, string name, string profile, string? storedSessionId, Action<long, long>? progress = null,
        CancellationToken ct = default, bool fresh = false, bool keptOnFailure = true)
    {
        var key = GatewayKey(profile, path);
        var target = FilePath(key, KeptName(name, path));
        // A fresh fetch is tried only when a copy already exists. With no copy, the plain path
        // below downloads once.
        if (fresh)
        {
            var kept = CachedFile(profile, path, name);
            if (kept is not null)
            {
                try
                {
                    // The "f|" prefix keeps this flight apart from the image flight of the same
                    // path, which writes to a different target.
                    return await Join("f|" + key,
                        () => DownloadAsync(path, profile, storedSessionId, target, FileCeiling, progress, ct));
                }
                catch (OperationCanceledException) { throw; }
                catch (MediaLoadException) when (keptOnFailure) { return kept; }
            }
        }
        // CachedFile also accepts the image copy, so an image that is already loaded serves a save
        // without a download.
        if (CachedFile(profile, path, name) is { } hit) { Touch(hit); return hit; }
        return await Join("f|" + key,
            () => DownloadAsync(path, profile, storedSessionId, target, FileCeiling, progress, ct));
    }

    /// <summary>
    /// Whatever this gateway path last produced under this name, or as an image, without starting a
    /// download.
    /// </summary>
    public string? CachedFile(string profile, string path, string name)
    {
        var file = FilePath(GatewayKey(profile, path), KeptName(name, path));
        return File.Exists(file) ? file : CachedImage(profile, path);
    }

    /// <summary>
    /// One page picture's file, always fetched fresh. A picture the gateway no longer has resolves to
    /// <c>null</c>; any other failure falls back to the last fetch when there is one.
    /// </summary>
    public async Task<string?> PagePictureFileAsync(
        string path, string name, string profile, string? storedSessionId, CancellationToken ct = default)
    {
        try
        {
            // keptOnFailure is off so that failures reach the catches below, where NotFound yields
            // null rather than the stale copy.
            return await GatewayFileAsync(path, name, profile, storedSessionId, progress: null, ct,
                fresh: true, keptOnFailure: false);
        }
        catch (MediaLoadException e) when (e.Kind == MediaLoadException.Kinds.NotFound) { return null; }
        catch (MediaLoadException) { return CachedFile(profile, path, name); }
    }

    private Task<string> Join(string key, Func<Task<string>> make) =>
        _flights.GetOrAdd(key, _ => new Lazy<Task<string>>(async () =>
        {
            // The entry is removed when the download ends, whether it succeeded or failed, so the
            // next request starts a new download instead of reusing a failed task.
            try { return await make(); } finally { _flights.TryRemove(key, out var _); }
        })).Value;

    private async Task<string> DownloadAsync(
        string path, string profile, string? sessionId, string target, long ceiling, Action<long, long>? progress,
        CancellationToken ct)
    {
        // A wait cancelled here takes no slot, so the finally below never releases one that was
        // not acquired.
        await _slots.WaitAsync(ct);
        try
        {
            await session.DownloadToFileAsync("/api/fs/download", DownloadQuery(path, profile, sessionId), target,
                ceiling, progress, ct);
            // The trim runs while the slot is still held and after the new file is in place, so
            // the new file counts toward the cap at once.
            Trim();
            return target;
        }
        catch (GatewayException e) { throw Map(e); }
        finally { _slots.Release(); }
    }

    /// <summary>A bridge error, in terms the UI states rather than in HTTP.</summary>
    public static MediaLoadException Map(GatewayException e) => new(e.Code switch
    {
        "too-large" => MediaLoadException.Kinds.TooLarge,
        "http" => e.Status switch
        {
            400 or 404 or 409 => MediaLoadException.Kinds.NotFound,
            403 => MediaLoadException.Kinds.Forbidden,
            _ => MediaLoadException.Kinds.Unreachable,
        },
        _ => MediaLoadException.Kinds.Unreachable,
    });

    /// <summary>
    /// To use the copy already on disk rather than fetch it back, once it has been sent to the gateway.
    /// </summary>
    public void Seed(string profile, string gatewayPath, string localFile, string name, bool image)
    {
        var key = GatewayKey(profile, gatewayPath);
        var target = image ? OriginalPath(key, gatewayPath) : FilePath(key, name);
        // A failed copy is ignored, and a later request downloads the file instead.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(localFile, target, overwrite: true);
            Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public void Purge()
    {
        try { Directory.Delete(root, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Marks a cached file as just used, so the trim keeps it longest.</summary>
    private static void Touch(string file)
    {
        try
        {
            File.SetLastAccessTimeUtc(file, DateTime.UtcNow);
            // Trim orders files by write time, so setting only the access time would not keep the
            // file.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Oldest-first, judged by last write time, which every served read refreshes (<see cref="Touch"/>),
    /// so "oldest" means least recently shown. Files still being downloaded (<c>.partial</c>) are skipped.
    /// </summary>
    private void Trim()
    {
        try
        {
            if (!Directory.Exists(root)) return;
            var all = new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(f => !f.Name.EndsWith(".partial"))
                .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            long total = 0;
            foreach (var f in all)
            {
                total += f.Length;
                // Totals run newest first, so once the cap is passed every older file is deleted
                // too, even one small enough to fit. With files of 200, 50 and 10 MB, newest
                // first, the running totals are 200, 250 and 260 MB, so only the 10 MB file goes.
                if (total > MaxTotalBytes && !ReferenceEquals(f, all[0])) f.Delete();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private async Task<string> RemoteImageAsync(Uri url, CancellationToken ct)
    {
        var key = "r|" + url.AbsoluteUri;
        var target = OriginalPath(key, url.AbsolutePath);
        if (File.Exists(target)) return target;

        return await Join(key, async () =>
        {
            var current = url;
            // At most six requests are made: the first one and MaxRedirects redirects. Running out
            // of hops ends in Unreachable.
            for (var hop = 0; hop <= MaxRedirects; hop++)
            {
                // This check runs on every hop, so a public URL cannot redirect to a private
                // address.
                if (!await IsPublicAsync(current, ct)) throw new MediaLoadException(MediaLoadException.Kinds.Forbidden);

                using var req = new HttpRequestMessage(HttpMethod.Get, current);
                req.Headers.Accept.ParseAdd("image/*");
                using var res = await Public.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

                var code = (int)res.StatusCode;
                if (code is >= 300 and < 400 && res.Headers.Location is { } next)
                {
                    // A relative Location is resolved against the URL that returned it.
                    current = next.IsAbsoluteUri ? next : new Uri(current, next);
                    continue;
                }
                // A 3xx response without a Location header also ends here, as NotFound.
                if (!res.IsSuccessStatusCode) throw new MediaLoadException(MediaLoadException.Kinds.NotFound);

                // image/svg+xml can carry script, so it is refused the same as any other non-image.
                var type = res.Content.Headers.ContentType?.MediaType ?? "";
                if (!type.StartsWith("image/") || type == "image/svg+xml")
                    throw new MediaLoadException(MediaLoadException.Kinds.NotImage);
                // A missing Content-Length passes this check; the read loop below still enforces
                // the limit.
                if (res.Content.Headers.ContentLength is > MaxRemoteBytes)
                    throw new MediaLoadException(MediaLoadException.Kinds.TooLarge);

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var partial = target + ".partial";
                await using (var input = await res.Content.ReadAsStreamAsync(ct))
                await using (var output = File.Create(partial))
                {
                    var buffer = new byte[64 * 1024];
                    long got = 0;
                    // Counted while the bytes arrive, never by trusting Content-Length alone.
                    while (await input.ReadAsync(buffer, ct) is > 0 and var n)
                    {
                        got += n;
                        // The count is checked before the chunk is written, so the partial file
                        // never holds more than MaxRemoteBytes.
                        if (got > MaxRemoteBytes) throw new MediaLoadException(MediaLoadException.Kinds.TooLarge);
                        await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    }
                }
                // The file appears under its final name only once it is complete. File.Exists
                // checks never see a half-written image, and Trim skips the .partial file in the
                // meantime.
                File.Move(partial, target, overwrite: true);
                return target;
            }
            throw new MediaLoadException(MediaLoadException.Kinds.Unreachable);
        });
    }

    /// <summary>
    /// Refuses loopback, RFC 1918, link-local and ULA, <b>including names that resolve there</b>,
    /// so a message carrying <c>http://169.254.169.254/...</c> cannot turn the app into someone
    /// else's proxy. Every address the name yields is checked, a public one returned alongside a
    /// private one is refused, and only https is ever tried.
    /// </summary>
    public static async Task<bool> IsPublicAsync(Uri url, CancellationToken ct = default)
    {
        if (url.Scheme != Uri.UriSchemeHttps) return false;
        // IdnHost gives the ASCII form of the name. The trailing dot is dropped so "localhost."
        // matches like "localhost".
        var host = url.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (host == "localhost" || host.EndsWith(".local") || host.EndsWith(".ts.net") || host.EndsWith(".localhost"))
            return false;
        // The brackets are trimmed so an IPv6 literal parses. A literal is judged directly and
        // never reaches DNS.
        if (IPAddress.TryParse(host.Trim('[', ']'), out var addr))
            return IsPublicAddress(addr);
        IPAddress[] all;
        try { all = await Dns.GetHostAddressesAsync(host, ct); }
        catch (SocketException) { return false; }
        // An empty answer counts as not public, the same as a failed lookup.
        return all.Length > 0 && all.All(IsPublicAddress);
    }

    public static bool IsPublicAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return false;
        var b = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            if (b[0] == 10 || b[0] == 0) return false;                                // 10/8, 0/8
            if (b[0] == 172 && b[1] is >= 16 and <= 31) return false;                 // 172.16/12
            if (b[0] == 192 && b[1] == 168) return false;                             // 192.168/16
            if (b[0] == 169 && b[1] == 254) return false;                             // link-local, metadata
            if (b[0] == 100 && b[1] is >= 64 and <= 127) return false;                // CGNAT
            // Everything from 224 up, multicast and reserved, is refused.
            return b[0] < 224;                                                        // multicast, reserved
        }
        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return false;
        // The top seven bits 1111110 cover fc00 through fdff.
        if ((b[0] & 0xFE) == 0xFC) return false;                                      // fc00::/7
        return !ip.Equals(IPAddress.IPv6None) && !ip.Equals(IPAddress.IPv6Any);
    }
}

/// <summary>
/// Assembles a <c>multipart/form-data</c> upload into a file <i>on disk</i>, never in memory.
/// </summary>
public static class MultipartBody
{
    /// <summary>
    /// A fresh boundary for one upload.
    /// </summary>
    public static string NewBoundary() => "taltedex-" + Guid.NewGuid().ToString().ToUpperInvariant();

    /// <summary>The three leading fields, ending where the file part's data begins.</summary>
    public static byte[] Head(string destination, string filename, string boundary) => Encoding.UTF8.GetBytes(
        $"--{boundary}\r\nContent-Disposition: form-data; name=\"path\"\r\n\r\n{destination}\r\n" +
        $"--{boundary}\r\nContent-Disposition: form-data; name=\"overwrite\"\r\n\r\nfalse\r\n" +
        $"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{filename}\"\r\n" +
        "Content-Type: application/octet-stream\r\n\r\n");

    /// <summary>Everything after the file's data.</summary>
    public static byte[] Tail(string boundary) => Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

    /// <summary>
    /// Writes the whole body into a staging file in <paramref name="directory"/>, reading
    /// <paramref name="source"/> in fixed chunks so it never enters memory whole.
    /// </summary>
    /// <remarks>
    /// A filename or destination that would escape its header is refused. The exact length is counted
    /// while the bytes are read, never taken from the source's metadata, and a source that grows past
    /// <paramref name="limit"/> is refused before anything is sent.
    /// </remarks>
    public static Built Build(
        string source, string destination, string filename, string boundary, string directory, long limit,
        CancellationToken ct = default)
    {
        // The filename sits inside a quoted header value, so a quote, a backslash or a line break
        // could end it early or start a new header.
        if (filename.IndexOfAny(['\r', '\n', '"', '\\']) >= 0) throw new BuildException(Failure.UnsafeName);
        // A line break in the destination could begin a forged boundary line inside the path
        // field.
        if (destination.IndexOfAny(['\r', '\n']) >= 0) throw new BuildException(Failure.UnsafeName);

        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "upload-" + Guid.NewGuid().ToString("N") + ".multipart");
        FileStream? output = null;
        try
        {
            // CreateNew with a fresh random name never overwrites an existing file.
            output = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var head = Head(destination, filename, boundary);
            output.Write(head);
            // The total is head plus data plus tail, which is the exact length of the body.
            long total = head.Length;

            FileStream input;
            try
            {
                input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new BuildException(Failure.Unreadable);
            }
            using (input)
            {
                var buffer = new byte[64 * 1024];
                long data = 0;
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    data += n;
                    // The size is checked before the chunk is written, so the staging file never
                    // holds more than limit bytes of data.
                    if (data > limit) throw new BuildException(Failure.TooLarge);
                    output.Write(buffer, 0, n);
                }
                total += data;
            }

            // The leading CRLF belongs to the closing delimiter, not to the file's data.
            var tail = Tail(boundary);
            output.Write(tail);
            total += tail.Length;
            // The stream is closed before returning, so the data is flushed and the caller can
            // open the file.
            output.Dispose();
            return new Built(path, boundary, total);
        }
        catch
        {
            // The stream is disposed first so that its own handle does not block the delete.
            output?.Dispose();
            // Best effort only.
            try { File.Delete(path); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>The boundary-delimited body and its exact length, ready to stream.</summary>
    public sealed record Built(string FilePath, string Boundary, long Length)
    {
        public string ContentType => "multipart/form-data; boundary=" + Boundary;
    }

    /// <summary>Every way an upload's body can fail before a byte reaches the gateway.</summary>
    public sealed class BuildException(Failure failure) : Exception(failure.ToString())
    {
        public Failure Failure { get; } = failure;
    }

    /// <summary>
    /// Why a body could not be staged: a filename that would escape the header, a source larger than
    /// the limit, or a source that could not be read.
    /// </summary>
    public enum Failure { UnsafeName, TooLarge, Unreadable }
}

using Taltedex.Core.Artifacts;
using IxdaZo.Services;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Artifacts;

/// <summary>
/// Picture previews for artifacts. Pictures load through the artifact read API. Small decoded
/// thumbnails are kept in memory and on disk, and the downloaded full pictures are kept on disk.
/// Only a few loads run at a time, so a session full of pictures can't monopolise the network.
/// </summary>
internal sealed class ArtifactPreviews
{
    private readonly IArtifactSource _source;
    private readonly string _root;
    private const int Slots = 4;

    /// <summary>An image's state. A closed set of shapes that the view switches over.</summary>
    public abstract record State;

    /// <summary>There is no decoded image and no recorded failure yet.</summary>
    public sealed record Loading : State;

    /// <summary>The thumbnail is decoded and ready.</summary>
    public sealed record Shown(BitmapImage Image) : State;

    /// <summary>Why the load failed, whether the picture is missing, and whether a hosted source
    /// was refused.</summary>
    public sealed record Failed(string Text, bool Missing, bool Hosted) : State;
    private readonly Dictionary<string, BitmapImage> _images = new();
    private readonly Dictionary<string, (string Text, bool Missing, bool Hosted, bool Transient)> _failures = new();
    private readonly HashSet<string> _tiny = new();
    private readonly HashSet<string> _inFlight = new();
    private readonly HashSet<string> _staleSessions = new();
    private readonly HashSet<string> _fresh = new();
    private readonly List<(string id, Func<Task> start)> _waiting = new();
    private int _running;

    public ArtifactPreviews(IArtifactSource source, string root)
    {
        _source = source;
        _root = root;
    }

    public event Action<string>? Updated;

    /// <summary>
    /// The first 32 of SHA-256's 64 hex digits give a fixed-length file name that is safe for any
    /// id text.
    /// </summary>
    private static string Key(string id) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, 32);
    private string ThumbFile(string id) => Path.Combine(_root, "thumbs", Key(id));

    /// <summary>Where a picture's downloaded bytes rest in the pictures folder.</summary>
    public string FullFile(ArtifactRecord record) => ArtifactFiles.PreviewPath(Path.Combine(_root, "pictures"), record);

    /// <summary>A very small picture reads better at its own size than scaled up and smeared.</summary>
    public bool IsTiny(ArtifactRecord record) => record.Kind == ArtifactKind.Image && _tiny.Contains(record.Id);

    /// <summary>
    /// A decoded image wins over a recorded failure. With neither, the state reads as Loading even
    /// if no request was made.
    /// </summary>
    public State StateOf(ArtifactRecord record) =>
        _images.TryGetValue(record.Id, out var image)
            ? new Shown(image)
            : _failures.TryGetValue(record.Id, out var f) ? new Failed(f.Text, f.Missing, f.Hosted) : new Loading();

    // Marks sessions whose thumbnails can't be trusted. Their pictures stop counting as fresh and
    // are not served from the disk cache until a read succeeds again.
    public void MarkStale(IEnumerable<string> sessionIds)
    {
        foreach (var sid in sessionIds) _staleSessions.Add(sid);
        // An id belongs to session s when it contains U+001F, s, then a colon. Dropping it from
        // _fresh lets Request load it again.
        _fresh.RemoveWhere(id => _staleSessions.Any(s => id.Contains("\u001F" + s + ":", StringComparison.Ordinal)));
    }

    /// <summary>Forget all recorded failures so the next requests retry them.</summary>
    public void ClearFailures() => _failures.Clear();

    /// <summary>Forget only the failures marked transient, so those load again on the next
    /// request.</summary>
    public void RetryTransient()
    {
        // ToList copies the keys first, because removing entries while enumerating the dictionary
        // would throw.
        foreach (var id in _failures.Where(f => f.Value.Transient).Select(f => f.Key).ToList())
            _failures.Remove(id);
    }

    public void Request(ArtifactRecord record, int pixels)
    {
        var id = record.Id;
        // Guard first: a second load of the same picture would write the same file twice.
        if (_fresh.Contains(id) || _failures.ContainsKey(id) || _inFlight.Contains(id) ||
            _waiting.Any(w => w.id == id)) return;
        // Marked before the async load starts, so a repeat Request during the disk read is turned
        // away.
        _inFlight.Add(id);
        _ = LoadAsync(record, pixels);
    }

    /// <summary>The disk copy first — fast, and it survives a relaunch — then the source.</summary>
    private async Task LoadAsync(ArtifactRecord record, int pixels)
    {
        var id = record.Id;
        var file = ThumbFile(id);
        // Stale sessions never serve disk thumbnails; a successful read clears the mark and
        // rewrites the disk copy.
        var fromDisk = !_staleSessions.Contains(record.SessionId) && File.Exists(file);
        if (fromDisk)
        {
            // A disk copy that can't be read or won't decode falls through to the source.
            try { fromDisk = await DecodeAsync(id, await File.ReadAllBytesAsync(file), pixels); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { fromDisk = false; }
        }
        if (fromDisk)
        {
            _inFlight.Remove(id);
            _fresh.Add(id);
            Updated?.Invoke(id);
            return;
        }
        // Until Pump takes it, the queued entry is what blocks duplicates, through the _waiting
        // check in Request.
        _inFlight.Remove(id);
        Enqueue(id, async () =>
        {
            try
            {
                var bytes = await ArtifactReads.ImageAsync(_source, record);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllBytesAsync(file, bytes);
                // One successful read clears the stale mark for the whole session.
                _staleSessions.Remove(record.SessionId);
                if (!await DecodeAsync(id, bytes, pixels)) throw new ArtifactReadException("This image could not be read.");
                _fresh.Add(id);
                _failures.Remove(id);
            }
            catch (Exception ex)
            {
                // A cached image beats a failure sentence.
                if (!_images.ContainsKey(id))
                {
                    _failures[id] = (ArtifactFiles.FailureText(ex, image: true), ArtifactFiles.IsMissing(ex),
                        ex is RemoteImageRefusedException, ArtifactFiles.IsTransient(ex));
                }
                AppLog.Note("artifacts", "picture failed: " + ex.GetType().Name);
            }
            // Fires on success and on failure, so the view can re-read StateOf either way.
            Updated?.Invoke(id);
        });
    }

    /// <summary>Run loads a few at a time, newest request first.</summary>
    private void Enqueue(string id, Func<Task> start)
    {
        // Last in, first out. If A, B and C wait while all slots are busy, C starts first.
        _waiting.Insert(0, (id, start));
        Pump();
    }

    private void Pump()
    {
        while (_running < Slots && _waiting.Count > 0)
        {
            var (id, start) = _waiting[0];
            _waiting.RemoveAt(0);
            _running++;
            // Run's finally removes the id, so it leaves _inFlight even when start throws.
            _inFlight.Add(id);
            Run(id, start);
        }
    }

    private async Task Run(string id, Func<Task> start)
    {
        // The slot is released and the queue pumped whatever start does.
        try { await start(); }
        finally { _inFlight.Remove(id); _running--; Pump(); }
    }

    /// <summary>Decode from an in-memory stream, noting whether the picture is very small so it can
    /// paint at native scale. Returns false rather than throwing when the bytes don't decode.</summary>
    private async Task<bool> DecodeAsync(string id, byte[] bytes, int pixels)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var (width, height) = (decoder.OrientedPixelWidth, decoder.OrientedPixelHeight);
            // Very small means the longer side is under 64, or the area is under 4096. For
            // example, 100×30 = 3000 is tiny, and 64×64 is not.
            if (Math.Max(width, height) < 64 || width * height < 4096) _tiny.Add(id); else _tiny.Remove(id);
            // The decoder has read the stream, so it is rewound before BitmapImage reads it.
            stream.Seek(0);
            var image = new BitmapImage();
            // Only downscales, and only when pixels is positive. Height follows the aspect ratio.
            if (pixels > 0 && width > pixels) image.DecodePixelWidth = pixels;
            await image.SetSourceAsync(stream);
            _images[id] = image;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }

    /// <summary>The full picture's path, downloading it when it isn't here or its session is
    /// stale.</summary>
    public async Task<string> FullAsync(ArtifactRecord record, CancellationToken ct = default)
    {
        var file = FullFile(record);
        // Nothing here clears the stale mark, so while a session is stale every call downloads
        // again.
        if (System.IO.File.Exists(file) && !_staleSessions.Contains(record.SessionId)) return file;
        var bytes = await ArtifactReads.ImageAsync(_source, record, ct);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await System.IO.File.WriteAllBytesAsync(file, bytes, ct);
        return file;
    }
}

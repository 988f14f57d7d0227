using Taltedex.Core.Insights;

namespace Taltedex.Core.Transcripts;

/// Keeps member pictures off the window thread while conversations open. Draw calls are serialised: only one picture uses the
/// renderer at a time.
public sealed class PageSnapshots<TImage> where TImage : class
{
    private readonly Func<string, string, PageContext, Task<string?>> _read;
    private readonly Func<string, bool, PageShape, Task<TImage?>> _draw;

    public event Action<PageContext>? TurnEnded;
    public event Action? HeadLearnt;
    /// Moves the page's generation on, so every picture keyed before is no longer current, and announces it.
    public void NoteTurnEnded(PageContext context)
    { lock (_gate) _generations[context] = Generation(context) + 1; TurnEnded?.Invoke(context); }
    /// Moves the page's generation on without announcing it.
    public void Freshen(PageContext context) { lock (_gate) _generations[context] = Generation(context) + 1; }

    public PageSnapshots(Func<string, string, PageContext, Task<string?>> read, Func<string, bool, PageShape, Task<TImage?>> draw)
    { _read = read; _draw = draw; }

    // Every key changes when a page's generation does, so stale bitmaps are never returned.
    private readonly object _gate = new();
    private readonly Dictionary<string, LinkedListNode<(string Key, TImage Image)>> _cache = new();
    private readonly LinkedList<(string Key, TImage Image)> _order = new();
    private readonly Dictionary<PageContext, int> _generations = new();
    private readonly Dictionary<string, TileNames.Head> _heads = new();
    /// <summary>
    /// Leaves out generation, theme and shape, so each page keeps one head.
    /// </summary>
    private static string HeadKey(string path, PageContext c) => $"{c.AccountId}|{c.Profile}|{path}";
    /// <summary>
    /// The generation is part of every key. Pictures from an older generation are never hit again
    /// and age out through the eviction order.
    /// </summary>
    public string Key(string path, PageContext context, bool dark, PageShape? shape = null)
        => $"{context.AccountId}|{context.Profile}|{path}|{Generation(context)}|{(dark ? "d" : "l")}" + ((shape ?? PageShape.Phone).IsPhone ? "" : "|" + shape!.Key);
    public int Generation(PageContext context) { lock (_gate) return _generations.GetValueOrDefault(context); }

    /// True while a picture is being drawn or waiting to be.
    public bool IsBusy { get { lock (_gate) return _drawing || _queue.Count > 0; } }
    /// How many pictures are kept.
    public int Count { get { lock (_gate) return _cache.Count; } }

    public TImage? Cached(string path, PageContext context, bool dark, PageShape? shape = null)
    { lock (_gate) return Hit(Key(path, context, dark, shape)); }

    /// What the last snapshot read put down about one page, or nothing.
    public TileNames.Head? Head(string path, PageContext context)
    { lock (_gate) return _heads.GetValueOrDefault(HeadKey(path, context)); }
    /// Redrawing is queued so only one picture uses the renderer at a time. Current pictures answer immediately, and callers
    /// asking for a picture already on its way wait for the same answer.
    public void Picture(string path, string name, PageContext context, bool dark, PageShape shape, Action<TImage> done)
    {
        var key = Key(path, context, dark, shape);
        TImage? current;
        lock (_gate)
        {
            current = Hit(key);
            if (current == null)
            {
                // Later callers join the first caller's list, and only the first starts a read.
                if (_waiting.TryGetValue(key, out var calls)) { calls.Add(done); return; }
                (_waiting[key] = []).Add(done);
            }
        }
        // Callbacks run outside the lock so they may call back in.
        if (current != null) { done(current); return; }
        _ = ReadThenQueueAsync(key, path, name, context, dark, shape);
    }

    private async Task ReadThenQueueAsync(string k, string path, string name, PageContext context, bool dark, PageShape shape)
    {
        string? file;
        // A failed read answers like a missing file: waiters get null.
        try { file = await _read(path, name, context); } catch { file = null; }
        if (file == null) { Answer(k, default); return; }
        LearnHead(HeadKey(path, context), file);
        lock (_gate) _queue.Enqueue((k, file, dark, shape));
        DrainQueue();
    }

    private void LearnHead(string headKey, string file)
    {
        TileNames.Head was;
        bool changed;
        try { using var f = System.IO.File.OpenRead(file); var b = new byte[PageSnapshotRules.HeadBytes]; int n = f.ReadAtLeast(b, b.Length, throwOnEndOfStream: false); was = TileNames.ReadHead(System.Text.Encoding.UTF8.GetString(b, 0, n)); }
        catch { was = new TileNames.Head(); }
        // The head is announced only when its title differs from the one last stored.
        lock (_gate) { changed = _heads.GetValueOrDefault(headKey)?.Title != was.Title; _heads[headKey] = was; }
        if (changed) HeadLearnt?.Invoke();
    }
    private void DrainQueue()
    {
        (string Key, string File, bool Dark, PageShape Shape) job;
        lock (_gate)
        {
            // The flag and the dequeue share the lock, so only one draw is ever in flight.
            if (_drawing || _queue.Count == 0) return;
            _drawing = true;
            job = _queue.Dequeue();
        }
        _ = DrawAsync(job);
    }
    private async Task DrawAsync((string Key, string File, bool Dark, PageShape Shape) job)
    {
        TImage? image;
        try { image = await _draw(job.File, job.Dark, job.Shape); } catch { image = null; }
        // Failed draws are not cached, so a later request tries again.
        lock (_gate) { if (image != null) Keep(job.Key, image); }
        // Waiters are answered before the flag clears, and the next job starts only after.
        Answer(job.Key, image);
        lock (_gate) _drawing = false;
        DrainQueue();
    }
    private void Keep(string key, TImage image)
    {
        if (_cache.Remove(key, out var node)) _order.Remove(node);
        _cache[key] = _order.AddLast((key, image));
        // Evicts from the front, the least recently used, down to CountLimit.
        while (_cache.Count > PageSnapshotRules.CountLimit) { var oldest = _order.First; if (oldest == null) break; _order.RemoveFirst(); _cache.Remove(oldest.Value.Key); }
    }
    private void Answer(string key, TImage? image)
    {
        List<Action<TImage>>? waiting;
        // Taking the list under the lock means callers arriving after this start a fresh request.
        lock (_gate) _waiting.Remove(key, out waiting);
        // Waiters receive null when the file or the drawing failed.
        foreach (var f in waiting ?? []) f(image!);
    }
    private TImage? Hit(string key)
    {
        if (!_cache.TryGetValue(key, out var node)) return null;
        // A hit moves the picture to the newest end.
        _order.Remove(node); _order.AddLast(node);
        return node.Value.Image;
    }
    private readonly Dictionary<string, List<Action<TImage>>> _waiting = [];
    private bool _drawing;
    private readonly Queue<(string Key, string File, bool Dark, PageShape Shape)> _queue = [];
}

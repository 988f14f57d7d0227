/*
 * Decodes streamed frames one at a time on a thread-pool task, keeping only the newest frame that
 * arrives during a decode. Push rejects frames after Close or with stale sequence numbers, then
 * either starts Run or replaces the waiting frame, reporting the replaced frame's Seq through the
 * skipped callback. Run decodes outside the lock, updates stats under it, and then takes the
 * waiting frame until none is left. A failed decode closes the decoder and calls the failed
 * callback.
 */
namespace Taltedex.Core.Browser;

/// <summary>
/// Serial frame decoder.
///
/// Only one decode runs at a time and only the most recent waiting frame is kept.
/// Frames arriving in a burst therefore produce one decode and one upload, not one
/// per frame.
/// </summary>
public sealed class BrowserFrameDecoder
{
    private readonly IBrowserImageDecoder _imageDecoder;
    /// <summary>
    /// Defaults to the constructing thread, so MainThreadDecodes counts decodes that ran on that
    /// thread.
    /// </summary>
    private readonly int _mainThreadId;
    private readonly Action<BrowserFrame, BrowserDecodedImage> _decoded;
    private readonly Action<int> _skipped;
    private readonly Action _failed;
    private readonly object _gate = new();
    private bool _busy;
    private BrowserFrame? _waiting;
    private int _lastSeq;
    private bool _closed;
    private DecoderStats _stats;

    public readonly record struct DecoderStats(int Decoded, int MainThreadDecodes, int Skipped, int Failed);

    public BrowserFrameDecoder(
        Action<BrowserFrame, BrowserDecodedImage> decoded,
        Action<int> skipped,
        Action failed,
        IBrowserImageDecoder? imageDecoder = null,
        int? mainThreadId = null)
    {
        _decoded = decoded;
        _skipped = skipped;
        _failed = failed;
        _imageDecoder = imageDecoder ?? ManagedBrowserImageDecoder.Instance;
        _mainThreadId = mainThreadId ?? Environment.CurrentManagedThreadId;
    }

    public DecoderStats Stats { get { lock (_gate) return _stats; } }

    public bool Push(BrowserFrame frame)
    {
        int? dropped = null;
        var start = false;
        lock (_gate)
        {
            // _lastSeq starts at 0, so Seq 0 or below is always rejected. After Seq 5 is accepted,
            // pushing 5 or 3 returns false.
            if (_closed || frame.Seq <= _lastSeq) return false;
            _lastSeq = frame.Seq;
            if (_busy)
            {
                if (_waiting is { } stale)
                {
                    dropped = stale.Seq;
                    _stats = _stats with { Skipped = _stats.Skipped + 1 };
                }
                _waiting = frame;
            }
            else
            {
                _busy = true;
                start = true;
            }
        }

        // Callbacks and task start run outside the lock, so callers can push from inside a
        // callback without deadlock.
        if (dropped is { } d) _skipped(d);
        if (start) _ = Task.Run(() => Run(frame));
        return true;
    }

    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _waiting = null;
        }
    }

    private void Run(BrowserFrame first)
    {
        BrowserFrame? frame = first;
        while (frame is not null)
        {
            // CPU only. Nothing here may touch a UI object.
            var image = _imageDecoder.Decode(frame.Jpeg);

            lock (_gate)
            {
                _stats = image is null
                    ? _stats with { Failed = _stats.Failed + 1 }
                    : _stats with { Decoded = _stats.Decoded + 1 };
                if (Environment.CurrentManagedThreadId == _mainThreadId)
                    _stats = _stats with { MainThreadDecodes = _stats.MainThreadDecodes + 1 };
                if (_closed) break;
            }

            if (image is null)
            {
                Close();
                _failed();
                break;
            }
            _decoded(frame, image);

            lock (_gate)
            {
                // _busy is cleared in the same lock that empties _waiting. A concurrent Push
                // therefore either queues for this loop or starts a new Run.
                frame = _closed ? null : _waiting;
                _waiting = null;
                if (frame is null) _busy = false;
            }
        }

        // Only a break leaves frame non-null, so _busy is reset here for those exits.
        if (frame is not null) lock (_gate) _busy = false;
    }
}

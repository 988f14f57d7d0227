namespace Taltedex.Core.Voice;

/// <summary>
/// One recorded voice event. <paramref name="At"/> is seconds since the UNIX
/// epoch. <paramref name="Line"/> is the already-scrubbed client line.
/// </summary>
public sealed record VoiceEvent(double At, string Line);

/// <summary>
/// A shared, bounded log of recent voice events. Oldest entries are dropped
/// once the capacity is exceeded. Thread-safe.
/// </summary>
public sealed class VoiceEvents
{
    public const int DefaultCapacity = 200;

    /// <summary>Process-wide log.</summary>
    public static readonly VoiceEvents Shared = new();

    private readonly object _gate = new();
    private readonly List<VoiceEvent> _items = new();
    private readonly int _capacity;
    private readonly Func<double> _nowSeconds;

    public VoiceEvents(int capacity = DefaultCapacity, Func<double>? nowSeconds = null)
    {
        // A zero or negative capacity is clamped to 1, so at least the latest event is always
        // kept.
        _capacity = Math.Max(1, capacity);
        // Millisecond resolution. Callers can pass their own clock in place of it.
        _nowSeconds = nowSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
    }

    /// <summary>Scrub and record one line, stamping it with the current time in seconds since epoch.</summary>
    public void Record(string line)
    {
        // Scrubbing runs outside the lock, so the lock guards only list operations. Lines that
        // scrub to empty are not recorded.
        var cleaned = VoiceReport.Scrub(line);
        if (cleaned.Length == 0) return;
        // The time is read before the lock, so under contention list order can differ slightly
        // from timestamp order.
        var evt = new VoiceEvent(_nowSeconds(), cleaned);
        lock (_gate)
        {
            _items.Add(evt);
            // Removes from the front, oldest first. Normally only one item is dropped per add.
            if (_items.Count > _capacity) _items.RemoveRange(0, _items.Count - _capacity);
        }
    }

    /// <summary>A read-only copy of the current events, oldest first.</summary>
    public IReadOnlyList<VoiceEvent> Snapshot()
    {
        // The copy is taken under the lock, so callers can enumerate it while other threads keep
        // recording.
        lock (_gate) return [.. _items];
    }

    public void Clear()
    {
        lock (_gate) _items.Clear();
    }

    /// <summary>Event log rendered through <see cref="VoiceReport.Text"/>; empty string when there are no events.</summary>
    public string Text => VoiceReport.Text(Snapshot());
}

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Tool diffs retained outside the persisted transcript model, keyed by tool-call id and bounded
/// by both entry count and total size. A diff can be a full file rewrite, so retention must stay
/// capped for the app's whole lifetime; when the newest diff alone exceeds the byte cap, only that
/// one is kept — the edit that is about to be shown must never be evicted by its own insertion.
/// </summary>
public sealed class ToolDiffStore
{
    /// <summary>
    /// A single process-wide store. Every caller shares the same caps.
    /// </summary>
    public static ToolDiffStore Shared { get; } = new();

    public const int MaxDiffs = 200;
    /// <summary>
    /// Counted in UTF-16 code units (string.Length), not bytes.
    /// </summary>
    public const int MaxCharacters = 1_048_576;

    readonly object _lock = new();
    readonly Dictionary<string, string> _diffs = [];
    readonly List<string> _order = [];
    int _characters;

    public void Set(string diff, string id)
    {
        // An empty id or an empty diff is ignored and never stored.
        if (id.Length == 0 || diff.Length == 0) return;
        lock (_lock)
        {
            if (_diffs.TryGetValue(id, out var previous))
            {
                if (previous == diff)
                {
                    // Re-storing an identical diff only moves its id to the newest position.
                    if (_order[^1] != id) { _order.Remove(id); _order.Add(id); }
                    return;
                }
                // The old size is subtracted before the new diff is added, so _characters always
                // equals the summed length of the stored diffs.
                _characters -= previous.Length;
                _order.Remove(id);
            }
            _diffs[id] = diff;
            _order.Add(id);
            _characters += diff.Length;
            // The newest entry always survives its own insertion, so a single diff larger than the
            // byte cap is kept whole instead of being evicted immediately after it is stored.
            while (
                _order.Count > 1 && (_order.Count > MaxDiffs || _characters > MaxCharacters)
            )
            {
                // _order runs from least to most recently stored, so eviction always takes the
                // front.
                var oldest = _order[0];
                _order.RemoveAt(0);
                if (_diffs.Remove(oldest, out var removed)) _characters -= removed.Length;
            }
        }
    }

    public string? Diff(string id)
    {
        lock (_lock) return _diffs.GetValueOrDefault(id);
    }

    public void Remove(IEnumerable<string> ids)
    {
        lock (_lock)
        {
            foreach (var id in ids)
            {
                if (_diffs.Remove(id, out var removed))
                {
                    _characters -= removed.Length;
                    _order.Remove(id);
                }
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _diffs.Clear();
            _order.Clear();
            _characters = 0;
        }
    }

    public (int Count, int Characters) Counts
    {
        get
        {
            // Count and size are read together under the lock, so they describe the same state.
            lock (_lock) return (_order.Count, _characters);
        }
    }
}

/// <summary>A findable unit from the rendered transcript, which may be split by markdown.</summary>
public sealed record ChatFindUnit(string RowId, string MessageId, string Text);

/// <summary>A counted match ready to be flattened in original document order.</summary>
public sealed record ChatFindMatch(string RowId, string MessageId, int Occurrence);

/// <summary>UTF-16 code-unit range within the concatenated transcript text.</summary>
public readonly record struct ChatFindRange(int Start, int Length);

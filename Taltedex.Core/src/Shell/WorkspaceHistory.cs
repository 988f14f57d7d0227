/*
 * Keeps a browser-style navigation trail capped at MaxEntries. Record appends a destination after
 * discarding any forward entries, while GoBack and GoForward only move an index over the list. The
 * index is -1 exactly when the list is empty, and otherwise always points at a valid entry.
 */
namespace Taltedex.Core.Shell;

/// <summary>
/// As a record, a room destination compares by its type and values, so recording the same room
/// twice in a row hits Record's Equals check and is ignored.
/// </summary>
public sealed record WorkspaceRoomNav(string RoomKey) : WorkspaceNavDestination;

/// <summary>A linear back/forward trail of the places you've been, like a browser's. Pure state, no IO.
/// Hitting Back then navigating somewhere new discards the forward half, the same as a browser.</summary>
public sealed class WorkspaceHistory
{
    public const int MaxEntries = 40;

    private readonly List<WorkspaceNavDestination> _entries = new();
    private int _index = -1;

    public int Count => _entries.Count;

    /// <summary>The index of the place you're on, or -1 when there's no history at all.</summary>
    public int CurrentIndex => _index;

    public WorkspaceNavDestination? Current => _index is >= 0 && _index < _entries.Count ? _entries[_index] : null;

    public bool CanGoBack => _index > 0;

    public bool CanGoForward => _index >= 0 && _index + 1 < _entries.Count;

    /// <summary>Record a place you've just landed on. Re-landing where you already are is a no-op.</summary>
    public void Record(WorkspaceNavDestination destination)
    {
        if (_index >= 0 && _index < _entries.Count && _entries[_index].Equals(destination)) return;
        // Drops everything after the current index. With A, B, C and the index moved back to A by
        // two GoBack calls, recording D leaves A, D with the index on D.
        if (_index + 1 < _entries.Count) _entries.RemoveRange(_index + 1, _entries.Count - (_index + 1));
        _entries.Add(destination);
        // A 41st entry pushes out the oldest. The next line then repoints the index at the newest
        // entry, so the index stays in range.
        if (_entries.Count > MaxEntries) _entries.RemoveAt(0);
        _index = _entries.Count - 1;
    }

    public WorkspaceNavDestination? GoBack()
    {
        if (!CanGoBack) return null;
        _index--;
        return _entries[_index];
    }

    public WorkspaceNavDestination? GoForward()
    {
        if (!CanGoForward) return null;
        _index++;
        return _entries[_index];
    }

    public void Clear()
    {
        _entries.Clear();
        _index = -1;
    }
}

/*
 * Keeps per-session sequence cursors and holds live events for sessions whose replay is still
 * running. On reconnect, Ready parks the most recently advanced sessions. Live queues their
 * events, and Replayed advances cursors from the replay stream. Release then delivers the queued
 * frames the replay did not already cover. Cursors are evicted least recently updated first. All
 * parked queues share one frame budget and one byte budget, and all state is guarded by _gate.
 */
namespace Taltedex.Core.Rpc;

/// <summary>
/// Per-session replay co-ordination. Tracks a bounded set of per-session sequence cursors and, while a
/// session is parked, holds its live events until <see cref="Release"/> delivers them in order,
/// dropping anything already seen.
/// </summary>
internal sealed class ReplayBook
{
    public const int CursorBudget = 8;
    public const int ParkedFrameCap = 2048;
    public const int ParkedByteCap = 4 * 1024 * 1024;   // frames held while a window completes, not forever

    private readonly object _gate = new();
    /// <summary>
    /// Each entry holds the last accepted sequence and a tick from _tick, which orders sessions by
    /// recency for eviction and reattach.
    /// </summary>
    private readonly Dictionary<string, (long seq, long tick)> _cursors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<(RpcEvent ev, int bytes)>> _parked = new(StringComparer.Ordinal);
    private long _tick;
    private string? _epoch;
    /// <summary>
    /// These are totals across all parked queues, checked against the caps in Live.
    /// </summary>
    private int _parkedFrames;
    private int _parkedBytes;

    /// <summary>Open a reconnect. Returns the epoch-restarted flag and the most recently advanced
    /// sessions (up to <see cref="CursorBudget"/>) the caller should reconcile. Those sessions are
    /// parked at once, so their live events wait for their own replay window.</summary>
    public (bool EpochRestarted, List<string> Reattach) Ready(string? epoch)
    {
        lock (_gate)
        {
            var hadEpoch = _epoch is not null;
            // A first connection with no stored epoch is never a restart. After that, any
            // different epoch, null included, counts as one and wipes every cursor.
            var restarted = hadEpoch && epoch != _epoch;
            _epoch = epoch;
            ClearParkedLocked();      // the previous connection's stragglers are useless now
            if (restarted)
            {
                _cursors.Clear();
                return (true, []);
            }
            if (!hadEpoch) return (false, []);
            var reattach = _cursors.OrderByDescending(kv => kv.Value.tick).Take(CursorBudget).Select(kv => kv.Key).ToList();
            foreach (var sid in reattach) _parked[sid] = [];
            return (false, reattach);
        }
    }

    public long? CursorFor(string session)
    {
        lock (_gate) return _cursors.TryGetValue(session, out var e) ? e.seq : null;
    }

    public bool IsParked(string session)
    {
        lock (_gate) return _parked.ContainsKey(session);
    }

    public bool HasGap(RpcEvent ev)
    {
        if (ev.Seq is not { } s || ev.SessionId.Length == 0) return false;
        lock (_gate)
        {
            if (_parked.ContainsKey(ev.SessionId)) return false;
            // Parked sessions never report a gap because their events are being held. With cursor
            // 5, seq 7 is a gap and seq 6 is not. A cursor at long.MaxValue is excluded so that
            // cur.seq + 1 cannot overflow.
            return _cursors.TryGetValue(ev.SessionId, out var cur) && cur.seq < long.MaxValue && s > cur.seq + 1;
        }
    }

    public bool Park(string session)
    {
        if (session.Length == 0) return false;
        lock (_gate)
        {
            // An already parked session keeps its existing queue, and false reports that nothing
            // changed.
            if (_parked.ContainsKey(session)) return false;
            _parked[session] = [];
            return true;
        }
    }

    public (RpcEvent? Deliver, bool OverCap) Live(RpcEvent ev, int bytes)
    {
        lock (_gate)
        {
            if (ev.SessionId.Length > 0 && _parked.TryGetValue(ev.SessionId, out var q))
            {
                // Sizes below one count as one byte. If either shared cap would be exceeded, the
                // event is neither queued nor delivered, and OverCap is returned.
                var b = Math.Max(1, bytes);
                if (_parkedFrames + 1 > ParkedFrameCap || _parkedBytes + b > ParkedByteCap)
                    return (null, true);
                q.Add((ev, b));
                _parkedFrames++;
                _parkedBytes += b;
                return (null, false);
            }
            if (ev.Seq is { } s && ev.SessionId.Length > 0)
            {
                // Events at or below the cursor are duplicates and are dropped. Events without a
                // sequence or session pass through and leave cursors unchanged.
                if (_cursors.TryGetValue(ev.SessionId, out var e) && s <= e.seq) return (null, false);
                SetCursorLocked(ev.SessionId, s);
            }
            return (ev, false);
        }
    }

    public RpcEvent? Replayed(RpcEvent ev)
    {
        lock (_gate)
        {
            // Replayed frames ignore parking, so they advance the cursor while live frames for the
            // same session wait.
            if (ev.Seq is { } s && ev.SessionId.Length > 0)
            {
                if (_cursors.TryGetValue(ev.SessionId, out var e) && s <= e.seq) return null;
                SetCursorLocked(ev.SessionId, s);
            }
            return ev;
        }
    }

    public List<RpcEvent> Release(string session)
    {
        lock (_gate)
        {
            if (!_parked.Remove(session, out var q)) return [];
            _parkedFrames = Math.Max(0, _parkedFrames - q.Count);
            foreach (var (_, b) in q) _parkedBytes = Math.Max(0, _parkedBytes - b);
            var outv = new List<RpcEvent>(q.Count);
            foreach (var (ev, _) in q)
            {
                if (ev.Seq is { } s && ev.SessionId.Length > 0)
                {
                    // Queued frames that the replay already covered are skipped. If the replay
                    // ended at cursor 10 and 9, 10 and 11 were queued, only 11 is returned.
                    if (_cursors.TryGetValue(ev.SessionId, out var e) && s <= e.seq) continue;
                    SetCursorLocked(ev.SessionId, s);
                }
                outv.Add(ev);
            }
            return outv;
        }
    }

    public void EpochRestarted(string newEpoch)
    {
        lock (_gate)
        {
            _epoch = newEpoch;
            _cursors.Clear();
            ClearParkedLocked();
        }
    }

    public void SocketClosed()
    {
        // Cursors survive a closed socket so that the next Ready can reattach, and only held
        // frames are discarded.
        lock (_gate)
            ClearParkedLocked();
    }

    private void ClearParkedLocked()
    {
        _parked.Clear();
        _parkedFrames = 0;
        _parkedBytes = 0;
    }

    private void SetCursorLocked(string session, long seq)
    {
        _cursors[session] = (seq, ++_tick);
        // Evict the oldest cursor that is neither the current session nor parked.
        while (_cursors.Count > CursorBudget)
        {
            string? victim = null;
            var victimTick = long.MaxValue;
            foreach (var (sid, entry) in _cursors)
            {
                // The session just set and any parked sessions are never evicted. If no other
                // session is left, the loop stops and the count stays above the budget.
                if (sid == session || _parked.ContainsKey(sid)) continue;
                if (entry.tick < victimTick) { victimTick = entry.tick; victim = sid; }
            }
            if (victim is null) break;
            _cursors.Remove(victim);
        }
    }
}

namespace Taltedex.Core.Groups;

/// <summary>
/// Ledger-key migration carry-over. Old room keys keep their mute/watermark/hold/label
/// state reachable — never silently reset — and old entries orphaned only because a source
/// holds none remain in the TOMBSTONE set so the set is prunable exactly when no source can
/// still advertise that durable LEDGER key.
/// </summary>
public static class GroupMarks
{
    /// <summary>A mark-bearing key seen in this scan that no current source claims.
    /// <paramref name="RoomId"/> is the v1 room identity when — and only when — this bot owns
    /// it, i.e. its current bare manifest row holds the claim; untagged or not-self-claimed
    /// ledgers stay RoomId-FREE. Current sources always beat tombstones.</summary>
    public sealed record Snapshot(string Key, string Name, string? RoomId);

    /// <summary>Marks to move to a new normalization, plus keys that died only while
    /// tombstoned as unreachable.</summary>
    public sealed record Changes
    {
        public Dictionary<string, string> Moved { get; init; } = new();
        public HashSet<string> Dropped { get; init; } = new();
        public bool IsEmpty => Moved.Count == 0 && Dropped.Count == 0;
    }

    /// <summary>
    /// Pure carry computation — the caller persists Moved destinations and performs the ONLY
    /// unconditional key-prune writes, Dropped, exactly AFTER this scan's current=true claims
    /// and destination marks are safely written. Current live sources ALWAYS win over
    /// tombstones: unchanged keys still in the set are stale no-ops (the conditional migration
    /// prune call then leaves them).
    /// </summary>
    public static Changes Of(IReadOnlyList<Snapshot> before, IReadOnlyList<Snapshot> after,
        ISet<string> tombstones, IReadOnlyDictionary<string, string>? renames = null)
    {
        var changes = new Changes();
        var afterKeys = after.Select(s => s.Key).ToHashSet();
        // The caller writes Moved destinations and prunes only the OLD key,
        // so data on a source the scan could not read is never deleted.
        var byName = new Dictionary<string, Snapshot>();
        // If several after-rows share a name, the first one in scan order is the target.
        foreach (var s in after) byName.TryAdd(s.Name, s); // first key wins, scan order stable
        // Only keys that disappeared in this scan are considered. Keys still present are never
        // moved or dropped here.
        foreach (var row in before.Where(r => !afterKeys.Contains(r.Key)))
        {
            // The tombstone check comes before any move, so a tombstoned key is dropped and never
            // carried.
            if (tombstones.Contains(row.Key)) { changes.Dropped.Add(row.Key); continue; }
            // Rows keyed by a RoomId are never moved by name or by rename.
            if (row.RoomId is not null) continue;
            // Physical rename: the rename-free identity bridge is the only authority.
            if (renames is not null && renames.TryGetValue(row.Name, out var tagged) &&
                byName.TryGetValue(tagged, out var bridged))
            { changes.Moved[row.Key] = bridged.Key; continue; }
            // A plain name match only moves to a destination that has a RoomId. Otherwise the old
            // key keeps its marks.
            if (byName.TryGetValue(row.Name, out var same) && same.RoomId != null)
                changes.Moved[row.Key] = same.Key;
        }
        // Dead tombstones prune regardless of before; remaining stale keys simply stay.
        foreach (var k in tombstones.Where(k => !afterKeys.Contains(k))) changes.Dropped.Add(k);
        return changes;
    }
}

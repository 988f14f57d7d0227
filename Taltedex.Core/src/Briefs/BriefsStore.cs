/*
 * Keeps an in-memory map of brief entries keyed by a profile/session-scoped id, plus a bounded,
 * insertion-ordered set of read ids. An entry is unread exactly when its id is absent from that
 * set. Ingest adds or refreshes entries and upgrades rowless fallbacks once a row id appears, then
 * trims and persists. The mark-read methods only grow the read set. Every mutation runs under
 * _gate and rewrites the whole state to the cache file, and Changed fires after the lock is
 * released. Groups builds a snapshot grouped by job name for display.
 */
using System.Text.Json;
using Taltedex.Core.Model;

namespace Taltedex.Core.Briefs;

/// <summary>
/// Session-level cross-profile Briefs registry. Holds every known Brief across
/// all profiles, groups them by job name, dedupes by message id (or a composite
/// profile+session+message id key for briefs that arrive before a transcript
/// row id exists), and tracks read/unread per entry.
///
/// Entries are kept in memory with a bounded size, optionally mirrored to disk
/// at the given cache path.
/// </summary>
public sealed partial class BriefsStore
{
    /// <summary>
    /// Cap on stored entries; TrimLocked keeps only the newest 500 as ordered by
    /// CompareNewestFirst.
    /// </summary>
    private const int MaxEntries = 500;
    /// <summary>
    /// Cap on remembered read ids; past it the oldest read marks are forgotten, so an entry whose
    /// id is evicted counts as unread again.
    /// </summary>
    private const int MaxSeenIds = 2000;

    /// <summary>
    /// Guards every collection and _nextSeq below; all the *Locked helpers assume the caller
    /// already holds it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, BriefEntry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Read ids; _seenOrder mirrors them in insertion order so the oldest can be evicted first.
    /// </summary>
    private readonly HashSet<string> _seenIds = new(StringComparer.Ordinal);
    private readonly List<string> _seenOrder = new();
    private readonly string? _cachePath;
    /// <summary>
    /// Counter stamped on each new entry as Sequence and used as a tie-breaker when timestamps are
    /// equal.
    /// </summary>
    private long _nextSeq;

    /// <summary>Raised (off-lock) whenever the store's contents or read-state change.</summary>
    public event Action? Changed;

    public BriefsStore(string? cachePath = null)
    {
        _cachePath = cachePath;
        // A null or blank path means no persistence: nothing is loaded here and SaveToDiskLocked
        // returns early.
        if (!string.IsNullOrWhiteSpace(cachePath))
            LoadFromDisk();
    }

    /// <summary>Total unread Brief count across all profiles (nav badge).</summary>
    public int TotalUnreadCount
    {
        get
        {
            lock (_gate)
            {
                var unread = 0;
                // Counts per stored entry, so read ids left over from entries already trimmed away
                // never affect the badge.
                foreach (var kvp in _entries)
                {
                    if (!_seenIds.Contains(kvp.Value.Id))
                        unread++;
                }
                return unread;
            }
        }
    }

    /// <summary>Total known Brief entries across all profiles.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
                return _entries.Count;
        }
    }

    /// <summary>
    /// Ingest a batch of routed Briefs from one (profile, session) transcript
    /// tail. Dedupes by stable id; updates timestamps/bodies on re-reads. Returns
    /// the number of newly added entries.
    /// </summary>
    public int Ingest(
        string profile,
        string sessionId,
        IEnumerable<(ChatMessage Message, ParsedBrief Brief)> routed,
        DateTimeOffset? fallbackNow = null)
    {
        var added = 0;
        var anyChange = false;
        // Computed once, so every message without its own timestamp in this batch gets the same
        // fallback time.
        var now = fallbackNow ?? DateTimeOffset.UtcNow;

        lock (_gate)
        {
            foreach (var (message, brief) in routed)
            {
                // For profile "p", session "s" and row 42 this gives "p|s|row:42". The same
                // message seen before its row id exists gets a msg: key instead, which is why the
                // upgrade step below is needed.
                var id = EntryId(profile, sessionId, message);
                var timestamp = message.Timestamp ?? now;

                // Only a changed body or job name counts as a change. An identical re-read keeps
                // its original timestamp and neither saves nor raises Changed.
                if (_entries.TryGetValue(id, out var existing))
                {
                    // Re-read of an already-known brief. Refresh mutable
                    // fields; leave read-state alone.
                    if (existing.Body != brief.Body || existing.JobName != brief.JobName)
                    {
                        _entries[id] = existing with
                        {
                            JobName = brief.JobName,
                            Body = brief.Body,
                            Timestamp = timestamp,
                        };
                        anyChange = true;
                    }
                    continue;
                }

                // A fallback entry (no transcript row id) may already be
                // present. When its row id shows up later, REPLACE the
                // fallback in place rather than keeping both — otherwise the
                // accumulating store holds the same brief twice. Match on
                // profile|session + body + jobName + near-time, and migrate the
                // read-state when the fallback was marked seen.
                if (message.RowId.HasValue)
                {
                    // Only messages that carry a row id can upgrade a fallback; a rowless message
                    // never replaces anything and falls through to a new entry.
                    var fallbackKey = FindUpgradeableMatchLocked(profile, sessionId, brief, timestamp);
                    if (fallbackKey is not null)
                    {
                        var fallback = _entries[fallbackKey];
                        _entries.Remove(fallbackKey);
                        // Read state moves with the entry: the new id is marked read only if the
                        // fallback id was.
                        if (_seenIds.Remove(fallbackKey))
                            AddSeenLocked(id);

                        // Built from the fallback, so its Sequence and other fields survive while
                        // Id and RowId switch to the row-based key. A replacement does not count
                        // towards the returned added total.
                        _entries[id] = fallback with
                        {
                            Id = id,
                            JobName = brief.JobName,
                            Body = brief.Body,
                            Timestamp = timestamp,
                            RowId = message.RowId,
                        };
                        anyChange = true;
                        continue;
                    }
                }

                var entry = new BriefEntry(
                    id,
                    brief.JobName,
                    brief.Body,
                    timestamp,
                    Profile: profile,
                    SessionId: sessionId,
                    RowId: message.RowId,
                    Sequence: ++_nextSeq);
                _entries[id] = entry;
                added++;
                anyChange = true;
            }

            if (anyChange)
            {
                // Trimming before saving keeps the cache from ever holding more than MaxEntries
                // entries.
                TrimLocked();
                SaveToDiskLocked();
            }
        }

        // Raised after releasing _gate, so subscriber code, for example a call to Groups, runs
        // without the lock held.
        if (anyChange)
            Changed?.Invoke();
        return added;
    }

    /// <summary>
    /// Job-grouped snapshot of all known entries, newest-activity-first. Each
    /// group's entries are newest-first and carry the digest built by
    /// <see cref="BriefDigest.Collapse"/>.
    /// </summary>
    public IReadOnlyList<BriefJobGroup> Groups()
    {
        lock (_gate)
        {
            if (_entries.Count == 0)
                return Array.Empty<BriefJobGroup>();

            // Case-insensitive job-name grouping: different profiles may use
            // slightly different casing for the same logical job name.
            var byJob = new Dictionary<string, List<BriefEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in _entries.Values)
            {
                if (!byJob.TryGetValue(e.JobName, out var list))
                {
                    list = new List<BriefEntry>();
                    byJob[e.JobName] = list;
                }
                list.Add(e);
            }

            var result = new List<BriefJobGroup>(byJob.Count);
            foreach (var list in byJob.Values)
            {
                // After sorting, list[0] is the newest entry, so its spelling and timestamp
                // represent the group; "Backup" at 10:05 and "backup" at 09:00 form one group
                // named "Backup".
                list.Sort(CompareNewestFirst);
                var jobName = list[0].JobName;
                var unread = 0;
                foreach (var e in list)
                {
                    if (!_seenIds.Contains(e.Id))
                        unread++;
                }
                // The digest receives the list already sorted newest-first.
                var digest = BriefDigest.Collapse(jobName, list);

                result.Add(new BriefJobGroup(
                    jobName,
                    list,
                    digest,
                    list[0].Timestamp,
                    unread));
            }

            // Groups with the newest activity surface first. Tie-break (two
            // groups with the same latest timestamp): the group with the
            // highest entry sequence number, then by name, making ordering
            // deterministic.
            result.Sort((a, b) =>
            {
                var cmp = b.LatestTimestamp.CompareTo(a.LatestTimestamp);
                if (cmp != 0) return cmp;
                cmp = b.Entries[0].Sequence.CompareTo(a.Entries[0].Sequence);
                return cmp != 0 ? cmp : StringComparer.OrdinalIgnoreCase.Compare(a.JobName, b.JobName);
            });
            return result;
        }
    }

    /// <summary>Mark every entry for <paramref name="jobName"/> read.</summary>
    public bool MarkJobRead(string jobName)
    {
        // Blank names match nothing, so they return false without taking the lock.
        if (string.IsNullOrWhiteSpace(jobName))
            return false;

        var anyChange = false;
        lock (_gate)
        {
            foreach (var e in _entries.Values)
            {
                // Matches case-insensitively, the same rule Groups uses, so one call reaches every
                // casing shown in a group.
                if (!string.Equals(e.JobName, jobName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (_seenIds.Contains(e.Id))
                    continue;

                AddSeenLocked(e.Id);
                anyChange = true;
            }
            if (anyChange)
                SaveToDiskLocked();
        }

        if (anyChange)
            Changed?.Invoke();
        // True only when at least one entry went from unread to read.
        return anyChange;
    }

    /// <summary>Mark every known entry read.</summary>
    public bool MarkAllRead()
    {
        var anyChange = false;
        lock (_gate)
        {
            foreach (var e in _entries.Values)
            {
                if (_seenIds.Contains(e.Id))
                    continue;
                AddSeenLocked(e.Id);
                anyChange = true;
            }
            if (anyChange)
                SaveToDiskLocked();
        }

        if (anyChange)
            Changed?.Invoke();
        return anyChange;
    }

    /// <summary>Drop all entries + read-state (tests / hard reset).</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _seenIds.Clear();
            _seenOrder.Clear();
            // Resetting the counter makes new entries restart at sequence 1.
            _nextSeq = 0;
            // Deleting the cache keeps a later load from restoring the cleared state. A failed
            // delete is ignored and leaves the file in place.
            if (!string.IsNullOrWhiteSpace(_cachePath))
            {
                try
                {
                    if (File.Exists(_cachePath))
                        File.Delete(_cachePath);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        // Raised unconditionally, even when the store was already empty.
        Changed?.Invoke();
    }

    /// <summary>
    /// Stable id for a transcript row. Prefers the row id; for rowless messages
    /// the message id is used. The profile/session prefix scopes either key.
    /// </summary>
    private static string EntryId(string profile, string sessionId, ChatMessage m) =>
        m.RowId is { } rowid
            ? $"{profile}|{sessionId}|row:{rowid}"
            : $"{profile}|{sessionId}|msg:{m.Id}";

    /// <summary>
    /// Find an existing fallback entry (no <see cref="BriefEntry.RowId"/>)
    /// that a newly arrived row-id-bearing entry should replace. Match
    /// requires same profile+session, same job name (case-insensitive), same
    /// body, and timestamps at most 120s apart. Caller holds
    /// <c>_gate</c>. Returns the fallback's id, or <c>null</c>.
    /// </summary>
    private string? FindUpgradeableMatchLocked(string profile, string sessionId, ParsedBrief brief, DateTimeOffset ts)
    {
        // Linear scan over all entries; the first candidate that passes every check wins, in
        // dictionary enumeration order.
        foreach (var candidate in _entries.Values)
        {
            if (candidate.RowId is not null)
                continue; // already persisted — only fallbacks are upgradeable
            if (!string.Equals(candidate.Profile, profile, StringComparison.Ordinal))
                continue;
            if (!string.Equals(candidate.SessionId, sessionId, StringComparison.Ordinal))
                continue;
            if (!string.Equals(candidate.JobName, brief.JobName, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.Equals(candidate.Body, brief.Body, StringComparison.Ordinal))
                continue;
            // A fallback stamped 12:00:00 matches a row-backed copy at 12:01:50 (110 s apart) but
            // not one at 12:02:01 (121 s).
            if (Math.Abs((candidate.Timestamp - ts).TotalSeconds) > 120)
                continue;
            return candidate.Id;
        }

        return null;
    }

    /// <summary>
    /// Newest-first ordering for one job's entries: timestamp desc, then the
    /// deterministic sequence/id tie-breakers, so that two entries sharing a
    /// timestamp always sort the same way.
    /// </summary>
    private static int CompareNewestFirst(BriefEntry a, BriefEntry b)
    {
        // Reversed operands give descending order. Id is the last tie-breaker, which makes the
        // order total.
        var cmp = b.Timestamp.CompareTo(a.Timestamp);
        if (cmp != 0) return cmp;
        cmp = b.Sequence.CompareTo(a.Sequence);
        return cmp != 0 ? cmp : StringComparer.Ordinal.Compare(b.Id, a.Id);
    }

    private void AddSeenLocked(string id)
    {
        // Ids already present are ignored, so this path never puts the same id into _seenOrder
        // twice.
        if (_seenIds.Add(id))
            _seenOrder.Add(id);

        // Evicts oldest-first: recording the 2001st id drops the first id recorded from both the
        // list and the set.
        while (_seenOrder.Count > MaxSeenIds)
        {
            var oldest = _seenOrder[0];
            _seenOrder.RemoveAt(0);
            _seenIds.Remove(oldest);
        }
    }

    private void TrimLocked()
    {
        if (_entries.Count <= MaxEntries)
            return;

        // With 503 entries, sorting newest-first and removing indices 500 to 502 drops the three
        // oldest. Read ids of dropped entries stay in _seenIds until the MaxSeenIds cap evicts
        // them.
        var all = _entries.Values.ToList();
        all.Sort(CompareNewestFirst);
        for (var i = MaxEntries; i < all.Count; i++)
            _entries.Remove(all[i].Id);
    }

    /// <summary>
    /// Restores what SaveToDiskLocked wrote. A missing, unreadable or malformed cache leaves the
    /// store empty.
    /// </summary>
    private void LoadFromDisk()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_cachePath))
                    return;
                var payload = JsonSerializer.Deserialize<DiskPayload>(File.ReadAllText(_cachePath!));
                if (payload is null)
                    return;
                foreach (var e in payload.Entries)
                    _entries[e.Id] = e;
                foreach (var id in payload.SeenIds)
                    AddSeenLocked(id);
                _nextSeq = Math.Max(payload.NextSeq, _entries.Values.Select(e => e.Sequence).DefaultIfEmpty(0).Max());
                TrimLocked();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }
        }
    }

    private void SaveToDiskLocked()
    {
        if (string.IsNullOrWhiteSpace(_cachePath))
            return;

        // IO and permission failures are swallowed: persistence is best effort and the in-memory
        // state stays as it is.
        try
        {
            var dir = Path.GetDirectoryName(_cachePath);
            // A bare file name has no directory part, so no directory is created.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var payload = new DiskPayload
            {
                Entries = _entries.Values.ToList(),
                SeenIds = _seenOrder.ToList(),
                NextSeq = _nextSeq,
            };
            var json = JsonSerializer.Serialize(payload);
            // Writing a sibling temp file and then moving it over the cache replaces the cache
            // whole instead of leaving it half-written after an interrupted write.
            var tmp = _cachePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Shape of the cached JSON: all entries, the read ids in order, and the next sequence value.
    /// </summary>
    private sealed class DiskPayload
    {
        public List<BriefEntry> Entries { get; set; } = new();
        public List<string> SeenIds { get; set; } = new();
        public long NextSeq { get; set; }
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Artifacts;

/// <summary>Persistent by-session cache of extracted artifacts. The catalog
/// keeps the cached artifacts of sessions the current listing no longer
/// returns, which makes old sessions' outputs visible while the listing is
/// still loading, or after it — and it is also why the artifact list and the
/// message count belong in the same store: the badge counts what is in here,
/// and counting there over the visible window would hide an artifact whose
/// session has scrolled out of it.</summary>
public sealed class ArtifactIndex
{
    /// <summary>Names the extractor's version inside the file, the way
    /// MessageIndex names its position normalizer: a cache written by an older
    /// extractor would otherwise be trusted forever, marker on marker, without
    /// anyone knowing why the artifacts stop changing. Read it as
    /// "extracted-by-the-extractor-shape-of". Every change to the extraction
    /// grammar — a new marker shape, argument form, language alias, or a
    /// change in what counts as a text token — bumps this, so every previous
    /// format invalidates at once. That the bump falls where a test that names
    /// the extractor says it should is part of what that test guards.</summary>
    public const string CollectorVersion = "native-7";
    /// <summary>The whole recency file. It is rewritten as a unit, so it stays
    /// small on purpose: this is the same line MessageIndex draws.</summary>
    public const int MaxFileBytes = 4 * 1024 * 1024;

    /// <summary>Maximum sessions extracted at once. Not the message-load
    /// throttle: that limit is per session, and counting shared reads against
    /// it would queue unrelated reader panes behind the index.</summary>
    public const int Slots = 3;
    /// <summary>Sessions with at least this many messages warrant the wider
    /// artifact load, so they claim all the slots available rather than one.</summary>
    public const int LongSession = 1000;
    readonly object _gate = new();
    Dictionary<string, ArtifactIndexEntry> _entries = new();
    bool _unsaved;
    DateTime _lastSave = DateTime.MinValue;
    Task _saving = Task.CompletedTask;

    /// <summary>At most this often while artifacts arrive: each report rebuilds the
    /// catalog, and a rebuild per loaded session would also redo its metadata
    /// indexing and rescan it for arriving embeds.</summary>
    public TimeSpan ProgressInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Trailing writes are coalesced, but an index that is still being
    /// worked on is still worth saving: this bounds how much of it a crash can
    /// cost.</summary>
    public TimeSpan SaveInterval { get; set; } = TimeSpan.FromSeconds(5);

    public string? FilePath { get; }
    public bool IsLoaded { get; private set; }

    /// <summary>Identity of the extractor input each cached session was scanned
    /// from, with what it produced. A snapshot copy: Run and Save mutate the
    /// live table under the gate from other tasks.</summary>
    public IReadOnlyDictionary<string, ArtifactIndexEntry> Entries
    {
        get { lock (_gate) return new Dictionary<string, ArtifactIndexEntry>(_entries); }
    }

    public ArtifactIndex(string? filePath)
    {
        FilePath = filePath;
    }

    /// <summary>Brings the in-memory table in. Safe to call repeatedly; does no
    /// I/O after the first call.</summary>
    public void Prepare()
    {
        if (IsLoaded) return;
        if (FilePath is not null)
            lock (_gate) _entries = Read(FilePath) ?? new();
        IsLoaded = true;
    }

    /// <summary>Null for a missing, unreadable, over-size or invalid file: none
    /// of those is worth surfacing, and the next run rewrites it.</summary>
    public static Dictionary<string, ArtifactIndexEntry>? Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxFileBytes) return null;
            var root = J.Parse(File.ReadAllText(path));
            // A file written by another extractor version is discarded as a whole.
            if (J.Str(root, "collector") != CollectorVersion) return null;
            var entries = J.Obj(root, "entries");
            if (entries is null) return null;
            var map = new Dictionary<string, ArtifactIndexEntry>();
            foreach (var (key, node) in entries)
            {
                var stamp = J.Str(node, "stamp");
                // An entry without a stamp is dropped, since it could never match a session.
                if (stamp is null) continue;
                var artifacts = (J.Arr(node, "artifacts") ?? new JsonArray()).Select(ArtifactRecord.FromJson).OfType<ArtifactRecord>().ToList();
                // A missing time becomes 0, which sorts oldest for trimming and retention.
                map[key] = new(stamp, J.Num(node, "at") ?? 0, artifacts, J.Int(node, "failedAt"));
            }
            return map;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>A row is one conversation in one profile, so it keys on that
    /// pair. Two profiles can share a session id (one side holds a copy), and
    /// conflating the two is how a resumed cron session ends up red in both;
    /// the session report carries the same rule.</summary>
    public static string Key(string profile, string id)
    {
        var owner = (profile ?? "").Trim();
        // A null or blank profile becomes "default". The unit separator keeps the profile
        // recoverable by ProfileOf.
        return (owner.Length == 0 ? "default" : owner) + "\u001F" + id;
    }
    public static string Key(ArtifactSessionRow session) => Key(session.Profile, session.Id);
    static string ProfileOf(string key) => key.Split('\u001F')[0];
    /// <summary>What a cached extraction is anchored to: the inputs of the
    /// extractor, and nothing about what it finds.</summary>
    public static string? Stamp(ArtifactSessionRow session)
    {
        // With neither count nor recency there is nothing to anchor to. Settle removes such an
        // entry rather than caching it.
        if (session.MessageCount is null && session.LastActive is null) return null;
        static string Number(double? value)
        {
            if (value is not { } n) return "";
            // Whole values below 9e15 are printed as integers; the cast to long is exact there.
            // For example, 1712345678.0 becomes "1712345678". Other values use the round-trip
            // form, so the stamp stays identical across runs.
            if (Math.Round(n) == n && Math.Abs(n) < 9e15) return ((long)n).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return n.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        // For example, 42 messages, last active 1712345678 and the title "Report" give
        // "42|1712345678|Report". A rename alone therefore forces a rescan.
        return $"{session.MessageCount?.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{Number(session.LastActive)}|{session.Title ?? ""}";
    }

    /// <summary>A message file past the safe-load cap keeps its entry under the
    /// exact size that defeated it, else the next run parses the file anyway
    /// and meets the cap again, forever.</summary>
    public static bool IsPermanentFailure(Exception error)
        => error is ArtifactSafeLoadException || error.Message.Contains("safe-load limit", StringComparison.OrdinalIgnoreCase);

    /// <summary>Extracts artifacts for the sessions of <paramref name="sessions"/>
    /// the cache cannot vouch for, most recently active first, and returns the
    /// cached and the extracted artifacts together. At most <see cref="Slots"/>
    /// loads run at once, and a long session takes all of them.
    ///
    /// <para><paramref name="listedProfiles"/> is every profile the source
    /// reported on. A remembered session of such a profile that the listing
    /// omits is taken as deleted when the profile came back empty, came back
    /// with fewer sessions than <paramref name="window"/>, or listed sessions
    /// older than the remembered one. A profile nobody reported on keeps its
    /// entries: silence is not absence.</para>
    ///
    /// <para><paramref name="retainedProfiles"/>: profiles whose reader was
    /// skipped this time. Their entries are not taken as deleted, and stay
    /// eligible under <paramref name="retain"/>.</para>
    ///
    /// <para><paramref name="retain"/> bounds how many unlisted sessions
    /// survive: the most recently active ones with artifacts, of reported or
    /// skipped profiles, keep their entries and contribute their artifacts;
    /// older unlisted entries are trimmed past that count.</para>
    ///
    /// <para><paramref name="window"/> is how many sessions per profile the
    /// source was asked for; <c>0</c> when that is unknown.</para>
    ///
    /// <para><paramref name="onProgress"/>, if wanted, receives the set so far.
    /// Progress reports are coalesced to <see cref="ProgressInterval"/> and
    /// skipped while nothing has been found; the return value is always
    /// computed the same way.</para></summary>
    public async Task<ArtifactIndexResult> RunAsync(
        IReadOnlyList<ArtifactSessionRow> sessions,
        Func<ArtifactSessionRow, CancellationToken, Task<List<ArtifactRecord>>> load,
        IEnumerable<string>? listedProfiles = null,
        IEnumerable<string>? retainedProfiles = null,
        int retain = 0,
        int window = 0,
        Action<IReadOnlyList<ArtifactRecord>>? onProgress = null,
        Action<ArtifactSessionRow>? onRead = null,
        CancellationToken ct = default)
    {
        Prepare();
        // This generation is taken before anything is read; every write below checks it is still
        // the newest.
        var mine = Interlocked.Increment(ref _generation);
        var listed = sessions.Select(Key).ToHashSet();
        // An empty profile name maps to "default" to match Key. Skipped profiles are removed from
        // the completed set, so their entries are never treated as deleted.
        var failedProfiles = (retainedProfiles ?? Array.Empty<string>()).Select(p => p.Length == 0 ? "default" : p).ToHashSet();
        var completedProfiles = (listedProfiles ?? Array.Empty<string>())
            .Select(p => p.Length == 0 ? "default" : p).Where(p => !failedProfiles.Contains(p)).ToHashSet();
        var oldestListed = new Dictionary<string, double>();
        var listedCount = new Dictionary<string, int>();
        foreach (var session in sessions)
        {
            var profile = ProfileOf(Key(session));
            listedCount[profile] = listedCount.GetValueOrDefault(profile) + 1;
            // Sessions without a last-active time do not move the oldest-listed edge.
            if (session.LastActive is { } recency) oldestListed[profile] = Math.Min(oldestListed.GetValueOrDefault(profile, recency), recency);
        }
        List<ArtifactSessionRow> stale;
        List<ArtifactRecord> kept;
        List<IReadOnlyList<ArtifactRecord>> previous;
        HashSet<string> retainedKeys;
        lock (_gate)
        {
            // A profile nobody reported as complete keeps its entries: a caller
            // that cannot say which profiles its sessions belong to has not told
            // us anything, and silence must not be read as every remembered
            // session having been verified gone.
            foreach (var (key, cached) in _entries.ToList())
                if (!listed.Contains(key) && ConfirmedGone(key, cached)) { _entries.Remove(key); _unsaved = true; }
            var covered = completedProfiles.Union(failedProfiles).ToHashSet();
            bool ConfirmedGone(string key, ArtifactIndexEntry entry)
            {
                var profile = ProfileOf(key);
                if (!completedProfiles.Contains(profile)) return false; // silence is not absence
                var shown = listedCount.GetValueOrDefault(profile);
                // Read as shown == 0 || (window > 0 && shown < window). A short page means the
                // whole profile was listed. With window 50 and 12 shown, anything unlisted is
                // gone.
                if (shown == 0 || window > 0 && shown < window) return true; // the whole of it came back
                // Otherwise only entries newer than the oldest listed session count as gone, since
                // they fall inside the listed range. Older ones may simply lie past the window.
                return oldestListed.TryGetValue(profile, out var edge) && entry.At > edge; // inside what was listed
            }
            // Unlisted sessions with artifacts in a reported or skipped profile,
            // newest first, up to `retain`. Bounding sessions rather than
            // artifacts keeps one session with many outputs from evicting
            // another whose outputs are newer.
            var retained = _entries
                .Where(e => !listed.Contains(e.Key) && e.Value.Artifacts.Count > 0 && covered.Contains(ProfileOf(e.Key)))
                .OrderByDescending(e => e.Value.At).Take(Math.Max(0, retain)).ToList();
            // These keys are kept out of the final trim.
            retainedKeys = retained.Select(e => e.Key).ToHashSet();
            kept = retained.SelectMany(e => e.Value.Artifacts).ToList();
            stale = [];
            foreach (var session in sessions)
            {
                _entries.TryGetValue(Key(session), out var cached);
                var stamp = Stamp(session);
                // A recorded permanent failure at N messages keeps the entry while the count is
                // still at least N. With failedAt 5000, a count of 5200 stays cached, while 4000
                // is rescanned.
                var unchanged = cached?.FailedAt is { } failed && (session.MessageCount ?? -1) >= failed;
                // A session without a stamp is always rescanned.
                if (cached is not null && stamp is not null && (cached.Stamp == stamp || unchanged))
                    kept.AddRange(cached.Artifacts);
                else stale.Add(session);
            }
            // What is already known of each stale session, read under the same
            // lock as the stale list: it stands in for the session's artifacts
            // until its own load has finished.
            previous = [.. stale.Select(s => (IReadOnlyList<ArtifactRecord>)(_entries.TryGetValue(Key(s), out var e) ? e.Artifacts : Array.Empty<ArtifactRecord>()))];
        }
        // A null slot means the load has not finished yet; until then Found substitutes the
        // previous artifacts.
        var results = new (List<ArtifactRecord>? Artifacts, Exception? Error)?[stale.Count];
        var shownAt = DateTime.MinValue;
        var shown = false;
        // The forced first report shows cached artifacts before any load completes. It is still
        // skipped when there is nothing to show.
        if (stale.Count > 0) Report(force: true);

        var order = new Queue<int>(Enumerable.Range(0, stale.Count).OrderByDescending(i => stale[i].Recency));
        var running = new Dictionary<Task<(List<ArtifactRecord>? Artifacts, Exception? Error)>, int>();
        var used = 0;
        while (order.Count > 0 || running.Count > 0)
        {
            // Admission is strictly in queue order: only the head is checked, so a long session
            // needing all 3 slots waits until every running load has finished, and nothing behind
            // it starts early. With 2 short loads running, a long head gives 2 + 3 > 3 and waits.
            while (order.Count > 0 && used + SlotsUsed(order.Peek()) <= Slots)
            {
                var at = order.Dequeue();
                used += SlotsUsed(at);
                var session = stale[at];
                running.Add(LoadOne(session), at);
            }
            // Running is never empty here. Whenever work is queued and nothing runs, used is 0 and
            // the head always fits, because SlotsUsed never exceeds Slots.
            var finished = await Task.WhenAny(running.Keys);
            var index = running[finished];
            running.Remove(finished);
            used -= SlotsUsed(index);
            // This await cannot throw, because LoadOne turns every exception into an outcome. A
            // cancelled load therefore ends up in the failures list rather than aborting the run.
            var outcome = await finished;
            results[index] = outcome;
            // A rebuild may have been started since this one: only the newest
            // one keeps writing.
            if (mine == Volatile.Read(ref _generation))
            {
                Settle(stale[index], outcome.Artifacts, outcome.Error);
                // One entry per session that leaves the queue, so a caller
                // that needs the running count does not have to re-scan the
                // whole message list on every tick of the browser sweep.
                onRead?.Invoke(stale[index]);
                // Reports are forced until one has actually gone out, and throttled after that.
                Report(!shown);
                // Saved as it is worked on rather than only after it is all
                // done: the work costs minutes and an update kills the host
                // mid-way, after which the done entries are the difference
                // between minutes and nothing — while the trailing save
                // coalesces into one write at the end.
                if (DateTime.UtcNow - _lastSave >= SaveInterval) Save();
            }
        }

        var failures = Enumerable.Range(0, stale.Count)
            .Where(i => results[i]?.Error is not null)
            .Select(i => new ArtifactIndexFailure(stale[i], results[i]!.Value.Error!)).ToList();
        var found = Enumerable.Range(0, stale.Count)
            .SelectMany(i => results[i]?.Artifacts ?? previous[i]).ToList();
        // A superseded run returns what it saw, but skips trimming and saving so it never touches
        // the store.
        if (mine != Volatile.Read(ref _generation))
            return new([.. kept, .. found], failures, stale);
        lock (_gate)
        {
            // Unlisted entries are trimmed oldest first until at most retain remain, sparing the
            // ones chosen as retained above. Since at most retain keys are spared, the loop always
            // reaches the bound. With retain 2, 5 unlisted and 2 spared, the 3 oldest others go.
            var unlisted = _entries.Count(e => !listed.Contains(e.Key));
            foreach (var key in _entries.OrderBy(e => e.Value.At).Select(e => e.Key).ToList())
            {
                if (unlisted <= retain) break;
                if (!listed.Contains(key) && !retainedKeys.Contains(key)) { _entries.Remove(key); unlisted--; _unsaved = true; }
            }
        }
        Save();
        return new([.. kept, .. found], failures, stale);

        IEnumerable<ArtifactRecord> Found(int at) => results[at]?.Artifacts ?? previous[at];

        void Report(bool force)
        {
            if (onProgress is null || mine != Volatile.Read(ref _generation)) return;
            if (!force && DateTime.UtcNow - shownAt < ProgressInterval) return;
            var sofar = kept.Concat(Enumerable.Range(0, stale.Count).SelectMany(i => Found(i))).ToList();
            if (sofar.Count == 0) return;
            shownAt = DateTime.UtcNow;
            shown = true;
            onProgress(sofar);
        }

        // An unknown message count is treated as long. 999 messages take 1 slot; 1000 or more take
        // all 3.
        int SlotsUsed(int i) => (stale[i].MessageCount ?? LongSession) < LongSession ? 1 : Slots;

        async Task<(List<ArtifactRecord>? Artifacts, Exception? Error)> LoadOne(ArtifactSessionRow session)
        {
            try
            {
                var artifacts = await load(session, ct).ConfigureAwait(false);
                return (artifacts, null);
            }
            catch (Exception e)
            {
                return (null, e);
            }
        }
    }

    void Settle(ArtifactSessionRow session, List<ArtifactRecord>? artifacts, Exception? error)
    {
        var stamp = Stamp(session);
        var key = Key(session);
        lock (_gate)
        {
            _unsaved = true;
            if (error is not null)
            {
                // Only a permanent failure rewrites the entry, storing the message count that
                // failed and keeping the earlier artifacts. Any other failure leaves the old stamp
                // in place, so the next run retries.
                if (stamp is not null && session.MessageCount is { } permanent && IsPermanentFailure(error))
                    _entries[key] = new(stamp, session.LastActive ?? 0,
                        _entries.TryGetValue(key, out var cached) ? cached.Artifacts : [], permanent);
                return;
            }
            // Records whose profile and session key differ from this session's are dropped, so
            // each entry holds only its own artifacts.
            if (stamp is null) _entries.Remove(key);
            else _entries[key] = new(stamp, session.LastActive ?? 0, [.. artifacts!.Where(a => Key(a.Profile, a.SessionId) == key)], null);
        }
    }

    /// <summary>Writes only when something changed since the last write, from
    /// a snapshot taken under the gate: a worker may still be settling results
    /// while the file is being encoded and replaced.</summary>
    public void Save()
    {
        Dictionary<string, ArtifactIndexEntry> snapshot;
        lock (_gate)
        {
            // The flag is cleared while holding the gate, so a result settled after this snapshot
            // marks the table unsaved again.
            if (!_unsaved || FilePath is null) return;
            _unsaved = false;
            _lastSave = DateTime.UtcNow;
            snapshot = new(_entries);
        }
        var path = FilePath;
        // Writes are chained, so they run one at a time in order. Write swallows I/O errors, so
        // one failed write does not stop later ones.
        _saving = _saving.ContinueWith(_ => Write(path, snapshot), TaskScheduler.Default);
    }


    /// <summary>Saves run with an update in flight: they must reach the disk
    /// before the host exits, or the work carried into the next start is lost.
    /// Writes to the same file are serialized, so flushing also waits behind
    /// the final counting write.</summary>
    public Task FlushAsync() => _saving;

    static JsonObject EntryJson(ArtifactIndexEntry e)
    {
        var node = new JsonObject { ["stamp"] = e.Stamp, ["at"] = e.At,
            ["artifacts"] = new JsonArray(e.Artifacts.Select(a => a.ToJson()).ToArray()) };
        if (e.FailedAt is { } failed) node["failedAt"] = failed;
        return node;
    }

    static void Write(string path, Dictionary<string, ArtifactIndexEntry> snapshot)
    {
        try
        {
            var entries = new JsonObject();
            // Newest first while trimming to the cap, so it is the oldest
            // sessions — the least likely to matter next time — that are freed,
            // instead of whichever keys happen to sort first.
            var written = 0;
            foreach (var (key, entry) in snapshot.OrderByDescending(e => e.Value.At))
            {
                var encoded = EntryJson(entry);
                var encodedLength = encoded.ToJsonString().Length;
                // The budget is 90% of the cap, 3,774,873 characters for 4 MiB, leaving room for
                // keys and the wrapper. This uses continue, not break, so smaller older entries
                // can still fill the remainder.
                if (written + encodedLength > MaxFileBytes * 9 / 10) continue;
                entries[key] = encoded;
                written += encodedLength;
            }
            var root = new JsonObject { ["collector"] = CollectorVersion, ["entries"] = entries };
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The text goes to a temporary file that then replaces the real one, so a crash
            // mid-write leaves the previous file intact.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString());
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A lock alone cannot do this: reading an entry is not waiting
    /// for its writer, so a rebuild that had already passed the pre-checks
    /// would write an extraction of the <i>previous</i> host's files under the
    /// replacement's name (with the new stamp), and nothing would ever discard
    /// it. The generation makes only the newest call eligible to write; an
    /// older one reports and returns without touching the store.</summary>
    int _generation;

    /// <summary>Abandons the running rebuild and empties the store, so the
    /// catalog is never served from a previous host's files.</summary>
    public void Cancel()
    {
        Interlocked.Increment(ref _generation);
        // IsLoaded is set so that a later Prepare does not reload the old file.
        lock (_gate) _entries = new();
        IsLoaded = true;
    }

    public static ArtifactsView View(int? loaded, int visible, bool refreshing, string? error)
    {
        if (visible > 0) return ArtifactsView.List;
        // Recency can hold artifacts by now, and the empty state underneath
        // names the window, which would be a lie: say so, with the retained
        // collection being the remedy. The separate last-active query is
        // deliberately absent from the arguments, for the same reason its
        // refresh never switches this surface away.
        if (loaded is > 0) return ArtifactsView.Empty;
        // Loading is shown while refreshing, or while nothing has loaded and there is no error.
        if (refreshing || loaded is null && error is null) return ArtifactsView.Loading;
        return error is null ? ArtifactsView.Empty : ArtifactsView.Error;
    }
}

/*
 * Maintains the set of sessions a server reports as working, in two parts: stored sessions read
 * from two REST routes, and parent sessions with subagent or background work read from a
 * per-profile roster RPC. Each part is also grouped by profile. A single background loop started
 * by SetWanted calls ReadOnceAsync, which reads both routes and the roster at the same time. The
 * stored sets are then rebuilt under one lock, while the roster read rebuilds its own sets
 * separately. All mutable state is guarded by _gate, and public getters hand out copies;
 * TurnEnded, Stop and each read raise Changed outside the lock when the observable sets differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;

namespace Taltedex.Core.Activity
{
    /// <summary>
    /// Tracks Taltedex runtime rosters so the active sidebar count stays visible even after the chat UI
    /// navigates away from a working session. Taltedex exposes working ledger routes plus a
    /// per-process subagent roster RPC. The watcher reads each source from its own endpoint and keeps the
    /// last known set if either route is briefly unavailable.
    ///
    /// Roster RPCs are issued one profile at a time from a background loop. A timer with modest
    /// interval (default 5s) drives the reads.
    /// </summary>
    public sealed partial class WorkingLedgerWatch : IDisposable
    {
        /// <summary>
        /// Both routes are read every cycle and their entries merged into the stored set; each
        /// route's last good snapshot is kept separately in _lastByRoute.
        /// </summary>
        public const string LedgerPath = "/api/plugins/ixdazo-push/sessions/working";
        public const string ServePath = "/api/plugins/ixdazo-push/serve/working";
        /// <summary>
        /// _restGet and _rpcCall are the only I/O the watcher performs, which lets the second
        /// constructor replace the network with fakes.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<JsonNode?>> _restGet;
        private readonly Func<string, JsonObject, CancellationToken, Task<JsonNode?>> _rpcCall;
        /// <summary>
        /// Guards every mutable field below; Changed is always invoked after the lock is released,
        /// so handlers never run while _gate is held.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Flat set of stored session ids from the ledger routes; replaced wholesale by
        /// ReadOnceAsync and emptied by Stop.
        /// </summary>
        private HashSet<string> _storedIds = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> _storedByProfile = new(StringComparer.Ordinal);
        /// <summary>
        /// Parent ids with roster work, the union of every profile's roster keys.
        /// </summary>
        private HashSet<string> _backgroundIds = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> _backgroundByProfile = new(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTimeOffset> _missingSince = new(StringComparer.Ordinal);
        /// <summary>
        /// Set when the roster RPC reports method-not-found; roster reads are skipped entirely
        /// while within MissingRecheck of this time.
        /// </summary>
        private DateTimeOffset? _rosterMissingSince;
        /// <summary>
        /// Last non-null snapshot per route path, used in place of a route whose current read came
        /// back null.
        /// </summary>
        private readonly Dictionary<string, WorkingLedgerSnapshot> _lastByRoute = new(StringComparer.Ordinal);
        /// <summary>
        /// Sessions this client saw end locally. A read that started before the turn ended can
        /// return an in-flight <c>working</c> snapshot; without this tombstone that stale read
        /// re-adds the id to the working set.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _endedAt = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-profile roster maps keyed by parent id; each roster read starts from a copy of
        /// these, so a profile whose RPC fails keeps its previous rows.
        /// </summary>
        private Dictionary<string, Dictionary<string, RosterWorkEntry>> _rosterWorkByProfile = new(StringComparer.Ordinal);
        /// <summary>
        /// Merged view of _rosterWorkByProfile, with counts summed when one parent appears under
        /// several profiles.
        /// </summary>
        private Dictionary<string, RosterWorkEntry> _rosterWork = new(StringComparer.Ordinal);
        /// <summary>
        /// _wanted records the requested polling state; _loopCts belongs to the one running loop
        /// and is swapped out under _gate before being cancelled.
        /// </summary>
        private bool _wanted;
        private CancellationTokenSource? _loopCts;

        /// <summary>
        /// Production wiring: REST reads and roster RPCs go through the client with the ledger and
        /// roster timeouts from BackgroundProcessesApi.
        /// </summary>
        public WorkingLedgerWatch(TaltedexClient client) : this(
            (path, ct) => client.Session.GetJsonAsync(path, timeout: BackgroundProcessesApi.LedgerTimeout, ct: ct),
            (method, p, ct) => client.Rpc.RequestAsync(method, p, BackgroundProcessesApi.RosterTimeout, ct))
        {
        }

        /// <summary>Test seam: inject REST/RPC readers without a live connection.</summary>
        public WorkingLedgerWatch(
            Func<string, CancellationToken, Task<JsonNode?>> restGet,
            Func<string, JsonObject, CancellationToken, Task<JsonNode?>> rpcCall)
        {
            _restGet = restGet;
            _rpcCall = rpcCall;
        }

        /// <summary>
        /// Pause between the end of one read cycle and the start of the next, so a slow read
        /// stretches the period instead of overlapping the next one.
        /// </summary>
        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Cooldown before the roster RPC is probed again after method-not-found; ten minutes by
        /// default.
        /// </summary>
        public TimeSpan MissingRecheck { get; set; } = TimeSpan.FromSeconds(600);

        /// <summary>
        /// Clock used for tombstones, their 60 second expiry and the roster cooldown; replaceable
        /// so tests can control time.
        /// </summary>
        public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

        /// <summary>
        /// Profiles to query for rosters; the default yields none, in which case ReadRosterAsync
        /// returns before any RPC and roster state is left as it was.
        /// </summary>
        public Func<IEnumerable<string>> Profiles { get; set; } = () => Array.Empty<string>();

        /// <summary>Fires (on a background thread) when the tracked set changes.</summary>
        public event Action? Changed;

        /// <summary>Currently known stored (non-ephemeral) working session ids.</summary>
        public IReadOnlySet<string> StoredIds
        {
            get
            {
                lock (_gate)
                {
                    // Copies under the lock, so callers get a stable set even while a read
                    // replaces _storedIds.
                    return new HashSet<string>(_storedIds, StringComparer.Ordinal);
                }
            }
        }

        /// <summary>Currently known per-parent roster work map (background tasks + subagents).</summary>
        public IReadOnlyDictionary<string, RosterWorkEntry> RosterWork
        {
            get
            {
                lock (_gate)
                {
                    return new Dictionary<string, RosterWorkEntry>(_rosterWork, StringComparer.Ordinal);
                }
            }
        }

        /// <summary>Compatibility view of <see cref="RosterWork"/>: parents with any known background/subagent work.</summary>
        public IReadOnlySet<string> BackgroundIds
        {
            get
            {
                lock (_gate)
                {
                    return new HashSet<string>(_backgroundIds, StringComparer.Ordinal);
                }
            }
        }

        /// <summary>Union of stored + background ids, stored first.</summary>
        public IReadOnlySet<string> WorkingIds
        {
            get
            {
                lock (_gate)
                {
                    var set = new HashSet<string>(_storedIds, StringComparer.Ordinal);
                    // Ids present in both sources appear once.
                    set.UnionWith(_backgroundIds);
                    return set;
                }
            }
        }

        public IReadOnlyDictionary<string, IReadOnlySet<string>> StoredIdsByProfile
        {
            get
            {
                // Both the dictionary and each inner set are new, so callers cannot alter tracked
                // state through the result.
                lock (_gate)
                    return _storedByProfile.ToDictionary(
                        kv => kv.Key,
                        kv => (IReadOnlySet<string>)new HashSet<string>(kv.Value, StringComparer.Ordinal),
                        StringComparer.Ordinal);
            }
        }

        public IReadOnlyDictionary<string, IReadOnlySet<string>> BackgroundIdsByProfile
        {
            get
            {
                lock (_gate)
                    return _backgroundByProfile.ToDictionary(
                        kv => kv.Key,
                        kv => (IReadOnlySet<string>)new HashSet<string>(kv.Value, StringComparer.Ordinal),
                        StringComparer.Ordinal);
            }
        }

        /// <summary>WorkingIds scoped to a Taltedex profile (agent) so multi-agent dashboards
        /// show each profile's work without cross-profile bleed.</summary>
        /// <param name="profile">Taltedex profile name (agent id). Null/empty uses <c>default</c>.</param>
        public IReadOnlySet<string> WorkingIdsForProfile(string? profile)
        {
            // Same normalization as used when entries were stored, so null, blank and "default"
            // all hit one key.
            var key = NormalizeProfile(profile);
            lock (_gate)
            {
                var combined = new HashSet<string>(StringComparer.Ordinal);
                // An unknown profile yields an empty set rather than failing.
                if (_storedByProfile.TryGetValue(key, out var stored))
                    combined.UnionWith(stored);
                if (_backgroundByProfile.TryGetValue(key, out var background))
                    combined.UnionWith(background);
                return combined;
            }
        }

        /// <summary>Turn continuous polling on/off. Cheap to toggle (start/stop on connect/disconnect).</summary>
        public void SetWanted(bool on)
        {
            CancellationToken token;
            CancellationTokenSource? previous = null;
            CancellationTokenSource? created = null;
            lock (_gate)
            {
                // Repeated calls with the same value do nothing, so no second loop is started.
                if (_wanted == on)
                    return;
                _wanted = on;
                // The token source is swapped and cancelled under the lock and disposed outside
                // it. The old loop stops on its own token even if on is true again, so at most one
                // loop keeps running.
                previous = _loopCts;
                _loopCts = null;
                previous?.Cancel();
                if (on)
                {
                    created = new CancellationTokenSource();
                    _loopCts = created;
                }
            }

            CancelQuietly(previous);
            if (created != null)
            {
                token = created.Token;
                // CancellationToken.None makes sure the task always starts; the loop itself
                // watches token and exits when it is cancelled.
                _ = Task.Run(() => LoopAsync(token), CancellationToken.None);
            }
        }

        /// <summary>
        /// A turn ended locally: drop the id now and tombstone it so a stale in-flight
        /// read cannot resurrect it as working.
        /// </summary>
        public void TurnEnded(string storedId)
        {
            var removed = false;
            lock (_gate)
            {
                // The tombstone is written even if the id is not currently tracked, so a read
                // already in flight still cannot add it.
                _endedAt[storedId] = Now();
                if (_storedIds.Remove(storedId))
                    removed = true;
                // The id is removed from every profile, since the caller does not say which one
                // owned it.
                foreach (var set in _storedByProfile.Values)
                    set.Remove(storedId);
            }

            // Changed fires only when the flat set actually lost the id.
            if (removed)
                Changed?.Invoke();
        }

        public void Stop()
        {
            CancellationTokenSource? previous;
            bool hadTracked;
            lock (_gate)
            {
                _wanted = false;
                previous = _loopCts;
                _loopCts = null;
                // Captured before clearing, so Changed fires only if callers could have seen
                // something disappear.
                hadTracked = _storedIds.Count > 0 || _backgroundIds.Count > 0 || _rosterWork.Count > 0;
                _storedIds.Clear();
                _storedByProfile.Clear();
                _backgroundIds.Clear();
                _backgroundByProfile.Clear();
                _rosterWork.Clear();
                _rosterWorkByProfile.Clear();
                // Dropping the cached snapshots keeps the first read after a restart from reviving
                // sessions known before Stop; tombstones and the roster cooldown are not reset
                // here.
                _lastByRoute.Clear();
                previous?.Cancel();
            }

            CancelQuietly(previous);
            if (hadTracked)
                Changed?.Invoke();
        }

        public void Dispose() => Stop();

        /// <summary>
        /// One read of both ledger routes and the roster, applied immediately. Ignores `_wanted`;
        /// callers are responsible for the connection being appropriate.
        /// </summary>
        public async Task ReadOnceAsync(CancellationToken ct = default)
        {
            // started marks when this cycle began; a tombstone stamped at or after it means the
            // turn ended during the read, so the read's report for that id is stale.
            var started = Now();
            var ledgerTask = ReadRouteAsync(LedgerPath, fromServe: false, ct);
            var serveTask = ReadRouteAsync(ServePath, fromServe: true, ct);
            // The three reads run concurrently; the roster applies its own results inside
            // ReadRosterAsync, independently of the ledger merge below.
            var rosterTask = ReadRosterAsync(ct);
            await Task.WhenAll(ledgerTask, serveTask, rosterTask).ConfigureAwait(false);
            // A cancelled cycle applies nothing, so a late result cannot undo Stop or
            // SetWanted(false).
            if (ct.IsCancellationRequested)
                return;

            var ledger = ledgerTask.Result;
            var serve = serveTask.Result;
            // With no fresh data from either route the stored set is left untouched; roster
            // results have already been applied by this point.
            if (ledger == null && serve == null)
                return;

            bool changed;
            lock (_gate)
            {
                if (ct.IsCancellationRequested)
                    return;
                if (ledger != null)
                    _lastByRoute[LedgerPath] = ledger;
                if (serve != null)
                    _lastByRoute[ServePath] = serve;
                // A failed read on one route should not evict sessions the other route last reported
                // working; the last known snapshot stays valid until that source completes another read.
                var effLedger = ledger ?? (_lastByRoute.TryGetValue(LedgerPath, out var ll) ? ll : WorkingLedgerSnapshot.Empty);
                var effServe = serve ?? (_lastByRoute.TryGetValue(ServePath, out var ss) ? ss : WorkingLedgerSnapshot.Empty);

                var now = Now();
                // Tombstones older than 60 seconds are dropped, which bounds _endedAt and lets a
                // session that really resumed be reported again.
                foreach (var stale in _endedAt.Where(kv => (now - kv.Value).TotalSeconds >= 60).Select(kv => kv.Key).ToList())
                {
                    _endedAt.Remove(stale);
                }

                var nextIds = new HashSet<string>(StringComparer.Ordinal);
                var nextByProfile = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

                void AddEntries(WorkingLedgerSnapshot snap)
                {
                    foreach (var e in snap.Entries)
                    {
                        // Example: a read starts at t=100 and TurnEnded stamps the id at t=102;
                        // 102 >= 100, so the entry is skipped. A read starting at t=105 includes
                        // the id again if the server still lists it.
                        if (_endedAt.TryGetValue(e.SessionId, out var stamp) && stamp >= started)
                            continue;
                        nextIds.Add(e.SessionId);
                        // Blank or missing profiles group under "default".
                        var key = NormalizeProfile(e.Profile);
                        if (!nextByProfile.TryGetValue(key, out var set))
                        {
                            set = new HashSet<string>(StringComparer.Ordinal);
                            nextByProfile[key] = set;
                        }
                        set.Add(e.SessionId);
                    }
                }

                AddEntries(effLedger);
                AddEntries(effServe);
                // Only the flat id set is compared, so a session that merely moves between
                // profiles updates _storedByProfile without raising Changed.
                changed = !nextIds.SetEquals(_storedIds);
                _storedIds = nextIds;
                _storedByProfile = nextByProfile;
            }

            if (changed)
                Changed?.Invoke();
        }

        /// <summary>
        /// One read of a ledger route. Null when the route gave nothing readable, so the caller keeps
        /// that route's last snapshot instead of evicting its sessions.
        /// </summary>
        private async Task<WorkingLedgerSnapshot?> ReadRouteAsync(string path, bool fromServe, CancellationToken ct)
        {
            try
            {
                var json = await _restGet(path, ct).ConfigureAwait(false);
                return json == null ? null : WorkingLedgerSnapshot.Parse(json, fromServe);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception)
            {
                // A route that is briefly unavailable leaves its last snapshot in place.
                return null;
            }
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                bool wanted;
                // Rechecked each pass as a second stop signal alongside the token.
                lock (_gate)
                    wanted = _wanted;
                if (!wanted)
                    return;
                try
                {
                    await ReadOnceAsync(ct).ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                        break;
                    // Task.Delay throws OperationCanceledException on cancellation, which ends the
                    // loop through the catch below.
                    await Task.Delay(Interval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ReadRosterAsync(CancellationToken ct)
        {
            // Roster RPC is newer than ledger; skip re-probe while missing until the cooldown elapses.
            lock (_gate)
            {
                // Within the cooldown nothing is read and all roster state stays as last set.
                if (_rosterMissingSince is { } since && Now() - since < MissingRecheck)
                    return;
            }

            // Query every profile IxdaZo tracks so rosters for agents that only participate in
            // their own Taltedex session stay visible (not just the ledger-merged working set).
            var profileList = Profiles()
                .Select(NormalizeProfile)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToList();
            // Names are normalized, deduplicated and sorted ordinally, so each profile gets one
            // RPC in a stable order; an empty list leaves roster state untouched.
            if (profileList.Count == 0)
                return;

            // Keep prior counts so a single transient failure (one profile timed out) cannot blank
            // that profile's totals.
            var next = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var nextWork = new Dictionary<string, Dictionary<string, RosterWorkEntry>>(StringComparer.Ordinal);
            // Only profiles still in the list are seeded, so a profile removed from Profiles drops
            // out of the roster on this pass.
            lock (_gate)
            {
                foreach (var name in profileList)
                {
                    if (_backgroundByProfile.TryGetValue(name, out var previous))
                        next[name] = new HashSet<string>(previous, StringComparer.Ordinal);
                    if (_rosterWorkByProfile.TryGetValue(name, out var prevWork))
                        nextWork[name] = new Dictionary<string, RosterWorkEntry>(prevWork, StringComparer.Ordinal);
                }
            }

            foreach (var name in profileList)
            {
                if (ct.IsCancellationRequested)
                    return;
                // One RPC per profile, awaited in turn, so a slow profile delays those after it.
                var p = BackgroundProcessesApi.ProfileParams(name);
                try
                {
                    var node = await _rpcCall("subagent.roster", p, ct).ConfigureAwait(false);
                    // Any successful reply ends the method-not-found cooldown.
                    lock (_gate)
                        _rosterMissingSince = null;
                    var byParent = ParseRosterWork(node);
                    // A successful reply replaces the seeded copy, with an empty map when the
                    // profile has no work.
                    nextWork[name] = byParent;
                    next[name] = new HashSet<string>(byParent.Keys, StringComparer.Ordinal);
                }
                catch (GatewayException ex) when (BackgroundProcessesApi.IsMethodNotFound(ex))
                {
                    // Method-not-found is taken to hold for every profile, so all roster rows are
                    // cleared and the cooldown starts.
                    lock (_gate)
                        _rosterMissingSince = Now();
                    next.Clear();
                    nextWork.Clear();
                    break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // A cancelled read returns before the apply step, leaving the previous roster
                    // state.
                    return;
                }
                catch (Exception)
                {
                    // Per-profile RPC can fail without proving the method is absent server-wide.
                }
            }

            if (ct.IsCancellationRequested)
                return;

            var union = new HashSet<string>(StringComparer.Ordinal);
            var combinedWork = new Dictionary<string, RosterWorkEntry>(StringComparer.Ordinal);
            // Example: parent s1 has 2 subagents, 1 background and tasks x,y under profile a, and
            // 1 subagent, 0 background and task y under profile b; the merged entry has 3
            // subagents, 1 background and tasks x,y.
            foreach (var roster in nextWork.Values)
            {
                foreach (var (parentId, entry) in roster)
                {
                    union.Add(parentId);
                    if (combinedWork.TryGetValue(parentId, out var existing))
                    {
                        var mergedTasks = new List<SubagentRosterTask>(existing.Tasks);
                        // Tasks are deduplicated by SubagentId, while counts are summed.
                        var seen = new HashSet<string>(existing.Tasks.Select(t => t.SubagentId), StringComparer.Ordinal);
                        foreach (var task in entry.Tasks)
                        {
                            if (seen.Add(task.SubagentId))
                                mergedTasks.Add(task);
                        }
                        combinedWork[parentId] = new RosterWorkEntry(
                            existing.Subagents + entry.Subagents,
                            existing.Background + entry.Background,
                            mergedTasks);
                    }
                    else
                    {
                        combinedWork[parentId] = entry;
                    }
                }
            }
            var changed = false;
            lock (_gate)
            {
                if (ct.IsCancellationRequested)
                    return;
                _backgroundByProfile = next;
                _rosterWorkByProfile = nextWork;
                // Tasks are compared with SequenceEqual because record equality on RosterWorkEntry
                // would compare only the list references.
                var workChanged = _rosterWork.Count != combinedWork.Count
                    || combinedWork.Any(kv =>
                        !_rosterWork.TryGetValue(kv.Key, out var cur)
                        || cur.Subagents != kv.Value.Subagents
                        || cur.Background != kv.Value.Background
                        || !cur.Tasks.SequenceEqual(kv.Value.Tasks));
                _rosterWork = combinedWork;
                // Changed fires if either the parent set or any count or task row differs.
                changed = !union.SetEquals(_backgroundIds) || workChanged;
                if (!union.SetEquals(_backgroundIds))
                    _backgroundIds = union;
            }

            if (changed)
                Changed?.Invoke();
        }

        /// <summary>
        /// <c>/api/plugins/ixdazo-push/sessions/working</c> and
        /// <c>/api/plugins/ixdazo-push/serve/working</c> respond with
        /// <c>{"sessions":[{"id":"…","profile":"…"},…]}</c>.
        /// </summary>
        public static HashSet<string> ParseIds(JsonNode? json)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // A missing or non-array sessions value yields an empty set rather than an error.
            if (J.Get(json, "sessions") is not JsonArray arr)
                return ids;
            foreach (var item in arr)
            {
                // Null items and items without a readable id are skipped; duplicate ids collapse
                // in the set.
                var id = item != null ? J.Text(item, "id") : null;
                if (id != null)
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Parent sessions with live background work (background tasks and
        /// subagents) from <c>subagent.roster</c>.
        /// Rows with zero background, zero subagents and no tasks are omitted.
        /// </summary>
        public static Dictionary<string, RosterWorkEntry> ParseRosterWork(JsonNode? json)
        {
            var byParent = new Dictionary<string, RosterWorkEntry>(StringComparer.Ordinal);
            if (J.Get(json, "sessions") is not JsonArray arr)
                return byParent;
            foreach (var item in arr)
            {
                var id = item != null ? J.Text(item, "session_id") : null;
                // Rows without a session_id, or with an empty one, are dropped.
                if (string.IsNullOrEmpty(id))
                    continue;
                var tasksNode = J.Arr(item!, "tasks") ?? new JsonArray();
                // Rows that SubagentRosterTask.Read rejects come back null and are removed by
                // OfType. The subagent count below is the larger of the reported count, clamped at
                // zero, and the task count: reported 12 with 5 tasks gives 12, reported 0 with 3
                // tasks gives 3.
                var tasks = tasksNode.Select(SubagentRosterTask.Read).OfType<SubagentRosterTask>().ToList();
                // subagents may exceed the capped task list (roster limit).
                var subagents = Math.Max((int)Math.Max(0L, J.Int(item!, "subagents") ?? 0L), tasks.Count);
                // Negative or missing background counts become 0.
                var background = (int)Math.Max(0L, J.Int(item!, "background") ?? 0L);
                // A parent is kept when any of the three is non-zero.
                if (subagents > 0 || background > 0 || tasks.Count > 0)
                    byParent[id] = new RosterWorkEntry(subagents, background, tasks);
            }
            return byParent;
        }

        /// <summary>Parent ids with active subagents or background tasks (compat with older call sites).</summary>
        public static HashSet<string> ParseRosterIds(JsonNode? json)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (J.Get(json, "sessions") is not JsonArray arr)
                return ids;
            foreach (var item in arr)
            {
                if (item == null)
                    continue;
                var id = J.Text(item, "session_id");
                // Unlike ParseRosterWork, an empty session_id is kept here, and tasks alone do not
                // count as work.
                if (id == null)
                    continue;
                var background = ActivityJson.Num(J.Get(item, "background")) ?? 0;
                var subagents = ActivityJson.Num(J.Get(item, "subagents")) ?? 0;
                if (background > 0 || subagents > 0)
                    ids.Add(id);
            }
            return ids;
        }

        private static string NormalizeProfile(string? profile)
        {
            // Example: " ops " becomes "ops"; null, "" and "   " become "default".
            if (!string.IsNullOrWhiteSpace(profile))
                return profile.Trim();
            return "default";
        }

        private static void CancelQuietly(CancellationTokenSource? cts)
        {
            if (cts == null)
                return;
            // Cancel and Dispose are each guarded, so a source that is already disposed does not
            // throw out of SetWanted or Stop.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            try { cts.Dispose(); } catch (ObjectDisposedException) { }
        }
        /// <summary>One structured roster task row (id, goal, status, started_at UTC epoch seconds).</summary>
        public sealed record SubagentRosterTask(string SubagentId, string Goal, string Status, double StartedAt)
        {
            /// <summary>
            /// Returns null for a missing node or an empty subagent_id so callers can filter with
            /// OfType. A missing goal becomes empty, a missing status becomes running and a missing
            /// started_at becomes 0.
            /// </summary>
            public static SubagentRosterTask? Read(JsonNode? node)
            {
                var id = node != null ? J.Text(node, "subagent_id") : null;
                if (string.IsNullOrEmpty(id))
                    return null;
                return new SubagentRosterTask(
                    id,
                    J.Str(node!, "goal") ?? "",
                    J.Text(node!, "status") ?? "running",
                    J.Num(node!, "started_at") ?? default);
            }
        }

        /// <summary>
        /// When built by ParseRosterWork, Subagents is never below Tasks.Count, since the task list
        /// may be capped while the count is not.
        /// </summary>
        public sealed record RosterWorkEntry(int Subagents, int Background, IReadOnlyList<SubagentRosterTask> Tasks);
    }
}

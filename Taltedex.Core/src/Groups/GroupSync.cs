/*
 * Keeps a group list stored in the default profile's metadata in step with local GroupStore edits,
 * and supplies helpers for an agent turn. GroupSync collects changed and deleted keys, debounces
 * them into one Flush, and Publish re-reads the profile, merges remote changes into the store and
 * writes a revision-guarded update. Pulled runs each pull through the same merge and rearms
 * publishing after offline stops or give-ups. GroupSessionState parses a session result,
 * GroupSignals lets callers await per-runtime completion events, and GroupTiming holds turn
 * timings that an environment variable can shorten.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Groups;

/// Turns GroupStore edits into revision-checked writes against the remote mirror. One
/// publish runs at a time; edits made while it is out stay pending and are published
/// after it.
public sealed class GroupSync
{
    /// <summary>
    /// Delay between the last edit and a publish; a later edit restarts it, so bursts of edits
    /// produce one write.
    /// </summary>
    public TimeSpan Debounce { get; set; } = TimeSpan.FromMilliseconds(350);
    public double BackoffUnitSeconds { get; set; } = 1;
    public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// After this many consecutive failed publishes, retries stop until an edit arrives or a pull
    /// shows a different remote revision.
    /// </summary>
    public const int MaxTries = 8;
    private readonly GroupStore store;
    private readonly IListsGateway client;
    /// <summary>
    /// A key sits in at most one of these two sets; Schedule moves it when its fate changes.
    /// </summary>
    private readonly HashSet<string> pendingChanged = [];
    private readonly HashSet<string> pendingDeleted = [];
    private CancellationTokenSource debounce;
    private bool flushing;
    private int failures;
    /// <summary>
    /// The remote revision seen when retries stopped; Pulled resumes only once RemoteRevision
    /// differs from it.
    /// </summary>
    private int? gaveUpRevision;
    private bool closed;
    /// <summary>
    /// Copy of the last pulled group node, used to skip the merge when a pull carries the same
    /// data; Publish clears it so the next pull merges again.
    /// </summary>
    private JsonNode lastPulled;
    private bool pulledOnce;
    /// <summary>
    /// Keys edited while a publish is in flight; they stay pending after a successful write so the
    /// newer edit is sent as well.
    /// </summary>
    private HashSet<string> lateKeys = [];
    public int RemoteRevision { get; private set; }
    public Action<string> Log { get; set; }
    public int Publishes { get; private set; }

    public GroupSync(GroupStore store, IListsGateway client)
    {
        this.store = store; this.client = client;
        // Every store edit that the mirror must see comes back through Schedule as a changed key.
        store.OnMirrorChange = key => Schedule(changed: key);
    }

    public void Shutdown()
    {
        closed = true;
        debounce?.Cancel();
        debounce = null;
    }

    public bool HasPending => pendingChanged.Count > 0 || pendingDeleted.Count > 0;

    /// Called on each default-profile pull.
    public void Pulled(JsonNode defaultRow, bool slim = true)
    {
        if (closed || defaultRow == null) return;
        // Round-tripping through JSON text gives a private tree, so the clone below and later
        // reads cannot be affected by the caller's node.
        defaultRow = JsonNode.Parse(defaultRow.ToJsonString());
        RemoteRevision = (int)(J.Int(J.Obj(defaultRow, "ui_meta_revisions"), "taltedex-bots-groups") ?? 0);
        var node = J.Get(J.Obj(defaultRow, "ui_meta"), "taltedex-bots-groups");
        bool first = !pulledOnce;
        pulledOnce = true;
        // The first pull always merges, even when it equals the initial null lastPulled.
        if (!JsonNode.DeepEquals(node, lastPulled) || first)
        {
            lastPulled = node?.DeepClone();
            var remote = GroupSnapshot.Parse(node);
            store.AdoptTombstones(remote.Deleted);
            store.Adopt(GroupSnapshot.Apply(remote, store.Rooms, store.Tombstones, pendingChanged));
            // On the first pull only, local tombstones the remote has not recorded are queued for
            // deletion when the remote still lists that room and either the key starts with "id:"
            // or the tombstone is at least as new as the room's revision.
            if (first)
                foreach (var (key, since) in store.Tombstones)
                    if (!remote.Deleted.ContainsKey(key) && !pendingChanged.Contains(key)
                        && remote.Rooms.TryGetValue(key, out var r)
                        && (key.StartsWith("id:", StringComparison.Ordinal) || since >= r.Revision))
                        pendingDeleted.Add(key);
        }
        // A slim=false pull merges but never starts a publish; nothing is armed while a timer is
        // running or a flush is out.
        if (!HasPending || debounce != null || flushing || !slim) return;
        if (failures >= MaxTries)
        {
            // After giving up, a pull at the same revision does not retry; a changed revision
            // resets the failure count and allows a new run of attempts.
            if (RemoteRevision == gaveUpRevision) return;
            failures = 0;
        }
        gaveUpRevision = null;
        Arm(Debounce);
    }

    public void Schedule(string changed = null, string deleted = null)
    {
        // Marking a key changed cancels a pending delete of it, and the reverse, so the last call
        // wins.
        if (changed != null) { pendingChanged.Add(changed); pendingDeleted.Remove(changed); }
        if (deleted != null) { pendingDeleted.Add(deleted); pendingChanged.Remove(deleted); }
        if (flushing) { if (changed != null) lateKeys.Add(changed); if (deleted != null) lateKeys.Add(deleted); }
        if (closed || !HasPending) return;
        // New information clears the give-up state, so an edit always gets a fresh run of
        // attempts.
        if (changed != null || deleted != null) { failures = 0; gaveUpRevision = null; }
        if (failures >= MaxTries) return; // reaper resets on new info
        Arm(Debounce);
    }

    private void Arm(TimeSpan after)
    {
        // Cancelling the old source makes its Fire return early; only the newest timer can flush.
        debounce?.Cancel();
        var cts = new CancellationTokenSource();
        debounce = cts;
        _ = Fire(cts, after);
    }

    private async Task Fire(CancellationTokenSource cts, TimeSpan after)
    {
        try { await Task.Delay(after, cts.Token); } catch (TaskCanceledException) { return; }
        // The reference check covers a timer that finished its delay just as Arm or FlushNow
        // replaced it.
        if (cts.IsCancellationRequested || !ReferenceEquals(debounce, cts)) return;
        debounce = null;
        await Flush();
    }

    public async Task FlushNow()
    {
        // Skips any running debounce and publishes at once; Flush still returns early if a publish
        // is already out or nothing is pending.
        debounce?.Cancel();
        debounce = null;
        await Flush();
    }

    private async Task Flush()
    {
        if (closed || flushing || !HasPending) return;
        flushing = true;
        lateKeys = [];
        // Copies are taken so Schedule calls during the await do not alter what this publish
        // reports as sent.
        var changed = pendingChanged.ToHashSet();
        var deleted = pendingDeleted.ToHashSet();
        var started = Stopwatch.StartNew();
        bool done = false, offline = false;
        // An "offline" gateway error is kept apart from other exceptions because it does not count
        // as a failed try.
        try { done = await Publish(changed, deleted); } catch (GatewayException g) when (g.Code == "offline") { offline = true; } catch (Exception) { done = false; }
        flushing = false;
        var late = lateKeys;
        lateKeys = [];
        if (closed) return;
        if (done)
        {
            Log?.Invoke($"mirror publish: {changed.Count} changed, {deleted.Count} deleted, in {started.ElapsedMilliseconds} ms");
            // Only keys not edited again during the publish are cleared; late keys remain and the
            // next Arm sends them.
            pendingChanged.ExceptWith(changed.Except(late));
            pendingDeleted.ExceptWith(deleted.Except(late));
            failures = 0;
            gaveUpRevision = null;
            if (HasPending) Arm(Debounce);
            return;
        }
        // Offline neither counts a failure nor arms a timer; the next pull that finds pending keys
        // arms a new publish.
        if (offline) { Log?.Invoke("mirror publish: offline, kept for the next pull"); return; }
        failures++;
        if (failures >= MaxTries) { Log?.Invoke($"mirror publish: gave up after {failures} tries at revision {RemoteRevision}"); gaveUpRevision = RemoteRevision; return; }
        Log?.Invoke($"mirror publish: attempt {failures} failed, retrying");
        // Exponential backoff capped at 30 s: with unit 1, failures 1..6 wait 1, 2, 4, 8, 16 and
        // then 30 s (32 capped), and the eighth failure gives up instead.
        double delay = Math.Min(30, BackoffUnitSeconds * Math.Pow(2, Math.Min(failures - 1, 5)));
        Arm(TimeSpan.FromSeconds(delay));
    }

    /// <summary>
    /// Returns true when the write was applied or nothing needed writing, false when the profile is
    /// missing, the write was refused, or the revision did not advance as expected.
    /// </summary>
    private async Task<bool> Publish(HashSet<string> changed, HashSet<string> deleted)
    {
        var list = await client.CallAsync("profiles.list",
            new JsonObject { ["include_sessions"] = false }, ReadTimeout);
        if (closed) return false;
        var profiles = J.Arr(list, "profiles") ?? [];
        var row = profiles.FirstOrDefault(p => J.Str(p, "name") == "default");
        if (row == null) return false;
        // The presence of a revisions object is taken to mean the server accepts an
        // expected-revision guard.
        bool supportsSwap = J.Obj(row, "ui_meta_revisions") != null;
        int revision = (int)Math.Max(0, J.Int(J.Obj(row, "ui_meta_revisions"), "taltedex-bots-groups") ?? 0);
        RemoteRevision = revision;
        // Merge with what others wrote since the last pull before composing, or the
        // write would drop their change.
        var remote = GroupSnapshot.Parse(J.Get(J.Obj(row, "ui_meta"), "taltedex-bots-groups"));
        store.AdoptTombstones(remote.Deleted);
        store.Adopt(GroupSnapshot.Apply(remote, store.Rooms, store.Tombstones, changed));
        // Cleared after the merge, so only edits arriving from here on are held back from being
        // cleared after success.
        lateKeys = [];
        var local = GroupSnapshot.Local(store.Rooms, store.Tombstones);
        // The server is expected to move the revision from the value read here to exactly this
        // one; Stamp records it on the changed rooms.
        int writeRevision = revision + 1;
        var tombstones = new Dictionary<string, HashSet<string>>();
        // Removed entries of each room are collected as per-room tombstones for Merge.
        foreach (var r in store.Rooms.Where(r => r.Removed.Count > 0))
        { var set = new HashSet<string>(); foreach (var x in r.Removed) set.Add(x); tombstones[r.Key] = set; }
        var desired = GroupSnapshot.Merge(remote, local, changed, deleted, tombstones, writeRevision);
        var (snapshot, clean, _) = GroupSnapshot.Envelope(desired, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 48000);
        // Nothing to send: an empty local result with no deletions must not wipe a non-empty
        // remote list, and an identical current-version remote needs no write.
        if (clean.Rooms.Count == 0 && deleted.Count == 0 && remote.Rooms.Count > 0) return true;
        if (clean.SameRooms(remote) && clean.SameDeleted(remote) && remote.Version >= 3) return true;
        var parameters = new JsonObject
        {
            ["name"] = "default",
            ["ui_meta"] = new JsonObject { ["taltedex-bots-groups"] = snapshot },
        };
        // With the expected revision attached, a concurrent writer makes this write fail and the
        // next attempt re-reads and re-merges.
        if (supportsSwap) parameters["ui_meta_expected_revisions"] = new JsonObject { ["taltedex-bots-groups"] = revision };
        var result = await client.CallAsync("profiles.configure", parameters, ReadTimeout);
        Publishes++;
        // Shutdown during the write reports success so Flush simply stops.
        if (closed) return true;
        if (J.Bool(J.Obj(result, "applied"), "ui_meta") != true) return false;
        // A write only counts if the expected revision carried through.
        if (supportsSwap && J.Int(J.Obj(J.Obj(result, "applied"), "ui_meta_revisions"), "taltedex-bots-groups") != writeRevision) return false;
        RemoteRevision = supportsSwap ? writeRevision : revision;
        lastPulled = null;
        store.Stamp(writeRevision, changed);
        store.AdoptTombstones(clean.Deleted);
        return true;
    }
}

// ---- the agent turn ----

public sealed class ClientGroupGateway : IGroupGateway
{
    private TaltedexClient client;

    public ClientGroupGateway(TaltedexClient client)
    {
        this.client = client;
    }

    public Task<JsonNode> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default)
        => client.Rpc.RequestAsync(method, parameters, timeout, ct);

    public event Action<RpcEvent> Event
    {
        add => client.Rpc.Event += value;
        remove => client.Rpc.Event -= value;
    }
}

/// <summary>
/// Timeouts and polling intervals for a group turn.
/// </summary>
public sealed class GroupTiming
{
    public TimeSpan Base { get; set; } = TimeSpan.FromSeconds(180);
    public TimeSpan HardCap { get; set; } = TimeSpan.FromMinutes(180);
    public TimeSpan Poll { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan Settle { get; set; } = TimeSpan.FromSeconds(0.25);
    public int SettleChecks { get; set; } = 8;
    public TimeSpan HarvestEvery { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan Call { get; set; } = TimeSpan.FromSeconds(30);
    public static GroupTiming Standard
    {
        get
        {
            var t = new GroupTiming();
            // A positive turn limit v in seconds sets Base to v and HardCap to 2v and caps Poll at
            // max(1, v/3); for v=6 Poll becomes 2 s, for v=30 it stays 5 s.
            if (double.TryParse(Environment.GetEnvironmentVariable("HQGroupsTurnLimit"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
            {
                t.Base = TimeSpan.FromSeconds(v); t.HardCap = TimeSpan.FromSeconds(v * 2);
                t.Poll = TimeSpan.FromSeconds(Math.Min(t.Poll.TotalSeconds, Math.Max(1, v / 3)));
                t.HarvestEvery = TimeSpan.FromSeconds(2);
            }
            return t;
        }
    }
}

public sealed class GroupSessionState
{
    public string Runtime { get; set; }
    public string Stored { get; set; }
    public bool Running { get; }
    public bool HasInflight { get; }
    public string RetainedError { get; }
    public string RetainedKey { get; }
    public bool WaitingOnUser { get; }
    public bool Fresh { get; set; }
    /// <summary>
    /// Parsed as Running || (HasInflight &amp;&amp; RetainedError == null): an inflight turn that
    /// ended in error does not count as busy.
    /// </summary>
    public bool Busy => Running || HasInflight && RetainedError == null;
    public List<Row> Rows { get; } = [];
    /// <summary>
    /// False only when the result has neither a running nor an inflight key, so Busy is then a
    /// guess.
    /// </summary>
    public bool BusyKnown { get; } = true;

    private GroupSessionState(string runtime) { Runtime = runtime; }

    public static GroupSessionState Parse(JsonNode result)
    {
        var sid = GroupMember.Str(result, "session_id")?.Trim([' ', '\t']);
        // A missing or blank session id after trimming spaces and tabs yields null instead of a
        // state.
        if (string.IsNullOrEmpty(sid)) return null;
        return new GroupSessionState(sid, result);
    }

    private GroupSessionState(string runtime, JsonNode result)
    {
        Runtime = runtime;
        Stored = GroupMember.Str(result, "session_key")
            ?? GroupMember.Str(result, "stored_session_id")
            ?? GroupMember.Str(result, "resumed");
        Running = J.Get(result, "running") is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        var o = result as JsonObject;
        BusyKnown = o != null && (o.ContainsKey("running") || o.ContainsKey("inflight"));
        if (o != null && o.TryGetPropertyValue("inflight", out var inflight) && inflight != null)
        {
            HasInflight = true;
            if (GroupMember.Str(inflight, "status") == "error")
            {
                RetainedError = GroupMember.Str(inflight, "error") ?? "turn failed";
                // The key pairs the formatted turn start time with the error text; a missing start
                // time formats as "0.0".
                RetainedKey = SwiftNumber(GroupPrompt.Number(J.Get(result, "turn_started_at")) ?? 0) + "|" + RetainedError;
            }
        }
        var reqs = J.Arr(result, "open_requests") ?? [];
        // Waiting on the user means an open request whose method, or else kind, starts with
        // "clarify", or a non-null pending approval.
        WaitingOnUser = reqs.Any(req =>
            (GroupMember.Str(req, "method") ?? GroupMember.Str(req, "kind") ?? "").StartsWith("clarify", StringComparison.Ordinal))
            || (o != null && o.TryGetPropertyValue("pending_approval", out var approval) && approval != null);
        foreach (var m in J.Arr(result, "messages") ?? [])
        {
            string content;
            // Message content may be a string, an array of parts (plain strings or objects with
            // text), or absent, in which case the message's text field is used.
            if (GroupMember.Str(m, "content") is string text) content = text;
            else if (J.Arr(m, "content") is { } parts)
                content = string.Concat(parts.Select(p => p is JsonValue v && v.TryGetValue<string>(out var s) ? s : GroupMember.Str(p, "text") ?? ""));
            else content = GroupMember.Str(m, "text") ?? "";
            Rows.Add(new Row(GroupMember.Str(m, "role") ?? "", content));
        }
    }

    /// <summary>
    /// Whole numbers under 1e16 keep one decimal (3 gives "3.0"); others use round-trip format (1.5
    /// gives "1.5").
    /// </summary>
    internal static string SwiftNumber(double d)
        => d == Math.Floor(d) && Math.Abs(d) < 1e16 ? d.ToString("0.0", CultureInfo.InvariantCulture)
            : d.ToString("R", CultureInfo.InvariantCulture);

    public sealed record Row(string Role, string Text);
}

public sealed class GroupTurnException : Exception
{
    public GroupTurnException(GroupTurnFailure kind, string text = "", int before = 0, string stored = null)
        : base(text) { Kind = kind; Text = text; Before = before; Stored = stored; }
    public GroupTurnFailure Kind { get; }
    public string Text { get; }
    public int Before { get; }
    public string Stored { get; }
    /// <summary>
    /// Timeouts and cancellations get fixed wording; other kinds report the text they were built
    /// with.
    /// </summary>
    public string Reason => Kind switch { GroupTurnFailure.TimedOut => "took too long", GroupTurnFailure.Cancelled => "cancelled", _ => Text };
    public static GroupTurnException Cancelled() => new(GroupTurnFailure.Cancelled);
}

/// <summary>
/// Lets callers wait for a session's completion or error event, remembering recent events so a wait
/// that starts late still sees them.
/// </summary>
public sealed class GroupSignals
{
    /// <summary>
    /// Cap on remembered runtimes; beyond it the one with the oldest event is dropped.
    /// </summary>
    public const int FiredLimit = 64;
    private readonly object gate = new();
    private readonly Dictionary<Guid, (string Runtime, TaskCompletionSource<bool> Done)> waiters = [];
    private readonly Dictionary<string, DateTimeOffset> fired = [];
    private IGroupGateway source;

    public IReadOnlyDictionary<string, DateTimeOffset> Fired
    {
        get { lock (gate) return new Dictionary<string, DateTimeOffset>(fired); }
    }

    public void Start(IGroupGateway client)
    {
        // A second Start is ignored until Stop clears the source.
        lock (gate) { if (source != null) return; source = client; }
        client.Event += OnEvent;
    }

    private void OnEvent(RpcEvent e)
    {
        if (e.Type is "message.complete" or "error") Fire(e.SessionId);
    }

    public void Stop()
    {
        IGroupGateway stopping;
        lock (gate) { stopping = source; source = null; fired.Clear(); }
        if (stopping != null) stopping.Event -= OnEvent;
        // Stop also releases every waiter with false and forgets past events.
        WakeAll();
    }

    public void Fire(string runtime)
    {
        var wake = new List<TaskCompletionSource<bool>>();
        lock (gate)
        {
            fired[runtime] = DateTimeOffset.UtcNow;
            if (fired.Count > FiredLimit) fired.Remove(fired.MinBy(kv => kv.Value).Key);
            // Waiters are removed and completed outside the lock, so continuations never run while
            // it is held.
            foreach (var (id, w) in waiters.Where(w => w.Value.Runtime == runtime).ToList()) { waiters.Remove(id); wake.Add(w.Done); }
        }
        foreach (var done in wake) done.TrySetResult(true);
    }

    public void WakeAll()
    {
        List<TaskCompletionSource<bool>> all;
        lock (gate) { all = waiters.Values.Select(w => w.Done).ToList(); waiters.Clear(); }
        foreach (var done in all) done.TrySetResult(false);
    }

    public Task<bool> WaitAsync(string runtime, TimeSpan wait, DateTimeOffset since)
    {
        var id = Guid.NewGuid();
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            // An event recorded after since completes at once; one at or before since does not
            // count.
            if (fired.TryGetValue(runtime, out var at) && at > since) return Task.FromResult(true);
            waiters[id] = (runtime, done);
        }
        // Waits shorter than 50 ms are raised to 50 ms; when the delay ends, a waiter still
        // registered was not woken and resolves false.
        _ = Task.Delay(wait < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : wait).ContinueWith(_ =>
        {
            bool timedOut;
            lock (gate) { timedOut = waiters.Remove(id); }
            if (timedOut) done.TrySetResult(false);
        }, TaskScheduler.Default);
        return done.Task;
    }
}

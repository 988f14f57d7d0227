using System.Text.Json.Nodes;
using Taltedex.Core.Chat;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Activity;

/// The single state store both hosts feed.
///
/// The store owns nothing but the state; it is populated in two ways:
/// [Apply] takes one observed event, [ApplyList] takes a read.
public sealed class ActivityStore
{
    /// <summary>
    /// Event types handled by Apply's default branch; the first one received switches the store
    /// into native mode.
    /// </summary>
    private static readonly HashSet<string> SubagentEvents = new()
    {
        "subagent.spawn_requested", "subagent.start", "subagent.progress",
        "subagent.thinking", "subagent.tool", "subagent.complete",
    };

    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(15);

    /// <summary>A background process this client recorded for the session; Running is what the
    /// last process read said.</summary>
    public sealed record ProcessClaim(string Id, bool Running);

    public Func<double> Now { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    private bool _native;
    private SubagentRoster _roster = new(null);
    private TodoState _todos = new();
    private ControlEntry _control = new(ControlCapability.Unknown, null, null, null);
    /// <summary>
    /// Raised at message.complete or error only when control is Supported; TakeControlReadDue
    /// consumes it.
    /// </summary>
    private bool _controlReadDue;
    private readonly Dictionary<string, SubagentTail> _tails = new(StringComparer.Ordinal);
    /// <summary>
    /// Failed children not yet acknowledged, keyed by id and rebuilt on each Touch.
    /// </summary>
    private readonly Dictionary<string, SubagentProgress> _unread = new(StringComparer.Ordinal);
    /// <summary>
    /// Acknowledged ids, which keep a still-failed child out of _unread; only Reset empties it.
    /// </summary>
    private readonly HashSet<string> _read = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by runtime id; Reset leaves these claims in place.
    /// </summary>
    private readonly Dictionary<string, (string Profile, string? StoredId, List<ProcessClaim> Claims)> _claims = new(StringComparer.Ordinal);

    public ActivityStore(string profile = "", string? runtimeId = null, string? storedId = null)
    {
        Profile = profile;
        RuntimeId = runtimeId;
        StoredId = storedId;
    }

    public string Profile { get; private set; }
    public string? RuntimeId { get; private set; }
    public string? StoredId { get; private set; }
    public bool Interrupted { get; private set; }
    public int Version { get; private set; }
    public int ControlVersion { get; private set; }

    /// <summary>The background processes a process read listed for a session, kept under its
    /// runtime id with the chat they belong to; a new read replaces the earlier claims.</summary>
    public void SetProcessClaims(string runtimeId, string profile, string? storedId, IEnumerable<ProcessClaim> claims) =>
        _claims[runtimeId] = (profile, storedId, claims.ToList());

    public void Bind(string? runtimeId, string? storedId = null, string? profile = null)
    {
        // The runtime id is always replaced, even with null, and a null id makes Apply accept
        // every session's events; null storedId or profile keeps the current value.
        RuntimeId = runtimeId;
        if (storedId != null) StoredId = storedId;
        if (profile != null) Profile = profile;
    }

    /// Drop all observed state — the store is being handed to a different
    /// session.
    public void Reset()
    {
        // Profile, the ids and process claims survive; only observed state and counters return to
        // their initial values.
        _roster = new SubagentRoster(null);
        _todos = new TodoState();
        _control = new ControlEntry(ControlCapability.Unknown, null, null, null);
        _native = false;
        _tails.Clear();
        _unread.Clear();
        _read.Clear();
        _controlReadDue = false;
        Interrupted = false;
        Version = 0;
        ControlVersion = 0;
    }

    /// <summary>
    /// Tails is copied into a new dictionary so later ApplyTail calls do not reach an existing
    /// snapshot; unread failures are ordered by id so their order is stable.
    /// </summary>
    public ChatActivity Snapshot => new()
    {
        RuntimeId = RuntimeId,
        Subagents = _roster.Items,
        LiveTodos = _todos.Live,
        RetainedTodos = _todos.Retained,
        Control = _control,
        NativeSubagentEvents = _native,
        Tails = new Dictionary<string, SubagentTail>(_tails),
        UnreadHelperFailures = new ValueList<SubagentProgress>(
            _unread.Values.OrderBy(s => s.Id, StringComparer.Ordinal)),
    };

    /// Any child still owns live work.
    public bool HasLiveWork => _roster.LiveCount > 0;

    /// When to check in for a decay that no event announces.
    public double? NextTodoDeadline => _todos.DropAt;

    /// Consume the one-shot flag: a control mutation is outstanding and its
    /// acknowledged result is the single reliable moment to re-read the
    /// section. The host decides when to read — a single fetch, never a
    /// polling cadence.
    public bool TakeControlReadDue()
    {
        // Returns true at most once per raise of the flag.
        var due = _controlReadDue;
        _controlReadDue = false;
        return due;
    }

    // MARK: – feeds

    public bool Apply(RpcEvent e)
    {
        // A bound store rejects events from other sessions without counting them as changes.
        if (RuntimeId != null && e.SessionId != RuntimeId) return false;
        var p = e.Payload;
        var now = Now();
        var changed = false;

        switch (e.Type)
        {
            case "message.start":
                changed = _roster.PruneFinished();
                if (_native) { _native = false; changed = true; }
                break;

            case "todo.updated":
                if (Interrupted) break;
                if (_todos.Set(TodoRules.ParseTodos(p) ?? new(), TodoRules.ParseRevision(p), now))
                    changed = true;
                break;

            case "tool.start":
            case "tool.complete":
                if (Interrupted) break;
                var done = e.Type == "tool.complete";
                var name = ActivityJson.StrOrNull(J.Get(p, "name"));
                var replacesTodos = TodoRules.IsTodoTool(name)
                    | (name == null && ActivityJson.Has(p, "todos"));
                if (replacesTodos)
                {
                    // Starts from the live list or an empty one; a null result means nothing to
                    // apply.
                    var updated = TodoRules.NextTodos(_todos.Live ?? ValueList<TodoItem>.Empty, p);
                    if (updated != null
                        && _todos.Set(updated, TodoRules.ParseRevision(p), now))
                        changed = true;
                }
                // Only delegate_task outside native mode yields rows; each payload is upserted
                // with creation allowed and a running or complete status name.
                if (name != "delegate_task" || _native) break;
                foreach (var call in SubagentRules.DelegatePayloads(p, done, e.Type))
                    if (_roster.Upsert(call, true, done ? "delegate.complete" : "delegate.running", now))
                        changed = true;
                break;

            case "session.control.update":
                if (ControlRules.ParseSnapshot(J.Get(p, "control")) is not { } snapshot) break;
                if (_control.Snapshot != snapshot
                    || _control.Capability != ControlCapability.Supported)
                {
                    _control = _control with
                    {
                        Snapshot = snapshot,
                        Capability = ControlCapability.Supported,
                    };
                    changed = true;
                }
                // Bumped even when the snapshot was unchanged, so any control read already in
                // flight is discarded by ApplyControlRead.
                ControlVersion++;
                break;

            case "message.complete":
            case "error":
                if (_todos.DropActive()) changed = true;
                if (e.Type == "message.complete" && _roster.PruneLiveDelegateStandIns())
                    changed = true;
                // Close the authority gap broadcasts cannot (other-client,
                // detach-timeout transitions, external interrupts).
                if (_control.Capability == ControlCapability.Supported) _controlReadDue = true;
                break;

            default:
                if (!SubagentEvents.Contains(e.Type)) break;
                // Subagent payloads must be JSON objects; an interrupted store ignores them.
                if (Interrupted || p is not JsonObject po) break;
                if (!_native) // delegate stand-ins never survive live subagent truth
                {
                    _native = true;
                    foreach (var standIn in _roster.Items.Where(c => c.IsDelegateStandIn))
                        _unread.Remove(standIn.Id);
                    _roster.PruneDelegateStandIns();
                    changed = true;
                }
                // Only spawn_requested and start pass creation permission to Upsert; later events
                // carry false.
                var creates = e.Type == "subagent.spawn_requested" || e.Type == "subagent.start";
                if (_roster.Upsert(po, creates, e.Type, now))
                    changed = true;
                break;
        }

        if (changed) Touch();
        return changed;
    }

    public bool ApplyResume(JsonNode? result)
    {
        if (J.Get(result, "todo_state") is not { } ts) return false;
        var running = ActivityJson.IsBool(J.Get(result, "running"), true);
        if (!_todos.Restore(ts, running, Now())) return false;
        Touch();
        return true;
    }

    public void SetInterrupted(bool value) => Interrupted = value;

    /// The runtime proved it stopped (answered the interrupt, or its socket
    /// closed). Inference is truthfully over, so everything it animated is
    /// cleared the same instant — for both hosts at once.
    public bool Stopped()
    {
        Interrupted = true;
        var roster = _roster.Clear();
        var todos = _todos.Clear();
        if (!roster && !todos) return false;
        Touch();
        return true;
    }

    /// The host's timer found the decay deadline passed with nothing else
    /// arriving.
    public bool ExpireTodos()
    {
        if (!_todos.Expire(Now())) return false;
        Touch();
        return true;
    }

    /// A diagnostic is one-way: acknowledging removes only chrome from this
    /// local snapshot and is never written back to a child or saved session.
    public bool AcknowledgeHelperFailure(string subagentId)
    {
        // An unknown id returns false; the id is remembered so later Touch calls keep it out of
        // _unread while it stays failed.
        if (!_unread.Remove(subagentId)) return false;
        _read.Add(subagentId);
        return true;
    }

    /// Failures become unread attention when they change state, while still
    /// failed. Other rows and healthy children do not.
    private void Touch()
    {
        Version++;
        // Example: child A Failed and unacknowledged enters _unread; after acknowledgement it
        // stays out; if A stops being Failed it is removed. Ids no longer in the roster are not
        // visited.
        foreach (var child in _roster.Items)
        {
            if (child.Status == SubagentStatus.Failed && !_read.Contains(child.Id))
                _unread[child.Id] = child;
            else
                _unread.Remove(child.Id);
        }
    }

    public bool ApplyList(JsonNode? result, int versionWhenSent)
    {
        // Example: a list sent at Version 4 is dropped if an event has since moved it to 5.
        // Missing delegations become an empty list and non-object rows are skipped.
        if (Version != versionWhenSent) return false;
        if (J.Get(result, "subagents") is not JsonArray subs) return false;
        var rows = subs.OfType<JsonObject>().ToList();
        var delegations = J.Get(result, "delegations") is JsonArray ds
            ? ds.OfType<JsonObject>().ToList() : new List<JsonObject>();
        if (!_roster.Reconcile(rows, delegations, Now())) return false;
        Touch();
        return true;
    }

    public bool ApplyTail(string subagentId, JsonNode? result)
    {
        var value = new SubagentTail(
            ActivityJson.IsBool(J.Get(result, "available"), true),
            ActivityJson.StrOrNull(J.Get(result, "text")) ?? "",
            ActivityJson.IsBool(J.Get(result, "truncated"), true)
        );
        // Records compare by value, so an identical tail reports no change; tails never call Touch
        // or move Version.
        if (_tails.TryGetValue(subagentId, out var old) && old == value) return false;
        _tails[subagentId] = value;
        return true;
    }

    /// True while live children are listed and none of them is a delegate
    /// stand-in.
    public bool HasStaleClaim =>
        _roster.Items.Where(s => s.IsLive).ToList() is { Count: > 0 } live
        && !live.Any(s => s.IsDelegateStandIn);

    public bool ApplyDelegationStatus(JsonNode? answer, int versionWhenSent)
    {
        // Example: roster has live a and b, active lists a and unknown c; children is [a], b is
        // live but unlisted, so the roster reconciles against [a] with no delegations.
        if (Version != versionWhenSent) return false;
        if (J.Get(answer, "active") is not JsonArray rows) return false;
        var known = _roster.Items.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        var children = rows.OfType<JsonObject>()
            .Where(c => known.Contains(ActivityJson.Str(c["subagent_id"]))).ToList();
        var listed = children.Select(c => ActivityJson.Str(c["subagent_id"])).ToHashSet(StringComparer.Ordinal);
        var claimed = _roster.Items.Any(s => s.IsLive && !listed.Contains(s.Id));
        if (!claimed) return false;
        if (!_roster.Reconcile(children, null, Now())) return false;
        Touch();
        return true;
    }

    /// Store a fresh gateway authority. The caller passes the control epoch
    /// captured when its read started; a control mutation while in flight
    /// discards the result.
    public bool ApplyControlRead(JsonNode? result, int controlVersionWhenSent)
    {
        // Neither Touch nor Version is involved; true means the stored authority changed.
        if (ControlVersion != controlVersionWhenSent) return false;
        if (ControlRules.ParseSnapshot(J.Get(result, "control")) is not { } snapshot)
            return false;
        if (_control.Snapshot == snapshot && _control.Capability == ControlCapability.Supported)
            return false;
        _control = _control with
        {
            Snapshot = snapshot,
            Capability = ControlCapability.Supported,
        };
        return true;
    }

    public bool ControlReadFailed(int code, string message)
    {
        // Only a method-not-found failure flips control to Unsupported and clears the snapshot;
        // other errors and repeats return false.
        if (!IsMethodNotFound(code, message)
            || _control.Capability == ControlCapability.Unsupported)
            return false;
        _control = _control with
        {
            Capability = ControlCapability.Unsupported,
            Snapshot = null,
        };
        return true;
    }

    public static bool IsMethodNotFound(int code, string message) =>
        code == -32601 || message.Contains("method not found", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starting an action clears any earlier error.
    /// </summary>
    public void BeginControl(string action) => _control = _control with
    {
        PendingAction = action,
        ActionError = null,
    };

    public ControlDispatch? EndControl(JsonNode? result)
    {
        // The pending action clears even without a snapshot; the ControlVersion bump discards
        // control reads started before the mutation finished.
        _control = _control with { PendingAction = null };
        if (ControlRules.ParseSnapshot(J.Get(result, "control")) is { } snapshot)
            _control = _control with { Snapshot = snapshot, Capability = ControlCapability.Supported };
        ControlVersion++;
        return ControlRules.ParseDispatch(J.Get(result, "dispatch"));
    }

    /// <summary>
    /// The stored error text comes from ActionFailure, not the raw message.
    /// </summary>
    public void FailControl(string message) => _control = _control with
    {
        PendingAction = null,
        ActionError = ControlRules.ActionFailure(message),
    };

    public bool SetControlError(string message)
    {
        // Returns false when the same message is already stored.
        if (_control.ActionError == message) return false;
        _control = _control with { ActionError = message };
        return true;
    }

    // MARK: – request shapes, kept where the allowlisted names live next to
    // their vocabulary

    public static JsonObject Params(
        string runtimeId, string profile, params (string Key, JsonNode Value)[] extra
    )
    {
        var o = new JsonObject { ["session_id"] = runtimeId };
        // An empty profile is omitted; extras are written last, so an extra named session_id or
        // profile would overwrite those keys.
        if (!string.IsNullOrEmpty(profile)) o["profile"] = profile;
        foreach (var (k, v) in extra) o[k] = v;
        return o;
    }

    public static (string Method, JsonObject Params) SubagentList(string runtimeId, string profile) =>
        ("subagent.list", Params(runtimeId, profile));

    public static (string Method, JsonObject Params) SubagentTailRequest(
        string runtimeId, string profile, string subagentId
    ) => ("subagent.tail", Params(runtimeId, profile, ("subagent_id", subagentId)));

    /// <summary>
    /// Carries no session id; an empty profile sends an empty object.
    /// </summary>
    public static (string Method, JsonObject Params) DelegationStatus(string profile) =>
        ("delegation.status", !string.IsNullOrEmpty(profile)
            ? new JsonObject { ["profile"] = profile }
            : new JsonObject());

    public static (string Method, JsonObject Params) ControlRead(string runtimeId, string profile) =>
        ("session.control.read", Params(runtimeId, profile));

    /// <summary>
    /// Missing args become an empty object, so "args" is always present.
    /// </summary>
    public static (string Method, JsonObject Params) Control(
        string runtimeId, string profile, string action, JsonObject? args = null
    ) => ("session.control", Params(runtimeId, profile,
        ("action", action), ("args", args ?? new JsonObject())));

    public static (string Method, JsonObject Params)? Steer(
        string runtimeId, string profile, string subagentId, string text
    )
    {
        var t = text.Trim();
        // Whitespace-only text yields no request at all.
        if (t.Length == 0) return null;
        return ("subagent.steer", Params(runtimeId, profile,
            ("subagent_id", subagentId), ("text", t)));
    }

    public static (string Method, JsonObject Params) StopChild(
        string runtimeId, string profile, string subagentId
    ) => ("subagent.interrupt", Params(runtimeId, profile, ("subagent_id", subagentId)));

    public static SteerOutcome ReadSteer(JsonNode? result) =>
        ActivityJson.StrOrNull(J.Get(result, "status")) == "queued"
            ? SteerOutcome.Queued : SteerOutcome.Rejected;

    public static bool ReadInterrupt(JsonNode? result) =>
        ActivityJson.IsBool(J.Get(result, "found"), true);

    // MARK: – convenience forms needing the store's ids

    public (string Method, JsonObject Params)? Steer(string subagentId, string text) =>
        RuntimeId is { } r ? Steer(r, Profile, subagentId, text) : null;

    /// <summary>
    /// Like the other convenience forms, returns null while the store has no runtime id.
    /// </summary>
    public (string Method, JsonObject Params)? StopChild(string subagentId) =>
        RuntimeId is { } r ? StopChild(r, Profile, subagentId) : null;

    public (string Method, JsonObject Params)? Control(string action, JsonObject? args = null) =>
        RuntimeId is { } r ? Control(r, Profile, action, args) : null;
}

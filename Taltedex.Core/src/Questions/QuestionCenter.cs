/*
 * Tracks the approval, clarify and value prompts waiting on each chat session and keeps them in
 * step with the agent. RPC events, server requests and open-request snapshots each update one
 * shared entry list under `_gate`. Each of them records the touched sessions through `Changed` and
 * then calls `Flush` after releasing the lock, which raises view and subscriber events from
 * snapshots. Answers go out through the transport. Each answered id is remembered with the epoch
 * it was answered on, so a redelivery of the same request is ignored unless it arrives on a newer
 * epoch. Timed work such as probes, stale drops and leave animations runs through `After`, linked
 * to `_life` so that `Dispose` cancels all of it.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Questions;

/// <summary>
/// State lives in the collections below, and all of them are read and written only while holding
/// `_gate`. Events are never raised under the lock: mutators queue work into `_dirty`, `_arrived`
/// and `_timedOut`, and `Flush` delivers it once the lock is released.
/// </summary>
public sealed class QuestionCenter : IDisposable
{
    /// <summary>
    /// Server request methods that `DeliveredLocked` never keeps as entries; depending on
    /// `DeclinesNotShown` they are either refused with `NotShownCode` or left unanswered.
    /// </summary>
    public static readonly IReadOnlySet<string> WindowOwned = new HashSet<string>
    {
        "terminal.read", "preview.read", "window.read", "preview.act", "tour",
    };

    public const int NotShownCode = 4404;
    public const string NotShownMessage = "This window is not showing the session.";

    /// <summary>
    /// Soft cap on remembered session bindings: `EvictRuntimes` removes the least recently bound
    /// ones past this count, but skips any session still linked or holding entries, so the map can
    /// stay above the cap.
    /// </summary>
    public const int RuntimeCap = 256;

    /// <summary>
    /// Shown when an approval answer fails while offline; a failed server request keeps waiting on
    /// the other side, so the user can resend it after reconnecting.
    /// </summary>
    public const string ApprovalOffline = "Taltedex is offline right now. "
        + "The command is still waiting for your answer (until the approval timeout). Reconnect, then send it again.";
    public const string ApprovalFailed = "Couldn’t send your answer.";
    public const string Offline = "Taltedex is offline right now. Reconnect, then send it again.";
    public const string ClarifyFailed = "Couldn’t send your answers.";

    /// <summary>
    /// Picks the failure text for a value prompt by kind; any kind not listed falls back to the
    /// approval failure text.
    /// </summary>
    public static string ValueFailed(PromptKind kind) => kind switch
    {
        PromptKind.Sudo => "Couldn’t send the sudo password.",
        PromptKind.Secret => "Couldn’t send the secret.",
        PromptKind.VaultUnlock => "Couldn’t send the master password.",
        PromptKind.VaultSaveLogin => "Couldn’t save the login.",
        PromptKind.VaultCode => "Couldn’t send the code.",
        _ => ApprovalFailed,
    };

    private readonly IQuestionTransport _transport;
    /// <summary>
    /// Delays used by the center; `Standard` holds the defaults and callers may pass their own
    /// values through the constructor.
    /// </summary>
    public sealed record Timing
    {
        public static readonly Timing Standard = new();
        /// <summary>
        /// Wait before a requested probe runs; further requests for the same session during this
        /// wait are absorbed.
        /// </summary>
        public TimeSpan ProbeDebounce { get; init; } = TimeSpan.FromMilliseconds(750);
        /// <summary>
        /// How long after a reconnect an entry may stay unconfirmed before `DropUnconfirmed`
        /// removes it.
        /// </summary>
        public TimeSpan StaleDrop { get; init; } = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Wait after a clarify tool starts before checking, by probe, whether its prompt ever
        /// arrived.
        /// </summary>
        public TimeSpan UndeliveredAfter { get; init; } = TimeSpan.FromSeconds(4);
        /// <summary>
        /// How long an answered approval stays in the Leaving state before its row is removed.
        /// </summary>
        public TimeSpan Leaving { get; init; } = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Per-attempt timeout for `approval.respond`; a first-attempt timeout is retried once.
        /// </summary>
        public TimeSpan ApprovalRespondTimeout { get; init; } = TimeSpan.FromSeconds(330);
        public TimeSpan LockTimeout { get; init; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long an answered id is remembered to suppress redeliveries.
        /// </summary>
        public TimeSpan RecentlyAnsweredTtl { get; init; } = TimeSpan.FromMinutes(10);
        public TimeSpan TimeoutCacheTtl { get; init; } = TimeSpan.FromMinutes(5);
    }

    private readonly Timing _timing;
    /// <summary>
    /// Timer for the pending stale drop; each `SocketReady` cancels it and starts a new one.
    /// </summary>
    private CancellationTokenSource? _staleTask;
    /// <summary>
    /// Incremented once per incoming event, delivery and snapshot; entries record it as
    /// `DeliveredSeq` so that later events can tell whether a request arrived before them.
    /// </summary>
    private long _seq;
    /// <summary>
    /// Counts reconnects; `SocketReady` stamps entries with it and `DropUnconfirmed` compares
    /// against it.
    /// </summary>
    private int _readyGeneration;
    private bool _shutDown;

    /// <summary>
    /// Clock for first-seen times, answered-id expiry and timeout caching; it can be replaced.
    /// </summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
    private readonly object _gate = new();
    /// <summary>
    /// Held prompts in arrival order; `PromptsLocked` relies on this order to show the first
    /// clarify.
    /// </summary>
    private readonly List<Entry> _entries = new();
    private readonly Dictionary<string, Runtime> _runtimes = new();
    /// <summary>
    /// Runtime ids from least to most recently bound, which is the eviction order for
    /// `EvictRuntimes`.
    /// </summary>
    private readonly List<string> _runtimeOrder = new();
    private readonly List<Answered> _recentlyAnswered = new();
    private readonly Dictionary<string, ClarifyDraft> _drafts = new();
    /// <summary>
    /// First-seen time per approval clock key, capped at 64 with the oldest dropped, so an approval
    /// that comes back under a new id keeps its original clock.
    /// </summary>
    private readonly List<(string Key, DateTimeOffset At)> _approvalSeen = new();
    /// <summary>
    /// Approvals added per session since its approval rows last went empty; `BumpApprovals` resets
    /// it to zero.
    /// </summary>
    private readonly Dictionary<string, int> _stackSize = new();
    /// <summary>
    /// Summary of the last clarify sent or skipped per session, shown until the clarify tool
    /// settles.
    /// </summary>
    private readonly Dictionary<string, SentClarify> _sent = new();
    /// <summary>
    /// Sessions whose clarify tool started but whose prompt was still missing after a probe.
    /// </summary>
    private readonly HashSet<string> _undelivered = new();
    private readonly HashSet<string> _liveTurns = new();
    /// <summary>
    /// Revision per session, bumped on every approval change; `ReplayApprovals` discards a fetched
    /// list when the revision moved while the call was in flight.
    /// </summary>
    private readonly Dictionary<string, int> _approvalsRevision = new();
    /// <summary>
    /// Last NeedsInput reported per session with the stored id it was reported under, so `Flush`
    /// only raises changes.
    /// </summary>
    private readonly Dictionary<string, (NeedsInput Needs, string? StoredId)> _toldNeeds = new();
    /// <summary>
    /// Debounce timers for probes that have not fired yet, at most one per session.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _probeTasks = new();
    /// <summary>
    /// Sessions with a `session.events.since` call currently in flight.
    /// </summary>
    private readonly HashSet<string> _probing = new();
    private readonly Dictionary<string, CancellationTokenSource> _clarifyWatch = new();
    /// <summary>
    /// Cached approval timeout per profile, keyed by the empty string when there is no profile.
    /// </summary>
    private readonly Dictionary<string, (TimeSpan Timeout, DateTimeOffset At)> _timeouts = new();
    private readonly List<ChatQuestions> _links = new();
    private readonly HashSet<string> _dirty = new();
    /// <summary>
    /// Entry ids as of the last `Flush`, compared against the current ids to raise `Removed`.
    /// </summary>
    private IReadOnlySet<string> _knownIds = new HashSet<string>();
    /// <summary>
    /// Parent of every timer token; cancelled once by `Dispose`.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Arrivals and timeouts queued under the lock and raised by `Flush` after it.
    /// </summary>
    private readonly List<(string Id, PromptKind Kind, string Session, string? Profile)> _arrived = new();
    private readonly List<string> _timedOut = new();

    public QuestionCenter(IQuestionTransport transport, Timing? timing = null)
    {
        _transport = transport;
        _timing = timing ?? Timing.Standard;
    }

    /// <summary>
    /// Every event is raised from `Flush` only, outside `_gate`, so handlers may call back into the
    /// center.
    /// </summary>
    public event Action<string, string?, string?, NeedsInput?>? NeedsInputChanged;
    public event Action<IReadOnlySet<string>>? Removed;
    public event Action<string, PromptKind, string, string?>? Arrived;
    public event Action<string>? ApprovalTimedOut;

    /// <summary>
    /// Wires RPC traffic into the center; on reconnect, `SocketReady` starts the window in which
    /// held entries must be confirmed again.
    /// </summary>
    public void Attach(RpcConnection rpc)
    {
        rpc.Event += Receive;
        rpc.ServerRequest += Delivered;
        rpc.OpenRequests += Authoritative;
        rpc.Reconnected += _ => SocketReady();
    }

    public bool Connected => _transport.Connected;
    public void ReconnectNow() => _transport.ReconnectNow();

    /// <summary>
    /// Registers a view for one profile; `Flush` calls its `RaiseChanged` whenever a session it
    /// covers becomes dirty.
    /// </summary>
    public ChatQuestions Link(string profile)
    {
        var link = new ChatQuestions(this, profile);
        lock (_gate) _links.Add(link);
        return link;
    }

    internal void Unlink(ChatQuestions link)
    {
        lock (_gate) _links.Remove(link);
    }

    /// <summary>
    /// Copied to a list so callers can iterate the links safely; it is only called while `_gate` is
    /// held.
    /// </summary>
    private IEnumerable<ChatQuestions> LinksFor(string session) =>
        _links.Where(l => l.Covers(session)).ToList();

    /// <summary>
    /// Binds a runtime session id to a profile and stored id, moving it to the most recent end of
    /// the eviction order. If the binding replaces a different previous session, that session's
    /// entries, drafts, sent summary and undelivered flag are dropped. The runtime is always marked
    /// dirty, because `Flush` reports NeedsInput only for bound sessions and compares the stored
    /// id.
    /// </summary>
    internal void Bound(string runtime, string? previous, string profile, string? storedId)
    {
        lock (_gate)
        {
            _runtimes[runtime] = new Runtime(profile, storedId);
            _runtimeOrder.Remove(runtime);
            _runtimeOrder.Add(runtime);
            EvictRuntimes();
            if (previous != null && previous != runtime)
            {
                var stale = _entries.Where(e => e.SessionId == previous).ToList();
                if (stale.Count > 0)
                {
                    _entries.RemoveAll(e => e.SessionId == previous);
                    foreach (var e in stale) _drafts.Remove(e.Id);
                    BumpApprovals(previous);
                    Changed(previous);
                }
                if (_sent.Remove(previous) | _undelivered.Remove(previous)) Changed(previous);
            }
            Changed(runtime);
        }
        Flush();
    }

    /// <summary>
    /// Evicts from the oldest binding forward. With 257 bindings where the oldest is still linked,
    /// `at` moves past it and the second oldest is removed. `at` stays put after a removal because
    /// `RemoveAt` shifts the next id into that slot.
    /// </summary>
    private void EvictRuntimes()
    {
        if (_runtimes.Count <= RuntimeCap) return;
        var keep = _links.SelectMany(l => l.SessionIds)
            .Concat(_entries.Select(e => e.SessionId)).ToHashSet();
        var at = 0;
        while (_runtimes.Count > RuntimeCap && at < _runtimeOrder.Count)
        {
            var runtime = _runtimeOrder[at];
            if (keep.Contains(runtime)) { at++; continue; }
            _runtimes.Remove(runtime);
            _runtimeOrder.RemoveAt(at);
        }
    }

    public ChatPrompts PromptsFor(IReadOnlyCollection<string> sessions)
    {
        lock (_gate) return PromptsLocked(sessions);
    }

    /// <summary>
    /// Builds one chat view across the given sessions: approvals in arrival order, only the first
    /// clarify found, and any other kind as a value prompt that is marked busy once it is no longer
    /// Open. The stack total is the larger of the recorded stack size and the approvals shown, so a
    /// recorded 3 with one row left still reads 3.
    /// </summary>
    private ChatPrompts PromptsLocked(IReadOnlyCollection<string> sessions)
    {
        var set = sessions.ToHashSet();
        var approvals = new List<ApprovalPrompt>();
        var values = new List<ValuePrompt>();
        ClarifyPrompt? clarify = null;
        foreach (var e in _entries.Where(e => set.Contains(e.SessionId)))
        {
            switch (e.Kind)
            {
                case PromptKind.Approval:
                    approvals.Add(ApprovalFrom(e));
                    break;
                case PromptKind.Clarify:
                    // `??=` keeps the first clarify; any later clarify entries for these sessions
                    // are not shown until it leaves.
                    clarify ??= new ClarifyPrompt(
                        e.Id,
                        ClarifyText.Normalize(J.Get(e.Params, "questions")),
                        ClarifyText.LockedAnswers(J.Get(e.Params, "answers")),
                        e.State == EntryState.Answering);
                    break;
                default:
                    values.Add(new ValuePrompt(e.Id, e.Kind, e.Params, e.State != EntryState.Open));
                    break;
            }
        }
        var stack = 0;
        SentClarify? sent = null;
        var undelivered = false;
        foreach (var s in sessions)
        {
            stack = Math.Max(stack, _stackSize.GetValueOrDefault(s));
            // Takes the sent summary from the first listed session that has one.
            sent ??= _sent.GetValueOrDefault(s);
            // The undelivered flag is suppressed whenever a clarify prompt is actually held.
            if (_undelivered.Contains(s) && clarify == null) undelivered = true;
        }
        return new ChatPrompts
        {
            Approvals = approvals,
            ApprovalStackTotal = Math.Max(stack, approvals.Count),
            Clarify = clarify,
            SentClarify = sent,
            ClarifyUndelivered = undelivered,
            Values = values,
        };
    }

    public ClarifyDraft? Draft(string requestId)
    {
        lock (_gate) return _drafts.GetValueOrDefault(requestId);
    }

    /// <summary>
    /// A draft is stored only while its request is held, so drafts for gone or unknown ids are
    /// ignored.
    /// </summary>
    public void SaveDraft(string requestId, ClarifyDraft draft)
    {
        lock (_gate)
        {
            if (_entries.Any(e => e.Id == requestId)) _drafts[requestId] = draft;
        }
    }

    /// <summary>
    /// Maps each session that holds entries to its NeedsInput, omitting sessions whose prompts
    /// produce none.
    /// </summary>
    public IReadOnlyDictionary<string, NeedsInput> Waiting()
    {
        lock (_gate)
        {
            // `PromptsLocked` not `PromptsFor`: take `_gate` once for the whole pass
            // instead of re-entering per session.
            return _entries
                .Select(e => e.SessionId)
                .Distinct()
                .Select(s => (s, PromptsLocked(new[] { s }).NeedsInput))
                .Where(x => x.NeedsInput != null)
                .ToDictionary(x => x.s, x => x.NeedsInput!.Value);
        }
    }

    /// <summary>
    /// Derives the approval buttons. If `choices` is missing and `smart_denied` is true, only once
    /// and deny remain. Without choices, session is allowed and always is allowed unless
    /// `allow_permanent` is explicitly false. For example, choices ["once","session"] gives session
    /// but not always.
    /// </summary>
    private static ApprovalPrompt ApprovalFrom(Entry e)
    {
        var p = e.Params;
        var choices = J.Arr(p, "choices")?
            .Select(J.AsString).Where(c => c != null).Select(c => c!).ToList();
        if (choices == null && J.Bool(p, "smart_denied") == true) choices = ["once", "deny"];
        return new ApprovalPrompt(
            e.Id,
            J.Str(p, "command") ?? "",
            J.Str(p, "description") ?? "",
            AllowSession: choices?.Contains("session") ?? true,
            AllowAlways: choices?.Contains("always") ?? (J.Bool(p, "allow_permanent") != false),
            ClockKey(e),
            e.FirstSeen,
            e.Answering,
            e.State == EntryState.Leaving);
    }

    /// <summary>
    /// Uses the queue request id when there is one, so the queue-only row and the server request
    /// for the same approval share one clock; otherwise the key is `rpc:` plus the entry id.
    /// </summary>
    private static string ClockKey(Entry e) => e.QueueRequestId is { Length: > 0 } q ? q : "rpc:" + e.Id;

    /// <summary>
    /// Returns the recorded first-seen time for a key, or records and returns now, dropping the
    /// oldest key once 64 are held.
    /// </summary>
    private DateTimeOffset SeenAt(string key)
    {
        foreach (var (k, d) in _approvalSeen)
            if (k == key) return d;
        var now = Now();
        _approvalSeen.Add((key, now));
        if (_approvalSeen.Count > 64) _approvalSeen.RemoveAt(0);
        return now;
    }

    /// <summary>
    /// Bumps `_seq` before dispatching, so any server request delivered before this event has a
    /// smaller `DeliveredSeq` than the current `_seq`.
    /// </summary>
    public void Receive(RpcEvent ev)
    {
        lock (_gate)
        {
            if (_shutDown) return;
            _seq++;
            var session = ev.SessionId;
            var tool = J.Str(ev.Payload, "name");
            switch (ev.Type)
            {
                case "request.cancel":
                    Withdrawn(ev);
                    break;
                case "clarify.request":
                    PromptAsked(ev);
                    break;
                case "clarify.settled":
                    PromptSettled(ev);
                    break;
                case "approval.cancelled":
                    ApprovalsCancelled(ev);
                    break;
                // A new message means the agent continued, so server requests delivered earlier
                // may already be settled; `AgentMovedOn` probes for them.
                case "message.start":
                    _liveTurns.Add(session);
                    AgentMovedOn(session);
                    break;
                case "message.delta":
                    _liveTurns.Add(session);
                    break;
                case "tool.start":
                    _liveTurns.Add(session);
                    // Arms the watch that flags a clarify whose prompt never arrives.
                    if (tool == "clarify") WatchClarify(session);
                    break;
                case "tool.complete":
                    if (tool == "clarify") ClarifySettled(session);
                    AgentMovedOn(session);
                    break;
                case "message.complete":
                case "error":
                    // Events without a session id are ignored here. Only `message.complete` drops
                    // open shared prompts; an error keeps them.
                    if (session.Length == 0) break;
                    if (ev.Type == "message.complete") DropSharedPrompts(session);
                    TurnEnded(session);
                    ClarifySettled(session);
                    AgentMovedOn(session);
                    break;
                // `running` false ends the turn only if it was marked live, so repeated idle
                // reports do not repeat the cleanup. Approvals are re-fetched when the session
                // already holds some or a link is observing it.
                case "session.info":
                {
                    var running = J.Bool(ev.Payload, "running");
                    if (running == true) _liveTurns.Add(session);
                    else if (running == false && _liveTurns.Contains(session)) TurnEnded(session);
                    if (_entries.Any(e => e.SessionId == session && e.Kind == PromptKind.Approval)
                        || LinksFor(session).Any(l => l.Observing))
                    {
                        ReplayApprovals(session);
                    }
                    break;
                }
            }
        }
        Flush();
    }

    public void Delivered(ServerRequest r)
    {
        lock (_gate)
        {
            if (_shutDown) return;
            _seq++;
            DeliveredLocked(r);
        }
        Flush();
    }

    /// <summary>
    /// Handles one server request under the lock. The order matters: an already answered id is
    /// dropped first, then window-owned methods, then unknown methods (refused with JSON-RPC
    /// -32601). A new request on an interrupted turn is answered immediately, and a clarify with no
    /// usable questions gets an empty result. After that the request refreshes an existing entry,
    /// replaces a queue-only approval with the same `request_id`, or is added as a new entry.
    /// </summary>
    private void DeliveredLocked(ServerRequest r)
    {
        var p = r.Params;
        // The session comes from the request itself, or from `session_id` in its params when the
        // request carries none.
        var session = r.SessionId.Length > 0 ? r.SessionId : (J.Str(p, "session_id") ?? "");
        if (AlreadyAnswered(r.Id, r.Epoch)) return;
        if (WindowOwned.Contains(r.Method))
        {
            if (_transport.DeclinesNotShown) SendError(r.Id, NotShownCode, NotShownMessage);
            return;
        }
        if (PromptKinds.FromMethod(r.Method) is not { } kind)
        {
            SendError(r.Id, -32601, "no handler for server request: " + r.Method);
            return;
        }
        if (_entries.All(e => e.Id != r.Id))
        {
            // A new request arriving while a linked turn is interrupted is not shown: a clarify
            // gets an empty answer and anything else gets error -32603.
            if (LinksFor(session).Any(l => l.TurnInterrupted))
            {
                if (kind == PromptKind.Clarify) SendResult(r.Id, new JsonObject());
                else SendError(r.Id, -32603, "session interrupted");
                return;
            }
        }
        if (kind == PromptKind.Clarify && ClarifyText.Normalize(J.Get(p, "questions")).Count == 0)
        {
            SendResult(r.Id, new JsonObject());
            return;
        }
        var queueRequest = kind == PromptKind.Approval && J.Str(p, "request_id") is { Length: > 0 } q ? q : null;
        var i = _entries.FindIndex(e => e.Id == r.Id);
        // A redelivery of a held request refreshes its params and epoch and counts as confirmation
        // after a reconnect.
        if (i >= 0)
        {
            var e = _entries[i];
            e.Params = p;
            e.Epoch = r.Epoch;
            e.SrqOpen = true;
            e.UnconfirmedSince = null;
            e.DeliveredSeq = _seq;
        }
        else
        {
            // Only an approval carrying `request_id` can take over a queue-only row. The
            // replacement keeps that row's first-seen time, state and pending choice, so a click
            // already in progress is not lost.
            var j = queueRequest == null ? -1 :
                _entries.FindIndex(e => !e.SrqOpen && e.QueueRequestId == queueRequest);
            if (j >= 0)
            {
                var old = _entries[j];
                _entries[j] = new Entry
                {
                    Id = r.Id,
                    Kind = kind,
                    SessionId = session,
                    Params = p,
                    SrqOpen = true,
                    QueueRequestId = queueRequest,
                    DeliveredSeq = _seq,
                    Epoch = r.Epoch,
                    FirstSeen = old.FirstSeen,
                    State = old.State,
                    Answering = old.Answering,
                };
            }
            else
            {
                var entry = new Entry
                {
                    Id = r.Id,
                    Kind = kind,
                    SessionId = session,
                    Params = p,
                    SrqOpen = true,
                    QueueRequestId = queueRequest,
                    DeliveredSeq = _seq,
                    Epoch = r.Epoch,
                    FirstSeen = Now(),
                };
                // A brand-new approval grows the stack count and bumps the revision, so a replay
                // that is already in flight does not overwrite it.
                if (kind == PromptKind.Approval)
                {
                    entry.FirstSeen = SeenAt(ClockKey(entry));
                    _stackSize[session] = _stackSize.GetValueOrDefault(session) + 1;
                    BumpApprovals(session);
                }
                // A new clarify supersedes the undelivered flag, the watch timer and the previous
                // sent summary.
                if (kind == PromptKind.Clarify)
                {
                    _undelivered.Remove(session);
                    CancelClarifyWatch(session);
                    _sent.Remove(session);
                }
                _entries.Add(entry);
                var profile = _runtimes.GetValueOrDefault(session)?.Profile;
                _arrived.Add((entry.Id, kind, session, profile));
            }
        }
        Changed(session);
    }

    /// <summary>
    /// Handles a shared clarify prompt announced by event rather than by server request. It needs a
    /// `prompt_id`, an integer `execution_generation` and a session. Answered ids are checked with
    /// epoch 0, so an answer recorded with any epoch of 0 or more, or with none yet, keeps the
    /// prompt from coming back.
    /// </summary>
    private void PromptAsked(RpcEvent ev)
    {
        var p = ev.Payload;
        var session = ev.SessionId;
        if (J.Text(p, "prompt_id") is not { } promptId
            || J.Int(p, "execution_generation") is not { } generation
            || session.Length == 0
            || AlreadyAnswered(promptId, 0)) return;

        if (_entries.FirstOrDefault(e => e.Id == promptId) is { } existing)
        {
            // A duplicate; the prompt is already held.
            existing.UnconfirmedSince = null;
            return;
        }

        var prompt = new SharedPrompt(promptId, generation);
        // Wraps the single question in the same `questions` shape a clarify request uses, so
        // normalising, showing and summarising go through one path.
        var question = new JsonObject
        {
            ["qid"] = promptId,
            ["question"] = J.Get(p, "question")?.DeepClone(),
            ["choices"] = J.Get(p, "choices")?.DeepClone() ?? new JsonArray(),
            ["multi_select"] = J.Get(p, "multi_select")?.DeepClone() ?? (JsonNode)false,
        };
        var wire = new JsonObject { ["session_id"] = session, ["questions"] = new JsonArray(question) };

        // An interrupted turn or an empty question is answered with an empty string right away;
        // the continuation observes the task, so a send failure is dropped.
        if (LinksFor(session).Any(l => l.TurnInterrupted) || ClarifyText.Normalize(J.Get(wire, "questions")).Count == 0)
        {
            _ = SharedRespondAsync(promptId, session, prompt, "").ContinueWith(_ => { }, TaskScheduler.Default);
            return;
        }
        _undelivered.Remove(session);
        CancelClarifyWatch(session);
        _sent.Remove(session);
        _entries.Add(new Entry
        {
            Id = promptId,
            Kind = PromptKind.Clarify,
            SessionId = session,
            Params = wire,
            SrqOpen = false,
            DeliveredSeq = _seq,
            FirstSeen = Now(),
            Prompt = prompt,
        });
        _arrived.Add((promptId, PromptKind.Clarify, session, _runtimes.GetValueOrDefault(session)?.Profile));
        Changed(session);
    }

    /// <summary>
    /// Removes a shared prompt that was settled elsewhere, but only while it is Open; one being
    /// answered here is left for the send path to finish.
    /// </summary>
    private void PromptSettled(RpcEvent ev)
    {
        if (J.Str(ev.Payload, "prompt_id") is not { } id) return;
        var i = _entries.FindIndex(e => e.Id == id && e.Prompt != null);
        if (i < 0 || _entries[i].State != EntryState.Open) return;
        var gone = _entries[i];
        _entries.RemoveAt(i);
        _drafts.Remove(id);
        Changed(gone.SessionId);
    }

    private void DropSharedPrompts(string session)
    {
        var mine = _entries.Where(e => e.SessionId == session && e.Prompt != null
            && e.State == EntryState.Open).ToList();
        if (mine.Count == 0) return;
        foreach (var e in mine)
        {
            _entries.Remove(e);
            _drafts.Remove(e.Id);
        }
        Changed(session);
    }

    /// <summary>
    /// Applies an authoritative list of open requests for one session. Entries of other sessions
    /// are kept. Shared prompts are checked only when the list carries `PromptIds`. A server
    /// request survives only if its id is listed. A queue-only approval survives only if it matches
    /// the pending approval's `request_id`, except in `session.events.since` replies, which leave
    /// queue rows untouched. Kept, matched entries are confirmed for the stale drop.
    /// </summary>
    public void Authoritative(OpenRequests o)
    {
        lock (_gate)
        {
            if (_shutDown || o.SessionId.Length == 0) return;
            _seq++;
            var session = o.SessionId;
            var ids = o.Ids.ToHashSet();
            var pa = o.PendingApproval;
            var promptIds = o.PromptIds?.ToHashSet();
            var silent = false;
            var bump = false;
            var keep = new List<Entry>();
            foreach (var e in _entries)
            {
                if (e.SessionId != session)
                {
                    keep.Add(e);
                    continue;
                }
                if (e.Prompt != null)
                {
                    if (promptIds != null)
                    {
                        if (!promptIds.Contains(e.Id))
                        {
                            _drafts.Remove(e.Id);
                            silent = true;
                            continue;
                        }
                        e.UnconfirmedSince = null;
                    }
                    keep.Add(e);
                    continue;
                }
                if (e.SrqOpen)
                {
                    if (ids.Contains(e.Id))
                    {
                        e.UnconfirmedSince = null;
                        keep.Add(e);
                        continue;
                    }
                    if (e.DeliveredSeq >= _seq)
                    {
                        keep.Add(e);
                        continue;
                    }
                    _drafts.Remove(e.Id);
                    if (e.Kind == PromptKind.Approval) bump = true;
                    silent = true;
                    continue;
                }
                if (o.Method != "session.events.since")
                {
                    if (pa != null && J.Str(pa, "request_id") == e.QueueRequestId)
                        e.UnconfirmedSince = null;
                    else
                    {
                        bump = true;
                        silent = true;
                        continue;
                    }
                }
                keep.Add(e);
            }
            _entries.Clear();
            _entries.AddRange(keep);
            if (bump) BumpApprovals(session);
            // A pending approval the session reports but that no entry holds is added as a
            // queue-only row.
            var qid = pa != null ? J.Str(pa, "request_id") : null;
            if (qid is { Length: > 0 } && _entries.All(e => e.QueueRequestId != qid))
            {
                AddQueueOnly(session, pa!);
                silent = true;
            }
            if (silent) Changed(session);
            // Activating or resuming a session that a link is observing also re-fetches its full
            // approval list.
            if (o.Method is "session.activate" or "session.resume"
                && LinksFor(session).Any(l => l.Observing))
            {
                ReplayApprovals(session);
            }
        }
        Flush();
    }

    /// <summary>
    /// Adds an approval known only from the approval queue. Its id is `queue:` plus the request id,
    /// and it is skipped if that id was answered recently, because answering or dismissing a queue
    /// approval records that id. The params are a copy with `session_id` added, and the clock key
    /// is the bare request id, matching `ClockKey`.
    /// </summary>
    private void AddQueueOnly(string session, JsonObject approval)
    {
        if (J.Str(approval, "request_id") is not { Length: > 0 } qid) return;
        var id = "queue:" + qid;
        if (_recentlyAnswered.Any(a => a.Id == id)) return;
        var p = (JsonObject)approval.DeepClone();
        p["session_id"] = session;
        var e = new Entry
        {
            Id = id,
            Kind = PromptKind.Approval,
            SessionId = session,
            Params = p,
            SrqOpen = false,
            QueueRequestId = qid,
            DeliveredSeq = _seq,
            FirstSeen = SeenAt(qid),
        };
        _entries.Add(e);
        _stackSize[session] = _stackSize.GetValueOrDefault(session) + 1;
        BumpApprovals(session);
        _arrived.Add((e.Id, PromptKind.Approval, session, _runtimes.GetValueOrDefault(session)?.Profile));
    }

    /// <summary>
    /// Starts a confirmation window after a reconnect. Every entry not already pending is stamped
    /// with the new generation, and after `StaleDrop` anything still stamped at or below it is
    /// dropped. For example, a reconnect stamps entries with 1, a second reconnect within 15 s
    /// cancels that timer and stamps new entries with 2, and the generation 2 timer then drops both
    /// unconfirmed sets.
    /// </summary>
    public void SocketReady()
    {
        int generation;
        lock (_gate)
        {
            if (_shutDown) return;
            generation = ++_readyGeneration;
            foreach (var e in _entries) e.UnconfirmedSince ??= generation;
            _staleTask?.Cancel();
            _staleTask?.Dispose();
            var cts = _staleTask = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _ = After(_timing.StaleDrop, cts.Token, () => DropUnconfirmed(generation));
        }
    }

    private void DropUnconfirmed(int generation)
    {
        lock (_gate)
        {
            // Confirmed entries have a null stamp, which is read as `int.MaxValue` so they never
            // match.
            var gone = _entries.Where(e => (e.UnconfirmedSince ?? int.MaxValue) <= generation).ToList();
            if (gone.Count == 0) return;
            foreach (var e in gone)
            {
                _entries.Remove(e);
                _drafts.Remove(e.Id);
            }
            foreach (var s in gone.Select(e => e.SessionId).Distinct())
            {
                BumpApprovals(s);
                Changed(s);
            }
        }
        Flush();
    }

    /// <summary>
    /// Removes a request withdrawn by the agent. An approval withdrawn with reason `timeout` also
    /// queues `ApprovalTimedOut` for its session.
    /// </summary>
    private void Withdrawn(RpcEvent ev)
    {
        if (J.Str(ev.Payload, "id") is not { } id) return;
        var i = _entries.FindIndex(e => e.Id == id);
        if (i < 0) return;
        var gone = _entries[i];
        _entries.RemoveAt(i);
        _drafts.Remove(id);
        if (gone.Kind == PromptKind.Approval)
        {
            BumpApprovals(gone.SessionId);
            if (J.Str(ev.Payload, "reason") == "timeout") _timedOut.Add(gone.SessionId);
        }
        Changed(gone.SessionId);
    }

    /// <summary>
    /// Removes approvals whose queue request ids were cancelled. Ids that are not strings are
    /// ignored, and an empty list changes nothing.
    /// </summary>
    private void ApprovalsCancelled(RpcEvent ev)
    {
        var ids = J.Arr(ev.Payload, "request_ids") ?? new JsonArray();
        var requests = ids.Select(J.AsString).Where(s => s != null)
            .Select(s => s!).ToHashSet();
        if (requests.Count == 0) return;
        var gone = _entries.Where(e =>
            e.Kind == PromptKind.Approval && e.QueueRequestId is { } q && requests.Contains(q)).ToList();
        if (gone.Count == 0) return;
        foreach (var e in gone) _entries.Remove(e);
        foreach (var s in gone.Select(e => e.SessionId).Distinct())
        {
            BumpApprovals(s);
            Changed(s);
        }
    }

    /// <summary>
    /// At the end of a turn, open queue-only approvals are removed and the list is fetched again,
    /// so any that truly remain come back. Server requests still held are probed instead.
    /// </summary>
    private void TurnEnded(string session)
    {
        _liveTurns.Remove(session);
        var stale = _entries.Where(e =>
            e.SessionId == session && e.Kind == PromptKind.Approval && !e.SrqOpen
            && e.State == EntryState.Open).ToList();
        if (stale.Count > 0)
        {
            foreach (var e in stale) _entries.Remove(e);
            BumpApprovals(session);
            Changed(session);
            ReplayApprovals(session);
        }
        if (_entries.Any(e => e.SessionId == session && e.SrqOpen)) ProbeSoon(session);
    }

    private void AgentMovedOn(string session)
    {
        // Acts only when the session holds a server request delivered before the current event;
        // requests delivered during this event are treated as fresh.
        if (!_entries.Any(e => e.SessionId == session && e.SrqOpen && e.DeliveredSeq < _seq)) return;
        ProbeSoon(session);
        if (_entries.Any(e => e.SessionId == session && e.Kind == PromptKind.Approval))
            ReplayApprovals(session);
    }

    private void ClarifySettled(string session)
    {
        CancelClarifyWatch(session);
        // Uses the non-short-circuit `|` so both the summary and the undelivered flag are cleared.
        if (_sent.Remove(session) | _undelivered.Remove(session)) Changed(session);
    }

    private void CancelClarifyWatch(string session)
    {
        if (_clarifyWatch.Remove(session, out var cts)) { cts.Cancel(); cts.Dispose(); }
    }

    /// <summary>
    /// Schedules at most one probe per session. Calls made while a timer is pending are absorbed,
    /// and the timer removes itself before probing so a later call can schedule again. It is safe
    /// to call with `_gate` already held, because the monitor is re-entrant.
    /// </summary>
    public void ProbeSoon(string session)
    {
        lock (_gate)
        {
            if (session.Length == 0 || _probeTasks.ContainsKey(session)) return;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _probeTasks[session] = cts;
            _ = After(_timing.ProbeDebounce, cts.Token, () =>
            {
                lock (_gate) _probeTasks.Remove(session);
                cts.Dispose();
                _ = ProbeAsync(session);
            });
        }
    }

    /// <summary>
    /// Asks for the session's events with `last_seen` set to `int.MaxValue`, skipping if a probe
    /// for that session is already in flight. The reply is not read here, and gateway failures are
    /// swallowed.
    /// </summary>
    public async Task ProbeAsync(string session)
    {
        JsonObject p;
        lock (_gate)
        {
            if (!_probing.Add(session)) return;
            p = new JsonObject { ["session_id"] = session, ["last_seen"] = int.MaxValue };
            if (_runtimes.GetValueOrDefault(session)?.Profile is { } profile) p["profile"] = profile;
        }
        try
        {
            await _transport.CallAsync("session.events.since", p, TimeSpan.FromSeconds(10));
        }
        catch (GatewayException)
        {
        }
        finally
        {
            lock (_gate) _probing.Remove(session);
        }
    }

    /// <summary>
    /// Does nothing if a clarify is already held. Otherwise, after `UndeliveredAfter`, it probes
    /// and, if there is still no clarify, flags the session as undelivered.
    /// </summary>
    private void WatchClarify(string session)
    {
        if (_entries.Any(e => e.SessionId == session && e.Kind == PromptKind.Clarify)) return;
        CancelClarifyWatch(session);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _clarifyWatch[session] = cts;
        _ = After(_timing.UndeliveredAfter, cts.Token, async () =>
        {
            lock (_gate)
            {
                if (_entries.Any(e => e.SessionId == session && e.Kind == PromptKind.Clarify)) return;
            }
            await ProbeAsync(session);
            lock (_gate)
            {
                // A new clarify or a settled tool may have cancelled or replaced this watch while
                // the probe ran, and in that case the flag is not set.
                if (cts.IsCancellationRequested || !_clarifyWatch.ContainsKey(session)) return;
                if (_entries.Any(e => e.SessionId == session && e.Kind == PromptKind.Clarify)) return;
                _clarifyWatch.Remove(session);
                cts.Dispose();
                _undelivered.Add(session);
                Changed(session);
            }
            Flush();
        });
    }

    /// <summary>
    /// Fetches the session's pending approvals off-thread and reconciles them. The revision taken
    /// before the call guards the result: any approval change in the meantime, or a shutdown,
    /// discards the reply, and a gateway failure is ignored.
    /// </summary>
    public void ReplayApprovals(string session)
    {
        if (session.Length == 0) return;
        int revision;
        JsonObject p;
        lock (_gate)
        {
            revision = _approvalsRevision.GetValueOrDefault(session);
            p = new JsonObject { ["session_id"] = session };
            if (_runtimes.GetValueOrDefault(session)?.Profile is { } profile) p["profile"] = profile;
        }
        _ = Task.Run(async () =>
        {
            JsonNode? r;
            try
            {
                r = await _transport.CallAsync("approval.pending", p, TimeSpan.FromSeconds(30));
            }
            catch (GatewayException)
            {
                return;
            }
            lock (_gate)
            {
                if (_shutDown || _approvalsRevision.GetValueOrDefault(session) != revision) return;
                ReconcileApprovals(session, (J.Arr(r, "approvals") ?? new JsonArray())
                    .OfType<JsonObject>().ToList());
            }
            Flush();
        });
    }

    /// <summary>
    /// Merges a fetched approval list. For example, holding q1 as a server request and q2 as a
    /// queue row, with q2 and q3 listed: q1 is absent, so a probe is scheduled rather than removing
    /// it; q2 is confirmed; and q3 is added as a queue row. Only absent queue rows are removed.
    /// </summary>
    private void ReconcileApprovals(string session, List<JsonObject> listed)
    {
        var requests = listed.Select(a => J.Str(a, "request_id"))
            .Where(r => r != null).Select(r => r!).ToHashSet();
        var absent = _entries.Where(e => e.SessionId == session && e.Kind == PromptKind.Approval
            && e.State == EntryState.Open
            && e.QueueRequestId != null && !requests.Contains(e.QueueRequestId)).ToList();
        if (absent.Any(e => e.SrqOpen)) ProbeSoon(session);
        var dimmed = absent.Where(e => !e.SrqOpen).ToList();
        var changed = dimmed.Count > 0;
        foreach (var e in dimmed) _entries.Remove(e);
        foreach (var a in listed)
        {
            if (J.Str(a, "request_id") is not { Length: > 0 } request) continue;
            if (_entries.Any(e => e.QueueRequestId == request)) continue;
            AddQueueOnly(session, a);
            changed = true;
        }
        foreach (var e in _entries.Where(e => e.SessionId == session
            && e.Kind == PromptKind.Approval && e.QueueRequestId != null
            && requests.Contains(e.QueueRequestId)))
        {
            e.UnconfirmedSince = null;
        }
        if (changed)
        {
            BumpApprovals(session);
            Changed(session);
        }
    }

    /// <summary>
    /// Called on every approval change. Once no approval rows remain for the session, the stack
    /// count drops to zero.
    /// </summary>
    private void BumpApprovals(string s)
    {
        _approvalsRevision[s] = _approvalsRevision.GetValueOrDefault(s) + 1;
        // A session with no approval rows resets its stack count.
        if (_entries.All(e => e.SessionId != s || e.Kind != PromptKind.Approval))
            _stackSize[s] = 0;
    }

    /// <summary>
    /// Records an id as answered now. Any older record for the same id is replaced, and only the
    /// newest 128 records are kept.
    /// </summary>
    private void NoteAnswered(string id, int? epoch = null)
    {
        PruneRecentlyAnswered();
        _recentlyAnswered.RemoveAll(a => a.Id == id);
        _recentlyAnswered.Add(new Answered { Id = id, At = Now(), Epoch = epoch });
        if (_recentlyAnswered.Count > 128) _recentlyAnswered.RemoveRange(0, _recentlyAnswered.Count - 128);
    }

    /// <summary>
    /// Stores the epoch the transport reports for a response, which lets a later, newer delivery
    /// through.
    /// </summary>
    private void AnsweredOn(string id, int epoch)
    {
        lock (_gate)
        {
            if (_recentlyAnswered.FirstOrDefault(a => a.Id == id) is { } a) a.Epoch = epoch;
        }
    }

    private void ForgetAnswered(string id)
    {
        lock (_gate) _recentlyAnswered.RemoveAll(a => a.Id == id);
    }

    /// <summary>
    /// Suppresses redeliveries of answered ids. For example, with an answer recorded on epoch 3, a
    /// delivery on epoch 3 is dropped, while epoch 4 clears the record and is accepted. A record
    /// with no epoch yet suppresses every delivery.
    /// </summary>
    private bool AlreadyAnswered(string id, int deliveredOn)
    {
        PruneRecentlyAnswered();
        if (_recentlyAnswered.FirstOrDefault(a => a.Id == id) is not { } seen) return false;
        if (seen.Epoch is { } epoch && deliveredOn > epoch)
        {
            _recentlyAnswered.Remove(seen);
            return false;
        }
        return true;
    }

    private void PruneRecentlyAnswered()
    {
        var cutoff = Now() - _timing.RecentlyAnsweredTtl;
        _recentlyAnswered.RemoveAll(a => a.At < cutoff);
    }

    /// <summary>
    /// Records the answer before sending, so a redelivery that arrives while the reply is in flight
    /// is suppressed. On a gateway failure the record is cleared, so the request can be handled
    /// again.
    /// </summary>
    private void SendResult(string id, JsonNode? result)
    {
        NoteAnswered(id);
        _ = Task.Run(async () =>
        {
            try
            {
                var epoch = await _transport.RespondAsync(id, result);
                AnsweredOn(id, epoch);
            }
            catch (GatewayException)
            {
                ForgetAnswered(id);
            }
        });
    }

    private void SendError(string id, int code, string message)
    {
        NoteAnswered(id);
        _ = Task.Run(async () =>
        {
            try
            {
                var epoch = await _transport.FailAsync(id, code, message);
                AnsweredOn(id, epoch);
            }
            catch (GatewayException)
            {
                ForgetAnswered(id);
            }
        });
    }

    /// <summary>
    /// Sends one response for a held server request, turning a gateway failure into a
    /// `PromptAnswerException` flagged as offline when the error code says so or the transport is
    /// disconnected.
    /// </summary>
    private async Task RespondOnceAsync(string id, JsonNode? result, string offline, string failed)
    {
        lock (_gate) NoteAnswered(id);
        try
        {
            var epoch = await _transport.RespondAsync(id, result);
            AnsweredOn(id, epoch);
        }
        catch (GatewayException e)
        {
            ForgetAnswered(id);
            if (e.Code == "offline" || !_transport.Connected) throw new PromptAnswerException(offline, true);
            throw new PromptAnswerException(failed, false);
        }
    }

    /// <summary>
    /// Answers a shared prompt through `clarify.respond`, naming its prompt id and execution
    /// generation. On failure the answered record is cleared and a clarify-specific exception is
    /// thrown.
    /// </summary>
    private async Task SharedRespondAsync(string id, string session, SharedPrompt prompt, string answer)
    {
        JsonObject p;
        lock (_gate)
        {
            p = new JsonObject
            {
                ["session_id"] = session,
                ["prompt_id"] = prompt.PromptId,
                ["execution_generation"] = prompt.Generation,
                ["answer"] = answer,
            };
            if (_runtimes.GetValueOrDefault(session)?.Profile is { } profile) p["profile"] = profile;
            NoteAnswered(id);
        }
        try
        {
            await _transport.CallAsync("clarify.respond", p, _timing.LockTimeout);
        }
        catch (GatewayException e)
        {
            ForgetAnswered(id);
            throw new PromptAnswerException(IsOffline(e) ? Offline : ClarifyFailed, IsOffline(e));
        }
    }

    private bool IsOffline(GatewayException e) =>
        e.Code == "offline" || !_transport.Connected;

    /// <summary>
    /// Answers an approval that is still Open. It marks the entry Answering and flushes first so
    /// the choice shows at once, then responds directly for server requests or through
    /// `approval.respond` for queue rows. On failure the entry goes back to Open and the error is
    /// rethrown.
    /// </summary>
    public async Task AnswerApprovalAsync(string id, ApprovalChoice choice)
    {
        Entry entry;
        lock (_gate)
        {
            var e = _entries.FirstOrDefault(e => e.Id == id);
            if (e == null || e.Kind != PromptKind.Approval || e.State != EntryState.Open) return;
            entry = e;
            e.State = EntryState.Answering;
            e.Answering = choice;
            Changed(e.SessionId);
        }
        Flush();
        try
        {
            if (entry.SrqOpen)
                await RespondOnceAsync(id,
                    new JsonObject { ["choice"] = ApprovalChoices.Wire(choice) }, ApprovalOffline, ApprovalFailed);
            else
                await ApprovalRespondAsync(entry, choice);
        }
        catch (PromptAnswerException)
        {
            lock (_gate)
            {
                if (_entries.FirstOrDefault(e => e.Id == id) is { } back)
                {
                    back.State = EntryState.Open;
                    back.Answering = null;
                    Changed(entry.SessionId);
                }
            }
            Flush();
            throw;
        }
        lock (_gate)
        {
            // Recording the queue id blocks `AddQueueOnly` from reviving this approval from a
            // replay that has not yet caught up.
            if (entry.QueueRequestId is { } q) NoteAnswered("queue:" + q);
        }
        Leave(id, entry.SessionId);
        ReplayApprovals(entry.SessionId);
    }

    /// <summary>
    /// Returns a copy of a held request's params with its binding details, or null once the request
    /// is gone.
    /// </summary>
    public HeldRequest? Held(string id)
    {
        lock (_gate)
        {
            if (_entries.FirstOrDefault(e => e.Id == id) is not { } e) return null;
            var rt = _runtimes.GetValueOrDefault(e.SessionId);
            return new HeldRequest(e.Id, e.Kind, e.SessionId, (JsonObject)e.Params.DeepClone(), rt?.Profile, rt?.StoredId);
        }
    }

    /// <summary>
    /// Polls every 200 ms, up to six seconds by default, for the approval to be held and Open, then
    /// answers it. It returns Gone if the id was answered recently or the deadline passes; errors
    /// from the answer itself propagate.
    /// </summary>
    public async Task<AlertAnswer> AnswerApprovalFromAlertAsync(
        string id, ApprovalChoice choice, TimeSpan? within = null)
    {
        var deadline = DateTime.UtcNow + (within ?? TimeSpan.FromSeconds(6));
        while (true)
        {
            bool open;
            lock (_gate)
            {
                if (_recentlyAnswered.Any(a => a.Id == id)) return AlertAnswer.Gone;
                open = _entries.Any(e =>
                    e.Id == id && e.Kind == PromptKind.Approval && e.State == EntryState.Open);
            }
            if (open)
            {
                await AnswerApprovalAsync(id, choice);
                return AlertAnswer.Sent;
            }
            if (DateTime.UtcNow >= deadline) return AlertAnswer.Gone;
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Answers a queue-only approval. When already disconnected it fails before recording an
    /// answer. A first timeout is retried once with the same params; any other failure clears the
    /// record and throws.
    /// </summary>
    private async Task ApprovalRespondAsync(Entry entry, ApprovalChoice choice)
    {
        if (!_transport.Connected) throw new PromptAnswerException(ApprovalOffline, true);
        var p = new JsonObject { ["session_id"] = entry.SessionId, ["choice"] = ApprovalChoices.Wire(choice), ["all"] = false };
        lock (_gate)
        {
            if (entry.QueueRequestId is { } queueRequest) p["request_id"] = queueRequest;
            if (_runtimes.GetValueOrDefault(entry.SessionId)?.Profile is { } profile) p["profile"] = profile;
            NoteAnswered(entry.Id);
        }
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await _transport.CallAsync("approval.respond", p, _timing.ApprovalRespondTimeout);
            }
            catch (GatewayException e) when (e.Code == "timeout" && attempt == 1)
            {
                continue;
            }
            catch (GatewayException e)
            {
                ForgetAnswered(entry.Id);
                throw new PromptAnswerException(IsOffline(e) ? ApprovalOffline : ApprovalFailed, IsOffline(e));
            }
            break;
        }
    }

    /// <summary>
    /// Removes an expired approval and denies it in the background, through a direct response for
    /// server requests or `approval.respond` for queue rows. A failed deny send is ignored.
    /// </summary>
    public void DismissExpiredApproval(string id)
    {
        lock (_gate)
        {
            var i = _entries.FindIndex(e => e.Id == id);
            if (i < 0) return;
            var gone = _entries[i];
            _entries.RemoveAt(i);
            if (gone.QueueRequestId is { } q) NoteAnswered("queue:" + q);
            BumpApprovals(gone.SessionId);
            Changed(gone.SessionId);
            if (gone.SrqOpen)
            {
                SendResult(id, new JsonObject { ["choice"] = "deny" });
            }
            else
            {
                NoteAnswered(id);
                var p = new JsonObject { ["session_id"] = gone.SessionId, ["choice"] = "deny", ["all"] = false };
                if (gone.QueueRequestId is { } queueRequest) p["request_id"] = queueRequest;
                if (_runtimes.GetValueOrDefault(gone.SessionId)?.Profile is { } profile) p["profile"] = profile;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _transport.CallAsync("approval.respond", p, TimeSpan.FromSeconds(30));
                    }
                    catch (GatewayException)
                    {
                        // Best-effort cleanup.
                    }
                });
            }
        }
        Flush();
    }

    /// <summary>
    /// Shows the entry as Leaving for the `Leaving` delay and then removes it. The removal is
    /// skipped if something else already removed it.
    /// </summary>
    private void Leave(string id, string session)
    {
        lock (_gate)
        {
            var e = _entries.FirstOrDefault(e => e.Id == id);
            if (e == null) return;
            e.State = EntryState.Leaving;
            Changed(session);
        }
        Flush();
        _ = After(_timing.Leaving, _life.Token, () =>
        {
            lock (_gate)
            {
                var i = _entries.FindIndex(e => e.Id == id);
                if (i < 0) return;
                _entries.RemoveAt(i);
                BumpApprovals(session);
                Changed(session);
            }
            Flush();
        });
    }

    /// <summary>
    /// Sends the staged answers, one per question id. A request answers with its
    /// <c>answers</c> map; a shared prompt takes one answer, the lone text or the map as JSON.
    /// </summary>
    public async Task SendClarifyAsync(string requestId, IReadOnlyList<(string Qid, string Text)> answers)
    {
        Entry entry;
        lock (_gate)
        {
            var e = _entries.FirstOrDefault(e => e.Id == requestId);
            if (e == null || e.Kind != PromptKind.Clarify || e.State != EntryState.Open) return;
            entry = e;
            e.State = EntryState.Answering;
            Changed(e.SessionId);
        }
        Flush();
        // Repeated question ids overwrite each other, so the last text for an id wins.
        var map = new JsonObject();
        foreach (var (qid, text) in answers) map[qid] = text;
        try
        {
            // A shared prompt takes a single string: the lone answer as is, or the whole map as
            // JSON text, for example {"a":"x","b":"y"}.
            if (entry.Prompt is { } prompt)
                await SharedRespondAsync(requestId, entry.SessionId, prompt,
                    answers.Count == 1 ? answers[0].Text : map.ToJsonString());
            else
                await RespondOnceAsync(requestId, new JsonObject { ["answers"] = map }, Offline, ClarifyFailed);
        }
        catch (PromptAnswerException)
        {
            lock (_gate)
            {
                if (_entries.FirstOrDefault(e => e.Id == requestId) is { } back)
                {
                    back.State = EntryState.Open;
                    Changed(entry.SessionId);
                }
            }
            Flush();
            throw;
        }
        // The summary reads each answer as sent; a checkbox answer's JSON array reads as comma text.
        FinishClarify(entry, ClarifyText.Normalize(J.Get(entry.Params, "questions")).Select(q =>
        {
            // A question with no staged answer reads as empty text, because the default tuple
            // carries a null text.
            string text = answers.FirstOrDefault(a => a.Qid == q.Qid).Text ?? "";
            return new SentClarifyRow(q.Question, q.MultiSelect && J.Parse(text) is JsonArray picks
                ? string.Join(", ", picks.Select(n => J.AsString(n) ?? ""))
                : text);
        }).ToList());
    }

    /// <summary>
    /// Sends an empty answer, an empty string for shared prompts or an empty result object for
    /// requests, and then stores a summary marked as skipped.
    /// </summary>
    public async Task SkipClarifyAsync(string requestId)
    {
        Entry entry;
        lock (_gate)
        {
            var e = _entries.FirstOrDefault(e => e.Id == requestId);
            if (e == null || e.Kind != PromptKind.Clarify || e.State != EntryState.Open) return;
            entry = e;
            e.State = EntryState.Answering;
            Changed(e.SessionId);
        }
        Flush();
        try
        {
            if (entry.Prompt is { } prompt)
                await SharedRespondAsync(requestId, entry.SessionId, prompt, "");
            else
                await RespondOnceAsync(requestId, new JsonObject(), Offline, ClarifyFailed);
        }
        catch (PromptAnswerException)
        {
            lock (_gate)
            {
                if (_entries.FirstOrDefault(e => e.Id == requestId) is { } back)
                {
                    back.State = EntryState.Open;
                    Changed(entry.SessionId);
                }
            }
            Flush();
            throw;
        }
        FinishClarify(entry, ClarifyStaging.SentRows(
            ClarifyText.Normalize(J.Get(entry.Params, "questions")),
            new Dictionary<string, ClarifyStage>(),
            skipped: true));
    }

    /// <summary>
    /// Keeps an existing answered record so its epoch survives, removes the entry and its draft,
    /// and stores the summary shown until the clarify tool settles.
    /// </summary>
    private void FinishClarify(Entry entry, IReadOnlyList<SentClarifyRow> rows)
    {
        lock (_gate)
        {
            if (!_recentlyAnswered.Any(a => a.Id == entry.Id)) NoteAnswered(entry.Id);
            _entries.RemoveAll(e => e.Id == entry.Id);
            _drafts.Remove(entry.Id);
            _sent[entry.SessionId] = new SentClarify(entry.Id, rows);
            Changed(entry.SessionId);
        }
        Flush();
    }

    /// <summary>
    /// Answers an Open value prompt with `value`, restoring Open and rethrowing on failure, and
    /// removes the entry once the response succeeds.
    /// </summary>
    public async Task AnswerValueAsync(string requestId, string value)
    {
        Entry entry;
        lock (_gate)
        {
            var e = _entries.FirstOrDefault(e => e.Id == requestId);
            if (e == null || e.State != EntryState.Open || !PromptKinds.IsValuePrompt(e.Kind)) return;
            entry = e;
            e.State = EntryState.Answering;
            Changed(e.SessionId);
        }
        Flush();
        try
        {
            await RespondOnceAsync(requestId,
                new JsonObject { ["value"] = value }, Offline, ValueFailed(entry.Kind));
        }
        catch (PromptAnswerException)
        {
            lock (_gate)
            {
                if (_entries.FirstOrDefault(e => e.Id == requestId) is { } back)
                {
                    back.State = EntryState.Open;
                    Changed(entry.SessionId);
                }
            }
            Flush();
            throw;
        }
        lock (_gate)
        {
            _entries.RemoveAll(e => e.Id == requestId);
            Changed(entry.SessionId);
        }
        Flush();
    }

    /// <summary>
    /// Returns the approval timeout for a profile, reusing a cached value younger than
    /// `TimeoutCacheTtl` unless `fresh` is set. When the config call returns null, the last cached
    /// value is used even if old, and otherwise the default.
    /// </summary>
    public async Task<TimeSpan> ApprovalTimeoutAsync(string? profile, bool fresh)
    {
        var key = profile ?? "";
        lock (_gate)
        {
            if (!fresh && _timeouts.TryGetValue(key, out var cached)
                && Now() - cached.At < _timing.TimeoutCacheTtl)
            {
                return cached.Timeout;
            }
        }
        var r = await _transport.ConfigAsync(profile);
        lock (_gate)
        {
            if (r == null)
                return _timeouts.TryGetValue(key, out var stale) ? stale.Timeout : ApprovalExpiry.DefaultTimeout;
            var value = ApprovalExpiry.Timeout(r);
            _timeouts[key] = (value, Now());
            return value;
        }
    }

    /// <summary>
    /// Only records the session; nothing is raised until `Flush`.
    /// </summary>
    private void Changed(string session) => _dirty.Add(session);

    /// <summary>
    /// Snapshots all pending notifications under the lock and raises them after it, in a fixed
    /// order: link changes, NeedsInput changes, removed ids, arrivals, then timeouts. It returns
    /// early when nothing is pending.
    /// </summary>
    private void Flush()
    {
        List<ChatQuestions> links;
        var tells = new List<(string Session, string? Profile, string? StoredId, NeedsInput? Needs)>();
        HashSet<string>? removed = null;
        List<(string Id, PromptKind Kind, string Session, string? Profile)> arrived;
        List<string> timedOut;
        lock (_gate)
        {
            if (_dirty.Count == 0 && _arrived.Count == 0 && _timedOut.Count == 0) return;
            var sessions = _dirty.ToList();
            _dirty.Clear();
            links = _links.Where(l => sessions.Any(l.Covers)).ToList();
            foreach (var s in sessions)
            {
                // Sessions with no runtime binding never get NeedsInput reports.
                if (!_runtimes.TryGetValue(s, out var rt)) continue;
                var needs = PromptsLocked([s]).NeedsInput;
                var told = _toldNeeds.TryGetValue(s, out var t) ? t : ((NeedsInput Needs, string? StoredId)?)null;
                // With nothing reported before, only a non-null need is raised. With a need
                // already reported, the change is skipped when both the need and the stored id are
                // unchanged, so rebinding to a new stored id reports the need again.
                if (told == null ? needs == null : told.Value.Needs == needs && told.Value.StoredId == rt.StoredId)
                    continue;
                if (needs is { } n) _toldNeeds[s] = (n, rt.StoredId);
                else _toldNeeds.Remove(s);
                tells.Add((s, rt.Profile, rt.StoredId, needs));
            }
            var ids = _entries.Select(e => e.Id).ToHashSet();
            // Ids held at the last flush but missing now are reported as removed.
            if (!ids.SetEquals(_knownIds))
            {
                removed = _knownIds.Except(ids).ToHashSet();
                _knownIds = ids;
            }
            arrived = _arrived.ToList();
            _arrived.Clear();
            timedOut = _timedOut.ToList();
            _timedOut.Clear();
        }
        foreach (var l in links) l.RaiseChanged();
        foreach (var (session, profile, storedId, needs) in tells)
            NeedsInputChanged?.Invoke(session, profile, storedId, needs);
        if (removed is { Count: > 0 }) Removed?.Invoke(removed);
        foreach (var (id, kind, session, profile) in arrived)
            Arrived?.Invoke(id, kind, session, profile);
        foreach (var session in timedOut) ApprovalTimedOut?.Invoke(session);
    }

    /// <summary>
    /// Waits, then runs the action unless the token was cancelled. A zero wait runs it without
    /// delay, and gateway failures from the action are dropped.
    /// </summary>
    private static async Task After(TimeSpan wait, CancellationToken ct, Func<Task> action)
    {
        try
        {
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (ct.IsCancellationRequested) return;
        try
        {
            await action();
        }
        catch (GatewayException)
        {
            // Best-effort work.
        }
    }

    private static Task After(TimeSpan wait, CancellationToken ct, Action action) =>
        After(wait, ct, () => { action(); return Task.CompletedTask; });

    /// <summary>
    /// Shuts down once. It cancels all timers, clears the prompts and marks every affected session
    /// dirty, so the final `Flush` reports their removals and cleared needs. Links and bindings are
    /// cleared only after that flush, because it needs them.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_shutDown) return;
            _shutDown = true;
            _life.Cancel();
            var all = _entries.Select(e => e.SessionId)
                .Concat(_sent.Keys).Concat(_undelivered).Distinct().ToList();
            _entries.Clear();
            _drafts.Clear();
            _sent.Clear();
            _undelivered.Clear();
            _recentlyAnswered.Clear();
            foreach (var s in all) Changed(s);
        }
        Flush();
        lock (_gate)
        {
            _links.Clear();
            _runtimes.Clear();
            _runtimeOrder.Clear();
        }
    }

    /// <summary>
    /// One held prompt: a server request, a queue-only approval, or a shared clarify prompt.
    /// </summary>
    private sealed class Entry
    {
        public required string Id;
        public required PromptKind Kind;
        public required string SessionId;
        public required JsonObject Params;
        /// <summary>
        /// True for server requests, which are answered by response; false for queue-only approvals
        /// and shared prompts.
        /// </summary>
        public bool SrqOpen;
        public string? QueueRequestId;
        /// <summary>
        /// Value of `_seq` when the entry was last delivered, compared in `AgentMovedOn` and
        /// `Authoritative`.
        /// </summary>
        public long DeliveredSeq;
        public int Epoch;
        public DateTimeOffset FirstSeen;
        public EntryState State;
        public ApprovalChoice? Answering;
        /// <summary>
        /// Reconnect generation that the entry still needs confirming under; null once confirmed.
        /// </summary>
        public int? UnconfirmedSince;
        /// <summary>
        /// Set only for shared clarify prompts, which are answered through `clarify.respond`.
        /// </summary>
        public SharedPrompt? Prompt;
    }

    private sealed record SharedPrompt(string PromptId, long Generation);

    /// <summary>
    /// Open accepts an answer, Answering has a send in flight, and Leaving is shown briefly after
    /// success before removal.
    /// </summary>
    private enum EntryState { Open, Answering, Leaving }

    private sealed record Runtime(string Profile, string? StoredId);

    /// <summary>
    /// An answered id with the time it was recorded and, once known, the epoch it was answered on.
    /// </summary>
    private sealed class Answered
    {
        public required string Id;
        public DateTimeOffset At;
        public int? Epoch;
    }
}

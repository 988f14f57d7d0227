using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Activity;
using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Rpc;
using Taltedex.Core.Sessions;
using Seat = Taltedex.Core.Groups.DeliveryMessages.Seat;

namespace Taltedex.Core.Chat;

/// <summary>
/// This device's running turns and the surfaces they resolve onto: the working dot per chat and the
/// per-chat live step line. A turn is tracked by its runtime session id; the value is the session's
/// profile and stored id together, because the stored id may settle mid-turn and events name the
/// runtime, not the chat.
/// <para>
/// Chats on screen handle their own events; off screen, an ended turn clears its row here and reports
/// its reply and outcome.
/// </para>
/// </summary>
public sealed class TurnRows
{
  private readonly object _gate = new();
  /// <summary>
  /// Keyed by runtime session id. The stored id passes through Id first, so an empty id and a null
  /// id compare as the same unsaved chat.
  /// </summary>
  private readonly Dictionary<string, (string Profile, string? StoredId)> _running = new();
  private readonly HashSet<ChatSession> _onScreen = new();
  private readonly LiveSteps _steps = new();

  public ChatsWorking Working { get; } = new();

  /// <summary>
  /// Every runtime session's live-step line, as a copy.
  /// </summary>
  public IReadOnlyDictionary<string, string> StepsByRuntime
  {
    // Copied under the lock, so callers can enumerate the copy while events keep updating the
    // lines.
    get { lock (_gate) return new Dictionary<string, string>(_steps.ByRuntime); }
  }

  /// <summary>
  /// The seats the step lines are rendered against. Defaults to <see cref="DeliveryRoster.Seats"/>.
  /// </summary>
  public Func<IReadOnlyList<Seat>> Roster { get; set; } = () => DeliveryRoster.Seats;

  public event Action<TurnRowsChange>? Changed;

  /// <summary>Whether this runtime session is tracked as running.</summary>
  public bool Tracks(string runtimeId) { lock (_gate) return _running.ContainsKey(runtimeId); }

  /// <summary>Off-screen prompt edges (room open, send accepted, stop). Returns the change for
  /// imperative feeds.</summary>
  public TurnRowsChange Running(string profile, string? storedId, string? runtimeId, bool running, bool external)
  {
    var id = Id(storedId);
    lock (_gate)
    {
      if (runtimeId is not null)
      {
        if (running)
        {
          // A fresh turn on a chat replaces any other runtime tracked for the same chat.
          foreach (var k in _running.Where(kv => kv.Key != runtimeId && kv.Value.Profile == profile && kv.Value.StoredId == id)
             .Select(kv => kv.Key).ToList())
            _running.Remove(k);
          _running[runtimeId] = (profile, id);
        }
        else _running.Remove(runtimeId);
      }
      else if (!running && id is not null)
        foreach (var k in _running.Where(kv => kv.Value.Profile == profile && kv.Value.StoredId == id)
           .Select(kv => kv.Key).ToList()) _running.Remove(k);
    }
    // The dot stays lit while either own or external work runs. Set reports whether the dot
    // actually flipped.
    var lit = Working.Set(profile, id, running || external);
    // A stored id counts as ended only when neither this device nor an external run keeps the chat
    // working.
    return Done(profile, lit, ended: !running && !external ? id : null);
  }

  /// <summary>The per-chat external run state moved: the dot reads the OR of it and the chat's own
  /// running state.</summary>
  public TurnRowsChange External(string profile, string? storedId, bool working, bool ownRunning)
    => Done(profile, Working.Set(profile, Id(storedId), working || ownRunning));

  /// <summary>The new-chat draft saved and wore its id: the dot moves to the saved chat.</summary>
  public TurnRowsChange Resolved(string profile, string? runtimeId, string? from, string? to)
  {
    var old = Id(from);
    lock (_gate)
      // Only while this runtime is still tracked under the old id.
      if (runtimeId != null && _running.TryGetValue(runtimeId, out var at) && at.StoredId == old)
        _running[runtimeId] = (at.Profile, to);
    return Done(profile, Working.Move(profile, old, to));
  }

  /// <summary>A chat's runtime session was bound: track it under the new runtime id while running.</summary>
  public void Bound(string profile, string? storedId, string? old, string now, bool running)
  {
    // While not running nothing is tracked, and an earlier runtime entry is left as it is.
    if (!running) return;
    lock (_gate)
    {
      // A rebind drops the old runtime key, so one chat never keeps two rows.
      if (old is not null && old != now) _running.Remove(old);
      _running[now] = (profile, Id(storedId));
    }
  }

  /// <summary>A chat closed: fall back to its fields' verdicts for the shared tables.</summary>
  public TurnRowsChange Closed(string profile, string? storedId, string? runtimeId, bool running)
  {
    var id = Id(storedId);
    var keep = false;
    lock (_gate)
    {
      if ((keep = running && runtimeId is not null)) _running[runtimeId!] = (profile, id);
      else if (runtimeId is not null) _running.Remove(runtimeId);
    }
    return Done(profile, Working.Set(profile, id, keep));
  }

  /// <summary>
  /// One event off the wire. The step lines are updated for every event; on screen only the outcome
  /// of an ended turn is reported, off screen an ended turn also releases its row.
  /// </summary>
  public TurnRowsChange Event(RpcEvent e, bool onScreen, string? screenProfile = null)
  {
    if (e.SessionId.Length == 0) return TurnRowsChange.None;
    var seats = Roster();
    bool steps;
    lock (_gate) steps = _steps.Handle(e, seats);
    var end = e.Type is "message.complete" or "error";
    if (onScreen)
    {
      var outcome = end && screenProfile is not null ? Outcome(e, screenProfile) : null;
      return Done(null, false, null, null, outcome, null, steps);
    }
    // Off screen, only an ended turn releases its row.
    var ready = e.Type switch
    {
      "message.complete" or "error" => true,
      "session.info" when e.Payload?["running"]?.GetValueKind() == JsonValueKind.False => true,
      _ => false,
    };
    if (!ready) return Done(null, false, null, null, null, null, steps);
    (string Profile, string? StoredId) claimed;
    lock (_gate)
      if (!_running.Remove(e.SessionId, out claimed)) return Done(null, false, null, null, null, null, steps);
      else steps |= _steps.Clear(e.SessionId);
    var finalText = e.Type == "message.complete" ? StringValue(e.Payload?["text"]) : null;
    return Done(claimed.Profile, Working.Set(claimed.Profile, claimed.StoredId, false),
      claimed.StoredId, finalText is null ? null : new OffScreenReply(claimed.Profile, claimed.StoredId, finalText),
      end ? Outcome(e, claimed.Profile) : null, new StepEnd(claimed.Profile, claimed.StoredId), steps);
  }

  /// <summary>An ended turn's outcome: failed on an error event, an error status or a truthy error;
  /// none for a partial end; otherwise succeeded.</summary>
  public static TurnOutcome? Outcome(RpcEvent e, string profile)
  {
    var d = e.Payload as JsonObject ?? new JsonObject();
    if (e.Type == "error" || StringValue(d["status"]) == "error" || ActivityJson.IsTruthy(d["error"]))
    {
      // The message falls back from a non-blank message, to a non-blank error, to any string text.
      var message = NonBlank(d["message"]) ?? NonBlank(d["error"]) ?? StringValue(d["text"]);
      var reason = StringValue(d["data"]?["reason"]) ?? StringValue(d["reason"]);
      return new TurnOutcome(profile, true, message, reason);
    }
    // A partial end yields no outcome at all, neither succeeded nor failed.
    return d["partial"] is JsonValue partial && partial.GetValueKind() == JsonValueKind.True ? null : new TurnOutcome(profile, false, null, null);
  }

  /// <summary>
  /// The socket reconnected: every tracked runtime the reconnect did not hear about is dropped, with
  /// its working dot and step line.
  /// </summary>
  public TurnRowsChange Reconnected(IReadOnlySet<string> heard)
  {
    List<(string Profile, string? StoredId)> gone;
    bool steps;
    lock (_gate)
    {
      // Keys are copied to a list first, because removing from a Dictionary while enumerating it
      // throws.
      var dropped = _running.Keys.Where(k => !heard.Contains(k)).ToList();
      gone = dropped.Select(k => _running[k]).ToList();
      steps = false;
      foreach (var k in dropped) { _running.Remove(k); steps |= _steps.Clear(k); }
    }
    // The dots are cleared outside the lock. Each profile is listed once even if several of its
    // chats went dark.
    var ended = new List<string>();
    foreach (var (profile, storedId) in gone)
      if (Working.Set(profile, storedId, false) && !ended.Contains(profile)) ended.Add(profile);
    var stepEnds = gone.Select(d => new StepEnd(d.Profile, d.StoredId)).ToList();
    // No stored ids are reported as ended here, so ApplyTo calls no TurnEnded for a reconnect.
    var change = new TurnRowsChange(ended, Array.Empty<string>(), null, null, stepEnds, steps);
    if (!change.IsEmpty) Changed?.Invoke(change);
    return change;
  }

  /// <summary>Drops every tracked turn, chat on screen, working dot and step line.</summary>
  public TurnRowsChange Reset()
  {
    List<string> ended;
    bool steps;
    lock (_gate)
    {
      _running.Clear(); _onScreen.Clear();
      ended = Working.Clear();
      // Counted before _steps.Reset, so the flag says whether any line was actually removed.
      steps = _steps.ByRuntime.Count > 0;
      _steps.Reset();
    }
    var change = new TurnRowsChange(ended, Array.Empty<string>(), null, null, null, steps);
    if (!change.IsEmpty) Changed?.Invoke(change);
    return change;
  }

  public void Listen(RpcConnection rpc)
  {
    rpc.Event += OnSocketEvent;
    rpc.Reconnected += OnSocketReconnected;
  }
  public void Unlisten(RpcConnection rpc)
  {
    rpc.Event -= OnSocketEvent;
    rpc.Reconnected -= OnSocketReconnected;
  }

  /// <summary>The socket whose events are followed.</summary>
  private RpcConnection? _socket;

  /// <summary>Follows this socket's events instead of the prior one's; leaving a socket resets the
  /// tracked turns.</summary>
  public TurnRowsChange UseSocket(RpcConnection? rpc)
  {
    RpcConnection? prior;
    lock (_gate)
    {
      // Handing over the same socket again is a no-op and does not reset.
      if (ReferenceEquals(rpc, _socket)) return TurnRowsChange.None;
      prior = _socket; _socket = rpc;
    }
    var change = TurnRowsChange.None;
    if (prior is not null) { Unlisten(prior); change = Reset(); }
    if (rpc is not null) Listen(rpc);
    return change;
  }

  /// <summary>
  /// A chat being on screen, device-wide: its run-state edges feed the shared tables while it stays
  /// open. The returned handle stops that when the room closes and falls back to the chat's verdicts
  /// through <see cref="Closed"/>.
  /// </summary>
  public IDisposable Follow(ChatSession chat)
  {
    var runtime = chat.RuntimeId;
    var runtimeGate = new object();
    // Handlers do nothing once the chat has left _onScreen. Reset clears that set without
    // unsubscribing, so this check is what silences them.
    bool Open() { lock (_gate) return _onScreen.Contains(chat); }
    void OnRunning(bool running)
    {
      if (Open()) Running(chat.Profile, chat.StoredId, chat.RuntimeId, running, chat.ExternalWorking);
    }
    void OnExternal(bool working)
    {
      if (Open()) External(chat.Profile, chat.StoredId, working, chat.Busy);
    }
    void OnResolved(string? from, string? to)
    {
      if (Open()) Resolved(chat.Profile, chat.RuntimeId, from, to);
    }
    void OnBound(string now)
    {
      if (!Open()) return;
      string? old;
      // Swapping under runtimeGate hands the previous runtime to Bound, so the next bind can drop
      // it even if two binds race.
      lock (runtimeGate) { old = runtime; runtime = now; }
      Bound(chat.Profile, chat.StoredId, old, now, chat.Busy);
    }

    lock (_gate) _onScreen.Add(chat);
    chat.RunningChanged += OnRunning; chat.ExternalWorkChanged += OnExternal;
    chat.StoredIdResolved += OnResolved; chat.RuntimeBound += OnBound;
    // A chat that is already busy when opened lights its dot at once instead of waiting for the
    // next edge.
    if (chat.Busy) OnRunning(true);
    return new Leave(() =>
    {
      chat.RunningChanged -= OnRunning; chat.ExternalWorkChanged -= OnExternal;
      chat.StoredIdResolved -= OnResolved; chat.RuntimeBound -= OnBound;
      bool removed;
      lock (_gate) removed = _onScreen.Remove(chat);
      // Closed runs only if this call removed the chat. After a Reset the chat is already gone,
      // and its verdict would relight a cleared dot.
      if (removed) Closed(chat.Profile, chat.StoredId, chat.RuntimeId, chat.Busy);
    });
  }

  /// <summary>The open chat bound to this runtime session, if any.</summary>
  private ChatSession? OnScreen(string runtimeId)
  { lock (_gate) return _onScreen.FirstOrDefault(c => c.RuntimeId == runtimeId); }

  private HashSet<string> Heard()
  { lock (_gate) return _onScreen.Select(c => c.RuntimeId).OfType<string>().ToHashSet(); }

  private void OnSocketEvent(RpcEvent e)
  {
    var on = e.SessionId.Length == 0 ? null : OnScreen(e.SessionId);
    Event(e, on is not null, on?.Profile);
  }

  /// <summary>
  /// Only runtimes bound to open chats count as heard, so every off-screen running turn is dropped
  /// on reconnect. seatAck is not used.
  /// </summary>
  private void OnSocketReconnected(bool seatAck) => Reconnected(Heard());

  public void ApplyTo(TurnRowsChange change, BotStore bots, SessionStore sessions, DateTimeOffset? now = null)
  {
    foreach (var profile in change.Profiles) bots.SetWorkingChats(profile, Working.Chats(profile));
    sessions.SetRunning(Working.StoredIds);
    var any = false;
    foreach (var storedId in change.Ended) any |= sessions.TurnEnded(storedId);
    // Live counts are pushed to the bots only when some TurnEnded call reported a change.
    if (any) bots.SetLive(sessions.Live.Working, sessions.Live.Waiting);
    foreach (var r in change.Replies ?? Array.Empty<OffScreenReply>())
    {
      bots.NoteChatActivity(r.Profile, r.StoredId, r.Text, now ?? DateTimeOffset.UtcNow, true, false);
      // The latest reply is recorded on the session only once the chat has a stored id.
      if (r.StoredId is { } saved) sessions.NoteLatest(r.Profile, saved, r.Text, "assistant");
    }
    foreach (var outcome in change.Outcomes ?? Array.Empty<TurnOutcome>())
      if (outcome.Failed) bots.NoteTurnFailed(outcome.Profile, outcome.Message, outcome.Reason);
      else bots.NoteTurnSucceeded(outcome.Profile);
    foreach (var end in change.StepEnds ?? Array.Empty<StepEnd>())
      bots.EndStep(end.Profile, end.StoredId);
    if (change.Steps) PushSteps(bots, sessions);
  }

  /// <summary>
  /// Every working runtime's live-step line, regrouped per profile and per stored id. The seat comes
  /// from <see cref="_running"/>, else from the open chat bound to the runtime; lines with neither are
  /// skipped.
  /// </summary>
  public void PushSteps(BotStore bots, SessionStore sessions)
  {
    var byProfile = new Dictionary<string, Dictionary<string, string>>();
    var byStoredId = new Dictionary<string, string>();
    lock (_gate)
      foreach (var (runtime, line) in _steps.ByRuntime)
      {
        (string Profile, string? StoredId) seat;
        // An off-screen row wins over an open chat bound to the same runtime.
        if (_running.TryGetValue(runtime, out var off)) seat = off;
        else if (_onScreen.FirstOrDefault(c => c.RuntimeId == runtime) is { } open) seat = (open.Profile, Id(open.StoredId));
        else continue;

        var text = LiveSteps.Line(line);
        if (!byProfile.TryGetValue(seat.Profile, out var panel)) byProfile[seat.Profile] = panel = new();
        // An unsaved chat's line sits under the empty key in its profile panel and is left out of
        // the per-stored-id table.
        panel[seat.StoredId ?? ""] = text;
        if (seat.StoredId is { } id) byStoredId[id] = text;
      }
    bots.SetSteps(byProfile.ToDictionary(kv => kv.Key, kv => (IReadOnlyDictionary<string, string>)kv.Value));
    sessions.SetSteps(byStoredId);
  }

  /// <summary>The stored id the sessions rows compare against — null before one exists.</summary>
  private static string? Id(string? storedId) => string.IsNullOrEmpty(storedId) ? null : storedId;

  /// <summary>The node's text if it is a JSON string, else null.</summary>
  internal static string? StringValue(JsonNode? node)
    => node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

  /// <summary>The node's text if it is a non-blank JSON string, else null.</summary>
  internal static string? NonBlank(JsonNode? node)
    => StringValue(node) is { } text && text.Trim().Length > 0 ? text : null;

  private TurnRowsChange Done(string? profile, bool changed, string? ended = null,
    OffScreenReply? reply = null, TurnOutcome? outcome = null, StepEnd? step = null, bool steps = false)
  {
    // The profile is listed only when its dot actually changed.
    var change = new TurnRowsChange(changed && profile is not null ? new[] { profile } : Array.Empty<string>(),
      ended is null ? Array.Empty<string>() : new[] { ended },
      reply is null ? null : new[] { reply.Value }, outcome is null ? null : new[] { outcome.Value },
      step is null ? null : new[] { step.Value }, steps);
    // Changed fires only for a non-empty change. Every caller reaches it after releasing _gate.
    if (!change.IsEmpty) Changed?.Invoke(change);
    return change;
  }

  private sealed class Leave : IDisposable
  {
    private readonly Action _leave; private int _done;
    public Leave(Action leave) => _leave = leave;
    /// <summary>
    /// Exchange makes the leave action run once, however often or concurrently Dispose is called.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) _leave(); }
  }
}

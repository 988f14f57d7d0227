using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;
using Taltedex.Core.Questions;

namespace Taltedex.Core.Rpc;

/// <summary>The physical socket: dial, ready handshake, JSON-RPC frames, typed events, reconnect
/// with backoff and replay of missed events.</summary>
public sealed class RpcConnection : IAsyncDisposable
{
    private readonly GatewaySession _session;
    private readonly CancellationTokenSource _life = new();
    private readonly ConcurrentDictionary<long, Pending> _pending = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly ConcurrentDictionary<string, long> _lastSeq = new();
    // Live events of a session whose replay is in flight wait here, so they follow what it missed.
    private readonly Dictionary<string, List<RpcEvent>> _held = new();
    private ClientWebSocket? _ws;
    private long _nextId;
    private TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string? _epoch;
    private readonly object _readyGate = new();
    private Task? _loop;
    private CancellationTokenSource? _wake;
    private DateTimeOffset _lastInbound = DateTimeOffset.UtcNow;

    // Skip the capability frame when the server-request path is switched off.
    public static bool ServerRequestsEnabled { get; } =
        Environment.GetEnvironmentVariable("HQNNoServerRequests") == null;
    public int SocketEpoch => _socketEpoch;
    public bool DeclinesNotShown => _declinesNotShown;
    private volatile bool _declinesNotShown;
    public TimeSpan MaxReadyWait { get; set; } = TimeSpan.FromSeconds(60);
    public ConnectionState State { get; private set; }
    public event Action? RetryChanged;
    public event Action<RpcEvent>? Event;
    public event Action<ConnectionState>? StateChanged;
    public event Action<string, Exception>? ListenerFailed;
    public event Action<string>? Dropped;        // why
    /// <summary>Only from connections with <see cref="ServerRequestsEnabled"/>.</summary>
    public event Action<ServerRequest>? ServerRequest;
    /// <summary>Only from connections with <see cref="ServerRequestsEnabled"/>.</summary>
    public event Action<OpenRequests>? OpenRequests;
    private volatile bool _socketReady;
    private volatile bool _heartbeatLapsed;
    private volatile bool _sessionAuthority;
    public bool SessionAuthority => _sessionAuthority;

    /// <summary>Latest generation seen per session (wire → in-flight adapt → fence).</summary>
    private readonly Dictionary<string, long> _generations = new();

    /// <summary>Generation last seen on the wire for a session — feeds every outgoing RPC's
    /// adapt so an in-flight command carries the pin. Null when unknown.</summary>
    public long? GenerationOf(string session)
    {
        lock (_generations) return _generations.TryGetValue(session, out var g) ? g : null;
    }

    /// <summary>Tracks per-session generation as events pass: snapshots move freely
    /// up and down (later wins), events only move forward.</summary>
    private void NoteGeneration(long? generation, string session, bool snapshot = false)
    {
        // A missing generation or an empty session id is not tracked.
        if (generation is not { } g || session.Length == 0) return;
        lock (_generations)
        {
            // Events never lower a generation; only a snapshot can.
            if (!snapshot && _generations.TryGetValue(session, out var seen) && g < seen) return;
            // Past 256 sessions the map is wiped, and GenerationOf returns null until each session
            // is seen again.
            if (_generations.Count > 256) _generations.Clear();
            _generations[session] = g;
        }
    }
    private int _socketEpoch;                       // bumps each dial
    private long _capabilitiesId = -1;              // its result is read as the decline report
    private sealed record Pending(TaskCompletionSource<JsonNode> Tcs, string Method, string? SessionParam);

    public DateTimeOffset? NextRetry { get; private set; }
    public string? LastFailure { get; private set; }        // reason on the retry line
    public int FailedDials { get; private set; }            // since the last open
    public bool EverOpen { get; private set; }              // have we ever phoned through
    public event Action<bool>? Reconnected;             // fires on a reopen; true when the gateway restarted
    public JsonNode? ReadyPayload { get; private set; }

    public RpcConnection(GatewaySession session) => _session = session;

    // ── lifecycle ────────────────────────────────────────────────────────────────────────────────

    /// <summary>Begins the connect/retry/read loop. Returns immediately — await <see cref="WhenReadyAsync"/>.</summary>
    public void Start()
    {
        // A second Start is a no-op.
        if (_loop != null) return;
        _loop = Task.Run(RunAsync);
    }

    /// <summary>Completes when the current socket reaches open (handshake done). Rearmed on close.</summary>
    public Task WhenReadyAsync(CancellationToken ct) => _ready.Task.WaitAsync(ct);

    /// <summary>Sends one RPC and awaits its correlated response. Waits (bounded) for an open socket
    /// so a command issued mid-reconnect doesn't fail; throws <b>NotSent</b> only when
    /// truly offline — the one guarantee callers act on.</summary>
    public async Task<JsonNode> RequestAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default)
    {
        if (State == ConnectionState.SignedOut) throw GatewayException.NotSent("signed-out");
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        t.CancelAfter(timeout);
        using (var readyWait = CancellationTokenSource.CreateLinkedTokenSource(t.Token))
        {
            // The wait for an open socket is capped separately from the whole call. With a 90 s
            // timeout and the default 60 s MaxReadyWait, it gives up on readiness after 60 s.
            readyWait.CancelAfter(timeout < MaxReadyWait ? timeout : MaxReadyWait);
            try
            {
                // Incarnation check: never SEND on a stale instance — a socket that completed
                // readiness may already have closed, so wait for the next one.
                while (true)
                {
                    await WhenReadyAsync(readyWait.Token);
                    // _ready may still be the completed task of a socket that has since closed.
                    // _socketReady is cleared before _ready is swapped, so this check makes the
                    // loop wait for the new task.
                    if (_socketReady && _ws != null) break;
                    await Task.Yield();     // the just-completed instance closed — await the next
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only timeouts and shutdown become NotSent here; a caller's own cancellation
                // propagates unchanged. No frame has gone out at this point.
                throw GatewayException.NotSent(_life.IsCancellationRequested
                    ? "connection-changed" : LastFailure ?? "timeout");
            }
        }

        // Request ids share one counter with the capabilities frame, so no RPC id can match
        // _capabilitiesId. Ids start at 1, which keeps -1 free as the "none" marker.
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sessionParam = J.AsString(J.Get(parameters, "session_id"));
        // The entry is registered before the frame is sent, so a reply that arrives before this
        // method resumes still finds its waiter.
        _pending[id] = new Pending(tcs, method, sessionParam);
        try
        {
            // Authority adaptation at the single transport seam (one place).
            var (wireMethod, wireParams) = AuthorityWire.Adapt(method, parameters, _sessionAuthority,
                sessionParam is { Length: > 0 } sid ? GenerationOf(sid) : null);
            var frame = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = wireMethod, ["params"] = wireParams };
            await SendFrameAsync(frame, t.Token, method);
            var result = await tcs.Task.WaitAsync(t.Token);
            // The response's envelope generation pins this session's floor.
            if (J.Str(result, "session_id") is { Length: > 0 } gsid)
                NoteGeneration(AuthorityWire.Generation(result), gsid, snapshot: true);
            return result;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The frame was already sent, so this is reported as a plain timeout, not NotSent,
            // because the gateway may have acted on it.
            throw new GatewayException("timeout", $"The gateway didn't answer {method} in time.");
        }
        finally { _pending.TryRemove(id, out _); }
    }

    // ── internals ────────────────────────────────────────────────────────────────────────────────

    private async Task SendFrameAsync(JsonNode frame, CancellationToken ct, string method = "frame")
    {
        // The socket is read once, so a teardown that nulls _ws mid-call cannot switch sockets
        // between the check and the send.
        var ws = _ws ?? throw GatewayException.NotConnected();
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        // ClientWebSocket allows one outstanding send at a time. RPCs, answers, pings and the
        // capabilities frame all pass through this gate.
        await _sendGate.WaitAsync(ct);
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            throw GatewayException.ConnectionLost(method);
        }
        finally { _sendGate.Release(); }
    }

    private void FailAllPending()
    {
        // TryRemove ensures each waiter is failed at most once, even if a reply or another
        // teardown removes it concurrently.
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var p))
                p.Tcs.TrySetException(GatewayException.ConnectionLost(p.Method));
    }

    /// <summary>Answer a holder-routed request (success). Returns the dispatch epoch under which the
    /// client pinned its answer delivery — use it for the ownership announce. Throws
    /// <see cref="GatewayException"/> when the socket is gone.</summary>
    public Task<int> RespondAsync(string id, JsonNode? result)
        => SendAnswerAsync(ServerRequestFrames.Response(id, result));

    public Task<int> FailAsync(string id, int code, string message)
        => SendAnswerAsync(ServerRequestFrames.ErrorResponse(id, code, message));

    /// <summary>Sends an answer frame on the open socket; throws when none is open.</summary>
    private async Task<int> SendAnswerAsync(JsonObject frame)
    {
        if (!_socketReady || _ws == null) throw GatewayException.NotConnected();
        // Pin the dispatch epoch BEFORE the send.
        var epoch = _socketEpoch;
        await SendFrameAsync(frame, _life.Token, "server request answer");
        return epoch;
    }

    private async Task RunAsync()
    {
        var attempt = 0;
        var everReady = false;
        while (!_life.IsCancellationRequested)
        {
            SetState(ConnectionState.Connecting);
            var openedAt = DateTimeOffset.UtcNow;
            var gotReady = false;
            try
            {
                // The ticket mint gets more time with each failed attempt.
                var ticketWait = TimeSpan.FromSeconds(attempt == 0 ? 8 : attempt == 1 ? 15 : 20);
                var ticket = await _session.MintTicketAsync(ticketWait, _life.Token);
                var url = _session.Address.SocketUrl(ticket);

                using var ws = new ClientWebSocket();
                // Protocol-level pings are off; HeartbeatAsync detects liveness instead.
                ws.Options.KeepAliveInterval = TimeSpan.Zero;    // app heartbeat speaks instead
                var cookieHeader = _session.CookieHeader(url);
                if (cookieHeader != null) ws.Options.SetRequestHeader("Cookie", cookieHeader);
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token))
                {
                    // The dial is bounded at 15 s whatever the backoff, and shutdown still cancels
                    // it.
                    connectCts.CancelAfter(TimeSpan.FromSeconds(15));
                    await ws.ConnectAsync(url, connectCts.Token);
                }
                _ws = ws;
                _heartbeatLapsed = false;
                // The epoch is bumped before reading starts, so every server request from this
                // socket carries the new value.
                Interlocked.Increment(ref _socketEpoch);
                openedAt = DateTimeOffset.UtcNow;
                // The heartbeat measures silence from the open, not from the time spent dialing.
                _lastInbound = openedAt;

                await ReadLoopAsync(ws, onReady: () => { gotReady = true; everReady = true; }, _life.Token);
                // A socket that closes before ready is not reported as dropped.
                if (gotReady && !_life.IsCancellationRequested)
                    Drop(_heartbeatLapsed ? "no frame in 45 s" : "closed by the gateway");
            }
            catch (GatewayException e) when (e.Code == "session-ended")
            {
                // A signed-out state ends the loop for good, and RequestAsync then refuses with
                // NotSent("signed-out").
                SetState(ConnectionState.SignedOut);
                return;
            }
            catch (Exception e) when (!_life.IsCancellationRequested)
            {
                // A drop after the socket was open is reported with its reason; a failed dial
                // goes to the retry line.
                if (gotReady)
                {
                    string why = _heartbeatLapsed ? "no frame in 45 s"
                        : (e is GatewayException ge && ge.Code == "offline" ? ge.Message : e.GetType().Name);
                    Drop(why);
                }
                else NoteFailure(e);
            }
            catch (Exception) { return; }   // shutdown
            finally
            {
                _ws = null;
                MarkSocketGone();
                _declinesNotShown = false;          // per-socket
                // -1 never matches a real id, so a late capabilities reply from the old socket is
                // ignored.
                _capabilitiesId = -1L;
                FailAllPending();
            }
            

            if (_life.IsCancellationRequested) return;
            SetState(ConnectionState.Offline);
            

            // Backoff: established → short jittered; else 3-6-12-24-30.
            if (gotReady && DateTimeOffset.UtcNow - openedAt >= TimeSpan.FromSeconds(5)) attempt = 0;
            else attempt++;
            // If the socket was ever ready, the wait is jittered. Attempt 3 draws from 0–2.4 s
            // (0.3 × 2³), and from attempt 6 on the cap is 15 s. If it was never ready, attempts
            // 1, 2 and 3 wait 3, 6 and 12 s, and attempt 5 and beyond wait 30 s.
            TimeSpan delay = everReady
                ? TimeSpan.FromSeconds(Random.Shared.NextDouble() * Math.Min(15.0, 0.3 * Math.Pow(2, attempt)))
                : TimeSpan.FromSeconds(new[] { 3, 6, 12, 24, 30 }[Math.Clamp(attempt - 1, 0, 4)]);
            // This floor keeps a near-zero jitter draw from redialing in a tight loop.
            if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);

            // The retry surface says it now, with the truth of why.
            _wake = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            // NextRetry is set before listeners are told, so they read the new time.
            NextRetry = DateTimeOffset.UtcNow + delay;
            DeliverRetry();
            try
            {
                await Task.Delay(delay, _wake.Token);
            }
            catch (OperationCanceledException) when (!_life.IsCancellationRequested)
            { if (attempt > 0) attempt--; }      // summoned early: carry the caution forward
            catch (OperationCanceledException) { return; }   // shutdown
            finally { NextRetry = null; _wake.Dispose(); _wake = null; }

            // This second notice goes out after NextRetry is cleared, so the retry line stops
            // counting down.
            DeliverRetry();
        }
    }

    /// <summary>Retry now — sign-in success calls this. No-op when not waiting.</summary>
    public void ReconnectNow()
    {
        // _wake can be disposed between the read and Cancel when the delay ends on its own.
        try { _wake?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Rearm readiness for the next incarnation: a waiter that already saw the old open
    /// must observe a close/reopen before issuing a frame.</summary>
    private void MarkSocketGone()
    {
        // This is cleared before _ready is replaced, so a waiter woken by the old task cannot pass
        // the check in RequestAsync.
        _socketReady = false;
        // Only a completed task is replaced: waiters on a still-pending task keep waiting on the
        // same one, and a second call in a row is a no-op.
        lock (_readyGate)
            if (_ready.Task.IsCompleted)
                _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private void Drop(string why)
    {
        // A throwing listener must not escape into the connect loop.
        try { Dropped?.Invoke(why); } catch (Exception) { }
    }

    /// <summary>Renders one failure as a short reason for the retry line.</summary>
    private void NoteFailure(Exception e)
    {
        FailedDials++;
        // Codes not listed, and exceptions of other types, are shown as "unreachable".
        LastFailure = e switch
        {
            GatewayException g => g.Code switch
            {
                "timeout" => "timeout",
                "rate-limited" => "rate-limited",
                "gateway-outdated" => "gateway-outdated",
                "host-rejected" => "host-rejected",
                "offline" when g.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase) => "tls",
                "not-taltedex" => "not-taltedex",
                "http" when g.Status >= 500 => "gateway-error",
                _ => "unreachable",
            },
            OperationCanceledException => "timeout",
            _ => "unreachable",
        };
        DeliverRetry();
    }

    private async Task ReadLoopAsync(ClientWebSocket ws, Action onReady, CancellationToken ct)
    {
        using var socketLife = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task? heartbeat = null;
        var buffer = new byte[64 * 1024];
        using var frame = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                // One stream is reused for every message; it is reset before each message is
                // assembled.
                frame.SetLength(0);
                WebSocketReceiveResult res;
                do
                {
                    res = await ws.ReceiveAsync(buffer, socketLife.Token);
                    // A close frame, even mid-message, ends the read loop normally.
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    frame.Write(buffer, 0, res.Count);
                    // A message over 64 MiB ends the socket. The drop reason then carries "Frame
                    // too large." through the "offline" code.
                    if (frame.Length > 64L * 1024 * 1024)
                        throw new GatewayException("offline", "Frame too large.");
                } while (!res.EndOfMessage);
                // Any complete message, binary or unparseable included, counts as liveness for the
                // heartbeat.
                _lastInbound = DateTimeOffset.UtcNow;

                if (res.MessageType != WebSocketMessageType.Text) continue;   // binary = protocol violation: ignore
                // GetBuffer avoids a copy, so the explicit length is needed because the buffer can
                // be longer than the data. The 64 MiB cap keeps that length within int.
                if (J.Parse(Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length)) is not JsonObject msg) continue;

                // notification
                if (J.Str(msg, "method") == "event" && J.Obj(msg, "params") is { } p)
                {
                    var ev = new RpcEvent(J.Str(p, "type") ?? "", J.Str(p, "session_id") ?? "", J.Get(p, "payload"),
                        J.Int(p, "seq")) { Generation = AuthorityWire.Generation(p) };

                    if (ev.Type == "gateway.ready")
                    {
                        ReadyPayload = ev.Payload;
                        _sessionAuthority = J.Get(ev.Payload, "session_authority") is JsonValue a
                            && a.GetValueKind() == System.Text.Json.JsonValueKind.True;
                        var newEpoch = J.Str(ev.Payload, "replay_epoch");
                        // On the first ready _epoch is null, so there is neither a restart nor a
                        // replay.
                        var restarted = _epoch != null && newEpoch != _epoch;
                        // Epoch restart before replay: every remembered seq is now from another
                        // incarnation.
                        if (restarted) _lastSeq.Clear();
                        var doReplay = _epoch != null && !restarted;
                        _epoch = newEpoch;
                        // One heartbeat per socket; a repeated ready on the same socket does not
                        // start a second.
                        if (J.Bool(ev.Payload, "heartbeat") is true && heartbeat == null)
                            heartbeat = HeartbeatAsync(ws, socketLife);
                        if (ServerRequestsEnabled)
                        {
                            var cid = Interlocked.Increment(ref _nextId);
                            _capabilitiesId = cid;
                            try { await SendFrameAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = cid,
                                ["method"] = "client.capabilities", ["params"] = new JsonObject { ["server_requests"] = true } }, socketLife.Token); }
                            catch (GatewayException) { }   // teardown race
                        }
                        // The capabilities frame is sent before readiness is released, so it
                        // reaches the gateway ahead of any waiting request.
                        _socketReady = true;
                        onReady();
                        var reopened = EverOpen;
                        EverOpen = true;
                        FailedDials = 0; LastFailure = null;
                        SetState(ConnectionState.Open);
                        _ready.TrySetResult();
                        // Replay goes through RequestAsync, which needs the _ready completion set
                        // just above.
                        if (doReplay) _ = ReplayAsync();
                        if (reopened) Deliver(Reconnected, restarted);
                        continue;
                    }
                    NoteGeneration(ev.Generation, ev.SessionId);
                    lock (_held)
                        if (_held.TryGetValue(ev.SessionId, out var held)) { held.Add(ev); continue; }
                    if (ev.Seq is { } es && ev.SessionId.Length > 0)
                        _lastSeq.AddOrUpdate(ev.SessionId, es, (_, old) => Math.Max(old, es));
                    Deliver(Event, ev);
                    continue;
                }

                // request from the gateway (server request — client answers, pending never resolves)
                if (J.Str(msg, "method") is { } rmethod && rmethod != "event")
                {
                // Server requests carry string ids, while responses to this client carry numeric
                // ones.
                if (J.Get(msg, "id") is JsonValue rqid && rqid.TryGetValue<string>(out var rids) && rids != null)
                {
                    // With the feature off, server requests are dropped without an answer.
                    if (!ServerRequestsEnabled) continue;
                    var rparams = J.Get(msg, "params") as JsonObject ?? new JsonObject();
                    Deliver(ServerRequest, new ServerRequest(rids, rmethod, rparams, J.Str(rparams, "session_id") ?? "", false, _socketEpoch));
                    continue;
                }
                }

                // response (id-keyed — events unaffected by interleaving)
                if (J.Get(msg, "id") is JsonValue vid && vid.TryGetValue<long>(out var rid))
                {
                    // Heartbeat ids are strings, so ping replies never reach here. Replies whose
                    // waiter already timed out are skipped below.
                    if (rid == _capabilitiesId)                 // capability result: the decline report
                    {
                        // Reset so the capabilities result is read only once.
                        _capabilitiesId = -1;
                        _declinesNotShown = J.Bool(J.Obj(msg, "result"), "declines_not_shown") ?? false;
                        continue;
                    }
                    if (!_pending.TryRemove(rid, out var pending)) continue;
                    if (J.Obj(msg, "error") is { } err)
                        pending.Tcs.TrySetException(new GatewayException(
                            "rpc", J.AsString(J.Get(err, "message")) ?? "Taltedex RPC failed",
                            0, J.Get(err, "data")?.ToJsonString(), null, J.Int(err, "code") ?? 0));
                    else
                    {
                        var result = J.Get(msg, "result") ?? new JsonObject();
                        // Intercepted items are delivered before the result is handed to the
                        // caller.
                        if (ServerRequestsEnabled) Intercept(pending, result);
                        pending.Tcs.TrySetResult(result);
                    }
                }
            }
        }
        finally
        {
            // Readiness is withdrawn first, so no new request passes the check while the pending
            // ones are failed.
            MarkSocketGone();
            FailAllPending();       // every in-flight request fails at disconnect, never hangs
            // Cancelling socketLife stops the heartbeat for this socket.
            await socketLife.CancelAsync();
            if (ws.State == WebSocketState.Open)
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch { }
        }
    }

    /// <summary>Pings every 15 s; aborts the socket when nothing arrived for 45 s.</summary>
    private async Task HeartbeatAsync(ClientWebSocket ws, CancellationTokenSource socketLife)
    {
        var n = 0;
        try
        {
            while (!socketLife.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), socketLife.Token);
                // With 15 s ticks, silence is caught somewhere between 45 and 60 s.
                if (DateTimeOffset.UtcNow - _lastInbound > TimeSpan.FromSeconds(45))
                {
                    // The flag is set before the abort, so the connect loop reports the lapse as
                    // the drop reason.
                    _heartbeatLapsed = true;
                    ws.Abort();
                    await socketLife.CancelAsync();
                    return;
                }
                var ping = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = $"heartbeat-{++n}",
                    ["method"] = "gateway.ping", ["params"] = new JsonObject() };
                await SendFrameAsync(ping, socketLife.Token);
            }
        }
        catch { }
    }

    /// <summary>After a reopen on the same epoch, fetch what each recent session missed.</summary>
    private async Task ReplayAsync()
    {
        // Only the 8 sessions with the highest remembered seq are replayed, two at a time.
        var sessions = _lastSeq.ToArray().OrderByDescending(kv => kv.Value).Take(8).ToArray();
        lock (_held) foreach (var kv in sessions) _held.TryAdd(kv.Key, []);
        using var gate = new SemaphoreSlim(2);
        await Task.WhenAll(sessions.Select(async kv =>
        {
            await gate.WaitAsync();
            try
            {
                var res = await RequestAsync("session.events.since",
                    new JsonObject { ["session_id"] = kv.Key, ["last_seen"] = kv.Value }, TimeSpan.FromSeconds(10));
                // The gateway restarted during the replay, so every remembered seq is stale.
                if (J.Str(res, "epoch") is { } epoch && epoch != _epoch)
                {
                    _lastSeq.Clear();
                    Deliver(Reconnected, true);
                    return;
                }
                foreach (var node in J.Arr(res, "events") ?? new JsonArray())
                {
                    var ev = new RpcEvent(J.Str(node, "type") ?? "", J.Str(node, "session_id") ?? kv.Key,
                        J.Get(node, "payload"), J.Int(node, "seq")) { Generation = AuthorityWire.Generation(node) };
                    NoteGeneration(ev.Generation, ev.SessionId);
                    // Events already seen are skipped. An event with no seq is always delivered.
                    if (ev.Seq is { } seen && seen <= kv.Value) continue;
                    if (ev.Seq is { } seq)
                        _lastSeq.AddOrUpdate(ev.SessionId, seq, (_, old) => Math.Max(old, seq));
                    Deliver(Event, ev);
                }
                if (J.Bool(res, "truncated") is true)
                    Deliver(Event, new RpcEvent("hq.replay_truncated", kv.Key, null, null));
            }
            catch (GatewayException) { }
            finally
            {
                gate.Release();
                // The held live events follow, less those the replay already brought.
                lock (_held)
                    if (_held.Remove(kv.Key, out var held))
                        foreach (var ev in held)
                        {
                            if (ev.Seq is { } seq && seq <= _lastSeq.GetValueOrDefault(kv.Key)) continue;
                            if (ev.Seq is { } s) _lastSeq[kv.Key] = s;
                            Deliver(Event, ev);
                        }
            }
        }));
    }

    /// <summary>Lets open-request reads surface as server requests, open-request lists and events.</summary>
    private void Intercept(Pending pending, JsonNode result)
    {
        var parameters = new JsonObject();
        // The intercept sees the session the original request named, if any.
        if (pending.SessionParam != null) parameters["session_id"] = pending.SessionParam;
        foreach (var item in OpenRequestsIntercept.Events(pending.Method, parameters, result, _socketEpoch))
        {
            switch (item)
            {
                case ServerRequest request: Deliver(ServerRequest, request); break;
                case OpenRequests open: Deliver(OpenRequests, open); break;
                case RpcEvent ev: Deliver(Event, ev); break;
            }
        }
    }

    /// <summary>
    /// The caller's argument text, for example "Event", names the listener group reported to
    /// ListenerFailed.
    /// </summary>
    private void Deliver<T>(Action<T>? listeners, T value, [CallerArgumentExpression("listeners")] string name = "")
    {
        if (listeners == null) return;
        foreach (var listener in listeners.GetInvocationList())
        {
            // Each listener is isolated, so one failure does not stop the rest.
            try { ((Action<T>)listener)(value); }
            catch (Exception e) { Failed(name, e); }
        }
    }

    private void DeliverRetry()
    {
        var listeners = RetryChanged;
        if (listeners == null) return;
        foreach (var listener in listeners.GetInvocationList())
        {
            try { ((Action)listener)(); }
            catch (Exception e) { Failed("RetryChanged", e); }
        }
    }

    private void Failed(string name, Exception e)
    {
        try { ListenerFailed?.Invoke(name, e); } catch (Exception) { }
    }

    private void SetState(ConnectionState s)
    {
        // Repeating the same state does not notify anyone.
        if (State == s) return;
        State = s;
        Deliver(StateChanged, s);
    }

    public async ValueTask DisposeAsync()
    {
        // _life is cancelled before the abort, so the connect loop treats the resulting errors as
        // shutdown rather than retrying.
        await _life.CancelAsync();
        _ws?.Abort();
        if (_loop != null)
            try { await _loop; } catch { }
    }
}

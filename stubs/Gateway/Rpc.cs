// Stand-in for the gateway server's RPC socket: JSON-RPC 2.0 frames over a WebSocket at /api/ws, the
// gateway.ready handshake, per-session event numbers with replay, and requests the gateway sends the app.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly ConcurrentDictionary<Conn, byte> _conns = new();
    readonly Dictionary<string, Func<Call, Task<JsonNode?>>> _rpc = [];
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _asked = new();
    long _askSeq;

    /// <summary>How many app sockets are open.</summary>
    public int OpenSockets => _conns.Count;

    /// <summary>A JSON-RPC error the app reads as code and message.</summary>
    sealed class RpcError(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    /// <summary>One request: its params, and what to do once its answer has gone out.</summary>
    sealed class Call(JsonObject p)
    {
        public JsonObject P { get; } = p;
        public Action? After { get; set; }
    }

    /// <summary>One open socket; frames leave in the order they were posted.</summary>
    sealed class Conn(WebSocket ws)
    {
        public readonly WebSocket Ws = ws;
        readonly Channel<string> _out = Channel.CreateUnbounded<string>(new() { SingleReader = true });
        public void Post(JsonNode frame) => _out.Writer.TryWrite(frame.ToJsonString());
        public void Close() => _out.Writer.TryComplete();
        public async Task PumpAsync()
        {
            await foreach (var text in _out.Reader.ReadAllAsync())
                await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }

    /// <summary>Registers a method's handler; a method registered twice stops the start.</summary>
    void On(string method, Func<JsonObject, JsonNode?> handler) => _rpc.Add(method, c => Task.FromResult(handler(c.P)));

    void MapRpc(WebApplication app)
    {
        app.Map("/api/ws", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (!SocketAllowed(ctx)) { ctx.Response.StatusCode = 401; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new Conn(ws);
            // The ready goes first, so no event reaches the app ahead of it.
            conn.Post(Frame("gateway.ready", new JsonObject { ["replay_epoch"] = ReplayEpoch, ["heartbeat"] = true, ["version"] = "stand-in" }));
            _conns[conn] = 0;
            var pump = conn.PumpAsync();
            try { await ReadAsync(conn); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                _conns.TryRemove(conn, out _);
                conn.Close();
                try { await pump; } catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
                if (ws.State == WebSocketState.Open)
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch (WebSocketException) { }
            }
        });
        On("gateway.ping", _ => new JsonObject { ["time"] = Now });
        On("client.capabilities", p => new JsonObject { ["server_requests"] = Bool(p, "server_requests") ?? false, ["declines_not_shown"] = false });
        On("session.events.since", p =>
        {
            lock (_gate)
            {
                var last = Long(p, "last_seen") ?? 0;
                var events = new JsonArray();
                var truncated = false;
                if (Str(p, "session_id") is { } id && _runtimes.TryGetValue(id, out var rt))
                {
                    foreach (var e in rt.Events.Where(e => Long(e, "seq") > last)) events.Add(e.DeepClone());
                    truncated = rt.Events.Count > 0 && Long(rt.Events[0], "seq") > last + 1;
                }
                return new JsonObject { ["events"] = events, ["epoch"] = ReplayEpoch, ["truncated"] = truncated };
            }
        });
    }

    async Task ReadAsync(Conn conn)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (conn.Ws.State == WebSocketState.Open)
        {
            message.SetLength(0);
            WebSocketReceiveResult res;
            do
            {
                res = await conn.Ws.ReceiveAsync(buffer, CancellationToken.None);
                if (res.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, res.Count);
            } while (!res.EndOfMessage);
            JsonObject? msg;
            try { msg = JsonNode.Parse(message.ToArray()) as JsonObject; }
            catch (System.Text.Json.JsonException) { continue; }
            if (msg is null || msg["id"] is not JsonValue id) continue;
            if (Str(msg, "method") is { } method)
                _ = HandleAsync(conn, id.DeepClone(), method, msg["params"] as JsonObject ?? []);
            else if (id.TryGetValue<string>(out var asked) && _asked.TryRemove(asked, out var waiter))
                waiter.TrySetResult(msg);
        }
    }

    async Task HandleAsync(Conn conn, JsonNode id, string method, JsonObject p)
    {
        var call = new Call(p);
        JsonObject answer = new() { ["jsonrpc"] = "2.0", ["id"] = id };
        try
        {
            if (!_rpc.TryGetValue(method, out var handler)) throw new RpcError(-32601, "Method not found: " + method);
            answer["result"] = await handler(call) ?? new JsonObject();
        }
        catch (Exception e)
        {
            answer["error"] = new JsonObject { ["code"] = e is RpcError r ? r.Code : -32603, ["message"] = e.Message };
            call.After = null;
        }
        conn.Post(answer);
        call.After?.Invoke();
    }

    static JsonObject Frame(string type, JsonObject payload, string? session = null, long? seq = null)
    {
        var p = new JsonObject { ["type"] = type, ["payload"] = payload };
        if (session != null) p["session_id"] = session;
        if (seq != null) p["seq"] = seq;
        return new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "event", ["params"] = p };
    }

    /// <summary>Numbers, keeps and pushes one event of a live session to every open socket.</summary>
    void Emit(Runtime rt, string type, JsonObject payload)
    {
        lock (_gate)
        {
            if (rt.Dead) return;
            var frame = Frame(type, payload, rt.Id, ++rt.Seq);
            rt.Events.Add((JsonObject)frame["params"]!.DeepClone());
            if (rt.Events.Count > 500) rt.Events.RemoveAt(0);
            foreach (var c in _conns.Keys) c.Post(frame);
        }
    }

    /// <summary>Pushes an event that belongs to no session to every open socket.</summary>
    void Broadcast(string type, JsonObject payload)
    {
        var frame = Frame(type, payload);
        foreach (var c in _conns.Keys) c.Post(frame);
    }

    /// <summary>Cuts every open socket, as a network drop does; the app reconnects and replays.</summary>
    public void DropSockets()
    {
        foreach (var c in _conns.Keys.Concat(_boardConns.Keys)) c.Ws.Abort();
    }

    /// <summary>A gateway restart: a new replay epoch, every live session gone, every socket cut.</summary>
    public void Restart()
    {
        lock (_gate)
        {
            ReplayEpoch = NewId(8);
            foreach (var rt in _runtimes.Values) { rt.Dead = true; rt.Turn?.Cancel(); }
            _runtimes.Clear();
        }
        DropSockets();
    }

    public string ReplayEpoch { get; private set; } = NewId(8);
}

// Stand-in for the gateway's terminal add-on: the ticketed socket /api/plugins/ixdazo-push/terminal with no real
// shell behind it. What is typed comes back as the shell's output (an echo), kept per session as scrollback so
// a dial with `since` resumes where the app left off; {"type":"end"} ends the shell with code 0. The add-on's
// status (its push side filled in by Notifications.cs) says what the stand-in's add-on serves.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly Dictionary<string, List<byte>> _shells = [];

    /// <summary>Everything a terminal session's shell has printed so far; null when there is none.</summary>
    public string? TerminalOutput(string session)
    {
        lock (_gate) return _shells.TryGetValue(session, out var s) ? Encoding.UTF8.GetString(s.ToArray()) : null;
    }

    void MapTerminal(WebApplication app)
    {
        app.MapGet("/api/plugins/ixdazo-push/status", () =>
            Json(new JsonObject { ["ok"] = true, ["terminal"] = true, ["terminalOff"] = false, ["version"] = "stand-in",
                // The push add-on's side of the same status (Notifications.cs): its version, the kinds it delivers, its task board.
                ["pluginVersion"] = PushVersion, ["kinds"] = new JsonArray("turnDone", "approval", "input"), ["tasks"] = true, ["task_fields"] = true, ["goal_pages"] = 1 }));
        app.Map("/api/plugins/ixdazo-push/terminal", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (!SocketAllowed(ctx)) { ctx.Response.StatusCode = 401; return; }
            var session = ctx.Request.Query["session"].ToString();
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            if (session.Length == 0) { await ws.CloseAsync((WebSocketCloseStatus)4400, "no session", CancellationToken.None); return; }
            byte[] replay;
            long offset;
            bool resumed;
            lock (_gate)
            {
                resumed = _shells.TryGetValue(session, out var shell);
                if (shell is null) _shells[session] = shell = [];
                offset = long.TryParse(ctx.Request.Query["since"], out var since) && since <= shell.Count ? since : 0;
                replay = shell.Skip((int)offset).ToArray();
            }
            var send = new SemaphoreSlim(1, 1);
            async Task Send(byte[] data, WebSocketMessageType type)
            {
                await send.WaitAsync();
                try { await ws.SendAsync(data, type, true, CancellationToken.None); } finally { send.Release(); }
            }
            await Send(Encoding.UTF8.GetBytes(new JsonObject { ["type"] = "ready", ["offset"] = offset, ["shell"] = "stand-in", ["resumed"] = resumed }.ToJsonString()), WebSocketMessageType.Text);
            if (replay.Length > 0) await Send(replay, WebSocketMessageType.Binary);
            var buffer = new byte[64 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    var data = buffer[..r.Count];
                    if (r.MessageType == WebSocketMessageType.Binary)
                    {
                        lock (_gate) _shells[session].AddRange(data);
                        await Send(data, WebSocketMessageType.Binary);
                    }
                    else if (Str(JsonNode.Parse(data), "type") is "end")
                    {
                        lock (_gate) _shells.Remove(session);
                        await Send(Encoding.UTF8.GetBytes("{\"type\":\"exit\",\"code\":0}"), WebSocketMessageType.Text);
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "ended", CancellationToken.None);
                    }
                    else if (Str(JsonNode.Parse(data), "type") is "ping")
                        await Send("{\"type\":\"pong\"}"u8.ToArray(), WebSocketMessageType.Text);
                }
            }
            catch (Exception e) when (e is WebSocketException or System.Text.Json.JsonException) { }
        });
    }
}

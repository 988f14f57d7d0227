// Stand-in for the push add-on's viewing presence (/api/plugins/ixdazo-push/viewing/{device}): each desktop
// reports the chat it shows (or "*" for every chat) over HTTP or its socket, and the report lapses after its
// lifetime (45 s over HTTP, 60 s on the socket) or when it is cleared or the socket closes.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const string ViewingBase = "/api/plugins/ixdazo-push/viewing";
    readonly Dictionary<string, (string Session, string Profile, DateTimeOffset Until)> _viewing = [];

    /// <summary>The push add-on's version, as its status reports it.</summary>
    public string PushVersion { get; set; } = "0.9.94";

    /// <summary>The chat a device reports it shows (session, profile), or null when its report lapsed or was cleared.</summary>
    public (string Session, string Profile)? Viewing(string device)
    {
        lock (_gate)
            return _viewing.TryGetValue(device, out var v) && v.Until > DateTimeOffset.UtcNow ? (v.Session, v.Profile) : null;
    }

    /// <summary>Takes one report: <c>active</c> false clears it; otherwise it needs a session.</summary>
    JsonObject Report(string device, JsonObject body, double ttl)
    {
        lock (_gate)
        {
            if (Bool(body, "active") == false) { _viewing.Remove(device); return new JsonObject { ["ok"] = true, ["cleared"] = true }; }
            if (Str(body, "session") is not { Length: > 0 } session) return new JsonObject { ["ok"] = false, ["error"] = "A report names the chat it shows." };
            _viewing[device] = (session, Str(body, "profile") ?? "*", DateTimeOffset.UtcNow.AddSeconds(ttl));
            return new JsonObject { ["ok"] = true, ["ttl"] = ttl };
        }
    }

    void MapNotifications(WebApplication app)
    {
        app.MapPost(ViewingBase + "/{device}", async (string device, HttpRequest r) =>
        {
            var answer = Report(device, await Body(r), 45);
            return Json(answer, Bool(answer, "ok") == true ? 200 : 400);
        });
        app.MapDelete(ViewingBase + "/{device}", (string device) =>
        {
            lock (_gate) return _viewing.Remove(device) ? Json(new JsonObject { ["ok"] = true }) : Detail(404, "Nothing is reported for this device.");
        });
        app.MapGet(ViewingBase + "/{device}", async (HttpContext ctx, string device) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (!SocketAllowed(ctx)) { ctx.Response.StatusCode = 401; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[4096];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var got = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (got.MessageType == WebSocketMessageType.Close) break;
                    JsonObject? body;
                    try { body = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, got.Count)) as JsonObject; }
                    catch (System.Text.Json.JsonException) { body = null; }
                    var answer = body is null ? new JsonObject { ["ok"] = false, ["error"] = "not JSON" } : Report(device, body, 60);
                    await ws.SendAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (WebSocketException) { }
            lock (_gate) _viewing.Remove(device);
            if (ws.State == WebSocketState.CloseReceived)
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch (WebSocketException) { }
        });
    }
}

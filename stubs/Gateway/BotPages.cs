// Stand-in for the gateway server's bot pages: a bot's SOUL document, its rename and avatar picture, and the
// gateway's own actions (a restart really restarts the stand-in's live state: new replay epoch, sockets cut).
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly Dictionary<string, (bool Running, int? Exit, List<string> Lines)> _actions = [];

    void MapBotPages(WebApplication app)
    {
        app.MapGet("/api/profiles/{name}/soul", (string name) =>
        {
            lock (_gate)
                return FindProfile(name) is { } p ? Json(new JsonObject { ["content"] = p.Soul ?? "", ["exists"] = p.Soul != null }) : Detail(404, "not_found");
        });
        app.MapPut("/api/profiles/{name}/soul", async (string name, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (FindProfile(name) is not { } p) return Detail(404, "not_found");
                p.Soul = Str(body, "content") ?? "";
                return Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapMethods("/api/profiles/{name}", ["PATCH"], async (string name, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (FindProfile(name) is not { } p) return Detail(404, "not_found");
                if (Str(body, "new_name")?.Trim() is { Length: > 0 } renamed && renamed != name)
                {
                    if (p.IsDefault) return Detail(400, "The default profile cannot be renamed.");
                    if (FindProfile(renamed) is not null) return Detail(409, $"A bot named {renamed} already exists.");
                    p.Name = renamed;
                    foreach (var s in _sessions.Values.Where(s => s.Profile == name)) s.Profile = renamed;
                }
                return Json(new JsonObject { ["name"] = p.Name, ["path"] = Path.Combine(Workspace, ".taltedex", "profiles", p.Name) });
            }
        });
        app.MapPost("/api/gateway/restart", () =>
        {
            lock (_gate) _actions["gateway-restart"] = (false, 0, [$"Restarting the gateway (epoch {ReplayEpoch})", "Gateway restarted"]);
            _ = Task.Run(async () => { await Task.Delay(100); Restart(); });
            return Json(new JsonObject { ["ok"] = true, ["name"] = "gateway-restart" });
        });
        app.MapGet("/api/actions/{name}/status", (string name) =>
        {
            lock (_gate)
                return _actions.TryGetValue(name, out var a)
                    ? Json(new JsonObject { ["name"] = name, ["running"] = a.Running, ["exit_code"] = a.Exit, ["lines"] = new JsonArray([.. a.Lines.Select(l => (JsonNode)l)]) })
                    : Detail(404, "No such action: " + name);
        });

        On("profiles.get_asset", p =>
        {
            lock (_gate)
            {
                var profile = FindProfile(Str(p, "name")) ?? throw new RpcError(4004, "No bot named " + Str(p, "name"));
                return new JsonObject { ["found"] = profile.Avatar != null, ["data"] = profile.Avatar };
            }
        });
        On("profiles.set_asset", p =>
        {
            lock (_gate)
            {
                var profile = FindProfile(Str(p, "name")) ?? throw new RpcError(4004, "No bot named " + Str(p, "name"));
                var data = Str(p, "data");
                if (data != null && !data.StartsWith("data:image/")) throw new RpcError(4000, "An avatar is an image data URL.");
                profile.Avatar = data;
                return new JsonObject { ["ok"] = true, ["found"] = data != null };
            }
        });
    }
}

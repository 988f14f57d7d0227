// Stand-in for the gateway server's bot pages: a bot's SOUL document, its rename and avatar picture, the
// gateway's own actions (a restart really restarts the stand-in's live state: new replay epoch, sockets cut),
// and other tools' chats on the host, read from <workspace>/.foreign/<source>/<id>.jsonl (one {role, content}
// turn a line) and imported as sessions.
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly Dictionary<string, (bool Running, int? Exit, List<string> Lines)> _actions = [];
    readonly Dictionary<string, string> _imported = [];

    /// <summary>The foreign chat files, newest first.</summary>
    List<FileInfo> ForeignChats(string? source)
    {
        var root = new DirectoryInfo(Path.Combine(Workspace, ".foreign"));
        return !root.Exists ? [] : [.. root.EnumerateFiles("*.jsonl", SearchOption.AllDirectories)
            .Where(f => source is null || f.Directory!.Name == source).OrderByDescending(f => f.LastWriteTimeUtc)];
    }

    static List<JsonObject> ForeignTurns(FileInfo f) =>
        [.. File.ReadLines(f.FullName).Select(l => { try { return JsonNode.Parse(l) as JsonObject; } catch (System.Text.Json.JsonException) { return null; } })
            .OfType<JsonObject>().Where(t => Str(t, "content") is { Length: > 0 })];

    FileInfo ForeignChat(JsonObject p) =>
        ForeignChats(null).FirstOrDefault(f => $"{f.Directory!.Name}:{Path.GetFileNameWithoutExtension(f.Name)}" == Str(p, "id"))
        ?? throw new RpcError(4004, "No such chat: " + Str(p, "id"));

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

        On("session.foreign.list", p =>
        {
            var all = ForeignChats(Str(p, "source"));
            int offset = (int)(Long(p, "offset") ?? 0), limit = (int)(Long(p, "limit") ?? 50);
            return new JsonObject
            {
                ["sessions"] = new JsonArray([.. all.Skip(offset).Take(limit).Select(f => new JsonObject
                {
                    ["id"] = $"{f.Directory!.Name}:{Path.GetFileNameWithoutExtension(f.Name)}", ["source"] = f.Directory.Name,
                    ["title"] = ForeignTurns(f).Select(t => Str(t, "content")).FirstOrDefault(), ["cwd"] = Workspace,
                    ["mtime"] = new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeSeconds(),
                })]),
                ["next_offset"] = offset + limit < all.Count ? offset + limit : null, ["host"] = Environment.MachineName, ["unreadable"] = 0,
            };
        });
        On("session.foreign.preview", p =>
        {
            var turns = ForeignTurns(ForeignChat(p));
            lock (_gate)
                return new JsonObject
                {
                    ["messages"] = new JsonArray([.. turns.Take(50).Select(t => t.DeepClone())]), ["total"] = turns.Count,
                    ["truncated"] = turns.Count > 50, ["already_imported"] = _imported.GetValueOrDefault(Str(p, "id")!), ["cwd"] = Workspace,
                };
        });
        On("session.foreign.import", p =>
        {
            var chat = ForeignChat(p);
            lock (_gate)
            {
                if (_imported.TryGetValue(Str(p, "id")!, out var made) && _sessions.ContainsKey(made))
                    return new JsonObject { ["session_id"] = made, ["already_imported"] = true };
                var turns = ForeignTurns(chat);
                var s = NewSession(FindProfile(Str(p, "profile"))?.Name ?? "default", Str(turns.FirstOrDefault(), "content"), chat.Directory!.Name, false, null);
                foreach (var t in turns) AddRow(s, Str(t, "role") == "user" ? "user" : "assistant", Str(t, "content")!);
                _imported[Str(p, "id")!] = s.Id;
                return new JsonObject { ["session_id"] = s.Id, ["already_imported"] = false };
            }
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

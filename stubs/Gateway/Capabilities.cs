// Stand-in for the gateway's capability routes, all in memory and per bot where the gateway keeps them so:
// skills (the bot's skill files; a small hub writes more of them, as actions that finish at once), toolsets, connectors (MCP servers,
// kept in the bot's config file under mcp_servers; a small catalog installs them with their keys, which go into
// the bot's environment; a server reaches "connected" once the keys it needs are set), plugins (plugins.manage)
// installed by hand or from the marketplace (/marketplace/plugins.json), with the pages they ship (a plugin folder's dashboard/, listed and served while the plugin is on) and the
// hosted app connectors (connectors.*), whose sign-in link is a stand-in page that completes it and
// tells the app (connection.update).
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly Dictionary<string, HashSet<string>> _skillsOff = [];
    readonly Dictionary<string, HashSet<string>> _toolsetsOff = [];
    readonly List<JsonObject> _plugins = [];
    readonly List<JsonObject> _accounts = [];
    readonly Dictionary<string, JsonObject> _ops = [];
    readonly HashSet<string> _appsOff = [];
    long _policyRevision = 1;

    static readonly (string Name, string About, string Category)[] HubSkills =
    [
        ("pdf-tools", "Read, split and fill PDF files.", "documents"), ("web-research", "Search the web and cite sources.", "research"),
    ];

    static readonly (string Name, string Label, string[] Tools)[] Toolsets =
    [
        ("web", "Web", ["web_search", "web_extract"]), ("terminal", "Terminal", ["terminal", "process"]), ("files", "Files", ["read_file", "write_file", "patch"]),
    ];

    /// <summary>The connector catalog: name, about, required keys, launch command or url, and the tools it offers.</summary>
    static readonly (string Name, string About, string[] Env, string? Command, string? Url, string[] Tools)[] McpCatalog =
    [
        ("filesystem", "Filesystem: read and write files in allowed folders", [], "npx", null, ["read_file", "write_file", "list_directory"]),
        ("github", "GitHub: manage repositories, issues and pull requests", ["GITHUB_PERSONAL_ACCESS_TOKEN"], "npx", null, ["search_repositories", "create_issue"]),
    ];

    /// <summary>The plugin marketplace (plugins.json, as the web catalog serves it): what plugins.manage installs by catalog name.</summary>
    static readonly (string Name, string About, string Category, int Stars)[] Marketplace =
    [
        ("notes", "Keep notes beside your chats, with a page of their own.", "dashboard", 120), ("weather", "Weather tools for your bots.", "tools", 45),
    ];

    static readonly (string Slug, string Name, string Category, string[] Tools)[] Apps =
    [
        ("gmail", "Gmail", "communication", ["send_email", "fetch_emails"]), ("notion", "Notion", "productivity", ["create_page", "search"]),
    ];

    /// <summary>A bot's skills as its skill files hold them (Insights.cs reads the same files).</summary>
    List<JsonObject> SkillRows(string? profile)
    {
        var name = FindProfile(profile)?.Name ?? "default";
        var off = _skillsOff.TryGetValue(name, out var o) ? o : [];
        return [.. Skills(name).Select(k => new JsonObject
        {
            ["name"] = k.Name, ["category"] = k.Category, ["enabled"] = !off.Contains(k.Name), ["file"] = k.File,
            ["description"] = File.ReadLines(k.File).SkipWhile(l => l.StartsWith("---") || l.Contains(':') || l.Length == 0).FirstOrDefault() ?? "",
            ["provenance"] = HubSkills.Any(h => h.Name == k.Name) ? "hub" : "local",
        })];
    }

    JsonObject McpServers(string? profile) => (JsonObject)(FileConfig(profile)["mcp_servers"] ??= new JsonObject());

    /// <summary>connected once enabled with every key its catalog entry needs; failed without them.</summary>
    (string Status, string[] Tools) McpStatus(string? profile, string name, JsonNode? server)
    {
        if (Bool(server, "enabled") == false) return ("disabled", []);
        var known = McpCatalog.FirstOrDefault(c => c.Name == name);
        if (known.Name is null) return ((Str(server, "command") ?? Str(server, "url")) is null ? "failed" : "connected", []);
        return known.Env.All(k => Env(profile).ContainsKey(k)) ? ("connected", known.Tools) : ("failed", []);
    }

    /// <summary>Where a plugin's files live; a page it ships sits in dashboard/ (manifest.json and what it names).</summary>
    public string PluginDir(string name) => Path.Combine(Workspace, ".taltedex", "plugins", name);

    /// <summary>The page folder of an installed plugin that is on; null for any other.</summary>
    string? PageDir(string name)
    {
        var dir = Path.Combine(PluginDir(name), "dashboard");
        lock (_gate)
            return _plugins.Any(x => Str(x, "name") == name && Str(x, "status") == "enabled") && File.Exists(Path.Combine(dir, "manifest.json")) ? dir : null;
    }

    /// <summary>Marks an action as already finished, as an install that completed at once.</summary>
    IResult Finished(string action, string line)
    {
        _actions[action] = (false, 0, [line]);
        return Json(new JsonObject { ["ok"] = true, ["name"] = action });
    }

    JsonObject Operation(JsonObject op) => (JsonObject)op.DeepClone();

    void MapCapabilities(WebApplication app)
    {
        // ── skills
        app.MapGet("/api/skills", (HttpRequest r) => { lock (_gate) return Json(new JsonArray([.. SkillRows(r.Query["profile"]).Select(k => { k.Remove("file"); return k; })])); });
        app.MapPut("/api/skills/toggle", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                var name = FindProfile(r.Query["profile"])?.Name ?? "default";
                if (SkillRows(name).All(k => Str(k, "name") != Str(body, "name"))) return Detail(404, "No such skill.");
                if (!_skillsOff.TryGetValue(name, out var off)) _skillsOff[name] = off = [];
                if (Bool(body, "enabled") == false) off.Add(Str(body, "name")!); else off.Remove(Str(body, "name")!);
                return Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapGet("/api/skills/content", (HttpRequest r) =>
        {
            lock (_gate)
                return SkillRows(r.Query["profile"]).FirstOrDefault(k => Str(k, "name") == r.Query["name"]) is { } k
                    ? Json(new JsonObject { ["name"] = Str(k, "name"), ["content"] = File.ReadAllText(Str(k, "file")!) }) : Detail(404, "No such skill.");
        });
        JsonObject Hub(string name, string about, string category, bool installed) => new()
            { ["name"] = name, ["description"] = about, ["identifier"] = "official/" + name, ["category"] = category, ["source"] = "official", ["trust_level"] = "official", ["installed"] = installed };
        app.MapGet("/api/skills/hub/official", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(new JsonObject { ["skills"] = new JsonArray([.. HubSkills.Select(h => Hub(h.Name, h.About, h.Category, SkillRows(r.Query["profile"]).Any(k => Str(k, "name") == h.Name)))]) });
        });
        app.MapGet("/api/skills/hub/search", (HttpRequest r) =>
        {
            var q = r.Query["q"].ToString();
            lock (_gate)
                return Json(new JsonObject
                {
                    ["results"] = new JsonArray([.. HubSkills.Where(h => h.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || h.About.Contains(q, StringComparison.OrdinalIgnoreCase)).Select(h => Hub(h.Name, h.About, h.Category, false))]),
                    ["installed"] = new JsonObject([.. SkillRows(r.Query["profile"]).Select(k => KeyValuePair.Create(Str(k, "name")!, (JsonNode?)true))]),
                });
        });
        app.MapPost("/api/skills/hub/install", async (HttpRequest r) =>
        {
            var id = Str(await Body(r), "identifier") ?? "";
            var hub = HubSkills.FirstOrDefault(h => "official/" + h.Name == id);
            if (hub.Name is null) return Detail(404, "No such skill in the hub: " + id);
            var file = Path.Combine(ProfileDir(FindProfile(r.Query["profile"])?.Name ?? "default"), "skills", hub.Category, hub.Name, "SKILL.md");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, $"---\nname: {hub.Name}\n---\n\n{hub.About}\n");
            lock (_gate) return Finished("skill-install-" + NewId(4), "Installed " + hub.Name);
        });
        app.MapPost("/api/skills/hub/uninstall", async (HttpRequest r) =>
        {
            var name = Str(await Body(r), "name");
            lock (_gate)
            {
                if (SkillRows(r.Query["profile"]).FirstOrDefault(k => Str(k, "name") == name && Str(k, "provenance") == "hub") is not { } k) return Detail(404, "No hub skill named " + name);
                Directory.Delete(Path.GetDirectoryName(Str(k, "file"))!, true);
                return Finished("skill-uninstall-" + NewId(4), "Removed " + name);
            }
        });

        // ── toolsets
        HashSet<string> Off(string? profile) { var n = FindProfile(profile)?.Name ?? "default"; return _toolsetsOff.TryGetValue(n, out var o) ? o : _toolsetsOff[n] = []; }
        app.MapGet("/api/tools/toolsets", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(new JsonArray([.. Toolsets.Select(t => new JsonObject
                {
                    ["name"] = t.Name, ["label"] = t.Label, ["description"] = t.Label + " tools", ["enabled"] = !Off(r.Query["profile"]).Contains(t.Name),
                    ["configured"] = true, ["tools"] = new JsonArray([.. t.Tools.Select(x => (JsonNode)x)]),
                })]));
        });
        app.MapPut("/api/tools/toolsets/{name}", async (string name, HttpRequest r) =>
        {
            var on = Bool(await Body(r), "enabled") ?? true;
            if (Toolsets.All(t => t.Name != name)) return Detail(404, "No such toolset.");
            lock (_gate) { if (on) Off(r.Query["profile"]).Remove(name); else Off(r.Query["profile"]).Add(name); }
            return Json(new JsonObject { ["ok"] = true });
        });

        // ── connectors (MCP)
        On("mcp.servers.list", p =>
        {
            lock (_gate)
                return new JsonObject { ["servers"] = new JsonArray([.. McpServers(Str(p, "profile")).Select(s =>
                {
                    var row = (JsonObject)s.Value!.DeepClone();
                    row["name"] = s.Key;
                    row["transport"] ??= Str(s.Value, "url") is null ? "stdio" : "http";
                    row.Remove("tools");
                    return row;
                })]) };
        });
        On("mcp.servers.status", p =>
        {
            lock (_gate)
                return new JsonObject { ["servers"] = new JsonArray([.. McpServers(Str(p, "profile")).Select(s =>
                {
                    var (status, tools) = McpStatus(Str(p, "profile"), s.Key, s.Value);
                    return new JsonObject { ["name"] = s.Key, ["status"] = status, ["tools"] = new JsonArray([.. tools.Select(t => (JsonNode)t)]) };
                })]) };
        });
        On("mcp.servers.test", p =>
        {
            lock (_gate)
            {
                var name = Str(p, "name") ?? "";
                if (McpServers(Str(p, "profile"))[name] is not { } server) throw new RpcError(4064, "No connector named " + name);
                var (status, tools) = McpStatus(Str(p, "profile"), name, server);
                return new JsonObject
                {
                    ["ok"] = status == "connected", ["error"] = status == "connected" ? null : $"{name} is {status}.",
                    ["tools"] = new JsonArray([.. tools.Select(t => new JsonObject { ["name"] = t, ["description"] = t.Replace('_', ' ') })]),
                };
            }
        });
        On("mcp.servers.add", p =>
        {
            if (Str(p, "name") is not { Length: > 0 } name || p["config"] is not JsonObject config) throw new RpcError(4000, "A connector needs a name and a config.");
            var entry = (JsonObject)config.DeepClone();
            if (Str(p, "bearer_token") is { } bearer) entry["headers"] = new JsonObject { ["Authorization"] = "Bearer " + bearer };
            lock (_gate) McpServers(Str(p, "profile"))[name] = entry;
            return new JsonObject { ["ok"] = true, ["name"] = name };
        });
        On("mcp.servers.remove", p =>
        {
            lock (_gate)
                return McpServers(Str(p, "profile")).Remove(Str(p, "name") ?? "")
                    ? new JsonObject { ["ok"] = true } : throw new RpcError(4064, "No connector named " + Str(p, "name"));
        });
        On("reload.mcp", _ => new JsonObject { ["ok"] = true });
        app.MapPut("/api/mcp/servers/{name}/enabled", async (string name, HttpRequest r) =>
        {
            var on = Bool(await Body(r), "enabled") ?? true;
            lock (_gate)
            {
                if (McpServers(r.Query["profile"])[name] is not JsonObject server) return Detail(404, "No connector named " + name);
                server["enabled"] = on;
                return Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapGet("/api/mcp/catalog", (HttpRequest r) =>
        {
            lock (_gate)
            {
                var mine = McpServers(r.Query["profile"]);
                return Json(new JsonObject { ["entries"] = new JsonArray([.. McpCatalog.Select(c => new JsonObject
                {
                    ["name"] = c.Name, ["description"] = c.About, ["connector_slug"] = c.Name, ["source"] = "catalog", ["transport"] = "stdio",
                    ["auth_type"] = c.Env.Length > 0 ? "api_key" : "none", ["command"] = c.Command, ["args"] = new JsonArray("-y", "@stand-in/" + c.Name),
                    ["required_env"] = new JsonArray([.. c.Env.Select(e => new JsonObject { ["name"] = e, ["prompt"] = e.Replace('_', ' ').ToLowerInvariant() })]),
                    ["installed"] = mine.ContainsKey(c.Name), ["enabled"] = Bool(mine[c.Name], "enabled") ?? mine.ContainsKey(c.Name),
                })]) });
            }
        });
        app.MapPost("/api/mcp/catalog/install", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var entry = McpCatalog.FirstOrDefault(c => c.Name == Str(body, "name"));
            if (entry.Name is null) return Detail(404, "No catalog entry named " + Str(body, "name"));
            var given = body["env"] as JsonObject ?? [];
            if (entry.Env.FirstOrDefault(k => Str(given, k) is not { Length: > 0 }) is { } missing) return Detail(400, missing + " is required.");
            lock (_gate)
            {
                foreach (var k in entry.Env) Env(r.Query["profile"])[k] = Str(given, k)!;
                McpServers(r.Query["profile"])[entry.Name] = new JsonObject
                {
                    ["command"] = entry.Command, ["args"] = new JsonArray("-y", "@stand-in/" + entry.Name), ["enabled"] = Bool(body, "enable") ?? true,
                    ["env"] = new JsonArray([.. entry.Env.Select(e => (JsonNode)e)]),
                };
            }
            return Json(new JsonObject { ["ok"] = true, ["name"] = entry.Name, ["background"] = false });
        });

        // ── plugins
        On("plugins.manage", p =>
        {
            lock (_gate)
            {
                var action = Str(p, "action");
                if (action == "list") return new JsonObject { ["plugins"] = new JsonArray([.. _plugins.Select(x => x.DeepClone())]) };
                var name = action == "install" ? Str(p, "catalog_name") ?? Str(p, "identifier")?.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Replace(".git", "") : Str(p, "name") ?? Str(p, "key");
                var plugin = _plugins.FirstOrDefault(x => Str(x, "name") == name);
                switch (action)
                {
                    case "install":
                        if (string.IsNullOrEmpty(name)) throw new RpcError(4000, "Nothing to install.");
                        if (Str(p, "catalog_name") is { } listed && Marketplace.All(m => m.Name != listed)) throw new RpcError(4004, listed + " is not in the marketplace.");
                        if (plugin != null && Bool(p, "force") != true) return new JsonObject { ["ok"] = true, ["plugin_name"] = name, ["unchanged"] = true };
                        _plugins.RemoveAll(x => Str(x, "name") == name);
                        _plugins.Add(new JsonObject
                        {
                            ["name"] = name, ["key"] = name, ["version"] = "1.0.0", ["description"] = "A stand-in plugin.", ["source"] = Str(p, "catalog_name") is null ? "git" : "user",
                            ["status"] = Bool(p, "enable") == false ? "disabled" : "enabled",
                        });
                        break;
                    case "toggle" when plugin != null:
                        plugin["status"] = Bool(p, "enable") == true ? "enabled" : "disabled";
                        break;
                    case "remove" when plugin != null:
                        _plugins.Remove(plugin);
                        break;
                    case "update" when plugin != null:
                        return new JsonObject { ["ok"] = true, ["plugin_name"] = name, ["unchanged"] = true };
                    case "settings" when plugin != null:
                        plugin["settings"] = p["values"]?.DeepClone();
                        break;
                    default:
                        throw new RpcError(4004, "No plugin named " + name);
                }
                return new JsonObject { ["ok"] = true, ["plugin_name"] = name, ["restart_required"] = false, ["gateway_reloaded"] = true };
            }
        });

        app.MapGet("/marketplace/plugins.json", () => Json(new JsonArray([.. Marketplace.Select(m => new JsonObject
        {
            ["name"] = m.Name, ["description"] = m.About, ["repo"] = "https://github.com/taltedex-plugins/" + m.Name, ["tier"] = "community",
            ["category"] = m.Category, ["version"] = "1.0.0", ["stars"] = m.Stars, ["maintainer"] = "stand-in",
        })])));

        // ── plugin pages
        app.MapGet("/api/dashboard/plugins", () =>
        {
            List<string> names;
            lock (_gate) names = [.. _plugins.Select(x => Str(x, "name")!)];
            return Json(new JsonArray([.. names.Select(n => PageDir(n) is { } dir ? JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json"))) as JsonObject : null)
                .OfType<JsonObject>().Select(m => { m["source"] ??= "user"; return m; })]));
        });
        app.MapGet("/dashboard-plugins/{**path}", (string path) =>
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).SkipWhile(p => p.StartsWith('@')).ToArray();
            if (parts.Length < 2 || PageDir(parts[0]) is not { } dir) return Results.NotFound();
            var file = Path.GetFullPath(Path.Combine([dir, .. parts[1..]]));
            return file.StartsWith(dir + Path.DirectorySeparatorChar) && File.Exists(file) ? Results.File(file, file.EndsWith(".js") ? "text/javascript" : Mime(file)) : Results.NotFound();
        });

        // ── hosted app connectors
        On("connectors.catalog", _ => new JsonObject { ["connectors"] = new JsonArray([.. Apps.Select(a => new JsonObject
            { ["slug"] = a.Slug, ["name"] = a.Name, ["description"] = $"Use {a.Name} from chats.", ["category"] = a.Category })]) });
        On("connectors.list", _ =>
        {
            lock (_gate)
                return new JsonObject { ["available"] = true, ["connectors"] = new JsonArray([.. Apps.Select(a => new JsonObject
                {
                    ["connector"] = a.Slug, ["enabled"] = !_appsOff.Contains(a.Slug), ["connected"] = _accounts.Any(x => Str(x, "connector") == a.Slug && Str(x, "status") == "active"),
                })]) };
        });
        On("connectors.accounts", _ => { lock (_gate) return new JsonObject { ["accounts"] = new JsonArray([.. _accounts.Select(a => a.DeepClone())]) }; });
        On("connectors.accounts.remove", p =>
        {
            lock (_gate)
                return _accounts.RemoveAll(a => Str(a, "connection_id") == Str(p, "connection_id")) > 0
                    ? new JsonObject { ["ok"] = true } : throw new RpcError(4004, "No such connection.");
        });
        On("connectors.tools", p =>
        {
            var app = Apps.FirstOrDefault(a => a.Slug == Str(p, "slug"));
            if (app.Slug is null) throw new RpcError(4004, "No such connector.");
            return new JsonObject { ["connector"] = app.Slug, ["stale"] = false, ["tools"] = new JsonArray([.. app.Tools.Select(t => new JsonObject
                { ["slug"] = t, ["name"] = t.Replace('_', ' '), ["facet"] = t.StartsWith("send") || t.StartsWith("create") ? "write" : "read" })]) };
        });
        On("connectors.policy.get", _ =>
        {
            lock (_gate)
                return new JsonObject { ["layers"] = new JsonArray(new JsonObject
                {
                    ["kind"] = "member", ["revision"] = _policyRevision.ToString(),
                    ["body"] = new JsonObject { ["mode"] = "deny", ["disabled_connectors"] = new JsonArray([.. _appsOff.Select(s => (JsonNode)s)]) },
                }) };
        });
        On("connectors.policy.set", p =>
        {
            lock (_gate)
            {
                if (Str(p, "expected_revision") is { } rev && rev != _policyRevision.ToString()) throw new RpcError(4009, "The policy changed somewhere else.");
                if (p["change"] is JsonObject c && Str(c, "type") == "connector" && Str(c, "connector") is { } slug)
                    if (Bool(c, "enabled") == false) _appsOff.Add(slug); else _appsOff.Remove(slug);
                return new JsonObject { ["revision"] = (++_policyRevision).ToString() };
            }
        });
        On("connectors.connect", p =>
        {
            var id = NewId(8);
            var op = new JsonObject { ["op_id"] = id, ["seq"] = 1, ["deadline_at"] = Now + 600, ["settled"] = false, ["alias"] = Str(p, "alias") };
            op["targets"] = new JsonArray([.. (p["connectors"] as JsonArray ?? []).Select(c => (string?)c).OfType<string>().Select(slug => new JsonObject
                { ["name"] = slug, ["state"] = "initiated", ["connect_url"] = new Uri(BaseAddress, $"connectors/authorize/{id}/{slug}").ToString() })]);
            lock (_gate) { _ops[id] = op; return Operation(op); }
        });
        On("connectors.operation.status", p => { lock (_gate) return _ops.TryGetValue(Str(p, "op_id") ?? "", out var op) ? Operation(op) : throw new RpcError(4004, "No such operation."); });
        On("connectors.operation.wake", p => { lock (_gate) return _ops.ContainsKey(Str(p, "op_id") ?? "") ? new JsonObject { ["ok"] = true } : throw new RpcError(4004, "No such operation."); });
        On("connection.respond", p =>
        {
            lock (_gate)
            {
                if (!_ops.TryGetValue(Str(p, "op_id") ?? "", out var op)) throw new RpcError(4004, "No such operation.");
                op["settled"] = true;
                op["settled_by"] = Str(p["result"], "settled_by") ?? "continue";
                return new JsonObject { ["ok"] = true };
            }
        });
        // The app's own sign-in page for a hosted connector: visiting it completes the connection.
        app.MapGet("/connectors/authorize/{op}/{slug}", (string op, string slug) =>
        {
            lock (_gate)
            {
                if (!_ops.TryGetValue(op, out var o) || (o["targets"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(t => Str(t, "name") == slug) is not { } target)
                    return Results.NotFound();
                var connection = NewId(6);
                _accounts.Add(new JsonObject
                {
                    ["connection_id"] = connection, ["connector"] = slug, ["status"] = "active", ["label"] = $"{User}@{slug}", ["alias"] = Str(o, "alias"),
                    ["active"] = true, ["created_at"] = DateTimeOffset.UtcNow.ToString("O"), ["updated_at"] = DateTimeOffset.UtcNow.ToString("O"),
                });
                target["state"] = "connected";
                target["connection_id"] = connection;
                o["seq"] = (Long(o, "seq") ?? 0) + 1;
                if ((o["targets"] as JsonArray)!.All(t => Str(t, "state") == "connected")) { o["settled"] = true; o["settled_by"] = "connected"; }
                Broadcast("connection.update", Operation(o));
                return Results.Content($"<html><body>{slug} is connected. You can close this window.</body></html>", "text/html");
            }
        });
    }
}

// Stand-in for the gateway server's insights: usage analytics counted from the stored chats (a word is a
// token), the agent log (one line per HTTP request it answered), the learning graph read from each bot's
// skill and memory files, delegation status from the running helper subagents, and the maintenance ops
// (doctor, security audit, backup) run as actions over the workspace.
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly List<string> _log = [];

    /// <summary>Moves a stored session and its rows <paramref name="by"/> into the past (usage over several days).</summary>
    public void Backdate(string storedId, TimeSpan by)
    {
        lock (_gate)
        {
            var s = _sessions[storedId];
            s.StartedAt -= by.TotalSeconds;
            s.LastActive -= by.TotalSeconds;
            foreach (var row in s.Rows) row["timestamp"] = (double)row["timestamp"]! - by.TotalSeconds;
        }
    }

    /// <summary>A bot's folder, as the profile rows report it.</summary>
    string ProfileDir(string profile) => Path.Combine(Workspace, ".taltedex", "profiles", profile);

    static string Day(double at) => DateTimeOffset.FromUnixTimeMilliseconds((long)(at * 1000)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The usage document over the stored chats of the last <paramref name="days"/> days.</summary>
    JsonObject Usage(int days)
    {
        var since = Now - days * 86400d;
        var rows = _sessions.Values.SelectMany(s => s.Rows.Where(r => Visible(r) && (double)r["timestamp"]! >= since).Select(r => (S: s, R: r))).ToList();
        long Tokens(IEnumerable<(StoredSession S, JsonObject R)> of, string role) => of.Where(x => Str(x.R, "role") == role).Sum(x => WordCount(Str(x.R, "content")!));
        var daily = new JsonArray([.. rows.GroupBy(x => Day((double)x.R["timestamp"]!)).OrderBy(g => g.Key).Select(g => new JsonObject
        {
            ["day"] = g.Key, ["input_tokens"] = Tokens(g, "user"), ["output_tokens"] = Tokens(g, "assistant"), ["sessions"] = g.Select(x => x.S).Distinct().Count(),
        })]);
        var byModel = new JsonArray([.. rows.GroupBy(x => FindProfile(x.S.Profile)?.Model ?? "stand-in-echo").Select(g => new JsonObject
        {
            ["model"] = g.Key, ["input_tokens"] = Tokens(g, "user"), ["output_tokens"] = Tokens(g, "assistant"), ["sessions"] = g.Select(x => x.S).Distinct().Count(),
        })]);
        return new JsonObject
        {
            ["period_days"] = days, ["daily"] = daily, ["by_model"] = byModel, ["skills"] = new JsonObject { ["top_skills"] = new JsonArray() },
            ["totals"] = new JsonObject
            {
                ["total_input"] = Tokens(rows, "user"), ["total_output"] = Tokens(rows, "assistant"), ["total_sessions"] = rows.Select(x => x.S).Distinct().Count(),
            },
        };
    }

    /// <summary>Each skill file (skills/CATEGORY/NAME/SKILL.md) of a bot, with its category and name.</summary>
    IEnumerable<(string Category, string Name, string File)> Skills(string profile)
    {
        var root = Path.Combine(ProfileDir(profile), "skills");
        return Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "SKILL.md", SearchOption.AllDirectories).Order()
                .Select(f => (Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(f)))!, Path.GetFileName(Path.GetDirectoryName(f))!, f))
            : [];
    }

    JsonObject LearningGraph(string profile)
    {
        var skills = Skills(profile).ToList();
        var said = _sessions.Values.Where(s => s.Profile == profile).SelectMany(s => s.Rows).Select(r => Str(r, "content") ?? "").ToList();
        var memory = Path.Combine(ProfileDir(profile), "memories", "MEMORY.md");
        return new JsonObject
        {
            ["nodes"] = new JsonArray([.. skills.Select(k => new JsonObject
            {
                ["id"] = k.Name, ["label"] = k.Name, ["kind"] = "skill", ["category"] = k.Category,
                ["useCount"] = said.Count(t => t.Contains(k.Name, StringComparison.OrdinalIgnoreCase)),
            })]),
            // The skills of one category are joined in a chain.
            ["edges"] = new JsonArray([.. skills.Zip(skills.Skip(1)).Where(p => p.First.Category == p.Second.Category)
                .Select(p => new JsonObject { ["source"] = p.First.Name, ["target"] = p.Second.Name })]),
            ["memory"] = new JsonArray([.. (File.Exists(memory) ? File.ReadAllText(memory).Split('§') : [])
                .Select(e => e.Trim()).Where(e => e.Length > 0)
                .Select(e => new JsonObject { ["source"] = "memory", ["title"] = e.Split('\n')[0], ["body"] = e })]),
        };
    }

    /// <summary>Runs a maintenance op as an action: its lines, then exit 0 (or 1 when it found problems).</summary>
    IResult Op(string name, Func<List<string>> run)
    {
        List<string> lines;
        try { lines = run(); }
        catch (IOException e) { lines = ["Error: " + e.Message]; }
        lock (_gate) _actions[name] = (false, lines.Any(l => l.StartsWith("Error") || l.StartsWith("WARNING")) ? 1 : 0, lines);
        return Json(new JsonObject { ["ok"] = true, ["name"] = name });
    }

    void MapInsights(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            await next(ctx);
            var status = ctx.Response.StatusCode;
            var level = status >= 500 ? "ERROR" : status >= 400 ? "WARNING" : "INFO";
            lock (_log)
            {
                _log.Add($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {level} gateway: {ctx.Request.Method} {ctx.Request.Path} {status}");
                if (_log.Count > 2000) _log.RemoveAt(0);
            }
        });
        app.MapGet("/api/logs", (HttpRequest r) =>
        {
            var level = r.Query["level"].ToString();
            lock (_log)
                return Json(new JsonObject
                {
                    ["file"] = r.Query["file"].ToString(),
                    ["lines"] = new JsonArray([.. _log.Where(l => level switch
                    {
                        "ERROR" => l.Contains(" ERROR "),
                        "WARNING" => l.Contains(" ERROR ") || l.Contains(" WARNING "),
                        _ => true,
                    }).TakeLast(QueryInt(r, "lines", 100)).Select(l => (JsonNode)l)]),
                });
        });
        app.MapGet("/api/analytics/usage", (HttpRequest r) => { lock (_gate) return Json(Usage(QueryInt(r, "days", 30))); });
        app.MapGet("/api/learning/graph", (HttpRequest r) =>
        {
            lock (_gate) return FindProfile(r.Query["profile"]) is { } p ? Json(LearningGraph(p.Name)) : Detail(404, "No such bot.");
        });
        app.MapGet("/api/learning/node", (HttpRequest r) =>
        {
            var profile = r.Query["profile"].ToString() is { Length: > 0 } named ? named : "default";
            return Skills(profile).FirstOrDefault(k => k.Name == r.Query["id"]) is { File: not null } skill
                ? Json(new JsonObject { ["label"] = skill.Name, ["content"] = File.ReadAllText(skill.File) })
                : Detail(404, "No such skill or memory.");
        });
        On("delegation.status", p =>
        {
            lock (_gate)
            {
                var profile = Str(p, "profile") ?? "default";
                return new JsonObject
                {
                    ["active"] = new JsonArray([.. _runtimes.Values.Where(rt => rt.S.Profile == profile)
                        .SelectMany(rt => _subagents.GetValueOrDefault(rt.Id, []).Where(s => Str(s, "status") == "running").Select(s => new JsonObject
                        {
                            ["subagent_id"] = Str(s, "subagent_id"), ["goal"] = Str(s, "goal"), ["status"] = "running", ["depth"] = 1,
                            ["model"] = FindProfile(profile)?.Model, ["owner_agent_session_id"] = rt.S.Id, ["started_at"] = rt.TurnStartedAt,
                        }))]),
                    ["paused"] = false, ["max_spawn_depth"] = 1, ["max_concurrent_children"] = 3,
                };
            }
        });
        app.MapPost("/api/ops/doctor", () => Op("doctor", () =>
        {
            lock (_gate)
                return [
                    Directory.Exists(Workspace) ? $"Workspace {Workspace}: ok" : $"Error: the workspace {Workspace} is missing",
                    .. _profiles.Select(p => p.Model is null ? $"Error: bot {p.Name} has no model" : $"Bot {p.Name}: model {p.Model}"),
                    "Doctor finished.",
                ];
        }));
        app.MapPost("/api/ops/security-audit", () => Op("security-audit", () =>
        {
            // Key-like values written into a bot's files are what the audit looks for.
            var found = _profiles.Select(p => ProfileDir(p.Name)).Where(Directory.Exists)
                .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                .Where(f => File.ReadAllText(f).Contains("sk-")).Select(f => "WARNING: a key in " + Path.GetRelativePath(Workspace, f)).ToList();
            return [.. found, found.Count == 0 ? "No risky settings found." : $"{found.Count} finding(s)."];
        }));
        app.MapPost("/api/ops/backup", () => Op("backup", () =>
        {
            var dir = Path.Combine(Workspace, ".taltedex");
            Directory.CreateDirectory(dir);
            var zip = Path.Combine(Directory.CreateDirectory(Path.Combine(Workspace, "backups")).FullName, $"taltedex-backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
            ZipFile.CreateFromDirectory(dir, zip);
            return [$"Backed up {dir}", "Wrote " + zip];
        }));
    }
}

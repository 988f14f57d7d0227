// Stand-in for the gateway server's bots (profiles) and sessions: the roster, the sidebar and session lists,
// history pages, renames, hides and deletes fenced on a revision, and the live runtimes a chat resumes into.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly Dictionary<string, Runtime> _runtimes = [];
    /// <summary>session.create idempotency keys and the sessions they made.</summary>
    readonly Dictionary<string, string> _created = [];

    /// <summary>A session live in this gateway process: its turn, queue and numbered events.</summary>
    sealed class Runtime(string id, StoredSession s)
    {
        public readonly string Id = id;
        public readonly StoredSession S = s;
        public CancellationTokenSource? Turn;
        public string? Running;
        public double TurnStartedAt;
        public readonly Queue<string> Queued = new();
        public readonly List<string> Steers = [], Images = [];
        public readonly List<JsonObject> Events = [], Open = [];
        public readonly Dictionary<string, JsonNode> Submitted = [];
        public long Seq;
        public bool Dead;
    }

    Runtime Live(StoredSession s)
    {
        var rt = _runtimes.Values.FirstOrDefault(r => r.S == s);
        if (rt is null) _runtimes[(rt = new Runtime("rt_" + NewId(8), s)).Id] = rt;
        return rt;
    }

    /// <summary>The live session a call names; 4001 when this process holds none by that id.</summary>
    Runtime LiveRuntime(JsonObject p) =>
        Str(p, "session_id") is { } id && _runtimes.TryGetValue(id, out var rt) ? rt
            : throw new RpcError(4001, "session not live");

    JsonObject Info(Runtime rt) => new()
    {
        ["running"] = rt.Running != null, ["title"] = rt.S.Title, ["profile"] = rt.S.Profile,
        ["model"] = FindProfile(rt.S.Profile)?.Model, ["cwd"] = rt.S.Cwd,
    };

    JsonObject Snapshot(Runtime rt) => new()
    {
        ["session_id"] = rt.Id, ["session_key"] = rt.S.Id, ["stored_session_id"] = rt.S.Id, ["status"] = "ready",
        ["running"] = rt.Running != null, ["turn_started_at"] = rt.Running != null ? rt.TurnStartedAt : null,
        ["inflight"] = rt.Running is { } user ? new JsonObject { ["user"] = user } : null,
        ["queued"] = rt.Queued.Count > 0 ? new JsonObject { ["user"] = rt.Queued.Peek() } : null,
        ["info"] = Info(rt), ["open_requests"] = new JsonArray([.. rt.Open.Select(o => new JsonObject
            { ["id"] = o["id"]!.DeepClone(), ["method"] = o["method"]!.DeepClone(), ["params"] = o["params"]!.DeepClone() })]),
    };

    JsonObject ProfileRow(Profile p, bool sessions)
    {
        var row = new JsonObject
        {
            ["name"] = p.Name, ["display_name"] = p.DisplayName, ["description"] = p.Description, ["model"] = p.Model,
            ["provider"] = "stand-in", ["is_default"] = p.IsDefault, ["path"] = Path.Combine(Workspace, ".taltedex", "profiles", p.Name), ["has_avatar"] = p.Avatar != null,
            ["ui_meta"] = p.UiMeta.DeepClone(), ["ui_meta_revisions"] = p.Revisions.DeepClone(),
        };
        if (!sessions) return row;
        var mine = _sessions.Values.Where(s => s.Profile == p.Name).OrderByDescending(s => s.LastActive).ToList();
        row["canonical_session"] = mine.FirstOrDefault(s => s.Title == "Bot Chat") is { } chat ? SessionRow(chat) : null;
        row["last_session"] = mine.FirstOrDefault(s => !s.Hidden) is { } last ? SessionRow(last) : null;
        return row;
    }

    StoredSession? Stored(string id, string? profile) =>
        _sessions.TryGetValue(id, out var s) && (profile is null || profile == s.Profile) ? s : null;

    /// <summary>A revision fence sent with a write must name the session's current revision.</summary>
    static bool Fenced(StoredSession s, long? expected) => expected is null || expected == s.Revision;

    static HashSet<string> Sources(string? list) => [.. (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)];

    void MapSessions(WebApplication app)
    {
        app.MapGet("/api/profiles", () =>
        {
            lock (_gate) return Json(new JsonObject { ["profiles"] = new JsonArray([.. _profiles.Select(p => ProfileRow(p, false))]) });
        });
        app.MapDelete("/api/profiles/{name}", (string name) =>
        {
            lock (_gate)
            {
                if (FindProfile(name) is not { } p) return Detail(404, "not_found");
                if (p.IsDefault) return Detail(400, "The default profile cannot be deleted.");
                _profiles.Remove(p);
                foreach (var s in _sessions.Values.Where(s => s.Profile == name).ToList()) Forget(s);
                return Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapGet("/api/profiles/sessions/sidebar", (HttpRequest r) =>
        {
            lock (_gate)
            {
                string? profile = r.Query["recents_profile"];
                HashSet<string> recentsOut = Sources(r.Query["recents_exclude"]), messagingOut = Sources(r.Query["messaging_exclude"]);
                var live = _sessions.Values.Where(s => !s.Archived && !s.Hidden).OrderByDescending(s => s.LastActive).ToList();
                JsonObject Slice(IEnumerable<StoredSession> rows, int limit) =>
                    new() { ["sessions"] = new JsonArray([.. rows.Take(limit).Select(SessionRow)]) };
                return Json(new JsonObject
                {
                    ["recents"] = Slice(live.Where(s => !recentsOut.Contains(s.Source) && (profile is null or "all" || s.Profile == profile)),
                        QueryInt(r, "recents_limit", 50)),
                    ["cron"] = Slice(live.Where(s => s.Source == "cron"), QueryInt(r, "cron_limit", 50)),
                    ["messaging"] = Slice(live.Where(s => !messagingOut.Contains(s.Source)), QueryInt(r, "messaging_limit", 100)),
                });
            }
        });
        app.MapGet("/api/profiles/sessions", (HttpRequest r) =>
        {
            lock (_gate)
            {
                string? profile = r.Query["profile"], archived = r.Query["archived"];
                var excluded = Sources(r.Query["exclude_sources"]);
                var rows = _sessions.Values.Where(s => !s.Hidden && (profile is null or "all" || s.Profile == profile)
                        && !excluded.Contains(s.Source) && s.Rows.Count(Visible) >= QueryInt(r, "min_messages", 0)
                        && (archived == "only" ? s.Archived : archived == "include" || !s.Archived))
                    .OrderByDescending(s => s.LastActive).ToList();
                return Json(new JsonObject
                {
                    ["sessions"] = new JsonArray([.. rows.Skip(QueryInt(r, "offset", 0)).Take(QueryInt(r, "limit", 50)).Select(SessionRow)]),
                    ["total"] = rows.Count,
                });
            }
        });
        // History pages: order=latest counts the offset back from the newest row; rows go oldest first.
        app.MapGet("/api/sessions/{id}/messages", (string id, HttpRequest r) =>
        {
            lock (_gate)
            {
                if (Stored(id, r.Query["profile"]) is not { } s) return Detail(404, "not_found");
                int total = s.Rows.Count, limit = Math.Max(0, QueryInt(r, "limit", 50)), offset = Math.Clamp(QueryInt(r, "offset", 0), 0, total);
                var latest = r.Query["order"] == "latest";
                int end = latest ? total - offset : Math.Min(total, offset + limit), start = latest ? Math.Max(0, end - limit) : offset;
                var page = s.Rows.GetRange(start, end - start);
                var next = offset + page.Count;
                return Json(new JsonObject
                {
                    ["messages"] = new JsonArray([.. page.Select(x => x.DeepClone())]),
                    ["pagination"] = new JsonObject
                    {
                        ["offset"] = offset, ["limit"] = limit, ["returned"] = page.Count, ["total"] = total,
                        ["has_more"] = next < total, ["next_offset"] = next,
                    },
                });
            }
        });
        app.MapGet("/api/sessions/{id}/mutation-snapshot", (string id, HttpRequest r) =>
        {
            lock (_gate)
                return Json(Stored(id, r.Query["profile"]) is { } s
                    ? new JsonObject { ["exists"] = true, ["runtime_revision"] = s.Revision }
                    : new JsonObject { ["exists"] = false, ["runtime_revision"] = 0 });
        });
        app.MapMethods("/api/sessions/{id}", ["PATCH"], async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Stored(id, Str(body, "profile") ?? r.Query["profile"]) is not { } s) return Detail(404, "not_found");
                if (!Fenced(s, Long(body, "expected_revision"))) return Detail(409, "revision_conflict");
                if (body.ContainsKey("title")) s.Title = Str(body, "title")?.Trim() is { Length: > 0 } t ? t : null;
                s.Pinned = Bool(body, "pinned") ?? s.Pinned;
                s.Unread = Bool(body, "unread") ?? s.Unread;
                s.Archived = Bool(body, "archived") ?? s.Archived;
                s.Hidden = Bool(body, "hidden") ?? s.Hidden;
                s.Revision++;
                var row = SessionRow(s);
                row["ok"] = true;
                return Json(row);
            }
        });
        app.MapDelete("/api/sessions/{id}", (string id, HttpRequest r) =>
        {
            lock (_gate)
            {
                if (Stored(id, r.Query["profile"]) is not { } s) return Detail(404, "not_found");
                if (!Fenced(s, long.TryParse(r.Query["expected_revision"], out var e) ? e : null)) return Detail(409, "revision_conflict");
                Forget(s);
                return Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapGet("/api/plugins/ixdazo-push/sessions/working", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(new JsonObject
                {
                    ["sessions"] = new JsonArray([.. _runtimes.Values
                        .Where(rt => rt.Running != null && (r.Query["profile"].ToString() is not { Length: > 0 } p || p == rt.S.Profile))
                        .Select(rt => new JsonObject { ["id"] = rt.S.Id, ["profile"] = rt.S.Profile })]),
                });
        });

        On("profiles.list", p =>
        {
            lock (_gate)
                return new JsonObject
                {
                    ["profiles"] = new JsonArray([.. _profiles.Select(x => ProfileRow(x, Bool(p, "include_sessions") ?? true))]),
                    ["bot_mode_protocol"] = true, ["install_id"] = InstallId,
                };
        });
        On("profiles.configure", p =>
        {
            lock (_gate)
            {
                var profile = FindProfile(Str(p, "name")) ?? throw new RpcError(4004, "No bot named " + Str(p, "name"));
                var applied = new JsonObject();
                // A write that names the revisions it expects lands only on those revisions.
                if (p["ui_meta"] is JsonObject meta)
                {
                    var expected = p["ui_meta_expected_revisions"] as JsonObject ?? [];
                    applied["ui_meta"] = expected.All(kv => (Long(profile.Revisions, kv.Key) ?? 0) == Long(expected, kv.Key));
                    if (Bool(applied, "ui_meta") == true)
                    {
                        var revisions = new JsonObject();
                        foreach (var (key, value) in meta)
                        {
                            if (value is null) profile.UiMeta.Remove(key); else profile.UiMeta[key] = value.DeepClone();
                            var next = (Long(profile.Revisions, key) ?? 0) + 1;
                            profile.Revisions[key] = next;
                            revisions[key] = next;
                        }
                        applied["ui_meta_revisions"] = revisions;
                    }
                }
                if (Str(p, "description") is { } description) { profile.Description = description; applied["description"] = true; }
                if (Str(p, "model") is { } model) { profile.Model = model; applied["model"] = true; }
                return new JsonObject { ["ok"] = true, ["applied"] = applied, ["profile"] = ProfileRow(profile, false) };
            }
        });
        On("profiles.create", p =>
        {
            lock (_gate)
            {
                var name = Str(p, "name")?.Trim() ?? "";
                if (!Regex.IsMatch(name, "^[a-z0-9][a-z0-9_-]{0,63}$")) throw new RpcError(4000, "A bot name takes lowercase letters, digits, - and _.");
                if (FindProfile(name) is not null) throw new RpcError(4062, $"A bot named {name} already exists.");
                var clone = FindProfile(Str(p, "clone_from"));
                var made = new Profile(name) { Description = Str(p, "description") ?? clone?.Description, Model = clone?.Model, Soul = Str(p, "soul") };
                _profiles.Add(made);
                return new JsonObject { ["ok"] = true, ["profile"] = ProfileRow(made, false) };
            }
        });
        On("setup.runtime_check", p =>
        {
            lock (_gate)
            {
                var profile = FindProfile(Str(p, "profile")) ?? throw new RpcError(4004, "No bot named " + Str(p, "profile"));
                return new JsonObject { ["ok"] = profile.Model != null, ["model"] = profile.Model };
            }
        });
        On("session.list", p =>
        {
            lock (_gate)
            {
                string? profile = Str(p, "profile"), title = Str(p, "title");
                var rows = _sessions.Values.Where(s => (profile is null or "all" || s.Profile == profile)
                        && (title is null || s.Title == title) && (Bool(p, "include_hidden") == true || !s.Hidden))
                    .OrderByDescending(s => s.LastActive).ToList();
                return new JsonObject
                {
                    ["sessions"] = new JsonArray([.. rows.Skip((int)(Long(p, "offset") ?? 0)).Take((int)(Long(p, "limit") ?? 50)).Select(s =>
                    {
                        var row = SessionRow(s);
                        row["resolved_id"] = s.Id;
                        return row;
                    })]),
                    ["total"] = rows.Count,
                };
            }
        });
        On("session.create", p =>
        {
            lock (_gate)
            {
                var profile = FindProfile(Str(p, "profile")) ?? throw new RpcError(4004, "No bot named " + Str(p, "profile"));
                if (Str(p, "cwd") is { } cwd && !Directory.Exists(cwd)) throw new RpcError(4000, "No such folder: " + cwd);
                var key = Str(p, "idempotency_key");
                if (key != null && _created.TryGetValue(key, out var earlier) && _sessions.TryGetValue(earlier, out var again)) return Snapshot(Live(again));
                var s = NewSession(profile.Name, Str(p, "title"), Str(p, "source") ?? "desktop", Bool(p, "hidden") ?? false, Str(p, "cwd"));
                if (key != null) _created[key] = s.Id;
                s.ParentId = Str(p, "parent_session_id");
                foreach (var m in p["messages"] as JsonArray ?? [])
                    AddRow(s, Str(m, "role") ?? "user", Str(m, "content") ?? "", row => row["display_kind"] = Str(m, "display_kind"));
                return Snapshot(Live(s));
            }
        });
        // By runtime id, stored id, or a title under the named bot (the newest such session).
        On("session.resume", p =>
        {
            lock (_gate)
            {
                var id = Str(p, "session_id") ?? "";
                var stored = _sessions.GetValueOrDefault(id)
                    ?? _sessions.Values.Where(s => s.Title == id && s.Profile == (Str(p, "profile") ?? "default")).MaxBy(s => s.LastActive);
                var rt = _runtimes.GetValueOrDefault(id) ?? (stored is null ? throw new RpcError(4007, "session not found") : Live(stored));
                var snapshot = Snapshot(rt);
                if (Bool(p, "omit_messages") != true) snapshot["messages"] = new JsonArray([.. rt.S.Rows.Select(r => r.DeepClone())]);
                return snapshot;
            }
        });
        On("session.activate", p => { lock (_gate) return Snapshot(LiveRuntime(p)); });
        On("session.title", p =>
        {
            lock (_gate)
            {
                var id = Str(p, "session_id") ?? "";
                var s = _runtimes.TryGetValue(id, out var rt) ? rt.S : _sessions.GetValueOrDefault(id) ?? throw new RpcError(4001, "session not live");
                var title = Str(p, "title")?.Trim() is { Length: > 0 } t ? t : null;
                if (title != null && _sessions.Values.Any(o => o != s && o.Profile == s.Profile && o.Title == title))
                    throw new RpcError(4000, $"The title \"{title}\" is already in use.");
                s.Title = title;
                s.Revision++;
                return new JsonObject { ["session_id"] = id, ["title"] = title };
            }
        });
        On("session.active_list", _ =>
        {
            lock (_gate)
                return new JsonObject
                {
                    ["sessions"] = new JsonArray([.. _runtimes.Values.Where(rt => rt.Running != null).Select(rt => new JsonObject
                        { ["session_key"] = rt.S.Id, ["session_id"] = rt.Id, ["profile"] = rt.S.Profile, ["status"] = "working" })]),
                };
        });
    }

    /// <summary>Removes a stored session and ends its live runtime.</summary>
    void Forget(StoredSession s)
    {
        _sessions.Remove(s.Id);
        foreach (var rt in _runtimes.Values.Where(r => r.S == s).ToList())
        {
            Emit(rt, "session.reclaimed", new JsonObject { ["session_id"] = rt.Id });
            rt.Dead = true;
            rt.Turn?.Cancel();
            _runtimes.Remove(rt.Id);
        }
    }
}

// Stand-in for the gateway server's scheduled jobs: jobs kept in memory with a 5-field cron or an
// "every N minutes/hours/days" schedule, blueprints that fill a prompt and a daily time, and runs (on
// schedule or on demand) that open a cron session holding the bot's reply and land in the cron inbox. Every
// job write and run is told on the RPC socket as "cron.changed".
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly Dictionary<string, JsonObject> _jobs = [];
    readonly Dictionary<string, List<string>> _jobRuns = [];
    Timer? _cronClock;

    static readonly JsonArray Blueprints =
    [
        new JsonObject
        {
            ["key"] = "daily-brief", ["title"] = "Daily brief", ["category"] = "Routines",
            ["description"] = "A short brief on a topic, every day at a set time.",
            ["fields"] = new JsonArray(
                new JsonObject { ["name"] = "topic", ["type"] = "text", ["label"] = "Topic", ["default"] = "the news" },
                new JsonObject { ["name"] = "time", ["type"] = "time", ["label"] = "Time", ["default"] = "09:00" },
                new JsonObject { ["name"] = "deliver", ["type"] = "enum", ["label"] = "Deliver to", ["default"] = "local", ["options"] = new JsonArray("local", "origin") }),
        },
    ];

    /// <summary>The schedule a job was given, checked; null when it is neither cron nor an interval.</summary>
    static JsonObject? Schedule(string? text)
    {
        var s = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        var every = Regex.Match(s, @"^every (\d+)?\s*(m|min|mins|minutes?|h|hours?|d|days?)$", RegexOptions.IgnoreCase);
        if (every.Success)
        {
            var n = every.Groups[1].Success ? int.Parse(every.Groups[1].Value) : 1;
            var minutes = n * (char.ToLowerInvariant(every.Groups[2].Value[0]) switch { 'h' => 60, 'd' => 1440, _ => 1 });
            return minutes > 0 ? new JsonObject { ["kind"] = "interval", ["minutes"] = minutes, ["display"] = $"every {minutes}m" } : null;
        }
        var parts = s.Split(' ');
        int[][] ranges = [[0, 59], [0, 23], [1, 31], [1, 12], [0, 7]];
        return parts.Length == 5 && parts.Select((p, i) => Enumerable.Range(ranges[i][0], ranges[i][1] - ranges[i][0] + 1).Any(v => CronField(p, v))
                && p.Split(',').All(x => Regex.IsMatch(x, @"^(\*|\d+(-\d+)?)(/\d+)?$"))).All(ok => ok)
            ? new JsonObject { ["kind"] = "cron", ["expr"] = s, ["display"] = s } : null;
    }

    /// <summary>Whether one cron field (lists, ranges, steps) takes the value.</summary>
    static bool CronField(string field, int value) => field.Split(',').Any(part =>
    {
        var m = Regex.Match(part, @"^(\*|(\d+)(?:-(\d+))?)(?:/(\d+))?$");
        if (!m.Success) return false;
        int low = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : int.MinValue;
        int high = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : m.Groups[2].Success && !m.Groups[4].Success ? low : int.MaxValue;
        int step = m.Groups[4].Success ? Math.Max(1, int.Parse(m.Groups[4].Value)) : 1;
        return value >= low && value <= high && (value - (low == int.MinValue ? 0 : low)) % step == 0;
    });

    static DateTimeOffset? NextRun(JsonObject schedule, DateTimeOffset after)
    {
        if (Long(schedule, "minutes") is { } minutes) return after.AddMinutes(minutes);
        var f = (Str(schedule, "expr") ?? "").Split(' ');
        var t = after.ToLocalTime();
        t = new DateTimeOffset(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Offset).AddMinutes(1);
        for (var i = 0; i < 366 * 24 * 60; i++, t = t.AddMinutes(1))
            if (CronField(f[0], t.Minute) && CronField(f[1], t.Hour) && CronField(f[2], t.Day) && CronField(f[3], t.Month)
                && (CronField(f[4], (int)t.DayOfWeek) || t.DayOfWeek == DayOfWeek.Sunday && CronField(f[4], 7)))
                return t;
        return null;
    }

    /// <summary>Applies the editable fields of a create or update body; a bad schedule is refused.</summary>
    static string? ApplyJob(JsonObject job, JsonObject body)
    {
        if (body.ContainsKey("schedule"))
        {
            var schedule = Schedule(Str(body, "schedule") ?? Str(body["schedule"], "expr"));
            if (schedule is null) return $"Invalid schedule '{Str(body, "schedule")}': use a cron expression like '0 9 * * *' or 'every 30m'.";
            job["schedule"] = schedule;
            job["schedule_display"] = Str(schedule, "display");
            job["next_run_at"] = NextRun(schedule, DateTimeOffset.Now)?.ToString("o");
        }
        foreach (var key in new[] { "name", "prompt", "deliver", "model", "provider", "script" })
            if (body.ContainsKey(key)) job[key] = body[key]?.DeepClone();
        if (Bool(body, "enabled") is { } enabled) { job["enabled"] = enabled; job["state"] = enabled ? "scheduled" : "paused"; }
        return null;
    }

    /// <summary>One run: a cron session holding the prompt and the bot's reply.</summary>
    JsonObject RunJob(JsonObject job)
    {
        var prompt = Str(job, "prompt") ?? "";
        var s = NewSession(Str(job, "profile") ?? "default", Str(job, "name") ?? "Scheduled job", "cron", false, null);
        AddRow(s, "user", prompt);
        AddRow(s, "assistant", Reply(prompt));
        s.Unread = true;
        var id = Str(job, "id")!;
        (_jobRuns.TryGetValue(id, out var runs) ? runs : _jobRuns[id] = []).Add(s.Id);
        job["last_run_at"] = DateTimeOffset.Now.ToString("o");
        job["last_status"] = "ok";
        if (job["schedule"] is JsonObject schedule) job["next_run_at"] = NextRun(schedule, DateTimeOffset.Now)?.ToString("o");
        CronChanged(id);
        return job;
    }

    /// <summary>Tells every open socket a job was written, run or deleted.</summary>
    void CronChanged(string id) => Broadcast("cron.changed", new JsonObject { ["job_id"] = id });

    JsonObject? Job(string id, HttpRequest r) =>
        _jobs.TryGetValue(id, out var job) && (r.Query["profile"].ToString() is not { Length: > 0 } p || p == Str(job, "profile")) ? job : null;

    IResult Created(JsonObject body, string? profile)
    {
        var job = new JsonObject
        {
            ["id"] = NewId(6), ["profile"] = profile is { Length: > 0 } ? profile : "default", ["enabled"] = true,
            ["state"] = "scheduled", ["deliver"] = "local", ["no_agent"] = false,
        };
        if (Str(body, "prompt") is not { Length: > 0 }) return Detail(400, "A job needs a prompt.");
        if (ApplyJob(job, body) is { } refused) return Detail(400, refused);
        if (job["schedule"] is null) return Detail(400, "A job needs a schedule.");
        _jobs[Str(job, "id")!] = job;
        CronChanged(Str(job, "id")!);
        return Json(job.DeepClone());
    }

    void MapJobs(WebApplication app)
    {
        _cronClock = new Timer(_ =>
        {
            lock (_gate)
                foreach (var job in _jobs.Values.Where(j => Bool(j, "enabled") == true
                    && DateTimeOffset.TryParse(Str(j, "next_run_at"), out var due) && due <= DateTimeOffset.Now).ToList())
                    RunJob(job);
        }, null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
        app.MapGet("/api/cron/jobs", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(new JsonObject { ["jobs"] = new JsonArray([.. _jobs.Values.Where(j => r.Query["profile"].ToString() is not { Length: > 0 } p
                    || p == "all" || p == Str(j, "profile")).Select(j => j.DeepClone())]) });
        });
        app.MapPost("/api/cron/jobs", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate) return Created(body, r.Query["profile"]);
        });
        app.MapGet("/api/cron/jobs/{id}", (string id, HttpRequest r) =>
        {
            lock (_gate) return Job(id, r) is { } job ? Json(job.DeepClone()) : Detail(404, "not found");
        });
        app.MapPut("/api/cron/jobs/{id}", async (string id, HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Job(id, r) is not { } job) return Detail(404, "not found");
                var updates = body["updates"] as JsonObject ?? [];
                var trial = (JsonObject)job.DeepClone();
                if (ApplyJob(trial, updates) is { } refused) return Detail(400, refused);
                _jobs[id] = trial;
                CronChanged(id);
                return Json(trial.DeepClone());
            }
        });
        app.MapDelete("/api/cron/jobs/{id}", (string id, HttpRequest r) =>
        {
            lock (_gate)
            {
                if (Job(id, r) is null || !_jobs.Remove(id)) return Detail(404, "not found");
                CronChanged(id);
                return Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapPost("/api/cron/jobs/{id}/{action}", (string id, string action, HttpRequest r) =>
        {
            lock (_gate)
            {
                if (Job(id, r) is not { } job) return Detail(404, "not found");
                switch (action)
                {
                    case "pause" or "resume":
                        job["enabled"] = action == "resume";
                        job["state"] = action == "resume" ? "scheduled" : "paused";
                        CronChanged(id);
                        return Json(job.DeepClone());
                    case "trigger": return Json(RunJob(job).DeepClone());
                    default: return Detail(404, "not found");
                }
            }
        });
        app.MapGet("/api/cron/jobs/{id}/runs", (string id, HttpRequest r) =>
        {
            lock (_gate)
            {
                if (Job(id, r) is null) return Detail(404, "not found");
                var runs = _jobRuns.GetValueOrDefault(id, []).Select(s => _sessions.GetValueOrDefault(s)).OfType<StoredSession>()
                    .Reverse().Take(QueryInt(r, "limit", 20)).Select(s =>
                    {
                        var row = SessionRow(s);
                        row["ended_at"] = s.LastActive;
                        row["is_active"] = false;
                        return row;
                    });
                return Json(new JsonObject { ["runs"] = new JsonArray([.. runs]) });
            }
        });
        app.MapGet("/api/cron/blueprints", () => Json(new JsonObject { ["blueprints"] = Blueprints.DeepClone() }));
        app.MapPost("/api/cron/blueprints/instantiate", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Str(body, "blueprint") != "daily-brief") return Detail(404, "No such blueprint: " + Str(body, "blueprint"));
            var values = body["values"] as JsonObject ?? [];
            var time = Regex.Match(Str(values, "time") ?? "09:00", @"^(\d{1,2}):(\d{2})$");
            if (!time.Success) return Detail(400, "Give the time as HH:MM.");
            lock (_gate)
                return Created(new JsonObject
                {
                    ["name"] = "Daily brief: " + (Str(values, "topic") ?? "the news"),
                    ["prompt"] = $"Write a short brief on {Str(values, "topic") ?? "the news"}.",
                    ["schedule"] = $"{int.Parse(time.Groups[2].Value)} {int.Parse(time.Groups[1].Value)} * * *",
                    ["deliver"] = Str(values, "deliver") ?? "local",
                }, r.Query["profile"]);
        });
        app.MapGet("/api/cron/delivery-targets", () => Json(new JsonObject
        {
            ["targets"] = new JsonArray(new JsonObject { ["id"] = "local", ["name"] = "This gateway" },
                new JsonObject { ["id"] = "origin", ["name"] = "Where the job was made" }),
        }));
        app.MapGet("/api/plugins/ixdazo-push/cron/working", () => Json(new JsonObject { ["jobs"] = new JsonArray() }));

        On("cron.inbox.list", p =>
        {
            lock (_gate)
            {
                var rows = _sessions.Values.Where(s => s.Source == "cron" && (Str(p, "profile") is not { } profile || profile == s.Profile))
                    .OrderByDescending(s => s.LastActive).ToList();
                return new JsonObject
                {
                    ["items"] = new JsonArray([.. rows.Take((int)(Long(p, "limit") ?? 50)).Select(s => new JsonObject
                        { ["session_id"] = s.Id, ["profile"] = s.Profile, ["unread"] = s.Unread, ["title"] = s.Title })]),
                    ["unread_count"] = rows.Count(s => s.Unread),
                };
            }
        });
        On("cron.inbox.read", p =>
        {
            lock (_gate)
            {
                var s = _sessions.GetValueOrDefault(Str(p, "session_id") ?? "") ?? throw new RpcError(4004, "No such run.");
                s.Unread = Bool(p, "read") != true;
                return new JsonObject { ["session_id"] = s.Id, ["profile"] = s.Profile, ["unread"] = s.Unread };
            }
        });
    }
}

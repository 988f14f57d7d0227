using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>
/// Keeps freshness for every downloaded page. What is registered on each profile's own
/// gateway (one list fetch per profile) carries almost everything: which
/// job each installed app is tied to, whether it ran, and whether it is running now.
/// Job lists are held per profile; health and last runs are held per page.
/// </summary>
public sealed class TileUpdates(GatewaySession session)
{
    public static readonly TimeSpan Fresh = TimeSpan.FromSeconds(30);

    private GatewaySession _session = session;
    private readonly Dictionary<string, (List<TileCronJob> List, DateTimeOffset Stamp)> _lists = [];
    private readonly Dictionary<string, TileJobs.Health> _healths = [];
    private readonly Dictionary<string, string> _lastRuns = [];
    private readonly HashSet<string> _updating = [];
    private readonly object _lock = new();

    /// <summary>
    /// The id is escaped so any slash or reserved character in it stays inside one path segment.
    /// </summary>
    public static string JobPath(string id) => "/api/cron/jobs/" + Uri.EscapeDataString(id);

    static List<KeyValuePair<string, string>> ProfileQuery(string profile) =>
        [new("profile", profile)];

    /// `GET /api/cron/jobs?profile=` — the whole registered list for one profile.
    public async Task<List<TileCronJob>> ReadListAsync(string profile,
                                                    CancellationToken ct = default) =>
        TileCronJob.List(await _session.GetJsonAsync("/api/cron/jobs", ProfileQuery(profile),
                                                 TimeSpan.FromSeconds(60), ct));

    /// <summary>The jobs the given pages are attached to, one lookup each; a page with no job, or whose
    /// list couldn't be read, adds none, and a job shared by two pages is listed once.</summary>
    public async Task<List<TileCronJob>> AllJobsAsync(IEnumerable<TilePin> pins, CancellationToken ct = default)
    {
        var jobs = new List<TileCronJob>();
        foreach (var pin in pins)
            if ((await LookupAsync(pin, ct: ct)).Job is { } job && jobs.All(j => j.Id != job.Id)) jobs.Add(job);
        return jobs;
    }

    /// <summary>
    /// The job this page is attached to now. A list that once arrived is kept for the
    /// refresh cycle, so a blip on the link does not fail the page while its period runs out;
    /// the refresh cycle drops it when it turns, so the next read is the gateway's own word.
    /// The flag is whether that word is known at all.
    /// </summary>
    public async Task<(TileCronJob? Job, bool Read)> LookupAsync(TilePin pin, TimeSpan? fresh = null,
                                              CancellationToken ct = default)
    {
        // Pins that are not pages, or have no gateway path, have no job by definition, so the
        // answer counts as known.
        if (!pin.IsPage || pin.GatewayPath is not { } path)
            return (null, true);

        var read = true;
        (List<TileCronJob> List, DateTimeOffset Stamp) kept;
        bool have;
        // The lock covers only the dictionary. The fetch runs outside it, so two lookups for one
        // profile can both fetch, and the later write wins.
        lock (_lock) have = _lists.TryGetValue(pin.Profile, out kept);

        List<TileCronJob> list;
        if (have && DateTimeOffset.UtcNow - kept.Stamp < (fresh ?? Fresh))
        {
            list = kept.List;
        }
        else
        {
            try
            {
                list = await ReadListAsync(pin.Profile, ct);
                lock (_lock) _lists[pin.Profile] = (list, DateTimeOffset.UtcNow);
            }
            catch (GatewayException)
            {
                // On a failed read the kept list is used whatever its age, so a link blip does not
                // empty the page. With nothing kept, the empty list makes the match come back
                // null.
                list = have ? kept.List : [];
                read = false;
            }
        }
        var job = TileJobs.Match(path, pin.Profile, pin.JobId, list);
        // A kept list that still holds the job counts as known even when the fresh read failed.
        // The flag is false only when the read failed and no job matched.
        return (job, read || job is not null);
    }

    public TileJobs.Health Health(string id)
    {
        lock (_lock) return _healths.GetValueOrDefault(id, TileJobs.Health.None);
    }

    /// <summary>The gateway answered for this page and is no longer running its job.</summary>
    public void MarkGone(string id)
    {
        lock (_lock)
            _healths[id] = new TileJobs.Health(TileJobs.HealthKind.Failed,
                "The page isn’t on your gateway anymore.");
    }

    /// <summary>
    /// The refresh cycle: one list read per profile, whatever it costs each
    /// page.
    ///
    /// The two answers the card keeps on screen: the ids whose heartbeat state moved since the
    /// last report (the marks and the status line), and the ids whose job just finished
    /// (the card remounts and replays once).
    /// </summary>
    public async Task<(List<string> Marks, List<string> Ran)> RefreshAsync(IReadOnlyList<TilePin> pins,
                                                DateTimeOffset now, CancellationToken ct = default)
    {
        var marks = new List<string>();
        var ran = new List<string>();
        var targets = pins.Where(p => p.IsPage).ToList();
        // Clearing each profile first, with the 5-second window below, means the first pin of a
        // profile fetches and the rest of that profile reuse it. Example: 4 pages on 2 profiles
        // cost 2 list reads.
        lock (_lock)
            foreach (var profile in targets.Select(t => t.Profile).Distinct())
                _lists.Remove(profile);
        foreach (var pin in targets)
        {
            var (job, read) = await LookupAsync(pin, TimeSpan.FromSeconds(5), ct);
            // Skipping leaves health, the updating set and the last run untouched, so the next
            // cycle compares against the state from before the failure.
            if (!read) continue;        // every answer failed: the last known state is more use
            var health = TileJobs.HealthOf(job, now);
            lock (_lock)
            {
                if (_healths.GetValueOrDefault(pin.Id, TileJobs.Health.None) != health) marks.Add(pin.Id);
                _healths[pin.Id] = health;
                // A missing job and a job that has never run both record as an empty string, so
                // switching between those two does not count as a run.
                var lastRun = job?.LastRunAt ?? "";
                var wasUpdating = _updating.Contains(pin.Id);
                if (health.Kind == TileJobs.HealthKind.Updating) _updating.Add(pin.Id);
                else _updating.Remove(pin.Id);
                // A job whose last run moved since the last report, or that was updating
                // and no longer is, counts as having just run.
                if (_lastRuns.TryGetValue(pin.Id, out var was))
                {
                    var finished = was != lastRun;
                    if (finished || (wasUpdating && health.Kind != TileJobs.HealthKind.Updating)) ran.Add(pin.Id);
                }
                _lastRuns[pin.Id] = lastRun;
            }
        }
        return (marks, ran);
    }

    public bool AnyUpdating { get { lock (_lock) return _updating.Count > 0; } }

    /// <summary>Drop the list kept for a profile, so the next read asks the gateway.</summary>
    public void Forget(string profile) { lock (_lock) _lists.Remove(profile); }

    /// <summary>
    /// Change the job's frequency: a PUT carrying only `schedule` inside
    /// the `updates` sub-object.
    /// </summary>
    public async Task SetFrequencyAsync(TileCronJob job, TileJobs.Frequency f,
                                        CancellationToken ct = default)
    {
        var answer = await _session.SendAsync(HttpMethod.Put, JobPath(job.Id),
            ProfileQuery(job.Owner),
            new JsonObject { ["updates"] = new JsonObject { ["schedule"] = f.Cron } },
            TimeSpan.FromSeconds(30), ct: ct);
        // A non-success answer is raised as the same exception type reads throw. If it throws, the
        // kept list is not dropped.
        if (!answer.Ok)
            throw new GatewayException("http", $"The gateway answered {answer.Status}.", answer.Status, answer.Body);
        // Dropping the profile's list only after success makes the next lookup read the changed
        // job from the gateway.
        Forget(job.Owner);
    }

    /// <summary>
    /// Change some of the job's fields: a PUT carrying <paramref name="updates"/> as the `updates`
    /// sub-object, as <see cref="SetFrequencyAsync"/> does for the schedule alone.
    /// </summary>
    public async Task UpdateJobAsync(TileCronJob job, JsonObject updates, CancellationToken ct = default)
    {
        var answer = await _session.SendAsync(HttpMethod.Put, JobPath(job.Id),
            ProfileQuery(job.Owner), new JsonObject { ["updates"] = updates.DeepClone() },
            TimeSpan.FromSeconds(30), ct: ct);
        if (!answer.Ok)
            throw new GatewayException("http", $"The gateway answered {answer.Status}.", answer.Status, answer.Body);
        Forget(job.Owner);
    }

    /// <summary>
    /// Reads the lists of <paramref name="profiles"/> that aren't fresh, at most
    /// <paramref name="parallel"/> at a time, so the lookups after it cost no read. A profile whose
    /// read fails keeps what it had; its lookup tries again.
    /// </summary>
    public async Task PrefetchAsync(IEnumerable<string> profiles, int parallel, CancellationToken ct = default)
    {
        using var slots = new SemaphoreSlim(Math.Max(1, parallel));
        var reads = profiles.Distinct(StringComparer.Ordinal).Where(profile =>
        {
            lock (_lock) return !(_lists.TryGetValue(profile, out var kept) && DateTimeOffset.UtcNow - kept.Stamp < Fresh);
        }).Select(async profile =>
        {
            await slots.WaitAsync(ct);
            try
            {
                var list = await ReadListAsync(profile, ct);
                lock (_lock) _lists[profile] = (list, DateTimeOffset.UtcNow);
            }
            catch (GatewayException) { }
            finally { slots.Release(); }
        }).ToList();
        await Task.WhenAll(reads);
    }

    public async Task SetPausedAsync(TileCronJob job, bool pause, CancellationToken ct = default)
    {
        var answer = await _session.SendAsync(HttpMethod.Post,
            JobPath(job.Id) + (pause ? "/pause" : "/resume"), ProfileQuery(job.Owner), new JsonObject(), ct: ct);
        if (!answer.Ok)
            throw new GatewayException("http", $"The gateway answered {answer.Status}.", answer.Status, answer.Body);
        Forget(job.Owner);
    }

    public async Task RunNowAsync(TileCronJob job, CancellationToken ct = default)
    {
        var answer = await _session.SendAsync(HttpMethod.Post, JobPath(job.Id) + "/trigger",
            ProfileQuery(job.Owner), new JsonObject(), TimeSpan.FromSeconds(120), ct: ct);
        if (!answer.Ok)
            throw new GatewayException("http", $"The gateway answered {answer.Status}.", answer.Status, answer.Body);
        Forget(job.Owner);
    }
}

/// <summary>One schedule choice for a tile: "Automatic", one of the frequencies, or
/// "One-Time (Static)".</summary>
public sealed record TileScheduleChoice(string Kind, TileJobs.Frequency? Frequency = null)
{
    public static readonly TileScheduleChoice Auto = new("auto");
    public static readonly TileScheduleChoice OneTime = new("oneTime");
    public static TileScheduleChoice Every(TileJobs.Frequency frequency) => new("every", frequency);

    public string Title => Kind switch
    {
        "auto" => "Automatic",
        "oneTime" => "One-Time (Static)",
        _ => Frequency?.Title ?? "Automatic",
    };

    /// The schedule sentence that frames the card's request for the work of
    /// updating it.
    public string PromptSentence => Kind switch
    {
        "auto" => "Keep it up to date with a scheduled job on a sensible schedule, and tell me how often.",
        "oneTime" => "Make it a one-time static tile (do not create a scheduled job).",
        _ => Frequency is { } f
            ? $"Keep it up to date with a scheduled job running {f.Short} (cron: {f.Cron}), and tell me how often."
            : "Keep it up to date with a scheduled job on a sensible schedule, and tell me how often.",
    };

    /// <summary>
    /// The order is Automatic, then each frequency in its listed order, then One-Time.
    /// </summary>
    public static IReadOnlyList<TileScheduleChoice> AllChoices { get; } =
        [Auto, .. TileJobs.Frequencies.Select(Every), OneTime];
}

/// <summary>
/// The starter tile ideas: each one's words and its symbol, with the keywords that say
/// a live version of it has a use. Signal words from the gateway being talked to rank
/// the matching ideas ahead of the rest.
/// </summary>
public static class TileIdeaMatcher
{
    public sealed record Idea(string Words, string Symbol, IReadOnlyList<string> Keywords);

    public sealed record Ranked(string Words, string Symbol, bool Matched);

    public static readonly IReadOnlyList<Idea> Catalog =
    [
        new("Revenue this week, with a chart by day", "chart.bar.fill",
            ["revenue", "sales", "stripe", "finance", "billing", "business", "money", "metrics"]),
        new("Today’s calendar and the next meeting", "calendar",
            ["calendar", "schedule", "meeting", "assistant", "agenda", "google", "outlook"]),
        new("Unread emails that need a reply", "envelope.badge",
            ["mail", "email", "gmail", "inbox", "outlook", "assistant"]),
        new("Weather here for the next 12 hours", "cloud.sun.fill",
            ["weather", "home", "daily", "assistant", "morning"]),
        new("My open tasks, due soonest first", "checklist",
            ["task", "todo", "kanban", "project", "linear", "jira", "assistant"]),
        new("Jobs that ran today, and any that failed", "clock.badge.checkmark",
            ["ops", "devops", "job", "cron", "monitor", "infra", "taltedex"]),
        new("Deals closing this month and their total", "target",
            ["sales", "crm", "hubspot", "deal", "revenue", "finance"]),
        new("Spending this month against last month", "dollarsign.circle",
            ["finance", "budget", "spend", "expense", "money", "bank"]),
        new("My stocks and crypto, today’s change", "chart.line.uptrend.xyaxis",
            ["finance", "stock", "crypto", "market", "portfolio", "trading"]),
        new("Messages that mention me in Slack", "bubble.left.and.exclamationmark.bubble.right",
            ["slack", "discord", "chat", "comms", "team"]),
        new("GitHub pull requests waiting on me", "arrow.triangle.pull",
            ["github", "git", "code", "dev", "engineer", "pr", "repo", "coding"]),
        new("Website and server status", "server.rack",
            ["ops", "devops", "server", "infra", "uptime", "site", "cloud", "monitor"]),
        new("My next trip: flights, hotel and times", "airplane",
            ["travel", "flight", "trip", "calendar", "mail", "assistant"]),
        new("Birthdays and follow-ups due this week", "person.2",
            ["crm", "contact", "people", "calendar", "assistant", "social"]),
        new("Steps, sleep and workouts this week", "figure.run",
            ["health", "fitness", "workout", "sleep", "meal", "nutrition", "whoop", "oura"]),
        new("Top headlines in my industry today", "newspaper",
            ["news", "research", "brief", "digest", "media", "web"]),
        new("A countdown to a date that matters", "hourglass",
            ["launch", "event", "calendar", "goal", "milestone"]),
        new("Quote or word of the day", "quote.bubble",
            ["daily", "quote", "journal", "morning"]),
    ];

    public const int FirstIdeas = 6;

    /// <summary>The whole catalog for a set of signal words, those the words match ahead of the rest.</summary>
    public static IReadOnlyList<Ranked> RankedFor(IEnumerable<string> signals)
    {
        // Blank signals are dropped before joining. Everything is lowercased so the ordinal
        // compares work against the lowercase keywords.
        var haystack = string.Join(' ', signals.Where(s => !string.IsNullOrWhiteSpace(s))).ToLowerInvariant();
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        var run = -1;
        // The loop goes one past the end so a word that ends the string is still flushed. Example:
        // "Cron jobs!" gives "cron" and "jobs".
        for (var i = 0; i <= haystack.Length; i++)
        {
            var inWord = i < haystack.Length && char.IsLetterOrDigit(haystack[i]);
            if (inWord && run < 0) run = i;
            else if (!inWord && run >= 0)
            {
                tokens.Add(haystack[run..i]);
                run = -1;
            }
        }

        // With no words at all, the catalog comes back in its own order with nothing marked
        // matched.
        if (tokens.Count == 0)
            return Catalog.Select(c => new Ranked(c.Words, c.Symbol, false)).ToList();

        var matched = new List<Ranked>();
        var rest = new List<Ranked>();
        foreach (var c in Catalog)
        {
            // Keywords also match as substrings of the joined text, so "pr" hits "project" and
            // "revenue" hits "revenues".
            var hit = c.Keywords.Any(kw => tokens.Contains(kw) || haystack.Contains(kw, StringComparison.Ordinal));
            var ranked = new Ranked(c.Words, c.Symbol, hit);
            (hit ? matched : rest).Add(ranked);
        }
        // Matched ideas come first. Both groups keep catalog order, so ranking never reorders
        // ideas within a group.
        matched.AddRange(rest);
        return matched;
    }
}

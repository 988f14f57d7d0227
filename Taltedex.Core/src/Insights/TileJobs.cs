using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Insights;

/// <summary>
/// How a live tile's refresh job is looked after from its card: finding it,
/// how often it runs, whether it's healthy, and how to build the prompt that
/// creates or fixes one.
/// </summary>
public static class TileJobs
{
    public enum HealthKind
    {
        None,     // no job → no mark
        Fine,     // everything's as it should be
        Updating, // the job is running right now
        Failed,   // the last run failed
        Late,     // hasn't run when it should have
        Paused,   // not updating in the background
    }

    /// <param name="Why">First line of the gateway's error — the sentence on a Failed mark.</param>
    public readonly record struct Health(HealthKind Kind, string? Why = null)
    {
        public static readonly Health None = new(HealthKind.None);
    }

    /// <summary>
    /// The refresh job for a tile. A known job id wins, looked for first among
    /// this profile's jobs, then among all. Otherwise this profile's jobs are
    /// ranked by what their prompt, script or name mentions: the tile's path
    /// (also in its "~/" form) first, then a .refresh/_refresh twin of its
    /// file, then the file's name; at the same rank a running job beats a
    /// paused one. Null when nothing mentions this tile.
    /// </summary>
    public static TileCronJob? Match(string path, string profile, string? jobId, IReadOnlyList<TileCronJob> jobs)
    {
        // Only this profile's jobs are ranked by text; another profile's job can only be found by
        // its id.
        var owned = jobs.Where(j => j.Owner == profile).ToList();
        if (jobId is not null)
        {
            // A matching id returns at once and skips the ranking below.
            var byId = owned.FirstOrDefault(j => j.Id == jobId) ?? jobs.FirstOrDefault(j => j.Id == jobId);
            if (byId is not null) return byId;
        }

        var file = LastPathComponent(path);
        // An empty name is contained in every job's text and would match them all.
        if (file.Length == 0) return null;

        var dot = file.LastIndexOf('.');
        // dot > 0 keeps a leading-dot name whole. "x.html" gives stem "x", so "x.refresh" and
        // "x_refresh" rank 2.
        var stem = dot > 0 ? file[..dot] : file;
        var markers = new List<string> { path };
        // For "~/Pages/x.html" this adds "/Pages/x.html", which the absolute spelling of the same
        // path also contains.
        if (path.StartsWith("~/")) markers.Add(path[1..]);
        else
        {
            // A path under /home/<user>/ or /Users/<user>/ also gets its "~/" form:
            // "/Users/<user>/Pages/x.html" adds "~/Pages/x.html".
            var m = Regex.Match(path, @"^/(home|Users)/[^/]+/");
            if (m is { Success: true }) markers.Add("~/" + path[m.Length..]);
        }

        (TileCronJob, int)? best = null;
        foreach (var j in owned)
        {
            // Null fields are dropped; a marker can be found in any one of the three.
            var text = string.Join("\n", new[] { j.Prompt, j.Script, j.Name }.OfType<string>());
            var rank = 0;
            if (markers.Any(text.Contains)) rank = 3;
            else if (text.Contains($"{stem}.refresh") || text.Contains($"{stem}_refresh")) rank = 2;
            else if (text.Contains(file)) rank = 1;
            if (rank == 0) continue;

            // Rank counts double so being active only breaks ties: a paused rank-3 job (6) still
            // beats an active rank-2 one (5).
            var score = rank * 2 + (IsPaused(j) ? 0 : 1);
            // Strict, so among equal scores the first in list order stays. Scores start at 2, so
            // any ranked job beats the empty start.
            if (score > (best?.Item2 ?? 0)) best = (j, score);
        }
        return best?.Item1;
    }

    // ── cadence ───────────────────────────────────────────────

    /// <summary>
    /// "~/Pages/x.html" → "x.html" — the last non-empty segment of the path.
    /// </summary>
    private static string LastPathComponent(string path)
    {
        // Split keeps empty pieces from a trailing or doubled slash; they are skipped, so "a/b/"
        // gives "b".
        var parts = path.Split('/');
        return parts.LastOrDefault(s => s.Length > 0) ?? "";
    }

    /// <summary>Paused, either way: the API's switch, or the state saying so.</summary>
    public static bool IsPaused(TileCronJob job) =>
        job.Enabled == false || job.State?.ToLowerInvariant() == "paused";

    /// <summary>
    /// Which cadence a job runs on, if it's one of the dashboard-tile skill's
    /// usual ones — found by its cron, its interval, or its displayed schedule.
    /// </summary>
    public static Frequency? FrequencyOf(TileCronJob job)
    {
        var expr = job.ScheduleExpr?.Trim();
        // The cron must equal a cadence's text exactly once trimmed; extra inner spaces find
        // nothing.
        if (expr is not null)
        {
            var byCron = Frequencies.FirstOrDefault(f => f.Cron == expr);
            if (byCron is not null) return byCron;
        }

        if (job.ScheduleMinutes is { } minutesSeconds)
        {
            // Only an exact cadence length matches; 45 falls through to the displayed words.
            var byMinutes = Frequencies.FirstOrDefault(f => f.Minutes == minutesSeconds);
            if (byMinutes is not null) return byMinutes;
        }

        // Interval schedules written as words: "every 60m", "every 1h", …
        var display = (job.ScheduleDisplay ?? "").ToLowerInvariant().Replace(" ", "");
        var everySnaps = new Dictionary<string, int>
        {
            ["every15m"] = 15, ["every30m"] = 30, ["every60m"] = 60, ["every1h"] = 60,
            ["every180m"] = 180, ["every3h"] = 180, ["every360m"] = 360, ["every6h"] = 360,
            ["every1440m"] = 1440, ["every24h"] = 1440, ["every1d"] = 1440,
        };
        // Each snap value has an entry in Frequencies, so a hit always yields a cadence; any other
        // wording yields null.
        if (!everySnaps.TryGetValue(display, out var snapped)) return null;
        return Frequencies.FirstOrDefault(f => f.Minutes == snapped);
    }

    /// <summary>The schedule as words — "hourly", "daily" — for prompts and lines about it.</summary>
    public static string HowOften(TileCronJob job)
    {
        var f = FrequencyOf(job);
        if (f is not null) return f.Short;

        // A schedule of its own: its displayed form or its cron, first letter lowered.
        var fallback = (job.ScheduleDisplay ?? job.ScheduleExpr ?? "").Trim();
        // A custom schedule "Every Monday" reads "every Monday"; with none at all, "on a
        // schedule".
        return fallback.Length == 0 ? "on a schedule" : char.ToLowerInvariant(fallback[0]) + fallback[1..];
    }

    // ── healthiness ───────────────────────────────────────────

    private static bool Failed(TileCronJob job) =>
        job.LastStatus?.ToLowerInvariant() is "error" or "failed";

    /// <summary>"Updated 2 hours ago · hourly" — or why not.</summary>
    public static string Status(TileCronJob job, DateTimeOffset now)
    {
        // Paused outranks both a failure and the run time.
        if (IsPaused(job)) return "Updates paused";
        var how = HowOften(job);
        // A missing or unreadable LastRunAt counts as never run.
        if (TileDates.Parse(job.LastRunAt) is not DateTimeOffset lastRunAt)
            return "Not updated yet · " + how;
        // For example "Update failed 3 min ago · hourly".
        return (Failed(job) ? "Update failed " : "Updated ") + Ago(lastRunAt, now) + " · " + how;
    }

    /// <summary>"updated 2 hours ago" / "updates paused" / "not updated yet".</summary>
    public static string ShortStatus(TileCronJob job, DateTimeOffset now)
    {
        if (IsPaused(job)) return "updates paused";
        if (TileDates.Parse(job.LastRunAt) is not DateTimeOffset lastRunAt) return "not updated yet";
        return "updated " + Ago(lastRunAt, now);
    }

    /// <summary>
    /// A refresh run is out and not yet recorded done: the bot is working on
    /// it, or the latest run is claimed or running and was claimed after the
    /// last recorded run (or there's no time to compare).
    /// </summary>
    public static bool WorkIsOut(TileCronJob job)
    {
        // Any bot work counts, whatever the run status says.
        if (job.BotWorking is not null) return true;
        var latestStatus = (job.LatestRunStatus ?? "").Trim().ToLowerInvariant();
        if (latestStatus is not ("claimed" or "running")) return false;
        // With no completed run, or no claim time, to compare, a claimed run is taken as out.
        if (TileDates.Parse(job.LastRunAt) is not DateTimeOffset lastDone) return true;
        if (TileDates.Parse(job.LatestRunClaimedAt) is not DateTimeOffset claimedAt) return true;
        // Strict: a run finished at the same instant it was claimed counts as done.
        return lastDone < claimedAt;
    }

    /// <summary>Paused, updating, failed, late or fine — and why, for failed.</summary>
    public static Health HealthOf(TileCronJob? job, DateTimeOffset now)
    {
        if (job is null) return Health.None;
        // Order sets precedence: a paused job never shows Updating, and a failed job being rerun
        // shows Updating, not Failed.
        if (IsPaused(job)) return new Health(HealthKind.Paused);
        if (WorkIsOut(job)) return new Health(HealthKind.Updating);
        if (Failed(job))
        {
            // Splitting on either break means "\r\n" still yields the first line; an error that
            // begins with a break gives no reason.
            var firstLine = job.LastError?.Split(['\n', '\r']).FirstOrDefault()?.Trim();
            return new Health(HealthKind.Failed, string.IsNullOrEmpty(firstLine) ? null : firstLine);
        }

        // grace: half an interval (an hour when unknown), never less than 15 min
        var intervalSeconds = FrequencyOf(job)?.Minutes is int m ? m * 60 : 3600;
        var grace = TimeSpan.FromSeconds(Math.Max(900, intervalSeconds / 2d));
        // Late when the scheduled next run is overdue by more than the grace.
        if (TileDates.Parse(job.NextRunAt) is DateTimeOffset nextRunAt && now - nextRunAt > grace)
            return new Health(HealthKind.Late);
        // Also late when the last run is older than two intervals plus grace: hourly gives 2 h 30
        // min.
        if (FrequencyOf(job) is Frequency cadence &&
            TileDates.Parse(job.LastRunAt) is DateTimeOffset lastRunAt &&
            now - lastRunAt > TimeSpan.FromMinutes(cadence.Minutes) * 2 + grace)
            return new Health(HealthKind.Late);
        return new Health(HealthKind.Fine);
    }

    /// <summary>The mark's state in words, for accessibility; null when there's nothing to say.</summary>
    public static string? Spoken(Health h) => h.Kind switch
    {
        HealthKind.Failed => h.Why == "The page isn’t on your gateway anymore." ? "page missing" : "last update failed",
        HealthKind.Late => "not updated on time",
        HealthKind.Paused => "updates paused",
        HealthKind.Updating => "updating",
        _ => null,
    };

    /// <summary>Nothing for the model to do: explicit no-agent, or a script and no prompt for one.</summary>
    public static bool IsScriptOnly(TileCronJob job) =>
        job.NoAgent || (string.IsNullOrWhiteSpace(job.Prompt) && !string.IsNullOrEmpty(job.Script));

    /// <summary>
    /// The model in plain words for the refresh job's Model row:
    /// "a script, no model", the job's own model, the bot's model — or the
    /// bot's own model unnamed.
    /// </summary>
    public static string ModelWords(TileCronJob job, string botName, string? botModel)
    {
        // Script-only wins over any model named on the job.
        if (IsScriptOnly(job)) return "A script, no model";
        var own = job.Model?.Trim();
        if (own is { Length: > 0 }) return ModelNames.DisplayModelName(own);
        // An empty bot model counts as none.
        if (!string.IsNullOrEmpty(botModel)) return $"{botModel} ({botName}’s model)";
        return $"{botName}’s own model";
    }

    /// <summary>
    /// The model a run uses, by its own name: the job's model, else the bot's
    /// model, else nothing — and nothing for a script that doesn't use one.
    /// Shorter than <see cref="ModelWords"/>.
    /// </summary>
    public static string? RunningName(TileCronJob job, string? botModel)
    {
        if (IsScriptOnly(job)) return null;
        var own = job.Model?.Trim();
        if (own is { Length: > 0 }) return ModelNames.DisplayModelName(own);
        if (!string.IsNullOrWhiteSpace(botModel)) return botModel;
        return null;
    }

    /// <summary>The status line, followed by the model a run uses when there is one.</summary>
    public static string UpdatesSubtitle(TileCronJob job, string? botModel, DateTimeOffset now)
    {
        var status = Status(job, now);
        var running = RunningName(job, botModel);
        return running is null ? status : status + " · " + running;
    }

    // ── wording ───────────────────────────────────────────────

    /// <summary>
    /// "2 hours ago": just now under a minute, then minutes, hours, and days,
    /// with "yesterday" for a single day; the clock coarsens with age. A
    /// future date is "just now" rather than negative.
    /// </summary>
    public static string Ago(DateTimeOffset date, DateTimeOffset now)
    {
        // Clamped at zero, so a date ahead of now reads "just now".
        var seconds = Math.Max(0, (now - date).TotalSeconds);
        if (seconds < 60) return "just now";
        // Truncated: 119 s is "1 min ago", 7199 s "1 hour ago", 172799 s "yesterday".
        if (seconds < 3600) return $"{(int)(seconds / 60)} min ago";
        if (seconds < 86400)
        {
            var hours = (int)(seconds / 3600);
            return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
        }

        var days = (int)(seconds / 86400);
        return days == 1 ? "yesterday" : $"{days} days ago";
    }

    // ── cost ─────────────────────────────────────────────────

    /// <summary>
    /// How many runs a day a refresh schedule asks for: from its cadence, its
    /// interval in minutes, or a five-field cron (a weekdays-only schedule
    /// counts as five days of seven). Null when the job is paused or the
    /// schedule can't be measured.
    /// </summary>
    public static double? EstimatedRunsPerDay(TileCronJob job)
    {
        if (IsPaused(job)) return null;
        // Hourly: 1440 / 60 = 24 runs.
        if (FrequencyOf(job) is Frequency f && f.Minutes > 0) return 1440d / f.Minutes;
        // Taken as minutes between runs: 90 gives 1440 / 90 = 16.
        if (job.ScheduleMinutes is double seconds && seconds > 0) return 1440d / seconds;

        var expr = (job.ScheduleExpr ?? "").Trim();
        if (expr.Length == 0) return null;
        // A null separator splits on any whitespace, so runs of spaces or tabs between fields are
        // fine.
        var fields = expr.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length != 5) return null; // only five-field cron is counted
        var minute = fields[0];
        var hour = fields[1];
        var weekday = fields[4];

        // Only "1-5" or "mon-fri" is read as weekdays; any other day field counts every day.
        var days = weekday == "1-5" || string.Equals(weekday, "mon-fri", StringComparison.OrdinalIgnoreCase) ? 5.0 / 7.0 : 1d;
        if (minute.StartsWith("*/", StringComparison.Ordinal) &&
            double.TryParse(minute[2..], CultureInfo.InvariantCulture, out var stepMinutes) &&
            stepMinutes > 0 && hour == "*")
            return 1440.0 / stepMinutes * days;
        if (hour.StartsWith("*/", StringComparison.Ordinal) &&
            double.TryParse(hour[2..], CultureInfo.InvariantCulture, out var stepHours) &&
            stepHours > 0)
            return 24.0 / stepHours * days;
        // "0,30 * * * *" is 2 × 24 = 48.
        if (hour == "*") return (minute == "*" ? 60 : minute.Split(',').Length) * 24.0 * days; // the listed minutes of every hour
        // Each comma-separated entry counts once: "0 9,17 * * *" is 1 × 2 = 2.
        var hours = hour.Split(',').Length;
        var minutes = minute == "*" ? 60 : minute.Split(',').Length;
        return Math.Max(0, hours * minutes * days);
    }


    // ── prompts ───────────────────────────────────────────────

    // The skill's usual cadences, most frequent first; Minutes is the interval in minutes.
    public sealed record Frequency(string Title, string Short, string Cron, int Minutes);

    /// <summary>
    /// FrequencyOf's snap table points at these Minutes values; a cadence it names must stay here
    /// or that wording finds none.
    /// </summary>
    public static readonly Frequency[] Frequencies =
    [
        new("Every 15 Minutes", "every 15 min", "*/15 * * * *", 15),
        new("Every 30 Minutes", "every 30 min", "*/30 * * * *", 30),
        new("Every Hour", "hourly", "0 * * * *", 60),
        new("Every 3 Hours", "every 3 hours", "0 */3 * * *", 180),
        new("Every 6 Hours", "every 6 hours", "0 */6 * * *", 360),
        new("Once a Day", "daily", "0 8 * * *", 1440),
    ];

    /// <summary>
    /// The prompt that asks the bot to keep a tile up to date on the given
    /// cadence with a scheduled job of its own.
    /// </summary>
    public static string SchedulePrompt(string path, string name, Frequency frequency) =>
        $"Keep my IxdaZo Dashboard tile “{name}” ({path}) up to date automatically {frequency.Short} (cron: {frequency.Cron}).\n\n" +
        $"Use the ixdazo-push:dashboard-tile skill (open it with skill_view first). Create a scheduled job that refreshes this tile’s data {frequency.Short} " +
        $"and add its <meta name=\"hq-tile-job\"> tag to {path} while keeping the tile’s look, layout and path unchanged. Run the refresh once now to verify, then end your reply with: MEDIA:{path}";

    /// <summary>
    /// What the fix composer opens with — the error's first line, cut at 140
    /// characters, asking for the refresh job to be fixed and verified.
    /// </summary>
    public static string FixPrefill(string error)
    {
        var text = (error ?? "").Trim();
        // An empty error asks for the fix without quoting anything.
        if (text.Length == 0) return "Fix why this tile’s last update failed and verify the refresh job runs cleanly";
        // Empty lines are skipped, so leading blank lines don't leave an empty quote.
        var firstLine = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? text;
        // 139 characters plus the ellipsis keeps the quote at 140.
        var cut = firstLine.Length > 140 ? firstLine[..139] + "…" : firstLine;
        return $"Fix why this tile’s update failed (“{cut}”) and verify the refresh job runs cleanly";
    }

    /// <summary>
    /// The prompt for a new tile based on an existing one: read the source
    /// tile for its style and structure, show what's asked instead, write a
    /// new file, optionally designed for a size. Without schedule words, the
    /// new tile gets its own scheduled job on a sensible schedule.
    /// </summary>
    public static string DuplicatePrompt(string sourcePath, string sourceName, string what, TileSize? size = null, string? scheduleWords = null)
    {
        // Leading space so it joins the sentence before it.
        var shape = size is TileSize s ? $" Design it to look great especially at {TileSizes.ShapeWords(s)}." : "";
        // Given words replace the default schedule request entirely.
        var schedule = scheduleWords ?? "Keep it up to date with its own scheduled job on a sensible schedule, and tell me how often.";
        return $"Make me a new live tile for my IxdaZo Dashboard based on my existing tile “{sourceName}” ({sourcePath}), but changed to show: {what}\n\n" +
               $"Use the ixdazo-push:dashboard-tile skill (open it with skill_view first). Read {sourcePath} for its visual style and structure, then write the new tile to a NEW .html file (do not overwrite {sourcePath}).{shape} {schedule} Run check_tile.py until it passes and look at the pictures it makes.\n\n" +
               "When it's ready, end your reply with the new page alone on its own line: MEDIA:/absolute/path/to/the/new-tile.html (the app pins it to my Dashboard by itself, so don't tell me how to pin it)";
    }
}

namespace Taltedex.Core.Insights;

/// <summary>
/// How busy the Tiles page should look. Empty: "No scheduled tiles yet". With jobs: a
/// headline like "1 active tile" or "3 active tiles · ~8 model runs/day", plus an optional
/// second line ("1 failing · 2 script-only") when something deserves attention.
/// </summary>
public sealed record TileActivitySummary(
    int TotalJobs,
    int ActiveJobs,
    int PausedJobs,
    int FailingJobs,
    int ScriptJobs,
    int EstimatedModelRunsPerDay)
{
    /// <summary>
    /// Counts the jobs: anything not <see cref="TileJobs.IsPaused"/> counts as active;
    /// jobs that are <see cref="TileJobs.IsScriptOnly"/> count toward the script-only
    /// total whether paused or not. Failing counts active jobs whose
    /// <see cref="TileJobs.HealthOf"/> is <see cref="TileJobs.HealthKind.Failed"/>. Model runs
    /// sum per-job <see cref="TileJobs.EstimatedRunsPerDay"/> for active, non-script jobs with
    /// a known estimate, rounded to the nearest whole run; the total job count ignores pause
    /// and script-only state.
    /// </summary>
    public static TileActivitySummary Summarize(IEnumerable<TileCronJob> jobs, DateTimeOffset? now = null)
    {
        // Read once, so every job's health is judged against the same instant.
        var clock = now ?? DateTimeOffset.UtcNow;
        int total = 0, active = 0, paused = 0, failing = 0, scripts = 0;
        double modelRuns = 0;
        foreach (var job in jobs)
        {
            total++;
            var scriptOnly = TileJobs.IsScriptOnly(job);
            // Counted before the pause check, so paused script jobs count as script-only too.
            if (scriptOnly) scripts++;

            if (TileJobs.IsPaused(job))
            {
                paused++;
                // Paused jobs never count as failing and add no model runs.
                continue;
            }

            active++;
            if (TileJobs.HealthOf(job, clock).Kind == TileJobs.HealthKind.Failed) failing++;
            // A job with no known estimate adds nothing, rather than a guess.
            if (!scriptOnly && TileJobs.EstimatedRunsPerDay(job) is { } runs)
                modelRuns += runs;
        }

        // Midpoints round up: 2.5 runs gives 3, not the 2 that the default rounding gives; below
        // 0.5 gives 0.
        return new TileActivitySummary(
            total,
            active,
            paused,
            failing,
            scripts,
            (int)Math.Round(modelRuns, MidpointRounding.AwayFromZero));
    }

    /// <summary>"No scheduled tiles yet", "1 active tile", or "3 active tiles · ~8 model runs/day".</summary>
    public string Headline
    {
        get
        {
            if (TotalJobs == 0) return "No scheduled tiles yet";

            var activeWord = ActiveJobs == 1 ? "1 active tile" : $"{ActiveJobs} active tiles";
            // With every job paused the headline counts the paused ones instead, e.g. "2 tiles
            // paused".
            if (ActiveJobs == 0)
            {
                return PausedJobs == 1 ? "1 tile paused" : $"{PausedJobs} tiles paused";
            }

            // A sum that rounded to 0 shows no run count at all.
            if (EstimatedModelRunsPerDay > 0)
                return $"{activeWord} · ~{EstimatedModelRunsPerDay} model runs/day";

            // All active jobs are script-only: they are labelled as such.
            if (ScriptJobs == ActiveJobs)
                return $"{activeWord} (scripts only)";

            // Active jobs whose model runs are unknown or round to 0.
            return activeWord;
        }
    }

    /// <summary>
    /// The optional second line: failing count (if any), paused count (only when there are
    /// also active jobs), and script-only count (when some but not all active ones are).
    /// Null when there is nothing worth calling out.
    /// </summary>
    public string? Detail
    {
        get
        {
            var parts = new List<string>();
            if (FailingJobs > 0) parts.Add(FailingJobs == 1 ? "1 failing" : $"{FailingJobs} failing");
            // With no active jobs the headline already gives the paused count.
            if (PausedJobs > 0 && ActiveJobs > 0) parts.Add($"{PausedJobs} paused");
            // When the counts are equal the headline already says "(scripts only)".
            if (ScriptJobs > 0 && ScriptJobs < ActiveJobs) parts.Add($"{ScriptJobs} script-only");
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }
}

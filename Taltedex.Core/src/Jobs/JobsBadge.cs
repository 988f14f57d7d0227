using System.Text.Json;

namespace Taltedex.Core.Jobs;

/// <summary>The count of jobs needing attention that the user hasn't seen in their current state.</summary>
public static class JobsBadge
{
    /// <summary>How many seen marks are remembered; the oldest go first.</summary>
    public const int SeenLimit = 500;

    /// <summary>The mark of a job in the attention section, naming its state, failure and overdue run; null for any other section.</summary>
    public static string? Mark(CronJob job, DateTimeOffset now)
    {
        // Only the default section counts as attention; jobs in any other section carry no mark.
        if (JobWords.Section(job, now) != default) { return null; }
        // The state and any failure or overdue time are part of the mark. A new failure or a later
        // overdue run gives a new mark, so the job counts again after being seen.
        List<string> parts = [job.Key, JobWords.JobState(job)];
        if (JobWords.LastRunFailed(job)) { parts.Add("failed " + job.LastRunAt); }
        if (JobWords.NextRunOverdue(job, now) is not null) { parts.Add("overdue " + job.NextRunAt); }
        return string.Join("|", parts);
    }

    public static HashSet<string> Marks(IEnumerable<CronJob> jobs, DateTimeOffset now) =>
        jobs.Select(j => Mark(j, now)).OfType<string>().ToHashSet();

    /// <summary>
    /// When clear is at its default value, the seen set is ignored and every mark counts.
    /// </summary>
    public static int Count(IEnumerable<CronJob> jobs, DateTimeOffset now, JobsBadgeClear clear, ISet<string> seen) =>
        jobs.Select(j => Mark(j, now)).OfType<string>().Count(mark => clear == default || !seen.Contains(mark));

    /// <summary>The earliest moment after <paramref name="now" /> at which an active job turns overdue.</summary>
    public static DateTimeOffset? NextChange(IEnumerable<CronJob> jobs, DateTimeOffset now) =>
        jobs.Where(j => JobWords.Section(j, now) != default
                        && JobWords.JobState(j) is not ("paused" or "completed" or "disabled"))
            .Select(j => PagesDate.Parse(j.NextRunAt, null) is { } next
                ? next.Add(JobWords.OverdueGrace).AddSeconds(1)
                : (DateTimeOffset?)null)
            .Where(at => at > now)
            .Min();

    /// <summary>The seen marks with the current ones appended, kept to <see cref="SeenLimit" />.</summary>
    public static List<string> Remember(IEnumerable<string> old, IEnumerable<CronJob> jobs, DateTimeOffset now)
    {
        List<string> kept = old.ToList();
        HashSet<string> seen = kept.ToHashSet();
        // New marks go after the old ones, in ordinal order, so the oldest stay at the front.
        kept.AddRange(Marks(jobs, now).Where(mark => !seen.Contains(mark)).Order(StringComparer.Ordinal));
        // Example: 498 kept plus 5 new is 503, so the first 3 are dropped.
        if (kept.Count > SeenLimit) { kept.RemoveRange(0, kept.Count - SeenLimit); }
        return kept;
    }

    public static string? Title(int count) => count > 0 ? (count <= 99 ? count.ToString() : "99+") : null;

    public static string? Accessibility(int running, int attention)
    {
        var parts = new List<string>();
        if (running > 0) { parts.Add($"{running} running"); }
        if (attention > 0) { parts.Add($"{attention} {(attention == 1 ? "needs" : "need")} attention"); }
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }
}

/// <summary>The badge marks the user has seen, kept in the jobs cache.</summary>
public sealed class JobsBadgeHistory
{
    public const string CacheName = "jobs-badge-seen";

    private readonly IJobsCache? _cache;

    public IReadOnlyList<string> Seen { get; private set; }

    public JobsBadgeHistory(IJobsCache? cache)
    {
        _cache = cache;
        try
        {
            Seen = JsonSerializer.Deserialize<List<string>>(cache?.Read(CacheName) ?? "[]") ?? new List<string>();
        }
        catch (JsonException)
        {
            // Only unreadable JSON is absorbed here; the seen list then starts empty.
            Seen = Array.Empty<string>();
        }
    }

    public void MarkSeen(IEnumerable<CronJob> jobs, DateTimeOffset now)
    {
        List<string> next = JobsBadge.Remember(Seen, jobs, now);
        // An unchanged list skips the cache write.
        if (next.SequenceEqual(Seen)) { return; }
        Seen = next;
        _cache?.Write(CacheName, JsonSerializer.Serialize(next));
    }
}

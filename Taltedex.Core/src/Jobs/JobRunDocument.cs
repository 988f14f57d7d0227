namespace Taltedex.Core.Jobs;

/// <summary>
/// A run's output document as the reader opens it: the file on the gateway, in whose profile, and
/// the pushed view's title (the run's moment) and back title (the job).
/// </summary>
public sealed record JobRunDocument(string Path, string? Profile, string Title, string BackTitle)
{
    /// <summary>
    /// The document a cron-output run opens, or null when the run opens a chat or nothing. The
    /// file is the run's stem under the job's output folder, in the job's home when it names one.
    /// </summary>
    public static JobRunDocument? Opening(CronJob job, CronRun run, string jobTitle)
    {
        if (run.Opens is not RunOpens.Document doc) return null;
        var home = (job.TaltedexHome ?? "").TrimEnd('/', '\\');
        var path = (home.Length > 0 ? home + "/" : "") + "cron/output/" + job.Id + "/" + doc.Stem;
        return new JobRunDocument(path, run.Profile ?? job.Owner, JobWords.CronRunLabel(run).Title, jobTitle);
    }
}

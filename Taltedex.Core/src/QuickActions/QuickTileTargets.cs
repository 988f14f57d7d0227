namespace Taltedex.Core.QuickActions;

/// <summary>How a tile names what it acts on.</summary>
public static class QuickTileTargets
{
    /// <summary>
    /// Between a job's owner and its id in a run tile's Job: the same bar a job's own key
    /// (<c>CronJob.Key</c>) carries, which <see cref="QuickTileRun.Job"/> splits on.
    /// </summary>
    public const string JobSeparator = "|";
}

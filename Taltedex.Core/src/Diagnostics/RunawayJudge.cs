/*
 * Holds the sampling and timing thresholds for the runaway guard and the single rule that combines
 * them.
 */
namespace Taltedex.Core.Diagnostics;

/// <summary>
/// Thresholds for <see cref="RunawayGuard"/>. The judgement keeps the memory growth that justifies a
/// stop separate from the time that permits one.
/// </summary>
public static class RunawayJudge
{
    /// <summary>
    /// Sampling interval.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Growth over the baseline, in MB, that a stop requires.
    /// </summary>
    public const long GrowthMb = 1536;

    /// <summary>
    /// The least time a prompt must stay pending before a stop.
    /// </summary>
    public static readonly TimeSpan Stuck = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A gap between two samples of at least this length clears a pending prompt.
    /// </summary>
    public static readonly TimeSpan Late = TimeSpan.FromSeconds(5);

    /// <summary>
    /// True once at least <see cref="Stuck"/> has passed and the footprint has grown by at least
    /// <see cref="GrowthMb"/>.
    /// </summary>
    public static bool Stops(TimeSpan waited, long fromMb, long nowMb)
    {
        // Example: a 500 MB baseline and a 2,036 MB reading after 30 s give 1,536 ≥ 1,536, so this
        // stops. The same growth after 29 s does not.
        return waited >= Stuck && nowMb - fromMb >= GrowthMb;
    }
}

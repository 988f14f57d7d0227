/*
 * Five job sections in order, with NeedsAttention first at zero.
 */
namespace Taltedex.Core.Jobs;

public enum JobSection
{
    NeedsAttention,
    Running,
    Scheduled,
    Paused,
    Completed
}

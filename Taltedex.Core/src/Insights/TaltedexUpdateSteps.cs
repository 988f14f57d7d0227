/*
 * Update step names and step states, as two separate zero-based enums.
 */
namespace Taltedex.Core.Insights;

public enum TaltedexUpdateStepId
{
    Check,
    Drain,
    Install,
    Restart,
    Confirm
}

public enum TaltedexUpdateStepState
{
    Waiting,
    Active,
    Done,
    Skipped,
    Failed
}

namespace Taltedex.Core.Activity;

/// <summary>
/// Lifecycle for one durable bot delivery row. The states migrate legacy fetch/context
/// statuses into one row while preserving what the desktop already understands.
/// </summary>
public enum BotDeliveryState
{
    /// <summary>Retained or fetched, but no live consumer has claimed it yet.</summary>
    Queued,
    /// <summary>The desktop passed it to a live consumer and is waiting for the bot turn.</summary>
    Claimed,
    /// <summary>The bot turn is running or tools are still finishing.</summary>
    Working,
    /// <summary>The bot asked to speak later or needs approval/confirmation.</summary>
    WaitingOnYou,
    /// <summary>The bot turn or durable claim failed before a final answer was produced.</summary>
    Failed
}

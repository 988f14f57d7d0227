namespace Taltedex.Core.Activity;

/// <summary>A helper's lifecycle state. Queued, Dispatched and Running are live; Completed,
/// Failed and Interrupted end it.</summary>
public enum SubagentStatus
{
    Queued,
    /// <summary>Handed off, but the gateway reports no status for it.</summary>
    Dispatched,
    Running,
    Completed,
    Failed,
    Interrupted
}

public static class SubagentStatusExtensions
{
    /// <summary>The wire word, the one SubagentRules.Status reads back.</summary>
    public static string RawValue(this SubagentStatus s) => s switch
    {
        SubagentStatus.Queued => "queued",
        SubagentStatus.Dispatched => "dispatched",
        SubagentStatus.Running => "running",
        SubagentStatus.Completed => "completed",
        SubagentStatus.Failed => "failed",
        _ => "interrupted",
    };

    /// <summary>True once the helper has ended, whichever way.</summary>
    public static bool IsTerminal(this SubagentStatus s) =>
        s is SubagentStatus.Completed or SubagentStatus.Failed or SubagentStatus.Interrupted;

    /// <summary>True while the helper has not ended.</summary>
    public static bool IsLive(this SubagentStatus s) => !s.IsTerminal();
}

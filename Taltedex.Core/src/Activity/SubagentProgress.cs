/*
 * Tracks one subagent's progress as a mutable snapshot: its identity and links to a parent,
 * session and delegation, its timing, token and tool counts, the files it touched, its streamed
 * entries and its current tool. Liveness is not stored but derived from the status.
 */
namespace Taltedex.Core.Activity;

public sealed record SubagentProgress
{
    public string Id { get; set; } = "";
    public string? ParentId { get; set; }
    public string Goal { get; set; } = "";
    public string? SessionId { get; set; }
    public string? DelegationId { get; set; }
    public string? Model { get; set; }
    public SubagentStatus Status { get; set; }
    /// <summary>
    /// Defaults to 1, so a record without batch information still counts as a single task, with
    /// TaskIndex left at 0.
    /// </summary>
    public int TaskCount { get; set; } = 1;
    public int TaskIndex { get; set; }
    public double StartedAt { get; set; }
    public double UpdatedAt { get; set; }
    /// <summary>
    /// These nullable values keep a value that was never set distinct from a reported zero.
    /// </summary>
    public double? DurationSeconds { get; set; }
    public double? InputTokens { get; set; }
    public double? OutputTokens { get; set; }
    public double? ToolCount { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so readers can enumerate it without a null check.
    /// </summary>
    public ValueList<string> FilesRead { get; set; } = ValueList<string>.Empty;
    public ValueList<string> FilesWritten { get; set; } = ValueList<string>.Empty;
    public ValueList<SubagentStreamEntry> Stream { get; set; } = ValueList<SubagentStreamEntry>.Empty;
    public string? Summary { get; set; }
    public string? CurrentTool { get; set; }

    /// <summary>
    /// Computed on each read from Status, so it changes as soon as Status is assigned.
    /// </summary>
    public bool IsLive => this.Status.IsLive();

    /// <summary>True when the subagent's id carries the synthesised
    /// <c>delegate-tool:</c> prefix.</summary>
    public bool IsDelegateStandIn =>
        Id.StartsWith("delegate-tool:", StringComparison.Ordinal);
}

/// <summary>Tail text of a subagent's output. <see
/// cref="Available"/> tells whether any buffered output was
/// available.</summary>
public sealed record SubagentTail(bool Available, string Text, bool Truncated);

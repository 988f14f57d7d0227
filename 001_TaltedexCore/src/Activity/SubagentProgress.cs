namespace Taltedex.Core.Activity;

public sealed record SubagentProgress
{
    public required string Id { get; init; }
    public string? ParentId { get; init; }
    public required string Goal { get; init; }
    public string? SessionId { get; init; }
    public string? DelegationId { get; init; }
    public string? Model { get; init; }
    public required SubagentStatus Status { get; init; }
    /// <summary>
    /// Defaults to one task, so a record built without counts describes a single task at TaskIndex
    /// 0.
    /// </summary>
    public int TaskCount { get; init; } = 1;
    public int TaskIndex { get; init; }
    public double StartedAt { get; init; }
    public double UpdatedAt { get; init; }
    public double? DurationSeconds { get; init; }
    public double? InputTokens { get; init; }
    public double? OutputTokens { get; init; }
    public double? ToolCount { get; init; }
    /// <summary>
    /// Collections start empty rather than null, so readers need no null check.
    /// </summary>
    public ValueList<string> FilesRead { get; init; } = ValueList<string>.Empty;
    public ValueList<string> FilesWritten { get; init; } = ValueList<string>.Empty;
    public ValueList<SubagentStreamEntry> Stream { get; init; } = ValueList<SubagentStreamEntry>.Empty;
    public string? Summary { get; init; }
    public string? CurrentTool { get; init; }

    /// <summary>
    /// Derived from Status alone; timestamps and durations are not consulted.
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

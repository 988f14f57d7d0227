using System;

namespace Taltedex.Core.Kanban;

/// <summary>Every duration KanbanStore schedules.</summary>
public sealed record KanbanStoreTiming
{
    /// <summary>The default timing.</summary>
    public static KanbanStoreTiming Standard { get; } = new();

    /// <summary>
    /// Standard is one shared instance with init-only values. Use a with-expression to vary a
    /// timing, as in Standard with { Poll = ... }.
    /// </summary>
    public TimeSpan Poll { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan BoardsStale { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan ProfilesStale { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(1.5);
    /// <summary>The longest wait between reconnects of the event tail; each failed try doubles
    /// the wait from RetryDelay up to this.</summary>
    public TimeSpan RetryCap { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>The least time between two reads a burst of live events sets off.</summary>
    public TimeSpan EventCoalesce { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>How often an open task is re-read while live events flow.</summary>
    public TimeSpan PollWhenLive { get; init; } = TimeSpan.FromSeconds(120);
}

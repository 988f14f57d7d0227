/*
 * Immutable goal state: every object initializer must set Title and Status, and the other members
 * fall back to defaults.
 */
namespace Taltedex.Core.Activity;


public sealed record GoalSnapshot {
    public required string Title { get; init; }
    public required GoalStatus Status { get; init; }
    public int TurnsUsed { get; init; }
    public int MaxTurns { get; init; }
    /// <summary>
    /// Defaults to a contract of five empty strings rather than null.
    /// </summary>
    public GoalContract Contract { get; init; } = new("", "", "", "", "");
    /// <summary>
    /// Both lists start empty, so they are non-null unless an initializer assigns null.
    /// </summary>
    public ValueList<string> Subgoals { get; init; } = ValueList<string>.Empty;
    public ValueList<GoalGate> Gates { get; init; } = ValueList<GoalGate>.Empty;
    public double? CreatedAt { get; init; }
    public double? UpdatedAt { get; init; }
    public string? PausedReason { get; init; }
    public GoalVerdict? LastVerdict { get; init; }
    public string? LastReason { get; init; }
    public WaitBarrier? WaitBarrier { get; init; }
}

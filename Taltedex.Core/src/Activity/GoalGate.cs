namespace Taltedex.Core.Activity;

/// <summary>Shell postcondition policy.</summary>
public sealed record GoalGate(
    string Command,
    int TimeoutSeconds,
    int MaxRetries,
    int Attempts,
    int? LastExitCode);

namespace Taltedex.Core.Shell;

/// <summary>
/// One shutdown step's stage, name, outcome and milliseconds taken.
/// </summary>
public sealed record ShutdownStepResult(ShutdownStage Stage, string Name, string Outcome, long Milliseconds);

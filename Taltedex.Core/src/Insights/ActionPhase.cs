namespace Taltedex.Core.Insights;

/// <summary>Lifecycle phase of an <c>InsightsGatewayActions</c> run as the Insights surface sees it.</summary>
/// <remarks>A closed set, so call sites pattern-match rather than compare strings. <see cref="Finished"/>
/// carries whether the run ended with a zero exit code, <see cref="Failed"/> carries the reason a run could
/// not be begun, and <see cref="Untracked"/> marks a run the gateway no longer knows about.</remarks>
public abstract record ActionPhase
{
	/// <summary>Not started, or reset to rest.</summary>
	public sealed record IdlePhase : ActionPhase;

	/// <summary>Started and still owned: gateway accepted it and it has not been reported finished.</summary>
	public sealed record RunningPhase : ActionPhase;

	/// <summary>Still running, but nothing has come back for longer than the patience window. Not failed.</summary>
	public sealed record StalledPhase : ActionPhase;

	/// <summary>Terminated, successfully (<see cref="Ok"/>) or not.</summary>
	public sealed record Finished(bool Ok, string LastLine) : ActionPhase;

	/// <summary>The gateway no longer tracks it while it was assumed alive: it ended and aged out of the
	/// completed-actions cache, or was lost to a gateway restart.</summary>
	public sealed record UntrackedPhase : ActionPhase;

	/// <summary>Could not be begun.</summary>
	public sealed record Failed(string Reason) : ActionPhase;

	/// <summary>Not started, or reset.</summary>
	public static readonly ActionPhase Idle = new IdlePhase();

	/// <summary>Started, result not in yet.</summary>
	public static readonly ActionPhase Running = new RunningPhase();

	/// <summary>Running, but quiet for a while. Still running, so still not a failure.</summary>
	public static readonly ActionPhase Stalled = new StalledPhase();

	/// <summary>Vanished from the gateway while assumed alive.</summary>
	public static readonly ActionPhase Untracked = new UntrackedPhase();
}

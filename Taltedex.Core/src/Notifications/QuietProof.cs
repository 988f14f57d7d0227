/*
 * Declares record values for a quiet-profile read and reading, and an exception that stops a walk
 * at a named phase with a fixed gap reason.
 */
namespace Taltedex.Core.Notifications;

public readonly record struct QuietProfileRead(int Status, uint Bytes, uint Stamp, uint Profile);
internal sealed record QuietReading(string Reason, string Line, (string Profile, string Channel)? Push, QuietForeground? FailedForeground);
/// <summary>The bounded live gap that stopped an observation before presentation.</summary>
public sealed class QuietWalkStopped : Exception
{
    /// <summary>
    /// The exception message holds only the reason, while StopLine also carries the phase;
    /// RouteNotUnique yields "toast-quiet-stop/v1 phase=dispatch gap=route-not-unique".
    /// </summary>
    internal QuietWalkStopped(string phase, string reason) : base(reason) => StopLine = "toast-quiet-stop/v1 phase=" + phase + " gap=" + reason;
    public string StopLine { get; }
    public static QuietWalkStopped RouteNotUnique() => new("dispatch", "route-not-unique");
    public static QuietWalkStopped Incomplete() => new("walk", "reply-walk-incomplete");
    public static QuietWalkStopped UnreadablePlan() => new("plan", "plan-unreadable");
}

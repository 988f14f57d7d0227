namespace Taltedex.Core.Chat;

/// <summary>
/// How a steer into a running reply ended: taken into the reply (Redirected), held for the next
/// turn (NextTurn, or Queued as the subagent steer answers), refused by the gateway (Rejected),
/// or not delivered at all (Failed).
/// </summary>
public enum SteerOutcome
{
    Redirected,
    NextTurn,
    Queued,
    Rejected,
    Failed
}

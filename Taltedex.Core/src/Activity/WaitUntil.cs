namespace Taltedex.Core.Activity;

/// <summary>Unix-seconds deadline.</summary>
public sealed record WaitUntil(double At, string Reason) : WaitBarrier(Reason);

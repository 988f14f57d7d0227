namespace Taltedex.Core.Activity;

/// <summary>Session key being waited on.</summary>
public sealed record WaitSession(string Target, string Reason) : WaitBarrier(Reason);

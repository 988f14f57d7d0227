namespace Taltedex.Core.Activity;

/// <summary>What a park is waiting for. Discriminated by kind.</summary>
public abstract record WaitBarrier(string Reason);

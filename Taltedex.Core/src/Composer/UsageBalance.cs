namespace Taltedex.Core.Composer;

/// <summary>
/// The state of an account balance: still being checked, a known amount, unlimited, unavailable,
/// offline, or failed with a reason.
/// </summary>
public abstract record UsageBalance
{
    /// <summary>
    /// Checking is the interim state before any other result is known.
    /// </summary>
    public sealed record Checking : UsageBalance;

    /// <summary>
    /// The amount is held as a string, not a number.
    /// </summary>
    public sealed record Amount(string Value) : UsageBalance;

    public sealed record Unlimited : UsageBalance;

    public sealed record Unavailable : UsageBalance;

    public sealed record Offline : UsageBalance;

    public sealed record Failed(string Why) : UsageBalance;
}

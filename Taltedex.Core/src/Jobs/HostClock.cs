#pragma warning disable CS8632

namespace Taltedex.Core.Jobs;

/// <summary>
/// An agent's own clock, measured against ours.
/// </summary>
public abstract record HostClock
{
    /// <summary>
    /// No offset is known.
    /// </summary>
    public sealed record Unknown : HostClock;

    /// <summary>
    /// The agent shares our clock.
    /// </summary>
    public sealed record Shared : HostClock;

    /// <summary>
    /// The agent's clock differs from ours by <paramref name="Minutes"/>.
    /// </summary>
    public sealed record Offset(int Minutes) : HostClock;
}

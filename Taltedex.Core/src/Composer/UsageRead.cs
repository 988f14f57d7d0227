namespace Taltedex.Core.Composer;

/// <summary>
/// One value fetched on its own honest terms. <c>NotAsked</c> is distinct from a confirmed absence
/// so the surface never infers information the system was never permitted to collect.
/// </summary>
public abstract record UsageRead<T>
{
    /// <summary>The picker is closed, so nothing was asked for.</summary>
    public sealed record NotAsked : UsageRead<T>;

    /// <summary>Asked, and still in flight.</summary>
    public sealed record Pending : UsageRead<T>;

    /// <summary>Answered.</summary>
    public sealed record Done(T Value) : UsageRead<T>;

    /// <summary>Asked and refused or timed out — unavailability, not absence.</summary>
    public sealed record Failed(string Why) : UsageRead<T>;
}

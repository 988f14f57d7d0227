namespace Taltedex.Core.Jobs;

/// <summary>
/// What opening a run slot does.
/// </summary>
public abstract record RunOpens
{
    /// <summary>
    /// Document is the only case carrying data, its Stem.
    /// </summary>
    public sealed record Document(string Stem) : RunOpens;
    public sealed record Chat : RunOpens;
    public sealed record Nothing : RunOpens;
}

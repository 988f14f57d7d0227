namespace Taltedex.Core.Jobs;

/// <summary>
/// What one edit transaction did to the store file, with an optional reason
/// the UI can word.
/// </summary>
public sealed record WriteResult(WriteKind Kind, string? Reason = null);

/// <summary>
/// What a run handed back to its caller, with an optional reason — a result
/// the caller branches on rather than an exception.
/// </summary>
public sealed record RunResult(RunKind Kind, string? Reason = null);


/*
 * Immutable record pairing an edit kind with optional job, reason and status.
 */
namespace Taltedex.Core.Jobs;

/// <summary>
/// Only Kind is required; the others default to null, Slow to false.
/// </summary>
public sealed record JobEditResult(
    EditKind Kind,
    CronJob? Job = null,
    string? Reason = null,
    int? Status = null,
    bool Slow = false);

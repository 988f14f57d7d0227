#pragma warning disable CS8632

namespace Taltedex.Core.Jobs;

/// <summary>
/// The outcome of an editor switch, with an optional <paramref name="Key"/>.
/// </summary>
public sealed record EditorOutcome(EditorOutcomeKind Kind, string? Key = null);

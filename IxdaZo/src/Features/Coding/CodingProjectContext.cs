using Taltedex.Core.Sessions;

namespace IxdaZo.Features.Coding;

/// <summary>
/// Stable identity of one Coding "project column": a project key (the
/// grouping key, supplied by the caller), its label, an optional working
/// folder and the conversations that live there.
///
/// <paramref name="Sessions"/> may be null when no concrete session is loaded
/// for the project.
/// </summary>
public sealed record CodingProjectContext(
    string ProjectKey,
    string Label,
    string? RootFolder = null,
    IReadOnlyList<SessionSummary>? Sessions = null);

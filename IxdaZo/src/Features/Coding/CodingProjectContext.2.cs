namespace IxdaZo.Features.Coding;

using Taltedex.Core.Sessions;

// What one Coding project knows about itself: its key, its label, its working folder when known,
// and its sessions when they were read.
public sealed record CodingProjectContext(
    string ProjectKey, string Label, string? RootFolder = null, IReadOnlyList<SessionSummary>? Sessions = null);

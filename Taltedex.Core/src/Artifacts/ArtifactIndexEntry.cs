/*
 * Immutable record holding a stamp, an At value, a list of artifact records and an optional
 * FailedAt value.
 */
namespace Taltedex.Core.Artifacts;

using System.Collections.Generic;


public sealed record ArtifactIndexEntry(
    string Stamp,
    double At,
    IReadOnlyList<ArtifactRecord> Artifacts,
    long? FailedAt = null);

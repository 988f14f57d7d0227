/*
 * Immutable record bundling artifact records, failures that each carry a session row, and the list
 * of session rows read.
 */
namespace Taltedex.Core.Artifacts;

using System.Collections.Generic;


public sealed record ArtifactIndexResult(
    IReadOnlyList<ArtifactRecord> Artifacts,
    IReadOnlyList<ArtifactIndexFailure> Failures,
    IReadOnlyList<ArtifactSessionRow> Read);

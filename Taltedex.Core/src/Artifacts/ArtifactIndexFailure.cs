/*
 * Immutable record that pairs a session row with an exception, using value equality over both.
 */
namespace Taltedex.Core.Artifacts;

using System;


public sealed record ArtifactIndexFailure(ArtifactSessionRow Session, Exception Error);

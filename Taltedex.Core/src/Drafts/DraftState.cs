/*
 * Names the five states a review draft moves through, from waiting to sent, skipped, superseded or
 * stale.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Drafts;

/// <summary>One draft's place in its small life cycle. These are the only states the UI and
/// the persistence layer reason about -- anything else is a bug, which is the whole point of
/// closing the enum.</summary>
public enum DraftState
{
    Waiting,
    Sent,
    Skipped,
    Superseded,
    Stale
}

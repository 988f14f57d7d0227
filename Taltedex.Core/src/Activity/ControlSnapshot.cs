/*
 * A snapshot record whose equality compares its two JSON trees by content.
 */
namespace Taltedex.Core.Activity;

using System;
using System.Text.Json.Nodes;

public sealed record ControlSnapshot(GoalSnapshot Goal, JsonNode Loop, JsonNode Heartbeat, string Revision, double UpdatedAt) {
    /// <summary>
    /// JSON fields use DeepEquals instead of reference equality, and double.Equals treats NaN as
    /// equal.
    /// </summary>
    public bool Equals(ControlSnapshot? other) =>
        other is not null
        && Goal == other.Goal
        && Revision == other.Revision
        && UpdatedAt.Equals(other.UpdatedAt)
        && JsonNode.DeepEquals(Loop, other.Loop)
        && JsonNode.DeepEquals(Heartbeat, other.Heartbeat);

    /// <summary>
    /// Leaves out the JSON trees; equal snapshots share these three fields, so their hashes agree.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Goal, Revision, UpdatedAt);
}

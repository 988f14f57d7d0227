/*
 * Parses one sessions-change push from a JSON node into a ProfileSessionsChange record, returning
 * null when no profile can be read from it.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Sessions;

/// <summary>One bounded <c>events</c> push for membership/projection invalidation.</summary>
/// <param name="Profile">Lowercase Taltedex profile slug.</param>
/// <param name="Seq">Monotonic source sequence.</param>
/// <param name="SessionIds">Changed (or sole removed) visible session ids.</param>
/// <param name="DeletedIds">Removed visible session ids.</param>
/// <param name="FullRefresh">Source requires a paged refresh.</param>
/// <param name="TreeChanged">Lifecycle/tree membership or durable meta changed.</param>
public sealed record ProfileSessionsChange(
    string Profile,
    long Seq,
    IReadOnlyList<string> SessionIds,
    IReadOnlyList<string> DeletedIds,
    bool FullRefresh,
    bool TreeChanged)
{
    /// <summary>
    /// Returns null when the node or its profile is missing; a missing seq becomes 0, and each id
    /// list keeps only the non-null results of RosterText.Trimmed.
    /// </summary>
    public static ProfileSessionsChange? Read(JsonNode? node)
    {
        var profile = Taltedex.Core.Bots.RosterText.Trimmed(node?["profile"]);
        if (profile is null) return null;
        var seq = Taltedex.Core.Bots.RosterText.Count(node?["seq"]) ?? 0;
        var ids = (node?["session_ids"] as JsonArray)?
            .OfType<JsonNode>()
            .Select(Taltedex.Core.Bots.RosterText.Trimmed)
            .OfType<string>()
            .ToArray();
        var deleted = (node?["deleted_ids"] as JsonArray)?
            .OfType<JsonNode>()
            .Select(Taltedex.Core.Bots.RosterText.Trimmed)
            .OfType<string>()
            .ToArray();
        // Each flag is true only when RosterText.Bool yields true; a null or false result leaves
        // it false.
        return new ProfileSessionsChange(
            profile,
            seq,
            ids ?? Array.Empty<string>(),
            deleted ?? Array.Empty<string>(),
            Taltedex.Core.Bots.RosterText.Bool(node?["full_refresh"]) == true,
            Taltedex.Core.Bots.RosterText.Bool(node?["tree_changed"]) == true);
    }
}

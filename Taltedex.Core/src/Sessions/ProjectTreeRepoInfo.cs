/*
 * Reads one repository node into a record, keeping only the lanes that ProjectTreeLaneInfo.Read
 * returns; a node without an id yields null so callers can drop it.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;

namespace Taltedex.Core.Sessions;

public sealed record ProjectTreeRepoInfo(string Id, string Label, string? Path, IReadOnlyList<ProjectTreeLaneInfo> Groups, int SessionCount)
{
    public static ProjectTreeRepoInfo? Read(JsonNode? node, string profile)
    {
        var id = RosterText.Trimmed(node?["id"]);
        if (id is null) return null;
        var laneList = node?["groups"] as JsonArray ?? [];
        var groups = laneList.Select(g => ProjectTreeLaneInfo.Read(g, profile)).OfType<ProjectTreeLaneInfo>().ToList();
        // Either count spelling wins; otherwise the lane sessions are summed, e.g. lanes of 2 and
        // 3 sessions give 5.
        var sessionCount = (RosterText.Count(node?["sessionCount"]) ?? RosterText.Count(node?["session_count"])) is long a ? (int)a : groups.Sum(g => g.Sessions.Count);
        return new ProjectTreeRepoInfo(id, RosterText.Trimmed(node?["label"]) ?? id, RosterText.Trimmed(node?["path"]), groups, sessionCount);
    }
}

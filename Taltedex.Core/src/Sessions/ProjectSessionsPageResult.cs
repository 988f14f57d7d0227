/*
 * Reads one page of a project's sessions, accepting fields either at the top level or under a
 * "project" object, in camelCase or snake_case. Repositories are read first, so their lane
 * sessions can stand in when no flat session list is present.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;

namespace Taltedex.Core.Sessions;

public sealed record ProjectSessionsPageResult(
    string ProjectId,
    IReadOnlyList<ProjectTreeRepoInfo> Repos,
    IReadOnlyList<SidebarSessionRow> Sessions,
    bool HasMore,
    string? NextCursor,
    int? SessionCount)
{
    public static ProjectSessionsPageResult Read(JsonNode? node, string projectId, string profile)
    {
        var project = node?["project"] ?? node;
        var reposArray = project?["repos"] as JsonArray ?? node?["repos"] as JsonArray ?? [];
        var repos = reposArray.Select(r => ProjectTreeRepoInfo.Read(r, profile)).OfType<ProjectTreeRepoInfo>().ToList();
        var sessionsArray = node?["sessions"] as JsonArray ?? project?["sessions"] as JsonArray ?? [];
        var flat = sessionsArray
            .Select(raw =>
            {
                var row = SidebarSessionRow.From(raw);
                if (row is null) return null;
                // A row reported as the default profile is retagged with the active profile only
                // when the raw entry names no profile under either key, so an explicit "default"
                // is kept.
                return row.Profile == "default" && profile != "default" && raw?["profile"] is null && raw?["profile_name"] is null
                    ? row with { Profile = profile }
                    : row;
            })
            .OfType<SidebarSessionRow>()
            .ToList();
        // An empty flat list falls back to every lane session, e.g. two repos each with one lane
        // of 2 sessions give 4 rows.
        var sessions = flat.Count > 0 ? flat : repos.SelectMany(r => r.Groups.SelectMany(g => g.Sessions)).ToList();
        return new ProjectSessionsPageResult(
            RosterText.Trimmed(project?["id"]) ?? projectId,
            repos,
            sessions,
            RosterText.Bool(node?["hasMore"]) ?? RosterText.Bool(node?["has_more"]) ?? RosterText.Bool(project?["hasMore"]) ?? RosterText.Bool(project?["has_more"]) ?? false,
            RosterText.Trimmed(node?["nextCursor"]) ?? RosterText.Trimmed(node?["next_cursor"]) ?? RosterText.Trimmed(project?["nextCursor"]) ?? RosterText.Trimmed(project?["next_cursor"]),
            (RosterText.Count(node?["sessionCount"]) ?? RosterText.Count(node?["session_count"]) ?? RosterText.Count(project?["sessionCount"]) ?? RosterText.Count(project?["session_count"])) is long a ? (int)a : null);
    }
}

/*
 * Reads one worktree entry from JSON, returning null unless it is an object with a non-empty path
 * and repo; branch, subagent id and goal stay optional.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Workspace;

/// <summary>Git worktree attached to a local subagent row.</summary>
public sealed record SessionWorktree(
    string Path,
    string? Branch,
    string Repo,
    string? SubagentId,
    string? Goal)
{
    public static SessionWorktree? Read(JsonNode node)
    {
        if (node is not JsonObject o)
        {
            return null;
        }

        string? path = J.Text(o, "path");
        string? repo = J.Text(o, "repo");
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(repo))
        {
            return null;
        }

        return new SessionWorktree(
            path,
            J.Text(o, "branch"),
            repo,
            J.Text(o, "subagent_id"),
            J.Text(o, "goal"));
    }
}

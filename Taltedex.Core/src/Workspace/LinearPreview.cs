/*
 * Turns gateway JSON into link-card previews: LinkPreviewApi builds a query from the caller's
 * arguments, sends a GET through the shared GatewaySession, maps a 404 to null and any other
 * failure to a thrown error, and hands the body to a Read method. LinearIssuePreview.Read accepts
 * several response shapes for the same field and falls back to the requested workspace and
 * identifier when the body omits them.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Workspace;

/// <summary>
/// Linear issue preview for gateway link cards.
/// </summary>
public sealed record LinearIssuePreview(
    string Workspace,
    string Identifier,
    string Title,
    string State,
    string? StateType,
    int? Priority,
    string? PriorityLabel,
    string? Assignee,
    string? Team,
    string? Url,
    IReadOnlyList<string> Labels)
{
    /// <summary>
    /// Returns null for anything that is not a JSON object; each field is taken from the first
    /// non-null of its candidate keys.
    /// </summary>
    public static LinearIssuePreview? Read(JsonNode node, string fallbackWorkspace = "", string fallbackIdentifier = "")
    {
        if (node is not JsonObject o)
        {
            return null;
        }

        string identifier = J.Text(o, "identifier") ?? fallbackIdentifier;
        string title = J.Text(o, "title") ?? "";
        // An identifier from the fallback alone is enough: with fallbackIdentifier "ENG-1" and a
        // body holding neither key, a preview with an empty title is still returned.
        if (identifier.Length == 0 && title.Length == 0)
        {
            return null;
        }

        // State may be a plain string under "state" or an object whose "name" is used; with
        // neither it becomes an empty string, while stateType stays null.
        string? state = J.Text(o, "state") ?? J.Text(J.Obj(o, "state"), "name") ?? "";
        string? stateType = J.Text(o, "state_type") ?? J.Text(J.Obj(o, "state"), "type");
        // Each label may be a bare string, which is trimmed, or an object with a "name"; entries
        // that yield null or empty text are dropped, so a missing array gives an empty list.
        List<string> labels = (J.Arr(o, "labels") ?? new JsonArray())
            .Select(item => J.AsString(item)?.Trim() ?? J.Text(item, "name"))
            .Where(s => !string.IsNullOrEmpty(s))
            .OfType<string>()
            .ToList();

        string workspace = J.Text(o, "workspace") ?? fallbackWorkspace;
        int? priority = J.Int(o, "priority") is { } p ? (int)p : null;
        return new LinearIssuePreview(
            workspace,
            identifier,
            title,
            state ?? "",
            stateType,
            priority,
            J.Text(o, "priority_label") ?? J.Text(o, "priorityLabel"),
            J.Text(o, "assignee") ?? J.Text(J.Obj(o, "assignee"), "name"),
            J.Text(o, "team") ?? J.Text(J.Obj(o, "team"), "name"),
            J.Text(o, "url"),
            labels);
    }
}

/// <summary>
/// <c>/api/git/github-pr</c> and <c>/api/linear/issue</c> helpers for composer link cards.
/// </summary>
public sealed class LinkPreviewApi
{
    private readonly GatewaySession _session;

    public LinkPreviewApi(GatewaySession session)
    {
        _session = session;
    }

    /// <summary>Returns null on HTTP 404 (PR not found).</summary>
    public async Task<GitHubPRPreview?> GetGitHubPRAsync(
        string owner,
        string repo,
        int number,
        string? profile = null,
        CancellationToken ct = default)
    {
        List<KeyValuePair<string, string>> query = new()
        {
            new("owner", owner),
            new("repo", repo),
            new("number", number.ToString()),
        };
        if (!string.IsNullOrWhiteSpace(profile))
        {
            // Profile is sent trimmed and only when it has non-whitespace text; otherwise the
            // parameter is left out.
            query.Add(new("profile", profile.Trim()));
        }

        HttpAnswer answer = await _session
            .SendAsync(HttpMethod.Get, "/api/git/github-pr", query, null, null, true, ct)
            .ConfigureAwait(false);
        // The 404 check comes before the Ok test so that a missing pull request returns null
        // instead of throwing.
        if (answer.Status == 404)
        {
            return null;
        }
        if (!answer.Ok)
        {
            throw GatewaySession.HttpError(answer);
        }

        // The requested owner, repo and number are passed to the reader along with the body.
        return GitHubPRPreview.Read(answer.Json, owner, repo, number);
    }

    public async Task<LinearIssuePreview?> GetLinearIssueAsync(
        string workspace,
        string identifier,
        string? profile = null,
        CancellationToken ct = default)
    {
        List<KeyValuePair<string, string>> query = new()
        {
            new("workspace", workspace),
            new("identifier", identifier),
        };
        if (!string.IsNullOrWhiteSpace(profile))
        {
            query.Add(new("profile", profile.Trim()));
        }

        HttpAnswer answer = await _session
            .SendAsync(HttpMethod.Get, "/api/linear/issue", query, null, null, true, ct)
            .ConfigureAwait(false);
        if (answer.Status == 404)
        {
            return null;
        }
        if (!answer.Ok)
        {
            throw GatewaySession.HttpError(answer);
        }

        // The requested workspace and identifier are used when the body lacks those keys.
        return LinearIssuePreview.Read(answer.Json, workspace, identifier);
    }
}

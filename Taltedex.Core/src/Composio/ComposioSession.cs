/*
 * Turns a router session body into a ComposioSession record, pulls the session id out of an MCP
 * URL, and supplies the config block and the check for sessions that allow several accounts per
 * toolkit. Read leaves MultiAccount null when neither place in the body gives a value. In that
 * case IsMultiAccount falls back to a set of session ids the caller keeps, so the set only matters
 * for bodies that are silent on it.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Composio;

/// <summary>
/// A Tool Router session.
/// </summary>
public sealed record ComposioSession(
    string Id,
    string McpUrl,
    string UserId,
    bool? MultiAccount = null)
{
    // Newer session URLs carry a version segment (`v3/`) after `tool_router/`; older ones didn't.
    static readonly Regex McpSessionPattern = new(@"/tool_router/(?:v\d+/)?([^/?#]+)/mcp", RegexOptions.CultureInvariant);

    /// <summary>
    /// The `{id}` segment of a session URL — `.../tool_router/{id}/mcp`.
    /// Null if the URL doesn't have the shape.
    /// </summary>
    public static string? IdFromMcpUrl(string url) =>
        string.IsNullOrEmpty(url) ? null : McpSessionPattern.Match(url) is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>
    /// The id is read from <c>session_id</c>, falling back to <c>id</c>.
    /// </summary>
    public static ComposioSession? Read(JsonNode? value)
    {
        // A body with neither field yields no session at all rather than a record with an empty
        // id.
        var id = J.Text(value, "session_id") ?? J.Text(value, "id");
        if (id is null) { return null; }
        // A missing mcp block or url becomes an empty string, so McpUrl is never null, and
        // IdFromMcpUrl returns null for it.
        var mcp = J.Str(J.Obj(value, "mcp"), "url") ?? "";
        // config.user_id is preferred over a top-level user_id; with neither, UserId is empty.
        var user = J.Text(J.Obj(value, "config"), "user_id") ?? J.Str(value, "user_id") ?? "";
        // `config.multi_account.enable` first, a top-level `multi_account.enable` as the fallback.
        var multi = J.Bool(J.Obj(J.Obj(value, "config"), "multi_account"), "enable")
                    ?? J.Bool(J.Obj(value, "multi_account"), "enable");
        return new ComposioSession(id, mcp, user, multi);
    }

    /// <summary>
    /// The <c>config.multi_account</c> block for creating a session whose toolkits can
    /// each hold more than one account.
    /// </summary>
    public static JsonObject MultiAccountConfig() => new()
    {
        ["enable"] = true,
        ["max_accounts_per_toolkit"] = 5,
        ["require_explicit_selection"] = false,
    };

    /// <summary>
    /// Whether <paramref name="session"/> is one whose toolkits can hold several accounts.
    /// An explicit answer in the body wins; failing that, whether the session id is in
    /// <paramref name="known"/>.
    /// </summary>
    public static bool IsMultiAccount(ComposioSession session, IReadOnlySet<string> known) =>
        session.MultiAccount ?? known.Contains(session.Id);
}

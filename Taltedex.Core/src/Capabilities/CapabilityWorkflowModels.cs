/*
 * Holds the results of probing an MCP server, starting and polling its OAuth sign-in, and saving
 * tool rules; McpProbe.Read builds a probe from a JSON reply.
 */
using System.Text.Json.Nodes;
namespace Taltedex.Core.Capabilities;

public sealed record McpProbe(bool Ok, IReadOnlyList<McpTool> Tools, string? Error, bool OauthNeeded)
{
    /// <summary>
    /// Tool entries whose name J.Text yields null are dropped; null from J.Bool reads as false and
    /// null tools as none.
    /// </summary>
    public static McpProbe Read(JsonNode v) => new(J.Bool(v, "ok") ?? false,
        [.. (J.Arr(v, "tools") ?? []).Select(r => J.Text(r, "name") is { } n ? new McpTool(n, J.Str(r, "description") ?? "") : null).OfType<McpTool>()],
        J.Text(v, "error"), J.Bool(v, "oauth_needed") ?? false);
}
public sealed record McpOAuthStart(string SessionId, string AuthUrl);
public sealed record McpOAuthPoll(string Status, string? ErrorMessage, int Tools);
/// <summary>
/// Only RolledBack and Lost carry a reason.
/// </summary>
public abstract record ToolRulesOutcome
{
    public sealed record Saved : ToolRulesOutcome;
    public sealed record Unchanged : ToolRulesOutcome;
    public sealed record Gone : ToolRulesOutcome;
    public sealed record RolledBack(string Reason) : ToolRulesOutcome;
    public sealed record Lost(string Reason) : ToolRulesOutcome;
}

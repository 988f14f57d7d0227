/*
 * Parses gateway JSON into records for skill-hub updates, MCP tool behaviour hints and MCP OAuth
 * flow state. Each Read tries alternative field names in turn and fills defaults, so a partial
 * answer still yields a value.
 */
using Taltedex.Core.Cloud;

namespace Taltedex.Core.Capabilities;

public sealed record SkillHubUpdate(string Name, string Identifier, string Source);

/// <summary>An MCP tool's behaviour hints.</summary>
public sealed record McpToolAnnotations(bool? ReadOnlyHint, bool? DestructiveHint, bool? IdempotentHint,
                                        bool? OpenWorldHint)
{
    /// <summary>Null when the tool declares no hints at all.</summary>
    public static McpToolAnnotations? Read(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonObject o)
        {
            return null;
        }

        // Each hint stays null when it is absent, which keeps "not declared" distinct from an
        // explicit false.
        var ann = new McpToolAnnotations(J.Bool(o, "readOnlyHint"), J.Bool(o, "destructiveHint"),
            J.Bool(o, "idempotentHint"), J.Bool(o, "openWorldHint"));
        // The result is null only when all four hints are absent, so {"readOnlyHint":false} still
        // yields a record.
        return ann.ReadOnlyHint is null && ann.DestructiveHint is null && ann.IdempotentHint is null && ann.OpenWorldHint is null
            ? null
            : ann;
    }
}

/// <summary>State of an MCP OAuth login flow.</summary>
public sealed record McpDashboardOAuthFlow(string FlowId, string Status, string? AuthorizationUrl, string? Error,
                                           IReadOnlyList<string> Tools)
{
    /// <summary>Status defaults to "pending" when the answer carries none.</summary>
    public static McpDashboardOAuthFlow Read(System.Text.Json.Nodes.JsonNode v)
    {
        // A missing id becomes an empty string rather than null, so FlowId is never null.
        var flowId = J.Text(v, "flow_id") ?? J.Text(v, "id") ?? "";
        var status = J.Text(v, "status") ?? "pending";
        var url = J.Text(v, "authorization_url") ?? J.Text(v, "auth_url");
        var error = J.Text(v, "error") ?? J.Text(v, "error_message");
        var tools = new List<string>();
        // A tool may be a plain string or an object with "name", and entries that give neither are
        // dropped; ["a",{"name":"b"}] gives "a" and "b".
        tools.AddRange((J.Arr(v, "tools") ?? [])
            .Select(t => J.AsString(t) ?? J.Text(t, "name"))
            .OfType<string>());
        return new McpDashboardOAuthFlow(flowId, status, url, error, tools);
    }
}

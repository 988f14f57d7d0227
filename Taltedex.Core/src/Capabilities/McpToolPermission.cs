using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// How an MCP server's write tools should be gated. Maps directly onto Taltedex server tool-filter
/// policy names in app.js -- keep the values in sync with the JS (see CapabilitiesFlowTests).
/// MCP always has write tools; trust comes from how each one is gated, not from favorite state.
/// </summary>
public enum McpToolPermission
{
    /// <summary>No gate: tools run as the agent decides.</summary>
    AlwaysAllow,
    /// <summary>The background reviewer double-checks each write before it runs.</summary>
    AutoReview,
    /// <summary>Pause and ask every time before a write runs.</summary>
    NeedsApproval,
    /// <summary>Writes are off entirely -- read-only tools still work.</summary>
    Blocked
}

/*
 * Immutable chat message whose timestamp, tool calls and tool-call id default to null.
 */
namespace Taltedex.Core.PhoneCalls;

public sealed record samplehostMessage(
    string Id,
    string Role,
    string Text,
    DateTimeOffset? CreatedAt = null,
    IReadOnlyList<samplehostToolCall>? ToolCalls = null,
    string? ToolCallId = null);

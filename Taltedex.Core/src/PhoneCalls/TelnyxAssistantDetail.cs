namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// One tool call the model requested inside an assistant turn's
/// <c>tool_calls</c> array (OpenAI/Telnyx shape).
/// </summary>
public sealed record TelnyxToolCall(
    string Id,
    string Name,
    string ArgumentsJson);

/// <summary>
/// One turn of a Telnyx-hosted-assistant conversation history
/// (<c>{"id","role","text","created_at"}</c>), optionally with the tool calls
/// the model requested or the id of the tool call this turn answers.
/// </summary>
public sealed record TelnyxMessage(
    string Id,
    string Role,
    string? Text,
    DateTimeOffset? CreatedAt = null,
    IReadOnlyList<TelnyxToolCall>? ToolCalls = null,
    string? ToolCallId = null);

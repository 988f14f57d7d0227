namespace Taltedex.Core.Model;

// A piece of a completed chat response.

public abstract record ChatPart;

/// <summary>
/// Text, reasoning and tool calls are separate parts of one reply.
/// </summary>
public sealed record TextPart(string Text) : ChatPart;
public sealed record ReasoningPart(string Text) : ChatPart;
public sealed record ToolPart(ToolCall Call) : ChatPart;

using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// One member's row rendered in place inside an opened update group: the
/// head — mark, title, elapsed-time column — then the full text beneath.
/// Steps/Thought carry the text's own steps and thought; Full stays the
/// plain fallback.
/// </summary>
public sealed record UpdateMemberRow(
    string Id,
    string MessageId,
    UpdateMark Mark,
    string Title,
    DateTimeOffset? Time,
    string? Day,
    string? Preview,
    string? Full,
    bool Process = false,
    bool Notice = false,
    IReadOnlyList<ToolCall>? Steps = null,
    string? Thought = null);

/*
 * Positional record for one transcript row; every parameter after Kind is optional, defaulting to
 * empty text, false, null or StepGlyph.Other, so callers name only what applies.
 */
using Taltedex.Core.Groups;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

public sealed record UpdateRow(
    string Id,
    string MessageId,
    UpdateRowKind Kind,
    string Title = "",
    string Text = "",
    bool Mine = false,
    ChatSender? Sender = null,
    bool Delivery = false,
    bool SentTo = false,
    bool ReplyToOurDM = false,
    bool Cron = false,
    bool Voice = false,
    bool Process = false,
    bool Aside = false,
    bool Expanded = false,
    bool Live = false,
    StepGlyph Glyph = StepGlyph.Other,
    IReadOnlyList<ToolCall>? Tools = null,
    string? Thought = null)
{
    /// <summary>
    /// Derived from Kind alone; no other flag affects it.
    /// </summary>
    public bool IsBubble => Kind == UpdateRowKind.Bubble;
}

namespace Taltedex.Core.Transcripts;

using System.Collections.Generic;
using Taltedex.Core.Model;

// ---- Steps (summary/disclosure card) ---------------------------------------

/// <summary>An unclaimed run of tool calls rendered as one Steps card.</summary>
public sealed record StepsRow(
    string Key,
    IReadOnlyList<ToolCall> Steps,
    string Title,
    StepGlyph Glyph,
    bool Live,
    string? Meta = null,
    string? Short = null,
    string? Thought = null,
    bool IsLine = false) : ReplyRow;

// ---- Transient lines, tool bubble, cards, error, stopped-early, parts -----

/// <summary>The recent tool lines shown live above the input before collapse.</summary>
public sealed record ToolBubbleRow(
    string Key,
    IReadOnlyList<ToolCall> Calls,
    IReadOnlyList<ToolLine> Lines,
    int Earlier) : ReplyRow;

/// <summary>
/// A single tool call shown as its own card, outside any Steps run.
/// </summary>
public sealed record CardRow(ToolCall Call) : ReplyRow;

/// <summary>
/// An error notice for the reply; Retry says whether a retry is offered alongside the message.
/// </summary>
public sealed record ErrorRow(string Error, bool Retry) : ReplyRow;

/// <summary>A caption line shown above a card.</summary>
public sealed record CaptionRow(string Text) : ReplyRow;

/// <summary>
/// A notice that the reply stopped early, with its text; Retry says whether to offer a retry, as
/// for errors.
/// </summary>
public sealed record StoppedEarlyRow(string Text, bool Retry) : ReplyRow;

/// <summary>A structured part of a message (file edit, clarify question/choices/decision).</summary>
public sealed record PartRow(ChatPart Part, int PartIndex) : ReplyRow;

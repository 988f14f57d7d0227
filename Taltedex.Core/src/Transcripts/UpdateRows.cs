/*
 * Classifies how each update appears as a transcript row, from a chat bubble or tool run to a
 * notice, prompt or error, and which mark variant the row carries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Transcripts;

/// <summary>Which kind of row an update shows as in the transcript.</summary>
public enum UpdateRowKind
{
    Bubble,
    BackgroundResult,
    ToolRun,
    Notice,
    Prompt,
    Error
}

/// <summary>Which variant of <see cref="UpdateMark"/> a row carries.</summary>
public enum UpdateMarkKind
{
    /// <summary>Build with <c>UpdateMark.FromGlyph(...)</c> -- the tool's own unicode glyph.</summary>
    Glyph,

    /// <summary>Build with <c>UpdateMark.FromFace(...)</c> -- delegation's own bot-silhouette
    /// mood face.</summary>
    Face
}

using Taltedex.Core.Groups;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// What an update-group's mark row actually carries: a step glyph (the mark
/// badge) or a member's face.
/// </summary>
public sealed record UpdateMark(
    UpdateMarkKind Kind,
    StepGlyph Glyph = StepGlyph.Other,
    ChatSender? Face = null)
{
    /// <summary>Glyph mark: a turn's call or a thinking step, badge by verb.</summary>
    public static UpdateMark OfGlyph(StepGlyph glyph) => new(UpdateMarkKind.Glyph, glyph);

    /// <summary>Face mark: identifies the helper behind a subagent turn — the
    /// group's identity badge.</summary>
    public static UpdateMark OfFace(ChatSender face) => new(UpdateMarkKind.Face, StepGlyph.Other, face);
}

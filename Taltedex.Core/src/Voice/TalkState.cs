using System.Collections.Generic;

namespace Taltedex.Core.Voice;

/// <summary>
/// Immutable snapshot of the Talk bar's state, rendered by the desktop front end.
/// </summary>
/// <param name="Status">Current phase (off, listening, thinking, done …).</param>
/// <param name="Engine">Which speech engine is active.</param>
/// <param name="ActiveScope">The scope label shown as a chip next to the bot.</param>
/// <param name="BotName">Display name for the number chip (scope id if unnamed).</param>
/// <param name="ElapsedSeconds">Whole seconds into the current listening turn.</param>
/// <param name="Level">Smoothed input loudness, 0..1.</param>
/// <param name="LiveWords">The displayed fragment of the live transcript (with caret).</param>
/// <param name="SpeakReplies">Whether replies are spoken aloud.</param>
/// <param name="HeardSpeech">Whether any speech was captured this turn.</param>
/// <param name="SilenceHint">Whether the "no speech yet" hint is shown.</param>
/// <param name="Notice">Transient orange error/notice line, or null.</param>
/// <param name="EndedCaption">One-line caption shown at the end of a turn, or null.</param>
/// <param name="ActiveRoute">The audio input route currently selected.</param>
/// <param name="Routes">Every selectable audio input route — the source rows.</param>
/// <param name="Dock">Dock renderer state.</param>
/// <param name="AwayPill">Content of the away pill.</param>
public sealed record TalkState(
    TalkStatus Status,
    TalkEngine Engine,
    string ActiveScope,
    string BotName,
    double ElapsedSeconds,
    double Level,
    LiveWordsText LiveWords,
    bool SpeakReplies,
    bool HeardSpeech,
    bool SilenceHint,
    TalkNotice Notice,
    string EndedCaption,
    TalkAudioRoute ActiveRoute,
    IReadOnlyList<TalkAudioRoute> Routes,
    TalkDockSnapshot Dock,
    TalkAwayPillContent AwayPill)
{
    /// <summary>True while the bar is doing anything (i.e. not <see cref="TalkStatus.Idle"/>).</summary>
    public bool IsActive => Status != TalkStatus.Idle;
}

/*
 * Immutable records describing what the talk UI shows: the bar's button flags and center action, a
 * full dock snapshot that embeds those controls, and the content of the away pill.
 */
namespace Taltedex.Core.Voice;

public sealed record TalkBarControls(
    bool ShowSpeaker,
    bool SpeakerActive,
    bool ShowMute,
    bool IsMuted,
    TalkDockCenter Center,
    bool CenterEnabled,
    bool ShowEnd)
{
    /// <summary>
    /// Any Center value without a case here maps to an empty label rather than throwing.
    /// </summary>
    public string CenterLabel => Center switch
    {
        TalkDockCenter.SendNow => "Send Now",
        TalkDockCenter.Interrupt => "Interrupt",
        TalkDockCenter.Stop => "Stop",
        TalkDockCenter.Unmute => "Unmute",
        _ => string.Empty,
    };
}

public sealed record TalkDockSnapshot(
    TalkDockPhase Phase,
    TalkStatus Status,
    TalkDockVisual Visual,
    string StatusText,
    string SubText,
    string ElapsedText,
    bool ShowElapsed,
    LiveWordsText LiveWords,
    TalkBarControls Controls,
    TalkNotice? Notice,
    TalkNotice? InlineProblem,
    TalkAudioRoute ActiveRoute);

public sealed record TalkAwayPillContent(
    bool Visible,
    string Title,
    string Subtitle,
    string Elapsed,
    TalkDockVisual Visual,
    bool IsPaused,
    bool IsError,
    string? ChatScope,
    string? BotName);

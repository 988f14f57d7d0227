namespace Taltedex.Core.Voice;

/// <summary>
/// The voice loop's routing vocabulary. The visible lifecycle
/// (Idle/Listening/Recording/Working/Talking) is view data carried in
/// TalkSnapshot, not vocabulary the loop names.
/// </summary>
public abstract record TalkLoopInput
{
    /// <summary>Hotkey / Begin button — start listening.</summary>
    public sealed record Start : TalkLoopInput;

    /// <summary>The bridge confirmed the listen pass actually opened.</summary>
    public sealed record Started : TalkLoopInput;

    /// <summary>The bridge could not open the pass — never fake a listen.</summary>
    public sealed record StartFailed(TalkNotice Notice) : TalkLoopInput;

    /// <summary>The VAD pass saw speech onset.</summary>
    public sealed record SpeechDetected : TalkLoopInput;

    /// <summary>A take is sealed and ready to send — the one send authority.</summary>
    public sealed record TakeReady(byte[] Wav, string? LiveWords = null) : TalkLoopInput;

    /// <summary>The speech-to-text pass returned the transcript.</summary>
    public sealed record TranscribeDone(string Text) : TalkLoopInput;

    /// <summary>The STT pass failed or the take was no sound.</summary>
    public sealed record TranscribeFailed(TalkNotice Notice) : TalkLoopInput;

    /// <summary>The relay model returned reply text.</summary>
    public sealed record ReplyReady(string Text) : TalkLoopInput;

    /// <summary>The relay reply had nothing speakable in it.</summary>
    public sealed record ReplyEmpty : TalkLoopInput;

    /// <summary>TTS bytes are actually playing.</summary>
    public sealed record SpeechStarted : TalkLoopInput;

    /// <summary>Playback finished cleanly — back to listening.</summary>
    public sealed record SpeechFinished : TalkLoopInput;

    /// <summary>Playback broke after it began.</summary>
    public sealed record SpeechFailed(TalkNotice Notice) : TalkLoopInput;

    /// <summary>VAD caught the user over playback — stop TTS, open the next pass.</summary>
    public sealed record BargeIn : TalkLoopInput;

    /// <summary>Global mute hotkey — suspend or release listening.</summary>
    public sealed record MuteToggle : TalkLoopInput;

    /// <summary>Focus or another owner routed the mic away.</summary>
    public sealed record AutoMute(TalkPauseCause Cause) : TalkLoopInput;

    /// <summary>VAD timed out with no speech — <c>no_speech_capture</c>.</summary>
    public sealed record SilenceHint : TalkLoopInput;

    /// <summary>Pause timeout reached on a take already captured.</summary>
    public sealed record SilencePause : TalkLoopInput;

    /// <summary>The bridge found speech but the take had no sound — paused, honest.</summary>
    public sealed record Pause(TalkPauseCause Cause, TalkNotice Notice) : TalkLoopInput;

    /// <summary>Enter while pause is armed — continue the same loop.</summary>
    public sealed record Resume : TalkLoopInput;

    /// <summary>Enter or the send button while a take is ready.</summary>
    public sealed record SendNow : TalkLoopInput;

    /// <summary>Lifecycle: stop the voice page's own speech (read/hover/barge-in).</summary>
    public sealed record StopCurrent : TalkLoopInput;

    /// <summary>Settings flip of the speak-replies owner bit.</summary>
    public sealed record SetSpeakReplies(bool On) : TalkLoopInput;

    /// <summary>Close/dispose: end the loop with the given reason.</summary>
    public sealed record End(TalkEnd Reason) : TalkLoopInput;
}

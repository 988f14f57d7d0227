/*
 * Holds the talk loop's immutable state (status, speech and silence flags, failure counters, turn
 * count, optional notice) and a closed set of effect records naming the actions the loop can
 * request.
 */
namespace Taltedex.Core.Voice;

// ─── TalkLoopState ──────────────────────────────────────────

/// State of the talk loop.
public sealed record TalkLoopState(
    TalkStatus Status,
    bool HeardSpeech = false,
    bool SilenceHint = false,
    bool SpeakReplies = true,
    int ConsecutiveTranscribeFailures = 0,
    int ConsecutiveSpeechFailures = 0,
    int Turns = 0,
    TalkNotice? Notice = null
) {
    /// <summary>
    /// Shared starting state: Idle, no speech heard, replies spoken, all counters zero, no notice.
    /// </summary>
    public static readonly TalkLoopState Initial = new(TalkStatus.Idle);
}

// ─── TalkLoopEffect ─────────────────────────────────────────

public abstract record TalkLoopEffect {
    public sealed record StartCapture : TalkLoopEffect;
    public sealed record StopCapture : TalkLoopEffect;
    public sealed record FlushCapture : TalkLoopEffect;
    /// <summary>
    /// Record equality compares this array by reference, so two Transcribe effects with identical
    /// bytes are unequal.
    /// </summary>
    public sealed record Transcribe(byte[] Wav) : TalkLoopEffect;
    public sealed record SubmitTurn(string Text) : TalkLoopEffect;
    public sealed record Speak(string Text) : TalkLoopEffect;
    public sealed record StopSpeech : TalkLoopEffect;
    public sealed record StopTurn : TalkLoopEffect;
    public sealed record PlayChime : TalkLoopEffect;
    public sealed record Haptic(TalkHaptic Kind) : TalkLoopEffect;
    public sealed record RecordEnded(TalkEnd Reason) : TalkLoopEffect;
}

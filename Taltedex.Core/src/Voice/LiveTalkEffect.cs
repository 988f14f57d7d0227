namespace Taltedex.Core.Voice;

/// <summary>Effects a live-talk reducer command produces, which a talk VIEW executes — pure
/// data, portable, testable. The in-call counterpart of <see cref="TalkEffect"/> (press-to-talk):
/// it adds the realtime transport, the continuous mic, and the chimes. All transitions stay
/// in the reducer; this vocabulary is what it may ask of a platform.</summary>
public abstract record LiveTalkEffect
{
    /// <summary>Bring up the transport to the realtime model — one audio session with barge-in,
    /// which replaces the discrete record → POST → play loop for the whole call.</summary>
    public sealed record OpenTransport() : LiveTalkEffect;

    /// <summary>Tear the transport down.</summary>
    public sealed record CloseTransport() : LiveTalkEffect;

    /// <summary>Start sending the continuous mic on the open transport.</summary>
    public sealed record StartMic() : LiveTalkEffect;

    /// <summary>Stop sending the mic; the transport stays up.</summary>
    public sealed record StopMic() : LiveTalkEffect;

    /// <summary>Play a PCM chunk, queued after what is already playing.</summary>
    public sealed record PlayPcm(byte[] Pcm24k) : LiveTalkEffect;

    /// <summary>Stop the PCM player now and drop what is queued — a barge-in cut.</summary>
    public sealed record FlushAudio() : LiveTalkEffect;

    /// <summary>Cancel the in-flight reply on the realtime model.</summary>
    public sealed record CancelResponse() : LiveTalkEffect;

    /// <summary>Run this tool call and share the outcome — the realtime model asks.</summary>
    public sealed record RunDelegation(string CallId, string Prompt) : LiveTalkEffect;

    /// <summary>Hand a shared outcome back as the model's own tool result.</summary>
    public sealed record SendToolResult(string CallId, string Result) : LiveTalkEffect;

    /// <summary>The realtime path can't manage this call — drop back to the classic loop.</summary>
    public sealed record SwitchToClassic(string Reason) : LiveTalkEffect;

    /// <summary>Play the chime.</summary>
    public sealed record PlayChime() : LiveTalkEffect;

    /// <summary>A distinct impact per <see cref="TalkHaptic"/>.</summary>
    public sealed record Haptic(TalkHaptic Kind) : LiveTalkEffect;

    /// <summary>The call is over.</summary>
    public sealed record RecordEnded(TalkEnd Reason) : LiveTalkEffect;
}

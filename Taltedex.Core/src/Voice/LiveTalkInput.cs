namespace Taltedex.Core.Voice;

/// <summary>Events a host pumps into Taltedex.Core while a tablet is connected.</summary>
public abstract record LiveTalkInput
{
    /// <summary>Host opened the stream.</summary>
    public sealed record Connect : LiveTalkInput;

    /// <summary>Host reports its provider socket is up.</summary>
    public sealed record Connected : LiveTalkInput;

    /// <summary>Host reports the provider socket closed.</summary>
    public sealed record Disconnected(string Reason, bool Fatal = false) : LiveTalkInput;

    /// <summary>Host saw speech onset on the inbound mic. Feed to <c>AudioGate.OnSpeechStarted</c>.</summary>
    public sealed record UserSpeechStarted : LiveTalkInput;

    /// <summary>Host saw speech end on the inbound mic. Feed to <c>AudioGate.OnSpeechStopped</c>.</summary>
    public sealed record UserSpeechStopped : LiveTalkInput;

    /// <summary>
    /// IsFinal tells whether Text is the final transcript rather than a partial one. As a record,
    /// two transcripts with the same Text and IsFinal compare equal, so a repeated partial can be
    /// detected by equality.
    /// </summary>
    public sealed record UserTranscript(string Text, bool IsFinal) : LiveTalkInput;

    /// <summary>Outbound model audio, 24 kHz PCM bytes.</summary>
    public sealed record AssistantAudio(byte[] Pcm24k) : LiveTalkInput;

    /// <summary>
    /// Text is one fragment of the assistant reply, not the reply so far.
    /// </summary>
    public sealed record AssistantTextDelta(string Text) : LiveTalkInput;

    /// <summary>
    /// FullText carries the whole assistant reply, so a consumer need not depend on having joined
    /// every AssistantTextDelta.
    /// </summary>
    public sealed record AssistantDone(string FullText) : LiveTalkInput;

    /// <summary>The voice turn itself depends on a long job (e.g. editing a workup note).</summary>
    public sealed record DelegateRequest(string CallId, string Prompt) : LiveTalkInput;

    /// <summary>Result of a tool-job call. The host should speak <c>Result</c>.</summary>
    public sealed record DelegateFinished(string CallId, string Result) : LiveTalkInput;

    /// <summary>User tapped Mute. Stop sending mic frames until they tap again.</summary>
    public sealed record MuteToggle : LiveTalkInput;

    /// <summary>User tapped Interrupt.</summary>
    public sealed record Interrupt : LiveTalkInput;

    /// <summary>User tapped End.</summary>
    public sealed record End(TalkEnd Reason) : LiveTalkInput;
}

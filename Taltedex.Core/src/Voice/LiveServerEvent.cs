namespace Taltedex.Core.Voice;

// Provider-neutral events flowing from a live voice provider back to the app. Codecs
// translate provider wire frames into these.
public abstract record LiveServerEvent
{
    /// <summary>
    /// Each event derives from the outer abstract record, so consumers can pattern-match on the
    /// concrete type.
    /// </summary>
    public sealed record SessionReady : LiveServerEvent;

    public sealed record SpeechStarted : LiveServerEvent;   // user began speaking
    public sealed record SpeechStopped : LiveServerEvent;   // user finished speaking

    public sealed record UserTranscriptDelta(string Text) : LiveServerEvent;
    public sealed record UserTranscriptFinal(string Text) : LiveServerEvent;

    /// <summary>
    /// Record equality compares this array by reference, so two deltas carrying identical audio
    /// bytes are not equal.
    /// </summary>
    public sealed record AssistantAudioDelta(byte[] Pcm24k) : LiveServerEvent;
    public sealed record AssistantTextDelta(string Text) : LiveServerEvent;
    public sealed record AssistantDone(string FullText) : LiveServerEvent;

    public sealed record FunctionCall(string CallId, string Name, string ArgumentsJson) : LiveServerEvent;

    public sealed record Error(string Message, bool Fatal) : LiveServerEvent;
    public sealed record Closed(string Reason) : LiveServerEvent;  // socket closed (clean or otherwise)
}

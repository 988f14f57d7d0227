namespace Taltedex.Core.Voice;

/// <summary>
/// A finished, independently-playable speech clip.
/// <paramref name="Text"/> is purely diagnostic.
/// </summary>
public sealed record SpeechClip(byte[] Audio, string Mime, string? Text = null);

/// <summary>
/// A short-lived credential for a provider's own realtime/streaming endpoint.
/// </summary>
public sealed record VoiceLease(
    string Token,
    Uri Endpoint,
    string Model,
    string Voice,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Streamed TTS events. <see cref="Audio"/> carries a decoded chunk; terminal
/// signals are <see cref="Done"/> (clean close) and <see cref="Error"/>.
/// </summary>
public abstract record SpeakStreamEvent
{
    /// <summary>
    /// Each chunk carries its own Mime. Nothing here ties the chunks of one stream to a single
    /// format.
    /// </summary>
    public sealed record Audio(byte[] Data, string Mime) : SpeakStreamEvent;

    public sealed record Done : SpeakStreamEvent;

    /// <summary>
    /// The message is not scrubbed here.
    /// </summary>
    public sealed record Error(string Message) : SpeakStreamEvent;
}

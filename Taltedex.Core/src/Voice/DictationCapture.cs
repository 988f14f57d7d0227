namespace Taltedex.Core.Voice;

/// <summary>
/// One finished dictation capture: the recorded audio and what is known
/// about it.
/// </summary>
/// <param name="FilePath">Where the audio was recorded.</param>
/// <param name="Mime">The type to bring it in as.</param>
/// <param name="Seconds">How long it is.</param>
/// <param name="LiveWords">
/// The live transcript, when there is one. Optional: a capture with no
/// live transcript leaves it null.
/// </param>
public sealed record DictationTake(
    String FilePath,
    String Mime,
    Double Seconds,
    String? LiveWords = null);

/// Why a capture ended there.
public sealed class DictationCaptureException(DictationCaptureError error, string message) : Exception(message)
{
    /// <summary>
    /// The reason is kept apart from the message, so callers can branch on it without parsing text.
    /// </summary>
    public DictationCaptureError Error { get; } = error;
}

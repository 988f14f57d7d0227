namespace Taltedex.Core.Voice;

/// <summary>A voice failure in plain words, with whether retrying makes sense.</summary>
public sealed record VoiceFailure(VoiceFailureKind Kind, string Title, string Message, string? Detail = null, bool Retryable = true);

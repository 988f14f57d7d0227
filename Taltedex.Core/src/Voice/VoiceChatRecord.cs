namespace Taltedex.Core.Voice;

/// <summary>
/// What one chat session contributes to the conversation stream once it ends: which bot
/// and engine conducted it, when it ran, how many turns it took, why it ended, and an
/// optional <see cref="Summary"/>.
/// </summary>
public sealed record VoiceChatRecord(
    string ChatScope,
    string BotName,
    TalkEngine Engine,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    double DurationSeconds,
    int Turns,
    TalkEnd EndReason,
    string? Summary = null)
{
    /// <summary>The caption with how long the chat ran, so it reads at a glance.</summary>
    /// <remarks>
    /// A chat shorter than a second gets the caption without a duration.
    /// </remarks>
    public static string EndedCaption(double durationSeconds) =>
        durationSeconds >= 1
            ? $"Voice chat ended · {TalkClock.Total(durationSeconds)}"
            : "Voice chat ended";

    /// <summary>The caption these turns appear under — <see cref="EndedCaption"/> for this chat.</summary>
    public string Caption => EndedCaption(DurationSeconds);
}

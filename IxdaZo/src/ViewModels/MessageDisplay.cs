using Taltedex.Core.Transcripts;
using static Taltedex.Core.Transcripts.MessageRuns;

namespace IxdaZo.ViewModels;

/// <summary>
/// The display half of a message's transcript presentation: its day, runs and reply context.
/// <see cref="MessageItem.Update"/> may hand the item a replacement whenever the transcript is re-read, so
/// <see cref="MessageDisplay"/> compares by value — an equal replacement changes nothing.
/// </summary>
public sealed record MessageDisplay(
    string DayLabel,
    Run Run,
    ReplyContext Context,
    string RetryPrompt)
{
    /// <summary>
    /// Init-only, yet still part of record equality, so a replacement that differs only here counts
    /// as a change.
    /// </summary>
    public bool ShowsSender { get; init; }

    public bool ClockFromToolAbove { get; init; }

    public bool ShowTime => Run.ShowTime;
}

namespace Taltedex.Core.Transcripts;

/// Everything outside the reply that the tool-step rows need to phrase themselves: how they are
/// shown, the adaptive wording of a finished run, the durations measured as the stream arrived,
/// and the live-agent flags that keep a row pending.
public sealed record ReplyContext
{
    public ToolCallStyle Style { get; init; } = ToolCallStyle.Bottom;

    public bool HideSteps { get; init; }

    public bool ShowReasoning { get; init; } = true;

    /// <summary>
    /// Overrides HideSteps: a revealed reply shows its steps even when the preference hides them.
    /// </summary>
    public bool Revealed { get; init; }

    /// <summary>
    /// While set, the steps count as working, so they are never hidden and no text folds into
    /// progress notes.
    /// </summary>
    public bool Working { get; init; }

    /// The run is still going at the tail of the message while nothing streams.
    public bool RunningTail { get; init; }

    /// <summary>
    /// Counts like streaming for the one-line row, so its newest non-text part reads as a live
    /// step.
    /// </summary>
    public bool ExternalTail { get; init; }

    /// Seconds the whole turn took, measured while it streamed; null once reloaded. The finished
    /// one-line summary reads it, falling back to summing the steps.
    public double? TurnSeconds { get; init; }

    /// Seconds each reasoning part actually took, measured as the block streamed; absent once it is
    /// reloaded.
    public IReadOnlyDictionary<int, double>? ReasoningSeconds { get; init; }

    public string BotName { get; init; } = "Taltedex";

    public bool CanRetry { get; init; }
}

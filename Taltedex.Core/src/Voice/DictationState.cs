namespace Taltedex.Core.Voice;

/// <summary>
/// The whole state of one dictation's window as plain data, one object
/// per render, with the values the view reads derived from it.
/// </summary>
/// <param name="Phase">Where the dictation is.</param>
/// <param name="TargetScope">What this dictation is for: `null` dictates into the
/// open composer's own field, anything else a scope path (same vocabulary as
/// `MemoSession.DraftScope`).</param>
/// <param name="Seconds">Wall clock since the take started; what the clock shows.</param>
/// <param name="LimitSeconds">The take's ceiling.</param>
/// <param name="Level">Loudness now.</param>
/// <param name="Levels">The take's recent levels.</param>
/// <param name="LiveWords">The words that already hit the screen.</param>
/// <param name="StartingShown">Whether the starting note is currently in.</param>
public sealed record DictationState(
    DictationPhase Phase,
    string? TargetScope,
    double Seconds,
    double LimitSeconds,
    double Level,
    IReadOnlyList<double> Levels,
    LiveWordsText LiveWords,
    bool StartingShown)
{
    /// <summary>
    /// Starts with a 120-second ceiling, no target scope, no levels and no words.
    /// </summary>
    public static readonly DictationState Idle = new(DictationPhase.Idle, null, 0, 120, 0, [], LiveWordsText.Empty, false);

    /// <summary>
    /// Every phase other than Idle counts as active.
    /// </summary>
    public bool IsActive => Phase != DictationPhase.Idle;
    /// <summary>
    /// Clamped so an overrun shows zero: a limit of 120 with 125.3 seconds gives 0, not -5.3.
    /// </summary>
    public double SecondsLeft => Math.Max(0, LimitSeconds - Seconds);
    /// The warning countdown shows for the last ten seconds of recording.
    public bool IsWarningCountdown => Phase == DictationPhase.Recording && SecondsLeft <= 10;
    public string Clock => MemoPolicy.Length(Seconds);
    public string Spoken => LiveWords.Text;
}

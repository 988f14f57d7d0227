namespace Taltedex.Core.Voice;

/// <summary>
/// Decides when a talk-mode take is over, without breaking the way you actually talk.
/// <para>
/// The naive rule — N milliseconds of low energy ends the take — would send
/// "I need a stick… and I fell sick quietly today" half-finished at the comma-sized pause
/// between the clauses.
/// </para>
/// <para>
/// <b>Hysteresis.</b> Speech onset needs <see cref="SpeechThreshold"/> (or a margin above
/// the tracked noise floor), which sits well above <see cref="SilenceRatio"/> × that line
/// where speech is judged to have stopped. Between them the frame still counts as speech,
/// so only a pause that sinks all the way to the silence line counts towards
/// <see cref="SilenceEndMs"/>.
/// </para>
/// <para>
/// A take whose speech never reaches <see cref="MinSpeechMs"/> reports
/// <see cref="EndpointResult.TooShort"/> rather than <see cref="EndpointResult.Ended"/>,
/// and a take that runs to <see cref="MaxTakeMs"/> reports
/// <see cref="EndpointResult.TimedOut"/>.
/// </para>
/// <para>
/// Pure and clock-free — feed it a level and a delta, get back a verdict.
/// </para>
/// </summary>
public sealed class TakeEndpoint
{
    private double _speechMs;
    private double _silenceMs;
    private double _totalMs;
    private bool _heardSpeech;

    /// <summary>Whether speech has begun in the current take — the UI's voiced/listening flag.</summary>
    public bool HeardSpeech => _heardSpeech;

    /// <summary>
    /// The device's current noise floor estimate. Diagnostic only.
    /// </summary>
    public double NoiseFloor => _noiseFloor;

    /// <summary>Milliseconds judged to be speech so far this take.</summary>
    public double SpeechMs => _speechMs;

    /// <summary>Milliseconds of continuous below-silence-line low energy since speech ended.</summary>
    public double SilenceMs => _silenceMs;

    /// <summary>
    /// Speech must rise to this level (RMS, normalized 0..1) to count, or to a margin
    /// above the noise floor if that is higher.
    /// </summary>
    public double SpeechThreshold { get; set; } = 0.018;

    /// <summary>
    /// Speech is considered ended once level stays below the onset line × this ratio.
    /// The gap between the two is the hysteresis band.
    /// </summary>
    public double SilenceRatio { get; set; } = 0.6;

    /// <summary>
    /// A take shorter than this, in speech, is reported as too short rather than ended —
    /// a click or keyboard tap rather than a reply.
    /// </summary>
    public double MinSpeechMs { get; set; } = 220;

    /// <summary>The pause, in milliseconds, after which a take with speech is over.</summary>
    public double SilenceEndMs { get; set; } = 1100;

    /// <summary>Hard cap so one runaway recording cannot hold the talk session forever.</summary>
    public double MaxTakeMs { get; set; } = 60000;

    /// <summary>
    /// The starting floor of 0.004 × 2.8 = 0.0112 sits below the default 0.018 threshold, so the
    /// fixed threshold governs until the room proves noisier.
    /// </summary>
    private double _noiseFloor = 0.004;

    /// <summary>
    /// Feed one analyzed frame. <paramref name="dtMs"/> comes from the caller's clock.
    /// <para>A non-positive delta (the first frame, or a coarse clock) reports the current state without
    /// advancing any timer — otherwise a zero-length frame could end a take instantly.</para>
    /// </summary>
    public EndpointResult Feed(double rms, double dtMs)
    {
        if (dtMs <= 0)
            return _heardSpeech ? EndpointResult.Speaking : EndpointResult.Listening;

        // Onset is the higher of the threshold and 2.8× the floor. A floor of 0.01 lifts it to
        // 0.028, and the silence line then sits at 0.028 × 0.6 = 0.0168.
        var onsetLine = Math.Max(SpeechThreshold, _noiseFloor * 2.8);
        var silenceLine = onsetLine * SilenceRatio;

        if (!_heardSpeech)
        {
            if (rms >= onsetLine)
            {
                _heardSpeech = true;
                // The triggering frame counts as the first speech. Time spent listening before
                // onset never counts toward MaxTakeMs.
                _speechMs = dtMs;
                _silenceMs = 0;
                _totalMs = dtMs;
                return EndpointResult.Speaking;
            }

            // Track the room so a fan or hum raises the bar rather than counting as speech.
            // Only frames below the onset line update it, and each is capped at the threshold,
            // so a user who speaks from the start cannot drag the floor up onto their own voice.
            _noiseFloor = _noiseFloor * 0.96 + Math.Min(rms, SpeechThreshold) * 0.04;
            return EndpointResult.Listening;
        }

        _totalMs += dtMs;

        // Frames in the band between the silence line and the onset line still add speech time.
        // Any frame at or above the silence line clears the pause, so only a continuous quiet run
        // reaches SilenceEndMs.
        if (rms >= silenceLine)
        {
            _speechMs += dtMs;
            _silenceMs = 0;
        }
        else
        {
            _silenceMs += dtMs;
        }

        // This is checked before the pause, so a frame that hits both limits at once reports
        // TimedOut.
        if (_totalMs >= MaxTakeMs)
            return EndpointResult.TimedOut;

        // A too-short take keeps reporting Speaking until the full pause has elapsed.
        if (_silenceMs >= SilenceEndMs)
            return _speechMs >= MinSpeechMs ? EndpointResult.Ended : EndpointResult.TooShort;

        return EndpointResult.Speaking;
    }

    /// <summary>Start a fresh take. The noise floor is kept — the room doesn't change between takes.</summary>
    public void Reset()
    {
        // _noiseFloor is only updated while no speech has been heard, so it stays frozen during a
        // take and survives this reset.
        _speechMs = 0;
        _silenceMs = 0;
        _totalMs = 0;
        _heardSpeech = false;
    }
}

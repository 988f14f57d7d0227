using System;

namespace Taltedex.Core.Voice;

/// <summary>
/// Pure, time-injected tracker for silent-listening timeouts.
/// Fires Hint at 30 s and Pause at 120 s of continuous silent listening.
/// </summary>
public sealed class SilenceClock
{
    private double _silentSeconds;
    private bool _hinted;
    private bool _paused;

    public double SilentSeconds => _silentSeconds;

    /// <summary>Advance the clock. Returns the signal (if any) for this tick.</summary>
    public SilenceSignal Advance(double dtSeconds, bool isSilentListening)
    {
        // Any non-silent tick clears the count and both flags, so the thresholds measure only
        // continuous silence.
        if (!isSilentListening)
        {
            Reset();
            return SilenceSignal.None;
        }

        // Negative deltas are clamped to zero, so the count never decreases.
        _silentSeconds += Math.Max(0d, dtSeconds);

        // This is checked before Hint, so a single tick going from 0 to 125 s returns Pause. Hint
        // then comes on the next silent tick.
        if (!_paused && _silentSeconds >= 120.0)
        {
            _paused = true;
            return SilenceSignal.Pause;
        }

        if (!_hinted && _silentSeconds >= 30.0)
        {
            _hinted = true;
            return SilenceSignal.Hint;
        }

        return SilenceSignal.None;
    }

    public void Reset()
    {
        _silentSeconds = 0;
        _hinted = false;
        _paused = false;
    }
}

namespace Taltedex.Core.Voice;

/// <summary>
/// Decides whether a sustained loudness during playback is the user talking over Taltedex,
/// or a cough/echo that should leave the reply alone.
/// <para>
/// Needs <see cref="RequiredMs"/> above <see cref="Threshold"/>; quieter frames wear the
/// accumulated time down faster than it builds, so one loud frame then silence never
/// trips it and brief noises are ignored. Pure and clock-free.
/// </para>
/// <para>
/// The threshold is higher than <see cref="TakeEndpoint"/>'s onset threshold because what
/// reaches the mic while Taltedex is talking includes his own voice.
/// </para>
/// </summary>
public sealed class BargeMonitor
{
    /// <summary>RMS the room must exceed to count as the user speaking over Taltedex.</summary>
    public double Threshold { get; set; } = 0.055;

    /// <summary>How long that level must be sustained before it counts as intent.</summary>
    public double RequiredMs { get; set; } = 280;

    private double _aboveMs;

    /// <summary>
    /// Feed one analyzed frame while Taltedex is playing. Returns true on the frame where the
    /// sustained time reaches <see cref="RequiredMs"/>, then starts counting again.
    /// </summary>
    public bool Feed(double rms, double dtMs)
    {
        // A non-positive delta changes nothing and never fires.
        if (dtMs <= 0)
            return false;

        if (rms >= Threshold)
        {
            _aboveMs += dtMs;
            if (_aboveMs >= RequiredMs)
            {
                // The count restarts after firing, so sustained loudness fires again after a
                // further RequiredMs.
                _aboveMs = 0;
                return true;
            }
        }
        else
        {
            // Quiet frames drain time 1.5× faster than loud ones build it. For example, 200 ms
            // above then 100 ms below leaves 200 − 150 = 50 ms, never less than 0.
            _aboveMs = Math.Max(0, _aboveMs - dtMs * 1.5);
        }

        return false;
    }

    public void Reset() => _aboveMs = 0;
}

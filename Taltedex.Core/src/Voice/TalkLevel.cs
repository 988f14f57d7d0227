namespace Taltedex.Core.Voice;

/// <summary>
/// Loudness analysis for one mic frame, shared by the level meter and the endpointer.
/// <para>
/// The purpose is the meter's one property: silence reads as silence. Levels are mapped
/// on a dBFS scale from <see cref="MinDb"/> (empty) to 0 dB (full), so everything at or
/// below <see cref="MinDb"/> reads empty and a noise floor can never keep the meter alive.
/// </para>
/// </summary>
public static class TalkLevel
{
    /// <summary>Quietest level the meter represents; anything at or below it reads empty.</summary>
    public const double MinDb = -50;

    /// <summary>At or below this RMS there is no signal at all; reads as -160 dBFS.</summary>
    public const double FloorRms = 1e-6;

    /// <summary>Root mean square of a float frame, in [0, 1].</summary>
    public static double Rms(ReadOnlySpan<float> samples)
    {
        // An empty frame returns 0 rather than dividing by zero, which Db then reads as -160.
        if (samples.IsEmpty)
            return 0;

        double sum = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            var s = (double)samples[i];
            sum += s * s;
        }
        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>Root mean square of a PCM16 frame, in [0, 1].</summary>
    public static double Rms(ReadOnlySpan<short> samples)
    {
        if (samples.IsEmpty)
            return 0;

        double sum = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            // Dividing by 32768 maps -32768 to exactly -1, which keeps the result within [0, 1].
            var s = samples[i] / 32768.0;
            sum += s * s;
        }
        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>RMS as dBFS. <see cref="FloorRms"/> and below read as -160 (digital silence).</summary>
    public static double Db(double rms) =>
        rms <= FloorRms ? -160 : 20 * Math.Log10(rms);

    /// <summary>RMS as a [0, 1] meter reading on the <see cref="MinDb"/>..0 dB scale.</summary>
    public static double Level(double rms) => LevelFromDb(Db(rms));

    /// <summary>
    /// With MinDb -50, -25 dB reads 0.5 and 0 dB reads 1; anything below -50 dB clamps to 0. For
    /// example, RMS 0.1 gives -20 dB, which reads 0.6.
    /// </summary>
    public static double LevelFromDb(double db) => Math.Clamp((db - MinDb) / -MinDb, 0, 1);
}

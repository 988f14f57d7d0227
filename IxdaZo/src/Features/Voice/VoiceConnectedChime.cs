using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaZo.Features.Voice;

/// <summary>
/// 24 kHz PCM16 mono "precision bell" — a brief two-note chime (C5 → E5) fired the moment a
/// live backend reports the voice session open, confirming to the user their Taltedex voice
/// chat is ready before they speak.
///
/// <para>Synthesis is pre-computed from a simple sine synth with an exponential-decay envelope:
/// no audio library required.</para>
///
/// <para>The buffer is played through <see cref="WinMmWaveOutPlayer"/>.</para>
/// </summary>
public static class VoiceConnectedChime
{
    /// <summary>
    /// Synthesized once, on the first Play; the default Lazy mode also covers concurrent first
    /// calls.
    /// </summary>
    private static readonly System.Lazy<byte[]> ChimePcm =
        new(SynthesizePcm);

    /// <summary>Sample rate the chime is synthesized at.</summary>
    public const int SampleRate = 24_000;

    /// <summary>
    /// Synthesize the two-note bell. Pure + deterministic; <see cref="Play"/> plays the
    /// cached result of this method.
    /// </summary>
    public static byte[] SynthesizePcm()
    {
        // Note 1 — C5 (523.25 Hz), 0-180 ms.  Note 2 — E5 (659.25 Hz), from 95 ms.
        // The overlap is intentional: it smooths the boundary between the two notes
        // (proper bell-tone harmonic content rather than a hard cut between tones).
        const double f1 = 523.25;     // C5
        const double f2 = 659.25;     // E5
        const double a1Start = 0.000; // seconds
        const double a1End   = 0.180;
        const double a2Start = 0.095; // seconds — overlaps note 1's release for a smooth bell
        const double a2End   = 0.260;
        // (0.260 + 0.020) × 24 000 = 6 720 samples, which is 280 ms and 13 440 bytes.
        int totalSamples = (int)((a2End + 0.020) * SampleRate); // 20 ms silent tail

        var samples = new short[totalSamples];
        for (int i = 0; i < totalSamples; i++)
        {
            double t = i / (double)SampleRate;
            double sample = 0.0;

            // Note 1 is cut at 180 ms; by then exp(−18 × 0.18) ≈ 0.04 of its peak remains.
            if (t < a1End)
            {
                // Note 1 — fast 8 ms attack, then exponential decay (tau ≈ 55 ms).
                double atk1 = Math.Min(1.0, t / 0.008);
                double dec1 = Math.Exp(-t * 18.0);
                // Each note adds its second harmonic at about a fifth of the fundamental's
                // amplitude.
                double s1 = Math.Sin(2 * Math.PI * f1 * t) + 0.22 * Math.Sin(2 * Math.PI * f1 * 2 * t);
                sample += s1 * atk1 * dec1;
            }
            if (t >= a2Start)
            {
                // Note 2's time starts at its own onset, so its sine and envelope begin from zero.
                double tb = t - a2Start;
                double atk2 = Math.Min(1.0, tb / 0.008);
                // exp(−14t) gives a tau of about 71 ms, against about 55 ms for note 1.
                double dec2 = Math.Exp(-tb * 14.0); // a touch longer tail on the second note
                double s2 = Math.Sin(2 * Math.PI * f2 * tb) + 0.20 * Math.Sin(2 * Math.PI * f2 * 2 * tb);
                sample += s2 * atk2 * dec2;
            }

            // Headroom-conservative master gain so the two notes never clip when they overlap.
            double master = Math.Clamp(sample * 0.18, -0.95, 0.95);
            // After the ±0.95 clamp, samples stay within ±31 129.
            samples[i] = (short)Math.Round(master * 32767.0);
        }

        var bytes = new byte[samples.Length * sizeof(short)];
        // BlockCopy keeps the machine byte order, which is little-endian on Windows, as PCM16
        // expects.
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Play the synthesized chime through the default WinMM waveOut device.
    /// Runs on a background Task so it never blocks the caller.
    /// </summary>
    public static void Play()
    {
        // Fire-and-forget: each call opens its own player, and calls are not serialized.
        _ = Task.Run(() =>
        {
            try
            {
                using var player = new WinMmWaveOutPlayer(SampleRate, channels: 1);
                // The buffer lasts 280 ms, and the sleep below waits 320 ms.
                player.Write(ChimePcm.Value);
                // Allow the device to finish draining the wave buffer before we tear
                // down the player. Without a tiny tail sleep the wave output closes
                // mid-buffer and the trailing notes get clipped.
                Thread.Sleep(320);
            }
            catch (Exception ex)
            {
                // The chime is an entirely cosmetic "ready" signal — never let a device
                // hiccup escalate to a voice-flow failure. Log so we can see the cause.
                Services.AppLog.Note("voice", $"chime skipped: {ex.GetType().Name}");
            }
        });
    }
}

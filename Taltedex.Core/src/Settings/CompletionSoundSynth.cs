/*
 * Renders numbered chime presets into 16-bit mono WAV bytes. Wav(int) picks the voices: id 1 uses
 * the private CueVoices arrangement, and any other id goes through Find, which falls back to the
 * first preset. It renders them into a dry double buffer, applies Master's gain and low-pass, adds
 * the Mixed room, and then peak-limits the result and packs it behind a RIFF header. Add turns
 * each voice record into frequency and gain functions of time and passes them to Oscillate or
 * FilteredNoise. Both add into one shared buffer, so overlapping voices simply sum. Noise comes
 * from one SplitMix generator seeded from the preset id, so every render of a preset is identical.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Taltedex.Core.Settings
{
    /// <summary>
    /// Synthesizes the notification chime catalog (14 presets) into
    /// 44.1 kHz mono samples.  The design intent for every preset is a consistent,
    /// suspenseful-but-understated arrival signal: an ease-in or gentle delay-in
    /// attack, a soft peak, and an unhurried decay — never a percussive hit,
    /// never an alarm.  Voices are plain oscillators and band-pass-filtered
    /// noise sources, summed and passed through the master filter and room.
    /// </summary>
    public static class CompletionSoundSynth
    {
        /// <summary>
        /// Master's precomputed w0 and the hard-coded 44100 and 88200 in the WAV header both assume
        /// this rate, so all three must change together.
        /// </summary>
        public const double SampleRate = 44100.0;

        /// <summary>
        /// Selects the periodic shape Shape evaluates from a phase counted in cycles.
        /// </summary>
        public enum Wave
        {
            Sine,
            Square,
            Triangle
        }

        /// <summary>
        /// Rendered with its attack ending at its hold point, so it rises exponentially over Attack
        /// and then decays straight to the floor at Start + Dur.
        /// </summary>
        public sealed record Tone(double Freq, double Start = 0, double Dur = 0, double Gain = 0.5, double Attack = 0.006, Wave Shape = Wave.Sine) : Voice;
        /// <summary>
        /// Always rendered as a triangle wave that glides exponentially from From to To over Glide
        /// seconds and then stays at To until Start + Decay.
        /// </summary>
        public sealed record Pluck(double From, double To, double Start = 0, double Gain = 0, double Decay = 0, double Glide = 0.16, double Attack = 0.004) : Voice;

        /// <param name="Detune">Fixed offset in cents (0.0 = no detune).</param>
        /// <param name="FreqTo">
        /// When set, glides exponentially to this frequency over the attack and
        /// the first 60% of the hold, and then holds there to the end.
        /// </param>
        /// <param name="Hold">
        /// Sustain at Gain after the attack; the note is flat until decay
        /// begins.  Defaults to 0.08.
        /// </param>
        public sealed record Bloom(double Freq, double Start = 0, double Gain = 0, double Attack = 0, double Hold = 0.08, double Decay = 0, double Detune = 0, double? FreqTo = null, Wave Shape = Wave.Sine) : Voice;
        /// <summary>
        /// Noise through a fixed-centre band-pass, with a fixed 18 ms attack; a larger Q gives a
        /// narrower band.
        /// </summary>
        public sealed record Air(double Freq, double Start = 0, double Gain = 0, double Decay = 0, double Q = 1.2) : Voice;   // band-pass noise
        /// <summary>
        /// The band-pass centre slides exponentially from From to To across the whole Decay, behind
        /// a fixed 30 ms attack.
        /// </summary>
        public sealed record Whoosh(double From, double To, double Start = 0, double Gain = 0, double Decay = 0, double Q = 0.8) : Voice;  // swept band-pass noise
        /// <summary>
        /// The pitch glide finishes 20 ms before Start + Decay, so the last 20 ms of the decay sit
        /// on To.
        /// </summary>
        public sealed record Sweep(double From, double To, double Start = 0, double Gain = 0, double Decay = 0, double Attack = 0.003, Wave Shape = Wave.Triangle) : Voice;

        /// <summary>
        /// Empty base type; End and Add recognise the six records above by pattern matching, and
        /// any other subtype ends at 0 and renders nothing.
        /// </summary>
        public abstract record Voice;

        /// <summary>
        /// Id is what Find and Wav match on; Voices are summed in list order.
        /// </summary>
        public sealed record Preset(int Id, string Name, IReadOnlyList<Voice> Voices);

        /// <summary>
        /// Same fields as a Tone, but rendered only by CueDry as sines in a fixed one-second
        /// buffer.
        /// </summary>
        private sealed record CueVoice(double Freq, double Start, double Dur, double Peak, double Attack);

        /// <summary>
        /// Played by Wav(1) in place of preset 1's Tones, with each voice starting 10 ms later.
        /// </summary>
        private static readonly CueVoice[] CueVoices =
        {
            new CueVoice(E4, 0.010, 0.22, 0.05, 0.03), new CueVoice(C4, 0.090, 0.52, 0.070, 0.08), new CueVoice(C3, 0.090, 0.46, 0.020, 0.10)
        };

        /// <summary>
        /// Note frequencies in hertz, shared by the cue voices and the preset table.
        /// </summary>
        const double A2 = 110;
        const double A3 = 220;
        const double A4 = 440;
        const double A5 = 880;
        const double B5 = 987.77;
        const double C3 = 130.81;
        const double C4 = 261.63;
        const double E4 = 329.63;
        const double E5 = 659.25;
        const double E6 = 1318.51;
        const double G4 = 392.00;
        const double G5 = 783.99;
        const double C5 = 523.25;
        const double C6 = 1046.50;

        /// <summary>
        /// Arguments are positional, so they follow each record's declaration order; for example,
        /// Bloom(C5, 0.040, 0.028, 0.08, 0.04, 0.62) means start 0.04 s, gain 0.028, attack 0.08 s,
        /// hold 0.04 s and decay 0.62 s.
        /// </summary>
        public static readonly IReadOnlyList<Preset> Presets = new[]
        {
            new Preset(1, "Two-Note Comfort", new Voice[]
            {
                new Tone(E4, 0.000, 0.22, 0.05, 0.03), new Tone(C4, 0.080, 0.52, 0.070, 0.08), new Tone(C3, 0.080, 0.46, 0.020, 0.10)
            }),
            new Preset(2, "Glass Ping", new Voice[]
            {
                new Tone(C6, 0.000, 0.55, 0.032, 0.002), new Tone(E5, 0.010, 0.42, 0.018, 0.004), new Air(3200, 0, 0.004, 0.10, 1.4)
            }),
            new Preset(3, "Soft Marimba", new Voice[]
            {
                new Pluck(E5, G5, 0, 0.03, 0.14, 0.08, 0.004),
                new Bloom(C5, 0.040, 0.028, 0.08, 0.04, 0.62), new Bloom(G4, 0.060, 0.014, 0.12, 0.06, 0.55)
            }),
            new Preset(4, "Tri-Tone Message", new Voice[]
            {
                new Tone(C6, 0, 0.14, 0.045, 0.004), new Tone(A5, 0.100, 0.16, 0.040, 0.004), new Tone(G5, 0.200, 0.22, 0.035, 0.006)
            }),
            new Preset(5, "Airy Whoosh", new Voice[]
            {
                new Whoosh(4200, 900, 0, 0.022, 0.28, 0.7), new Tone(A5, 0.120, 0.35, 0.020, 0.020)
            }),
            new Preset(6, "Discovery Cluster", new Voice[]
            {
                new Bloom(A3, 0.000, 0.012, 0.38, 0.12, 1.05, -14),
                new Bloom(A3, 0.030, 0.012, 0.38, 0.12, 1.05, -5),
                new Bloom(A3, 0.060, 0.012, 0.38, 0.12, 1.05, 0),
                new Bloom(A3, 0.090, 0.012, 0.38, 0.12, 1.05, 7),
                new Bloom(A3, 0.120, 0.012, 0.38, 0.12, 1.05, 12),
                new Bloom(E4, 0.100, 0.008, 0.45, 0.08, 0.9, 3)
            }),
            new Preset(7, "Systems Online", new Voice[]
            {
                new Tone(C5, 0, 0.16, 0.040, 0.006), new Tone(G5, 0.090, 0.28, 0.042, 0.008), new Tone(C4, 0.090, 0.24, 0.012, 0.010)
            }),
            new Preset(8, "Retro Terminal", new Voice[]
            {
                new Tone(B5, 0, 0.12, 0.038, 0.002, Wave.Square),
                new Tone(E5, 0.140, 0.10, 0.028, 0.002, Wave.Square)
            }),
            new Preset(9, "Modem Chirp", new Voice[]
            {
                new Sweep(320, 2200, 0, 0.024, 0.16, 0.003, Wave.Triangle),
                new Sweep(480, 1400, 0.100, 0.014, 0.12, 0.003, Wave.Sine)
            }),
            new Preset(10, "Wind Chimes", new Voice[]
            {
                new Tone(G5, 0.000, 0.72, 0.028, 0.003),
                new Tone(C6, 0.130, 0.72, 0.025, 0.003),
                new Tone(E5, 0.260, 0.72, 0.022, 0.003),
                new Tone(A5, 0.390, 0.72, 0.019, 0.003)
            }),
            new Preset(11, "Singing Bowl", new Voice[]
            {
                new Bloom(A3, 0.000, 0.022, 0.58, 0.16, 1.35),
                new Bloom(E4, 0.080, 0.010, 0.62, 0.12, 1.20, 4),
                new Bloom(A4, 0.140, 0.006, 0.68, 0.08, 1.05, -3)
            }),
            new Preset(12, "Harp Lift", new Voice[]
            {
                new Tone(C5, 0.000, 0.38, 0.034, 0.012), new Tone(E5, 0.075, 0.38, 0.030, 0.012),
                new Tone(G5, 0.150, 0.38, 0.026, 0.012), new Tone(C6, 0.225, 0.38, 0.022, 0.012),
                new Bloom(C4, 0.200, 0.010, 0.18, 0.06, 0.70)
            }),
            new Preset(13, "Sonar Ping", new Voice[]
            {
                new Tone(A2, 0, 0.95, 0.036, 0.008), new Tone(A3, 0.420, 0.55, 0.014, 0.010),
                new Air(600, 0, 0.005, 0.20, 0.5)
            }),
            new Preset(14, "Music Box", new Voice[]
            {
                new Pluck(E6, E6 * 0.998, 0.000, 0.020, 0.20, 0.06, 0.004),
                new Pluck(C6, C6 * 0.998, 0.090, 0.018, 0.20, 0.06, 0.004),
                new Pluck(G5, G5 * 0.998, 0.180, 0.016, 0.20, 0.06, 0.004),
                new Pluck(E5, E5 * 0.998, 0.270, 0.014, 0.20, 0.06, 0.004)
            })
        };

        /// <summary>
        /// An unknown id quietly yields the first preset rather than null, so callers always get
        /// something to render.
        /// </summary>
        public static Preset Find(int id) => Presets.FirstOrDefault(p => p.Id == id) ?? Presets[0];

        // Room: four feedback combs (feedback 0.72) averaged into a wet bus, then
        // two all-pass stages (gain 0.5); the wet bus is mixed at 0.34 under the
        // dry signal at 0.88.
        public static float[] Mixed(float[] dry)
        {
            // Multiplying by SampleRate and then dividing by it leaves the value unchanged apart
            // from truncation, so the comb delays are the listed sample counts, about 25 to 31 ms
            // at 44.1 kHz.
            static int Ms(double m) => (int)(m * SampleRate / SampleRate);

            // The four combs have different delay lengths, so their echoes do not line up.
            var combs = new[] { 1116, 1188, 1277, 1356 }.Select(d => Ms(d)).ToArray();
            var wet = new float[dry.Length];
            foreach (var length in combs)
            {
                var line = new float[length];
                var index = 0;
                for (var i = 0; i < dry.Length; i++)
                {
                    // The slot being read holds the value written length samples earlier, which
                    // makes the ring buffer a fixed delay.
                    var delayed = line[index];
                    line[index] = dry[i] + delayed * 0.72f;
                    index = (index + 1) % length;
                    // Dividing by the comb count turns the sum of the four comb outputs into their
                    // average.
                    wet[i] += delayed / combs.Length;
                }
            }

            // Each all-pass stage overwrites wet in place, so the second stage filters the output
            // of the first.
            foreach (var length in new[] { 556, 441 })
            {
                var line = new float[length];
                var index = 0;
                for (var i = 0; i < wet.Length; i++)
                {
                    var delayed = line[index];
                    // Uses the delayed value read before the slot is overwritten on the next line;
                    // swapping these two lines would change the filter.
                    var output = -wet[i] + delayed;
                    line[index] = wet[i] + delayed * 0.5f;
                    index = (index + 1) % length;
                    wet[i] = output;
                }
            }

            var mixed = new float[dry.Length];
            // The dry signal is not cut when the wet signal is added, so the sum can go above 1;
            // Wav(float[]) scales it back afterwards.
            for (var i = 0; i < dry.Length; i++) mixed[i] = dry[i] * 0.88f + wet[i] * 0.34f;
            return mixed;
        }

        public static byte[] Wav(int id)
        {
            // Id 1 skips the preset table and renders the cue arrangement through CueDry.
            var samples = id == 1 ? CueDry() : Dry(Find(id));
            return Wav(Mixed(Master(samples)));
        }

        public static byte[] Wav(float[] samples)
        {
            // An empty input gives peak 0 and scale 1, producing a header-only 44-byte file.
            var peak = samples.Length == 0 ? 0f : samples.Max(s => Math.Abs(s));
            // Samples are scaled only when the peak exceeds 0.98; for example, a peak of 1.4 is
            // scaled by 0.7, while quieter audio is left as it is.
            var scale = peak > 0.98f ? 0.98f / peak : 1f;
            using var stream = new MemoryStream(44 + samples.Length * 2);
            using var writer = new BinaryWriter(stream, Encoding.ASCII);
            var dataBytes = samples.Length * 2;
            writer.Write("RIFF"u8);
            // The RIFF size counts everything after this field: the remaining 36 header bytes plus
            // the sample data.
            writer.Write((uint)(36 + dataBytes));
            writer.Write("WAVE"u8);
            writer.Write("fmt "u8);
            writer.Write(16u);
            // PCM format code 1, then one channel.
            writer.Write((ushort)1);
            writer.Write((ushort)1);
            writer.Write(44100u);
            // Byte rate is 44100 samples × 2 bytes, and block align is 2 bytes per mono 16-bit
            // frame.
            writer.Write(88200u);
            writer.Write((ushort)2);
            writer.Write((ushort)16);
            writer.Write("data"u8);
            writer.Write((uint)dataBytes);
            foreach (var sample in samples)
                writer.Write((short)(Math.Clamp(sample * scale, -1f, 1f) * 32767f));
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>The cue's historical arrangement: one second of enveloped sines.</summary>
        static double[] CueDry()
        {
            // Always exactly one second of samples, whatever the voice timings.
            var count = (int)SampleRate;
            var buffer = new double[count];
            foreach (var voice in CueVoices)
            {
                var start = voice.Start;
                var attackEnd = start + voice.Attack;
                var end = start + voice.Dur;
                // The 0.0002 floor keeps the peak above the 0.0001 ramp endpoints, so the
                // exponential ramp stays defined.
                var peak = Math.Max(voice.Peak, 0.0002);
                for (var i = 0; i < count; i++)
                {
                    var x = i / SampleRate;
                    double env;
                    // Each voice rises exponentially to its peak, decays exponentially to 0.0001
                    // by its end, holds that floor for 20 ms, and is silent after that; for
                    // example, the C4 voice peaks at 0.07 at 0.17 s and reaches 0.0001 at 0.61 s.
                    if (x < start || x > end + 0.020) env = 0;
                    else if (x <= attackEnd) env = Ramp(0.0001, peak, start, attackEnd, x);
                    else if (x <= end) env = Ramp(peak, 0.0001, attackEnd, end, x);
                    else env = 0.0001;
                    // Phase is measured from the voice's own start, so each sine begins at zero.
                    if (env > 0) buffer[i] += Math.Sin(2 * Math.PI * voice.Freq * (x - voice.Start)) * env;
                }
            }

            return buffer;
        }

        public static double[] Dry(Preset preset)
        {
            // The buffer runs 0.30 s past the latest voice end, with a cap of 2.6 s; for Singing
            // Bowl, the A3 bloom ends at 0 + 0.58 + 0.16 + 1.35 = 2.09 s, giving 2.39 s. A preset
            // with no voices gets 1 s of silence.
            var tail = preset.Voices.Count > 0 ? Math.Min(2.6, preset.Voices.Max(End) + 0.30) : 1.0;
            var count = (int)(SampleRate * tail);
            var buffer = new double[count];
            // Seeding from the id makes noise differ between presets but repeat exactly for the
            // same preset.
            var noise = new SplitMix((ulong)preset.Id * 0x9E3779B97F4A7C15);
            // The generator is passed by ref, so each noise voice continues the stream instead of
            // replaying the first voice's noise.
            foreach (var voice in preset.Voices) Add(voice, buffer, ref noise);
            return buffer;
        }

        /// <summary>
        /// Gives the time a voice's decay reaches the floor; the renderers continue 20 ms past it,
        /// which the 0.30 s tail in Dry covers.
        /// </summary>
        private static double End(Voice voice)
        {
            return voice switch
            {
                Tone t => t.Start + t.Dur,
                Pluck p => p.Start + p.Decay,
                Bloom b => b.Start + b.Attack + b.Hold + b.Decay,
                Air a => a.Start + a.Decay,
                Whoosh w => w.Start + w.Decay,
                Sweep sw => sw.Start + sw.Decay,
                _ => 0
            };
        }

        private static void Add(Voice voice, double[] out_, ref SplitMix noise)
        {
            switch (voice)
            {
                case Tone t:
                    Oscillate(out_, t.Start, t.Start + t.Dur, _ => t.Freq, t.Shape,
                        x => Envelope(x, t.Start, t.Attack, t.Start + t.Attack, t.Start + t.Dur, t.Gain));
                    break;
                case Pluck p:
                    Oscillate(out_, p.Start, p.Start + p.Decay, x => x >= p.Start + p.Glide ? p.To : Ramp(p.From, p.To, p.Start, p.Start + p.Glide, Math.Max(x, p.Start)), Wave.Triangle,
                        x => Envelope(x, p.Start, p.Attack, p.Start + p.Attack, p.Start + p.Decay, p.Gain));
                    break;
                case Bloom b:
                {
                    // Cents become a ratio through 2^(cents/1200); for example, −14 cents on 220
                    // Hz gives about 218.23 Hz.
                    var baseF = b.Freq * Math.Pow(2, b.Detune / 1200.0);
                    var target = (b.FreqTo ?? b.Freq) * Math.Pow(2, b.Detune / 1200.0);
                    var glideEnd = b.Start + b.Attack + b.Hold * 0.6;
                    var end = b.Start + b.Attack + b.Hold + b.Decay;
                    // None of the shown presets set FreqTo, so every current Bloom stays at its
                    // detuned base frequency.
                    double Freq(double x) => b.FreqTo == null ? baseF : x >= glideEnd ? target : Ramp(baseF, target, b.Start, glideEnd, Math.Max(x, b.Start));
                    Oscillate(out_, b.Start, end, Freq, b.Shape,
                        x => Envelope(x, b.Start, b.Attack, b.Start + b.Attack + b.Hold, end, b.Gain));
                    break;
                }
                case Air a:
                    FilteredNoise(out_, a.Start, a.Start + a.Decay, _ => a.Freq, a.Q, ref noise,
                        x => Envelope(x, a.Start, 0.018, a.Start + 0.018, a.Start + a.Decay, a.Gain));
                    break;
                case Whoosh w:
                    FilteredNoise(out_, w.Start, w.Start + w.Decay,
                        x => Ramp(w.From, w.To, w.Start, w.Start + w.Decay, Math.Min(Math.Max(x, w.Start), w.Start + w.Decay)),
                        w.Q, ref noise,
                        x => Envelope(x, w.Start, 0.030, w.Start + 0.030, w.Start + w.Decay, w.Gain));
                    break;
                case Sweep s:
                {
                    // The glide target is reached 20 ms early; for example, Modem Chirp's first
                    // sweep goes 320 to 2200 Hz over 0.14 s of its 0.16 s decay.
                    var sweepEnd = s.Start + s.Decay - 0.020;
                    Oscillate(out_, s.Start, s.Start + s.Decay, x => x >= sweepEnd ? s.To : Ramp(s.From, s.To, s.Start, sweepEnd, Math.Max(x, s.Start)), s.Shape,
                        x => Envelope(x, s.Start, s.Attack, s.Start + s.Attack, s.Start + s.Decay, s.Gain));
                    break;
                }
            }
        }

        /// <summary>
        /// Exponential interpolation: the result is v0 at t0, v1 at t1, and the geometric path in
        /// between. For example, Ramp(0.0001, 0.05, 0, 0.03, 0.015) ≈ 0.00224. Callers pass
        /// positive v0 and v1 and distinct t0 and t1.
        /// </summary>
        public static double Ramp(double v0, double v1, double t0, double t1, double t)
            => v0 * Math.Pow(v1 / v0, (t - t0) / (t1 - t0));

        public static double Envelope(double t, double start, double attack, double holdEnd, double end, double peak)
        {
            // Flooring the peak at 0.0002 keeps the attack ramp rising and the decay ramp falling,
            // since both are anchored at 0.0001.
            var value = Math.Max(peak, 0.0002);
            if (t < start || t > end + 0.020) return 0;
            if (t <= start + attack) return Ramp(0.0001, value, start, start + attack, t);
            if (t <= holdEnd) return value;
            if (t <= end) return Ramp(value, 0.0001, holdEnd, end, t);
            // The 20 ms after end sits at the 0.0001 floor instead of jumping straight to zero.
            return 0.0001;
        }

        public static double Shape(Wave wave, double phase)
        {
            // Only the fractional part of the phase matters, so the accumulated cycle count can
            // grow without bound.
            var fraction = phase - Math.Floor(phase);
            return wave switch
            {
                Wave.Square => fraction < 0.5 ? 1 : -1,
                Wave.Triangle => 4 * Math.Abs(fraction - 0.5) - 1,
                _ => Math.Sin(2 * Math.PI * fraction)
            };
        }

        private static void Oscillate(double[] out_, double start, double end, Func<double, double> frequency, Wave shape, Func<double, double> gain)
        {
            var phase = 0.0;
            // Start and end are truncated to sample indices and clamped to the buffer; the extra
            // 20 ms covers the envelope floor.
            var s = Math.Max(0, (int)(start * SampleRate));
            var e = Math.Min(out_.Length, (int)((end + 0.020) * SampleRate));
            for (var i = s; i < e; i++)
            {
                var time = i / SampleRate;
                out_[i] += Shape(shape, phase) * gain(time);
                // Adding frequency over sample rate in cycles per sample keeps the waveform
                // continuous while the pitch glides.
                phase += frequency(time) / SampleRate;
            }
        }

        private static void FilteredNoise(double[] out_, double start, double end, Func<double, double> center, double q, ref SplitMix noise, Func<double, double> gain)
        {
            var s = Math.Max(0, (int)(start * SampleRate));
            var e = Math.Min(out_.Length, (int)((end + 0.020) * SampleRate));
            // Filter memory starts at zero for each voice, so every noise voice begins from
            // silence.
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (var i = s; i < e; i++)
            {
                var time = i / SampleRate;
                // Coefficients are recomputed every sample because the centre can move. The centre
                // is capped at 0.45 × SampleRate, about 19.8 kHz, which keeps w0 below π.
                var w0 = 2 * Math.PI * Math.Min(center(time), SampleRate * 0.45) / SampleRate;
                var alpha = Math.Sin(w0) / (2 * q);
                var cos = Math.Cos(w0);
                // A constant-peak-gain band-pass has a zero b1 term, so it is left out of the
                // difference equation below.
                var b0 = alpha;
                var b2 = -alpha;
                var a0 = 1 + alpha;
                var a1 = -2 * cos;
                var a2 = 1 - alpha;
                var x = noise.NextSigned();
                var y = (b0 * x + b2 * x2 - a1 * y1 - a2 * y2) / a0;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                out_[i] += y * gain(time);
            }
        }

        // Master grade: a 0.48 gain into a two-pole low-pass at 3.8 kHz.
        public static float[] Master(double[] samples)
        {
            var w0 = 0.5414082577615064; // 2π · 3800 Hz / sample rate
            // Dividing by 0.64 is the standard sin(w0)/(2Q) with Q = 0.32, a gentle, non-resonant
            // roll-off.
            var alpha = Math.Sin(w0) / 0.64;
            var cos = Math.Cos(w0);
            var b0 = (1 - cos) / 2;
            var b1 = 1 - cos;
            var b2 = (1 - cos) / 2;
            var a0 = 1 + alpha;
            var a1 = -2 * cos;
            var a2 = 1 - alpha;
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            var result = new float[samples.Length];
            for (var i = 0; i < samples.Length; i++)
            {
                // The 0.48 gain is applied before filtering, which leaves headroom for the reverb
                // that Mixed adds later.
                var x = samples[i] * 0.48;
                var y = (b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2) / a0;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                result[i] = (float)y;
            }

            return result;
        }

        /// <summary>
        /// A value type that carries its state along, so it must be passed by ref to advance one
        /// shared stream; a copy would repeat the same numbers.
        /// </summary>
        public struct SplitMix
        {
            private ulong _state;

            public SplitMix(ulong seed)
            {
                _state = seed;
            }

            public ulong Next()
            {
                // SplitMix64 step: advance the state by a fixed odd constant, then scramble a copy
                // with xor-shifts and multiplies.
                _state += 0x9E3779B97F4A7C15;
                var z = _state;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
                return z ^ (z >> 31);
            }

            /// <summary>
            /// Keeps the top 53 bits and divides by 2^53 to get a value in [0, 1), then maps it to
            /// [−1, 1).
            /// </summary>
            public double NextSigned() => (Next() >> 11) / 9007199254740992.0 * 2 - 1;
        }
    }
}

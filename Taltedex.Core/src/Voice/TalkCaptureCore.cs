using System.Collections.Generic;

namespace Taltedex.Core.Voice;

/// <summary>A completed voice turn, ready to transcribe.</summary>
public sealed record TalkTake(byte[] WavBytes, double DurationSeconds, string? LiveWords = null);

/// <summary>
/// Thrown by the capture host when the microphone cannot be opened. Carries a
/// structured <see cref="TalkCaptureError"/> so the host can surface an honest,
/// actionable diagnosis instead of an empty list.
/// </summary>
public sealed class TalkCaptureException : System.Exception
{
    public TalkCaptureException(TalkCaptureError error, string message) : base(message) => Error = error;

    public TalkCaptureError Error { get; }
}

/// <summary>
/// The capture loop's decision core: PCM frames in, a finished <see cref="TalkTake"/> out.
/// The host owns the actual capture backend and hands each captured chunk to
/// <see cref="Feed"/>. This class owns everything policy-shaped: the rolling meter,
/// the preroll buffer, endpointing, take assembly (WAV), and mute.
/// Threading: the backend calls <see cref="Feed"/> from its capture thread; events
/// are invoked from that thread and the host marshals as needed.
/// </summary>
public sealed class TalkCaptureCore
{
    public const int DefaultSampleRate = 16000;

    /// <summary>Meter stalls longer than this decay to silence while listening — a
    /// capture thread that stops reporting must never leave a stale level looking
    /// like live speech.</summary>
    public const double MeterStallSeconds = 4.0;

    private readonly object _gate = new();
    private readonly List<short> _recorded = new();
    private readonly PreRoll _preRoll;

    public int SampleRate { get; }

    /// <summary>While muted, incoming chunks are dropped entirely: no meter, no
    /// callbacks, no endpointing.</summary>
    public bool IsMuted { get; set; }

    public TakeEndpoint Endpoint { get; } = new();
    public BargeMonitor Barge { get; } = new();

    /// <summary>When false, a speaking voice is not an interruption in monitor-only
    /// mode.</summary>
    public bool BargeInEnabled { get; set; }

    /// <summary>Telephone mode's monitor-only source: barge-in detection only, never
    /// the take path. Mute still gates it like every other callback.</summary>
    public bool MonitoringBargeOnly { get; set; }

    /// <param name="sampleRate">Capture rate, 16000 by default.</param>
    /// <param name="preRollMs">Rolling pre-roll included at speech onset (350 ms by default).</param>
    public TalkCaptureCore(int sampleRate = DefaultSampleRate, int preRollMs = 350)
    {
        SampleRate = sampleRate;
        // Pre-roll capacity in samples, never below one: 16000 Hz at 350 ms gives 16000 * 350 /
        // 1000 = 5600 samples.
        _preRoll = new PreRoll(System.Math.Max(1, sampleRate * preRollMs / 1000));
    }

    /// <summary>One captured chunk. This is the whole capture loop, synchronous:
    /// meter first, then barge-in detection in monitor-only mode, otherwise
    /// endpointing.</summary>
    public void Feed(short[] pcm)
    {
        if (pcm.Length == 0 || IsMuted) return;
        double rms = TalkLevel.Rms(pcm);
        double level = TalkLevel.Level(rms);
        // Chunk length in milliseconds, e.g. 320 samples at 16000 Hz is 20 ms.
        double chunkMs = pcm.Length * 1000.0 / SampleRate;
        LevelChanged?.Invoke(level);
        // Handlers get the same array that is later copied into the recording or pre-roll, so
        // changes a handler makes to it end up in the take.
        PcmCaptured?.Invoke(pcm);

        if (MonitoringBargeOnly)
        {
            // The monitor-only path never takes _gate and never touches the recording or pre-roll.
            if (BargeInEnabled && Barge.Feed(rms, chunkMs)) BargeInDetected?.Invoke();
            return;
        }

        TalkTake? take = null;
        bool began = false;

        lock (_gate)
        {
            // Sampled before Endpoint.Feed so the false-to-true change marks the onset chunk. The
            // onset branch is tested before the result, so that chunk is recorded whatever result
            // it returned.
            bool wasHeard = Endpoint.HeardSpeech;
            EndpointResult result = Endpoint.Feed(rms, chunkMs);
            if (!wasHeard && Endpoint.HeardSpeech)
            {
                // Onset: drained preroll first, then this chunk — the take's true
                // start.
                began = true;
                _recorded.Clear();
                _recorded.AddRange(_preRoll.Drain());
                _recorded.AddRange(pcm);
            }
            else if (result == EndpointResult.Listening)
            {
                // Only idle chunks feed the pre-roll, so it holds the sound just before the onset.
                _preRoll.Push(pcm);
            }
            else if (result == EndpointResult.Speaking)
            {
                _recorded.AddRange(pcm);
            }
            else if (result is EndpointResult.Ended or EndpointResult.TimedOut)
            {
                _recorded.AddRange(pcm);
                take = BuildTakeLocked();
                ResetLocked();
            }
            else if (result == EndpointResult.TooShort)
            {
                // A too-short take is dropped along with the pre-roll, and no event is raised.
                ResetLocked();
            }
        }

        // Raised after the lock is released, so handlers never run while holding _gate.
        if (began) SpeechStarted?.Invoke();
        if (take is not null) TakeCompleted?.Invoke(take);
    }

    /// <summary>Force-ends an in-progress take (<c>stop()</c> with
    /// <c>flush=true</c>); returns it, or null when nothing was heard.</summary>
    public TalkTake? FlushNow()
    {
        TalkTake? take = null;
        lock (_gate)
        {
            // The recording is empty when no onset has happened since the last reset, so null is
            // returned.
            if (_recorded.Count > 0) take = BuildTakeLocked();
            ResetLocked();
        }
        return take;
    }

    /// <summary>Clears pre-roll and endpointing without emitting a take.</summary>
    public void Reset()
    {
        lock (_gate) ResetLocked();
    }

    private TalkTake BuildTakeLocked()
    {
        short[] framed = _recorded.ToArray();
        byte[] wav = TalkWave.EncodeWav(framed, SampleRate, 1);
        // Duration comes from the sample count, e.g. 24000 samples at 16000 Hz is 1.5 s.
        double seconds = (double)framed.Length / SampleRate;
        return new TalkTake(wav, MemoPolicy.TwoDecimals(seconds));
    }

    private void ResetLocked()
    {
        _recorded.Clear();
        _preRoll.Clear();
        Endpoint.Reset();
        // Also clears barge-in state, so a reset affects both paths.
        Barge.Reset();
    }

    public event System.Action<double>? LevelChanged;
    public event System.Action? SpeechStarted;
    public event System.Action<TalkTake>? TakeCompleted;
    public event System.Action? BargeInDetected;

    /// <summary>Tap for callers that transcribe opportunistically or stream chunks
    /// live. Invoked with the chunk passed to <see cref="Feed"/>, not a copy.</summary>
    public event System.Action<short[]>? PcmCaptured;
}

/// <summary>
/// Thrown when open/start fails, so the host knows why (wedged previous capture,
/// denied/unplugged device) instead of crashing the voice loop.
/// </summary>
public sealed class LiveVoiceException : System.Exception
{
    public LiveVoiceException(string message, bool fatal = false) : base(message) => Fatal = fatal;
    public bool Fatal { get; }
}

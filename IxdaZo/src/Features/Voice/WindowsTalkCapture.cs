/*
 * Wraps a waveIn capture around a speech-detection core. Each buffer callback feeds its samples to
 * the core. The core's level, speech, take, barge-in and PCM events are re-raised unchanged on
 * that callback thread. Start and stop are serialised by _gate, and on stop the capture is
 * disposed outside the lock before the core is reset.
 */
using Taltedex.Core.Voice;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Talk-mode microphone capture on the winMM waveIn path — one frame per
/// buffer callback, no threading of its own, with the speech detection
/// done by <see cref="TalkCaptureCore"/>.
/// </summary>
internal sealed class WindowsTalkCapture : ITalkCapturing
{
    private WinMmWaveInCapture? _capture;
    private readonly TalkCaptureCore _core = new(16000, 350);
    private readonly object _gate = new();

    public WindowsTalkCapture()
    {
        _core.LevelChanged += l => LevelChanged?.Invoke(l);
        _core.SpeechStarted += () => SpeechStarted?.Invoke();
        _core.TakeCompleted += t => TakeCompleted?.Invoke(t);
        _core.BargeInDetected += () => BargeInDetected?.Invoke();
        _core.PcmCaptured += p => PcmCaptured?.Invoke(p);
    }

    public bool IsCapturing { get { lock (_gate) return _capture is not null; } }
    public bool IsMuted { get => _core.IsMuted; set => _core.IsMuted = value; }
    public bool BargeInEnabled { get => _core.BargeInEnabled; set => _core.BargeInEnabled = value; }
    public int SampleRate => _core.SampleRate;

    public event Action<double>? LevelChanged;
    public event Action? SpeechStarted;
    public event Action<TalkTake>? TakeCompleted;
    public event Action? BargeInDetected;
    public event Action<short[]>? PcmCaptured;
    public event Action<TalkCaptureError, string>? Failed;

    public Task StartAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Starting while already capturing is a no-op rather than an error.
            if (_capture is not null) return Task.CompletedTask;
            if (WinMm.waveInGetNumDevs() == 0)
                throw new TalkCaptureException(TalkCaptureError.DeviceUnavailable, "No microphone device was found.");
            // Reset before the new capture exists, so the first buffer never meets state left from
            // an earlier utterance.
            _core.Reset(); // fresh utterance
            var cap = new WinMmWaveInCapture(_core.SampleRate, 50, OnPcm, OnError);
            try
            {
                cap.Start();
                // Assigned only after Start succeeds, so a failed start leaves IsCapturing false
                // and disposes the half-built capture.
                _capture = cap;
            }
            catch (Exception ex)
            {
                cap.Dispose();
                throw new TalkCaptureException(TalkCaptureError.Failed, ex.Message);
            }
        }
        return Task.CompletedTask;
    }

    public TalkTake? FlushNow() => _core.FlushNow();

    public void Stop()
    {
        WinMmWaveInCapture? cap;
        lock (_gate)
        {
            cap = _capture;
            _capture = null;
        }
        cap?.Dispose(); // joins the buffer callbacks
        // Reset only after the capture is disposed, so no late Feed call refills the core.
        _core.Reset();
    }

    /// <summary>
    /// Invoked from the waveIn buffer callback thread — never await UI-bound work.
    /// </summary>
    private void OnPcm(short[] samples, byte[] bytes) => _core.Feed(samples);

    private void OnError(Exception ex)
    {
        // The capture is torn down before Failed is raised, so a handler sees IsCapturing false
        // and may call StartAsync again.
        Stop();
        Failed?.Invoke(TalkCaptureError.Failed, ex.Message);
    }

    public void Dispose() => Stop();
}

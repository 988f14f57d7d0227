/*
 * Handles Windows memo recording and playback. A take opens its file and writes a WAV header in
 * Prepare. Record then starts a waveIn capture whose callback meters level and appends PCM, and an
 * optional one-shot timer calls Stop and then reports Finished. Stop detaches the capture,
 * disposes it outside the lock and patches the header. A track is a MediaPlayer that waits for its
 * open or failure event under a ten-second deadline and exposes duration, seek position and a
 * clamped rate. Its Stop also disposes the player, after which its members do nothing.
 */
using Taltedex.Core.Voice;
using IxdaZo.Services;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace IxdaZo.Features.Voice;

// The memo engine's two platform ports, Windows implementations:
//
// • WindowsMemoAudioTake records through waveIn into a 24 kHz/16-bit mono
//   WAV. The optional time limit fires a timer; otherwise this port
//   only toggles the device and writes frames.
//
// • WindowsMemoAudioTrack plays the clip through a WinRT MediaPlayer,
//   with the playback rate set on its session.

/// <summary>
/// An in-flight waveIn take — a 24 kHz/16-bit mono WAV, finalised on Stop
/// (single-fire).
/// </summary>
internal sealed class WindowsMemoAudioTake : IMemoAudioTake
{
    private readonly string _file;
    private readonly object _gate = new();
    private FileStream? _stream;
    private WinMmWaveInCapture? _capture;
    private Timer? _limitTimer;
    private int _dataBytes;
    /// <summary>
    /// Set once by Stop and checked by every entry point, which makes Stop single-fire and makes
    /// later Prepare and Record calls return false.
    /// </summary>
    private bool _stopped;
    private bool _writeFailed;
    /// <summary>
    /// Last buffer's level in dB, read without the lock by AveragePower; -160 until the first
    /// buffer arrives.
    /// </summary>
    private float _powerDb = -160f;

    public WindowsMemoAudioTake(string file) => _file = file;

    public event Action<IMemoAudioTake, bool>? Finished;
    public event Action<IMemoAudioTake>? EncodeError;

    /// <summary>Open the file and write the WAV header so <see cref="Record"/> owns only the
    /// waveIn start.</summary>
    public bool Prepare()
    {
        lock (_gate)
        {
            if (_stopped) return false;
            try
            {
                var dir = Path.GetDirectoryName(_file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // A repeated Prepare discards the previous stream and recreates the file with
                // FileMode.Create, truncating anything written so far.
                _stream?.Dispose();
                _stream = new FileStream(_file, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                TalkWave.WriteWavHeader(_stream, 24000, 1, 16, 0);
                _dataBytes = 0;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public bool Record(double seconds)
    {
        lock (_gate)
        {
            if (_stopped) return false;
            // Record opens the file itself when Prepare was not called; Monitor locks are
            // re-entrant, so calling Prepare while holding _gate is allowed.
            if (_stream is null && !Prepare()) return false;
            try
            {
                var old = _capture;
                _capture = null;
                if (old is not null)
                {
                    // Dispose joins the callbacks, and OnPcm needs _gate, so the gate is released
                    // while the previous capture is disposed.
                    Monitor.Exit(_gate);
                    try { old.Dispose(); }
                    finally { Monitor.Enter(_gate); }
                    // Stop may have run while the gate was released; if so, no new capture is
                    // started.
                    if (_stopped) return false;
                }
                _capture = new WinMmWaveInCapture(24000, 50, OnPcm, OnCaptureError);
                _capture.Start();
                // Only a positive, finite limit arms the timer: 30 fires once after 30 seconds,
                // while 0, negative or infinite values record until Stop.
                if (seconds > 0 && double.IsFinite(seconds))
                {
                    _limitTimer?.Dispose();
                    _limitTimer = new Timer(_ => OnLimitReached(), null,
                        TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Note("memo", "waveIn start failed: " + ex.Message);
                return false;
            }
        }
    }

    public float AveragePower() => Volatile.Read(ref _powerDb);

    public void Stop()
    {
        WinMmWaveInCapture? cap;
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            _limitTimer?.Dispose();
            _limitTimer = null;
            cap = _capture;
            _capture = null;
        }
        cap?.Dispose(); // joins the waveIn callbacks
        lock (_gate) FinalizeFileLocked();
    }

    /// <summary>waveIn buffer thread: meter the level, append to the file.</summary>
    private void OnPcm(short[] samples, byte[] bytes)
    {
        var db = TalkLevel.Db(TalkLevel.Rms(samples));
        // Metering happens before the lock and also after Stop, so AveragePower keeps reporting
        // the latest buffer's value.
        Volatile.Write(ref _powerDb, (float)db);
        lock (_gate)
        {
            if (_stopped || _writeFailed || _stream is null) return;
            try
            {
                _stream.Write(bytes, 0, bytes.Length);
                _dataBytes += bytes.Length;
            }
            catch (Exception)
            {
                // After a failed write, later buffers are dropped, so EncodeError is raised only
                // for this first failure; its handler runs while _gate is held.
                _writeFailed = true;
                EncodeError?.Invoke(this);
            }
        }
    }

    private void OnCaptureError(Exception ex)
    {
        AppLog.Note("memo", "capture error: " + ex.Message);
        // Stop finalises the file with whatever was written before EncodeError is reported.
        Stop();
        EncodeError?.Invoke(this);
    }

    private void OnLimitReached()
    {
        Stop();
        // The limit ends the take through Stop first, so the file header is patched before
        // Finished with true reaches the handler.
        Finished?.Invoke(this, true);
    }

    /// <summary>
    /// Caller must hold _gate. The stream is closed and cleared even when patching the header
    /// throws.
    /// </summary>
    private void FinalizeFileLocked()
    {
        if (_stream is null) return;
        try { TalkWave.PatchWavHeader(_stream, _dataBytes); }
        catch (Exception) { }
        finally
        {
            _stream.Dispose();
            _stream = null;
        }
    }
}

/// <summary>
/// Opens memo clips as WinRT <see cref="MediaPlayer"/> tracks.
/// </summary>
public sealed class WindowsMemoAudioOutput : IMemoAudioOutput
{
    public async Task<IMemoAudioTrack> OpenAsync(string file)
    {
        // Checked up front so a missing file fails with FileNotFoundException instead of waiting
        // for a media failure or the open deadline.
        if (!File.Exists(file)) throw new FileNotFoundException("Audio file not found.", file);
        var track = new WindowsMemoAudioTrack(file);
        try
        {
            await track.OpenAsync();
        }
        catch
        {
            // Stop disposes the player, so a failed open does not leave a MediaPlayer behind
            // before the exception is rethrown.
            track.Stop();
            throw;
        }
        return track;
    }
}

/// <summary>
/// WinRT <see cref="MediaPlayer"/> memo track.
/// </summary>
internal sealed class WindowsMemoAudioTrack : IMemoAudioTrack
{
    private const double PitchFallbackRateCap = 4.0;

    private readonly string _file;
    private readonly MediaPlayer _player;
    /// <summary>
    /// Last known positive, finite duration, kept so Duration still answers after Stop has disposed
    /// the player.
    /// </summary>
    private double _duration;
    private bool _disposed;
    private double _rate = 1.0;

    public WindowsMemoAudioTrack(string file)
    {
        _file = file;
        _player = new MediaPlayer
        {
            AudioCategory = MediaPlayerAudioCategory.Speech,
            AutoPlay = false,
        };
        _player.MediaEnded += OnMediaEnded;
        _player.MediaFailed += OnMediaFailed;
    }

    public event Action<IMemoAudioTrack, bool>? Finished;
    public event Action<IMemoAudioTrack>? DecodeError;

    public double Duration
    {
        get
        {
            if (_disposed) return _duration;
            var d = _player.PlaybackSession.NaturalDuration.TotalSeconds;
            if (d > 0 && double.IsFinite(d)) _duration = d;
            return _duration;
        }
    }

    public double CurrentTime
    {
        get => _disposed ? 0 : _player.PlaybackSession.Position.TotalSeconds;
        set
        {
            if (_disposed) return;
            // Clamped to the range 0 to Duration once the duration is known: with 12 s, 15 seeks
            // to 12 and -2 to 0. With no duration yet, only the lower bound applies.
            var target = Math.Max(0, Duration > 0 ? Math.Min(value, Duration) : value);
            _player.PlaybackSession.Position = TimeSpan.FromSeconds(target);
        }
    }

    public double Rate
    {
        get => _rate;
        set
        {
            // Stored even after Stop and re-applied on every Play: 6 becomes 4 and 0.25 becomes
            // 0.5.
            _rate = Math.Clamp(value, 0.5, PitchFallbackRateCap);
            if (!_disposed) _player.PlaybackSession.PlaybackRate = _rate;
        }
    }

    public async Task OpenAsync()
    {
        // Continuations run asynchronously, so the awaiting code does not resume inline on the
        // MediaPlayer event thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void opened(MediaPlayer _, object __) => tcs.TrySetResult();
        void errored(MediaPlayer _, MediaPlayerFailedEventArgs e) =>
            tcs.TrySetException(new InvalidDataException(
                string.IsNullOrEmpty(e.ErrorMessage) ? "Audio failed to open." : e.ErrorMessage));

        _player.MediaOpened += opened;
        _player.MediaFailed += errored;
        try
        {
            // new Uri needs an absolute path here; a relative path throws before anything is
            // awaited, and the finally still unhooks both handlers.
            _player.Source = MediaSource.CreateFromUri(new Uri(_file));
            // Whichever of opened, failed or this 10-second timeout fires first settles the task;
            // the later TrySet calls are ignored.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)); // open deadline
            using (cts.Token.Register(() =>
                       tcs.TrySetException(new TimeoutException("Timed out opening audio file."))))
            {
                await tcs.Task;
                var d = _player.PlaybackSession.NaturalDuration.TotalSeconds;
                if (d > 0 && double.IsFinite(d)) _duration = d;
            }
        }
        finally
        {
            _player.MediaOpened -= opened;
            _player.MediaFailed -= errored;
        }
    }

    public bool Play()
    {
        if (_disposed) return false;
        try
        {
            _player.PlaybackSession.PlaybackRate = _rate;
            _player.Play();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Pause()
    {
        if (!_disposed) _player.Pause();
    }

    public void Stop()
    {
        // Stop doubles as disposal: it runs once, unhooks events and releases the player.
        // Afterwards Play returns false and the other members do nothing.
        if (_disposed) return;
        _disposed = true;
        _player.MediaEnded -= OnMediaEnded;
        _player.MediaFailed -= OnMediaFailed;
        try
        {
            _player.Pause();
            _player.Source = null;
            _player.Dispose();
        }
        catch (Exception)
        {
            // Already torn down.
        }
    }

    private void OnMediaEnded(MediaPlayer sender, object args) => Finished?.Invoke(this, true);

    private void OnMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args) =>
        DecodeError?.Invoke(this);
}

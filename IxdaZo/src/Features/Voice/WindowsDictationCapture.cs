/*
 * Records microphone audio into a temporary WAV file and hands it back as a dictation take.
 * StartAsync creates the file with a zero-length header and starts a waveIn capture. The capture's
 * buffer callback appends PCM, counts bytes, reports level and elapsed time, and raises
 * Interrupted once the time limit is reached. StopAsync detaches the capture, disposes it outside
 * the lock and patches the header with the final byte count. It then returns the file, or deletes
 * it when the take is cancelled or empty. Caller threads and the callback thread share all mutable
 * state under _gate.
 */
using Taltedex.Core.Voice;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Records through the waveIn path (<see cref="WinMmWaveInCapture"/>)
/// and writes 16 kHz/16-bit mono WAV.
/// </summary>
internal sealed class WindowsDictationCapture : IDictationCapturing
{
    private WinMmWaveInCapture? _capture;
    private FileStream? _stream;
    private string? _file;
    /// <summary>
    /// Bytes of PCM written after the header; the header is patched with this count at stop.
    /// </summary>
    private int _dataBytes;
    private readonly object _gate = new();
    private double _limit;
    private DateTimeOffset _started;

    public int SampleRate => 16000;

    public MemoMicPermission Permission
    {
        get
        {
            try
            {
                return WinMm.waveInGetNumDevs() > 0 ? MemoMicPermission.Granted : MemoMicPermission.Denied;
            }
            catch (Exception) { return MemoMicPermission.Granted; }
        }
    }

    public Task<bool> RequestPermissionAsync()
        => Task.FromResult(Permission == MemoMicPermission.Granted);

    public event Action<double, double>? LevelChanged;
    public event Action<short[]>? PcmCaptured;
    public event Action<DictationCaptureError, string>? Interrupted;

    public Task StartAsync(double limitSeconds, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_capture is not null)
                throw new DictationCaptureException(DictationCaptureError.Busy, "Dictation is already running.");
            // The limit is never below ten seconds: a request of 3 becomes 10, while 45 stays 45.
            _limit = Math.Max(10, limitSeconds);
            _file = Path.Combine(Path.GetTempPath(), $"taltedex-dictation-{Guid.NewGuid():N}.wav");
            _stream = new FileStream(_file, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            // Written with a zero data length; StopAsync patches it once the real size is known.
            TalkWave.WriteWavHeader(_stream, SampleRate, 1, 16, 0);
            _dataBytes = 0;
            _started = DateTimeOffset.UtcNow;
            try
            {
                _capture = new WinMmWaveInCapture(SampleRate, 60, OnBuffer, OnError);
                _capture.Start();
            }
            catch (Exception ex)
            {
                // This runs while _gate is still held, so a failed start removes the temp file and
                // leaves _capture null. The next StartAsync can then proceed instead of hitting
                // Busy.
                CleanupLocked(deleteFile: true);
                throw new DictationCaptureException(DictationCaptureError.Failed, ex.Message);
            }
        }
        return Task.CompletedTask;
    }

    public Task<DictationTake?> StopAsync(bool cancel)
    {
        WinMmWaveInCapture? cap;
        string? file;
        double seconds;
        int dataBytes;
        lock (_gate)
        {
            cap = _capture;
            _capture = null;
            file = _file;
            dataBytes = _dataBytes;
            seconds = (DateTimeOffset.UtcNow - _started).TotalSeconds;
        }
        // Disposed outside _gate because OnBuffer takes the same lock. _stream stays open here, so
        // buffers that land during disposal are still written.
        cap?.Dispose();
        lock (_gate)
        {
            if (_stream is not null)
            {
                try { TalkWave.PatchWavHeader(_stream, _dataBytes); }
                catch (Exception) { }
                _stream.Dispose();
                _stream = null;
                // Re-read after disposal so buffers delivered while the capture was shutting down
                // are counted.
                dataBytes = _dataBytes;
            }
            _file = null;
        }
        // A cancelled or empty take (no bytes written) is deleted and yields null.
        if (cancel || file is null || dataBytes <= 0)
        {
            TryDelete(file);
            return Task.FromResult<DictationTake?>(null);
        }
        return Task.FromResult<DictationTake?>(new DictationTake(
            file, "audio/wav", MemoPolicy.TwoDecimals(seconds), null));
    }

    /// <summary>
    /// Invoked from the waveIn buffer callback thread — never await UI-bound work.
    /// </summary>
    private void OnBuffer(short[] samples, byte[] bytes)
    {
        var level = TalkLevel.Level(TalkLevel.Rms(samples));
        double elapsed;
        bool overLimit;
        lock (_gate)
        {
            if (_stream is null) return;
            _stream.Write(bytes, 0, bytes.Length);
            _dataBytes += bytes.Length;
            elapsed = (DateTimeOffset.UtcNow - _started).TotalSeconds;
            // Compared on each buffer, so once elapsed reaches the limit Interrupted with Limit is
            // raised again for every later buffer until the capture is stopped.
            overLimit = elapsed >= _limit;
        }
        // Raised after releasing _gate, so handlers run on the callback thread without holding the
        // lock.
        PcmCaptured?.Invoke(samples);
        LevelChanged?.Invoke(level, elapsed);
        if (overLimit) Interrupted?.Invoke(DictationCaptureError.Limit, "Reached the dictation time limit.");
    }

    private void OnError(Exception ex) =>
        Interrupted?.Invoke(DictationCaptureError.Failed, ex.Message);

    /// <summary>
    /// Caller must hold _gate; used by StartAsync's failure path and by Dispose.
    /// </summary>
    private void CleanupLocked(bool deleteFile)
    {
        _capture?.Dispose();
        _capture = null;
        _stream?.Dispose();
        _stream = null;
        if (deleteFile) TryDelete(_file);
        _file = null;
    }

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }

    public void Dispose()
    {
        WinMmWaveInCapture? cap;
        lock (_gate)
        {
            cap = _capture;
            _capture = null;
        }
        cap?.Dispose();
        // The capture is already detached at this point, so CleanupLocked only closes the stream
        // and deletes the temp file; Dispose discards an unfinished take.
        lock (_gate) CleanupLocked(deleteFile: true);
    }
}

using Taltedex.Core;

namespace Taltedex.Core.Voice;

/// <summary>The voice memo's one recorder: at most one recording, live levels, and the save rule.</summary>
/// <remarks>
/// Asynchronous and one-threaded; the platform supplies an <see cref="IMemoAudioInput"/> (microphone),
/// an <see cref="IMemoAudioSession"/> (audio session) and an <see cref="IMemoSystemEvents"/> (system events).
/// </remarks>
public sealed class MemoRecorder : IMemoCapturing
{
    private readonly IMemoAudioInput _input;
    private readonly IMemoAudioSession _session;
    private readonly MemoPaths _paths;
    private readonly Func<bool> _appActive;
    private readonly MemoAudioWork _work;
    private readonly TimeProvider _time;
    private readonly Func<double> _limitSeconds;
    private readonly string _temporary;
    private readonly SynchronizationContext _context;

    private IMemoAudioTake? _recorder;
    private Task? _recorderStopped;
    private string? _url;
    private long? _started;
    private double? _elapsedAtStop;
    private ITimer? _ticker;
    private int _clock;
    private double _windowMax;
    private bool _observing;
    private bool _retryWatch;
    private bool _backgrounded;
    private readonly Meter _meter = new();
    private double _limit = 600;
    private readonly List<double> _samples = new();
    private string _mime = Mime;

    public const int SampleRate = 24000;
    public const int Channels = 1;
    public const int BitRate = 48000;
    public const string Mime = "audio/x-m4a";
    public const int MaxSamples = 6000;
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1.0 / 15);
    public static readonly TimeSpan RetryPause = TimeSpan.FromMilliseconds(150);

    /// <summary>Built on the UI thread: that thread is the recorder's queue, where every event lands.</summary>
    public MemoRecorder(IMemoAudioInput input, IMemoAudioSession session, IMemoSystemEvents events,
                        MemoPaths paths, Func<bool> appActive, MemoAudioWork? work = null,
                        TimeProvider? time = null, Func<double>? limitSeconds = null,
                        string? temporaryFolder = null, SynchronizationContext? context = null)
    {
        _input = input;
        _session = session;
        _paths = paths;
        _appActive = appActive;
        _work = work ?? MemoAudioWork.Shared;
        _time = time ?? TimeProvider.System;
        _limitSeconds = limitSeconds ?? (() => MemoPolicy.LimitSeconds(33554432));
        _temporary = temporaryFolder ?? Path.GetTempPath();
        _context = context ?? SynchronizationContext.Current
            ?? throw new InvalidOperationException("MemoRecorder is one-thread: build it on the UI thread or pass its context.");

        // System events can arrive on any thread. Posting them keeps OnSystem on the recorder's
        // one thread, with every other state change.
        events.Raised += e => _context.Post(_ => OnSystem(e), null);
    }

    /// <summary>Captured events land here; set by the reset boundary.</summary>
    public Action<MemoCaptureEvent>? OnEvent { get; set; }

    /// <summary>The signed-in account's key, so a recording lands in a per-account folder.</summary>
    public string? AccountKey { get; set; }

    /// <summary>The milliseconds from a take's recording to the first live level.</summary>
    public double? StartLatencyMs { get; private set; }

    public string? Token { get; private set; }

    public bool IsRecording => Token is not null && _elapsedAtStop is null;

    /// <summary>Starts a take: permission is asked at most once, then a take is reported.</summary>
    public async Task<MemoTakeStart> BeginAsync()
    {
        // Read before any check, so StartLatencyMs also covers session acquisition, recorder
        // creation and the retry pause.
        long asked = _time.GetTimestamp();
        if (Token is not null) throw Fail(new MemoBeginError.Busy());
        if (!_appActive()) throw Fail(new MemoBeginError.Background());
        switch (_input.Permission)
        {
            case MemoMicPermission.Undetermined:
                // An undetermined permission never starts a take. The prompt's answer travels in
                // the error, and the caller must begin again.
                throw Fail(new MemoBeginError.PermissionPending(await _input.RequestPermissionAsync()));
            case MemoMicPermission.Denied:
                throw Fail(new MemoBeginError.PermissionDenied());
        }

        double seconds = _limitSeconds();
        // A limit under ten seconds is refused before any take state changes.
        if (seconds < 10) throw Fail(new MemoBeginError.TooSmall());

        string id = Guid.NewGuid().ToString().ToUpperInvariant();
        // Claimed before the first await, so a second BeginAsync during the awaits fails as Busy.
        // EndAsync or NativeStop may also end this take meanwhile, which later checks compare
        // against id.
        Token = id;
        _limit = seconds;
        _samples.Clear();
        _windowMax = 0;
        _elapsedAtStop = null;
        _started = null;
        StartLatencyMs = null;
        // Resets the shared reading so the new take's first level cannot show the previous take's
        // power.
        _meter.Set(-160f);

        var format = _input as IMemoAudioFormat;
        // A leading dot is dropped (".wav" becomes "wav"). A null or empty extension falls back to
        // "m4a".
        string extension = format?.Extension is { Length: > 0 } given ? given.TrimStart('.') : "m4a";
        string mime = format?.Mime is { Length: > 0 } named ? named : Mime;
        string file = Path.Combine(_temporary, id + "." + extension);
        IMemoAudioTake box;
        try
        {
            await _session.AcquireAsync();
            box = await _work.Run(() => MakeRecorder(file));
        }
        catch (Exception thrown)
        {
            // Token may already be cleared or replaced by an end during the awaits; only our own
            // claim is released.
            if (Token == id) Token = null;
            _session.Release();
            throw Fail(new MemoBeginError.StartFailed(StartReason(thrown)));
        }

        _mime = mime;
        if (await _work.Run(() => Record(box, seconds)))
            return FinishStart(box, file, id, seconds, asked);

        // Watch for the app going to the background during the pause before the retry.
        _session.Release();
        // _backgrounded is set only while _retryWatch is on, so it records a move to the
        // background during this pause alone.
        _backgrounded = false;
        _retryWatch = true;
        try
        {
            await Task.Delay(RetryPause, _time);
        }
        finally
        {
            // The watch is switched off even if the delay throws.
            _retryWatch = false;
        }
        if (!MemoPolicy.MayRetry(Token == id, _elapsedAtStop is not null, _appActive(), _backgrounded))
        {
            if (Token == id) Token = null;
            DiscardRecorder(box, file);
            throw Fail(new MemoBeginError.Canceled());
        }
        bool started = false;
        // A failed acquisition is not thrown. It falls into the same StartFailed path below, so
        // the box is still discarded.
        bool acquired = true;
        try
        {
            await _session.AcquireAsync();
        }
        catch (Exception)
        {
            acquired = false;
        }
        if (acquired)
            started = await _work.Run(() => Prepare(box) && Record(box, seconds));
        if (!started)
        {
            if (Token == id) Token = null;
            DiscardRecorder(box, file);
            _session.Release();
            throw Fail(new MemoBeginError.StartFailed("the microphone did not start recording"));
        }
        return FinishStart(box, file, id, seconds, asked);
    }

    private static MemoBeginException Fail(MemoBeginError error) => new(error);

    private static bool Record(IMemoAudioTake box, double seconds)
    {
        try
        {
            return box.Record(seconds);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool Prepare(IMemoAudioTake box)
    {
        try
        {
            return box.Prepare();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Commits a recording only if it is still ours and the app has not gone to the back.</summary>
    private MemoTakeStart FinishStart(IMemoAudioTake box, string file, string id, double seconds, long asked)
    {
        // Rechecked after the awaits: the take may have been ended, stopped or backgrounded while
        // the microphone started.
        if (Token != id || _elapsedAtStop is not null || !_appActive())
        {
            // When both apply, Background is reported rather than Canceled.
            bool background = !_appActive();
            if (Token == id) Token = null;
            DiscardRecorder(box, file);
            _session.Release();
            throw Fail(background ? new MemoBeginError.Background() : new MemoBeginError.Canceled());
        }
        // Set before the clock starts, so the first tick already finds the box.
        _recorder = box;
        _url = file;
        DidStart(asked);
        return new MemoTakeStart(id, seconds);
    }

    /// <summary>The microphone's boundary: the box and its notifications exist only here.</summary>
    private IMemoAudioTake MakeRecorder(string file)
    {
        IMemoAudioTake box = _input.Create(file);
        box.Finished += OnFinished;
        box.EncodeError += OnEncodeError;
        return box;
    }

    /// <summary>Unsubscribes and stops a recorder that is being let go, on the audio work queue; the file is always removed after the stop, whether or not it finished.</summary>
    private void DiscardRecorder(IMemoAudioTake box, string file)
    {
        // Queued on the work queue, so this stop runs after any meter reads already queued for the
        // box.
        _work.Later(() =>
        {
            box.Finished -= OnFinished;
            box.EncodeError -= OnEncodeError;
            try { box.Stop(); } finally { TryDelete(file); }
        });
    }

    private void DidStart(long asked)
    {
        // Measured from the BeginAsync call until the start is committed here.
        StartLatencyMs = _time.GetElapsedTime(asked).TotalMilliseconds;
        StartClock();
        _observing = true;
    }

    /// <inheritdoc />
    public async Task<MemoFile?> EndAsync(string id, MemoEndAction action)
    {
        if (Token != id) throw SaveError("that voice memo already ended");
        // Stops first in every branch, so elapsed is frozen and the box is released before the
        // file is saved or dropped.
        double elapsed = Stop();
        switch (action)
        {
            case MemoEndAction.Cancel:
                Discard();
                Token = null;
                return null;
            default:
                // Save and Review both keep the file, so the draft exists either way.
                // Start the save before the take is freed, so a new take cannot claim the recorded file.
                var saving = SaveTask(elapsed);
                Token = null;
                return await saving;
        }
    }

    /// <inheritdoc />
    public void NativeStop(MemoStopReason reason)
    {
        string? id = Token;
        // Ignores stops once the take is already stopped, so repeated interruptions or callbacks
        // act only once.
        if (id is null || _elapsedAtStop is not null) return;
        double elapsed = Stop();
        switch (MemoPolicy.Finish(reason, elapsed))
        {
            case MemoFinish.Await:
                OnEvent?.Invoke(new MemoCaptureEvent.Stopped(reason, id, elapsed, new MemoStopDisposition.Await()));
                break;
            case MemoFinish.Draft:
                // Start the save before the take is freed, so a new take cannot claim the recorded file.
                var saving = SaveTask(elapsed);
                Token = null;
                // The draft's outcome is reported only when its save completes, through Drafted.
                _ = Drafted(saving, reason, id, elapsed);
                break;
            default:
                Discard();
                Token = null;
                OnEvent?.Invoke(new MemoCaptureEvent.Stopped(reason, id, elapsed, new MemoStopDisposition.Discard()));
                break;
        }
    }

    /// <summary>Reports a drafted stop once its save lands; the one place a save's failure reason is built.</summary>
    private async Task Drafted(Task<MemoFile> saving, MemoStopReason reason, string id, double elapsed)
    {
        MemoStopDisposition disposition;
        try
        {
            disposition = new MemoStopDisposition.Draft(await saving);
        }
        catch (Exception thrown)
        {
            disposition = new MemoStopDisposition.Failed(Reason(thrown));
        }
        OnEvent?.Invoke(new MemoCaptureEvent.Stopped(reason, id, elapsed, disposition));
    }

    private double Elapsed()
    {
        if (_elapsedAtStop is { } stopped) return stopped;
        if (_started is not { } from) return 0;
        // Capped at the limit: with a limit of 600 and 600.04 s measured, 600 is reported.
        return Math.Min(_limit, _time.GetElapsedTime(from).TotalSeconds);
    }

    private void StartClock()
    {
        _started = _time.GetTimestamp();
        // Each clock gets a number. A tick posted by an older timer sees a different _clock and is
        // dropped.
        int clock = ++_clock;
        _ticker = _time.CreateTimer(
            _ => _context.Post(_ => { if (clock == _clock && _ticker is not null) Tick(); }, null),
            null, TickInterval, TickInterval);
    }

    /// <summary>The reading comes from the media queue, but its value stays on the UI thread.</summary>
    private void Tick()
    {
        double elapsed = Elapsed();
        double reading = 0;
        IMemoAudioTake? recorder = _recorder;
        if (recorder is not null)
        {
            var meter = _meter;
            var take = recorder;
            // The read is queued. The value used just below is the last one already stored, so the
            // level can trail the box by a read.
            _work.Later(() => meter.Set(take.AveragePower()));
            reading = MemoPolicy.Level(meter.Get());
        }
        _windowMax = Math.Max(_windowMax, reading);
        // Ten samples per second, capped at MaxSamples. At 2.05 s the target is 20. When a tick
        // adds several, only the first carries the window's maximum and the rest get 0.
        while (_samples.Count < Math.Min(MaxSamples, (int)(elapsed * 10)))
        {
            _samples.Add(_windowMax);
            _windowMax = 0;
        }
        // Rounded to three decimals, away from zero: 0.1235 becomes 0.124.
        OnEvent?.Invoke(new MemoCaptureEvent.Level(
            Math.Round(reading * 1000, MidpointRounding.AwayFromZero) / 1000,
            MemoPolicy.TwoDecimals(elapsed)));
    }

    /// <summary>Answers once; later calls replay the same stop.</summary>
    private double Stop()
    {
        // Later calls return the frozen elapsed and repeat nothing.
        if (_elapsedAtStop is { } existing) return existing;
        double elapsed = Elapsed();
        _elapsedAtStop = elapsed;
        if (_recorder is { } recorder)
        {
            // Cleared first, so Finished or EncodeError callbacks already posted no longer match
            // _recorder and are ignored.
            _recorder = null;
            var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The stop joins its take's queued meter reads on the queue, then unsubscribes and stops the box.
            _work.Later(() =>
            {
                recorder.Finished -= OnFinished;
                recorder.EncodeError -= OnEncodeError;
                // Signalled even if Stop throws, so a save waiting on it still proceeds.
                try { recorder.Stop(); } finally { stopped.TrySetResult(); }
            });
            _recorderStopped = stopped.Task;
        }
        Teardown();
        _session.Release();
        return elapsed;
    }

    /// <summary>Stops the ticker on the UI thread; the cleared box also stops any timer already in flight.</summary>
    private void Teardown()
    {
        _ticker?.Dispose();
        _ticker = null;
        // Bumping the clock drops any tick already posted by this timer.
        _clock++;
        _observing = false;
    }

    /// <summary>The moment a take is framed: the bytes, the duration, the peaks and the on-disk format.</summary>
    private Task<MemoFile> SaveTask(double elapsed)
    {
        // Source and stop task are taken and cleared synchronously, so a later take's values
        // cannot leak into this save.
        string? source = _url;
        _url = null;
        Task? stopped = _recorderStopped;
        _recorderStopped = null;
        // Peaks are computed now, before a new take can clear _samples.
        var peaks = MemoPolicy.Peaks(_samples, 48);
        string key = AccountKey ?? "local";
        string mime = _mime;
        var paths = _paths;
        return Task.Run(async () =>
        {
            // Never move a file the recorder was still writing.
            if (stopped is not null) await stopped.ConfigureAwait(false);
            // Every mime other than "audio/wav" is saved with the m4a extension.
            string final = paths.NewRecording(key, mime == "audio/wav" ? "wav" : "m4a");
            paths.Ensure(Path.GetDirectoryName(final)!);
            if (source is null) throw SaveError("the recording is empty");
            var info = new FileInfo(source);
            // A missing or zero-byte recording fails the save.
            if (!info.Exists || info.Length <= 0) throw SaveError("the recording is empty");
            File.Move(source, final);
            return new MemoFile(final, MemoPolicy.TwoDecimals(elapsed), peaks, mime);
        });
    }

    public static MemoSaveException SaveError(string reason) => new(reason);

    /// <summary>
    /// Only save errors carry a reason. Any other exception yields an empty string.
    /// </summary>
    public static string Reason(Exception error) => error is MemoSaveException mine ? mine.Message : "";

    public static string StartReason(Exception error) =>
        error is MemoSaveException mine ? mine.Message : MicrophoneWords(error.HResult);

    /// <summary>The microphone's codes, translated into words; the rest keep the generic line.</summary>
    public static string MicrophoneWords(int code) => code switch
    {
        560557684 or -2004287478 or 561017449 or 561145187 => "a call or another app is using the microphone",
        _ => "the microphone didn’t start",
    };

    private void Discard()
    {
        _recorderStopped = null;
        // Queued on the work queue, so the delete runs after the take's queued stop.
        if (_url is string file) _work.Later(() => TryDelete(file));
        _url = null;
    }

    private static void TryDelete(string file)
    {
        // File.Delete already absorbs a missing file.
        try { File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void OnSystem(MemoSystemEvent e)
    {
        // Checked before _observing, because no take is being observed during the retry pause.
        if (_retryWatch && e == MemoSystemEvent.EnteredBackground) _backgrounded = true;
        // Outside a running take, system events are ignored.
        if (!_observing) return;
        switch (e)
        {
            case MemoSystemEvent.InterruptionBegan: NativeStop(MemoStopReason.Interrupted); break;
            case MemoSystemEvent.OldDeviceUnavailable: NativeStop(MemoStopReason.RouteLost); break;
            // The session is reset before the take is stopped.
            case MemoSystemEvent.MediaServicesReset: _session.Reset(); NativeStop(MemoStopReason.Reset); break;
            case MemoSystemEvent.EnteredBackground: NativeStop(MemoStopReason.Background); break;
            case MemoSystemEvent.InterruptionEnded:
            case MemoSystemEvent.RouteChanged:
            default: break;
        }
    }

    private void OnFinished(IMemoAudioTake take, bool successfully) => _context.Post(_ =>
    {
        // Only the current box may stop the take. Callbacks from a discarded or replaced box are
        // ignored.
        if (ReferenceEquals(take, _recorder)) NativeStop(successfully ? MemoStopReason.Limit : MemoStopReason.Error);
    }, null);

    private void OnEncodeError(IMemoAudioTake take) => _context.Post(_ =>
    {
        if (ReferenceEquals(take, _recorder)) NativeStop(MemoStopReason.Error);
    }, null);

    /// <summary>The last average power read from the recorder, shared with the audio work queue.</summary>
    private sealed class Meter
    {
        private float _power = -160f;

        /// <summary>
        /// Written from the audio work queue and read on the UI thread.
        /// </summary>
        public void Set(float value) => Volatile.Write(ref _power, value);

        public float Get() => Volatile.Read(ref _power);
    }
}

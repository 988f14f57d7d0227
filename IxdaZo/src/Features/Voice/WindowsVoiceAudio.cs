/*
 * Connects the voice feature to Windows audio. A static factory hands out capture, playback,
 * transport and device-list objects, and two WinMM wrappers do the raw PCM work. Capture opens the
 * default input with four pinned buffers: the driver callback only queues the index of each filled
 * buffer, and a background thread copies the samples out, calls the consumer and requeues the
 * buffer. Playback opens the output device on the first write and keeps each written array pinned
 * until the driver marks it done. Finished buffers are freed on the next write, or all at once on
 * flush or dispose.
 */
using System.Runtime.InteropServices;
using IxdaZo.Services;
using Taltedex.Core.Voice;
using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace IxdaZo.Features.Voice;

/// <summary>
/// The Create methods return a new object on each call, whereas the memo, system-event and folder
/// members are created once at type initialization and shared by every caller.
/// </summary>
public static class WindowsVoiceAudio
{
    public static IDictationCapturing CreateDictationCapture() => new WindowsDictationCapture();

    public static ITalkCapturing CreateTalkCapture() => new WindowsTalkCapture();

    public static ITalkSpeaker CreateTalkSpeaker() => new WindowsTalkSpeaker();

    public static ILiveVoiceTransport CreateLiveTransport() => new WindowsLiveVoiceTransport();

    public static ILiveWordsListening CreateLiveWords() => new WindowsLiveWordsEngine();

    public static IReadOnlyList<TalkAudioRoute> ListOutputRoutes() => WindowsAudioDevices.ListOutputs();

    public static IReadOnlyList<TalkAudioRoute> ListInputRoutes() => WindowsAudioDevices.ListInputs();

    /// <summary>
    /// The window counts as active only when it exists and is visible, and, if its presenter is
    /// overlapped, is not minimized. With any other presenter, visible is enough.
    /// </summary>
    public static bool IsWindowActive()
    {
        var window = App.Window;
        if (window is null || !window.AppWindow.IsVisible) return false;
        return window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } ? false : true;
    }

    public static IMemoAudioInput MemoInput { get; } = new WindowsMemoAudioInput();

    public static IMemoAudioOutput MemoOutput { get; } = new WindowsMemoAudioOutput();

    public static WindowsMemoSystemEvents SystemEvents { get; } = new();

    public static IMemoFolderGuard FolderGuard { get; } = new WindowsMemoFolderGuard();
}

/// <summary>
/// Microphone capture on WinMM <c>waveIn</c> with four rotating buffers and a function callback.
/// A worker thread copies each filled buffer out, hands it to <c>onBuffer</c> and requeues it.
/// Order: Open → Prepare → AddBuffer → Start → callbacks → Stop → Reset → Unprepare → Close.
/// </summary>
internal sealed class WinMmWaveInCapture : IDisposable
{
    /// <summary>
    /// Four buffers let the driver keep recording into the others while the worker handles one.
    /// </summary>
    private const int BufferCount = 4;
    private readonly int _sampleRate;
    private readonly int _chunkSamples;
    private readonly Action<short[], byte[]> _onBuffer;
    private readonly Action<Exception>? _onError;
    /// <summary>
    /// The delegate is held in a field so it stays reachable while native code holds its pointer. A
    /// collected delegate would fault on the next driver callback.
    /// </summary>
    private readonly WinMm.WaveInProc _callback;
    private nint _handle;
    private byte[][] _buffers = Array.Empty<byte[]>();
    private nint[] _headers = Array.Empty<nint>();
    private GCHandle[] _pins = Array.Empty<GCHandle>();
    /// <summary>
    /// Carries buffer indices from the driver callback to the worker. It is created on each Start
    /// and disposed on stop.
    /// </summary>
    private System.Collections.Concurrent.BlockingCollection<int>? _readyQueue;
    private Thread? _worker;
    /// <summary>
    /// Volatile because the driver callback and the worker read it without taking the lock.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;
    private readonly object _gate = new();

    public WinMmWaveInCapture(int sampleRate, int chunkMs, Action<short[], byte[]> onBuffer, Action<Exception>? onError = null)
    {
        _sampleRate = sampleRate;
        // Each buffer holds one chunk, with a floor of 160 samples. For example, 16000 Hz at 20 ms
        // gives 320 samples (640 bytes), while 8000 Hz at 10 ms gives 80, which is raised to 160.
        _chunkSamples = Math.Max(160, sampleRate * chunkMs / 1000);
        _onBuffer = onBuffer;
        _onError = onError;
        _callback = WaveInCallback;
    }

    public void Start()
    {
        lock (_gate)
        {
            // After a Stop the arrays are reset and _disposed is still false, so a stopped capture
            // can be started again. A disposed one cannot.
            if (_running || _disposed) return;
            var format = WinMm.CreatePcmFormat(_sampleRate);
            var mrOpen = WinMm.waveInOpen(out var handle, WinMm.WaveMapper, ref format, _callback, nint.Zero, WinMm.CallbackFunction);
            if (mrOpen != WinMm.MmsysErrNoError)
                throw WinMm.ToException(mrOpen, "waveInOpen");
            _handle = handle;

            var bytes = _chunkSamples * sizeof(short);
            _buffers = new byte[BufferCount][];
            _pins = new GCHandle[BufferCount];
            _headers = new nint[BufferCount];
            // TryAdd in the callback returns at once rather than blocking the driver thread when
            // the queue is full.
            _readyQueue = new System.Collections.Concurrent.BlockingCollection<int>(boundedCapacity: BufferCount * 4);
            var hdrSize = (uint)Marshal.SizeOf<WinMm.WaveHdr>();

            try
            {
                for (var i = 0; i < BufferCount; i++)
                {
                    _buffers[i] = new byte[bytes];
                    // The buffer is pinned so the address handed to the driver stays fixed while
                    // the GC runs. StopLocked frees the pin.
                    _pins[i] = GCHandle.Alloc(_buffers[i], GCHandleType.Pinned);
                    var hdr = Marshal.AllocHGlobal((int)hdrSize);
                    _headers[i] = hdr;
                    var header = new WinMm.WaveHdr
                    {
                        lpData = _pins[i].AddrOfPinnedObject(),
                        dwBufferLength = (uint)bytes,
                        dwUser = i,
                    };
                    // The header lives in unmanaged memory because the driver writes
                    // dwBytesRecorded and flags into it after the call returns. The worker reads
                    // those values back from this pointer.
                    Marshal.StructureToPtr(header, hdr, false);

                    var mrPrep = WinMm.waveInPrepareHeader(_handle, hdr, hdrSize);
                    if (mrPrep != WinMm.MmsysErrNoError)
                        throw WinMm.ToException(mrPrep, "waveInPrepareHeader");

                    var mrAdd = WinMm.waveInAddBuffer(_handle, hdr, hdrSize);
                    if (mrAdd != WinMm.MmsysErrNoError)
                        throw WinMm.ToException(mrAdd, "waveInAddBuffer");
                }

                // _running is set and the worker started before waveInStart, so the first data
                // callback is not dropped by the _running check.
                _running = true;
                _worker = new Thread(PumpLoop) { IsBackground = true, Name = "TaltedexWaveIn" };
                _worker.Start();

                var mrStart = WinMm.waveInStart(_handle);
                if (mrStart != WinMm.MmsysErrNoError)
                    throw WinMm.ToException(mrStart, "waveInStart");
            }
            catch
            {
                // A failure part way through unwinds whatever was already opened, prepared or
                // pinned, then rethrows. StopLocked skips unallocated pins and zero headers.
                StopLocked();
                throw;
            }
        }
    }

    /// <summary>
    /// Runs on a driver thread, so it does the minimum: it reads the filled header and queues its
    /// index. Non-data messages and callbacks after stop are ignored, and exceptions are swallowed
    /// so none escape into native code.
    /// </summary>
    private void WaveInCallback(nint hwi, uint uMsg, nint dwInstance, nint dwParam1, nint dwParam2)
    {
        if (uMsg != WinMm.WimData || !_running || dwParam1 == nint.Zero) return;
        try
        {
            var header = Marshal.PtrToStructure<WinMm.WaveHdr>(dwParam1);
            // dwUser carries our buffer index; WimData is posted when the driver fills ONE header.
            var idx = unchecked((int)header.dwUser);
            _readyQueue?.TryAdd(idx);
        }
        catch (Exception)
        {
        }
    }

    private void PumpLoop()
    {
        // Uses the queue captured at start. The consuming enumeration ends once StopLocked calls
        // CompleteAdding.
        var queue = _readyQueue;
        if (queue is null) return;
        var hdrSize = (uint)Marshal.SizeOf<WinMm.WaveHdr>();
        try
        {
            foreach (var idx in queue.GetConsumingEnumerable())
            {
                nint hdr;
                byte[]? bytes = null;
                // The copy happens under the gate so StopLocked cannot free the header or clear
                // the arrays mid-read. The recorded length is capped at the buffer size, and a
                // fill smaller than one 2-byte sample is not delivered.
                lock (_gate)
                {
                    if (!_running) break;
                    if (idx < 0 || idx >= _headers.Length) continue;
                    hdr = _headers[idx];
                    if (hdr == nint.Zero) continue;
                    var header = Marshal.PtrToStructure<WinMm.WaveHdr>(hdr);
                    var filled = (int)Math.Min(header.dwBytesRecorded, (uint)_buffers[idx].Length);
                    if (filled >= sizeof(short))
                    {
                        bytes = new byte[filled];
                        Buffer.BlockCopy(_buffers[idx], 0, bytes, 0, filled);
                    }
                }
                if (bytes is not null)
                {
                    // The chunk is delivered both as samples and as raw bytes, and an odd trailing
                    // byte is left out of the samples. For example, 641 bytes give 320 samples.
                    var samples = new short[bytes.Length / sizeof(short)];
                    Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * sizeof(short));
                    // The consumer runs outside the lock so a slow handler does not block Stop.
                    // The buffer is requeued only after the consumer returns.
                    _onBuffer(samples, bytes);
                }

                // Requeue while the device is still recording (do NOT unprepare the headers here).
                var mr = WinMm.MmsysErrNoError;
                lock (_gate)
                {
                    if (_running && _handle != nint.Zero)
                        mr = WinMm.waveInAddBuffer(_handle, hdr, hdrSize);
                }
                // A failed requeue while still running is reported once and ends the loop. After
                // stop, _running is false and the failure is ignored.
                if (mr != WinMm.MmsysErrNoError && _running)
                {
                    _onError?.Invoke(WinMm.ToException(mr, "waveInAddBuffer"));
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            if (_running) _onError?.Invoke(ex);
        }
    }

    /// <summary>
    /// Stops under the lock, then joins the worker outside it for up to 500 ms, because the worker
    /// needs the same lock to finish its current step. The join is skipped when Stop runs on the
    /// worker itself, for example from inside onBuffer.
    /// </summary>
    public void Stop()
    {
        Thread? worker;
        lock (_gate)
        {
            worker = _worker;
            StopLocked();
        }

        if (worker is not null && !ReferenceEquals(worker, Thread.CurrentThread))
        {
            try { worker.Join(500); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Both callers hold _gate. waveInStop and waveInReset return every queued buffer before the
    /// headers are unprepared and freed, and the device is closed last. Pins are released after the
    /// driver is done, and every array is reset so Start can run again.
    /// </summary>
    private void StopLocked()
    {
        _running = false;
        // Ends the worker's consuming loop. The loop's _running check makes it exit at its next
        // item.
        _readyQueue?.CompleteAdding();

        var handle = _handle;
        // The handle is cleared before teardown so the worker's requeue check sees zero and no
        // longer calls waveInAddBuffer.
        _handle = nint.Zero;
        if (handle != nint.Zero)
        {
            try { WinMm.waveInStop(handle); }
            catch (Exception) { }
            try { WinMm.waveInReset(handle); }
            catch (Exception) { }

            var hdrSize = (uint)Marshal.SizeOf<WinMm.WaveHdr>();
            for (var i = 0; i < _headers.Length; i++)
            {
                if (_headers[i] != nint.Zero)
                {
                    try { WinMm.waveInUnprepareHeader(handle, _headers[i], hdrSize); }
                    catch (Exception) { }
                    Marshal.FreeHGlobal(_headers[i]);
                    _headers[i] = nint.Zero;
                }
            }
            try { WinMm.waveInClose(handle); }
            catch (Exception) { }
        }

        for (var i = 0; i < _pins.Length; i++)
        {
            if (_pins[i].IsAllocated) _pins[i].Free();
        }
        _headers = Array.Empty<nint>();
        _pins = Array.Empty<GCHandle>();
        _buffers = Array.Empty<byte[]>();
        _readyQueue?.Dispose();
        _readyQueue = null;
        _worker = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before stopping so any later Start returns without reopening the device.
        _disposed = true;
        Stop();
    }
}

/// <summary>
/// Playback of 16-bit PCM (24 kHz mono by default) over WinMM <c>waveOut</c>. The device is opened
/// on the first write; finished buffers are reclaimed on later writes.
/// </summary>
internal sealed class WinMmWaveOutPlayer : IDisposable
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private nint _handle;
    private bool _disposed;
    /// <summary>
    /// Holds the unmanaged header and pin of each written chunk until the driver marks it done or
    /// the player is flushed or disposed.
    /// </summary>
    private readonly List<(nint HeaderPtr, GCHandle Pin)> _inFlight = new();
    private readonly object _gate = new();

    public WinMmWaveOutPlayer(int sampleRate = 24_000, int channels = 1)
    {
        _sampleRate = sampleRate;
        _channels = channels;
    }

    /// <summary>
    /// The caller's array is pinned and played in place without a copy, so changes made to it
    /// before it plays are heard. Empty input and a disposed player are ignored. A failed open
    /// throws, while a prepare or write failure frees what was allocated and drops the chunk.
    /// </summary>
    public void Write(byte[] pcmBytes)
    {
        if (pcmBytes.Length == 0 || _disposed) return;
        lock (_gate)
        {
            // Checked again under the lock because Dispose may run between the first check and
            // taking the lock.
            if (_disposed) return;
            EnsureOpenLocked();
            // The device has no callback, so this is the only cleanup during playback. Finished
            // chunks stay pinned until the next Write, Flush or Dispose.
            ReclaimDoneLocked();

            var hdrSize = (uint)Marshal.SizeOf<WinMm.WaveHdr>();
            var pin = GCHandle.Alloc(pcmBytes, GCHandleType.Pinned);
            var hdr = Marshal.AllocHGlobal((int)hdrSize);
            Marshal.StructureToPtr(new WinMm.WaveHdr { lpData = pin.AddrOfPinnedObject(), dwBufferLength = (uint)pcmBytes.Length }, hdr, false);
            if (WinMm.waveOutPrepareHeader(_handle, hdr, hdrSize) != WinMm.MmsysErrNoError)
            {
                Marshal.FreeHGlobal(hdr);
                pin.Free();
                return;
            }
            if (WinMm.waveOutWrite(_handle, hdr, hdrSize) != WinMm.MmsysErrNoError)
            {
                WinMm.waveOutUnprepareHeader(_handle, hdr, hdrSize);
                Marshal.FreeHGlobal(hdr);
                pin.Free();
                return;
            }
            _inFlight.Add((hdr, pin));
        }
    }

    /// <summary>
    /// waveOutReset stops playback and returns every pending buffer, and all of them are then
    /// unprepared and freed. The device stays open for later writes.
    /// </summary>
    public void Flush()
    {
        lock (_gate)
        {
            if (_handle == nint.Zero) return;
            try { WinMm.waveOutReset(_handle); } catch (Exception) { }
            ReleaseAllLocked();
        }
    }

    private void EnsureOpenLocked()
    {
        if (_handle != nint.Zero) return;
        var format = WinMm.CreatePcmFormat(_sampleRate, _channels);
        // Opened with no callback (flags 0), so completion is found by polling WhdrDone in each
        // header.
        var mr = WinMm.waveOutOpen(out var handle, WinMm.WaveMapper, ref format, nint.Zero, nint.Zero, 0);
        if (mr != WinMm.MmsysErrNoError) throw WinMm.ToException(mr, "waveOutOpen");
        _handle = handle;
    }

    private void ReclaimDoneLocked()
    {
        if (_handle == nint.Zero || _inFlight.Count == 0) return;
        var hdrSize = (uint)Marshal.SizeOf<WinMm.WaveHdr>();
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (var i = _inFlight.Count - 1; i >= 0; i--)
        {
            var entry = _inFlight[i];
            var header = Marshal.PtrToStructure<WinMm.WaveHdr>(entry.HeaderPtr);
            if ((header.dwFlags & WinMm.WhdrDone) == 0) continue;
            WinMm.waveOutUnprepareHeader(_handle, entry.HeaderPtr, hdrSize);
            Marshal.FreeHGlobal(entry.HeaderPtr);
            if (entry.Pin.IsAllocated) entry.Pin.Free();
            _inFlight.RemoveAt(i);
        }
    }

    private void ReleaseAllLocked()
    {
        var hdrSize = (uint)Marshal.SizeOf<WinMm.WaveHdr>();
        foreach (var entry in _inFlight)
        {
            if (_handle != nint.Zero)
            {
                try { WinMm.waveOutUnprepareHeader(_handle, entry.HeaderPtr, hdrSize); }
                catch (Exception) { }
            }
            Marshal.FreeHGlobal(entry.HeaderPtr);
            if (entry.Pin.IsAllocated) entry.Pin.Free();
        }
        _inFlight.Clear();
    }

    /// <summary>
    /// Resets, then releases buffers, then closes, so no header is freed while the driver still
    /// owns it. A second Dispose returns at once.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (_handle != nint.Zero)
            {
                try { WinMm.waveOutReset(_handle); }
                catch (Exception) { }
                ReleaseAllLocked();
                try { WinMm.waveOutClose(_handle); }
                catch (Exception) { }
                _handle = nint.Zero;
            }
        }
    }
}

/// <summary>
/// P/Invoke declarations for the WinMM wave API, with the constants and structs they take. Each
/// import returns a uint result where 0 means success.
/// </summary>
internal static class WinMm
{
    public const uint WaveMapper = 0xFFFF_FFFF;
    public const uint CallbackFunction = 0x00030000;
    public const ushort WaveFormatPcm = 1;

    public const uint WimData = 0x3C0;

    public const uint WhdrDone = 0x00000001;
    public const uint WhdrPrepared = 0x00000002;

    public const uint MmsysErrNoError = 0;
    public const uint MmsysErrAllocated = 4;
    public const uint MmsysErrBadDeviceId = 2;
    public const uint MmsysErrNoDriver = 6;

    /// <summary>
    /// Signature of the waveIn function callback. A delegate passed to waveInOpen must stay
    /// referenced while the device is open.
    /// </summary>
    public delegate void WaveInProc(nint hwi, uint uMsg, nint dwInstance, nint dwParam1, nint dwParam2);

    /// <summary>
    /// Unicode with a 32-character ByValTStr matches the wide caps layout, so szPname holds at most
    /// 31 characters plus the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WaveInCapsW
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WaveOutCapsW
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
        public uint dwSupport;
    }

    /// <summary>
    /// Pack = 1 keeps the 18-byte layout with no padding after cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Pointer-sized fields follow the native header layout in both 32- and 64-bit processes. The
    /// same struct serves input and output.
    /// </summary>
    public struct WaveHdr
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint waveInGetDevCapsW(nuint uDeviceID, out WaveInCapsW pwic, uint cbwic);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInOpen(out nint phwi, uint uDeviceID, ref WaveFormatEx pwfx, WaveInProc? dwCallback, nint dwInstance, uint fdwOpen);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInPrepareHeader(nint hwi, nint pwh, uint cbwh);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInUnprepareHeader(nint hwi, nint pwh, uint cbwh);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInAddBuffer(nint hwi, nint pwh, uint cbwh);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInStart(nint hwi);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInStop(nint hwi);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInReset(nint hwi);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveInClose(nint hwi);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint waveOutGetDevCapsW(nuint uDeviceID, out WaveOutCapsW pwoc, uint cbwoc);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveOutOpen(out nint phwo, uint uDeviceID, ref WaveFormatEx pwfx, nint dwCallback, nint dwInstance, uint fdwOpen);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveOutPrepareHeader(nint hwo, nint pwh, uint cbwh);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveOutUnprepareHeader(nint hwo, nint pwh, uint cbwh);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveOutWrite(nint hwo, nint pwh, uint cbwh);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveOutReset(nint hwo);

    [DllImport("winmm.dll", ExactSpelling = true)]
    public static extern uint waveOutClose(nint hwo);

    /// <summary>
    /// Block alignment and byte rate are derived from the inputs. For example, 24000 Hz mono 16-bit
    /// gives nBlockAlign 2 and nAvgBytesPerSec 48000, and stereo doubles both.
    /// </summary>
    public static WaveFormatEx CreatePcmFormat(int sampleRate, int channels = 1, int bitsPerSample = 16)
    {
        var blockAlign = (ushort)(channels * (bitsPerSample / 8));
        return new WaveFormatEx
        {
            wFormatTag = WaveFormatPcm,
            nChannels = (ushort)channels,
            nSamplesPerSec = (uint)sampleRate,
            nAvgBytesPerSec = (uint)(sampleRate * blockAlign),
            nBlockAlign = blockAlign,
            wBitsPerSample = (ushort)bitsPerSample,
            cbSize = 0,
        };
    }

    /// <summary>
    /// Three known codes get readable messages, and the busy case also sets a specific HResult. Any
    /// other code is reported by number together with the failing call's name.
    /// </summary>
    public static Exception ToException(uint mmResult, string what) => mmResult switch
    {
        MmsysErrAllocated => new InvalidOperationException($"The microphone is busy ({what}).") { HResult = unchecked((int)0x8889_000A) },
        MmsysErrBadDeviceId or MmsysErrNoDriver => new InvalidOperationException($"No audio device is available ({what})."),
        _ => new InvalidOperationException($"Windows audio error {mmResult} ({what})."),
    };
}

/*
 * Turns a recording into 48 normalised peaks plus its duration, reads 16-, 24- and 32-bit integer
 * or 32-bit float WAV data as floats for that, runs such loads one after another while sharing
 * them per path, and keeps a per-account disabled flag tied to an epoch. Data flows from a
 * decoder's Open to an audio source whose Read fills per-channel float buffers, block by block,
 * until Compute has consumed Length frames. The queue and the gate guard their dictionaries with a
 * lock, as their shared instances may be called from several threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Voice;

/// <summary>The shape of a recording as 48 peaks and its length. A frame's peak is the highest
/// absolute sample value across channels; frames map to peaks by time; the tallest peak is 1, so a quiet recording still fills its width. An empty,
/// overlong or undecodable file fails.</summary>
public static class MemoWaveform
{
    public const int PeakCount = 48;
    public const double MaxSeconds = 660;
    public const int BlockFrames = 4096;
    public const string EmptyOrLong = "Audio is empty or exceeds the memo limit.";
    public const string Undecodable = "Audio could not be decoded.";
    public const string Unavailable = "Waveform unavailable";

    public static MemoPeaks Compute(string file, IMemoAudioDecoder decoder, CancellationToken ct = default)
    {
        // The source is disposed once the peaks are computed or the computation throws.
        using var source = decoder.Open(file);
        return Compute(source, ct);
    }

    public static MemoPeaks Compute(IMemoAudioSource file, CancellationToken ct = default)
    {
        var length = file.Length;
        var rate = file.SampleRate;
        var channels = file.Channels;
        // The negated rate test also rejects NaN; at 44100 Hz the 660-second cap allows at most
        // 29,106,000 frames.
        if (length <= 0 || !(rate > 0) || channels <= 0 || channels > 8 || length / rate > MaxSeconds)
            throw new MemoWaveformException(EmptyOrLong);
        var buffers = new float[channels][];
        for (var i = 0; i < channels; i++) buffers[i] = new float[BlockFrames];
        var peaks = new double[PeakCount];
        long position = 0;
        while (position < length)
        {
            ct.ThrowIfCancellationRequested();
            // The last block asks only for the frames still owed, so a source is never asked past
            // Length.
            var wanted = (int)Math.Min(BlockFrames, length - position);
            var got = file.Read(buffers, wanted);
            // A source that stops before Length frames counts as a decoding failure rather than a
            // short waveform.
            if (got <= 0) throw new MemoWaveformException(Undecodable);
            for (var frame = 0; frame < got; frame++)
            {
                // With 96,000 frames, frame 2,000 maps to 2,000 × 48 / 96,000 = 1 and the final
                // frame 95,999 to 47; the clamp keeps the index below 48.
                var peak = (int)Math.Min(PeakCount - 1, (position + frame) * PeakCount / length);
                for (var channel = 0; channel < channels; channel++)
                {
                    var value = Math.Abs(buffers[channel][frame]);
                    // NaN and infinite samples are skipped so one bad float can't become the
                    // maximum.
                    if (double.IsFinite(value)) peaks[peak] = Math.Max(peaks[peak], value);
                }
            }
            position += got;
        }
        var maximum = peaks.Max();
        // A peak of 0.2 against a maximum of 0.6 becomes 0.333; an all-silent recording keeps its
        // zeros rather than dividing by zero.
        var normalised = maximum > 0
            ? peaks.Select(p => Math.Round(p / maximum * 1000, MidpointRounding.AwayFromZero) / 1000).ToArray()
            : peaks;
        return new MemoPeaks(normalised, length / rate);
    }

    private static double? Number(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.Number && value.TryGetValue<double>(out var number) ? number : null;
}

/// <summary>The accounts whose waveform route is disabled, each for one epoch.</summary>
public sealed class WaveformRouteGate
{
    public static readonly WaveformRouteGate Shared = new();

    private readonly Dictionary<string, string> _disabled = new(StringComparer.Ordinal);

    public bool IsDisabled(string account, string epoch)
    {
        // Only the exact epoch stored for the account matches; a later Disable replaces it, so the
        // earlier epoch stops matching.
        lock (_disabled) return _disabled.TryGetValue(account, out var disabled) && disabled == epoch;
    }

    public void Disable(string account, string epoch)
    {
        lock (_disabled) _disabled[account] = epoch;
    }
}

/// <summary>
/// Shares one peaks task among callers of the same path, runs loads strictly one after another, and
/// cancels a load once every caller has left. Each Load must be paired with one Leave for the same
/// path.
/// </summary>
public sealed class MemoWaveformQueue
{
    public static readonly MemoWaveformQueue Shared = new();

    private sealed class Entry(Task<MemoPeaks> task, CancellationTokenSource cancel)
    {
        public Task<MemoPeaks> Task { get; } = task;
        public CancellationTokenSource Cancel { get; } = cancel;
        /// <summary>
        /// One for the caller that created the entry; each caller that joins adds one.
        /// </summary>
        public int Users = 1;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _pending = new(StringComparer.Ordinal);
    /// <summary>Per path, the users of finished loads that have not left yet; their Leave must not
    /// reach a newer load for the same path.</summary>
    private readonly Dictionary<string, int> _finishedUsers = new(StringComparer.Ordinal);
    private Task _tail = Task.CompletedTask;

    public Task<MemoPeaks> Load(string path, Func<CancellationToken, Task<MemoPeaks>> work)
    {
        lock (_gate)
        {
            if (_pending.TryGetValue(path, out var old))
            {
                // A caller for a path still pending shares its task instead of starting new work.
                old.Users++;
                return old.Task;
            }
            var previous = _tail;
            var cancel = new CancellationTokenSource();
            var task = Run(previous, cancel.Token, work);
            // The tail completes however the load ends, so a failed or cancelled load never blocks
            // the ones behind it.
            _tail = task.ContinueWith(_ => { }, TaskScheduler.Default);
            var entry = new Entry(task, cancel);
            _pending[path] = entry;
            // Runs on success, failure and cancellation alike, so the entry always leaves
            // _pending.
            task.ContinueWith(_ => Finished(path, entry), TaskScheduler.Default);
            return task;
        }
    }

    private static async Task<MemoPeaks> Run(Task previous, CancellationToken ct, Func<CancellationToken, Task<MemoPeaks>> work)
    {
        await previous.ConfigureAwait(false);
        // A load whose callers all left while it waited its turn stops here without calling work.
        ct.ThrowIfCancellationRequested();
        return await work(ct).ConfigureAwait(false);
    }

    public void Leave(string path)
    {
        lock (_gate)
        {
            // Callers of a load that already finished are counted off first, so they never
            // decrement a newer pending entry.
            if (_finishedUsers.TryGetValue(path, out var finished))
            {
                if (finished > 1) _finishedUsers[path] = finished - 1; else _finishedUsers.Remove(path);
                return;
            }
            if (!_pending.TryGetValue(path, out var entry)) return;
            if (--entry.Users <= 0)
            {
                // Cancelling reaches work through its token; removing the entry lets the next Load
                // for this path start fresh.
                entry.Cancel.Cancel();
                _pending.Remove(path);
            }
        }
    }

    private void Finished(string path, Entry entry)
    {
        lock (_gate)
        {
            // Removes only this entry. If Leave removed it and a new Load registered the same
            // path, the newer entry must stay. Its users still to leave are counted for Leave.
            if (_pending.TryGetValue(path, out var current) && ReferenceEquals(current, entry))
            {
                _pending.Remove(path);
                _finishedUsers[path] = _finishedUsers.GetValueOrDefault(path) + entry.Users;
            }
        }
    }
}

public sealed class WavMemoAudio : IMemoAudioSource
{
    public static readonly IMemoAudioDecoder Decoder = new WavDecoder();

    private readonly Stream _stream;
    private readonly int _bits;
    private readonly bool _float;
    private readonly long _dataEnd;
    /// <summary>
    /// Reused by Read; grows to the largest request and never shrinks.
    /// </summary>
    private byte[] _scratch = [];

    public long Length { get; }
    public double SampleRate { get; }
    public int Channels { get; }

    public WavMemoAudio(Stream stream)
    {
        _stream = stream;
        var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "RIFF") throw Bad();
        br.ReadUInt32();
        if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "WAVE") throw Bad();
        var format = 0;
        var channels = 0;
        var bits = 0;
        var rate = 0u;
        while (true)
        {
            var id = Encoding.ASCII.GetString(br.ReadBytes(4));
            // ReadBytes returns fewer than 4 bytes at end of stream, so the file had no data
            // chunk.
            if (id.Length < 4) throw Bad();
            var size = br.ReadUInt32();
            var data = stream.Position;
            if (id == "fmt ")
            {
                format = br.ReadUInt16();
                channels = br.ReadUInt16();
                rate = br.ReadUInt32();
                br.ReadUInt32();
                br.ReadUInt16();
                bits = br.ReadUInt16();
                // Extensible format: skips extension size, valid bits and channel mask, then takes
                // the sub-format's first two bytes as the format code.
                if (format == 0xFFFE && size >= 40)
                {
                    br.ReadUInt16();
                    br.ReadUInt16();
                    br.ReadUInt32();
                    format = br.ReadUInt16();
                }
            }
            else if (id == "data")
            {
                // A data chunk before any fmt chunk leaves the format at zero and is rejected.
                if (format == 0 || channels <= 0 || rate == 0) throw Bad();
                _float = format == 3;
                if (!(format == 1 && bits is 16 or 24 or 32) && !(_float && bits == 32)) throw Bad();
                _bits = bits;
                Channels = channels;
                SampleRate = rate;
                // A data size larger than the file is cut to the bytes actually present.
                var bytes = Math.Min(size, stream.Length - data);
                // Whole frames only: stereo 16-bit with 1,001 bytes gives 1,001 / 4 = 250 frames,
                // and _dataEnd excludes the trailing byte.
                Length = bytes / (channels * (bits / 8));
                _dataEnd = data + Length * channels * (bits / 8);
                stream.Position = data;
                return;
            }
            // Chunks are padded to an even size, so an odd size skips one extra byte.
            stream.Position = data + size + (size & 1);
        }
    }

    private static InvalidDataException Bad() => new("Not a WAV file this app can read.");

    public int Read(float[][] buffer, int frames)
    {
        var step = Channels * (_bits / 8);
        var count = (int)Math.Min(frames, (_dataEnd - _stream.Position) / step);
        if (count <= 0) return 0;
        if (_scratch.Length < count * step) _scratch = new byte[count * step];
        var filled = 0;
        // Stream.Read may return fewer bytes than asked, so reading repeats until the block is
        // full or the stream ends.
        while (filled < count * step)
        {
            var read = _stream.Read(_scratch, filled, count * step - filled);
            if (read <= 0) break;
            filled += read;
        }
        // A partial frame at a truncated end is dropped.
        var framesRead = filled / step;
        var width = _bits / 8;
        for (var frame = 0; frame < framesRead; frame++)
        for (var channel = 0; channel < Channels; channel++)
        {
            // Samples are interleaved, one per channel within each frame.
            var offset = (frame * Channels + channel) * width;
            // Integer samples are scaled into -1 to 1 by full scale; 24-bit ones are assembled
            // little-endian and shifted left then right by 8 to sign-extend bit 23, so bytes FF FF
            // FF give -1 / 8388608. Float samples pass through unscaled.
            buffer[channel][frame] = _bits switch
            {
                16 => BitConverter.ToInt16(_scratch, offset) / 32768f,
                24 => ((_scratch[offset] | _scratch[offset + 1] << 8 | _scratch[offset + 2] << 16) << 8 >> 8) / 8388608f,
                _ => _float ? BitConverter.ToSingle(_scratch, offset) : BitConverter.ToInt32(_scratch, offset) / 2147483648f,
            };
        }
        return framesRead;
    }

    public void Dispose() => _stream.Dispose();

    private sealed class WavDecoder : IMemoAudioDecoder
    {
        public IMemoAudioSource Open(string path)
        {
            var stream = File.OpenRead(path);
            try
            {
                return new WavMemoAudio(stream);
            }
            catch
            {
                // The stream is closed if the header is rejected, then the error propagates.
                stream.Dispose();
                throw;
            }
        }
    }
}

using System.Buffers.Binary;

namespace Taltedex.Core.Voice;

/// <summary>
/// RIFF/WAV codecs that work on any stream or byte buffer, plus PCM16 sample conversion
/// and resampling.
/// <para>
/// Everything is explicitly little-endian (<see cref="BinaryPrimitives"/>), so the output
/// does not depend on the host's byte order.
/// </para>
/// </summary>
public static class TalkWave
{
    public const int HeaderSize = 44;

    /// <summary>Complete in-memory WAV for tests and any caller that needs the bytes.</summary>
    public static byte[] EncodeWav(ReadOnlySpan<short> pcm, int sampleRate = 16000, int channels = 1)
    {
        // pcm holds already-interleaved samples of all channels, at two bytes each.
        var dataBytes = pcm.Length * 2;
        var wav = new byte[HeaderSize + dataBytes];

        // Bits per sample is fixed at 16 because the body is written from shorts.
        WriteHeaderBytes(wav.AsSpan(0, HeaderSize), sampleRate, channels, 16, dataBytes);

        for (var i = 0; i < pcm.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(
                wav.AsSpan(HeaderSize + i * 2, 2), pcm[i]);

        return wav;
    }

    /// <summary>Write a 44-byte PCM header at the stream's current position.</summary>
    public static void WriteWavHeader(Stream stream, int sampleRate, int channels, int bitsPerSample, int dataBytes)
    {
        Span<byte> h = stackalloc byte[HeaderSize];
        WriteHeaderBytes(h, sampleRate, channels, bitsPerSample, dataBytes);
        stream.Write(h);
    }

    /// <summary>
    /// Patch the sizes in a header already written. A seek-and-patch rather than
    /// re-encoding the whole body. Does nothing on a stream that cannot seek.
    /// </summary>
    public static void PatchWavHeader(Stream stream, int dataBytes)
    {
        if (!stream.CanSeek)
            return;

        Span<byte> b = stackalloc byte[4];

        stream.Position = 4;
        // The RIFF size excludes the first 8 bytes: 36 header bytes plus data, so 1000 data bytes
        // give 1036. Offsets 4 and 40 assume the 44-byte header starts at stream position 0.
        // Afterwards the position is left at 44, not at the end.
        BinaryPrimitives.WriteInt32LittleEndian(b, 36 + dataBytes);
        stream.Write(b);

        stream.Position = 40;
        BinaryPrimitives.WriteInt32LittleEndian(b, dataBytes);
        stream.Write(b);

        stream.Flush();
    }

    private static void WriteHeaderBytes(Span<byte> h, int sampleRate, int channels, int bitsPerSample, int dataBytes)
    {
        System.Text.Encoding.ASCII.GetBytes("RIFF", h[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(h[4..8], 36 + dataBytes);
        System.Text.Encoding.ASCII.GetBytes("WAVE", h[8..12]);
        System.Text.Encoding.ASCII.GetBytes("fmt ", h[12..16]);
        // This is a 16-byte fmt body with format tag 1, which is integer PCM.
        BinaryPrimitives.WriteInt32LittleEndian(h[16..20], 16);
        BinaryPrimitives.WriteInt16LittleEndian(h[20..22], 1);
        BinaryPrimitives.WriteInt16LittleEndian(h[22..24], (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(h[24..28], sampleRate);
        // For 16 kHz mono 16-bit audio, block align is 2 and byte rate is 32000.
        var blockAlign = channels * (bitsPerSample / 8);
        var byteRate = sampleRate * blockAlign;

        BinaryPrimitives.WriteInt32LittleEndian(h[28..32], byteRate);
        BinaryPrimitives.WriteInt16LittleEndian(h[32..34], (short)blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(h[34..36], (short)bitsPerSample);
        System.Text.Encoding.ASCII.GetBytes("data", h[36..40]);
        BinaryPrimitives.WriteInt32LittleEndian(h[40..44], dataBytes);
    }

    /// <summary>
    /// Parse a PCM16 WAV. Walks the chunk list instead of assuming the data block is at
    /// offset 44, so chunks such as LIST/INFO between fmt and data are skipped.
    /// </summary>
    public static (short[] Samples, int SampleRate, int Channels) DecodePcm16(byte[] wav)
    {
        if (wav.Length < HeaderSize)
            throw new InvalidDataException("WAV too short.");
        if (System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" ||
            System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new InvalidDataException("Not a RIFF/WAVE file.");

        var offset = 12;
        int channels = 0, sampleRate = 0, bits = 0;
        while (offset + 8 <= wav.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(offset + 4, 4));
            offset += 8;
            // A negative size or a chunk running past the buffer ends the walk, which leads to the
            // "No data chunk" exception.
            if (size < 0 || offset + size > wav.Length)
                break;

            // Within the fmt body, channels are at +2, sample rate at +4 and bits per sample at
            // +14.
            if (id == "fmt " && size >= 16)
            {
                channels = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(offset + 2, 2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(offset + 4, 4));
                bits = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(offset + 14, 2));
            }
            else if (id == "data")
            {
                // A data chunk that comes before fmt still has bits 0 here and is rejected.
                if (bits != 16 || sampleRate <= 0 || channels <= 0)
                    throw new InvalidDataException("Unsupported WAV PCM format.");

                // An odd trailing byte is dropped. Samples stay interleaved across channels.
                var count = size / 2;
                var samples = new short[count];
                for (var i = 0; i < count; i++)
                    samples[i] = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(offset + i * 2, 2));

                return (samples, sampleRate, channels);
            }

            // The pad byte after an odd-sized chunk is skipped too.
            offset += size + (size & 1); // chunks are word-aligned
        }

        throw new InvalidDataException("No data chunk found in WAV.");
    }

    public static short[] FloatToPcm16(ReadOnlySpan<float> samples)
    {
        var output = new short[samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            var clamped = Math.Clamp(samples[i], -1f, 1f);
            // Scaling by 32767 maps ±1 to ±32767, so -32768 is never produced.
            output[i] = (short)Math.Round(clamped * short.MaxValue);
        }
        return output;
    }

    public static float[] Pcm16ToFloat(ReadOnlySpan<short> pcm)
    {
        var output = new float[pcm.Length];
        for (var i = 0; i < pcm.Length; i++)
            output[i] = pcm[i] / 32768f;
        return output;
    }

    /// <summary>
    /// Linear-interpolation resample. Returns a copy of the input when either rate is
    /// non-positive or the rates are equal.
    /// </summary>
    public static short[] ResampleLinear(ReadOnlySpan<short> input, int fromRate, int toRate)
    {
        // Empty input, non-positive rates and equal rates all return a copy of the input.
        if (input.IsEmpty || fromRate <= 0 || toRate <= 0 || fromRate == toRate)
            return input.ToArray();

        // For example, 160 samples at 16000 → 24000 give 240 output samples.
        var outLength = (int)Math.Round(input.Length * (double)toRate / fromRate);
        if (outLength <= 0)
            return [];

        var output = new short[outLength];
        // The first and last outputs land exactly on the first and last inputs; 160 → 240 steps by
        // 159/239. Max(1, …) avoids dividing by zero when only one sample is produced.
        double scale = (input.Length - 1) / (double)Math.Max(1, outLength - 1);
        for (var i = 0; i < outLength; i++)
        {
            var srcIndex = i * scale;
            var lo = (int)srcIndex;
            var frac = srcIndex - lo;
            // The clamps keep lo + 1 within range at the final input sample.
            var a = input[Math.Min(lo, input.Length - 1)];
            var b = input[Math.Min(lo + 1, input.Length - 1)];
            output[i] = (short)Math.Round(a + (b - a) * frac);
        }
        return output;
    }
}

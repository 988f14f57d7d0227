using System.IO.Compression;

namespace Taltedex.Core.Screen;

/// <summary>The four zlib streams one connection keeps.</summary>
public sealed class TightStreams
{
    /// <summary>
    /// Each of the four indices keeps its own inflater across rectangles, so compressed state
    /// carries over until Reset drops that index alone.
    /// </summary>
    private readonly ZLibStream?[] streams = new ZLibStream?[4];
    private readonly Input?[] inputs = new Input?[4];

    /// <summary>Forget a stream, which the server asks for separately from reading it.</summary>
    public void Reset(int index) { streams[index]?.Dispose(); streams[index] = null; inputs[index] = null; }

    /// <summary>Inflate exactly this many bytes from the stream. Throws if it falls short or keeps going.</summary>
    public byte[] Inflate(int index, ReadOnlySpan<byte> input, int count)
    {
        // The same Input object is reused across calls. The existing inflater keeps reading from
        // it after Set swaps in the new bytes.
        var source = inputs[index] ??= new Input();
        var stream = streams[index] ??= new ZLibStream(source, CompressionMode.Decompress, leaveOpen: true);
        source.Set(input);
        var result = new byte[count];
        try
        {
            var read = 0;
            // Read may return fewer bytes than asked for. A return of 0 means this call's input
            // ran out.
            while (read < count) { var n = stream.Read(result, read, count - read); if (n == 0) break; read += n; }
            if (read != count) throw new RfbException(RfbError.Zlib);
            // A stream longer than the rectangle is the bug to catch, not a compatible extension.
            if (stream.Read(new byte[16], 0, 16) != 0 || source.Left > 0) throw new RfbException(RfbError.Zlib);
        }
        catch (InvalidDataException) { throw new RfbException(RfbError.Zlib); }
        return result;
    }

    /// <summary>Bytes this call supplies and then reports as exhausted.</summary>
    private sealed class Input : Stream
    {
        private byte[] data = [];
        private int at;
        public int Left => data.Length - at;
        /// <summary>
        /// The span is copied because it cannot be kept past this call.
        /// </summary>
        public void Set(ReadOnlySpan<byte> bytes) { data = bytes.ToArray(); at = 0; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Read never blocks. Once this call's bytes are used up it returns 0.
            var n = Math.Min(count, Left);
            Buffer.BlockCopy(data, at, buffer, offset, n);
            at += n;
            return n;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => data.Length;
        public override long Position { get => at; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>Tight's palette and gradient filters.</summary>
public static class TightFilter
{
    /// <summary>Colours for an indexed rectangle: one bit per pixel with two colours, otherwise one byte per pixel.</summary>
    public static byte[]? Palette(byte[] data, byte[] palette, int w, int h)
    {
        // The palette holds RGB triples, so 6 bytes give two colours.
        var count = palette.Length / 3;
        var rgb = new byte[w * h * 3];
        if (count == 2)
        {
            // In two-colour mode each row is padded to whole bytes, and the leftmost pixel is the
            // most significant bit. For w = 10, that is 2 bytes per row.
            var row = (w + 7) / 8;
            if (data.Length < row * h) return null;
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var bit = (data[y * row + x / 8] >> (7 - x % 8)) & 1;
                    var at = (y * w + x) * 3;
                    rgb[at] = palette[bit * 3]; rgb[at + 1] = palette[bit * 3 + 1]; rgb[at + 2] = palette[bit * 3 + 2];
                }
            return rgb;
        }
        // Otherwise there is one index byte per pixel. An index past the palette rejects the whole
        // rectangle with null.
        if (data.Length < w * h) return null;
        for (var i = 0; i < w * h; i++)
        {
            var index = data[i];
            if (index >= count) return null;
            rgb[i * 3] = palette[index * 3]; rgb[i * 3 + 1] = palette[index * 3 + 1]; rgb[i * 3 + 2] = palette[index * 3 + 2];
        }
        return rgb;
    }

    /// <summary>Decode a gradient filter into the colour the server meant. Each pixel is compared with left, above and above-left.</summary>
    public static byte[] Gradient(byte[] data, int w, int h)
    {
        var rgb = new byte[w * h * 3];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var at = (y * w + x) * 3;
                for (var c = 0; c < 3; c++)
                {
                    // Neighbours outside the rectangle count as zero.
                    var left = x > 0 ? rgb[at - 3 + c] : 0;
                    var above = y > 0 ? rgb[at - w * 3 + c] : 0;
                    var upLeft = x > 0 && y > 0 ? rgb[at - w * 3 - 3 + c] : 0;
                    // The prediction is clamped to 0..255: left 250, above 250, upLeft 0 gives
                    // 500, which clamps to 255. The sum then wraps, so data 10 plus prediction 250
                    // stores 4.
                    var prediction = Math.Min(255, Math.Max(0, left + above - upLeft));
                    rgb[at + c] = (byte)((data[at + c] + prediction) & 0xFF);
                }
            }
        return rgb;
    }
}

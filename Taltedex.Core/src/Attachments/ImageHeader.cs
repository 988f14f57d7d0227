using System.Buffers.Binary;

namespace Taltedex.Core.Attachments;

/// <summary>Reads an image's pixel size from its header (PNG, JPEG, GIF, WebP, BMP) without decoding it.</summary>
public static class ImageHeader
{
    /// <summary>The first bytes of a file are enough for every header read here but a JPEG's.</summary>
    private const int HeadBytes = 256 * 1024;

    /// <summary>The size from the file's first bytes; null when unreadable or not a known image.</summary>
    public static (int Width, int Height)? PixelSizeOfFile(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            var head = new byte[(int)Math.Min(file.Length, HeadBytes)];
            file.ReadExactly(head);
            return PixelSize(head);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static (int Width, int Height)? PixelSize(ReadOnlySpan<byte> data)
    {
        (int, int)? size = data switch
        {
            [0x89, (byte)'P', (byte)'N', (byte)'G', ..] when data.Length >= 24 =>
                (BinaryPrimitives.ReadInt32BigEndian(data[16..]), BinaryPrimitives.ReadInt32BigEndian(data[20..])),
            [(byte)'G', (byte)'I', (byte)'F', ..] when data.Length >= 10 =>
                (BinaryPrimitives.ReadUInt16LittleEndian(data[6..]), BinaryPrimitives.ReadUInt16LittleEndian(data[8..])),
            [(byte)'B', (byte)'M', ..] when data.Length >= 26 =>
                (BinaryPrimitives.ReadInt32LittleEndian(data[18..]), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(data[22..]))),
            [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] => WebP(data),
            [0xFF, 0xD8, ..] => Jpeg(data),
            _ => null,
        };
        return size is (int w, int h) && w > 0 && h > 0 ? (w, h) : null;
    }

    private static (int, int)? WebP(ReadOnlySpan<byte> d)
    {
        if (d.Length < 30) return null;
        // VP8X carries the canvas size, VP8 the frame size, VP8L a packed 14-bit pair.
        return (d[12], d[13], d[14], d[15]) switch
        {
            ((byte)'V', (byte)'P', (byte)'8', (byte)'X') =>
                (1 + (d[24] | d[25] << 8 | d[26] << 16), 1 + (d[27] | d[28] << 8 | d[29] << 16)),
            ((byte)'V', (byte)'P', (byte)'8', (byte)' ') =>
                (BinaryPrimitives.ReadUInt16LittleEndian(d[26..]) & 0x3FFF, BinaryPrimitives.ReadUInt16LittleEndian(d[28..]) & 0x3FFF),
            ((byte)'V', (byte)'P', (byte)'8', (byte)'L') =>
                (1 + ((d[22] & 0x3F) << 8 | d[21]), 1 + ((d[24] & 0x0F) << 10 | d[23] << 2 | (d[22] & 0xC0) >> 6)),
            _ => null,
        };
    }

    private static (int, int)? Jpeg(ReadOnlySpan<byte> d)
    {
        // Walks the markers to the first start-of-frame, which holds height then width.
        int i = 2;
        while (i + 9 < d.Length)
        {
            if (d[i] != 0xFF) return null;
            byte marker = d[i + 1];
            if (marker == 0xFF) { i++; continue; }
            int length = BinaryPrimitives.ReadUInt16BigEndian(d[(i + 2)..]);
            bool frame = marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC);
            if (frame)
                return (BinaryPrimitives.ReadUInt16BigEndian(d[(i + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(d[(i + 5)..]));
            i += 2 + length;
        }
        return null;
    }
}

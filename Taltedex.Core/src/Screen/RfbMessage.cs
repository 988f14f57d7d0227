namespace Taltedex.Core.Screen;

/// <summary>The fixed-size messages a viewer sends, and the version-3.8 lengths of theirs to read.</summary>
public static class RfbMessage
{
    /// <summary>Largest accepted cut-text length.</summary>
    public const int MaxCutText = 256 * 1024;

    /// <summary>32-bit little-endian BGRX, the format the image itself is kept in.</summary>
    public static byte[] SetPixelFormat() =>
        [
            // message, padding,   bpp, depth, big-endian, true-colour,     max r, max g, max b
            0, 0, 0, 0, 32, 24,   0,   1,     0,          255, 0, 255, 0, 255,
            16, 8, 0, 0, 0, 0,
        ];

    /// <summary>Tell the server what kind of pixels this viewer can take.</summary>
    public static byte[] SetEncodings(IReadOnlyList<int>? list = null)
    {
        // A null list sends the default Encodings.
        list ??= Encodings;
        // The bytes are type 2, one padding byte and a 16-bit big-endian count. Each encoding
        // follows as 32-bit big-endian two's complement, so -25 is sent as FF FF FF E7.
        var bytes = new List<byte> { 2, 0, (byte)(list.Count >> 8 & 0xFF), (byte)(list.Count & 0xFF) };
        foreach (var enc in list) bytes.AddRange(Be32((uint)enc));
        return [.. bytes];
    }

    /// <summary>Ask for the picture now, or only what changed since the last full one.</summary>
    public static byte[] UpdateRequest(bool incremental, int width, int height)
    {
        // The bytes are type 3 and the incremental flag, then x and y as zero, so the request
        // always covers the whole screen from its origin.
        var bytes = new List<byte> { 3, incremental ? (byte)1 : (byte)0, 0, 0, 0, 0 };
        bytes.AddRange(Be16(width));
        bytes.AddRange(Be16(height));
        return [.. bytes];
    }

    /// <summary>A key going down or up.</summary>
    public static byte[] Key(uint keysym, bool down)
    {
        // The bytes are type 4, the down flag, two padding bytes, then the keysym.
        var bytes = new List<byte> { 4, down ? (byte)1 : (byte)0, 0, 0 };
        bytes.AddRange(Be32(keysym));
        return [.. bytes];
    }

    /// <summary>The pointer's position and which buttons are held.</summary>
    public static byte[] Pointer(byte mask, int x, int y)
    {
        var bytes = new List<byte> { 5, mask };
        bytes.AddRange(Be16(x));
        bytes.AddRange(Be16(y));
        return [.. bytes];
    }

    /// <summary>Text to place on the remote clipboard, in Latin-1.</summary>
    public static byte[] CutText(ReadOnlySpan<byte> latin1)
    {
        // The bytes are type 6 and three padding bytes, then the 32-bit length and the text.
        var list = new List<byte> { 6, 0, 0, 0 };
        list.AddRange(Be32((uint)latin1.Length));
        foreach (var b in latin1) list.Add(b);
        return [.. list];
    }

    /// <summary>The encodings this viewer will take, best first.</summary>
    // Tight, CopyRect, Raw, JPEG quality 7, compression level 2, LastRect, DesktopSize, ExtendedDesktopSize.
    public static readonly IReadOnlyList<int> Encodings = [7, 1, 0, -25, -254, -224, -223, -308];

    private static byte[] Be16(int value)
    {
        // Out-of-range values clamp instead of wrapping: -3 becomes 00 00 and 70000 becomes FF FF.
        var high = Math.Max(0, Math.Min(0xFFFF, value));
        return [(byte)(high >> 8 & 0xFF), (byte)(high & 0xFF)];
    }

    /// <summary>
    /// The most significant byte comes first.
    /// </summary>
    private static byte[] Be32(uint value) => [(byte)(value >> 24), (byte)(value >> 16 & 0xFF), (byte)(value >> 8 & 0xFF), (byte)(value & 0xFF)];
}

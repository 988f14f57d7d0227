namespace Taltedex.Core.Screen;

/// <summary>The remote screen as one image, built from whatever the server sends.</summary>
public sealed class ScreenFramebuffer
{
    /// <summary>Largest accepted side of the remote image.</summary>
    public const int MaxSide = 8192;

    /// <summary>Largest accepted image in bytes.</summary>
    public const int MaxBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Pixels are stored row by row with no padding, four bytes each in B, G, R, 0 order.
    /// </summary>
    private readonly byte[] pixels;

    /// <summary>Width in pixels.</summary>
    public int Width { get; }
    /// <summary>Height in pixels.</summary>
    public int Height { get; }
    private int Stride => Width * 4;

    /// <summary>Whether a view of this size may be created at all.</summary>
    public static bool Allowed(int width, int height) =>
        width > 0 && height > 0 && width <= MaxSide && height <= MaxSide && (long)width * height * 4 <= MaxBytes;

    /// <summary>Create, or refuse an implausible size.</summary>
    public static ScreenFramebuffer? Create(int width, int height) => Allowed(width, height) ? new ScreenFramebuffer(width, height) : null;

    private ScreenFramebuffer(int width, int height) { Width = width; Height = height; pixels = new byte[width * height * 4]; }

    /// <summary>Whether a rectangle lies entirely within the image.</summary>
    public bool Contains(int x, int y, int w, int h) => x >= 0 && y >= 0 && w >= 0 && h >= 0 && x + w <= Width && y + h <= Height;

    /// <summary>Copy rows into a rectangle. The rectangle must fit.</summary>
    public void WriteRaw(int x, int y, int w, int rows, ReadOnlySpan<byte> source)
    {
        // The caller must already have checked Contains. The source must hold rows * w * 4 bytes,
        // or Slice throws.
        if (w <= 0) return;
        for (var row = 0; row < rows; row++) source.Slice(row * w * 4, w * 4).CopyTo(pixels.AsSpan((y + row) * Stride + x * 4));
    }

    /// <summary>Move a rectangle to another place.</summary>
    public void CopyRect(int x, int y, int w, int h, int fromX, int fromY)
    {
        if (w <= 0 || h <= 0) return;
        for (var row = 0; row < h; row++)
        {
            // When the destination lies below the source, rows are copied bottom-up so overlapping
            // source rows are read before they are overwritten.
            var line = y > fromY ? h - 1 - row : row;
            Buffer.BlockCopy(pixels, (fromY + line) * Stride + fromX * 4, pixels, (y + line) * Stride + x * 4, w * 4);
        }
    }

    /// <summary>Fill a rectangle with one colour.</summary>
    public void Fill(int x, int y, int w, int h, byte r, byte g, byte b)
    {
        if (w <= 0 || h <= 0) return;
        var at = y * Stride + x * 4;
        // The first row is written pixel by pixel, then copied to every remaining row.
        for (var i = 0; i < w; i++) { pixels[at + i * 4] = b; pixels[at + i * 4 + 1] = g; pixels[at + i * 4 + 2] = r; pixels[at + i * 4 + 3] = 0; }
        for (var row = 1; row < Math.Max(1, h); row++) Buffer.BlockCopy(pixels, at, pixels, (y + row) * Stride + x * 4, w * 4);
    }

    /// <summary>Copy tightly packed colours into a rectangle.</summary>
    public void WriteRgb(int x, int y, int w, int h, ReadOnlySpan<byte> rgb)
    {
        for (var row = 0; row < h; row++)
        {
            var at = (y + row) * Stride + x * 4;
            var from = row * w * 3;
            // Input is R, G, B triples. They are stored reversed as B, G, R, with 0 in the fourth
            // byte.
            for (var i = 0; i < w; i++) { pixels[at + i * 4] = rgb[from + i * 3 + 2]; pixels[at + i * 4 + 1] = rgb[from + i * 3 + 1]; pixels[at + i * 4 + 2] = rgb[from + i * 3]; pixels[at + i * 4 + 3] = 0; }
        }
    }

    /// <summary>Decode a JPEG and draw it into a rectangle, scaled to fit. False if unreadable.</summary>
    public bool DrawJpeg(ReadOnlySpan<byte> data, int x, int y, int w, int h, IScreenJpegDecoder? decoder = null)
    {
        // The data needs the JPEG start marker FF D8 and more than three bytes, or it is rejected
        // before decoding.
        if (w <= 0 || h <= 0 || data.Length <= 3 || data[0] != 0xFF || data[1] != 0xD8) return false;
        ScreenJpegImage? decoded;
        // Any decoder exception becomes false and leaves the image untouched.
        try { decoded = (decoder ?? ScreenJpeg.Decoder).Decode(data); } catch (Exception) { return false; }
        if (decoded is not { Width: > 0 and var dw, Height: > 0 and var dh, Rgb.Length: var len } || len < dw * dh * 3) return false;
        for (var row = 0; row < h; row++)
        {
            // This is nearest-neighbour scaling. For a source 100 wide drawn 50 wide, column 10
            // samples sx = 10 * 100 / 50 = 20. The long keeps the product from overflowing.
            var sy = (int)((long)row * dh / h);
            var at = (y + row) * Stride + x * 4;
            for (var col = 0; col < w; col++)
            {
                var sx = (int)((long)col * dw / w);
                var from = (sy * dw + sx) * 3;
                pixels[at + col * 4] = decoded.Rgb[from + 2]; pixels[at + col * 4 + 1] = decoded.Rgb[from + 1]; pixels[at + col * 4 + 2] = decoded.Rgb[from]; pixels[at + col * 4 + 3] = 0;
            }
        }
        return true;
    }

    /// <summary>Copy of the whole image, for a test that shows what is on screen.</summary>
    public byte[] Snapshot() => (byte[])pixels.Clone();

    /// <summary>One pixel as RGB, for testing without making a screenshot. Clamped to the image.</summary>
    public (byte R, byte G, byte B) Pixel(int x, int y)
    {
        // Out-of-range coordinates clamp to the edge, so (-5, Height + 3) reads column 0 of the
        // last row.
        var i = Math.Min(Height - 1, Math.Max(0, y)) * Stride + Math.Min(Width - 1, Math.Max(0, x)) * 4;
        return (pixels[i + 2], pixels[i + 1], pixels[i]);
    }

    /// <summary>Colours of five points, as hex, for a quick check that a picture changed.</summary>
    public string Probe()
    {
        // Five points give 30 hex characters, six per point.
        var points = new[] { (.25, .25), (.75, .25), (.5, .5), (.25, .75), (.75, .75) };
        return string.Concat(points.Select(point =>
        {
            var (r, g, b) = Pixel((int)(Width * point.Item1), (int)(Height * point.Item2));
            return $"{r:x2}{g:x2}{b:x2}";
        }));
    }

    /// <summary>Colours as tightly packed BGR, for a bitmap that will be shown.</summary>
    public byte[] Bgr()
    {
        var bgr = new byte[Width * Height * 3];
        // The fourth byte of each pixel is dropped and the stored byte order is kept.
        for (var p = 0; p < Width * Height; p++) { bgr[p * 3] = pixels[p * 4]; bgr[p * 3 + 1] = pixels[p * 4 + 1]; bgr[p * 3 + 2] = pixels[p * 4 + 2]; }
        return bgr;
    }
}

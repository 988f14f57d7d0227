using System.Buffers;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Taltedex.Typeset
{
    /// <summary>Pure-managed RGBA color.</summary>
    public readonly record struct MathColor(byte R, byte G, byte B, byte A = 255);

    /// <summary>
    /// Renderer output: a BGRA8888 raster plus enough layout metadata
    /// to composite it at a given font size. No UI types, no GPU handle.
    /// </summary>
    public sealed record MathPicture(
        int Width,
        int Height,
        int Stride,
        byte[] Bgra,
        double Scale,
        double BaselineY)
    {
        /// <summary>Encode to PNG via Skia.</summary>
        public byte[] EncodePng()
        {
            using var bmp = Bitmap();
            using var data = bmp.Encode(SKEncodedImageFormat.Png, quality: 100);
            // ToArray copies the bytes out, so the result outlives the disposed Skia objects.
            return data.ToArray();
        }

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it.
        /// </summary>
        internal SKBitmap Bitmap()
        {
            var bmp = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            // Copies each row of Bgra into the pixel memory, so it must already be premultiplied
            // BGRA.
            var pixels = bmp.GetPixels();
            for (int y = 0; y < Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(Bgra, y * Stride, pixels + y * bmp.RowBytes, Width * 4);
            return bmp;
        }
    }
}

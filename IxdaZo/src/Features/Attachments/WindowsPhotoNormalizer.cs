/*
 * Opens the source for shared reading and decodes it, then either copies an animated GIF unchanged
 * or takes the still-image path. That path computes an upright target size, asks the decoder for
 * scaled, upright BGRA pixels and samples their alpha to choose PNG or JPEG. It then encodes that
 * same buffer into the folder. The decoder's stream must stay open until the pixel fetch, which
 * the using declarations ensure.
 */
using System.IO;

using Taltedex.Core.Attachments;

using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaZo.Features.Attachments;

/// <summary>
/// Turns a picked image into an attachment file. Animated GIFs are copied unchanged. Every other image is decoded,
/// turned upright, downscaled so its longest side is at most <see cref="MaxPixel"/>, and re-encoded. The result is
/// PNG when the image has transparency and JPEG otherwise.
/// </summary>
internal sealed class WindowsPhotoNormalizer : IPhotoNormalizer
{
    /// The longest side allowed on disk. Larger images are resized down to this; smaller ones keep their size.
    public const uint MaxPixel = 3072;

    /// JPEG quality used when the image is saved as JPEG.
    public const float Quality = 0.85f;

    public async Task<NormalizedPhoto> NormalizeAsync(string source, string stem, string folder, CancellationToken ct)
    {
        // Sharing Write and Delete lets the file open even while another process holds it for
        // writing or deletion.
        await using var src = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 65536, useAsync: true);
        using var stream = src.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Cancellation is checked only here and after the pixel fetch, so encoding runs to
        // completion once started.
        ct.ThrowIfCancellationRequested();

        if (decoder.DecoderInformation == null)
        {
            throw new InvalidDataException("No Windows codec could read this image.");
        }

        // An animated GIF would lose its animation on re-encoding, so it is copied as it is.
        if (decoder.DecoderInformation.CodecId == BitmapDecoder.GifDecoderId && decoder.FrameCount > 1)
        {
            string gifPath = Path.Combine(folder, stem + ".gif");
            // An existing file with the same stem and extension is replaced.
            File.Copy(source, gifPath, overwrite: true);
            // Reports the raw frame size, not the oriented size used on the still-image path.
            return new NormalizedPhoto(gifPath, stem + ".gif", new FileInfo(gifPath).Length, (int)decoder.PixelWidth, (int)decoder.PixelHeight);
        }

        // Sizes after the EXIF orientation is applied.
        uint orientedWidth = decoder.OrientedPixelWidth;
        uint orientedHeight = decoder.OrientedPixelHeight;

        if (orientedWidth == 0 || orientedHeight == 0)
        {
            throw new InvalidDataException("Image has empty dimensions.");
        }

        // Scale the longer side down to MaxPixel, keeping at least one pixel per side.
        double scale = Math.Min(1.0, (double)MaxPixel / Math.Max(1u, Math.Max(orientedWidth, orientedHeight)));
        // Example: 4000x3000 gives scale 0.768, so the target is 3072x2304, while 1000x800 keeps
        // scale 1 and stays 1000x800.
        uint targetWidth = Math.Max(1u, (uint)Math.Round(orientedWidth * scale));
        uint targetHeight = Math.Max(1u, (uint)Math.Round(orientedHeight * scale));

        // The transform's scaled size is applied before orientation, so for a 90 or 270 degree
        // turn the target sides are swapped here and come out as targetWidth by targetHeight after
        // rotation.
        bool rotated = orientedWidth != decoder.PixelWidth;
        var transform = new BitmapTransform
        {
            ScaledWidth = rotated ? targetHeight : targetWidth,
            ScaledHeight = rotated ? targetWidth : targetHeight,
            InterpolationMode = BitmapInterpolationMode.Fant,
        };

        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);

        byte[] bgra = pixels.DetachPixelData();
        ct.ThrowIfCancellationRequested();
        // This is the length that SetPixelData below is told to expect, and the product is taken
        // as long so it cannot overflow.
        long expectedBytes = (long)targetWidth * targetHeight * 4;
        if (expectedBytes > 0 && bgra.Length != expectedBytes)
        {
            throw new InvalidDataException("The decoded picture's buffer didn't match its size.");
        }

        // Sources whose alpha mode is Ignore skip the scan and are always saved as JPEG.
        bool hasTransparency = decoder.BitmapAlphaMode != BitmapAlphaMode.Ignore && HasTransparency(bgra);
        string outName = stem + (hasTransparency ? ".png" : ".jpg");
        string filePath = Path.Combine(folder, outName);

        Directory.CreateDirectory(folder);
        // FileMode.Create truncates any existing file with this name.
        await using (var dest = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, useAsync: true))
        {
            using var dstStream = dest.AsRandomAccessStream();
            BitmapEncoder encoder = hasTransparency
                ? await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, dstStream)
                : await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, dstStream,
                    new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(Quality, PropertyType.Single) });
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                hasTransparency ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore,
                targetWidth,
                targetHeight,
                96,
                96,
                bgra);
            await encoder.FlushAsync();
        }

        // This runs after the stream is closed, so the reported length covers the flushed data.
        return new NormalizedPhoto(filePath, outName, new FileInfo(filePath).Length, (int)targetWidth, (int)targetHeight);
    }

    // Samples about 4096 pixels spread over the image and reports whether any of them is not fully opaque.
    private static bool HasTransparency(byte[] bgra)
    {
        const int sampleStride = 4096;
        int pixelCount = bgra.Length / 4;
        // Example: 3072x2304 is 7,077,888 pixels, which gives step 1728 and about 4096 samples,
        // while images under 4096 pixels get step 1 and every pixel is read.
        int step = Math.Max(1, pixelCount / sampleStride);
        for (int sample = 0; sample < pixelCount; sample += step)
        {
            // In BGRA each pixel's fourth byte is its alpha.
            if (bgra[sample * 4 + 3] < 255)
            {
                return true;
            }
        }
        return false;
    }
}

/*
 * Turns a source image path into an attachment file in the given folder, named from the stem plus
 * an extension chosen by content. The codec and frame count from one decode pick between a byte
 * copy and a pixel round trip. On the round trip, the target size is computed in oriented space
 * and pixels are pulled as straight BGRA. A sampled alpha check then picks the encoder, and the
 * written file's size and dimensions form the result. Cancellation is checked only after decoding
 * and after pixel extraction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using System.IO;
using Taltedex.Core.Attachments;

namespace IxdaZo.Features.Attachments;

/// <summary>
/// Photo / GIF normalization backed by the in-box Windows Imaging
/// Component, reached straight through the WinRT projection.
///
/// Multi-frame GIFs are passed through unchanged. Everything else is
/// decoded with EXIF orientation honored and color managed to sRGB,
/// downscaled when the long edge exceeds 3072 px
/// (`InterpolationMode = Fant`), and re-encoded as PNG when the image
/// carries transparency, otherwise as JPEG (`ImageQuality = 0.85`).
/// </summary>
internal sealed class WindowsPhotoNormalizer : IPhotoNormalizer
{
    public const uint MaxPixel = 3072;
    public const double Quality = 0.85;

    public async Task<NormalizedPhoto> NormalizeAsync(string source, string stem, string folder, CancellationToken ct)
    {
        var file = await StorageFile.GetFileFromPathAsync(source);
        using (var read = await file.OpenReadAsync())
        {
            var decoder = await BitmapDecoder.CreateAsync(read);
            ct.ThrowIfCancellationRequested();

            // Animated GIF with frames → pass the original bytes
            // through unchanged (no transcode — it would drop the
            // frames).
            if (decoder.DecoderInformation.CodecId == BitmapDecoder.GifDecoderId && decoder.FrameCount > 1)
            {
                var gifDest = Path.Combine(folder, stem + ".gif");
                File.Copy(source, gifDest, overwrite: true);
                // Reports the raw frame size, not the oriented size; the copy replaces any
                // existing file with that name.
                return new NormalizedPhoto(gifDest, stem + ".gif", new FileInfo(gifDest).Length, (int)decoder.PixelWidth, (int)decoder.PixelHeight);
            }

            var (width, height) = (decoder.OrientedPixelWidth, decoder.OrientedPixelHeight);
            // Scale is capped at 1, so small images are never enlarged, and Max(1u, …) avoids
            // dividing by a zero edge. Example: 4000×3000 gives 3072/4000 = 0.768, so the target
            // is 3072×2304.
            var scale = Math.Min(1.0, MaxPixel / (double)Math.Max(1u, Math.Max(width, height)));
            var targetWidth = (uint)Math.Max(1, Math.Round(width * scale));
            var targetHeight = (uint)Math.Max(1, Math.Round(height * scale));

            // When orientation swaps the axes, the transform gets the target size in the unrotated
            // frame, so the oriented pixels come out as targetWidth × targetHeight, matching what
            // SetPixelData declares.
            var swapped = width != decoder.PixelWidth; // EXIF rotated
            var transform = new BitmapTransform
            {
                ScaledWidth = swapped ? targetHeight : targetWidth,
                ScaledHeight = swapped ? targetWidth : targetHeight,
                InterpolationMode = BitmapInterpolationMode.Fant,
            };

            var provider = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Straight,
                transform,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb);
            var bgra = provider.DetachPixelData();
            ct.ThrowIfCancellationRequested();

            // PNG needs both an alpha channel reported by the decoder and a sampled pixel that is
            // not fully opaque; otherwise alpha is dropped for JPEG.
            var keepPng = decoder.BitmapAlphaMode != BitmapAlphaMode.Ignore && HasTransparency(bgra);
            var name = stem + (keepPng ? ".png" : ".jpg");
            var destination = Path.Combine(folder, name);

            var folderObj = await StorageFolder.GetFolderFromPathAsync(folder);
            var outFile = await folderObj.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
            using (var write = await outFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                BitmapEncoder encoder;
                if (keepPng)
                {
                    encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, write);
                }
                else
                {
                    var options = new BitmapPropertySet
                    {
                        ["ImageQuality"] = new BitmapTypedValue(Quality, Windows.Foundation.PropertyType.Single),
                    };
                    encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, write, options);
                }

                encoder.SetPixelData(
                    BitmapPixelFormat.Bgra8,
                    keepPng ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore,
                    targetWidth,
                    targetHeight,
                    96,
                    96,
                    bgra);
                await encoder.FlushAsync();
            }
            // The length is read after the write stream's block has closed and the encoder has
            // flushed.
            return new NormalizedPhoto(destination, name, new FileInfo(destination).Length, (int)targetWidth, (int)targetHeight);
        }
    }

    private static bool HasTransparency(byte[] bgra)
    {
        var count = bgra.Length / 4;
        // Checks about 4096 evenly spaced pixels, e.g. 7,077,888 pixels give a step of 1728; alpha
        // is the fourth byte of each pixel. An empty buffer returns false.
        var step = Math.Max(1, count / 4096);
        for (var i = 0; i < count; i += step)
        {
            if (bgra[i * 4 + 3] < 255)
            {
                return true;
            }
        }
        return false;
    }
}

using System.Runtime.InteropServices.WindowsRuntime;
using Taltedex.Core.Browser;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Browser;

/// <summary>
/// The WinUI <see cref="IBrowserImageDecoder"/>. WIC is a Windows integration API and
/// lives here rather than in the portable core. It hands back BGRA with the alpha byte
/// pinned opaque, which is what the overlay's <c>WriteableBitmap</c> asks for.
/// </summary>
internal sealed class WicBrowserImageDecoder : IBrowserImageDecoder
{
    public static readonly WicBrowserImageDecoder Instance = new();

    public BrowserDecodedImage? Decode(byte[] jpeg)
    {
        // Input under four bytes returns null without reaching either decoder.
        if (jpeg.Length < 4)
        {
            return null;
        }

        try
        {
            // The caller blocks until WIC finishes. Every await inside uses ConfigureAwait(false),
            // so a caller blocking on the UI thread is not waited on by its own continuations.
            return DecodeWicAsync(jpeg).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // COM not available in this context, or codec missing — the managed
            // decoder returns null for the same bytes if they are garbage.
            return ManagedBrowserImageDecoder.Instance.Decode(jpeg);
        }
    }

    private static async Task<BrowserDecodedImage?> DecodeWicAsync(byte[] jpeg)
    {
        using InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(jpeg.AsBuffer()).AsTask().ConfigureAwait(false);
        // Writing leaves the position at the end. The decoder must read from the start.
        stream.Seek(0);

        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream).AsTask()
                                                  .ConfigureAwait(false);
        int width = (int)decoder.PixelWidth;
        int height = (int)decoder.PixelHeight;
        // A frame with no pixels returns null, the same as unreadable bytes.
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        // No transform, EXIF rotation or colour management, so pixels keep their stored size and
        // orientation at four bytes each. For example, 1280×720 gives 3,686,400 bytes.
        PixelDataProvider pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage).AsTask().ConfigureAwait(false);

        byte[] bytes = pixels.DetachPixelData();
        // A JPEG has no alpha; WIC reports its X byte inconsistently — pin it opaque.
        for (int i = 3; i < bytes.Length; i += 4)
        {
            bytes[i] = 255;
        }

        return new BrowserDecodedImage(width, height, bytes);
    }
}

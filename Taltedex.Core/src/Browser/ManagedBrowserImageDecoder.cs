using Taltedex.Core.Screen;

namespace Taltedex.Core.Browser;

/// <summary>
/// Decodes a streamed JPEG into BGRA. Intended to run off the UI thread.
/// </summary>
public sealed class ManagedBrowserImageDecoder : IBrowserImageDecoder
{
    public static readonly ManagedBrowserImageDecoder Instance = new();

    public BrowserDecodedImage? Decode(byte[] jpeg)
    {
        // Inputs under 4 bytes return null without reaching the decoder.
        if (jpeg.Length < 4) return null;
        try
        {
            var image = ScreenJpeg.Decoder.Decode(jpeg);
            if (image is null) return null;

            var pixels = image.Width * image.Height;
            var bgra = new byte[pixels * 4];
            var rgb = image.Rgb;
            // The source is packed RGB, 3 bytes per pixel. Each pixel becomes 4 bytes with red and
            // blue swapped and alpha fixed at 255.
            for (var i = 0; i < pixels; i++)
            {
                var s = i * 3;
                var d = i * 4;
                bgra[d] = rgb[s + 2];
                bgra[d + 1] = rgb[s + 1];
                bgra[d + 2] = rgb[s];
                bgra[d + 3] = 255;
            }

            return new BrowserDecodedImage(image.Width, image.Height, bgra);
        }
        // A corrupt or truncated frame yields no image instead of an exception.
        catch (Exception) { return null; }
    }
}

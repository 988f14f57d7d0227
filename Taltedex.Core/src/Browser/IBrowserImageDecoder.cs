namespace Taltedex.Core.Browser;

/// <summary>Turns a streamed JPEG into BGRA pixels, or null when it cannot.</summary>
public interface IBrowserImageDecoder
{
    BrowserDecodedImage? Decode(byte[] jpeg);
}

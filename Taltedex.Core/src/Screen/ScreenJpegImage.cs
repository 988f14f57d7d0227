namespace Taltedex.Core.Screen;

/// A raw 8-bit interleaved RGB frame of the given size.
public sealed record ScreenJpegImage(int Width, int Height, byte[] Rgb);

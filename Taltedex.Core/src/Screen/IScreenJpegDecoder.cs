/*
 * A decoder that turns a JPEG byte span into a screen image.
 */
using System;

namespace Taltedex.Core.Screen;

public interface IScreenJpegDecoder
{
    ScreenJpegImage Decode(ReadOnlySpan<byte> jpeg);
}

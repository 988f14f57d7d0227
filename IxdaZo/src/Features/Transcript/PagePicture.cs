using Taltedex.Core.Transcripts;

namespace IxdaZo.Features.Transcript;

/// <summary>
/// A picture of a single scanned page plus the display size assigned to it.
/// </summary>
/// <param name="Pixels">The pixels of the page.</param>
/// <param name="Width">The width, in device-independent pixels, assigned to the page on screen.</param>
/// <param name="Height">The height, in device-independent pixels, the page will occupy on screen.</param>
public sealed record PagePicture(PagePixels Pixels, double Width, double Height);

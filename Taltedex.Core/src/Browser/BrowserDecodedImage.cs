namespace Taltedex.Core.Browser;

/// <summary>
/// A decoded frame in opaque BGRA. Rows run top to bottom, so it can be uploaded with
/// a single stride and no per-pixel work left on the UI thread.
/// </summary>
public sealed record BrowserDecodedImage(int Width, int Height, byte[] Bgra);

using System.Globalization;
namespace Taltedex.Core.Screen;
/// <summary>
/// The delivery state a presenting surface reports about itself: what arrived,
/// how big it is, and how the decoding went.
/// </summary>
public record struct ScreenPacing()
{
    /// <summary>
    /// Paintable rectangles that arrived.
    /// </summary>
    public int Frames { get; set; }
    /// <summary>
    /// Rectangles behind Frames.
    /// </summary>
    public int Rects { get; set; }
    /// <summary>
    /// Decodes that ran on the presenting surface's own loop.
    /// </summary>
    public int MainThreadDecodes { get; set; }
    /// <summary>
    /// Median decode time in milliseconds.
    /// </summary>
    public double P50Ms { get; set; }
    /// <summary>
    /// 95th percentile decode time in milliseconds.
    /// </summary>
    public double P95Ms { get; set; }
    /// <summary>
    /// World revision the reporter last presented.
    /// </summary>
    public int Serial { get; set; }
    /// <summary>
    /// Width of the presented world in pixels at the time of the report.
    /// </summary>
    public int Width { get; set; }
    /// <summary>
    /// Height of the presented world in pixels at the time of the report.
    /// </summary>
    public int Height { get; set; }
    /// <summary>
    /// Label of the reporting probe.
    /// </summary>
    public string Probe { get; set; } = "";
    /// <summary>
    /// JPEG rectangles that did not decode.
    /// </summary>
    public int FailedJpegs { get; set; }
    /// <summary>
    /// The line a probe compares across devices: revision, geometry, main-loop
    /// decodes and decode timing.
    /// </summary>
    public readonly string Summary => string.Create(CultureInfo.InvariantCulture,
        $"frames={Frames} rects={Rects} size={Width}x{Height} mainDecodes={MainThreadDecodes} p50={P50Ms:F1} p95={P95Ms:F1} serial={Serial} probe={Probe}");
}

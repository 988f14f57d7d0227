namespace Taltedex.Core.Browser;

/// <summary>
/// What the stream looks like downstream: frame count, median and 95th-percentile
/// frame interval in milliseconds, and decodes that ran on the main thread.
/// </summary>
public readonly record struct BrowserPacing(
    int Frames = 0,
    double MedianMs = 0,
    double P95Ms = 0,
    int MainThreadDecodes = 0)
{
    public static BrowserPacing From(IReadOnlyList<double> intervals, int frames, int mainThreadDecodes)
    {
        var sorted = intervals.OrderBy(x => x).ToArray();
        // Intervals are in seconds and reported in ms. The index rounds down: with 10 intervals
        // p50 is sorted[4] and p95 is sorted[8]. No intervals gives 0.
        double At(double q) => sorted.Length == 0 ? 0
            : sorted[Math.Min(sorted.Length - 1, (int)((sorted.Length - 1) * q))] * 1000;
        return new BrowserPacing(frames, At(0.5), At(0.95), mainThreadDecodes);
    }

    public string Summary =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"frames={Frames} p50={MedianMs:0} p95={P95Ms:0} mainDecodes={MainThreadDecodes}");
}

namespace Taltedex.Core.Composer;

/// <summary>
/// A bounded meter on one usage block's Usage tab — how `/usage` reads in the terminal: 98% left,
/// Resets 10:22 PM, and a "Pace" line that compares how much has been used to how much of the window has
/// elapsed. <see cref="Left"/> is the fraction left (0–1, so the progress colour thresholds and the bar
/// both read it as "full = lots left"); <see cref="Elapsed"/> is the fraction of the window already gone.
/// </summary>
public sealed record UsageGauge(
    string Id,
    string Title,
    double Left,
    string? Reset = null,
    DateTimeOffset? ResetsAt = null,
    double? Elapsed = null,
    UsagePace? Pace = null)
{
    public string LeftText => UsageLimitsModel.Percent(Left) + " left";

    /// <summary>
    /// OfType drops a null Reset, so Detail is then just the left text with no trailing separator.
    /// </summary>
    public string Detail => string.Join(" · ", new[] { LeftText, Reset }.OfType<string>());

    /// <summary>
    /// Low implies Warning; exactly 0.1 left counts as Warning but not Low.
    /// </summary>
    public bool Low => Left < 0.1;

    public bool Warning => Left < 0.25;
}

namespace Taltedex.Core.Composer;

/// <summary>A date in plain words, said to the minute.</summary>
public static class UsageDates
{
    /// <summary>
    /// Empty or unreadable text gives null; text without an offset is read as UTC.
    /// </summary>
    public static DateTimeOffset? Parse(string? text) =>
        string.IsNullOrEmpty(text) || !DateTimeOffset.TryParse(
            text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? null : d;

    public static string Until(DateTimeOffset date, DateTimeOffset now)
    {
        // Rounds up, so 30 seconds left reads "in 1m", and anything at or past now reads "soon".
        int m = (int)Math.Ceiling((date - now).TotalMinutes);
        if (m <= 0) return "soon";
        // Days hide minutes: 4590 minutes is 3d 4h 30m but reads "in 3d 4h".
        int d = m / 1440, h = m % 1440 / 60, min = m % 60;
        return d > 0 ? h > 0 ? $"in {d}d {h}h" : $"in {d}d"
             : h > 0 ? min > 0 ? $"in {h}h {min}m" : $"in {h}h"
             : $"in {min}m";
    }
}

/// <summary>
/// How a window's remaining allowance lines up with the time left until it resets.
/// </summary>
public abstract record UsagePace
{
    /// <summary>On pace to last until the window resets.</summary>
    public sealed record Steady : UsagePace;

    /// <summary>At this rate the window is already gone.</summary>
    public sealed record UsedUp : UsagePace;

    /// <summary>The allowance lasts <see cref="When"/> at this rate.</summary>
    /// <param name="When">
    /// Plain words, said to the minute: "in 12m", "in 3d 4h".
    /// </param>
    public sealed record RunsOut(string When) : UsagePace;

    /// <summary>
    /// Steady takes the default phrase.
    /// </summary>
    public string Text => this switch
    {
        UsedUp => "Used up",
        RunsOut r => $"Runs out {r.When} at this pace",
        _ => "On pace to last until it resets",
    };
}

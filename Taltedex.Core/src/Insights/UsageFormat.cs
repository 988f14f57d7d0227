using System.Globalization;

namespace Taltedex.Core.Insights;

/// <summary>
/// Compact display formats for Usage. Pure value-to-text conversions.
/// </summary>
public static class UsageFormat
{
    /// <summary>
    /// The day counts offered for usage periods, in this order.
    /// </summary>
    public static readonly int[] Periods = { 7, 30, 90 };

    /// <summary>Compact counts: <c>84142 → 84.1K</c>, <c>26941155 → 26.9M</c>.</summary>
    public static string Compact(long value)
    {
        // Taking the absolute value as a double avoids the overflow Math.Abs throws for
        // long.MinValue.
        var n = Math.Abs((double)value);
        var sign = value < 0 ? "-" : "";
        string Scaled(double divisor, string unit)
        {
            // From 99.95 up, the decimal is dropped: 123456 gives "123K", not "123.5K".
            var s = (n / divisor).ToString(
                n / divisor >= 99.95 ? "F0" : "F1",
                CultureInfo.InvariantCulture
            );
            // Whole results lose the ".0", so 1000 shows as "1K".
            if (s.EndsWith(".0", StringComparison.Ordinal)) s = s[..^2];
            return sign + s + unit;
        }
        if (n < 1000) return sign + ((long)n).ToString(CultureInfo.InvariantCulture);
        // The cutoff sits at 999_500 because anything from there would round to "1000K". For
        // example, 999_500 falls through to M and shows as "1M".
        if (n < 999_500) return Scaled(1000, "K");
        if (n < 999_500_000) return Scaled(1_000_000, "M");
        return Scaled(1_000_000_000, "B");
    }

    public static string Compact(long? value) => value is { } v ? Compact(v) : "—";

    /// <summary>"$4.72" with &lt;$0.01 for tiny positives, compact for ≥1000.</summary>
    public static string Cost(double? value)
    {
        // NaN and infinity show the same dash as a missing cost.
        if (value is not { } v || double.IsNaN(v) || double.IsInfinity(v)) return "—";
        // Tiny positive costs show as "<$0.01" rather than "$0.00". Small negatives fall through
        // to F2.
        if (v > 0 && v < 0.01) return "<$0.01";
        // Costs from 1000 up are rounded to whole dollars, then compacted. For example, 1234.5
        // becomes 1235, which shows as "$1.2K".
        if (v >= 1000) return "$" + Compact((long)Math.Round(v, MidpointRounding.AwayFromZero));
        return "$" + v.ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unlike Compact, this uses the current culture's digit grouping. Zero reads "0 sessions".
    /// </summary>
    public static string Sessions(long? count) =>
        count switch { null => "—", 1 => "1 session", var n => $"{n!.Value.ToString("N0", CultureInfo.CurrentCulture)} sessions" };

    public static string Actions(long count) => count == 1 ? "1 action" : $"{count} actions";

    /// <summary>"26 sessions · $9.92" — only the measured facts.</summary>
    public static string ModelLine(UsageReport.Model m) =>
        string.Join(" · ", new[] { m.Sessions is { } s ? Sessions(s) : null, m.Cost is { } c ? Cost(c) : null }.OfType<string>());

    public static string Period(int days) => $"Last {days} Days";

    /// <summary>
    /// Equal counts mean the same period failed to refresh. Otherwise the numbers shown are from an
    /// earlier period than the one asked for.
    /// </summary>
    public static string RefreshFailedText(int shown, int asked) =>
        shown == asked
            ? "Couldn’t refresh. Showing the last numbers."
            : $"Couldn’t load {asked} days. Showing the last {shown} days.";
}

using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Insights;

public static partial class TileDates
{
    /// <summary>
    /// Reads an ISO-ish timestamp into a DateTimeOffset. null when the text
    /// isn't one. A trailing "Z" or "+01:00"/"-0500" offset is honoured. A bare
    /// date is midnight UTC. A time without an offset is taken in the given
    /// zone (default: this machine's).
    ///
    /// Range-checked: an impossible month, day (for its real month), hour,
    /// minute or second comes back as "no answer" instead of throwing, and a
    /// leap second comes back as the next whole minute.
    /// </summary>
    public static DateTimeOffset? Parse(string? text, TimeZoneInfo? zone = null)
    {
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        var match = IsoRx().Match(value);
        if (!match.Success) return null;

        var year = int.Parse(match.Groups[1].Value);
        var month = int.Parse(match.Groups[2].Value);
        var day = int.Parse(match.Groups[3].Value);
        var hour = match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 0;
        var minute = match.Groups[5].Success ? int.Parse(match.Groups[5].Value) : 0;
        var second = match.Groups[6].Success ? int.Parse(match.Groups[6].Value) : 0;
        // Checked before DaysInMonth below, which throws for a month outside 1–12.
        if (month is < 1 or > 12) return null;
        if (day is < 1 or > 31) return null;          // …and only a day that month has:
        if (hour > 23 || minute > 59 || second > 60) return null;   // a minute has 60 seconds; :60 is a leap second
        // Day must exist in its real month: 2023-02-29 gives null, 2024-02-29 is kept.
        if (day > DateTime.DaysInMonth(year, month)) return null;

        // Seconds (clamped into the minute), plus the fraction when it's written.
        var fraction = match.Groups[7].Success ? double.Parse("0." + match.Groups[7].Value, CultureInfo.InvariantCulture) : 0.0;
        // DateTime rejects second 60, so the time is built at :59 and the second added back:
        // 23:59:60 becomes 00:00:00 the next day.
        var date = new DateTime(year, month, day, hour, minute, Math.Min(second, 59), DateTimeKind.Unspecified)
            .AddSeconds(fraction + (second == 60 ? 1 : 0));

        // An offset with minutes past 59 or beyond ±14:00 is not a real one: no answer.
        var written = match.Groups[8].Value;
        if (match.Groups[8].Success && written != "Z" && (int.Parse(written[^2..]) > 59 || Math.Abs(OffsetMinutes(written)) > 14 * 60)) return null;

        TimeSpan offset;
        // A written offset wins even on a bare date: "2024-05-01+02:00" is midnight at +02:00.
        if (match.Groups[8].Success)
            offset = TimeSpan.FromMinutes(OffsetMinutes(match.Groups[8].Value));
        else if (!match.Groups[4].Success)
            offset = TimeSpan.Zero;                   // a bare date is midnight UTC
        else
            offset = (zone ?? TimeZoneInfo.Local).GetUtcOffset(date);

        return new DateTimeOffset(date, offset);
    }

    /// <summary>Minutes east of UTC for a Z, +HH:MM or -HHMM form; 0 for anything else.</summary>
    public static int OffsetMinutes(string zone)
    {
        if (zone == "Z") return 0;

        // Drops the sign and any colon: "+01:00" and "+0100" both read as 60, "-0500" as -300.
        var digits = zone[1..].Replace(":", "");
        if (digits.Length != 4 || !int.TryParse(digits[..2], out var hh) || !int.TryParse(digits[2..], out var mm))
            return 0;
        return zone[0] == '-' ? -(hh * 60 + mm) : hh * 60 + mm;
    }

    [GeneratedRegex(@"^(\d{4})-(\d{2})-(\d{2})(?:[T ](\d{2}):(\d{2})(?::(\d{2})(?:\.(\d+))?)?)?\s*(Z|[+-]\d{2}:?\d{2})?$")]
    private static partial Regex IsoRx();
}

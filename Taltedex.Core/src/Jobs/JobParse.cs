using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Jobs;

/// <summary>
/// Time-zone helpers for rendering job rows.
/// </summary>
public static class JobClock
{
    static public DateTimeOffset Local(DateTimeOffset d, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(d, zone);

    // A custom zone with a fixed offset and no adjustment rules.
    static public TimeZoneInfo Fixed(int minutesEast) => TimeZoneInfo.CreateCustomTimeZone(
        $"UTC{minutesEast:+0;-0}", TimeSpan.FromMinutes(minutesEast), "fixed", "fixed");

    /// <summary>
    /// The instant of a wall-clock date and time in the given zone. Null when
    /// the date does not exist.
    /// </summary>
    static public DateTimeOffset? FromWall(int y, int mo, int d, int h, int mi, int s, TimeZoneInfo zone)
    {
        if (y is < 1 or > 9998 || mo is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(y, mo)) return null;
        // Adding seconds lets 60 roll over, so 23:59:60 on 31 December becomes 00:00:00 on 1
        // January. The 9998 year cap keeps this within the DateTime range.
        return FromWall(new DateTime(y, mo, d, h, mi, 0).AddSeconds(s), zone);
    }

    static public DateTimeOffset FromWall(DateTime wall, TimeZoneInfo zone)
    {
        // Unspecified kind makes the zone checks treat the value as wall time in that zone.
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(wall))
        {
            // A wall time skipped by a forward shift: read it with the offset
            // from before the gap, then express it in the offset after it.
            var pre = zone.GetUtcOffset(wall.AddHours(-3));
            // For example, 02:30 where +01:00 shifts to +02:00 reads as 02:30+01:00 and returns as
            // 03:30+02:00. Offsets are sampled three hours either side.
            return new DateTimeOffset(wall, pre).ToOffset(zone.GetUtcOffset(wall.AddHours(3)));
        }
        if (zone.IsAmbiguousTime(wall))
        {
            // A repeated wall time resolves to the earliest instant.
            return new DateTimeOffset(wall, zone.GetAmbiguousTimeOffsets(wall).Max());
        }
        return new DateTimeOffset(wall, zone.GetUtcOffset(wall));
    }

    static public int OffsetMinutes(DateTimeOffset at, TimeZoneInfo zone) => (int)zone.GetUtcOffset(at).TotalMinutes;
}

/// <summary>
/// Parses ISO-style date text from documents.
/// </summary>
public static partial class PagesDate
{
    [GeneratedRegex(@"^(\d{4})-(\d{2})-(\d{2})(?:[T ](\d{2}):(\d{2})(?::(\d{2})(?:\.(\d+))?)?)?\s*(Z|[+-]\d{2}:?\d{2})?$")]
    private static partial Regex Iso();

    /// <summary>An explicit offset wins; otherwise date+time reads in the given zone (local by default) and a day-only date at UTC.</summary>
    static public DateTimeOffset? Parse(string? text, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        var m = Iso().Match(s);
        if (!m.Success) return null;
        var year = int.Parse(m.Groups[1].Value);
        var month = int.Parse(m.Groups[2].Value);
        var day = int.Parse(m.Groups[3].Value);
        var hour = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0;
        var minute = m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0;
        var second = m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0;
        // The day is only bounded by 31 here, and FromWall checks the real month length. A second
        // of 60 is allowed.
        if (month is < 1 or > 12 || day is < 1 or > 31 || hour >= 24 || minute >= 60 || second >= 61) return null;
        // ".5" becomes 0.5 s, added below as 5,000,000 ticks.
        var frac = m.Groups[7].Success ? double.Parse("0." + m.Groups[7].Value, CultureInfo.InvariantCulture) : 0d;
        var offset = m.Groups[8].Success ? OffsetMinutes(m.Groups[8].Value) : 0;
        if (Math.Abs(offset) > 14 * 60 || (m.Groups[8].Value.Length > 1 && int.Parse(m.Groups[8].Value[^2..]) > 59)) return null;
        var tz = m.Groups[8].Success ? JobClock.Fixed(offset)
                 : m.Groups[4].Success ? zone
                 : TimeZoneInfo.Utc;
        return JobClock.FromWall(year, month, day, hour, minute, second, tz)?.AddTicks((long)Math.Round(frac * 10_000_000));
    }

    static public int OffsetMinutes(string zone)
    {
        if (zone == "Z") return 0;
        var body = zone[1..].Replace(":", "");
        // "+05:30" and "+0530" both give 330; a body that is not exactly four digits gives 0.
        return (zone.StartsWith('-') ? -1 : 1) * (body.Length == 4 && int.TryParse(body[..2], out var h) && int.TryParse(body[2..], out var m) ? h * 60 + m : 0);
    }
}

/// <summary>
/// One meta-line edge of a row with its spoken form.
/// </summary>
public sealed record RowEdge(string Text, EdgeTone Tone, string Spoken);

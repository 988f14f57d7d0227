using System.Globalization;

namespace Taltedex.Core.Tasks;

/// <summary>
/// A due date the way the office stores it — <c>YYYY-MM-DD</c>, and
/// <c>YYYY-MM-DDTHH:MM:SSoff</c> when it has a time. Old rows may carry <c>+HH:MM</c>
/// without seconds, so the parser keeps both shapes: wire readers must accept what the
/// row already has, and the app only writes the canonical form.
/// </summary>
public readonly record struct TodoDue(System.DateTimeOffset Date, bool HasTime);

/// <summary>
/// Turns the due date the server stored, to the screen.
///
/// <para><b>Placing the day is the one thing a client does.</b> A bare day falls on the
/// device's calendar (or the given zone's), and "due today" is the same rule
/// (<see cref="LocalDay"/>).</para>
/// </summary>
public static class TodoDates
{
    public static TodoDue? Due(string? raw, System.TimeZoneInfo? zone = null)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Trimmed first, so surrounding whitespace does not defeat the ten-character check for a
        // bare day.
        raw = raw!.Trim();
        // A ten-character string that Day rejects still goes to Moment, and anything Moment reads
        // comes back with HasTime set.
        if (raw.Length == 10 && Day(raw, zone) is { } d) return new TodoDue(d, false);
        return Moment(raw) is { } m ? new TodoDue(m, true) : null;
    }

    /// <summary>
    /// <c>YYYY-MM-DD</c> taken as a day on the <b>device's</b> calendar — a calendar
    /// date carries no zone, so writing it as <c>…T00:00:00Z</c> read as this day in
    /// some places and the previous one in others.
    /// </summary>
    public static System.DateTimeOffset? Day(string? raw, System.TimeZoneInfo? zone = null)
    {
        // Parts go through int.TryParse, so this checks the numbers rather than the exact
        // YYYY-MM-DD layout.
        var p = raw!.Split('-');
        if (p.Length != 3 || !int.TryParse(p[0], out int y) || !int.TryParse(p[1], out int mo) ||
            !int.TryParse(p[2], out int dd) || mo is < 1 or > 12 || dd < 1 ||
            dd > System.DateTime.DaysInMonth(y, mo))
            return null;
        // For 2024-06-01 in a zone at UTC+02:00 this gives 2024-06-01T00:00+02:00, which is
        // 2024-05-31T22:00Z.
        return StartOfDay(new System.DateTime(y, mo, dd), zone ?? System.TimeZoneInfo.Local);
    }

    /// <summary>
    /// <paramref name="localDay"/>, its date only, as the start of that date in
    /// <paramref name="zone"/> — every reader of a bare due date applies this one rule.
    /// </summary>
    public static System.DateTimeOffset StartOfDay(System.DateTime localDay, System.TimeZoneInfo zone)
        => new(localDay.Date, zone.GetUtcOffset(localDay.Date));

    /// <c>YYYY-MM-DD'T'HH:MM:SS[+HH:MM|+HH:MM:SS]</c>, taken exactly as written. A
    /// zoneless value is the <b>device's</b> clock.
    public static System.DateTimeOffset? Moment(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        // Invariant culture keeps the device's locale out of parsing. AssumeLocal is what makes a
        // value without an offset the device's clock.
        return System.DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal, out var q)
            ? q
            : null;
    }

    /// The calendar date a moment falls on in <paramref name="zone"/>, so a task due at
    /// 23:30 reads as the same day everywhere it is grouped.
    public static System.DateTime LocalDay(System.DateTimeOffset moment, System.TimeZoneInfo zone)
        => System.TimeZoneInfo.ConvertTime(moment, zone).Date;

    /// <summary>A <c>DateTimeOffset</c> in <paramref name="zone"/> formatted as the
    /// office's <c>due</c>/<c>repeat_end</c> wire string — <c>YYYY-MM-DD</c> for a bare
    /// day, otherwise that clock time with its offset. Without a zone the device's own
    /// is used.</summary>
    public static string Wire(System.DateTimeOffset date, bool hasTime, System.TimeZoneInfo? zone = null)
    {
        // Converted first, so the day and clock are the zone's. 2024-06-01T23:30Z in a +02:00 zone
        // writes 2024-06-02T01:30:00+02:00, or 2024-06-02 as a bare day.
        System.DateTimeOffset z = System.TimeZoneInfo.ConvertTime(date, zone ?? System.TimeZoneInfo.Local);
        string day = z.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!hasTime) return day;
        System.TimeSpan off = z.Offset;
        // Seconds are always written as 00. The hh format carries no sign, so it is added by hand:
        // an offset of -05:00 is written -05:00.
        return day + z.ToString("'T'HH:mm':00'", CultureInfo.InvariantCulture) +
               (off < System.TimeSpan.Zero ? "-" : "+") + off.ToString(@"hh\:mm");
    }

    /// <summary>
    /// The device's now, as the wire writes the moment it <i>acts</i> on a task —
    /// <c>rev_ts</c> and, for a step, <c>stepped_at</c>. An instant, so it is written
    /// exactly, to the second: <c>…T13:05:07+02:00</c>.
    ///
    /// <para>Takes <paramref name="at"/> rather than reading the clock itself: the
    /// engine passes its own clock, to the second.</para>
    /// </summary>
    public static string Now(System.DateTimeOffset? at = null)
        => (at ?? System.DateTimeOffset.Now)
           .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
}

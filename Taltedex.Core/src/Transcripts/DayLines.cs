using System.Globalization;

namespace Taltedex.Core.Transcripts;

/// Day dividers for a chronological transcript: a new section begins when the
/// calendar day changes, or the timestamps are a long stretch apart within one day.
public static class DayLines
{
    /// Seconds apart at which a same-day gap still starts a new section.
    public const double DayGapSeconds = 1800;

    /// Whether a divider belongs before a bubble at `current`, given the bubble before it
    /// (null when it is the first).
    /// `datesOnly`: compare local calendar days alone — the All Chats rollup keeps the day
    /// switch but drops the same-day gaps it shares with no conversation in particular.
    public static bool NeedsBreak(DateTimeOffset? previous, DateTimeOffset current, bool datesOnly)
    {
        // The first bubble always gets a divider.
        if (previous is not { } p) return true;
        var a = p.ToLocalTime().Date;
        var b = current.ToLocalTime().Date;
        // The gap uses absolute instants, but the day uses local dates. 10:00 then 10:30 is 1800 s
        // apart and breaks. 23:55 then 00:05 breaks on the date. An earlier current gives a
        // negative gap, which never breaks by itself.
        return datesOnly ? a != b : (current - p).TotalSeconds >= DayGapSeconds || a != b;
    }

    /// "Today", "Yesterday", a month and day in the current year, or month, day and year otherwise.
    public static string DayName(DateTimeOffset current, DateTimeOffset now)
    {
        var cur = current.ToLocalTime().Date;
        var today = now.ToLocalTime().Date;
        if (cur == today) return "Today";
        // Yesterday counts from now's local day, not from a 24-hour window.
        if (cur == today.AddDays(-1)) return "Yesterday";
        // Month names follow the user's culture.
        var culture = CultureInfo.CurrentCulture;
        return cur.Year == today.Year
            ? cur.ToString("MMM d", culture)             // "Mar 20"
            : cur.ToString("MMM d, yyyy", culture);      // "Mar 20, 2026"
    }

    /// Clock time, e.g. "3:01 PM".
    public static string Clock(DateTimeOffset t) =>
        t.ToLocalTime().ToString("t");

    /// <summary>
    /// Uses the culture's short time pattern.
    /// </summary>
    public static string Label(DateTimeOffset current, DateTimeOffset now) =>
        DayName(current, now) + " " + Clock(current);
}

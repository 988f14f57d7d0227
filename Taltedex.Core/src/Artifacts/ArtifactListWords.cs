using System.Text.RegularExpressions;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// Words for the artifacts list. Every date method reads both the stamp and "now" in one zone, so
/// day boundaries fall at that zone's midnights.
/// </summary>
public static class ArtifactListWords
{
    public static readonly string[] Days =
    {
        "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday",
    };

    private static readonly string[] ShortDays =
    {
        "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat",
    };

    public static readonly string[] Months =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    };

    private static readonly string[] ShortMonths =
    {
        "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec",
    };

    /// <summary>The date-and-time stamp a run's title ends with, after its " · " separator.</summary>
    private static readonly Regex RunStamp = new(
        @" · (?:[A-Z][a-z]{2,8},? )?[A-Z][a-z]{2} \d{1,2}(?:, \d{4})?,? \d{1,2}:\d{2}(?:\s?[AP]M)?$",
        RegexOptions.CultureInvariant);

    /// <summary>The instant in the device's zone.</summary>
    private static DateTime Local(double ms, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(ms)), zone).DateTime;

    private static DateTime Local(DateTimeOffset at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(at, zone).DateTime;

    /// <summary>Whole days between them. Both already trimmed to midnight, so the truncating
    /// division is the exact calendar gap.</summary>
    private static int DaysAgo(DateTime date, DateTime now) => (int)(now.Date - date.Date).TotalDays;

    /// <summary>The 12-hour clock, as in "9:41 AM".</summary>
    public static string Clock(DateTime d)
    {
        // Hours 0 and 12 both show as 12. For example, 0:05 reads "12:05 AM" and 13:07 reads "1:07
        // PM".
        var twelve = d.Hour % 12 == 0 ? 12 : d.Hour % 12;
        return $"{twelve}:{d.Minute:00} {(d.Hour < 12 ? "AM" : "PM")}";
    }

    /// <summary>A short time for a list: the clock for today, Yesterday, a short weekday within
    /// the week, otherwise the month and day, with the year once it isn't this one.</summary>
    public static string ListTime(DateTime date, DateTime now)
    {
        // Future days other than today get the month and day, never a weekday.
        var days = (int)(date.Date - now.Date).TotalDays;
        if (days >= 0) return days == 0 ? Clock(date) : DayMonth(date, now);
        if (days == -1) return "Yesterday";
        return days > -7 ? ShortDays[(int)date.DayOfWeek] : DayMonth(date, now);
    }

    private static string DayMonth(DateTime date, DateTime now) =>
        $"{ShortMonths[date.Month - 1]} {date.Day}" + (date.Year == now.Year ? "" : $", {date.Year}");

    /// <summary>The name of a tile's day: Today, Yesterday, a weekday for the rest of the week,
    /// then the month and day, with the year once it isn't this one. A stamp that isn't a
    /// finite number is Earlier.</summary>
    public static string Day(double timestamp, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        // A NaN or infinite stamp can't become an instant, so it is labelled before any
        // conversion.
        if (!double.IsFinite(timestamp)) return "Earlier";
        zone ??= TimeZoneInfo.Local;
        var date = Local(timestamp, zone);
        var today = Local(now ?? DateTimeOffset.Now, zone);
        var days = DaysAgo(date, today);
        // A stamp later than now, even by days, still counts as Today.
        if (days <= 0) return "Today";
        if (days == 1) return "Yesterday";
        if (days < 7) return Days[(int)date.DayOfWeek];
        var label = $"{Months[date.Month - 1]} {date.Day}";
        return date.Year == today.Year ? label : $"{label}, {date.Year}";
    }

    /// <summary>The session's title without its run stamp, and the time: the clock within the
    /// week, the date beyond it.</summary>
    public static (string Title, string Time) Parts(
        string sessionTitle, double timestamp, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        // A NaN or infinite stamp can't become an instant, so it gets no time.
        if (!double.IsFinite(timestamp)) return (RunStamp.Replace(sessionTitle.Trim(), "", 1), "");
        zone ??= TimeZoneInfo.Local;
        var date = Local(timestamp, zone);
        var today = Local(now ?? DateTimeOffset.Now, zone);
        // Within the week, future stamps included, the clock alone is shown. ListTime only ever
        // sees older dates here.
        var when = DaysAgo(date, today) < 7 ? Clock(date) : ListTime(date, today);
        // Trim first so trailing spaces can't stop the end-anchored stamp from matching. The stamp
        // goes only when it closes the title; the same pattern earlier in a title stays.
        return (RunStamp.Replace(sessionTitle.Trim(), "", 1), when);
    }

    /// <summary>The plain two-column form of <see cref="Parts"/>.</summary>
    public static string Subtitle(
        string sessionTitle, double timestamp, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var (title, time) = Parts(sessionTitle, timestamp, now, zone);
        // Parts that come out empty are dropped, so the separator never dangles. An empty title
        // leaves just the time.
        return string.Join(" · ", new[] { title, time }.Where(s => s.Length > 0));
    }

    /// <summary>A message's day with its clock: Today, Yesterday or Tomorrow, a short weekday
    /// within a week either way, then the month and day.</summary>
    public static string RelativeDateTime(
        double timestamp, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var date = Local(timestamp, zone);
        var today = Local(now ?? DateTimeOffset.Now, zone);
        var time = Clock(date);

        // Positive means the stamp is ahead of now, so 1 reads Tomorrow and a week either side
        // gets a weekday.
        var days = (int)(date.Date - today.Date).TotalDays;
        if (days == 0) return $"Today at {time}";
        if (days == -1) return $"Yesterday at {time}";
        if (days == 1) return $"Tomorrow at {time}";
        if (Math.Abs(days) < 7) return $"{ShortDays[(int)date.DayOfWeek]} at {time}";
        return $"{DayMonth(date, today)} at {time}";
    }

    /// <summary>
    /// The tiles grouped under their day's name, in the order each day first appears; tiles
    /// of one day share a group.
    /// </summary>
    public static List<(string Day, List<ArtifactRecord> Items)> DaysOf(
        IEnumerable<ArtifactRecord> items, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var days = new List<(string Day, List<ArtifactRecord> Items)>();
        var at = new Dictionary<string, int>();
        foreach (var item in items)
        {
            var day = Day(item.Timestamp, now, zone);
            // Groups are keyed by label, so tiles from different instants that name the same day
            // share one group. Group order follows the input order, not the date.
            if (!at.TryGetValue(day, out var i)) { at[day] = i = days.Count; days.Add((day, new())); }
            days[i].Items.Add(item);
        }
        return days;
    }

    /// <summary>
    /// The Artifacts page's empty state. A search with no results names the query; otherwise
    /// the title and text name the kind shown and the recent chats that were looked through.
    /// </summary>
    public static (string Title, string Detail) Empty(
        ArtifactKind? filter, string? bot, string query)
    {
        var word = filter switch
        {
            ArtifactKind.Image => "images",
            ArtifactKind.File => "files",
            ArtifactKind.Link => "links",
            _ => "artifacts",
        };
        // Capitalises the plural for titles, for example "images" to "Images".
        var label = char.ToUpperInvariant(word[0]) + word[1..];
        // A query of only spaces counts as no search.
        if (query.Trim().Length > 0)
            return ("No Results for “" + query.Trim() + "”",
                filter is null ? "Check the spelling, or try another word."
                               : "No " + word + " match. Try All, or another word.");
        var noun = filter switch
        {
            ArtifactKind.Image => "Images your bots make or share",
            ArtifactKind.File => "Files your bots create or send",
            ArtifactKind.Link => "Links from your chats",
            _ => "Images, files and links from your chats",
        };
        return bot is null
            ? ("No " + label + " in Recent Chats", noun + " appear here. Artifacts looks through the 50 most recent chats of each bot.")
            : ($"No {label} in {bot}’s Recent Chats", noun + " appear here. Artifacts looks through " + bot + "’s 50 most recent chats.");
    }
}

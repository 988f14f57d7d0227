/*
 * Strips the quick-add markers from the trimmed title in a fixed order: tags, then priority, then
 * repeat, then day and time. Each step removes its match before the next regex runs, so a later
 * pattern never sees an earlier one's words. A time is looked for only once a day was found. The
 * removals can leave double spaces, which the final step collapses.
 */
using System.Text.RegularExpressions;

namespace Taltedex.Core.Tasks;

/// <summary>
/// Reads a quick-add title for what it says besides the task: a day ("today", "tomorrow", a
/// weekday, "next week"), a time ("at 5pm"), a repeat ("every week", "daily"), tags ("#home") and
/// a priority ("!" to "!!!"). What is read leaves the title; each kind is read only when asked for,
/// and in explicit mode nothing is read at all.
/// </summary>
public static partial class TodoQuickParse
{
    /// <summary>
    /// A tag may not follow a word character or another '#', so "a#b" and "##x" are not read as
    /// tags.
    /// </summary>
    [GeneratedRegex(@"(?<![\w#])#([\p{L}\p{N}_-]{1,30})")]
    private static partial Regex TagWord();

    /// <summary>
    /// The marks must stand alone between spaces or the ends, so "wow!" and "!!!!" are left in the
    /// title.
    /// </summary>
    [GeneratedRegex(@"(?<!\S)(!{1,3})(?!\S)")]
    private static partial Regex PriorityMark();

    [GeneratedRegex(@"\b(every\s+(day|weekday|week|month|year)|daily|weekdays|weekly|monthly|yearly)\b", RegexOptions.IgnoreCase)]
    private static partial Regex RepeatWords();

    [GeneratedRegex(@"\b(?:on\s+)?(today|tonight|tomorrow|next\s+week|monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DayWords();

    [GeneratedRegex(@"\bat\s+(\d{1,2})(?::(\d{2}))?\s*(am|pm)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex TimeWords();

    public static TodoQuickRead Read(string text, DateTimeOffset now, TimeZoneInfo zone, bool detectDate, bool detectTime,
        bool detectFields, bool detectRepeat, bool detectPriority, bool explicitModeOnly)
    {
        var title = text.Trim();
        if (explicitModeOnly || title.Length == 0) return new TodoQuickRead { Title = title };

        var tags = new List<string>();
        if (detectFields)
        {
            // Duplicates are matched case-insensitively and keep the first spelling; the replace
            // below still strips every occurrence.
            foreach (Match m in TagWord().Matches(title))
                if (!tags.Contains(m.Groups[1].Value, StringComparer.OrdinalIgnoreCase)) tags.Add(m.Groups[1].Value);
            title = TagWord().Replace(title, "");
        }

        int? priority = null;
        // Only the first standalone mark is read; its length of one to three becomes the priority.
        if (detectPriority && PriorityMark().Match(title) is { Success: true } mark)
        {
            priority = mark.Groups[1].Value.Length;
            title = title.Remove(mark.Index, mark.Length);
        }

        string? repeat = null;
        if (detectRepeat && RepeatWords().Match(title) is { Success: true } every)
        {
            // For "every week", group 2 holds "week"; for "weekly" group 2 fails, so the whole
            // match is used. The default arm covers both "year" and "yearly".
            var word = (every.Groups[2].Success ? every.Groups[2].Value : every.Value).ToLowerInvariant();
            repeat = word switch
            {
                "day" or "daily" => "daily",
                "weekday" or "weekdays" => "weekdays",
                "week" or "weekly" => "weekly",
                "month" or "monthly" => "monthly",
                _ => "yearly",
            };
            title = title.Remove(every.Index, every.Length);
        }

        DateTimeOffset? due = null;
        var hasTime = false;
        string? dateWords = null;
        if (detectDate && DayWords().Match(title) is { Success: true } day)
        {
            var today = TodoDates.LocalDay(now, zone);
            // Runs of spaces are folded so "next   week" matches the switch arm; a leading "on" is
            // part of the match and leaves the title too.
            var word = Regex.Replace(day.Groups[1].Value.ToLowerInvariant(), @"\s+", " ");
            var on = word switch
            {
                "today" or "tonight" => today,
                "tomorrow" => today.AddDays(1),
                "next week" => today.AddDays(7),
                _ => NextWeekday(today, Enum.Parse<DayOfWeek>(word, ignoreCase: true)),
            };
            due = TodoDates.StartOfDay(on, zone);
            dateWords = day.Value.Trim();
            title = title.Remove(day.Index, day.Length);
            // An unusable clock such as "at 25" leaves the time words in the title and the due at
            // the start of the day.
            if (detectTime && TimeWords().Match(title) is { Success: true } at && Clock(at) is { } clock)
            {
                due = TodoDates.StartOfDay(on, zone) + clock;
                hasTime = true;
                dateWords += " " + at.Value.Trim();
                title = title.Remove(at.Index, at.Length);
            }
        }

        return new TodoQuickRead
        {
            Title = Regex.Replace(title, @"\s{2,}", " ").Trim(),
            Due = due,
            HasTime = hasTime,
            RepeatRule = repeat,
            Tags = tags,
            Priority = priority,
            DateWords = dateWords,
        };
    }

    /// <summary>The next such weekday after today; today's own weekday means a week on.</summary>
    static DateTime NextWeekday(DateTime today, DayOfWeek day)
    {
        // Today Wednesday (3) and Friday (5) give (5 - 3 + 7) % 7 = 2 days ahead; asking for
        // Wednesday gives 0, which becomes 7.
        var ahead = ((int)day - (int)today.DayOfWeek + 7) % 7;
        return today.AddDays(ahead == 0 ? 7 : ahead);
    }

    static TimeSpan? Clock(Match at)
    {
        var hour = int.Parse(at.Groups[1].Value);
        var minute = at.Groups[2].Success ? int.Parse(at.Groups[2].Value) : 0;
        var half = at.Groups[3].Value.ToLowerInvariant();
        // "at 12pm" stays 12:00, "at 12am" becomes 0:00, and "at 5" with no suffix stays 5:00.
        if (half == "pm" && hour < 12) hour += 12;
        if (half == "am" && hour == 12) hour = 0;
        // The minute group allows up to 99, so it is checked here along with the hour.
        return hour is >= 0 and < 24 && minute < 60 ? new TimeSpan(hour, minute, 0) : null;
    }
}

namespace Taltedex.Core.Jobs;

using System;
using System.Linq;
using System.Text;

/// <summary>
/// When a job runs: its preset frequencies, the five-field cron string behind
/// every one of them, and the wording shown for each.
/// </summary>
/// <remarks>
/// A schedule is stored as a cron expression — five fields: minute, hour,
/// day of month, month, day of week (0 or 7 = Sunday). Presets, "every hour"
/// or "weekdays at 9am", are friendlier ways of writing one; whatever the user
/// chooses is stored composed back into a single cron.
/// </remarks>
public static class JobSchedule
{
    /// <summary>
    /// The example shows both forms the custom field accepts: a raw five-field cron and a
    /// plain-language phrase.
    /// </summary>
    public const string CustomPlaceholder = "0 9 * * * or weekdays at 9am";
    public const string CustomHint =
        "Cron expression, or phrases like \"every hour\" or \"weekdays at 9am\".";

    /// <summary>
    /// The small note beside the time figures telling the user which clock
    /// applies.
    /// </summary>
    public static string ClockNote =>
        "Times follow the clock on the computer running Taltedex.";

    // ---- cron recognition --------------------------------------------

    private static string Normalized(string expr) =>
        string.Join(" ", expr.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The five fields of an expression, or null when it has
    /// another number of fields.</summary>
    private static string[]? Parts(string expr)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps,
        // so "0  9 * * *" still gives five fields.
        var parts = expr.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 5 ? parts : null;
    }

    // ASCII digits only: cron is an ASCII language, while Char.IsDigit and
    // int.TryParse both welcome other scripts' digit glyphs.
    private static bool IsInteger(string t) =>
        t.Length > 0 && t.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// IsInteger runs before TryParse because TryParse alone would accept " 5", "+5" or "-0".
    /// Leading zeros still pass, so "07" counts as 7.
    /// </summary>
    private static int? InRange(string token, int low, int high) =>
        IsInteger(token) && int.TryParse(token, out var n) && n >= low && n <= high
            ? n : null;

    /// <summary>The frequency an expression matches, by recognition rather than
    /// identity: the expression itself is the truth, and someone who types one
    /// by hand is still understood. Anything unfamiliar is Custom.</summary>
    public static JobFrequency Frequency(string expr)
    {
        // Whitespace is collapsed first, so a preset's expression typed with extra spaces still
        // matches it exactly.
        var s = Normalized(expr);
        // A preset's own expression first.
        foreach (var p in JobFrequencies.All)
            if (JobFrequencies.PresetExpr(p) == s) return p;

        // An expression with another number of fields is never a preset.
        var f = Parts(s);
        if (f is null) return JobFrequency.Custom;

        var (minute, hour, day, month, weekdays) = (f[0], f[1], f[2], f[3], f[4]);
        var atClockTime = InRange(minute, 0, 59) is not null
                          && InRange(hour, 0, 23) is not null;

        // The order of these checks matters less than it looks. "*" and "1-5" are not day lists,
        // and only Hourly allows hour "*", so at most one of these rules can match.
        if (day == "*" && month == "*" && weekdays == "*" && atClockTime)
            return JobFrequency.Daily;
        // Only the literal "1-5" gets here. The list "1,2,3,4,5" falls to Weekly unless it is a
        // preset's own expression.
        if (day == "*" && month == "*" && weekdays == "1-5" && atClockTime)
            return JobFrequency.Weekdays;
        if (day == "*" && month == "*" && DayList(weekdays) is not null && atClockTime)
            return JobFrequency.Weekly;
        if (month == "*" && weekdays == "*" && InRange(day, 1, 31) is not null && atClockTime)
            return JobFrequency.Monthly;
        if (hour == "*" && day == "*" && month == "*" && weekdays == "*"
            && InRange(minute, 0, 59) is not null)
            return JobFrequency.Hourly;

        return JobFrequency.Custom;
    }

    /// <summary>The day numbers a cron day-of-week token names as a comma list
    /// of single days (0 and 7 both mean Sunday), or null when the token is
    /// anything else.</summary>
    public static int[]? DayList(string token)
    {
        var days = new System.Collections.Generic.List<int>();
        // Every comma-separated piece must be a whole number from 0 to 7. "1,,3", "1-5" or "*"
        // make the whole token null rather than a partial list.
        foreach (var part in token.Split(','))
        {
            if (InRange(part, 0, 7) is not { } n) return null;
            days.Add(n);
        }
        return days.Count > 0 ? JobTimeFields.CleanDays(days) : null;
    }

    // ---- fields and composition --------------------------------------

    /// <summary>
    /// The fields an expression can be understood out of: its minute and hour,
    /// its day of month, and every weekday it names — a cron list
    /// ("1,3,5") does not have to be rewritten down to one of them. Whatever the
    /// expression does not say is taken from <paramref name="base"/>.
    /// </summary>
    public static JobTimeFields Fields(string expr, JobTimeFields? @base = null)
    {
        // Each field falls back on its own. "30 * * * *" over a base hour of 9 keeps Minute 30 and
        // Hour 9. The month field is never read.
        var b = @base ?? new JobTimeFields();
        var f = Parts(expr);
        if (f is null) return b;

        var minute = InRange(f[0], 0, 59) is { } mi ? mi : b.Minute;
        var hour = InRange(f[1], 0, 23) is { } ho ? ho : b.Hour;
        var day = InRange(f[2], 1, 31) is { } da ? da : b.Day;
        var weekdays = DayList(f[4]) is { } days ? days : b.Weekdays;

        return b with { Minute = minute, Hour = hour, Day = day, Weekdays = weekdays };
    }

    /// <summary>Writes the five-field cron string out of a frequency and its
    /// options, so any choice produces the one form the engine evaluates.</summary>
    public static string Compose(JobFrequency frequency, JobTimeFields f) => frequency switch
    {
        JobFrequency.Hourly => $"{f.Minute} * * * *",
        JobFrequency.Weekdays => $"{f.Minute} {f.Hour} * * 1-5",
        JobFrequency.Weekly =>
            $"{f.Minute} {f.Hour} * * {string.Join(",", JobTimeFields.CleanDays(f.Weekdays))}",
        JobFrequency.Monthly => $"{f.Minute} {f.Hour} {f.Day} * *",
        JobFrequency.Daily => $"{f.Minute} {f.Hour} * * *",
        JobFrequency.Every15 => "*/15 * * * *",
        JobFrequency.Custom => "",   // the text is already the cron expression
        _ => "",
    };

    /// <summary>
    /// The expression a user choice should store: a plain preset is its own
    /// expression; a timed one takes the time everything currently implies —
    /// the expression itself where it names its time (a cron that already
    /// matches the preset must not be rewritten by its surroundings),
    /// otherwise the defaults the preset started from.
    /// </summary>
    public static string Expression(JobFrequency preset, string current)
    {
        var preExpr = JobFrequencies.PresetExpr(preset);
        if (preExpr is null) return current;      // Custom: the text is raw
        if (!JobFrequencies.IsTimed(preset)) return preExpr;
        // The preset's own fields are the base, and the current expression overlays them. Weekdays
        // with current "30 7 * * *" gives "30 7 * * 1-5". A current that is not five fields takes
        // every value from the preset.
        return Compose(preset, Fields(current, Fields(preExpr)));
    }

    /// <summary>Minute choices in steps of five, holding the current minute
    /// even when off-step so an existing schedule stays reachable.</summary>
    public static System.Collections.Generic.List<int> MinuteChoices(int current)
    {
        // The list holds 0, 5, …, 55. An off-step 7 is inserted in order, between 5 and 10.
        var list = Enumerable.Range(0, 12).Select(i => i * 5).ToList();
        if (!list.Contains(current)) { list.Add(current); list.Sort(); }
        return list;
    }

    /// <summary>The time of day in the clock the user works in: 24-hour
    /// ("03:05"), or a twelve-hour clock with AM or PM ("3:05 AM",
    /// "11:30 PM") — zero-padded minutes in both, the zero hour of a
    /// 12-hour clock written as 12.</summary>
    public static string Clock(int hour, int minute, bool uses24Hour)
    {
        if (uses24Hour) return $"{hour:00}:{minute:00}";
        // On a 12-hour clock, hour 0 becomes "12:05 AM", 12 becomes "12:30 PM" and 23 becomes
        // "11:30 PM".
        var h = hour % 12;
        return $"{(h == 0 ? 12 : h)}:{minute:00}" + (hour < 12 ? " AM" : " PM");
    }

    /// <summary>A plain-language restatement of when a job runs, worded after
    /// its frequency and in the clock the user works in.</summary>
    public static string Summary(JobFrequency frequency, string expr, bool uses24Hour = false)
    {
        var f = Parts(expr);
        if (f is null)
            return frequency == JobFrequency.Every15 ? "Every 15 minutes"
                 : "";

        var h = IsInteger(f[0]) && IsInteger(f[1])
                && int.TryParse(f[1], out var hh) && int.TryParse(f[0], out var mm)
                && hh is >= 0 and <= 23 && mm is >= 0 and <= 59
            ? Clock(hh, mm, uses24Hour)
            : f[1] + ":" + f[0];

        switch (frequency)
        {
            case JobFrequency.Daily: return "Every day at " + h;
            case JobFrequency.Weekdays: return "Weekdays at " + h;
            case JobFrequency.Weekly:
                // Weekly is worded from the parsed day list. A token that is not a list is shown
                // as typed. The list patterns match only that exact sequence of entries.
                switch (DayList(f[4]))
                {
                    case null: return "Every day " + f[4] + " at " + h;
                    case { Length: 1 } d: return "Every " + JobWords.Days[d[0]] + " at " + h;
                    case { Length: 7 }: return "Every day at " + h;
                    case [1, 2, 3, 4, 5 ]: return "Weekdays at " + h; // a workday list, plainly
                    case [0, 6 ]: return "Weekends at " + h;
                    case { } d: return "Every " + DayNames(d) + " at " + h;
                }
            case JobFrequency.Monthly: return "Monthly on day " + f[2] + " at " + h;
            case JobFrequency.Hourly:
                // Minute "0" gets its own wording, and a single digit is padded, so "5" reads
                // ":05".
                return f[0] == "0"
                    ? "At the top of every hour"
                    : "Every hour at :" + (f[0].Length < 2 ? "0" + f[0] : f[0]);
            case JobFrequency.Every15: return "Every 15 minutes";
            default:
                return "";   // a custom expression has no preset wording
        }
    }

    /// <summary>Weekday numbers (0 = Sunday) named in plain words; Sunday
    /// sorts last, where it reads after Saturday.</summary>
    public static string DayNames(System.Collections.Generic.IEnumerable<int> days)
    {
        // (d + 6) % 7 maps Monday to 0 and Saturday to 5, and maps both 0 and 7 to 6. The days
        // therefore read from Monday to Saturday, then Sunday. An empty list gives "".
        var names = days.OrderBy(d => (d + 6) % 7)
            .Select(d => JobWords.ShortDays[d]).ToList();
        return names.Count <= 1
            ? names.FirstOrDefault() ?? ""
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
    }

    /// <summary>
    /// The next time the expression fires after <paramref name="now"/>
    /// (the current time when omitted), as worked out by the cron evaluator
    /// for the cleaned-up expression, the host offset in minutes east of UTC
    /// and the optional <paramref name="zone"/>.
    /// </summary>
    public static DateTimeOffset? NextRun(
        string expr, int? hostOffset, DateTimeOffset? now = null,
        System.TimeZoneInfo? zone = null) =>
        JobWords.NextCronFire(CleanCustom(expr), now ?? DateTimeOffset.Now, hostOffset, zone);

    /// <summary>
    /// The note a day-of-month choice needs: a monthly run on a day past the
    /// 28th does not happen in months that lack that day.
    /// </summary>
    public static string? SkipNote(JobFrequency frequency, JobTimeFields fields)
    {
        // Only days 29 to 31 need the note, because every month has at least 28 days.
        if (frequency != JobFrequency.Monthly || fields.Day <= 28) return null;
        return $"Months without day {fields.Day} skip this run.";
    }

    /// <summary>Normalizes the typing the plain-language mode attracts — whitespace,
    /// full-width digit glyphs and the punctuation touchscreen keyboards
    /// substitute (curly quotes, the dash from an autocorrected hyphen) — so
    /// what is evaluated and what is stored are one and the same expression.</summary>
    public static string CleanCustom(string text)
    {
        var b = new StringBuilder();
        var spaced = false;
        // The loop works by rune so that characters outside the Basic Multilingual Plane pass
        // through whole instead of as split surrogates.
        foreach (var rune in text.EnumerateRunes())
        {
            var v = rune.Value;
            int code;
            // U+FF10 to U+FF19 are the full-width digits 0 to 9, so their offset from U+FF10 is
            // the digit.
            if (v >= 0xFF10 && v <= 0xFF19)
                code = '0' + (v - 0xFF10);              // full-width digit
            else
                code = v switch
                {
                    0x2018 or 0x2019 => '\'',           // curly single quotes
                    0x201C or 0x201D => '"',            // curly double quotes
                    0x2013 or 0x2014 or 0x2212 => '-',  // en/em dash, minus sign
                    _ => v,
                };

            var r = new Rune(code);
            // Any Unicode whitespace, the no-break spaces included, separates
            // fields like a space does, and a run of them merges into one.
            var isSpace = Rune.IsWhiteSpace(r) || code == 0xA0 || code == 0x202F;
            if (isSpace)
            {
                // Leading whitespace emits nothing, because the buffer is still empty. A trailing
                // run leaves one space, and the Trim below removes it.
                if (!spaced && b.Length > 0) b.Append(' ');
                spaced = true;
            }
            else { b.Append(r.ToString()); spaced = false; }
        }
        return b.ToString().Trim(' ', '\t');
    }

    /// <summary>A plain-language restatement of what a typed expression means,
    /// or null when it is not cron — the text the custom row shows beside the form.</summary>
    public static string? CustomPreview(string text)
    {
        // Cleaning comes first, so full-width digits or no-break spaces still count as five
        // fields.
        var expr = CleanCustom(text);
        if (Parts(expr) is not null) return JobWords.DescribeCron(expr);
        return null;
    }
}

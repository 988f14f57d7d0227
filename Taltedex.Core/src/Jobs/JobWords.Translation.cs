using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Jobs;

/// <summary>
/// Plain-words translation for scheduled jobs. Turns what Taltedex knows ("{"kind":"cron","expr":"0 7 * * 1-5"}") into
/// words a reader can use ("Weekdays at 7:00 AM") without them learning cron or ISO 8601. Nothing here invents
/// information the job doesn't carry; where a value can't be read, the caller gets null or the raw text back.
/// </summary>
public static partial class JobWords
{
    private static TimeZoneInfo Z(TimeZoneInfo? zone) => zone ?? TimeZoneInfo.Local;

    /// <summary>Rounds halves away from zero.</summary>
    internal static long Round(double x) => (long)Math.Round(x, MidpointRounding.AwayFromZero);

    // ---- numbers from text --------------------------------------------------------------------

    public static int? Int(string value)
    {
        // The digit check rejects signs and spaces ("+5", " 7") that int.TryParse would accept.
        // TryParse still turns overflowing digits into null, and an empty string gives null.
        if (value.Length > 0 && value.All(c => c >= '0' && c <= '9') && int.TryParse(value, out var n))
        {
            return n;
        }

        return null;
    }

    // ---- clock time ---------------------------------------------------------------------------

    public static string Clock(int hour, int minute)
    {
        // Any hour wraps into 0–23, negatives included: -1 gives 11 PM, 0 gives 12 AM, 12 gives 12
        // PM. Minutes are not wrapped, only padded below 10.
        var h = ((hour % 24) + 24) % 24;
        var shown = h % 12 == 0 ? 12 : h % 12;
        return $"{shown}:{(minute < 10 ? "0" : "")}{minute} {(h < 12 ? "AM" : "PM")}";
    }

    /// <summary>The wall clock where the instant reads, not where the offset was written.</summary>
    public static string Clock(DateTimeOffset date, TimeZoneInfo? zone = null)
    {
        var local = JobClock.Local(date, Z(zone));
        return Clock(local.Hour, local.Minute);
    }

    /// <summary>0 = Sunday … 6 = Saturday, as a cron day-of-week field.</summary>
    public static int WeekdayIndex(DateTimeOffset date, TimeZoneInfo? zone = null)
        => (int)JobClock.Local(date, Z(zone)).DayOfWeek;

    public static string DayDate(DateTimeOffset date, TimeZoneInfo? zone = null, bool year = false)
    {
        var local = JobClock.Local(date, Z(zone));
        var parts = $"{ShortDays[(int)local.DayOfWeek]}, {ShortMonths[local.Month - 1]} {local.Day}";
        return year ? $"{parts}, {local.Year}" : parts;
    }

    public static string MonthDay(DateTimeOffset date, TimeZoneInfo? zone = null, bool year = false)
    {
        var local = JobClock.Local(date, Z(zone));
        var parts = $"{ShortMonths[local.Month - 1]} {local.Day}";
        return year ? $"{parts}, {local.Year}" : parts;
    }

    public static bool SameYear(DateTimeOffset a, DateTimeOffset b, TimeZoneInfo? zone = null)
        => JobClock.Local(a, Z(zone)).Year == JobClock.Local(b, Z(zone)).Year;

    /// <summary>
    /// Calendar days in the zone, not elapsed time: 11:50 PM and 12:10 AM the next day are 1 apart.
    /// </summary>
    public static int DaysFrom(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo? zone = null)
        => (JobClock.Local(date, Z(zone)).Date - JobClock.Local(now, Z(zone)).Date).Days;

    /// <summary>
    /// ["a", "b", "c"] gives "a, b and c", with no comma before "and"; one item is returned as is,
    /// and none gives "".
    /// </summary>
    public static string List(IReadOnlyList<string> items)
        => items.Count > 1 ? string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1] : string.Concat(items);

    // ---- cron ---------------------------------------------------------------------------------

    private static string? DayField(string field)
    {
        // "" means no day restriction and null means unreadable; callers tell them apart by
        // Length.
        if (field == "*") return "";
        if (field == "1-5") return "weekdays";
        // Cron counts both 0 and 7 as Sunday, so each spelling of Saturday plus Sunday is matched.
        if (Regex.IsMatch(field, "^(0,6|6,0|6,7|7,6|6-7)$")) return "weekends";
        var range = Regex.Match(field, @"^(\d)-(\d)$");
        if (range.Success)
        {
            // Only single digits form a range here; % 7 maps 7 to Sunday. "1-3" gives "Mon–Wed".
            return ShortDays[int.Parse(range.Groups[1].Value) % 7] + "–" + ShortDays[int.Parse(range.Groups[2].Value) % 7];
        }
        // Int rejects names, steps and multi-digit ranges, so any such piece makes the whole field
        // unreadable.
        var pieces = field.Split(',').Select(Int).ToList();
        if (pieces.Any(v => v == null || v > 7))
        {
            return null;
        }
        if (pieces.Count != 1)
        {
            return List(pieces.Select(v => ShortDays[(int)v! % 7]).ToList());
        }
        // Lowercase on purpose; Cap raises the first letter once the phrase is built.
        return "every " + Days[(int)pieces[0]! % 7];
    }

    /// <summary>
    /// Splitting on any whitespace and dropping empties lets runs of spaces or tabs between fields
    /// still give five fields.
    /// </summary>
    private static string[] Fields(string expr) => expr.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Reads the common cron shapes into words. Returns null for anything it can't, so the
    /// caller falls back to what Taltedex wrote rather than to a misleading paraphrase.</summary>
    public static string? DescribeCron(string expr)
    {
        var fields = Fields(expr);
        if (fields.Length != 5)
        {
            return null;
        }
        var (minute, hour, dom, month, dow) = (fields[0], fields[1], fields[2], fields[3], fields[4]);
        if (month != "*")
        {
            return null;
        }
        var dayPart = DayField(dow);
        if (dayPart == null)
        {
            return null;
        }
        var day = dom == "*" ? null : Int(dom);
        // When both day fields are restricted, cron fires when either matches, and that doesn't
        // fit one phrase. Day of month must also be a plain number.
        if (dom != "*" && (day == null || dayPart.Length > 0))
        {
            return null;
        }

        var daily = day != null ? $"monthly on day {day}" : dayPart.Length == 0 ? "every day" : dayPart;
        var anyMinute = Int(minute);
        var step = Regex.Match(minute, @"^\*/(\d+)$");
        var hourStep = Regex.Match(hour, @"^\*/(\d+)$");
        var hourRange = Regex.Match(hour, @"^(\d+)-(\d+)$");
        var hours = hour.Split(',').Select(Int).ToList();

        // Fixed minute with fixed hours: "0 7 * * 1-5" gives "Weekdays at 7:00 AM", and "30 7,19 *
        // * *" gives "Every day at 7:30 AM and 7:30 PM".
        if (anyMinute != null && hours.All(h => h != null))
        {
            return Cap(daily) + " at " + List(hours.Select(h => Clock(h!.Value, anyMinute.Value)).ToList());
        }

        // A window's last hour runs through its :59 minute: "9-17" gives ", 9:00 AM–5:59 PM".
        var window = hourRange.Success ? ", " + Clock(int.Parse(hourRange.Groups[1].Value), 0) + "–" + Clock(int.Parse(hourRange.Groups[2].Value), 59) : "";
        // Any other hour shape, such as a list when the minute isn't fixed, gives null rather than
        // a partial phrase.
        if (hour != "*" && !hourRange.Success && !hourStep.Success)
        {
            return null;
        }

        var suffix = daily == "every day" ? "" : " (" + daily + ")";
        if (step.Success)
        {
            return $"Every {step.Groups[1].Value} minutes{window}{suffix}";
        }
        if (minute == "*") return "Every minute" + window + suffix;
        if (anyMinute == null) return null;

        var mm = anyMinute < 10 ? $"0{anyMinute}" : $"{anyMinute}";
        if (hourStep.Success)
        {
            return $"Every {hourStep.Groups[1].Value} hours at :{mm}{suffix}";
        }
        // "0 * * * *" gives "Every hour, on the hour"; "15 9-17 * * *" gives "Every hour at :15,
        // 9:00 AM–5:59 PM".
        return (anyMinute == 0 ? "Every hour, on the hour" : "Every hour at :" + mm) + window + suffix;
    }

    /// <summary>One statement for a job's schedule, whatever shape Taltedex wrote it in.</summary>
    public static string? DescribeSchedule(string schedule, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var z = Z(zone);
        var clock = now ?? DateTimeOffset.Now;
        var text = schedule.Trim();

        // Units are folded to minutes before choosing words: "every 90m" gives "Every 90 minutes",
        // "every 120m" gives "Every 2 hours", "every 24h" gives "Every day".
        var every = Regex.Match(text, @"^every (\d+)\s*([mhd])$", RegexOptions.IgnoreCase);
        if (every.Success && int.TryParse(every.Groups[1].Value, out var n))
        {
            var unit = every.Groups[2].Value.ToLowerInvariant();
            var minutes = n * (unit == "h" ? 60 : unit == "d" ? 1440 : 1);
            if (minutes % 1440 == 0) return minutes == 1440 ? "Every day" : $"Every {minutes / 1440} days";
            if (minutes % 60 == 0) return minutes == 60 ? "Every hour" : $"Every {minutes / 60} hours";
            return $"Every {minutes} minutes";
        }

        // A bare delay such as "30m" or "once in 2h" is a one-shot relative to when it was set. No
        // set time is known here, so it isn't turned into a clock time.
        var once = Regex.Match(text, @"^(?:once in )?(\d+)\s*([mhd])$", RegexOptions.IgnoreCase);
        if (once.Success)
        {
            return "Once, " + once.Groups[1].Value + once.Groups[2].Value.ToLowerInvariant() + " after it was set";
        }

        // A timestamp that fails to parse falls through to the later shapes and finally to cron,
        // which gives null.
        if (Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}T"))
        {
            var written = PagesDate.Parse(text, z);
            if (written != null)
            {
                return OnceOn(written.Value, clock, z);
            }
        }

        var onceAt = Regex.Match(text, @"^once at (\d{4})-(\d{2})-(\d{2})[ T](\d{1,2}):(\d{2})$", RegexOptions.IgnoreCase);
        if (onceAt.Success)
        {
            var parts = Enumerable.Range(1, 5).Select(i => int.TryParse(onceAt.Groups[i].Value, out var v) ? v : -1).ToArray();
            // Month, hour and minute are range-checked here; the day of month is left to FromWall,
            // and a null from it gives null.
            if (parts[1] is < 1 or > 12 || parts[3] >= 24 || parts[4] >= 60)
            {
                return null;
            }
            var at = JobClock.FromWall(parts[0], parts[1], parts[2], parts[3], parts[4], 0, z);
            return at == null ? null : OnceOn(at.Value, clock, z);
        }

        // Anything left is tried as cron, so an unreadable schedule gives null.
        return DescribeCron(text);
    }

    /// <summary>
    /// The year is added only when it differs from now's year in the zone.
    /// </summary>
    public static string OnceOn(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo? zone = null)
        => "Once on " + DayDate(date, zone, !SameYear(date, now, zone)) + " at " + Clock(date, zone);

    /// <summary>"UTC" for Z or +00:00, otherwise "UTC−5" / "UTC+5:30"; minutes are kept rather than
    /// rounded away. An unreadable offset gives "".</summary>
    public static string ZoneLabel(string offset)
    {
        // "Z", "+00:00", "-0000" and similar all read as plain "UTC".
        if (Regex.IsMatch(offset, "^(Z|[+-]00:?00)$")) return "UTC";
        var parts = Regex.Match(offset, @"^([+-])(\d{2}):?(\d{2})$");
        if (!parts.Success)
        {
            return "";
        }
        var hours = int.Parse(parts.Groups[2].Value);
        var sign = parts.Groups[1].Value == "-" ? "−" : "+";
        // int.Parse drops the leading zero: "-05:00" gives "UTC−5" with a typographic minus, and
        // "+05:30" gives "UTC+5:30".
        return $"UTC{sign}{hours}{(parts.Groups[3].Value == "00" ? "" : ":" + parts.Groups[3].Value)}";
    }

    /// <summary>A cron schedule restated in the computer's own zone, for the subtitle — the stored
    /// expression is left alone. Only a cron whose minute and hour are fixed numbers is restated, and if
    /// Taltedex' computed next run and the expression don't line up, or the local clock already agrees, this
    /// returns null so the caller uses what Taltedex wrote.</summary>
    public static string? LocalCronSchedule(string expr, string? nextRunAt, TimeZoneInfo? zone = null)
    {
        var z = Z(zone);
        var fields = Fields(expr);
        // Only a daily cron with a fixed minute and hour and no day-of-month or month restriction
        // is restated.
        if (fields.Length != 5 || fields[2] != "*" || fields[3] != "*" || Int(fields[0]) == null || Int(fields[1]) == null)
        {
            return null;
        }
        var minute = Int(fields[0])!.Value;
        var hour = Int(fields[1])!.Value;
        // Hour and minute are read from the text of the next run as it was written, in the
        // writer's zone. They must equal the cron's own fields, or the expression and the computed
        // next run don't describe the same schedule.
        var at = Regex.Match(nextRunAt ?? "", @"T(\d{2}):(\d{2})(?::\d{2}(?:\.\d+)?)?(Z|[+-]\d{2}:?\d{2})$");
        if (!at.Success || PagesDate.Parse(nextRunAt, z) is not { } next)
        {
            return null;
        }
        if (int.Parse(at.Groups[1].Value) != hour || int.Parse(at.Groups[2].Value) != minute)
        {
            return null;
        }
        // Example: "0 7 * * *" with a next run ending "T07:00:00-05:00", viewed in a UTC+1 zone,
        // reads as 13:00 and gives "Every day at 1:00 PM".
        var local = JobClock.Local(next, z);
        // The local clock already matches the written one, so the plain cron wording says the
        // same.
        if (local.Hour == hour && local.Minute == minute)
        {
            return null;
        }
        var clock = Clock(local.Hour, local.Minute);
        if (fields[4] == "*")
        {
            return "Every day at " + clock;
        }
        // A single weekday takes its name from the next run in the local zone, because shifting
        // the clock can cross midnight. "0 23 * * 1" written at -05:00 and viewed in UTC gives
        // "Every Tuesday at 4:00 AM".
        if (Int(fields[4]) != null)
        {
            return "Every " + Days[WeekdayIndex(next, z)] + " at " + clock;
        }
        // Day ranges and lists can't be shifted day by day, so the wording stays in the writer's
        // clock with its zone label, e.g. "Weekdays at 7:00 AM UTC−5". Trim drops the trailing
        // space when the label is "".
        var words = DescribeCron(expr);
        return words == null ? null : (words + " " + ZoneLabel(at.Groups[3].Value)).Trim();
    }

    public static string JobScheduleWords(string expr, string display, string runAt, string? nextRunAt, string known = "", DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        // Precedence: local restatement, then a one-shot run time, then caller-known words, then
        // the expression, then the display text read as a schedule, then the raw display.
        var fromComputer = LocalCronSchedule(expr, nextRunAt, zone);
        if (fromComputer != null)
        {
            return fromComputer;
        }
        if (runAt.Length > 0 && DescribeSchedule(runAt, now, zone) is { } once)
        {
            return once;
        }
        if (known.Length > 0)
        {
            return known;
        }
        return DescribeSchedule(expr, now, zone) ?? DescribeSchedule(display, now, zone) ?? display;
    }

    /// <summary>"" counts as nothing here.</summary>
    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// Display text stands in for a missing expression; "" when neither exists.
    /// </summary>
    public static string ScheduleExpr(CronJob job) => NonEmpty(job.Schedule?.Expr) ?? NonEmpty(job.ScheduleDisplay) ?? "";

    public static string ScheduleDisplay(CronJob job) => NonEmpty(job.ScheduleDisplay) ?? NonEmpty(job.Schedule?.Display) ?? NonEmpty(job.Schedule?.Expr) ?? "—";

    /// <summary>The schedule part of a row's subtitle — "Weekdays at 7:00 AM", "Once on Tue, May 5 at 6:00 AM".
    /// Raw display text is the fallback when Taltedex wrote something this can't read, never an invented
    /// meaning.</summary>
    public static string ScheduleWords(CronJob job, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
        => JobScheduleWords(ScheduleExpr(job), ScheduleDisplay(job), job.Schedule?.RunAt ?? "", job.NextRunAt, "", now, zone);

    /// <summary>The UTC offset an ISO 8601 string was *written* in, in minutes. null when it isn't one.</summary>
    public static int? WrittenOffset(string? iso)
    {
        var parts = Regex.Match(iso ?? "", @"(Z|([+-])(\d{2}):?(\d{2}))$");
        if (!parts.Success)
        {
            return null;
        }
        if (parts.Groups[1].Value == "Z")
        {
            return 0;
        }
        // "+05:30" gives 330, and "-0530" gives -330.
        var minutes = int.Parse(parts.Groups[3].Value) * 60 + int.Parse(parts.Groups[4].Value);
        return (parts.Groups[2].Value == "-" ? -1 : 1) * minutes;
    }

    private static HashSet<int>? CronField(string text, int lo, int hi)
    {
        var values = new HashSet<int>();
        foreach (var piece in text.Split(','))
        {
            var m = Regex.Match(piece, @"^(\*|(\d+)(?:-(\d+))?)(?:/(\d+))?$");
            if (!m.Success)
            {
                return null;
            }
            int step;
            step = m.Groups[4].Success && int.TryParse(m.Groups[4].Value, out var s) ? s : 1;
            var wild = m.Groups[1].Value == "*";
            int from;
            from = wild ? lo : int.TryParse(m.Groups[2].Value, out var f) ? f : -1;
            int to;
            // A start with a step but no range runs to the field's top: "5/15" in minutes gives 5,
            // 20, 35, 50. Digits too long for int become -1, which the range check rejects.
            to = wild ? hi : m.Groups[3].Success ? int.TryParse(m.Groups[3].Value, out var t) ? t : -1 : m.Groups[4].Success ? hi : from;
            // A zero step, an out-of-range value or a reversed range rejects the whole field.
            // Names such as "MON" never match the pattern and also give null.
            if (step == 0 || from < lo || to > hi || from > to)
            {
                return null;
            }
            for (var i = from; i <= to; i += step)
            {
                values.Add(i);
            }
        }
        return values;
    }

    /// <summary>The next time a five-field cron expression goes off, strictly after <paramref name="after"/>,
    /// computed in <paramref name="offset"/> (minutes east of UTC) when given, else <paramref name="zone"/> — or
    /// the machine's own zone when both are null. When both day-of-month and day-of-week are restricted,
    /// either one matching is enough. null when the expression can't be read or nothing fires within a year.</summary>
    public static DateTimeOffset? NextCronFire(string expr, DateTimeOffset after, int? offset = null, TimeZoneInfo? zone = null)
    {
        var fields = Fields(expr);
        if (fields.Length != 5)
        {
            return null;
        }
        var minute = CronField(fields[0], 0, 59);
        var hour = CronField(fields[1], 0, 23);
        var dom = CronField(fields[2], 1, 31);
        var month = CronField(fields[3], 1, 12);
        var dow = CronField(fields[4], 0, 7);
        if (minute == null || hour == null || dom == null || month == null || dow == null)
        {
            return null;
        }
        // The either-day rule is keyed on the literal "*" text, not on the parsed set. "0 9 1 * 1"
        // fires on the 1st and also on every Monday.
        var either = fields[2] != "*" && fields[4] != "*";
        // Cron allows 7 as well as 0 for Sunday.
        bool Weekday(int day) => dow.Contains(day) || (day == 0 && dow.Contains(7));
        bool DayMatches(int t, int u, int wd)
            => month.Contains(u) && (either ? dom.Contains(t) || Weekday(wd) : dom.Contains(t) && Weekday(wd));

        // A fixed offset wins over the zone when both are given.
        var z = offset is { } off ? JobClock.Fixed(off) : Z(zone);
        var hours = Enumerable.Range(0, 24).Where(hour.Contains).ToList();
        var minutes = Enumerable.Range(0, 60).Where(minute.Contains).ToList();
        // The scan starts at the beginning of the local day of after. Earlier slots that day are
        // rejected by the strict candidate > after test, so a fire exactly at after is skipped.
        var local = JobClock.Local(after, z).Date;

        // Days 0 to 366 cover a leap year plus the start day. A date that never exists, such as "0
        // 0 30 2 *", runs out the loop and gives null.
        for (var d = 0; d <= 366; d++)
        {
            var day = local.AddDays(d);
            if (!DayMatches(day.Day, day.Month, (int)day.DayOfWeek))
            {
                continue;
            }
            foreach (var h in hours)
            {
                foreach (var m in minutes)
                {
                    var candidate = JobClock.FromWall(day.AddHours(h).AddMinutes(m), z);
                    if (candidate > after)
                    {
                        return candidate;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>True when the stored next run lies more than an hour beyond the next cron fire computed in
    /// the offset it was written in (and in that offset an hour either way) — i.e. runs in between are being
    /// skipped. Without a written offset the cron is computed in <paramref name="zone"/>.</summary>
    public static bool SkippedRuns(string expr, DateTimeOffset now, DateTimeOffset next, int? offset, TimeZoneInfo? zone = null)
    {
        // With a written offset, the offset and an hour either side are all tried, so a one-hour
        // daylight-saving difference alone never reads as skipping. Every attempt must show a gap
        // over an hour, and any unreadable fire makes the result false.
        var offsets = offset is { } b ? (int?[])[b, b - 60, b + 60] : [null];
        return offsets.All(z => NextCronFire(expr, now, z, zone) is { } fire && (next - fire).TotalSeconds > 3600);
    }

    private static string JobDay(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo z)
    {
        var days = DaysFrom(date, now, z);
        if (days == 0) return "Today";
        if (days == 1) return "Tomorrow";
        // Two to six days ahead gives the full weekday name; past dates and a week or more ahead
        // give the short day and date.
        if (days > 1 && days < 7) return Days[WeekdayIndex(date, z)];
        return DayDate(date, z, false);
    }

    /// <summary>"Next in 4 min" / "Next today" / "Next Thu 7:00 AM" / "Overdue" / "Due now" /
    /// "Skipped until …" — a job's next run told in words instead of a raw string, or "" when there is
    /// nothing to say. Never repeats the hour already in the schedule, so the two read as one thought:
    /// "Weekdays at 7:00 AM · Next today".</summary>
    public static string JobNextWords(string state, CronSchedule? schedule, string nextRunAt, string scheduleWords, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var z = Z(zone);
        var clock = now ?? DateTimeOffset.Now;
        // One-shot and inactive jobs get no next hint; their schedule words already name the time.
        if (state is "paused" or "completed" or "disabled" || schedule?.Kind == "once" || Regex.IsMatch(scheduleWords, @"^Once\b"))
        {
            return "";
        }
        if (PagesDate.Parse(nextRunAt, z) is not { } next)
        {
            return "";
        }
        // Positive means now is past the next run. More than the 15-minute grace reads "Overdue",
        // and zero up to the grace reads "Due now".
        var ahead = clock - next;
        if (ahead > OverdueGrace)
        {
            return "Overdue";
        }
        if (ahead >= TimeSpan.Zero)
        {
            return "Due now";
        }

        // If the schedule words hold exactly one clock time and it equals the next run's, the time
        // is omitted, giving "Next today".
        var hours = Regex.Matches(scheduleWords, @"\b\d{1,2}:\d{2}\s?[AP]M\b").Select(m => m.Value).ToList();
        var day = JobDay(next, clock, z);
        var sameHour = Clock(next, z);
        string when;
        if (hours.Count == 1 && hours[0] == sameHour)
        {
            when = day;
        }
        else if (day == "Today")
        {
            // Later today at a time the schedule doesn't already show: just the time, "Next 3:00
            // PM".
            when = sameHour;
        }
        else
        {
            var tomorrow = day == "Tomorrow";
            // Tomorrow gives "Tomorrow 7:00 AM", two to six days gives "Thu 7:00 AM", and a week
            // or more gives the day and date followed by a comma and the time.
            when = (DaysFrom(next, clock, z) >= 7 ? day + "," : tomorrow ? day : ShortDays[WeekdayIndex(next, z)]) + " " + sameHour;
        }

        // Skip detection needs a cron expression: kind "cron", or no kind at all but an expression
        // present.
        var expr = schedule?.Kind == "cron" ? schedule.Expr : (schedule?.Kind == null && !string.IsNullOrEmpty(schedule?.Expr) ? schedule.Expr : null);
        // This runs after the late and due checks, so "Overdue" and "Due now" win over "Skipped
        // until".
        if (!string.IsNullOrEmpty(expr) && SkippedRuns(expr, clock, next, WrittenOffset(nextRunAt), z))
        {
            return "Skipped until " + when;
        }

        var inSeconds = (next - clock).TotalSeconds;
        if (inSeconds < 3600)
        {
            // Rounded half away with a floor of 1: 20 s gives 1 min, 89 s gives 1 min, 90 s gives
            // 2 min.
            return $"Next in {Math.Max(1, Round(inSeconds / 60))} min";
        }
        // Today and Tomorrow are lowercased mid-sentence: "Next today", "Next tomorrow 7:00 AM".
        return "Next " + (when.StartsWith("Today") || when.StartsWith("Tomorrow") ? char.ToLowerInvariant(when[0]) + when[1..] : when);
    }

    /// <summary>Relative moment: "Today at 7:00 AM", "Yesterday at 7:00 AM", "Tomorrow at 7:00 AM",
    /// "Fri at 7:00 AM" within a week, otherwise "Jun 16 at 7:00 AM" (with the year when it differs).</summary>
    public static string RelativeDateTime(DateTimeOffset? date, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        if (date == null)
        {
            return "";
        }
        var z = Z(zone);
        var clock = now ?? DateTimeOffset.Now;
        var timeOnly = Clock(date.Value, z);
        var days = DaysFrom(date.Value, clock, z);
        if (days == 0) return "Today at " + timeOnly;
        if (days == -1) return "Yesterday at " + timeOnly;
        if (days == 1) return "Tomorrow at " + timeOnly;
        // Within six days either way, only the short weekday is shown.
        if (Math.Abs(days) < 7) return ShortDays[WeekdayIndex(date.Value, z)] + " at " + timeOnly;
        return MonthDay(date.Value, z, !SameYear(date.Value, clock, z)) + " at " + timeOnly;
    }

    public static string RelativeDateTime(string? iso, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
        => RelativeDateTime(PagesDate.Parse(iso, Z(zone)), now, zone);

    #region The instruction a job would give this turn becomes what the row calls it while it runs

    // Run-history titles can lead with bracketed scheduler markers rather than the instruction itself.
    // Leading bracket runs are stripped repeatedly until the first real word. Case-insensitive; only a
    // known marker name counts, not any bracketed sentence opening.
    [GeneratedRegex(@"^\s*\[(?:IMPORTANT|SYSTEM|NOTE|CONTEXT|SCHEDULED|CRON)\b[^\]]*(?:\]|$)\s*", RegexOptions.IgnoreCase)]
    private static partial Regex Injected();

    /// <summary>The instruction Taltedex would act on this turn, without the injected context that
    /// precedes it ("[IMPORTANT: You are running as a scheduled ...]").</summary>
    public static string RunPreview(string? text)
    {
        var previous = (text ?? "").Trim();
        // Each pass removes one leading marker, and the loop stops once a pass changes nothing. A
        // marker with no closing bracket consumes the rest of the text, leaving "".
        for (var cur = ""; cur != previous; cur = previous, previous = Injected().Replace(previous, "", 1).Trim())
        {
        }
        return previous;
    }

    // A "date · time" auto-generated session title is not a user-chosen name; such titles are skipped
    // when picking a row's summary.
    [GeneratedRegex(@" · (?:[A-Z][a-z]{2,8},? )?[A-Z][a-z]{2} \d{1,2}(?:, \d{4})?,? \d{1,2}:\d{2}(?:\s?[AP]M)?$")]
    private static partial Regex AutoRunTitle();

    /// <summary>Human title + subtitle for a Run History row. The title is the run's start (or last
    /// activity) moment; the subtitle is the result for cron output rows, otherwise the message count or
    /// "Running" plus the run's instruction.</summary>
    public static (string Title, string Subtitle) CronRunLabel(CronRun run, TimeZoneInfo? zone = null)
    {
        var z = Z(zone);
        // Start time is preferred over last activity; both are Unix seconds, with fractions kept
        // to the millisecond. A time past the last date (sent in milliseconds) counts as none.
        double? moment = run.StartedAt ?? run.LastActive;
        string title;
        if (moment is { } seconds && seconds * 1000 <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            var d = DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000));
            title = DayDate(d, z) + ", " + Clock(d, z);
        }
        else
        {
            title = "Scheduled run";
        }

        if (run.Source == "cron_output")
        {
            var raw = run.Title ?? "";
            var m = Regex.Match(raw, @"^([A-Z][A-Z ]+) · ([\s\S]*)$");
            // Without the "STATUS · detail" shape, a heading ending "(FAILED)" marks a failure;
            // anything else counts as completed.
            var status = m.Success ? m.Groups[1].Value : Regex.IsMatch(raw, @"^# [^\n]*\(FAILED\)") ? "FAILED" : "COMPLETED";
            var detail = m.Success ? m.Groups[2].Value : "";
            // Detail is shown only for failures and never when it is a markdown heading. A leading
            // exception name is stripped: "ValueError: bad input" gives "bad input".
            var error = status == "FAILED" && detail.Length > 0 && !detail.StartsWith('#')
                ? new Regex(@"^[A-Za-z_][\w.]*(?:Error|Exception):\s*").Replace(detail, "", 1)
                : "";
            if (status.Length > 0)
            {
                // "FAILED" gives "Failed", and "TIMED OUT" gives "Timed out".
                status = status[..1] + status[1..].ToLowerInvariant();
            }
            var sub = string.Join(" · ", new[] { status, error }.Where(x => x.Length > 0));
            return (title, sub);
        }

        var summary = new[] { run.Title, run.Preview }
            .Select(RunPreview)
            .FirstOrDefault(x => x.Length > 0 && !AutoRunTitle().IsMatch(x)) ?? "";
        int messages = run.MessageCount ?? 0;
        // An active run says "Running" whatever its count; zero messages says nothing.
        string count = !run.IsActive ? (messages > 0 ? $"{messages} {(messages == 1 ? "message" : "messages")}" : "") : "Running";
        var subtitle = string.Join(" · ", new[] { count, summary }.Where(x => x.Length > 0));
        return (title, subtitle);
    }

    /// <summary>snake/kebab keys → "Title Case" words: security-review → "Security Review",
    /// morning_brief → "Morning Brief". "Url" and "Id" become "URL" and "ID".</summary>
    public static string TitleCase(string key)
    {
        // Runs of "_" or "-" collapse to one space; a letter after any other non-alphanumeric is
        // capitalized too, so "a.b" gives "A.B".
        var spaced = Regex.Replace(key, @"[_-]+", " ");
        var sb = new StringBuilder();
        var start = false;
        foreach (var ch in spaced)
        {
            var letterOrDigit = char.IsLetterOrDigit(ch) || ch == '_';
            sb.Append(!start && letterOrDigit ? char.ToUpperInvariant(ch) : ch);
            start = letterOrDigit;
        }
        var titled = sb.ToString();
        // Whole words only: "user_id" gives "User ID", but "Ids" stays as it is.
        titled = Regex.Replace(titled, @"\bUrl\b", "URL");
        titled = Regex.Replace(titled, @"\bId\b", "ID");
        return titled;
    }

    /// <summary>Delivery platform id (`telegram`) → display name. Caller labels win, then the known
    /// platforms; unknown platforms fall back to TitleCase.</summary>
    public static string PlatformName(string id, IReadOnlyDictionary<string, string>? labels = null)
    {
        if (labels != null && labels.TryGetValue(id, out var label))
        {
            return label;
        }
        return PlatformNames.TryGetValue(id, out var known) ? known : TitleCase(id);
    }

    /// <summary>Values Taltedex stores to mean "not set" read as "".</summary>
    public static string Known(string? value)
    {
        var trimmed = (value ?? "").Trim();
        // Only the exact text "None" is treated as unset.
        return trimmed == "None" ? "" : trimmed;
    }

    // A chat id with no resolvable name reads as "chat …1234" / "group …5678" (or the whole id when full),
    // never the bare number.
    private static string UnnamedChat(string chat, bool full)
    {
        if (!Regex.IsMatch(chat, @"^-?\d+$"))
        {
            return chat;
        }
        var kind = Regex.IsMatch(chat, @"^-100\d+$") ? "group" : "chat";
        // The short form keeps the last four digits; the full form only drops a "-100" prefix, so
        // "-1001234567" gives "group 1234567". An id of four characters or fewer is shown whole.
        var idShort = !full && chat.Length > 4 ? "…" + chat[^4..] : new Regex(@"^-100(?=\d)").Replace(chat, "", 1);
        return kind + " " + idShort;
    }

    /// <summary>Full readable target, e.g. "Telegram · Team chat (topic 1)".</summary>
    public static string HumanDeliverTarget(
        string target,
        CronOrigin? origin = null,
        IReadOnlyDictionary<string, string>? labels = null,
        bool full = false,
        IReadOnlyDictionary<string, string>? names = null)
    {
        var trimmed = target.Trim();
        if (trimmed.Length == 0)
        {
            return "";
        }

        if (trimmed == "origin")
        {
            var originPlatform = Known(origin?.Platform);
            var originName = Known(origin?.ChatName);
            return string.Join(" · ", new[] { "Where it was created", originPlatform.Length == 0 ? "" : PlatformName(originPlatform, labels), originName }.Where(x => x.Length > 0));
        }

        if (trimmed == "local")
        {
            return labels != null && labels.TryGetValue("local", out var localLabel) ? localLabel : "Keep in Taltedex (no message)";
        }

        // The form is platform:chat:thread; anything past a third colon is ignored.
        var parts = trimmed.Split(':');
        var platformId = parts[0];
        var chatId = parts.Length > 1 ? parts[1] : "";
        var threadId = parts.Length > 2 ? parts[2] : "";
        if (chatId.Length == 0)
        {
            return PlatformName(platformId, labels);
        }

        var sameAsOrigin = Known(origin?.Platform) == platformId && Known(origin?.ChatId) == chatId;
        var sharedName = names != null && names.TryGetValue(platformId + ":" + chatId, out var knownName) ? knownName : "";
        // Chat name precedence: the origin's own name when platform and chat match, then a name
        // another job knows, then the id.
        var chat = sameAsOrigin && Known(origin?.ChatName).Length > 0
            ? Known(origin?.ChatName)
            : sharedName.Length > 0 ? sharedName : UnnamedChat(chatId, full);
        return PlatformName(platformId, labels) + " · " + chat + (threadId.Length == 0 ? "" : " (topic " + threadId + ")");
    }

    public static string HumanDeliver(
        string deliver,
        CronOrigin? origin = null,
        IReadOnlyDictionary<string, string>? labels = null,
        IReadOnlyDictionary<string, string>? names = null)
    {
        // "local" appears only when it is the only target.
        var targets = deliver.Split(',').Where(t => t.Trim().Length > 0).ToList();
        if (targets.Any(t => t.Trim() != "local"))
        {
            targets.RemoveAll(t => t.Trim() == "local");
        }

        var shortSaid = targets.Select(t => HumanDeliverTarget(t, origin, labels, names: names)).ToList();
        // Targets whose short labels collide, such as two chats ending in the same four digits,
        // are re-rendered with full ids.
        var saidList = shortSaid.Select((label, i) => shortSaid.IndexOf(label) != shortSaid.LastIndexOf(label)
            ? HumanDeliverTarget(targets[i], origin, labels, true, names)
            : label);
        var said = string.Join(" + ", saidList);
        // An empty list falls back to the "local" wording.
        return said.Length == 0 ? HumanDeliverTarget("local", origin, labels) : said;
    }

    /// <summary>platform:chat → readable chat title, first one wins across jobs — a raw id in one row's
    /// subtitle becomes a name wherever another job already knows it.</summary>
    public static Dictionary<string, string> KnownChatNames(IEnumerable<CronJob> jobs)
    {
        var names = new Dictionary<string, string>();
        foreach (var job in jobs)
        {
            var platform = Known(job.Origin?.Platform);
            var chat = Known(job.Origin?.ChatId);
            var chatName = Known(job.Origin?.ChatName);
            if (platform.Length == 0 || chat.Length == 0 || chatName.Length == 0)
            {
                continue;
            }
            // TryAdd keeps the first name seen for a chat.
            names.TryAdd(platform + ":" + chat, chatName);
        }
        return names;
    }

    /// <summary>A trailing "(slug)" relabeled as destination copy: (default) → (Taltedex), known profile
    /// slugs → their label, other slugs → Title Case. Anything else stays untouched.</summary>
    public static string ReadableTargetName(string name, IReadOnlyDictionary<string, string>? profiles = null)
        => new Regex(@"\(([a-z0-9][a-z0-9_-]*)\)$", RegexOptions.IgnoreCase).Replace(name, g =>
        {
            var slug = g.Groups[1].Value;
            // Only the lowercase slug "default" maps to "(Taltedex)", even though the match ignores
            // case.
            if (slug == "default")
            {
                return "(Taltedex)";
            }
            string label;
            // Caller profiles win; otherwise a slug that starts lowercase or contains "-" or "_"
            // is title-cased, and anything else is kept as written.
            label = profiles != null && profiles.TryGetValue(slug, out var known)
                ? known
                : (Regex.IsMatch(slug, @"[-_]") || Regex.IsMatch(slug, @"^[a-z]")
                    ? TitleCase(slug)
                    : slug);
            return "(" + label + ")";
        }, 1);

    /// <summary>What Run-now confirms, by delivery: where the result goes, and that the schedule
    /// does not change.</summary>
    public static (string Title, string Detail) RunNowCopy(
        string name,
        string deliver,
        CronOrigin? origin = null,
        IReadOnlyDictionary<string, string>? labels = null,
        IReadOnlyDictionary<string, string>? names = null)
    {
        var said = deliver.Split(',')
            .Select(t => t.Trim())
            .Where(t => t.Length > 0 && t != "local")
            .Select(target =>
            {
                if (target == "origin")
                {
                    var platform = Known(origin?.Platform);
                    var originName = Known(origin?.ChatName);
                    if (originName.Length > 0 && platform.Length > 0)
                    {
                        return originName + " on " + PlatformName(platform, labels);
                    }
                    return platform.Length == 0 ? "the chat it came from" : "the " + PlatformName(platform, labels) + " chat it came from";
                }
                // "Platform · Chat" is turned around to "Chat on Platform".
                var parts = HumanDeliverTarget(target, origin, labels, names: names).Split(" · ");
                return parts.Length > 1 ? parts[1] + " on " + parts[0] : parts[0];
            })
            .ToList();
        var listed = said.Count <= 1 ? (said.FirstOrDefault() ?? "") : string.Join(", ", said.Take(said.Count - 1)) + " and " + said[^1];
        var detail = listed.Length == 0 ? "Its result is kept in its Run History." : "It delivers to " + listed + ".";
        return ("Run “" + name + "” now?", detail + " Its schedule does not change.");
    }

    /// <summary>A trailing " now?" becomes " Now?" for an alert title.</summary>
    public static string RunAlertTitle(string title) => new Regex(@" now\?$").Replace(title, " Now?", 1);

    /// <summary>Product names spelled the way they are written, checked before the acronym fallback.</summary>
    private static readonly Dictionary<string, string> IosWords = new()
    {
        ["ios"] = "iOS",
        ["macos"] = "macOS",
        ["iphone"] = "iPhone",
        ["ipad"] = "iPad",
    };

    [GeneratedRegex(@"^[a-z0-9]+(?:[-_][a-z0-9]+)+$")]
    private static partial Regex SlugName();

    /// <summary>Exact-case words from existing job titles ("iOS", "GitHub", "API"), keyed by their
    /// lowercase form, so a slug title can borrow the casing. Only words with an interior capital or
    /// all-caps words longer than one letter are learned; slug-shaped titles teach nothing.</summary>
    public static Dictionary<string, string> KnownWordCasing(IEnumerable<string> titles)
    {
        var known = new Dictionary<string, string>();
        foreach (var title in titles)
        {
            // Slug titles carry no deliberate casing to learn from.
            if (SlugName().IsMatch(title))
            {
                continue;
            }
            foreach (Match m in Regex.Matches(title, @"[A-Za-z][A-Za-z0-9]*"))
            {
                var word = m.Value;
                var rest = word[1..];
                // "GitHub" (inner capital) and "API" (all caps, longer than one letter) are
                // learned, but "A" and "Hello" are not. A later title overwrites an earlier one.
                if (rest.Any(char.IsUpper) || (word.Length > 1 && word == word.ToUpperInvariant()))
                {
                    known[word.ToLowerInvariant()] = word;
                }
            }
        }
        return known;
    }

    /// <summary>Title for a job whose stored name is a slug: product spellings, then casing learned from
    /// other titles, then known acronyms upper-cased; only the first remaining word is capitalized.
    /// A name that isn't a slug is returned untouched.</summary>
    public static string HumanJobTitle(string name, IReadOnlyDictionary<string, string>? casing = null)
    {
        var trimmed = name.Trim();
        // The slug pattern is lowercase and needs at least one separator, so "daily" or
        // "Daily-Brief" come back untouched and untrimmed.
        if (!SlugName().IsMatch(trimmed))
        {
            return name;
        }
        return string.Join(" ", trimmed.Split('-', '_').Select((word, index) =>
        {
            // Product spellings come first, so "ios" gives "iOS" even though it is also in the
            // acronym list.
            if (IosWords.TryGetValue(word, out var ios) || (casing != null && casing.TryGetValue(word, out ios)))
            {
                return ios;
            }
            if (Acronyms.Contains(word))
            {
                return word.ToUpperInvariant();
            }
            // Only the first plain word is capitalized: "morning-api-brief" gives "Morning API
            // brief".
            return index == 0 ? char.ToUpperInvariant(word[0]) + word[1..] : word;
        }));
    }

    #endregion

    #region The subtitle row and its states — states before features

    public static string JobState(CronJob job)
    {
        var trimmed = (job.State ?? "").Trim();
        // A blank state reads as "disabled" only when Enabled is explicitly false; otherwise it
        // reads as "scheduled".
        var state = trimmed.Length == 0 ? (job.Enabled == false ? "disabled" : "scheduled") : trimmed;
        // Only scheduled or enabled jobs become "running"; paused or error states keep their own
        // word.
        return (state == "scheduled" || state == "enabled") && WorkIsOut(job) ? "running" : state;
    }

    public static bool WorkIsOut(CronJob job) => RunIsOut(job) || job.BotWorking != null;

    public static bool RunIsOut(CronJob job)
    {
        var status = (job.LatestRunStatus ?? "").Trim().ToLowerInvariant();
        if (status is not ("claimed" or "running"))
        {
            return false;
        }
        var lastRun = PagesDate.Parse(job.LastRunAt, null);
        var claimed = PagesDate.Parse(job.LatestRunClaimedAt, null);
        // A claimed or running status counts only while the claim is newer than the last run; a
        // missing time on either side counts as still out.
        return lastRun == null || claimed == null || lastRun < claimed;
    }

    public static bool IsRunning(CronJob job) => JobState(job) == "running" || WorkIsOut(job);

    /// <summary>What a row calls a job: its name, else the instruction or script it carries (capped so one
    /// paragraph can't become a title), else its id.</summary>
    public static string JobTitle(CronJob job)
    {
        // Clipped to 60 characters plus an ellipsis.
        static string Clip(string v) => v.Length > 60 ? v[..60] + "…" : v;
        var name = (job.Name ?? "").Trim();
        var prompt = (job.Prompt ?? "").Trim();
        var script = (job.Script ?? "").Trim();
        if (name.Length > 0) return name;
        if (prompt.Length > 0) return Clip(prompt);
        if (script.Length > 0) return Clip(script);
        return job.Id.Length == 0 ? "Cron job" : job.Id;
    }

    public static TimeSpan? NextRunOverdue(CronJob job, DateTimeOffset? now = null)
    {
        var state = JobState(job);
        if (state is "paused" or "completed" or "disabled")
        {
            return null;
        }
        if (PagesDate.Parse(job.NextRunAt, null) is not { } next)
        {
            return null;
        }
        var ahead = (now ?? DateTimeOffset.Now) - next;
        return ahead > OverdueGrace ? ahead : null;
    }

    public static bool JobIsScriptOnly(CronJob job) => job.NoAgent && (job.Script ?? "").Trim().Length > 0;

    public static string JobDescription(CronJob job) => string.IsNullOrEmpty(job.Prompt) ? job.Script ?? "" : job.Prompt;

    [GeneratedRegex(@"^(?:[A-Za-z_][\w.]*(?:Error|Exception)|Exception):\s*")]
    private static partial Regex ErrorPrefix();

    [GeneratedRegex(@"^\[[a-z_-]+(?::[a-z_-]+)?\]\s*")]
    private static partial Regex ErrorMarker();

    [GeneratedRegex("^(?:⚠\uFE0F?|🛑|❌|🚫)\\s*")]
    private static partial Regex ErrorEmoji();

    /// <summary>One sentence for a job's <c>last_error</c> field: the first sentence (or first line) with its
    /// exception prefix, bracket marker, and leading flag emoji removed, ≤200 chars. A missing model reads
    /// as a plain instruction instead.</summary>
    public static string LastErrorSummary(string? lastError)
    {
        var raw = (lastError ?? "").Trim();
        // Strip repeatedly: "🛑 ❌ ⚠ [stuck-loop] …" leaves a flag after one removal pass.
        string p;
        // Each pass strips one marker, then one emoji, then one exception prefix. "❌
        // [agent:timeout] TimeoutError: took too long. Retrying" needs two passes and leaves "took
        // too long. Retrying".
        for (p = ""; p != raw; p = raw, raw = ErrorPrefix().Replace(ErrorEmoji().Replace(ErrorMarker().Replace(raw, "", 1), "", 1), "", 1).TrimStart())
        {
        }
        // Checked on the whole stripped text, before it is cut to one sentence.
        if (Regex.IsMatch(raw, @"has no model configured", RegexOptions.IgnoreCase))
            return "No model is set for this job. Choose one in Edit Job.";
        var first = Regex.Match(raw, @"\. |\n");
        // The cut keeps the period; when the break is a newline, Trim drops it.
        var head = (first.Success ? raw[..(first.Index + 1)] : raw).Trim();
        // Over 200 characters, the first 199 are kept, trailing spaces trimmed, and "…" added, so
        // the result never exceeds 200.
        return head.Length <= 200 ? head : head[..199].Trim(' ', '\t') + "…";
    }

    /// <summary>Whether an active job's last run failed, by its last status or a recorded error.</summary>
    public static bool LastRunFailed(CronJob job)
    {
        var trimmed = (job.State ?? "").Trim();
        // Only scheduled or enabled jobs (blank counts as scheduled) can show a failed last run.
        // Any non-empty recorded error also counts.
        var state = trimmed.Length == 0 ? "scheduled" : trimmed;
        if (state is not ("scheduled" or "enabled"))
        {
            return false;
        }
        return Regex.IsMatch(job.LastStatus ?? "", "^(error|failed|fail)$", RegexOptions.IgnoreCase) || !string.IsNullOrEmpty(job.LastError);
    }

    /// <summary>"Last ran yesterday at 7:00 AM · OK" — the most recent run's moment and result as one
    /// line; null without a parseable last_run_at.</summary>
    public static string? LastRunNote(CronJob job, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        if (PagesDate.Parse(job.LastRunAt, Z(zone)) is not { } date)
        {
            return null;
        }
        var status = (job.LastStatus ?? "").ToLowerInvariant();
        var failed = !string.IsNullOrEmpty(job.LastError) || Regex.IsMatch(status, "^(error|failed|fail)$");
        var moment = RelativeDateTime(date, now, zone);
        // "today" and "yesterday" are lowercased to sit inside the sentence; weekday and date
        // forms keep their capitals.
        if (moment.StartsWith("Today") || moment.StartsWith("Yesterday"))
        {
            moment = char.ToLowerInvariant(moment[0]) + moment[1..];
        }
        return "Last ran " + moment + " · " + (failed ? "Failed" : "OK");
    }

    public static string SectionTitle(JobSection s) => s switch
    {
        JobSection.NeedsAttention => "Needs Attention",
        JobSection.Running => "Running",
        JobSection.Scheduled => "Scheduled",
        JobSection.Paused => "Paused",
        _ => "Completed",
    };

    /// <summary>
    /// Order matters: completed, then paused or disabled, then running, and only then attention for
    /// an error state, a failure or an overdue run.
    /// </summary>
    public static JobSection JobSectionFor(string state, TimeSpan? overdue, bool failed)
    {
        if (state == "completed")
        {
            return JobSection.Completed;
        }
        if (state is "paused" or "disabled")
        {
            return JobSection.Paused;
        }
        if (state == "running")
        {
            return JobSection.Running;
        }
        return state == "error" || failed || overdue != null ? JobSection.NeedsAttention : JobSection.Scheduled;
    }

    public static JobSection Section(CronJob job, DateTimeOffset? now = null)
        => JobSectionFor(JobState(job), NextRunOverdue(job, now), LastRunFailed(job));

    /// <summary>The row's schedule words plus its next-time suffix: "Overdue" is dropped unless the last run
    /// failed, and the suffix is dropped outright while the job is running or when there is none.</summary>
    public static string RowSubtitle(CronJob job, DateTimeOffset? now = null, TimeZoneInfo? zone = null, bool running = false)
    {
        var schedule = ScheduleWords(job, now, zone);
        if (running || JobState(job) == "running")
        {
            return schedule;
        }
        var next = JobNextWords(JobState(job), job.Schedule, job.NextRunAt, schedule, now, zone);
        // An overdue hint is shown only alongside a failed last run.
        if (next == "Overdue" && !LastRunFailed(job))
        {
            return schedule;
        }
        // The non-breaking space keeps the separator dot attached to the schedule words when the
        // line wraps.
        return next.Length == 0 ? schedule : schedule + "\u00A0· " + next;
    }

    #endregion

    #region The row's `edge` and lead sentence — an instant reads, not a string to parse

    /// <summary>"45s" / "6m" / "2h" / "3d": the row's edge for a running job and its lead for a late one.
    /// At least one minute; hours under 48, days beyond.</summary>
    public static string ShortSpan(double seconds)
    {
        // Example: 3599 s rounds to 60 minutes and reads "1h"; 47.5 hours rounds to 48 and reads
        // "2d".
        var minutes = Math.Max(1, Round(seconds / 60));
        if (minutes < 60) return $"{minutes}m";
        var hours = Round(seconds / 3600);
        return hours < 48 ? $"{hours}h" : $"{Round(seconds / 86400)}d";
    }

    private static string SpokenSpan(double seconds)
    {
        var minutes = Math.Max(1, Round(seconds / 60));
        if (minutes < 60) return minutes == 1 ? "1 minute" : $"{minutes} minutes";
        var hours = Round(seconds / 3600);
        return hours < 48 ? (hours == 1 ? "1 hour" : $"{hours} hours") : $"{Round(seconds / 86400)} days";
    }

    /// <summary>Relative-day words for a row's edge, yesterday included — a late-running job's hour can be
    /// the one that just passed.</summary>
    private static string EdgeDay(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo z)
    {
        var days = DaysFrom(date, now, z);
        if (days == 0) return "Today";
        if (days == 1) return "Tomorrow";
        if (days == -1) return "Yesterday";
        return Math.Abs(days) < 7 ? ShortDays[WeekdayIndex(date, z)] : MonthDay(date, z, !SameYear(date, now, z));
    }

    /// <summary>The row's `edge`: a live <c>45s so far</c> while running, the last run's day for a
    /// completed job, <c>2h late</c> past the grace window, <c>Now</c> within it, <c>in 4 min</c> under
    /// the hour, the clock time for later today, otherwise the day (<c>Tomorrow</c>, <c>Thu</c>,
    /// <c>Jun 16</c>). null for paused, skipping or unreadable jobs.</summary>
    public static RowEdge? Edge(CronJob job, DateTimeOffset? now = null, TimeZoneInfo? zone = null, bool running = false)
    {
        var z = Z(zone);
        var clock = now ?? DateTimeOffset.Now;
        var state = JobState(job);

        if (running || state == "running")
        {
            if (PagesDate.Parse(job.LatestRunClaimedAt, z) is not { } claimed)
            {
                return null;
            }
            var elapsed = (clock - claimed).TotalSeconds;
            // Negative elapsed time or a day or more gives no edge rather than a misleading count.
            return elapsed < 0 || elapsed >= 86400 ? null : new RowEdge(ShortSpan(elapsed) + " so far", EdgeTone.Running, "running for " + SpokenSpan(elapsed));
        }
        if (state == "completed")
        {
            if (PagesDate.Parse(job.LastRunAt, z) is not { } last)
            {
                return null;
            }
            var lastDay = EdgeDay(last, clock, z);
            return new RowEdge(lastDay, EdgeTone.Plain, "last ran " + lastDay);
        }
        if (state is "paused" or "disabled")
        {
            return null;
        }
        if (PagesDate.Parse(job.NextRunAt, z) is not { } next)
        {
            return null;
        }
        var ahead = clock - next;
        if (ahead > OverdueGrace)
        {
            return new RowEdge(ShortSpan(ahead.TotalSeconds) + " late", EdgeTone.Late, SpokenSpan(ahead.TotalSeconds) + " late");
        }
        if (ahead >= TimeSpan.Zero)
        {
            return new RowEdge("Now", EdgeTone.Plain, "due now");
        }
        // A skipping job has no edge; RowSchedule carries its "Skipped until" tail instead.
        if (SkipsRuns(job, next, clock, z))
        {
            return null;
        }
        var inSeconds = -ahead.TotalSeconds;
        if (inSeconds < 3600)
        {
            var m = Math.Max(1, Round(inSeconds / 60));
            return new RowEdge($"in {m} min", EdgeTone.Plain, $"next in {m} min");
        }
        var day = EdgeDay(next, clock, z);
        var show = day == "Today" ? Clock(next, z) : day;
        return new RowEdge(show, EdgeTone.Plain, "next " + (day == "Today" ? "today at " + show : show));
    }

    private static bool SkipsRuns(CronJob job, DateTimeOffset next, DateTimeOffset now, TimeZoneInfo z)
    {
        var kind = job.Schedule?.Kind;
        if ((kind != "cron" && !(kind == null && !string.IsNullOrEmpty(job.Schedule?.Expr))) || string.IsNullOrEmpty(job.Schedule?.Expr))
        {
            return false;
        }
        var offset = WrittenOffset(job.NextRunAt);
        return SkippedRuns(job.Schedule.Expr, now, next, offset, z);
    }

    /// <summary>The schedule line beside a state that owns the edge — only a "Skipped until …" tail is
    /// kept, since the edge already says the rest.</summary>
    public static string RowSchedule(CronJob job, DateTimeOffset? now = null, TimeZoneInfo? zone = null, bool running = false)
    {
        var schedule = ScheduleWords(job, now, zone);
        if (running || JobState(job) == "running")
        {
            return schedule;
        }
        var next = JobNextWords(JobState(job), job.Schedule, job.NextRunAt, schedule, now, zone);
        return next.StartsWith("Skipped") ? schedule + "\u00A0· " + next : schedule;
    }

    /// <summary>The opening words that speak for a lifecycle state:
    /// <c>Running · </c> / <c>Last run failed · </c> / <c>Overdue · </c> / <c>Paused · </c>,
    /// and "" when there is no lead.</summary>
    public static string LeadWords(RowLead lead) => lead switch
    {
        RowLead.Running => "Running · ",
        RowLead.Failed => "Last run failed · ",
        RowLead.Overdue => "Overdue · ",
        RowLead.Paused => "Paused · ",
        _ => "",
    };

    /// <summary>The one rule: a running job speaks through its green chip; otherwise the worst state
    /// leads — failed over overdue over paused; done is neutral.</summary>
    public static RowLead Lead(bool running, bool failed, bool overdue, bool paused)
        => running ? RowLead.Running : failed ? RowLead.Failed : overdue ? RowLead.Overdue : paused ? RowLead.Paused : RowLead.None;

    /// <summary>The model dialog's scope line, naming the bot whose model "Default" means when one is
    /// known. A null or blank bot keeps the generic line.</summary>
    public static string ModelScope(string? bot)
    {
        var trimmed = bot?.Trim();
        return string.IsNullOrEmpty(trimmed)
            ? "Applies to this job only. Default uses the bot’s own model."
            : "Applies to this job only. Default uses " + trimmed + "’s own model.";
    }

    /// <summary>The row's status words — "Running" while anything is out, "Last run failed" when the last
    /// run failed, "Overdue" when the next run is past its grace window, else the state's own word.</summary>
    public static string StatusWord(CronJob job, DateTimeOffset? now = null)
    {
        if (IsRunning(job))
        {
            return "Running";
        }
        if (LastRunFailed(job))
        {
            return "Last run failed";
        }
        // An error state skips "Overdue" and reads "Last run failed" from the switch below.
        if (JobState(job) != "error" && NextRunOverdue(job, now) != null)
        {
            return "Overdue";
        }
        return JobState(job) switch
        {
            "paused" => "Paused",
            "completed" => "Completed",
            "disabled" => "Off",
            "error" => "Last run failed",
            _ => "Scheduled",
        };
    }

    /// <summary>
    /// Enabled false counts as paused even when the state says otherwise.
    /// </summary>
    public static bool IsPaused(CronJob job) => JobState(job) is "paused" or "disabled" || job.Enabled == false;

    /// <summary>A run document reordered so its result leads: the "## Response", "## Error" and
    /// "## Script Error" sections move above the other sections, which keep their order beneath them.
    /// With no such section, or when it already comes first, the document stays as Taltedex wrote it.</summary>
    public static string RunDocumentFirst(string text)
    {
        // Headings at position 0 are excluded, so a section that opens the document stays in the
        // head and never moves.
        var starts = Regex.Matches(text, @"^(?=## )", RegexOptions.Multiline).Select(m => m.Index).Where(i => i > 0).ToList();
        var bounds = new List<string>();
        var cur = 0;
        foreach (var at in starts)
        {
            bounds.Add(text[cur..at]);
            cur = at;
        }
        bounds.Add(text[cur..]);
        var head = bounds[0];
        var sections = bounds.Skip(1).ToList();
        // Only an exact heading line counts, with trailing spaces or tabs allowed; "## Response
        // notes" does not match.
        var first = Enumerable.Range(0, sections.Count)
            .Where(i => Regex.IsMatch(sections[i].Split('\n')[0], @"^## (?:Response|Error|Script Error)[ \t]*$"))
            .ToList();
        // Each section ends in exactly one blank line, so moved sections don't run into each
        // other.
        string Ended(string j) => new Regex(@"\n*$").Replace(j, "\n\n", 1);
        if (first.Count == 0 || (first.Count == 1 && first[0] == 0))
        {
            return text;
        }
        // Result sections keep their relative order, and the remaining sections follow in their
        // original order.
        var sn = first.Select(i => sections[i])
            .Concat(Enumerable.Range(0, sections.Count).Where(i => !first.Contains(i)).Select(i => sections[i]));
        // The joined document ends in a single newline however many the last section carried.
        return new Regex(@"\n+$").Replace(head + string.Concat(sn.Select(Ended)), "\n", 1);
    }

    #endregion

    /// <summary>
    /// Indexed by DayOfWeek, where 0 is Sunday, matching cron's day-of-week numbers.
    /// </summary>
    public static readonly string[] Days = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };

    public static readonly string[] ShortDays = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    public static readonly string[] Months = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

    public static readonly string[] ShortMonths = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    /// <summary>How long past its next run a job may be before it reads as late.</summary>
    public static readonly TimeSpan OverdueGrace = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Keys are lowercase and matched exactly.
    /// </summary>
    public static readonly Dictionary<string, string> PlatformNames = new()
    {
        ["telegram"] = "Telegram",
        ["discord"] = "Discord",
        ["slack"] = "Slack",
        ["email"] = "Email",
        ["whatsapp"] = "WhatsApp",
        ["signal"] = "Signal",
        ["matrix"] = "Matrix",
        ["sms"] = "SMS",
        ["homeassistant"] = "Home Assistant",
        ["mattermost"] = "Mattermost",
        ["imessage"] = "iMessage",
        ["webhook"] = "Webhook",
        ["groupme"] = "GroupMe",
        ["bluebubbles"] = "BlueBubbles",
        ["dingtalk"] = "DingTalk",
        ["wecom"] = "WeCom",
        ["wechat"] = "WeChat",
        ["qq"] = "QQ",
        ["line"] = "LINE",
    };

    /// <summary>
    /// Lowercase entries, compared against slug words, which are always lowercase.
    /// </summary>
    private static readonly HashSet<string> Acronyms = new()
    {
        "ai", "api", "ap", "ci", "cpu", "crm", "csv", "dm", "dns", "gpu", "http", "id", "ios", "json", "kpi",
        "llm", "mcp", "os", "pdf", "pr", "qa", "rss", "seo", "sms", "sql", "ssh", "tts", "ui", "url", "ux",
    };
}

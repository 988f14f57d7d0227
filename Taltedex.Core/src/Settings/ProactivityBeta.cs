/*
 * Turns a bot's proactivity status record into the labels, summaries, option lists and
 * configuration fields that the settings page shows. Cadence presets are defined by three fields
 * (morning check-in, midday check-in, look interval in hours). PaceFields and ApplyPace write
 * those fields, and PaceFor reads them back, so the three must keep identical values. Every clock
 * helper goes through HourMinute, which accepts only in-range "H:M" strings. The headline flows
 * from Headline through NextCheckinSummary, Zone, NextCheckin and DayAndTime down to ClockWords,
 * and a server-reported next run is preferred over a locally computed one.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Taltedex.Core.Capabilities;

namespace Taltedex.Core.Settings;

/// <summary>
/// Constants and copy for the bot-scoped proactivity dashboard page.
/// </summary>
public static class ProactivityBeta
{
    public const string PluginName = "ixdazo-proactive";
    public const string PluginSource = "example-user/ixdazo-plugins/ixdazo-proactive";
    public const string PageLabel = "Proactivity (Beta)";
    public const string Route = "/api/plugins/ixdazo-proactive";
    public const string FallbackVersion = "0.6.0-beta.3";

    /// <summary>One-liner used in the Plugin Marketplace.</summary>
    public const string Description = "Keeps track of what's left open in your chats and checks in each morning.";

    /// <summary>
    /// A page record built only from this class's constants, so its name, label, description and
    /// version always agree with them; its Route differs from the API Route constant above.
    /// </summary>
    public static readonly PluginDashboardPage FallbackPage = new(
        Name: PluginName,
        Label: PageLabel,
        Description: Description,
        Icon: "Sunrise",
        TabPath: "/proactive",
        Entry: "dist/index.js",
        Css: "dist/style.css",
        HasApi: true,
        Source: "plugin",
        Version: FallbackVersion);

    /// <summary>
    /// ModeWords and ModeShortWords match these lowercase Value strings after lowercasing their
    /// input, and the list order is the order the picker shows.
    /// </summary>
    public static readonly IReadOnlyList<ProactivityChoice> ModeChoices =
    [
        new("observe", "Keep Track Only", "Notes what’s left open. No check-ins and no messages."),
        new("prep", "Check In & Speak Up", "Posts check-ins and speaks up when something needs you."),
        new("full", "Speak Up, Urgent First", "Same as above, and flags overdue items as time-sensitive."),
    ];

    /// <summary>
    /// Built on each call because the chat option's title embeds the bot name; the values "chat",
    /// "ideas" and "page" are the keys that PlaceWords maps back to labels.
    /// </summary>
    public static IReadOnlyList<ProactivityChoice> PlaceChoices(string botName) =>
    [
        new("chat", $"In {botName}’s Chat", "Messages you right in chat when something needs you."),
        new("ideas", "Tasks › Ideas", "Saves cards in Tasks › Ideas to review on your own time."),
        new("page", "Dashboard Only", "Nothing is sent. Check the Proactivity dashboard whenever you like."),
    ];

    public static readonly IReadOnlyList<(string Value, string Label)> DayChoices =
    [
        ("daily", "Every day"),
        ("weekdays", "Weekdays"),
    ];

    /// <summary>
    /// Uses an exact, case-sensitive match against DayChoices; any other value, such as "Weekdays"
    /// with a capital W, falls back to "Every day".
    /// </summary>
    public static string DaysWords(string days)
    {
        foreach (var (value, label) in DayChoices)
        {
            if (value == days) return label;
        }
        return "Every day";
    }

    /// <summary>
    /// These hour values line up with the live_radar_hours that the presets write (0 for Light, 3
    /// for Standard, 2 for Attentive), and 0 is shown as "Off".
    /// </summary>
    public static readonly IReadOnlyList<(int Hours, string Label)> LookChoices =
    [
        (0, "Off"),
        (2, "Every 2 hours"),
        (3, "Every 3 hours"),
        (4, "Every 4 hours"),
    ];

    public static readonly IReadOnlyList<ProactivityPace> PacePresets =
    [
        ProactivityPace.Light,
        ProactivityPace.Standard,
        ProactivityPace.Attentive,
    ];

    /// <summary>
    /// Starter chips that AppendStarter adds to the watch-for guidance text.
    /// </summary>
    public static readonly IReadOnlyList<string> WatchForStarters =
    [
        "Replies I owe people",
        "Anything with a date this week",
        "Invoices and renewals",
    ];

    /// <summary>
    /// Starter chips that AppendStarter adds to the leave-alone guidance text.
    /// </summary>
    public static readonly IReadOnlyList<string> LeaveAloneStarters =
    [
        "Family plans",
        "Passing ideas",
        "Routine updates",
    ];

    /// <summary>Section names shared with the page code.</summary>
    public static class SectionTitle
    {
        public const string Today = "Today";
        public const string When = "When It Checks In";
        public const string Reach = "How It Reaches You";
        public const string Watch = "What It Watches";

        /// <summary>
        /// Lists the titles in the order the page lays out its sections.
        /// </summary>
        public static readonly string[] All = [Today, When, Reach, Watch];
    }

    /// <summary>
    /// Hour counts that are not in LookChoices get a generated label, so 6 becomes "Every 6 hours".
    /// </summary>
    public static string LooksWords(int hours)
    {
        foreach (var (value, label) in LookChoices)
        {
            if (value == hours) return label;
        }
        return $"Every {hours} hours";
    }

    /// <summary>Menu title for a named cadence, or "Custom" once times diverge.</summary>
    public static string PaceTitle(ProactivityPace pace) =>
        pace switch
        {
            ProactivityPace.Light => "Light",
            ProactivityPace.Standard => "Standard",
            ProactivityPace.Attentive => "Attentive",
            _ => "Custom",
        };

    /// <summary>What each cadence actually does, for the picker rows.</summary>
    public static string PaceDetail(ProactivityPace pace) =>
        pace switch
        {
            ProactivityPace.Light => "One check-in each morning.",
            ProactivityPace.Standard => "Morning check-in and quiet looks every 3 hours.",
            ProactivityPace.Attentive => "Morning and midday check-ins, looks every 2 hours.",
            _ => "Using your custom check-in schedule.",
        };

    /// <summary>The configure-plugin fields one cadence preset writes.</summary>
    public static JsonObject? PaceFields(ProactivityPace pace) =>
        pace switch
        {
            ProactivityPace.Light => new JsonObject
            {
                ["morning_checkin"] = true, ["midday_checkin"] = false, ["live_radar_hours"] = 0,
            },
            ProactivityPace.Standard => new JsonObject
            {
                ["morning_checkin"] = true, ["midday_checkin"] = false, ["live_radar_hours"] = 3,
            },
            ProactivityPace.Attentive => new JsonObject
            {
                ["morning_checkin"] = true, ["midday_checkin"] = true, ["live_radar_hours"] = 2,
            },
            _ => null,
        };

    /// <summary>Copy with the cadence preset's fields applied (Custom leaves times alone).</summary>
    public static ProactivityStatus ApplyPace(ProactivityStatus s, ProactivityPace pace) =>
        pace switch
        {
            ProactivityPace.Light => s with { MorningCheckin = true, MiddayCheckin = false, LiveRadarHours = 0 },
            ProactivityPace.Standard => s with { MorningCheckin = true, MiddayCheckin = false, LiveRadarHours = 3 },
            ProactivityPace.Attentive => s with { MorningCheckin = true, MiddayCheckin = true, LiveRadarHours = 2 },
            _ => s,
        };

    /// <summary>Which preset the current times match exactly, or Custom if none do.</summary>
    public static ProactivityPace PaceFor(ProactivityStatus s)
    {
        // These checks must mirror PaceFields and ApplyPace exactly, or PaceFor reports Custom
        // right after a preset is applied. Each preset has a distinct combination, so the order of
        // the checks doesn't matter. For example, morning on, midday off and 4 hours gives Custom.
        if (s.MorningCheckin && !s.MiddayCheckin && s.LiveRadarHours == 0) return ProactivityPace.Light;
        if (s.MorningCheckin && !s.MiddayCheckin && s.LiveRadarHours == 3) return ProactivityPace.Standard;
        if (s.MorningCheckin && s.MiddayCheckin && s.LiveRadarHours == 2) return ProactivityPace.Attentive;
        return ProactivityPace.Custom;
    }

    /// <summary>
    /// Any CheckinDays other than exactly "weekdays" reads as "Daily"; with en-US, "06:00" on
    /// weekdays renders "6:00 AM · Weekdays".
    /// </summary>
    public static string MorningSummary(ProactivityStatus s, CultureInfo? culture = null) =>
        s.MorningCheckin ? $"{ClockWords(s.CheckinTime, culture)} · {(s.CheckinDays == "weekdays" ? "Weekdays" : "Daily")}" : "Off";

    /// <summary>
    /// Always labelled Weekdays, matching NextCheckin, which skips the midday slot on Saturday and
    /// Sunday.
    /// </summary>
    public static string MiddaySummary(ProactivityStatus s, CultureInfo? culture = null) =>
        s.MiddayCheckin ? $"{ClockWords(s.MiddayTime, culture)} · Weekdays" : "Off";

    /// <summary>
    /// Unparsable endpoints pass through ClockWords unchanged, so the raw text still appears.
    /// </summary>
    public static string QuietHoursSummary(ProactivityStatus s, CultureInfo? culture = null) =>
        $"{ClockWords(s.QuietStart, culture)} – {ClockWords(s.QuietEnd, culture)}";

    /// <summary>True when an "HH:MM" falls inside the quiet window (wraps midnight; same = none).</summary>
    public static bool IsInQuietHours(string hhmm, string quietStart, string quietEnd)
    {
        // If any of the three values fails to parse, the time is treated as not quiet rather than
        // throwing.
        if (HourMinute(hhmm) is not (var h, var m)) return false;
        if (HourMinute(quietStart) is not (var sh, var sm)) return false;
        if (HourMinute(quietEnd) is not (var eh, var em)) return false;

        // Compares minutes since midnight, so 22:30 becomes 1350.
        var now = h * 60 + m;
        var start = sh * 60 + sm;
        var end = eh * 60 + em;
        // Equal start and end mean there is no quiet window at all, not a 24-hour one.
        if (start == end) return false;
        // The start is inclusive and the end exclusive. A window that wraps past midnight uses OR:
        // for 22:00–07:00 (1320–420), 06:30 (390) is quiet, while 07:00 and 12:00 are not.
        return start < end ? now >= start && now < end : now >= start || now < end;
    }

    /// <summary>
    /// Kind startup note when a turned-on check-in time sits inside quiet hours.
    /// Null when there is no overlap, Keep Track Only, or neither check-in is on. Copy follows <paramref name="culture"/>.
    /// </summary>
    public static string? QuietOverlapNote(ProactivityStatus s, CultureInfo? culture = null)
    {
        // An observe-only status sends no check-ins, so it never gets a note.
        if (s.IsObserveOnly) return null;
        // A slot counts only when its check-in is turned on, so a disabled time inside quiet hours
        // raises no note.
        var morning = s.MorningCheckin && IsInQuietHours(s.CheckinTime, s.QuietStart, s.QuietEnd);
        var midday = s.MiddayCheckin && IsInQuietHours(s.MiddayTime, s.QuietStart, s.QuietEnd);
        var window = QuietHoursSummary(s, culture);
        // The combined case is checked first, so one sentence covers both slots instead of
        // returning only the morning one.
        if (morning && midday)
        {
            return $"Morning ({ClockWords(s.CheckinTime, culture)}) and midday ({ClockWords(s.MiddayTime, culture)}) check-ins fall during quiet hours ({window}).";
        }
        if (morning) return $"Morning check-in ({ClockWords(s.CheckinTime, culture)}) falls during quiet hours ({window}).";
        if (midday) return $"Midday check-in ({ClockWords(s.MiddayTime, culture)}) falls during quiet hours ({window}).";
        return null;
    }

    /// <summary>
    /// Adds the zone name only when the status carries a non-blank one.
    /// </summary>
    public static string ClockZoneNote(ProactivityStatus s) =>
        string.IsNullOrWhiteSpace(s.Timezone)
            ? "Times use your gateway’s clock."
            : $"Times use your gateway’s clock ({s.Timezone}).";

    public static string SourcesSummary(ProactivityStatus s, bool isMainBot)
    {
        // The third source counts only for the main bot, and only when the status reports the
        // watch-all field.
        var showWatchAll = isMainBot && s.HasWatchAllBots;
        var total = showWatchAll ? 3 : 2;
        // Counts each enabled source. For example, a main bot with chats on, apps off and other
        // bots on gives "2 of 3 on".
        var on = (s.ScanRecentChats != false ? 1 : 0) + (s.ScoutToolsEnabled != false ? 1 : 0)
                 + (showWatchAll && s.WatchAllBots ? 1 : 0);
        if (on == 0) return "Off";
        if (on == total) return "All on";
        return $"{on} of {total} on";
    }

    public static string SourcesList(ProactivityStatus s, bool isMainBot)
    {
        // Uses a fixed order (chats, apps, other bots) and the same main-bot gating that
        // SourcesSummary uses for the third source.
        var parts = new List<string>();
        if (s.ScanRecentChats) parts.Add("Your chats");
        if (s.ScoutToolsEnabled) parts.Add("Connected apps");
        if (isMainBot && s.HasWatchAllBots && s.WatchAllBots) parts.Add("Other bots");
        return parts.Count == 0 ? "Not reading any sources" : string.Join(", ", parts);
    }

    public static string PlaceWords(string place, string? botName = null)
    {
        // Uses the bot's name in the chat label when one is given, and a generic label otherwise.
        var chat = string.IsNullOrWhiteSpace(botName) ? "Bot Chat" : $"In {botName}’s Chat";
        // The match ignores case. "chat" and any unknown value both fall through to the chat
        // label.
        return place.ToLowerInvariant() switch
        {
            "ideas" => "Tasks › Ideas",
            "page" => "Dashboard Only",
            _ => chat,
        };
    }

    public static string GuidanceSummary(ProactivityStatus s)
    {
        // Notes that are only whitespace count as unset here and in GuidanceSubtitle.
        var watch = !string.IsNullOrWhiteSpace(s.FocusNote);
        var leave = !string.IsNullOrWhiteSpace(s.SkipNote);
        if (watch && leave) return "Both set";
        if (watch) return "Watch for";
        if (leave) return "Leave alone";
        return "Not set";
    }

    public static string GuidanceSubtitle(ProactivityStatus s, string botName)
    {
        // The focus note takes precedence; the skip note is shown only when there is no focus
        // note.
        if (!string.IsNullOrWhiteSpace(s.FocusNote)) return $"Watch for: {s.FocusNote}";
        if (!string.IsNullOrWhiteSpace(s.SkipNote)) return $"Leave alone: {s.SkipNote}";
        return $"Tell {botName} what to highlight or ignore";
    }

    /// <summary>Adds a starter chip to guidance text without repeating it or starting a sentence with a comma.</summary>
    public static string AppendStarter(string starter, string? current)
    {
        // A null current value is treated as empty, so the first chip becomes the whole text.
        var trimmed = (current ?? "").Trim();
        if (trimmed.Length == 0) return starter;
        // This is a case-insensitive substring test, so a starter already present, even inside a
        // longer phrase, returns the trimmed text unchanged.
        if (trimmed.Contains(starter, StringComparison.OrdinalIgnoreCase)) return trimmed;
        // Trailing commas and periods are stripped before joining, so "Family plans." plus
        // "Passing ideas" gives "Family plans, Passing ideas".
        var stem = trimmed.TrimEnd(',', '.').Trim();
        // Text made only of punctuation, such as ",", leaves an empty stem, so the starter stands
        // alone.
        return stem.Length > 0 ? $"{stem}, {starter}" : starter;
    }

    public static string ModeWords(string mode)
    {
        // A null mode is treated as empty. Anything that matches no choice, including empty, gets
        // the "prep" title.
        var m = (mode ?? "").ToLowerInvariant();
        foreach (var c in ModeChoices)
        {
            if (c.Value == m) return c.Title;
        }
        return "Check In & Speak Up";
    }

    /// <summary>
    /// "prep" and any unknown value both read "Speak Up".
    /// </summary>
    public static string ModeShortWords(string mode) =>
        (mode ?? "").ToLowerInvariant() switch
        {
            "observe" => "Track Only",
            "full" => "Urgent First",
            _ => "Speak Up",
        };

    /// <summary>
    /// Renders an 24-hour "HH:MM" clock value in the viewer's locale: "6:00 AM" for en-US,
    /// "06:00" for en-GB. Keeps the stored value a clock time; only the display follows culture.
    /// </summary>
    public static string ClockWords(string hhmm, CultureInfo? culture = null)
    {
        // Input that isn't a clock value is returned as given, so callers can show whatever was
        // stored.
        if (HourMinute(hhmm) is not (var hour, var minute)) return hhmm;
        // The calendar date only carries the hour and minute; the "t" short-time pattern formats
        // just the time.
        var time = new DateTime(2026, 1, 5, hour, minute, 0, DateTimeKind.Unspecified);
        // Some locales render AM/PM with a narrow no-break space U+202F between the value
        // and the designator, which wraps badly in button copy. Normalize it to a regular space.
        return time.ToString("t", culture ?? CultureInfo.CurrentCulture).Replace('\u202F', ' ');
    }

    /// <summary>Split "HH:MM" into its parts, or <c>null</c> when it is not a clock value.</summary>
    public static (int Hour, int Minute)? HourMinute(string? hhmm)
    {
        // Surrounding whitespace is trimmed and single digits are allowed, so " 7:5 " gives (7,
        // 5). "07:00:00" splits into three parts and gives null.
        var parts = (hhmm ?? "").Trim().Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m))
        {
            return null;
        }
        // Hours must be 0–23 and minutes 0–59, so "24:00" and "12:60" both give null.
        return h is < 0 or >= 24 || m is < 0 or >= 60 ? null : (h, m);
    }

    /// <summary>Every half hour plus <paramref name="current"/>.</summary>
    public static List<string> HalfHours(string? current = null)
    {
        // Builds 48 zero-padded slots from index i: the hour is i / 2 and the minute is (i % 2) ×
        // 30, so i = 13 gives "06:30".
        var values = Enumerable.Range(0, 48)
            .Select(i => $"{i / 2:00}:{(i % 2) * 30:00}")
            .ToList();

        // The current value is normalized to two digits, so "7:5" is added as "07:05". A value
        // already on the half-hour grid is not duplicated.
        if (HourMinute(current) is (var h, var m))
        {
            var exact = $"{h:00}:{m:00}";
            if (!values.Contains(exact))
            {
                values.Add(exact);
                // An ordinal sort orders the times correctly because every entry is zero-padded to
                // the same width, so "07:05" lands between "07:00" and "07:30".
                values.Sort(StringComparer.Ordinal);
            }
        }

        return values;
    }

    public static string BridgeSummary(ProactivityStatus? status)
    {
        // With no status, or with no positive counts, the generic link text is shown.
        if (status is null) return "Overview & settings";
        var bits = new List<string>();
        // Only positive counts are listed; Waiting 2 with OpenLoops 0 gives "2 waiting".
        if (status.Waiting > 0) bits.Add($"{status.Waiting} waiting");
        if (status.OpenLoops > 0) bits.Add($"{status.OpenLoops} open");
        return bits.Count == 0 ? "Overview & settings" : string.Join(" · ", bits);
    }

    public static string OpenItemsWords(ProactivityStatus status)
    {
        // With OpenLoops 3 and SnoozedLoops 1 this gives "3 open · 1 snoozed"; with zero for both
        // it gives "None".
        var parts = new List<string>();
        if (status.OpenLoops > 0) parts.Add($"{status.OpenLoops} open");
        if (status.SnoozedLoops > 0) parts.Add($"{status.SnoozedLoops} snoozed");
        return parts.Count == 0 ? "None" : string.Join(" · ", parts);
    }

    /// <summary>
    /// UsageTodayLabel and MessagesTodayWords both branch on InboxToChat, so the label always
    /// matches the pair of counters shown.
    /// </summary>
    public static string UsageTodayLabel(ProactivityStatus status) =>
        status.InboxToChat ? "Messages Today" : "Suggestions Today";

    public static string MessagesTodayWords(ProactivityStatus status) =>
        status.InboxToChat
            ? $"{status.MessagesUsed24h} of {status.MessagesLimit24h}"
            : $"{status.OffersUsed24h} of {status.OffersLimit24h}";

    /// <summary>
    /// Formats with invariant digits; zero or a negative count reads "None".
    /// </summary>
    public static string MessagesADayWords(int count) =>
        count > 0 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "None";

    public static string LastLookedWords(DateTimeOffset? at, DateTimeOffset? now = null)
    {
        // Returns "Not yet" when there is no timestamp. Now defaults to the current UTC time, and
        // passing it makes the result reproducible.
        if (at is not { } moment) return "Not yet";
        var span = (now ?? DateTimeOffset.UtcNow) - moment;
        // A timestamp in the future gives a negative span, which is under one minute, so it also
        // reads "Just now".
        if (span < TimeSpan.FromMinutes(1)) return "Just now";
        // Values are truncated, not rounded: 59.9 minutes reads "59m ago", and 90 minutes reads
        // "1h ago".
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes}m ago";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours}h ago";
        // 36 hours truncates to 1 day and reads "Yesterday"; 50 hours reads "2d ago".
        var days = (int)span.TotalDays;
        return days == 1 ? "Yesterday" : $"{days}d ago";
    }

    /// <summary>True when a turned-on check-in went stale: its cron job sits degraded/unavailable.</summary>
    public static bool ScheduleTrouble(ProactivityStatus s)
    {
        // Only these two job states count as trouble; null or any other state does not.
        static bool Bad(string? job) => job is "degraded" or "unavailable";
        // A job's state matters only when its check-in is turned on and the bot is not
        // observe-only.
        return !s.IsObserveOnly && ((s.MorningCheckin && Bad(s.BriefJob)) || (s.MiddayCheckin && Bad(s.MiddayJob)));
    }

    /// <summary>The one honest sentence that opens the Today tab.</summary>
    public static ProactivityHeadline Headline(ProactivityStatus s, DateTimeOffset? now = null, CultureInfo? culture = null)
    {
        // The order of checks sets priority: off beats scheduling trouble, which beats busy, which
        // beats observe-only.
        if (!s.Enabled) return new("Off · Nothing is read, noted or sent", ProactivityTone.Off);
        if (ScheduleTrouble(s)) return new("Check-in couldn’t be scheduled", ProactivityTone.Warn);
        if (s.CheckingInNow) return new("Checking in now…", ProactivityTone.Busy);
        if (s.IsObserveOnly) return new("On · Keeping track only", ProactivityTone.On);

        // The next check-in is worked out before the quiet-hours branch so the quiet headline can
        // include it.
        var next = NextCheckinSummary(s, now, culture);
        // Relies on the status's QuietHoursActive flag rather than recomputing it from the clock.
        if (s.QuietHoursActive)
        {
            var quiet = $"Quiet until {ClockWords(s.QuietEnd, culture)}";
            return new(next is not null ? $"{quiet} · Next check-in {next}" : quiet, ProactivityTone.Quiet);
        }
        // An active, non-observe bot with no upcoming check-in gets a Warn tone instead of On.
        return next is not null
            ? new($"On · Next check-in {next}", ProactivityTone.On)
            : new("On · No check-in scheduled", ProactivityTone.Warn);
    }

    /// <summary>
    /// "tomorrow, 6:00 AM" / "Friday, 1:05 PM", in the check-in's own clock, from the
    /// next-run time (server-supplied). Null when observe-only or nothing is due.
    /// </summary>
    public static string? NextCheckinSummary(ProactivityStatus s, DateTimeOffset? now = null, CultureInfo? culture = null)
    {
        if (s.IsObserveOnly) return null;
        var moment = now ?? DateTimeOffset.UtcNow;
        // The zone prefers the status's timezone name and otherwise uses the offset of
        // NextCheckinAt, so times render on the gateway's clock.
        var zone = Zone(s.Timezone, s.NextCheckinAt);

        // When the server reports a next-run field, it is the only source; a null next-run stays
        // null rather than guessing past it.
        if (s.HasNextCheckinField)
        {
            // A one-minute grace lets a run that just started still show, as "today, …". When the
            // server sends the field, an older or null value gives null instead of a locally
            // computed time.
            return s.NextCheckinAt is { } serverNext && serverNext > moment.AddMinutes(-1)
                ? DayAndTime(serverNext, moment, zone, culture)
                : null;
        }

        // Without the field flag, a usable server time still wins, and the local schedule is
        // computed only as a last resort.
        if (s.NextCheckinAt is { } next && next > moment.AddMinutes(-1))
        {
            return DayAndTime(next, moment, zone, culture);
        }

        if (NextCheckin(s, moment, zone) is not { } local) return null;
        return DayAndTime(local, moment, zone, culture);
    }

    /// <summary>The next check-in slot an enabled time falls on, in the check-in clock.</summary>
    public static DateTimeOffset? NextCheckin(ProactivityStatus s, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Each slot carries its time and whether it runs on weekdays only; the morning slot is
        // weekdays-only just when CheckinDays is "weekdays".
        var slots = new List<(string Time, bool WeekdaysOnly)>();
        if (s.MorningCheckin) slots.Add((s.CheckinTime, s.CheckinDays == "weekdays"));
        if (s.MiddayCheckin) slots.Add((s.MiddayTime, true));   // the midday slot is always weekdays
        if (slots.Count == 0) return null;

        // Days are counted on the zone's calendar, so day boundaries and weekday tests follow the
        // gateway clock rather than UTC.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        // Checks today plus the next seven days, which covers every weekday of a full week past
        // today.
        for (var offset = 0; offset < 8; offset++)
        {
            var day = today.AddDays(offset);
            var isWeekday = day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
            DateTimeOffset? best = null;

            foreach (var (time, weekdaysOnly) in slots)
            {
                if (weekdaysOnly && !isWeekday) continue;
                // Unparsable slot times are skipped; if every slot is unparsable, the loop
                // finishes and returns null.
                if (HourMinute(time) is not (var h, var m)) continue;

                var local = day.AddHours(h).AddMinutes(m);
                // Takes the offset for that local time from the zone, so a daylight-saving change
                // between now and the slot is reflected.
                var moment = new DateTimeOffset(local, zone.GetUtcOffset(local));
                // Keeps the earliest slot strictly after now that day. For example, at Friday
                // 07:00, with morning at 06:00 daily and midday at 12:30, Friday 12:30 is
                // returned.
                if (moment > now && (best is null || moment < best)) best = moment;
            }

            // The first day with any future slot ends the search, so a later day can never replace
            // an earlier one.
            if (best is not null) return best;
        }
        return null;
    }

    /// <summary>"tomorrow, 6:00 AM" / "Friday, 1:05 PM" in the same zone as the check-in clock.</summary>
    public static string DayAndTime(DateTimeOffset at, DateTimeOffset now, TimeZoneInfo zone, CultureInfo? culture = null)
    {
        var local = TimeZoneInfo.ConvertTime(at, zone);
        // Counts calendar days in the zone, not elapsed hours, so from 23:50 a run at 00:10 reads
        // "tomorrow".
        var days = (local.Date - TimeZoneInfo.ConvertTime(now, zone).Date).Days;
        var clock = ClockWords($"{local.Hour:00}:{local.Minute:00}", culture);
        var culture2 = culture ?? CultureInfo.CurrentCulture;
        // Zero or negative covers runs within the past-minute grace. Two or more days show the
        // weekday name in the viewer's culture.
        return days switch
        {
            <= 0 => $"today, {clock}",
            1 => $"tomorrow, {clock}",
            _ => $"{local.ToString("dddd", culture2)}, {clock}",
        };
    }

    // The gateway's clock. The named timezone wins, then the next-check timestamp's
    // own offset, then the device clock.
    private static TimeZoneInfo Zone(string? name, DateTimeOffset? reference = null)
    {
        // Only names with a slash, or "UTC" in any case, are looked up.
        if (!string.IsNullOrWhiteSpace(name) && (name.Contains('/') || string.Equals(name, "UTC", StringComparison.OrdinalIgnoreCase)))
        {
            // A failed lookup is ignored and falls through to the next choice.
            try { return TimeZoneInfo.FindSystemTimeZoneById(name); } catch { }
        }
        // Builds a fixed-offset zone from the timestamp, which has no daylight-saving rules.
        if (reference is { } at) return TimeZoneInfo.CreateCustomTimeZone("Gateway", at.Offset, "Gateway", "Gateway");
        return TimeZoneInfo.Local;
    }

    /// <summary>
    /// Parses with invariant culture and treats text without an offset as UTC; null or unparsable
    /// text gives null.
    /// </summary>
    internal static DateTimeOffset? Date(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}

/// <summary>One selectable option in a segmented picker.</summary>
public sealed record ProactivityChoice(string Value, string Title, string Detail);

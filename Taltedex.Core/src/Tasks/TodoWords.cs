using System.Globalization;

namespace Taltedex.Core.Tasks;

/// <summary>
/// Turns the Todo list's dates, schedules, and groups into the words the screen
/// shows. Every date is read through the list's own zone, never the machine's, so
/// Today means the same thing on every computer.
/// </summary>
public static class TodoWords
{
    /// <summary>The repeat choices, first to last.</summary>
    public static readonly string[] RepeatRules = ["daily", "weekdays", "weekly", "monthly", "yearly"];

    /// <summary>
    /// Pinned to en-US so month names and AM/PM don't follow the machine's culture.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    public static string Clock(DateTimeOffset date, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(date, zone).ToString("h:mm tt", En);

    /// <summary>Jan 5, or Jan 5, 2027 in any other year than now.</summary>
    public static string MonthDay(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(date, zone);
        // Both years are taken in the list's zone, so around New Year the year shows or hides by
        // the list's calendar, not UTC's.
        return local.Year == TimeZoneInfo.ConvertTime(now, zone).Year
            ? local.ToString("MMM d", En)
            : local.ToString("MMM d, yyyy", En);
    }

    /// <summary>Today, Tomorrow, Yesterday, or the date.</summary>
    public static string Day(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo zone)
    {
        var when = TodoDates.LocalDay(date, zone);
        var today = TodoDates.LocalDay(now, zone);
        // Compares calendar days, not elapsed hours: a due two minutes past local midnight already
        // reads Tomorrow.
        if (when == today) return "Today";
        if (when == today.AddDays(1)) return "Tomorrow";
        if (when == today.AddDays(-1)) return "Yesterday";
        return MonthDay(date, now, zone);
    }

    /// <summary>The trailing detail on a task row and at the foot of the detail panel.</summary>
    public static string DueTile(TodoTask task, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (TodoDates.Due(task.Due, zone) is not { } due) return "None";
        var day = Day(due.Date, now, zone);
        // A date-only due shows just the day, e.g. "Tomorrow"; a timed one reads "Tomorrow, 3:05
        // PM".
        return due.HasTime ? day + ", " + Clock(due.Date, zone) : day;
    }

    /// <summary>The custom repeat rules offered where the gateway takes them.</summary>
    public static readonly string[] CustomRepeatPresets = ["biweekly", "quarterly"];

    /// <summary>A repeat rule's name for the screen.</summary>
    public static string RepeatLabel(string? rule) => rule switch
    {
        "biweekly" => "Every 2 Weeks",
        "quarterly" => "Every 3 Months",
        "daily" => "Every Day",
        "weekdays" => "Every Weekday",
        "weekly" => "Every Week",
        "monthly" => "Every Month",
        "yearly" => "Every Year",
        _ => "Never",
    };

    public static string NewTaskDue(DateTimeOffset date, bool hasTime, DateTimeOffset now, TimeZoneInfo zone)
    {
        var day = TodoViews.Soon(date, now, zone);
        return hasTime ? day + " " + Clock(date, zone) : day;
    }

    public static string NewTaskHelpNote(string bot) =>
        $"When you click Add, {bot}’s chat opens and {bot} reads the task right away, then asks what it should take on.";

    /// <summary>The line that always stands above a closed task's dates.</summary>
    public static string Completed(TodoTask task, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Without DoneAt, UpdatedAt stands in; if neither reads as a moment, the line is just
        // "Completed".
        if (TodoDates.Moment(task.DoneAt ?? task.UpdatedAt) is not { } when) return "Completed";
        var day = Day(when, now, zone);
        // Lowercased mid-sentence, as in "Completed yesterday, 3:05 PM"; dates and Tomorrow keep
        // their capitals.
        var lower = day is "Today" or "Yesterday" ? day.ToLowerInvariant() : day;
        return "Completed " + lower + ", " + Clock(when, zone);
    }

    /// <summary>How long ago a written moment was: "just now", "5m ago", "3h ago", then the day
    /// ("Yesterday", "Jun 2"); "" when it doesn't read as a moment.</summary>
    public static string Ago(string? at, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (TodoDates.Moment(at) is not { } when) return "";
        var span = now - when;
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes}m ago";
        if (TodoDates.LocalDay(when, zone) == TodoDates.LocalDay(now, zone)) return $"{(int)span.TotalHours}h ago";
        return Day(when, now, zone);
    }

    /// <summary>When the task came to its state, as Ago words; null without a stamp.</summary>
    public static string? StateTime(TodoTask task, DateTimeOffset now, TimeZoneInfo zone)
        => Ago(task.UpdatedAt, now, zone) is { Length: > 0 } words ? words : null;

    /// <summary>What the helper last said on the task: its page's summary, else its newest log
    /// entry; null when it said nothing.</summary>
    public static string? BotWords(TodoTask task)
    {
        if (task.Page?.Summary is { Length: > 0 } summary) return summary.Trim();
        var said = task.Log.LastOrDefault(e => e.By != "you" && e.Text.Trim().Length > 0);
        return said?.Text.Trim();
    }

    /// <summary>The attachments a task shows: what was made for it, files and notes, without the
    /// links its helper is waiting on you to open.</summary>
    public static IReadOnlyList<TodoMade> ShownMade(TodoTask task)
    {
        var asks = TodoViews.AskActionLinks(task);
        return [.. task.Made.Where(m => !asks.Contains(m))];
    }
}

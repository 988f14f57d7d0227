using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Jobs;

/// <summary>
/// Words and cron presets for each JobFrequency. Any value not listed here reads as Custom and has
/// no preset.
/// </summary>
public static class JobFrequencies
{
    /// <summary>Row titles beside the preview, so the cron line is always on screen.</summary>
    public static string Title(this JobFrequency f) => f switch
    {
        JobFrequency.Daily => "Daily",
        JobFrequency.Weekdays => "Weekdays",
        JobFrequency.Weekly => "Weekly",
        JobFrequency.Monthly => "Monthly",
        JobFrequency.Hourly => "Hourly",
        JobFrequency.Every15 => "Every 15 minutes",
        _ => "Custom",
    };

    /// <summary>
    /// Only the 15-minute chip gets a shorter title; every other chip reuses the row title.
    /// </summary>
    public static string ChipTitle(this JobFrequency f) =>
        f == JobFrequency.Every15 ? "Every 15 Min" : Title(f);

    /// <summary>
    /// Five-field cron: minute, hour, day of month, month, weekday. The timed presets run at 9:00,
    /// the same hour and minute JobTimeFields defaults to. Custom returns null.
    /// </summary>
    public static string? PresetExpr(this JobFrequency f) => f switch
    {
        JobFrequency.Daily => "0 9 * * *",
        JobFrequency.Weekdays => "0 9 * * 1-5",
        JobFrequency.Weekly => "0 9 * * 1",
        JobFrequency.Monthly => "0 9 1 * *",
        JobFrequency.Hourly => "0 * * * *",
        JobFrequency.Every15 => "*/15 * * * *",
        _ => null,
    };

    /// <summary>Whether the Time and Days fields mean anything for the cadence.</summary>
    public static bool IsTimed(this JobFrequency f) => f is not (JobFrequency.Hourly or JobFrequency.Every15);

    /// <summary>Display order — hourly sits beside 15-minute repeat, past any day or month; custom closes.</summary>
    public static readonly JobFrequency[] All =
    [
        JobFrequency.Daily, JobFrequency.Weekdays, JobFrequency.Weekly,
        JobFrequency.Monthly, JobFrequency.Hourly, JobFrequency.Every15, JobFrequency.Custom,
    ];
}

/// <summary>Time and Days of the wizard's Schedule controls.</summary>
/// <remarks>
/// <see cref="Weekdays" /> is a SET: whatever is assigned through it is cleaned by
/// <see cref="CleanDays" />, and two values are equal when their hour, minute, day and
/// weekday list match.
/// </remarks>
public sealed record JobTimeFields
{
    /// <summary>
    /// Starts non-empty, so Weekdays has a value even when nothing assigns it.
    /// </summary>
    private readonly int[] _weekdays = [1];

    public int Hour { get; init; } = 9;
    public int Minute { get; init; } = 0;
    public int[] Weekdays { get => _weekdays; init => _weekdays = CleanDays(value); }
    public int Day { get; init; } = 1;

    public JobTimeFields() { }

    /// <summary>The single weekday, 0-6 — the common case and the long-standing member.</summary>
    public JobTimeFields(int hour = 9, int minute = 0, int weekday = 1, int day = 1)
    {
        Hour = hour;
        Minute = minute;
        _weekdays = CleanDays([weekday]);
        Day = day;
    }

    /// <summary>An explicit weekday set — the form's selection, or an edited job's (deduped and sorted).</summary>
    public JobTimeFields(int hour, int minute, int[] weekdays, int day = 1)
    {
        Hour = hour;
        Minute = minute;
        _weekdays = CleanDays(weekdays);
        Day = day;
    }

    /// <summary>The lowest selected weekday — the single-day readers' member. 1 is a true default: <see cref="Weekdays" /> is never empty.</summary>
    public int Weekday => _weekdays.FirstOrDefault(1);

    /// <summary>Deduped + sorted weekday numbers, each folded onto 0-6 (modulo seven); <c>{1}</c> when nothing remains.</summary>
    public static int[] CleanDays(IEnumerable<int> days)
    {
        // 0..6 where 0 and 7 both mean Sunday; an out-of-range value is dropped.
        int[] cleaned = [..from d in days where d is >= 0 and <= 7 select d % 7 ];
        // Sorting before Distinct keeps the result ascending. Example: {7, 3, 0, 9, 3} drops 9,
        // folds 7 to 0, sorts to [0, 0, 3, 3], and returns [0, 3]. An empty or all-out-of-range
        // input returns [1].
        Array.Sort(cleaned);
        return cleaned.Distinct().Count() is var n && n > 0 ? cleaned.Distinct().ToArray() : [1];
    }

    /// <summary>
    /// Replaces the record's generated equality, which would compare the arrays by reference. Here
    /// the weekday contents are compared in order.
    /// </summary>
    public bool Equals(JobTimeFields? other) =>
        other is not null && Hour == other.Hour && Minute == other.Minute && Day == other.Day
        && _weekdays.SequenceEqual(other._weekdays);

    /// <summary>
    /// Hashes the weekday contents as text, e.g. [1, 3] → "1,3", so values equal under Equals hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Hour, Minute, Day, string.Join(",", _weekdays));
}

/// <summary>Sentences for gateway requests that failed.</summary>
public static class JobErrors
{
    /// <summary>A gateway too old to have this route.</summary>
    public const string OlderTaltedex = "Not available on this Taltedex. Updating Taltedex may add it.";

    /// <summary>A read or write that ran out of time — the request may have completed on the gateway before this answer was lost.</summary>
    public const string SlowAnswer = "The gateway is taking a while. Check the list before trying again.";

    /// <summary>What to say when a refusal arrives in a shape with no text — nothing offered.</summary>
    public const string NoReason = "The gateway did not say why.";

    /// <summary>A gateway that answered but doesn't have the route.</summary>
    public const string MissingRoute = "This Taltedex can’t do that yet. Update Taltedex, then try again.";

    /// <summary>The sentence for a gateway that can't be reached.</summary>
    public static string CantReach => "Can’t reach the computer running Taltedex. Check that it’s on, and that Tailscale is on here too if you use it.";

    /// <summary>The status an API failure carried; failures with no status (the transport, a local refusal) — nil.</summary>
    public static int? Status(Exception e) => (e as GatewayException) is { Status: > 0 } g ? g.Status : null;

    /// <summary>
    /// Whether this is one a longer wait can answer — a gateway limit status (502/504/524)
    /// or a timeout this client declared.
    /// </summary>
    public static bool IsSlowAnswer(Exception e) =>
        e is GatewayException { Code: "timeout" } or GatewayException { Status: 502 or 504 or 524 };

    /// <summary>The gateway's own sentence for a refusal — its <c>detail</c>, tolerating the nested form.</summary>
    /// <remarks>
    /// A <c>detail</c> string wins, then <c>detail.message</c>, then a top-level <c>error</c>.
    /// A body that isn't JSON is the text itself, unless it is empty, an HTML page, or
    /// longer than 300 characters.
    /// </remarks>
    public static string? Detail(string? body)
    {
        // A null here means the body is null or can't be read as JSON. The raw text is then judged
        // on its own.
        JsonNode? parsed = body is null ? null : J.Parse(body);
        if (parsed is null)
        {
            string text = body?.Trim() ?? "";
            // Empty text, an HTML page (leading '<') and anything past 300 characters give null,
            // so callers use their own sentence. Exactly 300 characters still passes.
            return text.Length == 0 || text.StartsWith('<') || text.Length > 300 ? null : text;
        }
        // Once a detail key is present, the top-level error is never read, even when detail yields
        // no text.
        if (J.Get(parsed, "detail") is { } detail)
        {
            // This is a strict read: a number or object in detail is not turned into text.
            if (JobJson.StrictString(detail) is { Length: > 0 } text) { return text; }
            // This is the nested form, {"detail": {"message": "..."}}.
            return JobJson.StrictString(J.Get(detail, "message")) is { Length: > 0 } nested ? nested : null;
        }
        return JobJson.StrictString(J.Get(parsed, "error")) is { Length: > 0 } err ? err : null;
    }

    /// <summary>Whether a failure is a gateway that answered but doesn't have the route — a generic 404/405.</summary>
    /// <remarks>
    /// Only a body with no sentence, or one saying just "not found" / "method not allowed",
    /// counts; any other sentence reads as itself.
    /// </remarks>
    public static bool IsUnknownRoute(GatewayException e) =>
        e.Status is 404 or 405 && (Detail(e.Body)?.Trim().ToLowerInvariant()) is null or "not found" or "method not allowed";

    /// <summary>
    /// A sentence for anything a cancelled, unreachable or plain-failed request throws.
    /// </summary>
    public static string Reason(Exception e) => e switch
    {
        RestorePauseException p => p.Message,
        GatewayException { Code: "http" } g when IsUnknownRoute(g) => OlderTaltedex,
        GatewayException { Code: "http" } g => Detail(g.Body) ?? "The gateway couldn’t do that.",
        GatewayException { Code: "timeout" or "offline" } => CantReach,
        GatewayException g => g.Message,
        OperationCanceledException => "Cancelled.",
        _ => "The gateway couldn’t do that.",
    };

    /// <summary>
    /// What to say when an Edit full read couldn't be BUILT for editing.
    /// </summary>
    /// <remarks>
    /// A slow answer says to check first (<see cref="IsSlowAnswer" />); an HTTP refusal shows
    /// the first line of its sentence (a bare 404 "not found" is <see cref="MissingRoute" />,
    /// no sentence is <see cref="NoReason" />, past 200 characters it is cut); everything
    /// else is <see cref="Reason" />.
    /// </remarks>
    public static string EditReason(Exception e) => IsSlowAnswer(e)
        ? SlowAnswer
        : e is GatewayException { Code: "http" } g
            ? ((Detail(g.Body) ?? "").Split('\n', '\r').FirstOrDefault()?.Trim() ?? "") is var first && first.Length == 0
                ? NoReason
                : g.Status == 404 && first.Equals("not found", StringComparison.OrdinalIgnoreCase) ? MissingRoute
                : first.Length <= 200 ? first
                : first[..199].Trim() + "…"
            : Reason(e);
}

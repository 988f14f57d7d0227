/*
 * Reads the unix-seconds time until which a model's prompt cache stays warm from usage payloads,
 * carries it across payloads, and turns it into live or cold labels and a minute-granular
 * countdown. NextChangeAt tells a caller when the countdown text will next change, so a redraw can
 * be scheduled for that moment. WidestTimeLeft gives the longest text the countdown can show for
 * the current hour count.
 */
namespace Taltedex.Core.Composer;

using System.Globalization;
using System.Text.Json.Nodes;
using Taltedex.Core.Insights;

/// <summary>Reads the prompt cache's warm-until time (unix seconds) from usage payloads and
/// formats how long the cache stays live.</summary>
public static class PromptCacheClock
{
    public static double? ExtractWarmUntil(JsonNode? payload)
    {
        if (payload is null) return null;
        var usage = J.Obj(payload, "usage");
        // Keys under usage are tried before top-level keys, and the plain name before the prompt_
        // prefixed one. The first number found wins.
        var value = J.Num(usage, "cache_warm_until")
            ?? J.Num(usage, "prompt_cache_warm_until")
            ?? J.Num(payload, "cache_warm_until")
            ?? J.Num(payload, "prompt_cache_warm_until");
        return value is double warmUntil && double.IsFinite(warmUntil) ? warmUntil : null;
    }

    public static double? MergeWarmUntil(double? previous, JsonNode? payload)
    {
        if (payload is null) return previous;
        var usage = J.Obj(payload, "usage") ?? payload as JsonObject;
        var next = ExtractWarmUntil(payload);
        // A usage object that carries calls counts as a full report, so a missing warm-until time
        // there clears the previous value. Any other payload without one keeps the previous value.
        if (usage is not null && J.Num(usage, "calls").HasValue) return next;
        return next ?? previous;
    }

    public static bool? IsLive(double? warmUntil, DateTimeOffset? now = null)
    {
        if (warmUntil is not double until || !double.IsFinite(until)) return null;
        var nowSeconds = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000d;
        return nowSeconds < until;
    }

    public static string TimeLeft(double warmUntil, DateTimeOffset? now = null)
    {
        var nowSeconds = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000d;
        // Example: 3725 seconds left gives 1 hour and 2 minutes, shown as "1h 2m". Exactly 3600
        // gives "1h". 59 or fewer, including negative values, give "<1m".
        var seconds = (long)Math.Floor(warmUntil - nowSeconds);
        if (seconds < 60) return "<1m";
        var minutes = seconds / 60 % 60;
        var hours = seconds / 3600;
        if (hours > 0) return minutes > 0 ? $"{hours}h {minutes}m" : $"{hours}h";
        return $"{minutes}m";
    }

    /// <summary>When the minute-granular <see cref="TimeLeft"/> text next changes.</summary>
    public static DateTimeOffset NextChangeAt(double warmUntil, DateTimeOffset? now = null)
    {
        var nowSeconds = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000d;
        // Example: with 125.4 seconds left, whole minutes floor to 120, so the result is the
        // instant the remaining time reaches 120 seconds, 5.4 seconds from now. Just after it,
        // TimeLeft drops from "2m" to "1m".
        var remaining = Math.Max(0, warmUntil - nowSeconds);
        return DateTimeOffset.FromUnixTimeMilliseconds(
            (long)Math.Round((warmUntil - 60 * Math.Floor(remaining / 60)) * 1000));
    }

    public static string WidestTimeLeft(double warmUntil, DateTimeOffset? now = null)
    {
        var nowSeconds = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000d;
        var hours = (long)Math.Floor(Math.Max(0, warmUntil - nowSeconds) / 3600);
        // Always pairs the current hour count with the widest minute part. For example, 2.5 hours
        // left gives "2h 59m".
        return hours <= 0 ? "<1m" : $"{hours}h 59m";
    }

    public static string? Label(double? warmUntil, DateTimeOffset? now = null)
    {
        if (IsLive(warmUntil, now) is not bool live || warmUntil is not double until) return null;
        return live ? "Cache live · " + TimeLeft(until, now) : "Cache cold";
    }

    public static string? ShortValue(double? warmUntil, DateTimeOffset? now = null)
    {
        if (IsLive(warmUntil, now) is not bool live || warmUntil is not double until) return null;
        return live ? "Live · " + TimeLeft(until, now) : "Cold";
    }

    /// <summary>
    /// Some cultures put a narrow no-break space before the AM/PM mark in the short time pattern;
    /// it is replaced with an ordinary space.
    /// </summary>
    public static string UntilLabel(double warmUntil, CultureInfo? culture = null) =>
        DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(warmUntil)).ToLocalTime()
            .ToString("t", culture ?? CultureInfo.CurrentCulture)
            .Replace("\u202F", " ");
}

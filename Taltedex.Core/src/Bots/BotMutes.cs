/*
 * Turns a mute menu choice into a stored mute and back into label text. Mute maps a MuteChoice to
 * a BotMute: null for Off, a fixed end time for timed choices, Forever otherwise. Value and
 * MutedWords then render that mute against the current time, and both treat an expired timed mute
 * as off.
 */
using System.Globalization;

namespace Taltedex.Core.Bots;

public sealed record BotMute(bool Always, DateTimeOffset? Until)
{
    public static readonly BotMute Forever = new(true, null);

    /// <summary>
    /// Only Always, or an Until still later than now, counts as live; Always false with a null
    /// Until is never live.
    /// </summary>
    public bool Live(DateTimeOffset now) => Always || Until is { } t && t > now;
}

public static class BotMutes
{
    public const string Scope = "Only on this PC. Approval requests still notify you.";

    public static string Title(MuteChoice c) => c switch
    {
        MuteChoice.Off => "Off",
        MuteChoice.Hour => "For 1 Hour",
        MuteChoice.Hours8 => "For 8 Hours",
        MuteChoice.Week => "For 1 Week",
        _ => "Always",
    };

    /// <summary>null clears the mute.</summary>
    public static BotMute? Mute(MuteChoice c, DateTimeOffset now) => c switch
    {
        MuteChoice.Off => null,
        MuteChoice.Hour => new BotMute(false, now.AddHours(1)),
        MuteChoice.Hours8 => new BotMute(false, now.AddHours(8)),
        MuteChoice.Week => new BotMute(false, now.AddHours(168)),
        _ => BotMute.Forever,
    };

    public static string Value(BotMute? mute, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        if (mute == null || !mute.Live(now)) return "Off";
        if (mute.Always || mute.Until is not { } t) return "Always";
        var local = TimeZoneInfo.ConvertTime(t, zone ?? TimeZoneInfo.Local);
        var en = CultureInfo.GetCultureInfo("en-US");
        // Under 20 hours left shows a clock time, e.g. an 8-hour mute reads "Until 3:30 PM"; a
        // one-week mute shows weekday and date.
        return "Until " + ((t - now).TotalHours < 20
            ? local.ToString("h:mm tt", en)
            : local.ToString("ddd, MMM d", en));
    }

    public static string MutedWords(BotMute? mute, DateTimeOffset now)
    {
        if (mute == null || mute.Always || !mute.Live(now)) return "Muted";
        var v = Value(mute, now);
        // Lowercases only the first letter, so "Until 3:30 PM" becomes "Muted until 3:30 PM".
        return $"Muted {char.ToLowerInvariant(v[0])}{v[1..]}";
    }
}

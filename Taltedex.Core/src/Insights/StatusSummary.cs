// The one-line answer to "how is my Taltedex doing?" -- shared by the console's Pulse and status
// line, so they name the same states the same way.

namespace Taltedex.Core.Insights;

/// <summary>How concerned an answer should look.</summary>
public enum StatusTone
{
    /// <summary>No news, or nothing said yet.</summary>
    Quiet,

    /// <summary>Something the user may want to attend to.</summary>
    Warning,

    /// <summary>Something has failed outright -- the gateway is stopped.</summary>
    Bad,

    /// <summary>Everything is running.</summary>
    Good,

    /// <summary>Not connected, so there's nothing to know.</summary>
    Offline,
}

/// <summary>
/// A short verdict line and its supporting fact (<see cref="Of"/>) -- shared by the
/// console's Pulse and its per-profile status line, so both speak the same voice about
/// whether everything's running.
/// </summary>
public sealed record StatusSummary(string Words, string Detail, StatusTone Tone)
{
    /// <summary>
    /// One verdict plus its supporting fact, given everything that's been said so far:
    /// <paramref name="failed"/> when the check didn't come through, <paramref name="status"/>
    /// when it did, <paramref name="online"/> whether the dashboard is reachable. A
    /// platform's failure outweighs "running", because that's what a user worries about;
    /// a failed check outweighs all.
    /// </summary>
    public static StatusSummary Of(GatewayStatusReport? status, string? failed, bool online)
    {
        // A failed check wins even when an earlier status is on hand, so stale figures are never
        // reported as current.
        if (failed is not null)
            return new("Couldn’t Load Status", failed, StatusTone.Warning);
        // No check has needed (or been able) to come through yet.
        if (status is null) return new("Loading…", "", StatusTone.Quiet);
        // Checked only once a status exists, so being offline before the first check still reads
        // "Loading…".
        if (!online)
            return new("Not Connected", "You can change this once your gateway is back.", StatusTone.Offline);
        // A null GatewayRunning falls through, so an unreported state is never called stopped.
        if (status.GatewayRunning == false)
            return new("Messaging Is Stopped", "Bots can’t answer in their chat apps until it runs again.",
                StatusTone.Bad);
        // This includes platforms with any error message, even ones whose state is "connected".
        var down = status.Platforms.Where(p => p.IsDown).ToList();
        if (down.Count > 0)
        {
            var names = ListWords(down.Select(p => p.Name).ToList());
            // For example, WhatsApp and Telegram down gives "2 Apps Need Attention" and "WhatsApp
            // and Telegram can't connect."
            return new(down.Count == 1 ? "1 App Needs Attention" : $"{down.Count} Apps Need Attention",
                $"{names} can’t connect.", StatusTone.Warning);
        }
        // Also reached with no platforms at all, which is why the detail only mentions the gateway
        // then.
        return new("Everything Is Running",
            status.Platforms.Count == 0 ? "The gateway is up." : "The gateway and its messaging apps are up.",
            StatusTone.Good);
    }

    /// <summary>"WhatsApp", "WhatsApp and Telegram", "WhatsApp, Telegram, and iMessage".</summary>
    public static string ListWords(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => string.Join(", ", names.Take(names.Count - 1)) + ", and " + names[^1],
    };
}

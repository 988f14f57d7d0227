namespace Taltedex.Core.Bots;

/// <summary>
/// Which bots hold news this device has not seen. A bot is unread when its roster activity is
/// newer than what was last seen, or when it was marked unread by hand. A bot met for the first
/// time counts its history as seen.
/// </summary>
public sealed class BotUnreadState
{
    /// <summary>Bot name → the activity time (epoch seconds) seen through.</summary>
    public Dictionary<string, double> Seen { get; set; } = new();
    /// <summary>Bots marked unread whatever their activity says.</summary>
    public HashSet<string> Marked { get; set; } = new();

    public bool IsUnread(RosterProfile profile) =>
        Marked.Contains(profile.Name)
        || Seen.TryGetValue(profile.Name, out var seen) && RosterRules.RosterTime(profile) > seen;

    /// <summary>Takes a fresh roster: bots met for the first time and the bots on screen count as
    /// seen through their current activity.</summary>
    public void Reconcile(IEnumerable<RosterProfile> profiles, Func<RosterProfile, bool> visible)
    {
        foreach (var profile in profiles)
            if (!Seen.ContainsKey(profile.Name) || visible(profile))
                Acknowledge(profile);
    }

    /// <summary>Marks the bot unread.</summary>
    public void Mark(RosterProfile profile) => Marked.Add(profile.Name);

    /// <summary>Everything the bot holds now counts as seen.</summary>
    public void Acknowledge(RosterProfile profile)
    {
        Marked.Remove(profile.Name);
        Seen[profile.Name] = Math.Max(Seen.GetValueOrDefault(profile.Name), RosterRules.RosterTime(profile));
    }

    /// <summary>Leaving a bot's detail: what was on screen, through <paramref name="seenThrough"/>
    /// plus <paramref name="slack"/> seconds for the gateway's clock, counts as seen.</summary>
    public void Left(string name, double seenThrough, double slack)
    {
        Marked.Remove(name);
        Seen[name] = Math.Max(Seen.GetValueOrDefault(name), seenThrough + slack);
    }
}

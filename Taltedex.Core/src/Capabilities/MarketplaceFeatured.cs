namespace Taltedex.Core.Capabilities;

/// <summary>What the Marketplace's front page shows: the Featured plugins, the messaging channels of the
/// Anywhere section, a quality-of-life row and a maintainer spotlight.</summary>
public static class MarketplaceFeatured
{
    /// <summary>The messaging channels the Anywhere section shows, with a line for each.</summary>
    public static readonly ValueTuple<string, string>[] Anywhere =
    [
        ("Telegram", "Chat with Taltedex through a Telegram bot."),
        ("Discord", "Bring Taltedex into servers and direct messages."),
        ("Slack", "Connect Taltedex to your Slack workspace."),
        ("WhatsApp", "Message your bot through WhatsApp."),
        ("Signal", "Reach Taltedex through private Signal chats."),
        ("Matrix", "Connect rooms and direct messages to Taltedex."),
    ];

    public const string DeveloperUrl = "https://taltedex-agent.nousresearch.com/docs/developer-guide/plugins";

    public const string WebsiteUrl = "https://taltedex-agent.nousresearch.com/marketplace";

    /// <summary>The featured entries in their order, rotated one step each week; without any, the newest
    /// official entry with an image added in the last 30 days, else the official entry best placed by image
    /// and stars, else none.</summary>
    public static List<PluginCatalogEntry> Picks(IReadOnlyList<PluginCatalogEntry> entries, DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        // Featured values set the order; entries without one are never picked here.
        var picked = entries.Where(e => e.Featured is not null).OrderBy(e => e.Featured).ToList();
        if (picked.Count > 0)
        {
            // 604800 seconds is one week, so the start moves one step each week. With 3 picks in
            // week 10 since 1970, 10 % 3 = 1 gives B, C, A.
            var shown = (int)(at.ToUnixTimeSeconds() / 604800 % picked.Count);
            return [.. picked.Skip(shown), .. picked.Take(shown)];
        }
        var official = entries.Where(e => e.IsOfficial).ToList();
        // Only entries added in the 30 days before at count as new.
        var pick = official.Where(e => e.Image is not null && e.AddedAt > at.AddDays(-30))
                .OrderByDescending(e => e.AddedAt).FirstOrDefault()
            ?? official.OrderByDescending(e => e.Image is not null).ThenByDescending(e => e.Stars ?? 0).FirstOrDefault();
        return pick is null ? [] : [pick];
    }

    /// <summary>Up to four Tools and Desktop plugins that aren't featured, most stars first, then in the order
    /// the list came down in.</summary>
    public static List<PluginCatalogEntry> QualityOfLife(IEnumerable<PluginCatalogEntry> entries) =>
        entries.Where(e => e.Category is PluginCatalogCategory.Tools or PluginCatalogCategory.Desktop && e.Featured is null)
            .Select((e, i) => (e, i)).OrderByDescending(p => p.e.Stars ?? -1).ThenBy(p => p.i)
            .Select(p => p.e).Take(4).ToList();

    /// <summary>The maintainer with the most plugins that are neither official nor verified, when there are at
    /// least two, with up to four of them, most stars first.</summary>
    public static (string Maintainer, List<PluginCatalogEntry> Plugins)? Spotlight(IEnumerable<PluginCatalogEntry> entries)
    {
        // Entries with an empty maintainer are left out; a tie on count goes to the ordinal-first
        // name.
        if (entries.Where(e => !e.IsOfficial && !e.IsVerified && e.Maintainer.Length > 0).ToList()
            .GroupBy(e => e.Maintainer).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .FirstOrDefault() is not { } band || band.Count() < 2) return null;
        // Entries without stars count as 0; equal ones keep the list's order.
        return (band.Key, band.OrderByDescending(e => e.Stars ?? 0).Take(4).ToList());
    }
}

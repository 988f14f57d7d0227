namespace Taltedex.Core.Groups;

/// <summary>
/// Bots-page filters. Pure: data → string/bool only. Rows carry the per-room live activity
/// (`Running` = some hosting is awake) and the room's last-message time.
/// </summary>
public static class GroupFilters
{
    /// <summary>"Recently" means within this window of `now` (recency ordering).</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(7);

    public static string Title(this BotKindFilter f) => f switch
    {
        BotKindFilter.Bots => "Bots",
        BotKindFilter.Groups => "Group Chats",
        _ => "All",
    };

    public static string Title(this BotActivityFilter f) => f switch
    {
        BotActivityFilter.Active => "Active Now",
        BotActivityFilter.Recent => "Recently Active",
        BotActivityFilter.Older => "Older",
        _ => "Any Time",
    };

    /// <summary>
    /// LastAt is in milliseconds. Zero or less means no activity: never Recent, always Older. The
    /// window is 604,800 seconds, and a LastAt later than now counts as Recent.
    /// </summary>
    public static bool Matches(this BotActivityFilter f, GroupRowModel room, DateTimeOffset now) =>
        f switch
        {
            BotActivityFilter.Any => true,
            BotActivityFilter.Active => room.Running,
            BotActivityFilter.Recent =>
                room.LastAt > 0 && now.ToUnixTimeMilliseconds() / 1000.0 - room.LastAt / 1000.0
                    <= RecentWindow.TotalSeconds,
            // Older = the complement of Recently, by the same window.
            _ => !(room.LastAt > 0 && now.ToUnixTimeMilliseconds() / 1000.0 - room.LastAt / 1000.0
                <= RecentWindow.TotalSeconds),
        };

    /// <summary>Compact menu token: "Bots", "Active Now", "Bots · Active Now", or null for the
    /// unfiltered default (the banner hides rather than naming the default).</summary>
    public static string? Token(BotKindFilter kind, BotActivityFilter activity)
    {
        // Unfiltered parts are null, and OfType removes them before the join.
        var s = new[] {
            kind == BotKindFilter.Any ? null : kind.Title(),
            activity == BotActivityFilter.Any ? null : activity.Title(),
        }.OfType<string>().ToList();
        // Only the default pair gives null. For example, Groups with Older gives "Group Chats ·
        // Older".
        return s.Count == 0 ? null : string.Join(" · ", s);
    }

    /// <summary>True when any filter narrows the list.</summary>
    public static bool FiltersActive(BotKindFilter kind, BotActivityFilter activity)
        => kind != BotKindFilter.Any || activity != BotActivityFilter.Any;
}

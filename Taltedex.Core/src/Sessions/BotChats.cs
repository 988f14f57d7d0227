namespace Taltedex.Core.Sessions;

/// <summary>How many of a bot's chats its submenu shows under "History".</summary>
public enum BotChatsMode { Off, Active, Pinned, Recent }

/// <summary>The submenu's "History" choice: off, active chats, pinned only, or
/// pinned+N latest. Count only applies to <see cref="BotChatsMode.Recent"/>.</summary>
public sealed record BotChatsChoice(BotChatsMode Mode, int Count)
{
    /// <summary>
    /// Parse maps any other count to Standard.Count. For example, "recent:4" becomes 2.
    /// </summary>
    public static readonly int[] Counts = [1, 2, 3, 5];
    /// <summary>Pinned chats plus the two latest; also the count a stored value
    /// without a valid one falls back to.</summary>
    public static readonly BotChatsChoice Standard = new(BotChatsMode.Recent, 2);
    /// <summary>Nothing under a bot.</summary>
    public static readonly BotChatsChoice Initial = new(BotChatsMode.Off, 2);

    public static string Title(BotChatsMode m) => m switch
    {
        BotChatsMode.Off => "Off",
        BotChatsMode.Active => "Active",
        BotChatsMode.Pinned => "Pinned Only",
        _ => "Pinned + Recent",
    };

    /// <summary>Which chats a mode submenu shows, stated where the title is.</summary>
    public static string? Detail(BotChatsMode m) => m switch
    {
        BotChatsMode.Active => "Working, waiting for you, or unread",
        BotChatsMode.Pinned => "Chats you pin",
        _ => null,
    };

    public string Summary => Mode switch
    {
        BotChatsMode.Off => "Off",
        BotChatsMode.Active => "Active chats",
        BotChatsMode.Pinned => "Pinned only",
        _ => $"Pinned + {Count} recent",
    };

    /// <summary>The single settings value: "off", "active", "pinned", or "recent:N".</summary>
    public string Stored => Mode == BotChatsMode.Recent
        ? $"recent:{Count}"
        : Mode.ToString().ToLowerInvariant();

    public static BotChatsChoice? Parse(string? stored)
    {
        if (stored is null) return null;
        // Splitting into at most two parts leaves any further colons in the count text. That text
        // then fails to parse and falls back to 2.
        var parts = stored.Split(':', 2);
        if (!Enum.TryParse<BotChatsMode>(parts[0], true, out var mode)) return null;
        // A count is parsed for every mode: "pinned:3" keeps 3, and "off" gets 2.
        var count = parts.Length > 1 && int.TryParse(parts[1], out var n) && Counts.Contains(n)
            ? n : Standard.Count;
        return new(mode, count);
    }
}

/// <summary>
/// Which of a bot's stored chats its submenu shows under History: never archived,
/// never other bots'. One pure function for every surface that lists them.
/// </summary>
public static class BotChatsUnder
{
    /// <summary>
    /// This caps both the pinned chats and the Active list.
    /// </summary>
    public const int MaxPinned = 5;

    /// <summary>
    /// Running, holding an unread completion, or persisted as working or waiting
    /// at an approval.
    /// </summary>
    public static bool IsActive(SessionSummary s) =>
        s.IsRunning || s.Unread
        || s.Status is SessionStatus.Working or SessionStatus.Approval;

    public static (List<SessionSummary> Shown, int More) Pick(
        IEnumerable<SessionSummary> sessions, string bot, BotChatsChoice choice)
    {
        if (choice.Mode == BotChatsMode.Off)
            return ([], 0);
        var chats = sessions.Where(s => s.Profile == bot && !s.Archived).ToList();
        if (choice.Mode == BotChatsMode.Active)
        {
            var active = chats
                .Where(IsActive)
                .OrderBy(Rank)
                .ThenByDescending(s => s.LastActive ?? DateTimeOffset.MinValue)
                .Take(MaxPinned)
                .ToList();
            // More counts every other non-archived chat of the bot, not only the active ones left
            // out. Eight chats with three active gives (3, 5).
            return (active, chats.Count - active.Count);
        }
        // Pinned chats keep their input order and are not sorted.
        var shown = chats.Where(s => s.Pinned).Take(MaxPinned).ToList();
        // Recent adds up to Count unpinned chats after the pinned ones, so at most MaxPinned +
        // Count are shown. Chats without LastActive sort last.
        if (choice.Mode == BotChatsMode.Recent)
            shown.AddRange(chats.Where(s => !s.Pinned)
                .OrderByDescending(s => s.LastActive ?? DateTimeOffset.MinValue)
                .Take(choice.Count));
        return (shown, chats.Count - shown.Count);
    }

    /// <summary>Whether a shown chat wears the pin mark: a pinned one among shown chats that aren't
    /// all pinned, where the mark tells them apart.</summary>
    public static bool ShowsPin(SessionSummary s, IReadOnlyList<SessionSummary> shown) =>
        s.Pinned && shown.Any(c => !c.Pinned);

    /// <summary>Approval first, then working or running chats: a prompt is why a chat wants you.</summary>
    static int Rank(SessionSummary s) => s.Status switch
    {
        SessionStatus.Approval => 0,
        SessionStatus.Working => 1,
        _ => s.IsRunning ? 1 : 2,
    };
}

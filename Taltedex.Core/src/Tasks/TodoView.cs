namespace Taltedex.Core.Tasks;

/// <summary>
/// Which view the To Do page shows: one of the smart lists, or a user list by its section id.
/// <see cref="Key"/> names it ("today", "list:sec_home"), so a favourite or an automation id can
/// carry it and <see cref="FromKey"/> reads it back.
/// </summary>
public sealed record TodoView(string Key, string? ListId = null)
{
    public static TodoView Today { get; } = new("today");
    public static TodoView Upcoming { get; } = new("upcoming");
    public static TodoView Inbox { get; } = new("inbox");
    public static TodoView Goals { get; } = new("goals");
    public static TodoView Suggested { get; } = new("suggested");
    public static TodoView Bots { get; } = new("bots");

    private const string ListPrefix = "list:";

    /// <summary>The view of one user list.</summary>
    public static TodoView List(string sectionId) => new(ListPrefix + sectionId, sectionId);

    /// <summary>The view a key names, or null for a key that names none.</summary>
    public static TodoView? FromKey(string? key) => key switch
    {
        "today" => Today,
        "upcoming" => Upcoming,
        "inbox" => Inbox,
        "goals" => Goals,
        "suggested" => Suggested,
        "bots" => Bots,
        { Length: > 5 } k when k.StartsWith(ListPrefix, StringComparison.Ordinal) => List(k[ListPrefix.Length..]),
        _ => null,
    };
}

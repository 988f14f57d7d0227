namespace Taltedex.Core.Groups;

using Taltedex.Core.Bots;

/// The group-chat picker's logic: pick a new group chat's 2–6 bots, or —
/// with [editing] the group chat's name — edit its membership. A pure
/// function of its selection.
public static class GroupPickRules
{
    /// <summary>
    /// Full is reported only when adding at 6. Locked is reported only while editing.
    /// </summary>
    public enum Tap
    {
        Added,
        Removed,
        Full,
        /// Editing, and this bot is one of only two: removing it would leave
        /// the group chat unsendable, so it is not removed.
        Locked,
    }

    /// The picks after tapping [profile]: added at the end, removed wherever
    /// it is — unless only two remain, see [Tap.Locked]. The caller passes the
    /// picks in their current order and persists the returned list.
    public static (List<string> Picked, Tap Tap) Toggle(
        string profile,
        IReadOnlyList<string> picked,
        bool editing
    )
    {
        // Tapping a picked bot never reports Full. Outside editing, picks can drop below 2, and
        // CanCreate then refuses them.
        if (picked.Contains(profile))
        {
            return editing && picked.Count <= 2
                ? ([.. picked], Tap.Locked)
                : ([.. picked.Where(p => p != profile)], Tap.Removed);
        }

        // Always a new list. Six picks plus a seventh tap returns the same six and Full.
        return picked.Count >= 6 ? ([.. picked], Tap.Full) : ([.. picked, profile], Tap.Added);
    }

    /// <summary>
    /// Both ends inclusive: 2 and 6 pass, while 1 and 7 fail.
    /// </summary>
    public static bool CanCreate(int count) => count is >= 2 and <= 6;

    /// <summary>
    /// The footer cases: 6 or more shows LimitFooter. Editing at 2 shows FloorFooter. 2 while
    /// creating shows nothing.
    /// </summary>
    public const string LimitFooter = "A group chat can have up to 6 bots.";

    /// The footer under the picks: the limit once 6 are picked; below 6 there
    /// is none, except the floor's own footer while editing at 2 bots or fewer.
    public static string? Footer(int count, bool editing) =>
        count < 6 ? (editing && count <= 2 ? FloorFooter : null) : LimitFooter;

    /// <summary>
    /// The same text as GroupInfoWords.Floor. Change the two together.
    /// </summary>
    public const string FloorFooter =
        "A group chat needs at least 2 bots, so none can be removed.";

    /// The name field's placeholder while it is empty: what the group will be
    /// called, derived from its members; once anything is typed, the
    /// placeholder is ignored.
    public static string Placeholder(
        IReadOnlyList<string> names
    ) => names.Count == 0 ? "Group name" : string.Join(", ", names);

    public const string Search = "Search bots to add…";

    /// Whether a bot matches a member-list [query]: its name, its id or its role.
    public static bool Matches(
        string name,
        string id,
        string? role,
        string query
    )
    {
        // The query is trimmed and lower-cased with the invariant culture. An empty or blank query
        // matches every bot.
        var q = query.Trim().ToLowerInvariant();
        return q.Length == 0
            || name.ToLowerInvariant().Contains(q)
            || id.ToLowerInvariant().Contains(q)
            || (role?.ToLowerInvariant().Contains(q) ?? false);
    }

    /// <summary>
    /// The pattern binds room only when editingRoom is not null.
    /// </summary>
    public static string Line(string? editingRoom) =>
        editingRoom is var room and not null
            ? "Pick 2–6 bots for “" + room + "”. The group chat and its history stay as they are."
            : "Pick 2–6 bots to talk together.";

    public static string Title(string? editingRoom) => editingRoom ?? "New Group Chat";

    public static string Save(bool editing) => editing ? "Save" : "Create";

    /// The member list's line when no bot matches the filter.
    public static string None(string query) =>
        query.Trim().Length == 0 ? "No bots yet." : "No bots match “" + query.Trim() + "”.";
}

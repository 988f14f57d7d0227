using System.Globalization;

namespace Taltedex.Core.Groups;

/**
 * The group list, free of the native scaffolding: deciding what goes to which section, search, the
 * drop a drag on the grid should make.
 */
public static class GroupList
{
    static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

    public const string DropHint = "Drop a group chat here.";

    public sealed record Filed(string Id, string Name, IReadOnlyList<GroupRowModel> Rooms, bool Hint);

    public sealed class Plan
    {
        public List<GroupRowModel> Tiles { get; set; } = [];
        public List<GroupRowModel> Loose { get; set; } = [];
        public List<GroupRowModel> Overflow { get; set; } = [];
        public List<Filed> FiledSections { get; set; } = [];
        public List<GroupRowModel> Hidden { get; set; } = [];

        /// <summary>
        /// Tiles and Hidden are left out. Overflow is counted once, since it already sits at the
        /// head of Loose.
        /// </summary>
        public int Count => Loose.Count + FiledSections.Sum(f => f.Rooms.Count);
        public bool IsEmpty => Tiles.Count == 0 && Loose.Count == 0 && FiledSections.Count == 0;
    }

    /**
     * The grid as the data says it should look: pinned rooms fill the free tiles and the rest of them
     * lead the loose rooms, followed by the rooms with no known section. Each known section gets its
     * rooms, or shows as an empty drop target while a room is being dragged.
     */
    public static Plan Make(
        IEnumerable<GroupRowModel> all, int freeTiles, IReadOnlyList<(string Id, string Name)> sections,
        bool draggingRoom)
    {
        var rows = all.ToList();
        var plan = new Plan
        {
            Hidden = Sorted(rows.Where(r => r.Hidden)),
        };

        var visible = rows.Where(r => !r.Hidden).ToList();
        // A missing PinnedAt sorts as 0. The ordinal name tiebreak keeps pins with the same time
        // in a fixed order.
        var pinned = visible.Where(r => r.Pinned)
            .OrderBy(r => r.PinnedAt ?? 0)
            .ThenBy(r => r.Name, StringComparer.Ordinal)
            .ToList();
        // A negative freeTiles counts as zero, so every pin overflows. Example: 5 pins and 3 free
        // tiles give 3 tiles, and 2 rooms lead Loose.
        plan.Tiles = pinned.Take(Math.Max(0, freeTiles)).ToList();
        plan.Overflow = pinned.Skip(Math.Max(0, freeTiles)).ToList();
        var rest = Sorted(visible.Where(r => !r.Pinned));
        var known = sections.Select(s => s.Id).ToHashSet();
        // Rooms whose SectionId is not among the given sections stay visible as loose rooms rather
        // than vanishing.
        plan.Loose = plan.Overflow
            .Concat(rest.Where(r => r.SectionId == null || !known.Contains(r.SectionId)))
            .ToList();
        foreach (var (id, title) in sections)
        {
            var rooms = rest.Where(r => r.SectionId == id).ToList();
            // An empty section is listed only during a room drag, and Hint marks it as a bare drop
            // target.
            if (rooms.Count > 0 || draggingRoom)
                plan.FiledSections.Add(new Filed(id, title, rooms, rooms.Count == 0));
        }
        return plan;
    }

    public static List<GroupRowModel> Sorted(IEnumerable<GroupRowModel> rooms)
    {
        var list = rooms.ToList();
        list.Sort((a, b) =>
        {
            // Rooms with an Order come first, in ascending Order. The rest go newest LastAt first,
            // then by case-insensitive name.
            if (a.Order is { } oa && b.Order is { } ob)
            {
                if (oa != ob) return oa.CompareTo(ob);
            }
            else if (a.Order != null) return -1;
            else if (b.Order != null) return 1;
            if (a.LastAt != b.LastAt) return b.LastAt.CompareTo(a.LastAt);
            return Compare.Compare(a.Name, b.Name, CompareOptions.IgnoreCase);
        });
        return list;
    }

    /**
     * What a drop means for a dragged room: the section to file it in, no section to unfile it, or
     * no drop at all.
     */
    public sealed record Drop(string? Section);

    /// <summary>
    /// Only a dragged room can drop. Groups and Unassigned both unfile it.
    /// </summary>
    public static Drop? DropFor(bool room, BotListSectionId over) => !room ? null : over switch
    {
        BotListSectionId.Groups => new Drop(null),
        BotListSectionId.GroupSection section => new Drop(section.Id),
        BotListSectionId.User user => new Drop(user.Id),
        BotListSectionId.Unassigned => new Drop(null),
        _ => null,
    };

    /** What fits the words already typed -- the activity filter and the terms both. */
    public static List<GroupRowModel> Results(
        IEnumerable<GroupRowModel> rooms, string query, BotActivityFilter activity, DateTimeOffset now)
    {
        // A null separator splits on whitespace. A blank query gives no words, so only the
        // activity filter applies.
        var words = query.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return Sorted(rooms)
            .Where(room => GroupFilters.Matches(activity, room, now)
                && words.All(w => Compare.IndexOf(room.Search, w, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0))
            .ToList();
    }
}

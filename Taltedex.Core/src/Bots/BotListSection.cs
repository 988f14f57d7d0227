using Taltedex.Core.Groups;

namespace Taltedex.Core.Bots;

/// <summary>
/// One roster section (or the bands the renderer treats as one): a stable identity the
/// renderer keys open/closed state on — <see cref="Key"/> — a <see cref="Title"/>,
/// its bots, and its <see cref="Block"/>. The bots are pre-resolved, not just ids:
/// a row's required fields are required once, here, and no renderer resolves them again.
/// </summary>
public sealed record BotListSection(
    BotBlock Block, string SectionId, string Title,
    IReadOnlyList<BotRow> Bots)
{
    /// <summary>User-made rooms in the order authored.</summary>
    public IReadOnlyList<GroupRowModel> Rooms { get; init; } = Array.Empty<GroupRowModel>();
    /// <summary>Room-and-bot rows in one authored or merged order.</summary>
    public IReadOnlyList<BotListHead>? Order { get; init; }

    /// <summary>The title-tap / collapse-state identity. User sections are namespaced apart from the
    /// <see cref="BotBlock.GroupSection"/> bucket so their section records (and their disclosure state)
    /// stay disjoint.</summary>
    public string Key => Block switch
    {
        BotBlock.User => "user:" + SectionId,
        BotBlock.GroupSection => "group-section:" + SectionId,
        _ => Block.ToString().ToLowerInvariant(),
    };

    /// <summary>Rooms and bots in configured order, or the order <see cref="BotListRooms"/> derives.</summary>
    public IReadOnlyList<BotListHead> Heads => Order ?? BotListRooms.Rows(this);
}

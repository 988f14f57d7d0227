namespace Taltedex.Core.Groups;

/**
 * Section ids for the bot's grid: the fixed sections plus one per group section and per user section.
 */
public abstract record BotListSectionId
{
    public sealed record Tiles : BotListSectionId;

    public sealed record Pinned : BotListSectionId;

    public sealed record Hidden : BotListSectionId;

    public sealed record Results : BotListSectionId;

    public sealed record Everything : BotListSectionId;

    public sealed record Groups : BotListSectionId;

    /// <summary>
    /// Records compare by value, so two ids built from the same string are equal. DropFor files a
    /// room under this Id, as with User.
    /// </summary>
    public sealed record GroupSection(string Id) : BotListSectionId;

    public sealed record User(string Id) : BotListSectionId;

    public sealed record Unassigned : BotListSectionId;
}

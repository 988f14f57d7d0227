using Taltedex.Core.Groups;
namespace Taltedex.Core.Bots;

/// <summary>One row of the unified list — either a bot or a room. Room keys are prefixed
/// so they cannot collide with bot ids.</summary>
public sealed record BotListHead(BotRow? Bot, GroupRowModel Room)
{
    /// <summary>
    /// The bot id wins when a bot is present. Otherwise the key is the prefixed room id.
    /// </summary>
    public string Key => Bot?.Id ?? RoomKey(Room.Id);
    public string Name => Bot?.Name ?? Room.Name;

    public static string RoomKey(string key) => "room:" + key;
}

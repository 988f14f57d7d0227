using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// One selectable value for the per-bot session titles budget (0,1,3,5,all).
public enum ChatsUnderBotsChoice
{
    Off,
    One,
    Three,
    Five,
    All,
}

/// The Theme settings view’s chats-under-bots row: how many recent
/// chats show beneath each bot in the sidebar. Three by default.
public static class ChatsUnderBotsRow
{
    public const string Key = "fensatec.sidebar.chatsUnderBots";
    public const string Label = "Chats Under Bots";
    public const string RowTarget = "row:chats-under-bots";
    public const string AutomationId = "theme.chatsUnderBots";
    public const string Note =
        "Shows each bot’s recent chats directly beneath it in the sidebar.";

    public static IPreferences? Store { get; set; }

    public static event Action? Changed;

    /// The value as stored.
    public static string Raw(this ChatsUnderBotsChoice c) => c switch
    {
        ChatsUnderBotsChoice.Off => "0",
        ChatsUnderBotsChoice.One => "1",
        ChatsUnderBotsChoice.Three => "3",
        ChatsUnderBotsChoice.Five => "5",
        _ => "all",
    };

    /// The value as the menu shows it.
    public static string Title(this ChatsUnderBotsChoice c) => c switch
    {
        ChatsUnderBotsChoice.Off => "Off",
        ChatsUnderBotsChoice.One => "1",
        ChatsUnderBotsChoice.Three => "3",
        ChatsUnderBotsChoice.Five => "5",
        _ => "All",
    };

    /// How many chats show under a bot, null for all of them.
    public static int? Limit(this ChatsUnderBotsChoice c) => c switch
    {
        ChatsUnderBotsChoice.Off => 0,
        ChatsUnderBotsChoice.One => 1,
        ChatsUnderBotsChoice.Three => 3,
        ChatsUnderBotsChoice.Five => 5,
        _ => null,
    };

    /// The stored value read back; anything unknown is the default.
    public static ChatsUnderBotsChoice Parse(string? raw) => raw switch
    {
        "0" or "off" => ChatsUnderBotsChoice.Off,
        "1" => ChatsUnderBotsChoice.One,
        "3" => ChatsUnderBotsChoice.Three,
        "5" => ChatsUnderBotsChoice.Five,
        "all" => ChatsUnderBotsChoice.All,
        _ => ChatsUnderBotsChoice.Three,
    };

    public static ChatsUnderBotsChoice Current
    {
        // With no store the row reads as Three.
        get => Parse(Store?.Get(Key));
        set
        {
            // The default, Three, is written as null, so only other choices are stored. Changed
            // fires even with no store.
            Store?.Set(Key, value == ChatsUnderBotsChoice.Three ? null : value.Raw());
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The labels match Title, and this order is the order the menu lists them in.
    /// </summary>
    public static readonly (string, ChatsUnderBotsChoice)[] Options =
    [
        ("Off", ChatsUnderBotsChoice.Off),
        ("1", ChatsUnderBotsChoice.One),
        ("3", ChatsUnderBotsChoice.Three),
        ("5", ChatsUnderBotsChoice.Five),
        ("All", ChatsUnderBotsChoice.All),
    ];
}

// BackdropGroup stands in AppSettings.cs (Classic, Solids, Photographic, Illustrated, Painted, Doodles: the
// groups BackdropGroups and BackdropSource name); the two-group set that stood here is left out (ChatsUnderBotsRow.2.cs).

/// <summary>One of the backdrop’s presets: its id, label and group,
/// a light and a dark color, and the accents a preset may carry.
/// </summary>
public sealed record BackdropPresetInfo(
    string Id,
    string Label,
    BackdropGroup Group,
    uint LightHex,
    uint DarkHex,
    uint LightAccent = 0,
    uint DarkAccent = 0)
{
    public bool IsSolid => this.Group is BackdropGroup.Solids;

    /// Only Glow and Solid Tint paint over an accent; the other
    /// gradients and the solids ignore it.
    public bool UsesAccent
    {
        get
        {
            var id = this.Id;
            // Only the id decides, not the group, and ids are compared exactly.
            return id is "glow" or "solidTint";
        }
    }
}

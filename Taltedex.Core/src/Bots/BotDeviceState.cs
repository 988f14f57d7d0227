using System.Text.Json.Nodes;

namespace Taltedex.Core.Bots;

/// <summary>
/// What <see cref="BotStore"/> keeps on this device between runs: the last roster rows, the
/// per-bot meta, the section registry and the view state. Each collection starts empty rather
/// than null, and the setters still accept replacements.
/// </summary>
public sealed class BotDeviceState
{
    /// <summary>The last roster rows read, so a start shows the list before the first read.</summary>
    public List<JsonObject> Rows { get; set; } = new();
    /// <summary>Bot name → the bot's roster meta as this device holds it.</summary>
    public Dictionary<string, JsonObject> Meta { get; set; } = new();
    /// <summary>The roster sections, in order.</summary>
    public List<RosterSectionRecord> Sections { get; set; } = new();
    /// <summary>The custom order of the pinned tiles, by bot name.</summary>
    public List<string> PinOrder { get; set; } = new();
    public BotUnreadState Unread { get; set; } = new();
    /// <summary>Bot name → its notification mute on this device.</summary>
    public Dictionary<string, BotMute> Mutes { get; set; } = new();
    /// <summary>Keys of the collapsed sections.</summary>
    public HashSet<string> Collapsed { get; set; } = new();
    public bool ShowHidden { get; set; }
    /// <summary>Bot name (or "*" for every bot) → its History choice, as BotChatsChoice writes it.</summary>
    public Dictionary<string, string> ChatsUnder { get; set; } = new();
}

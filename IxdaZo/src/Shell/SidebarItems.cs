using Taltedex.Core.Sessions;

namespace IxdaZo.Shell;

/// <summary>Left nav row model for the sidebar.</summary>
public abstract class SidebarItem
{
    /// <summary>
    /// Rows are selectable by default; of the rows here, only headers and dividers override this to
    /// false.
    /// </summary>
    public virtual bool Selectable => true;
}

/// <summary>Color bar + UPPERCASE section caption.</summary>
public sealed class SidebarHeader : SidebarItem
{
    /// <summary>
    /// sectionId defaults to null for headers that have no collapsible section.
    /// </summary>
    public SidebarHeader(string title, string key, bool collapsed, string? sectionId = null)
    {
        Title = title;
        Key = key;
        Collapsed = collapsed;
        SectionId = sectionId;
    }

    public string Title { get; }
    public string Key { get; }
    public bool Collapsed { get; }
    /// <summary>The section a bot-tree header collapses, null for headers
    /// which have no such state.</summary>
    public string? SectionId { get; }
    public override bool Selectable => false;
}

/// <summary>Rounded bot row (avatar, status, mono session).</summary>
public sealed class SidebarBot : SidebarItem
{
    /// <summary>
    /// sectionId is required here, unlike on SidebarHeader.
    /// </summary>
    public SidebarBot(Taltedex.Core.Bots.BotRow bot, bool muted, Taltedex.Core.Bots.BotBlock block, string sectionId)
    {
        Bot = bot;
        Muted = muted;
        Block = block;
        SectionId = sectionId;
    }

    public Taltedex.Core.Bots.BotRow Bot { get; }
    public bool Muted { get; }
    public Taltedex.Core.Bots.BotBlock Block { get; }
    public string SectionId { get; }
    /// <summary>The row's display name, whatever kind of row it is.</summary>
    public string Name => Bot.Name;
}

/// <summary>
/// A room's own sidebar row, distinct from <see cref="SidebarBot"/>.
/// </summary>
public sealed class SidebarRoom : SidebarItem
{
    public SidebarRoom(Taltedex.Core.Groups.GroupRowModel room, Taltedex.Core.Bots.BotBlock block, string sectionId)
    {
        Room = room;
        Block = block;
        SectionId = sectionId;
    }

    public Taltedex.Core.Groups.GroupRowModel Room { get; }
    public Taltedex.Core.Bots.BotBlock Block { get; }
    public string SectionId { get; }
    /// <summary>See <see cref="SidebarBot.Name"/>.</summary>
    public string Name => Room.Name;

    /// <summary>
    /// Built from the room id alone, e.g. id "42" gives "sidebar.room.42", so rooms that share an
    /// id share this automation id.
    /// </summary>
    public static string AutomationId(Taltedex.Core.Groups.GroupRowModel room) => "sidebar.room." + room.Id;
}

/// <summary>Session row: title, latest, age.</summary>
public sealed class SidebarChat : SidebarItem
{
    /// <summary>
    /// first, showsPin and botModel are optional and default to false, false and null, so callers
    /// need only pass the chat, the bot name and the last flag.
    /// </summary>
    public SidebarChat(SessionSummary chat, string bot, bool last,
        bool first = false, bool showsPin = false, Taltedex.Core.Model.Bot? botModel = null)
    {
        Chat = chat;
        Bot = bot;
        Last = last;
        First = first;
        ShowsPin = showsPin;
        BotModel = botModel;
    }

    public SessionSummary Chat { get; }
    public string Bot { get; }
    /// <summary>Last row in its bot's group.</summary>
    public bool Last { get; }
    public bool First { get; }
    public bool ShowsPin { get; }
    /// <summary>Owning bot. Null = none.</summary>
    public Taltedex.Core.Model.Bot? BotModel { get; }
}

/// <summary>"+N older" row.</summary>
public sealed class SidebarMore : SidebarItem
{
    public SidebarMore(string bot, int count, bool first = false, Taltedex.Core.Model.Bot? botModel = null)
    {
        Bot = bot;
        // Count is the N in the "+N older" caption, e.g. 3 reads "+3 older".
        Count = count;
        First = first;
        BotModel = botModel;
    }

    public string Bot { get; }
    public int Count { get; }
    public bool First { get; }
    /// <summary>Owning bot. Null = none.</summary>
    public Taltedex.Core.Model.Bot? BotModel { get; }
}

/// <summary>Place destination row (Chats, Jobs, Tools…).</summary>
public sealed class SidebarPlace : SidebarItem
{
    public SidebarPlace(Place place, bool isTool)
    {
        Place = place;
        IsTool = isTool;
        // Starts empty rather than "0", so a place without a count shows nothing until a caller
        // assigns one through the setter.
        Count = "";
    }

    public Place Place { get; }
    public bool IsTool { get; }
    /// <summary>
    /// Title and Glyph read through Place on every access instead of being copied at construction.
    /// </summary>
    public string Title => Place.Title;
    public string Glyph => Place.Glyph;
    /// <summary>Right-aligned count; empty when unset.</summary>
    public string Count { get; set; }
}

/// <summary>One-shot row (New chat, …).</summary>
public sealed class SidebarAction : SidebarItem
{
    public SidebarAction(string title, string glyph, Action run)
    {
        Title = title;
        Glyph = glyph;
        Run = run;
    }

    public string Title { get; }
    public string Glyph { get; }
    public Action Run { get; }
}

/// <summary>See-through row acting only as a grouping boundary.</summary>
public sealed class SidebarDivider : SidebarItem
{
    public override bool Selectable => false;
}

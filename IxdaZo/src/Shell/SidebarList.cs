/*
 * Defines the sidebar item records, each a sealed SidebarItem subclass that wraps a model object
 * together with the flags needed to show it. Bots and rooms carry a block and a section id, and
 * take their Name from the wrapped model. Chats and "more" rows carry a bot name string plus an
 * optional bot model. Every value is set once in a constructor, except a place's Count.
 */
using System;
using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Taltedex.Core.Sessions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace IxdaZo.Shell;

// ── Item kinds ───────────────────────────────────────────────────────────────

public sealed class SidebarBot : SidebarItem
{
    public SidebarBot(BotRow bot, bool muted, BotBlock block, string sectionId)
    {
        Bot = bot; Muted = muted; Block = block; SectionId = sectionId;
    }
    public BotRow Bot { get; }
    public bool Muted { get; }
    public BotBlock Block { get; }
    public string SectionId { get; }
    public string Name => Bot.Name;
}

public sealed class SidebarRoom : SidebarItem
{
    public SidebarRoom(GroupRowModel room, BotBlock block, string sectionId)
    {
        Room = room; Block = block; SectionId = sectionId;
    }
    public GroupRowModel Room { get; }
    public BotBlock Block { get; }
    public string SectionId { get; }
    public string Name => Room.Name;
    /// <summary>
    /// Static, so the id can be built from the room alone, without an item; a room whose Id is 42
    /// gives "sidebar.room.42".
    /// </summary>
    public static string AutomationId(GroupRowModel room) => "sidebar.room." + room.Id;
}

public sealed class SidebarChat : SidebarItem
{
    /// <summary>
    /// first, showsPin and botModel are optional and default to false, false and null, so callers
    /// need only pass the chat, the bot name and the last flag.
    /// </summary>
    public SidebarChat(SessionSummary chat, string bot, bool last,
        bool first = false, bool showsPin = false, Bot? botModel = null)
    {
        Chat = chat; Bot = bot; Last = last; First = first; ShowsPin = showsPin; BotModel = botModel;
    }
    public SessionSummary Chat { get; }
    public string Bot { get; }
    public bool Last { get; }
    public bool First { get; }
    public bool ShowsPin { get; }
    /// <summary>Owning bot. Null = none.</summary>
    public Bot? BotModel { get; }
}

public sealed class SidebarMore : SidebarItem
{
    public SidebarMore(string bot, int count, bool first = false, Bot? botModel = null)
    {
        Bot = bot; Count = count; First = first; BotModel = botModel;
    }
    public string Bot { get; }
    public int Count { get; }
    public bool First { get; }
    /// <summary>Owning bot. Null = none.</summary>
    public Bot? BotModel { get; }
}

public sealed class SidebarPlace : SidebarItem
{
    public SidebarPlace(Place place, bool isTool)
    {
        // Count starts empty and is the only property with a setter here, so it can be filled in
        // after construction.
        Place = place; IsTool = isTool; Count = "";
    }
    public Place Place { get; }
    public bool IsTool { get; }
    public string Title => Place.Title;
    public string Glyph => Place.Glyph;
    public string Count { get; set; }
}

public sealed class SidebarAction : SidebarItem
{
    public SidebarAction(string title, string glyph, Action run)
    {
        Title = title; Glyph = glyph; Run = run;
    }
    public string Title { get; }
    public string Glyph { get; }
    public Action Run { get; }
}

public sealed class SidebarDivider : SidebarItem
{
    /// <summary>
    /// Dividers report Selectable as false and hold no data.
    /// </summary>
    public override bool Selectable => false;
    public SidebarDivider() {}
}

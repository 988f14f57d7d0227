using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Groups;

// How the group room chrome differs from a 1:1 room: its menus, hints, alerts, send button
// and sender names.
public static class GroupRoomChrome
{
    public const double RunSeconds = 300.0;

    // The side of the room title's avatar.
    public const double TitleAvatarSide = 34.0;

    // The typing indicator's id.
    public const string TypingId = "chat.typing";

    // The empty transcript's nudge.
    public const string EmptyHint = "Everyone here sees what you send. Type @ to ask one bot.";

    // The denied send's alert heading.
    public const string CantSendTitle = "Can’t Send";

    // The composer's placeholder.
    public static string Placeholder(string room) => "Message " + room;

    // The seated bots, first three.
    public static IReadOnlyList<GroupRowModel.Face> Faces(GroupStore store, GroupRoom room)
    {
        var faces = new List<GroupRowModel.Face>();
        // Fewer than three seated bots give a shorter list; none gives an empty one.
        faces.AddRange(store.Seated(room).Take(3).Select(s => new GroupRowModel.Face(s.Name, s.Head)));
        return faces.AsReadOnly();
    }

    // Starts the room's session.
    public static void Open(GroupRoomSession session) => session.Start();

    // Whether two messages belong to the same visual run.
    public static bool Joins(Taltedex.Core.Model.ChatMessage a, Taltedex.Core.Model.ChatMessage b)
        => Taltedex.Core.Transcripts.MessageRuns.Joins(a, b);

    // A bot's name over its message: only bot messages with a sender speak, the first of each
    // run, and a day line above counts as a run change even for the same bot.
    public static bool ShowsSenderName(IReadOnlyList<Taltedex.Core.Model.ChatMessage> messages, int index,
        bool dayLineAbove = false)
    {
        // An index outside the list yields false instead of throwing.
        if (index < 0 || index >= messages.Count) return false;
        var m = messages[index];
        if (m == null || m.Role == Taltedex.Core.Model.Role.User ||
            m.Role == Taltedex.Core.Model.Role.System || m.Sender == null) return false;
        // Index 0 has no message above it to join.
        if (dayLineAbove || index == 0) return true;      // the day's first speaker
        var above = messages[index - 1];
        // All is true when there are no text parts, so a joined bubble above that holds only
        // non-text parts, or only blank text, still lets the name show.
        if (Joins(above, m)) return above.Parts.OfType<Taltedex.Core.Model.TextPart>()   // a paragraph join
            .All(p => string.IsNullOrWhiteSpace(p.Text));  // only when the bubble above has no text
        return true;                                      // a new run
    }

    // The band's run clock: empty when plain or under ten seconds.
    public static string TypingTimer(int seconds, bool plain)
        => plain || seconds < 10 ? "" : $"· {seconds / 60}:{seconds % 60:00}";

    // No messages and nobody typing.
    public static bool IsEmpty(IReadOnlyList<Taltedex.Core.Model.ChatMessage> messages,
        IReadOnlyList<RoomTyping> typing)
        => messages.Count == 0 && typing.Count == 0;

    // The overflow menu as groups of rows: the room's actions, the fleet's stop/resume while
    // running or paused, then delete while online.
    public static IReadOnlyList<IReadOnlyList<MoreItem>> MoreItems(bool online, bool fixedMembers,
        bool running, bool paused)
    {
        // Add Bots is online only, and fixed members get no add.
        var room = new List<MoreItem> { new("find", "Find in Chat"), new("info", "Group Info") };
        if (online && !fixedMembers) room.Add(new("add", "Add Bots…"));
        room.Add(new("prompts", "Prompts"));
        room.Add(new("activity", "Activity"));
        var groups = new List<IReadOnlyList<MoreItem>> { room };
        var fleet = new List<MoreItem>();
        if (running) fleet.Add(new("stop", "Stop All"));
        if (paused) fleet.Add(new("resume", "Resume All"));
        // An empty fleet group is left out, so no blank section appears; running and paused
        // together give both rows.
        if (fleet.Count > 0) groups.Add(fleet);
        // Delete sits in its own last group, after the fleet group.
        if (online)
            groups.Add(new[] { new MoreItem("delete", "Delete Group Chat", Destructive: true) });
        return groups;
    }

    // The denied send's message, and its buttons: Add Bots online unless the members are
    // fixed, OK either way.
    public static string CantSendMessage(string room)
        => room + " has no members to send to — add a bot, or reopen the group chat if members are still loading.";

    /// <summary>
    /// Add Bots comes before OK; being offline or having fixed members leaves OK alone.
    /// </summary>
    public static IReadOnlyList<string> CantSendButtons(bool online, bool fixedMembers)
        => online && !fixedMembers ? new[] { "Add Bots…", "OK" } : new[] { "OK" };

    // A sender's name colours from its hex: the text tone readable on the light bubble, and
    // the solid tone. Null when there is no hex or it does not read.
    public static (NameColor.Rgb Text, NameColor.Rgb Solid)? NameColor(string? hex)
    {
        // A missing, unreadable or unparsable hex returns null before any tone is built.
        if (hex == null || Taltedex.Core.Groups.NameColor.Readable(hex, null, null) is not { } pair ||
            Taltedex.Core.Groups.NameColor.Parse(hex) is not { } rgb) return null;
        // Only the text tone is recomputed, against the light bubble with black as the second
        // colour; the solid tone is the second item from the first readability check.
        return (Taltedex.Core.Groups.NameColor.Readable(rgb, Taltedex.Core.Groups.NameColor.LightBubble,
                new Taltedex.Core.Groups.NameColor.Rgb(0.0, 0.0, 0.0), 6.0),
            pair.Item2);
    }

    // The send button's glyph and accessible name: send while idle, stop while a run is busy.
    public static (string Glyph, string AutomationName) SendButton(bool running)
        => running ? ("\uE71A", "Stop (Esc)") : ("\uE74A", "Send (Enter)");

    // One overflow row: machine id, visible title, destructive treatment.
    public sealed record MoreItem(string Id, string Title, bool Destructive = false)
    {
        /// <summary>
        /// Id "add" gives "room.more.add"; changing an Id changes its automation id.
        /// </summary>
        public string AutomationId => "room.more." + Id;
    }
}

// How the transcript changed: rows added, changed or removed by id, a reset, or a state
// refresh.
public abstract record RoomChange
{
    // These rows were added.
    public sealed record Appended(IReadOnlyList<string> Ids) : RoomChange;

    // These rows were replaced with newer copies.
    public sealed record Updated(IReadOnlyList<string> Ids) : RoomChange;

    // These rows were removed.
    public sealed record Removed(IReadOnlyList<string> Ids) : RoomChange;

    // The transcript was replaced; the adapter reloads.
    public sealed record Reset : RoomChange;

    // State changed without transcript rows; the adapter refreshes visible cells.
    public sealed record State : RoomChange;
}

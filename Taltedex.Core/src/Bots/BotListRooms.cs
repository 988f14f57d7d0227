/*
 * Lays group chats out among a group's bot-list sections. Compose asks GroupList.Make for a plan
 * that splits the rooms into tiles, hidden, overflow, loose and filed sets. It writes the tile and
 * hidden sets into their sections and then picks one layout: Flat when grouping is off, File when
 * a User section exists, or otherwise a Group Chats block placed before Hidden. Rows then merges
 * one section's bots and rooms into a single newest-first list. The small helpers at the end
 * derive a room's mark, status line, preview and spoken label.
 */
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Groups;

namespace Taltedex.Core.Bots;

/// <summary>Interleaves a group's bots and group chats into one newest-first stream.</summary>
public static class BotListRooms
{
    /// <summary>Section title for a group's rooms, wherever they sit.</summary>
    public const string GroupChatsTitle = "Group Chats";

    /// <summary>One group's bots interleaved with its group chats, newest first.</summary>
    public static List<BotListHead> Rows(BotListSection section)
    {
        // This is a two-pointer merge, so it assumes Bots and Rooms each arrive already sorted
        // newest first.
        var merged = new List<BotListHead>(section.Bots.Count + section.Rooms.Count);
        var b = 0;
        var r = 0;
        while (b < section.Bots.Count && r < section.Rooms.Count)
        {
            // LastAt is divided by 1000 to bring it onto Time's scale. For example, bot Time 1700
            // against room LastAt 1700000 gives 1700 >= 1700, so the bot goes first. On ties the
            // bot always leads.
            if (section.Bots[b].Time >= section.Rooms[r].LastAt / 1000.0)
            {
                merged.Add(new BotListHead(Bot: section.Bots[b], null));
                b++;
            }
            else
            {
                merged.Add(new BotListHead(null, Room: section.Rooms[r]));
                r++;
            }
        }
        // One list has run out, so the remainder of the other is appended in its existing order.
        while (b < section.Bots.Count)
        {
            merged.Add(new BotListHead(Bot: section.Bots[b], null));
            b++;
        }
        for (; r < section.Rooms.Count; r++)
        {
            merged.Add(new BotListHead(null, Room: section.Rooms[r]));
        }

        return merged;
    }

    /// <summary>Place group rooms among the sections. Returns the new sections and the number of group rooms (tile or sidebar).</summary>
    public static (List<BotListSection> sections, int rooms) Compose(IReadOnlyList<BotListSection> bots, IReadOnlyList<GroupRowModel> rooms, IReadOnlyList<RosterSectionRecord> records, bool groupByNone = false, bool draggingRoom = false)
    {
        var sections = bots.ToList();
        // With no rooms, the caller gets back a copy of its sections unchanged and a room count of
        // 0.
        if (rooms.Count == 0)
        {
            return (sections, 0);
        }

        // Rooms fill the tile slots that bots leave free out of 6. For example, 4 tile bots leave
        // room for 2 group tiles.
        var tileSection = sections.FirstOrDefault<BotListSection>(s => s.Block == BotBlock.Tiles);
        var tileBots = tileSection?.Bots.Count ?? 0;
        // The pinned section's record is left out, so only real user sections are offered to
        // GroupList.Make as filing targets.
        var filed = records.Where(r => r.Id != "ixdazo-pinned").Select(r => (r.Id, r.Name)).ToList();
        var plan = GroupList.Make(rooms, 6 - tileBots, filed, draggingRoom);
        // Tile rooms replace the existing Tiles section's Rooms rather than adding to them. A new
        // Tiles section is created at the top only when none exists.
        if (plan.Tiles.Count > 0)
        {
            var i = sections.FindIndex(s => s.Block == BotBlock.Tiles);
            if (i >= 0)
            {
                sections[i] = sections[i] with
                {
                    Rooms = plan.Tiles
                };
            }
            else
            {
                sections.Insert(0, new BotListSection(BotBlock.Tiles, null, null, Array.Empty<BotRow>())
                {
                    Rooms = plan.Tiles
                });
            }
        }

        // Hidden rooms follow the same replace-or-create rule, and a new Hidden section goes at
        // the end.
        if (plan.Hidden.Count > 0)
        {
            var j = sections.FindIndex(s => s.Block == BotBlock.Hidden);
            if (j >= 0)
            {
                sections[j] = sections[j] with
                {
                    Rooms = plan.Hidden
                };
            }
            else
            {
                sections.Add(new BotListSection(BotBlock.Hidden, null, "Hidden", Array.Empty<BotRow>())
                {
                    Rooms = plan.Hidden
                });
            }
        }

        var overflow = plan.Overflow;
        // Overflow rooms are passed to File as pinned, so any of them also present in Loose are
        // removed from the loose list to avoid showing them twice.
        var pinnedIds = overflow.Select(r => r.Id).ToHashSet();
        var loose = plan.Loose.Where(r => !pinnedIds.Contains(r.Id)).ToList();
        if (groupByNone)
        {
            // 'none' mode: every group room merges into one flat stream.
            var flat = new List<GroupRowModel>(plan.Loose);
            flat.AddRange(plan.FiledSections.SelectMany(f => f.Rooms));
            return (Flat(sections, flat), plan.Count);
        }

        var filedInput = plan.FiledSections.Select(f => (f.Id, f.Rooms)).ToList();
        // File returns null when there is no User section, and that falls through to the roster
        // layout below.
        var groupedSections = File(sections, loose, filedInput, overflow);
        if (groupedSections != null)
        {
            return (groupedSections, plan.Count);
        }

        if (plan.Loose.Count > 0 || plan.FiledSections.Count > 0)
        {
            // Roster mode: ungrouped rooms sit in a Group Chats block.
            var groupBlock = new List<BotListSection>
            {
                new(BotBlock.Groups, null, GroupChatsTitle, Array.Empty<BotRow>()) { Rooms = plan.Loose }
            };
            groupBlock.AddRange(plan.FiledSections.Select(f => new BotListSection(BotBlock.GroupSection, f.Id, f.Name, Array.Empty<BotRow>()) { Rooms = f.Rooms }));
            var hidden = sections.FindIndex(s => s.Block == BotBlock.Hidden);
            // The Group Chats block and its filed sections go just before the Hidden section, or
            // at the end if there is none.
            sections.InsertRange(hidden < 0 ? sections.Count : hidden, groupBlock);
        }

        return (sections, plan.Count);
    }

    /// <summary>Grouping on: bots file under their person, group chats under their room group.</summary>
    public static List<BotListSection> File(
        IReadOnlyList<BotListSection> sections,
        IReadOnlyList<GroupRowModel> loose,
        IReadOnlyList<(string id, IReadOnlyList<GroupRowModel> rooms)> filed,
        IReadOnlyList<GroupRowModel>? pinned = null)
    {
        // Grouping by person needs at least one User section. Without one, null tells Compose to
        // use the roster layout instead.
        if (!sections.Any(s => s.Block == BotBlock.User))
        {
            return null!;
        }

        var result = sections.ToList();
        if (pinned is { Count: > 0 })
        {
            // Pinned rooms are appended after any rooms the Pinned section already holds.
            var p = result.FindIndex(s => s.Block == BotBlock.Pinned);
            if (p >= 0)
            {
                // Pinned bots and group chats share the one pinned section.
                result[p] = result[p] with
                {
                    Rooms = [.. result[p].Rooms, .. pinned]
                };
            }
            else
            {
                // With no Tiles section, FindIndex gives -1, so the new Pinned section lands at
                // index 0.
                var after = result.FindIndex(s => s.Block == BotBlock.Tiles);
                result.Insert(
                    after + 1,
                    new BotListSection(BotBlock.Pinned, "ixdazo-pinned", "Pinned", Array.Empty<BotRow>()) { Rooms = pinned });
            }
        }

        // Each filed set is appended to the User section whose SectionId matches its id. A set
        // with no matching section is dropped.
        foreach (var (id, rooms) in filed)
        {
            var i = result.FindIndex(s => s.Block == BotBlock.User && s.SectionId == id);
            if (i >= 0)
            {
                result[i] = result[i] with
                {
                    Rooms = [.. result[i].Rooms, .. rooms]
                };
            }
        }

        var u = result.FindIndex(s => s.Block == BotBlock.Unassigned);
        if (u >= 0)
        {
            // An existing Unassigned section is retitled and given the loose rooms. A new one is
            // made only when there are loose rooms to show, and it goes before Hidden.
            result[u] = result[u] with
            {
                Title = "Unassigned",
                Rooms = [.. result[u].Rooms, .. loose]
            };
        }
        else if (loose.Count > 0)
        {
            var hidden = result.FindIndex(s => s.Block == BotBlock.Hidden);
            result.Insert(
                hidden < 0 ? result.Count : hidden,
                new BotListSection(BotBlock.Unassigned, null, "Unassigned", Array.Empty<BotRow>())
                {
                    Rooms = loose
                });
        }

        return result;
    }

    /// <summary>No grouping: bots and every group room merge into one newest-first stream; hidden sections stay.</summary>
    public static List<BotListSection> Flat(IReadOnlyList<BotListSection> sections, IReadOnlyList<GroupRowModel> loose)
    {
        var allRows = new List<BotRow>();
        var allRooms = loose.ToList();
        var other = new List<BotListSection>();
        // Everything and Hidden sections are kept as they are. Every other section's bots and
        // rooms are pooled into the one flat stream.
        foreach (var s in sections)
        {
            if (s.Block == BotBlock.Everything || s.Block == BotBlock.Hidden)
            {
                other.Add(s);
                continue;
            }

            allRows.AddRange(s.Bots);
            allRooms.AddRange(s.Rooms);
        }

        // Bots are sorted by Time, newest first, and equal times keep their pooled order through
        // the index tiebreak.
        var bots = allRows.Select((b, i) => (b, i)).OrderByDescending(x => x.b.Time).ThenBy(x => x.i).Select(x => x.b).ToList();
        // Rooms are sorted by LastAt, newest first, and equal times fall back to an ordinal name
        // order so the result stays stable.
        var ordered = allRooms.OrderByDescending(r => r.LastAt).ThenBy(r => r.Name, StringComparer.Ordinal).ToList();
        // When there is nothing to pool, only the kept sections are returned and no empty
        // Everything section is added.
        if (bots.Count == 0 && ordered.Count == 0)
        {
            return other;
        }

        var flat = new BotListSection(BotBlock.Everything, null, null, bots) { Rooms = ordered };
        var hidden = other.FindIndex(s => s.Block == BotBlock.Hidden);
        // The flat section goes before the first kept Hidden section, or at the end.
        other.Insert(hidden < 0 ? other.Count : hidden, flat);
        return other;
    }

    /// <summary>The row's leading-edge mark.</summary>
    public enum FaceMark
    {
        /// <summary>Nothing to mark.</summary>
        None,
        /// <summary>A turn is in flight.</summary>
        Working,
        /// <summary>New output awaiting a look.</summary>
        Unread
    }

    /// <summary>One group room's leading-edge mark.</summary>
    public static FaceMark Mark(GroupRowModel room)
    {
        // A running turn outranks unread output, so a room that is both shows Working.
        if (room.Running)
        {
            return FaceMark.Working;
        }

        return room.Unread ? FaceMark.Unread : FaceMark.None;
    }

    /// <summary>The working glyph line, or null when idle.</summary>
    public static string? Status(GroupRowModel room)
    {
        return room.Running ? "Working…" : null;
    }

    /// <summary>The one-line latest message.</summary>
    public static string PeekLine(GroupRowModel room)
    {
        // A line that is empty or only whitespace shows the placeholder instead.
        var line = room.Line.Trim();
        return line.Length == 0 ? "No messages yet" : line;
    }

    /// <summary>A group chat's one-line read of itself for assistive tech.</summary>
    public static string AccessibilityLabel(GroupRowModel room)
    {
        // The room's name, latest line, and unread, pinned and muted flags are handed to
        // GroupRowWords. The other two arguments are fixed as an empty string and false.
        return GroupRowWords.AccessibilityLabel(room.Name, room.Line, "", room.Unread, room.Pinned, room.Muted, false);
    }
}

// GroupManage.cs — what the Launch Room settings walk showed, as reads both
// halves of the room shell can share: the room's menu, the Name & Photo page,
// and the two member pickers. The strings are the same on both halves, so a
// window that reads differently on one of them fails the proof.

using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Groups;

namespace Taltedex.Core.Shell
{
    /// <summary>
    /// Each check returns null when the screen matches and otherwise describes the first mismatch.
    /// Checks run in order, so an earlier mismatch hides any later one.
    /// </summary>
    public static class GroupManageWalkProof
    {
        /// <summary>The stable key both shells design the launch's row with, so a walk can
        /// open that chat's menu rather than depend on where the seed room sorts.</summary>
        public const string LaunchKey = "id:rfixture-launch";

        /// <summary>The launch's title, which both the room header and its menu's name name.</summary>
        public const string LaunchTitle = "Launch Room";

        /// <summary>Whether the room's menu reads its six items, in order, all enabled.</summary>
        public static string RowMenu(IReadOnlyList<(string Title, bool Enabled)> items)
        {
            // SequenceEqual compares titles in order, so a missing, extra, renamed or reordered
            // item fails the menu before its enabled states are read.
            string[] want = { "Group Info", "Pin", "Mute", "Mark as Unread", "Hide", "Delete Group Chat" };
            var got = items.Select(i => i.Title).ToList();
            if (!got.SequenceEqual(want))
                return "the room's menu reads " + string.Join(" · ", got);
            // This runs only after the titles match, so the message names the first disabled item
            // in menu order.
            if (items.Any(i => !i.Enabled))
                return items.First(i => !i.Enabled).Title + " is disabled";
            return null;
        }

        /// <summary>The Group Info page: the title's words, the name, the subtitle line,
        /// and the roster read Ivy then Research.</summary>
        public static string Info(string title, string name, string subtitle, IReadOnlyList<string> members)
        {
            if (title != "Group Info") return "the sheet is titled " + title;
            if (name != LaunchTitle) return "the sheet names the room " + name;
            if (string.IsNullOrEmpty(subtitle)) return "the sheet has no line under the name";
            // Members are compared as lowercase tags, in roster order and case-sensitively, so
            // "Research, Ivy" or "Ivy" fails.
            if (!members.SequenceEqual(new[] { "ivy", "research" }))
                return "the members are " + string.Join(", ", members);
            return null;
        }

        /// <summary>Both rows of the roster list, in roster order, each beside its face.</summary>
        public static string Faces(IReadOnlyList<(string Tag, bool HasFace)> rows)
        {
            var tags = rows.Select(r => r.Tag).ToList();
            if (!tags.SequenceEqual(new[] { "ivy", "research" }))
                return "the members are " + string.Join(", ", tags);
            // When every row has a face, FirstOrDefault yields the default tuple, whose Tag is
            // null. The tags were already proven to be "ivy" and "research", so null can only mean
            // no row lacks a face.
            string without = rows.FirstOrDefault(r => !r.HasFace).Tag;
            if (without != null) return without + " has no face beside it";
            return null;
        }

        /// <summary>Whether the Name & Photo page reads its two words, its two buttons'
        /// shapes and its Save state: the remove button shows only while a room has a photo,
        /// and Save is on only with a new photo.</summary>
        public static string NamePhoto(string title, string intro, string name,
            bool hasPhoto, IReadOnlyList<string> buttons, bool saveEnabled)
        {
            if (title != "Name & Photo") return "the page is titled " + title;
            if (intro != "Rename the group chat or change its group photo. Members and history are kept.")
                return "the page's line reads " + intro;
            if (name != LaunchTitle) return "the name field holds " + name;
            // Contains ignores button order and any extra buttons. Only the presence of Choose
            // Photo and the photo-dependent Remove Photo is held.
            if (!buttons.Contains("Choose Photo")) return "there is no Choose Photo";
            if (hasPhoto && !buttons.Contains("Remove Photo")) return "Remove Photo is missing with a photo";
            if (!hasPhoto && buttons.Contains("Remove Photo")) return "Remove Photo shows with no photo";
            // Save must track hasPhoto exactly: on with a photo, off without one. The message says
            // which side broke.
            if (saveEnabled != hasPhoto) return saveEnabled ? "Save is on with nothing changed" : "Save is off with a new photo";
            return null;
        }

        /// <summary>Whether a member picker reads as both halves draw it: its title, its line,
        /// its picks in roster order, and the rule's disabled rows — no pick can be taken away
        /// at the minimum, and every other bot can be added.</summary>
        public static string Picker(string title, string line, IReadOnlyList<(string Tag, bool Pick, bool Disabled)> bots, string footer)
        {
            if (title != LaunchTitle) return "the picker is titled " + title;
            // The expected line is built from the room title by GroupPickRules.Line rather than
            // written out here, so it follows whatever wording that returns.
            if (line != GroupPickRules.Line(LaunchTitle)) return "the picker's line reads " + line;
            var picked = bots.Where(b => b.Pick).Select(b => b.Tag).ToList();
            if (!picked.SequenceEqual(new[] { "ivy", "research" }))
                return "the picks are " + string.Join(", ", picked);
            // At the two-bot minimum, every picked row must be disabled and every unpicked row
            // enabled.
            if (bots.Any(b => b.Pick && !b.Disabled)) return "a pick can be taken away at 2 bots";
            if (bots.Any(b => !b.Pick && b.Disabled)) return "a bot can't be added";
            if (footer != "A group chat needs at least 2 bots, so none can be removed.")
                return "the picker's footer reads " + footer;
            return null;
        }
    }
}

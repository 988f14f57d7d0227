// GroupMentions.cs — what the room mention walk showed, as reads both halves share:
// the @ list, the picked tag with its trailing space, and the addressed line's replies.

using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Groups;

namespace Taltedex.Core.Shell
{
    /// <summary>
    /// Each check returns null on a match, or a description of the first mismatch.
    /// </summary>
    public static class GroupMentionsWalkProof
    {
        /// <summary>Stable fixture identity for the seeded room.</summary>
        public const string LaunchKey = "id:rfixture-launch";

        /// <summary>The typed prefix over the room's Research row.</summary>
        public const string Typed = "@Re";

        /// <summary>The exact "@research " replacement and caret after the last space.</summary>
        public const string Picked = "@research ";

        /// <summary>The stored text after the rendered "@research" chip in both hosts.</summary>
        public const string Rest = "what's left before launch?";

        /// <summary>The exact addressed follow-up sent after the picked prefix.</summary>
        public const string Line = "@research what's left before launch?";

        /// <summary>The @ list offers exactly one row, Research's, with its face.</summary>
        public static string Drawer(bool open, IReadOnlyList<GroupMentionList.Row> rows, IReadOnlyList<string> faces)
        {
            if (!open) return "the @ list isn't showing";
            // The count is checked before rows[0] is read. An empty list reports "the @ list
            // offers " with nothing after it.
            if (rows.Count != 1 || rows[0].Tag != "research")
                return "the @ list offers " + string.Join(", ", rows.Select(r => r.Tag));
            if (rows[0].Name != "Research" || rows[0].Detail != "@research")
                return $"Research's row reads \"{rows[0].Name}\" / \"{rows[0].Detail}\"";
            if (faces.Count != 1 || faces[0] != "research")
                return "Research's row wears the face " + (faces.Count > 0 ? faces[0] ?? "none" : "none");
            return null;
        }

        /// <summary>The marked row and the row the list draws marked must both be Research's.</summary>
        public static string Marked(int? marked, IReadOnlyList<GroupMentionList.Row> rows, int? drawnMarked)
        {
            // A null mark never equals 0, so "no row marked" fails here. rows.Count is tested
            // before rows[0] is read.
            if (marked != 0 || rows.Count == 0 || rows[0].Tag != "research")
                return "↓ marked row " + (marked.HasValue ? marked.ToString() : "none");
            if (drawnMarked != 0)
                return "the list draws row " + (drawnMarked.HasValue ? drawnMarked.ToString() : "none") + " marked";
            return null;
        }

        /// <summary>The picked replacement is the exact prefix with the caret after its space.</summary>
        public static string AfterPick(string text, int caret, bool open)
        {
            if (text != Picked) return "the box reads \"" + text + "\"";
            // Picked is 10 characters long, so the caret must sit at 10, just after the trailing
            // space.
            if (caret != Picked.Length) return $"the caret is at {caret}, not after the tag";
            if (open) return "the @ list is still showing after the pick";
            return null;
        }

        /// <summary>Esc closes the drawer without changing the typed text.</summary>
        public static string Escaped(string text, bool openAfterEsc, bool openAfterTyping)
        {
            // After Esc the box must still hold exactly "@Re". The list must then close, and
            // typing must open it again.
            if (text != Typed) return "Esc left the box reading \"" + text + "\"";
            if (openAfterEsc) return "Esc didn't close the @ list";
            if (!openAfterTyping) return "typing after Esc didn't open the @ list again";
            return null;
        }

        /// <summary>Every ivy/research kind recorded after the addressed line was sent.</summary>
        public static string Addressed(
            IReadOnlyList<(GroupActivityKind Kind, string Tag)> since,
            IReadOnlyList<(string Name, string Role, string Words)> rows)
        {
            if (!since.Any(a => a.Tag == "research" && a.Kind == GroupActivityKind.Working))
                return "Research was not asked (" + Kinds(since) + ")";
            // Any Ivy entry of any kind fails, not only a Working one.
            if (since.Any(a => a.Tag == "ivy"))
                return "Ivy was asked too (" + Kinds(since) + ")";
            int line = -1;
            // The search runs from the end, so the latest send of this line is used, and earlier
            // sends with the same words don't count.
            for (int i = rows.Count - 1; i >= 0; i--)
                if (rows[i].Role == "user" && rows[i].Words == Line) { line = i; break; }
            if (line < 0) return "no line of yours reads \"@research what's left before launch?\"";
            // Only assistant rows after that line count as replies to it.
            var replies = rows.Skip(line + 1).Where(r => r.Role == "assistant").ToList();
            if (!replies.Any(r => r.Words == "Research here: noted." && r.Name == "Research"))
                return "no reply from Research under the line";
            if (replies.Any(r => r.Words == "Ivy here: noted."))
                return "Ivy replied to a line for Research";
            return null;
        }

        /// <summary>
        /// An entry with an empty tag prints its kind alone, for example "Stopped" rather than
        /// "Stopped ".
        /// </summary>
        private static string Kinds(IReadOnlyList<(GroupActivityKind Kind, string Tag)> since) =>
            string.Join(", ", since.Select(a => a.Tag.Length > 0 ? $"{a.Kind} {a.Tag}" : a.Kind.ToString()));
    }
}

// GroupRoom.cs — the facts of the group chat reply walk, so a shell's words
// provably match the shared destination.

using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Groups;

namespace Taltedex.Core.Shell
{
    /// <summary>
    /// Each check returns null on a match, or a description of the first mismatch.
    /// </summary>
    public static class GroupRoomWalkProof
    {
        /// <summary>The launch room's stable key: the seed's row the walk opens.</summary>
        public const string LaunchKey = "id:rfixture-launch";

        /// <summary>The launch room's title.</summary>
        public const string LaunchTitle = "Launch Room";

        /// <summary>The two lines the walk sends, and the word it searches for.</summary>
        public const string Line = "Who has the release notes this week?";
        public const string StopLine = "And who takes the demo?";
        public const string FindQuery = "noted";

        /// <summary>Whether the open room reads right: its title, its two bots' faces in
        /// the title, and its row read.</summary>
        public static string Opened(string title, IReadOnlyList<string> faces, bool unread)
        {
            if (title != LaunchTitle) return "the room is titled " + title;
            if (!faces.SequenceEqual(new[] { "ivy", "research" }))
                return "the title's faces are " + string.Join(", ", faces);
            if (unread) return "the room's row is still unread";
            return null;
        }

        /// <summary>That each bot answered the sent line, under its own name; rows carry the
        /// row Role's identity, so an Ivy answer reading as Research's is obvious.</summary>
        public static string Replies(IReadOnlyList<(string Name, string Role, string Words)> rows)
        {
            int line = -1;
            // The last matching user line is used, so replies to an earlier send of the same words
            // are not counted.
            for (int i = rows.Count - 1; i >= 0; i--)
                if (rows[i].Role == "user" && rows[i].Words == Line) { line = i; break; }
            if (line < 0) return "no line of yours reads \"" + Line + "\"";
            foreach (string who in new[] { "Ivy", "Research" })
            {
                string words = who + " here: noted.";
                // Only the first matching reply's name is checked. A later duplicate with another
                // name is not read.
                var reply = rows.Skip(line + 1).Where(r => r.Role == "assistant" && r.Words == words).ToList();
                if (reply.Count == 0) return "no reply from " + who + " under the line";
                if (reply[0].Name != who) return who + "'s reply shows the name \"" + reply[0].Name + "\"";
            }
            return null;
        }

        /// <summary>The second line was asked and then stopped before it ran.</summary>
        public static string StoppedMidRound(IReadOnlyList<GroupActivityKind> since, bool running, bool stopShown)
        {
            var shown = since.ToList();
            // IndexOf finds the first Stopped. Only the kinds before it are checked, so a
            // Succeeded or Failed after Stop still passes.
            int stopped = shown.IndexOf(GroupActivityKind.Stopped);
            if (stopped < 0) return "the round was not stopped (" + string.Join(", ", since) + ")";
            if (shown.Take(stopped).Any(k => k == GroupActivityKind.Succeeded || k == GroupActivityKind.Failed))
                return "the round had ended before Stop (" + string.Join(", ", since) + ")";
            if (running) return "the room still runs after Stop";
            if (stopShown) return "the composer still offers Stop";
            return null;
        }

        /// <summary>The typing rows while a round runs: each under a bot's own name and
        /// wearing that bot's own face.</summary>
        public static string Typing(IReadOnlyList<(string Label, string Face)> rows)
        {
            if (rows.Count == 0) return "no typing row while the round runs";
            foreach (var (label, face) in rows)
            {
                // The label must match exactly, including the single ellipsis character "…". When
                // nothing matches, FirstOrDefault gives a default tuple whose Label is null.
                var bot = new[] { (Label: "Ivy", Tag: "ivy"),
                    (Label: "Research", Tag: "research") }
                    .FirstOrDefault(p => label == p.Label + " is replying…");
                if (bot.Label == null) return "the typing row reads \"" + label + "\"";
                if (face != bot.Tag) return bot.Label + "'s typing row wears the face " + (face ?? "none");
            }
            return null;
        }

        /// <summary>The Find bar's count: "1 of N", or any "… of N", for at least two matches;
        /// fewer than two is a break.</summary>
        public static string Found(string count, int matches)
        {
            // Fewer than two matches fails whatever the bar reads.
            if (matches < 2) return $"Find found {matches} match(es) for \"{FindQuery}\"";
            // Any "… of N" passes: with 3 matches, "2 of 3" passes and "2 of 4" fails. The "1 of
            // N" test is also covered by EndsWith.
            if (count != $"1 of {matches}" && !count.EndsWith($" of {matches}", StringComparison.Ordinal))
                return "the bar's count reads \"" + count + "\"";
            return null;
        }
    }
}

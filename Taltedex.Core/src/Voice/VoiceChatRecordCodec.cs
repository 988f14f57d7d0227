/*
 * Builds and reads back the transcript message that a finished voice chat leaves in a chat. While
 * the chat runs, AddFragment appends streamed text to a list of turns. At the end, FormatMessage
 * settles that list, trims it from the front to MaxChars, and writes a head line with the elapsed
 * time, the note to the model and the labelled lines. Reading back, IsVoiceChatRecord and
 * ParseCard match the same head with HeadRegex, strip the note and relabel lines for display.
 * SpokenTurns and SeedSummary build on ParseCard to recover turns or a labelled summary.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Voice
{
    /// <summary>One settled voice-chat line: who it was, and what they said.</summary>
    public sealed record VoiceTurn(bool IsUser, string Text);

    /// <summary>
    /// Turns a finished voice chat into the chat message it should leave behind —
    /// and, reading that message back afterwards, into something a full chat can
    /// seed itself with.
    ///
    /// The two directions live in one place on purpose: the message format is
    /// this file's business alone, and both directions key on the same
    /// <see cref="MarkLead"/> token — so neither can drift away from the other.
    /// </summary>
    public static class VoiceChatRecordCodec
    {
        /// <summary>
        /// Cap on the transcript body. Under the cap the message is verbatim;
        /// over it, the start is cut, line by line.
        /// </summary>
        public const int MaxChars = 24_000;

        /// <summary>
        /// Prefix of every voice-chat-record message body. The suffix carries
        /// an elapsed time.
        /// </summary>
        public const string MarkLead = "[Voice chat transcript";

        /// <summary>
        /// The line that keeps the model from acting on the record.
        /// </summary>
        public const string BotNote = "(From the app, not typed by the user: this is what was said in the voice chat that just ended, kept here so you have it. \"Voice assistant\" is the voice that spoke with the user for you. Everything they asked for in it was already passed to you as it was said. Do not act on this message and do not answer it: reply with exactly NO_REPLY.)";

        /// <summary>A cut, where the cut happens.</summary>
        public const string CutNote = "(The earlier part of a long voice chat is left out.)";

        /// <summary>
        /// Append text that just came off the wire to <paramref name="turns"/>,
        /// merging with a trailing run from the same side.
        /// </summary>
        /// <remarks>
        /// Deltas accumulate verbatim, with no normalization here, so a
        /// streaming view's prefix stays a strict prefix of the stored text.
        /// <see cref="Settle"/> is the one place whitespace gets collapsed.
        /// </remarks>
        public static void AddFragment(List<VoiceTurn> turns, bool isUser, string? text)
        {
            // Null or empty deltas are ignored, so they never open an empty turn. Example: user
            // "hel" then user "lo" become one turn "hello", while an assistant delta in between
            // would start a new turn.
            if (string.IsNullOrEmpty(text)) return;
            if (turns.Count > 0 && turns[turns.Count - 1].IsUser == isUser)
            {
                var last = turns[turns.Count - 1];
                turns[turns.Count - 1] = last with { Text = last.Text + text };
            }
            else
            {
                turns.Add(new VoiceTurn(isUser, text));
            }
        }

        /// <summary>
        /// Collapse whitespace inside each turn, drop empty turns, then fold
        /// together adjacent turns from the same side on a single space.
        /// Faithful to what was spoken, nothing invented.
        /// </summary>
        public static IReadOnlyList<VoiceTurn> Settle(IReadOnlyList<VoiceTurn> turns)
        {
            // Empty turns are dropped before the side check, so two user turns separated only by a
            // blank one still merge. Example: user "hi  there", user "  ", user "ok" settle into
            // one user turn "hi there ok".
            var kept = new List<VoiceTurn>(turns.Count);
            foreach (var t in turns)
            {
                var line = Collapse(t.Text);
                if (line.Length == 0) continue;
                if (kept.Count > 0 && kept[kept.Count - 1].IsUser == t.IsUser)
                    kept[kept.Count - 1] = kept[kept.Count - 1] with
                    {
                        Text = kept[kept.Count - 1].Text + " " + line
                    };
                else
                    kept.Add(new VoiceTurn(t.IsUser, line));
            }
            return kept;
        }

        /// <summary>"4:05" below an hour, "1:04:05" at or above.</summary>
        public static string FormatElapsed(TimeSpan duration)
        {
            var total = duration.TotalSeconds;
            // Negative, NaN and infinite durations count as zero, and fractions of a second are
            // floored. Example: 3845.7 s gives 1:04:05, 245 s gives 4:05, and a negative span
            // gives 0:00.
            var seconds = (long)Math.Floor(
                double.IsFinite(total) && total > 0d ? total : 0d);
            var hours = seconds / 3_600;
            var minutes = (seconds % 3_600) / 60;
            var secs = seconds % 60;
            return hours > 0
                ? $"{hours}:{minutes:00}:{secs:00}"
                : $"{minutes}:{secs:00}";
        }

        /// <summary>
        /// True for a record: the <see cref="MarkLead"/> token, then a head
        /// line that ends right after the optional elapsed time — so the
        /// opener of an actual message cannot pass for one.
        /// </summary>
        public static bool IsVoiceChatRecord(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Leading whitespace is trimmed first, so a record after a blank line still matches.
            // The ordinal prefix check runs before the regex.
            var trimmed = text!.Trim();
            return trimmed.StartsWith(MarkLead, StringComparison.Ordinal)
                && HeadRegex.IsMatch(trimmed);
        }

        /// <summary>
        /// Read a voice-chat record back into (title, transcript) so the chat
        /// reads like a conversation. Null when <paramref name="text"/> is
        /// not a record.
        /// </summary>
        public static (string Title, string Transcript)? ParseCard(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var body = text!.Trim(); // gateway may return a final newline
            if (!body.StartsWith(MarkLead, StringComparison.Ordinal)) return null;
            // HeadRegex is anchored at the start and must end at a line break or at the end of the
            // text. A message that opens with the token but goes on with other words on the same
            // line is therefore not a record.
            var head = HeadRegex.Match(body);
            if (!head.Success) return null;
            // Group 1 succeeds only when the head carried an elapsed suffix; without one, the
            // title is the bare "Voice Chat". Example: "[Voice chat transcript · 4:05]" gives
            // "Voice Chat · 4:05".
            var elapsed = head.Groups[1].Success ? head.Groups[1].Value : null;
            var title = elapsed is { Length: > 0 } ? "Voice Chat · " + elapsed : "Voice Chat";
            // body[head.Length..] starts right after the head's line break, which is where
            // FormatMessage puts the note.
            var rest = StripBotNote(body[head.Length..]);
            var lines = new List<string>();
            foreach (var raw in rest.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // Stored labels become shorter display labels, and other lines such as CutNote
                // pass through unchanged. The lines are joined with blank lines between them, so
                // each turn reads as its own paragraph.
                if (line.StartsWith("User: ", StringComparison.Ordinal))
                    lines.Add("You: " + line["User: ".Length..]);
                else if (line.StartsWith("Voice assistant: ", StringComparison.Ordinal))
                    lines.Add("Voice: " + line["Voice assistant: ".Length..]);
                else
                    lines.Add(line);
            }
            return (title, string.Join("\n\n", lines));
        }

        /// <summary>
        /// The message a finished voice chat leaves behind. Null when there is
        /// nothing for the model to remember (no words, only the stop
        /// phrase).
        /// </summary>
        public static string? FormatMessage(IReadOnlyList<VoiceTurn> turns, TimeSpan duration)
        {
            // Only the user's words decide whether a message is written at all. A chat where only
            // the assistant spoke, or where the user said only what TalkStopWord.IsStopPhrase
            // accepts, yields null.
            var settled = Settle(turns);
            var said = string.Join(" ", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(settled, t => t.IsUser),
                t => t.Text));
            if (said.Length == 0 || TalkStopWord.IsStopPhrase(said)) return null;
            var lines = new List<string>();
            foreach (var t in settled)
                lines.Add((t.IsUser ? "User" : "Voice assistant") + ": " + t.Text);
            // size counts each line plus its joining newline. Example with MaxChars at 24,000 and
            // three 10,000-character lines: a size of 30,003 drops the first line to reach 20,002,
            // and cut is set so CutNote is written.
            var cut = false;
            var size = 0;
            foreach (var line in lines) size += line.Length + 1;
            // The loop never removes the last line, so at least one turn survives however long it
            // is. A single overlong line is shortened just below.
            while (lines.Count > 1 && size > MaxChars)
            {
                size -= lines[0].Length + 1;
                lines.RemoveAt(0);
                cut = true;
            }
            // A turn longer than the cap on its own keeps only its tail.
            if (lines.Count == 1 && lines[0].Length > MaxChars)
            {
                // Example: a single 30,000-character line keeps its side label and the tail of its
                // text, 24,000 characters in all.
                var label = lines[0][..(lines[0].IndexOf(": ", StringComparison.Ordinal) + 2)];
                lines[0] = label + lines[0][(lines[0].Length - MaxChars + label.Length)..];
                cut = true;
            }
            // Layout: the head, BotNote, an empty line, CutNote when lines were dropped or
            // shortened, then one line per turn, all joined by \n. ParseCard depends on the head
            // line and the note coming first.
            var head = MarkLead + " · " + FormatElapsed(duration) + "]";
            var card = new List<string>(lines.Count + 4) { head, BotNote, "" };
            if (cut) card.Add(CutNote);
            card.AddRange(lines);
            return string.Join("\n", card);
        }

        /// <summary>
        /// The transcript <see cref="ParseCard"/> read out of
        /// <paramref name="message"/> as spoken turns. Empty when the body
        /// carries no parseable transcript or nothing in it is a turn.
        /// </summary>
        public static IReadOnlyList<VoiceTurn> SpokenTurns(string? message)
        {
            var card = ParseCard(message);
            // A non-record, or a record with no text after the note, gives an empty array.
            if (card == null || string.IsNullOrWhiteSpace(card.Value.Transcript)) return Array.Empty<VoiceTurn>();
            var turns = new List<VoiceTurn>();
            foreach (var raw in card.Value.Transcript.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                // Both the display labels from ParseCard and the stored labels are accepted.
                // CutNote and any other unlabelled line are skipped, and Settle merges consecutive
                // lines from the same side.
                if (line.Length == 0 || string.Equals(line, CutNote, StringComparison.Ordinal)) continue;
                if (line.StartsWith("You: ", StringComparison.Ordinal))
                    turns.Add(new VoiceTurn(true, line["You: ".Length..]));
                else if (line.StartsWith("Voice: ", StringComparison.Ordinal))
                    turns.Add(new VoiceTurn(false, line["Voice: ".Length..]));
                else if (line.StartsWith("User: ", StringComparison.Ordinal))
                    turns.Add(new VoiceTurn(true, line["User: ".Length..]));
                else if (line.StartsWith("Voice assistant: ", StringComparison.Ordinal))
                    turns.Add(new VoiceTurn(false, line["Voice assistant: ".Length..]));
            }
            return Settle(turns);
        }

        /// <summary>
        /// The transcript of a record, labelled as coming from an earlier
        /// voice chat. Null when <paramref name="message"/> is not a record.
        /// </summary>
        public static string? SeedSummary(string? message)
        {
            var card = ParseCard(message);
            if (card == null) return null;
            // Unlike SpokenTurns, this keeps the display labels and any CutNote line exactly as
            // ParseCard produced them. An empty transcript still yields the prefix.
            return "(Said in an earlier voice chat) " + card.Value.Transcript;
        }

        /// <summary>Collapse whitespace; drop pure-whitespace input.</summary>
        private static string Collapse(string? text) =>
            (text == null || string.IsNullOrWhiteSpace(text)) ? "" : WhitespaceRuns.Replace(text.Trim(), " ");

        /// <summary>
        /// The note is stripped only when the text after the head opens with the note's opening
        /// words. Otherwise the text after the head is kept whole.
        /// </summary>
        private static string StripBotNote(string rest) =>
            rest.StartsWith("(From the app", StringComparison.Ordinal) ? StripPrefix(rest) : rest;

        // The note's line break may read \r\n or \n; whichever comes first
        // wins. A note with neither sheds everything through its last
        // closing parenthesis.
        private static string StripPrefix(string rest)
        {
            // Example: a note ending in ")\r\n" followed by "User: hi" leaves "User: hi". Because
            // the search takes the first closing parenthesis at a line end, a parenthesis at the
            // end of a later turn does not move the cut.
            var crlf = rest.IndexOf(")\r\n", StringComparison.Ordinal);
            var lf = rest.IndexOf(")\n", StringComparison.Ordinal);
            if (crlf >= 0 && (lf < 0 || crlf < lf)) return rest[(crlf + 3)..];
            if (lf >= 0) return rest[(lf + 2)..];
            var cut = rest.LastIndexOf(')');
            return cut < 0 ? rest : rest[(cut + 1)..];
        }

        // A record that never received a duration has no elapsed suffix —
        // both shapes read back into the card.
        private static readonly Regex HeadRegex = new Regex(
            "^\\[Voice chat transcript(?: · ([0-9:]{1,9}))?\\][ \\t]*(?:\\r?\\n|$)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Any run of whitespace, including tabs and line breaks, becomes one space in Collapse.
        /// </summary>
        private static readonly Regex WhitespaceRuns =
            new Regex(@"\s+", RegexOptions.CultureInvariant);
    }
}

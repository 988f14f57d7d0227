/*
 * Turns recorded bot-to-bot DM delivery notes in a chat into what actually happened. Resolve scans
 * qualifying user messages and pulls each process note through CronDeliveries.ProcessNote. If
 * IsDelivery accepts the note, Target finds the recipient, Sender maps it onto the roster, and
 * OutcomeOf reads the Output section. The message is then rewritten: an answer becomes a message
 * from the other bot, and everything else becomes a system line. IsInternalAck and SpeaksTo are
 * separate tests on a reply's opening words. Nothing is stored between calls apart from the
 * compiled regexes.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Bots;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Model;

namespace Taltedex.Core.Groups;

/// <summary>
/// What a bot-to-bot DM delivery tool call turned out to be, read off its tool block. Pure:
/// callers pass in the roster of local bots.
/// </summary>
public static class BotDMs
{
    /// <summary>The tool both bots use for DMs</summary>
    public const string Tool = "message_agent";

    /// <summary>The agent's literal "I woke to run a background process but have nothing to say" text — not an answer.</summary>
    public const string EmptyTurn = "Processing completed but no response was generated";

    /// <summary>Is this a <c>bot_mode_dm.py --run-delivery …</c> invocation?</summary>
    public static bool IsDelivery(string words) =>
        words.Contains("bot_mode_dm.py", StringComparison.Ordinal) &&
        words.Contains("--run-delivery", StringComparison.Ordinal);

    /// <summary>
    /// This captures the token after "peer dm", skipping an optional opening quote and stopping at
    /// whitespace or a quote, e.g. "peer dm 'team/scout' hi" gives team/scout.
    /// </summary>
    private static readonly Regex PeerTarget = new(@"\bpeer\s+dm\s+'?([^\s']+)", RegexOptions.Compiled);
    /// <summary>
    /// This matches only when "/taltedex -p &lt;profile&gt;" ends the command line; a closing quote
    /// and trailing spaces are allowed.
    /// </summary>
    private static readonly Regex ProfileFlag = new(@"/taltedex\s+-p\s+'?([^\s']+)'?\s*$", RegexOptions.Compiled);

    /// <summary>"Reply from &lt;name&gt; (&lt;profileOrId&gt;):\n…" — the recipient's answer.</summary>
    private static readonly Regex ReplyFrom = new(@"^Reply from [^\n]*:\n([\s\S]+)$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>"Delivery to … failed …: &lt;reason&gt;" — the delivery's own account.</summary>
    private static readonly Regex FailedLine = new(@"^Delivery to [^\n]* failed[^:\n]*: *([^\n]*)", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>A sentence boundary: .!? followed by space or end.</summary>
    private static readonly Regex SentenceEnd = new(@"[.!?](\s|$)", RegexOptions.Compiled);

    /// <summary>Markdown decoration stripped before the "is this opening directed at <i>you</i>" test, so <c>**@bot**,</c> and <c>*"hi @bot,"*</c> read as the bare opening.</summary>
    private static readonly Regex InlineMarkdown = new(@"[*_`]", RegexOptions.Compiled);

    /// <summary>
    /// Openings that say a reply is speaking about the owner rather than answering: a
    /// meta-commentary cue (<i>not/won't/am not writing to the owner</i>, <i>no user-facing
    /// reply</i>, <i>staying silent for the user</i>).
    /// </summary>
    private static readonly Regex[] InternalAckPatterns =
    {
        new(@"\b(not|won['’]?t|am not|i['’]?m not)\s+(writing|messaging|replying|responding|notifying|pinging)\s+(to\s+)?(the\s+)?(owner|user)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new(@"\bno\s+user[- ]facing\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        // "staying silent for the user" reads the same way
        new(@"\bstaying\s+silent\s+for\s+(the\s+)?(owner|user)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
    };

    /// <summary>Does the reply's opening (its first 200 characters past leading decoration) read as meta-commentary rather than an answer?</summary>
    public static bool IsInternalAck(string text)
    {
        int start = 0;
        // Go's strings.TrimLeft(text, " \t\n\r*_#>`"): leading decoration/markup bytes.
        while (start < text.Length && (char.IsWhiteSpace(text[start]) || "*_#>`".Contains(text[start]))) start++;
        // The opening is capped at 200 characters after the skipped prefix; shorter text is used
        // whole, and all-decoration text leaves an empty opening that matches nothing.
        string opening = text.Length - start > 200 ? text.Substring(start, 200) : text[start..];
        // A match on any one pattern, ignoring case, is enough.
        return InternalAckPatterns.Any(rx => rx.IsMatch(opening));
    }

    /// <summary>
    /// The local bot behind a delivery <c>--target</c> (a path like <c>owner/&lt;profile&gt;</c>, its last
    /// component the profile). Never null: an unknown target becomes a placeholder named by its
    /// last path component.
    /// </summary>
    public static ChatSender Sender(string target, IReadOnlyList<DeliveryMessages.Seat> roster)
    {
        // This takes the last non-empty path piece, e.g. "owner/scout/" gives "scout"; a target
        // made only of slashes falls back to the whole target.
        string last = target.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? target;
        string handle = last.Trim('@', ' ').ToLowerInvariant();
        // Match order is exact profile, then RosterRules.Handle of the profile, then trimmed
        // display name, then "taltedex" to the "default" profile; the first seat found wins among
        // duplicates.
        DeliveryMessages.Seat? seat = roster.FirstOrDefault(s => s.Profile.ToLowerInvariant() == handle)
            ?? roster.FirstOrDefault(s => RosterRules.Handle(s.Profile) == handle)
            ?? roster.FirstOrDefault(s => s.Name.Trim().ToLowerInvariant() == handle)
            ?? (handle == "taltedex" ? roster.FirstOrDefault(s => s.Profile == "default") : null);
        if (seat != null) return new("delivery:" + seat.Profile, seat.Name, seat.Head, seat.Profile, ChatSenderColors.Hex(seat.Head, seat.Profile));
        // For an unmatched target, the id carries "?" and the lowered handle, while the shown name
        // keeps the original casing of the last path piece; there is no head or colour, and the
        // profile is "default".
        return new("delivery:?" + handle, last, null, "default", null);
    }

    /// <summary>
    /// Rewrite every delivery's tool block into what it <i>was</i> — applied to a finished
    /// message list wherever one is opened or reloaded. Returns the list unchanged when nothing
    /// is a delivery.
    /// </summary>
    public static (IReadOnlyList<ChatMessage> Messages, bool Changed) Resolve(
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<DeliveryMessages.Seat> roster)
    {
        // The copy is made only at the first delivery, so a list with no deliveries comes back as
        // the same instance.
        List<ChatMessage>? resolved = null;
        for (int i = 0; i < messages.Count; i++)
        {
            ChatMessage m = messages[i];
            // Only a sender-less user message with one text part starting with "[IMPORTANT:"
            // qualifies. Rewritten messages get a Sender or the System role, so running Resolve
            // again skips them.
            if (m.Role != Role.User || m.Sender != null || m.Parts.Count != 1
                || m.Parts[0] is not TextPart { Text: var raw } || !raw.StartsWith("[IMPORTANT:", StringComparison.Ordinal))
                continue;
            string? note = CronDeliveries.ProcessNote(raw);
            if (note == null || !IsDelivery(note)) continue;
            resolved ??= messages.ToList();
            string? target = Target(note);
            // Without a target, who is null: a reply then falls back to Sender("taltedex", roster),
            // and the system lines drop the bot's name.
            ChatSender? who = target != null ? Sender(target, roster) : null;
            var outcome = OutcomeOf(note);
            // Each branch uses `with`, so every field of m it does not set is kept; a queued
            // delivery becomes a system message with empty text.
            resolved[i] = outcome.Kind switch
            {
                // The complete answer, as a message from the other bot.
                OutcomeKind.Replied => m with
                {
                    Sender = who ?? Sender("taltedex", roster),
                    ReplyToOurDM = true,
                    Parts = [new TextPart(outcome.Text ?? "")],
                },
                // Submitted and will be delivered: nothing to show.
                OutcomeKind.Delivered => m with { Role = Role.System, Parts = [new TextPart("")] },
                OutcomeKind.NoReply => m with { Role = Role.System, Parts = [new TextPart(who != null ? "No reply from " + who.Name + " yet" : "No reply yet")] },
                OutcomeKind.Failed => m with { Role = Role.System, Parts = [new TextPart(FormatFailed(who?.Name, outcome.Text))] },
                _ => m,
            };
        }
        // Changed is true whenever any delivery was found, even if its rewrite matches the
        // original.
        return (resolved ?? messages, resolved != null);
    }

    /// <summary>"Couldn’t reach &lt;bot&gt;: &lt;reason&gt;" — the call's honest subtitle.</summary>
    private static string FormatFailed(string? whoName, string? reason)
    {
        string who = whoName ?? "the other bot";
        // A null or blank reason gives just "Couldn’t reach <who>" with no colon.
        string r = (reason ?? "").Trim();
        if (r.Length == 0) return "Couldn’t reach " + who;
        // A reason over 200 characters is cut to 199, trimmed and ended with "…", so a
        // 250-character reason shows at most 200 characters.
        string shown = r.Length > 200 ? r[..199].TrimEnd() + "…" : r;
        return "Couldn’t reach " + who + ": " + shown;
    }

    /// <summary>
    /// Resolve leaves any value outside these four untouched through its default branch.
    /// </summary>
    public enum OutcomeKind
    {
        /// <summary>The recipient's answer — rendered as their (new) message, bubble and all.</summary>
        Replied,
        /// <summary>Acknowledged and will be delivered when ready — no window content.</summary>
        Delivered,
        /// <summary>The recipient hasn't replied yet.</summary>
        NoReply,
        /// <summary>The delivery failed.</summary>
        Failed,
    }

    /// <summary>The target of "peer dm &lt;target&gt; …" on the "Command:" line, else the "-p" profile flag, else null.</summary>
    public static string? Target(string words)
    {
        // Only the first line starting with "Command:" is read; without one there is no target.
        string? command = words.Split('\n').FirstOrDefault(l => l.StartsWith("Command:", StringComparison.Ordinal));
        if (command == null) return null;
        Match peer = PeerTarget.Match(command);
        // The "peer dm" form takes precedence over the "-p" flag.
        if (peer.Success && peer.Groups[1].Value.Length > 0) return peer.Groups[1].Value;
        Match profile = ProfileFlag.Match(command);
        return profile.Success && profile.Groups[1].Value.Length > 0 ? profile.Groups[1].Value : null;
    }

    /// <summary>
    /// The delivery <b>as it happened</b>, off the tool output: the JSON verdict of the
    /// <c>python -c</c> form, else the CLI form's prose.
    /// </summary>
    public static Outcome OutcomeOf(string words)
    {
        // A note with no "\nOutput:" section counts as a queued delivery.
        int marker = words.IndexOf("\nOutput:", StringComparison.Ordinal);
        if (marker < 0) return Outcome.Delivered;
        string body = words[(marker + "\nOutput:".Length)..];
        // The body stops at the first line beginning with "]", which closes the note.
        int end = body.IndexOf("\n]", StringComparison.Ordinal);
        if (end >= 0) body = body[..end];
        body = body.Trim();

        // The one-shot `python -c` form's verdict
        int open = body.IndexOf('{');
        // The JSON slice runs from the first '{' to the last '}'; if J.Parse does not give an
        // object, the prose checks below run instead.
        int close = body.LastIndexOf('}');
        if (open >= 0 && close > open && J.Parse(body[open..(close + 1)]) is JsonObject verdict)
        {
            // A non-empty reply wins over any error or reason in the same object.
            string? reply = J.Str(verdict, "reply")?.Trim();
            if (reply is { Length: > 0 })
                // The agent's empty-turn text and the silent tag are not answers.
                return reply.Contains(EmptyTurn, StringComparison.Ordinal) || Transcripts.TimelineNotes.IsSilentWords(reply)
                    ? Outcome.Delivered
                    : Outcome.Replied(reply);
            // An error counts only when it is non-empty.
            string? error = J.Str(verdict, "error");
            if (error is { Length: > 0 }) return Outcome.Failed(error);
            string? reason = J.Str(verdict, "reason");
            // A reason counts even when it is empty, giving a failure with no text, which
            // FormatFailed shows without a colon.
            if (reason != null) return Outcome.Failed(reason);
            // An object with no reply, error or reason counts as queued.
            return Outcome.Delivered;
        }

        // The CLI form reports as prose
        if (ReplyFrom.Match(body) is { Success: true } prose)
        {
            // Because of Multiline, ^ matches any line start, and the capture runs from after the
            // "Reply from …:" line to the end of the body. A reply of "(empty reply)" or only
            // whitespace falls through to the failure and no-reply checks.
            string reply = prose.Groups[1].Value.Trim();
            if (reply.Length > 0 && reply != "(empty reply)") return Outcome.Replied(reply);
        }
        // The reason is the rest of that line after the colon and any spaces.
        if (FailedLine.Match(body) is { Success: true } failed) return Outcome.Failed(failed.Groups[1].Value);
        // No-reply is recognised only when the body itself begins with this text.
        if (body.StartsWith("No reply from ", StringComparison.Ordinal)) return Outcome.NoReply;
        return Outcome.Delivered;
    }

    /// <summary>A verdict: what the tool call was, and (for <see cref="OutcomeKind.Replied"/>) what came back.</summary>
    public sealed record Outcome(OutcomeKind Kind, string? Text = null)
    {
        /// <summary>
        /// The two kinds without text share single instances; record equality compares by value in
        /// any case.
        /// </summary>
        public static readonly Outcome Delivered = new(OutcomeKind.Delivered);
        public static readonly Outcome NoReply = new(OutcomeKind.NoReply);
        public static Outcome Replied(string reply) => new(OutcomeKind.Replied, reply);
        public static Outcome Failed(string reason) => new(OutcomeKind.Failed, reason);
    }

    /// <summary>
    /// Does the reply's <b>opening</b> (the first sentence of its first line, within 160
    /// characters, Markdown decoration stripped) speak <i>to</i> one of the named bots, in one of
    /// the directed-opening shapes (<i>&lt;name&gt;, …</i>, <i>@&lt;name&gt; …</i>,
    /// <i>…, &lt;name&gt;, …</i>, <i>thanks, &lt;name&gt; …</i>)?
    /// </summary>
    public static bool SpeaksTo(IEnumerable<string> names, string text)
    {
        // Go's strings.TrimLeft(text, " \t\n\r*_#>`"): leading decoration/markup bytes.
        int start = 0;
        while (start < text.Length && (char.IsWhiteSpace(text[start]) || "*_#>`".Contains(text[start]))) start++;
        // The opening is capped at 160 characters after the skipped prefix, then cut at the first
        // line break.
        string head = text.Length - start > 160 ? text.Substring(start, 160) : text[start..];
        int cut = head.IndexOfAny(new[] { '\r', '\n' });
        if (cut >= 0) head = head[..cut];
        // The cut stops at the first sentence end, e.g. "Thanks, scout. Next up" becomes "Thanks,
        // scout"; a period inside an abbreviation followed by a space cuts there too.
        Match end = SentenceEnd.Match(head);
        if (end.Success) head = head[..end.Index];
        // Inline markers are stripped only after cutting, so "Hey **scout**, can you" reads as
        // "Hey scout, can you".
        head = InlineMarkdown.Replace(head, "");
        var cues = new HashSet<string>(StringComparer.Ordinal);
        foreach (string n in names)
        {
            // Each name loses surrounding @ and spaces and is lowered; names of one character or
            // less are dropped, and the set removes duplicates.
            string t = n.Trim('@', ' ').ToLowerInvariant();
            if (t.Length > 1) cues.Add(t);
        }
        foreach (string cue in cues)
        {
            string c = Regex.Escape(cue);
            // The lookahead stops "scout" from matching "scouts" or "scout-2". The closer requires
            // a comma, colon, dash, hyphen followed by a space, or the end of the opening, after
            // optional spaces.
            string call = @"@?" + c + @"(?![\w-])",
                closer = call + @"\s*([,:—–]|-\s|$)";
            // The four shapes are: the name opening the text with a closer; "@name" opening it
            // with no closer needed ("@scout can you"); ", name" followed by a closer anywhere
            // ("Sure, scout, done"); and a greeting or acknowledgement word before the name
            // ("Thanks scout:").
            string[] shapes =
            {
                "^" + closer,
                "^@" + c + @"(?![\w-])",
                @",\s*" + closer,
                "^(hi|hey|hello|thanks|thank you|understood|got it|noted|ok|okay|confirmed|acknowledged|agreed|received|copy that|roger)[,\\s]+" + closer,
            };
            foreach (string shape in shapes)
                if (Regex.IsMatch(head, shape, RegexOptions.IgnoreCase)) return true;
        }
        // No name in any of the shapes means the opening is not directed at any of the given bots.
        return false;
    }
}

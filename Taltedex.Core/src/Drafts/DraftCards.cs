/*
 * Reads message-draft tool calls into Draft values, gives each a short hashed id, and builds the
 * card's heading, detail lines and status text. When the user answers, it writes a marked send or
 * skip message, which ParseAnswer, Answers and BubbleWords later read back by the same id.
 * SupersededRowIds and StaleRowIds scan the whole history. They count the user's typed turns with
 * IsNormalHumanTurn, and they key rows by RowId so that their results can be compared with each
 * other. Everything is static and holds no state except read-only tables and regexes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;

namespace Taltedex.Core.Drafts;

/// One small line of a card: who it is for, or where it goes.
public sealed record DraftField(string Label, string Value,
    bool Quoted = false, bool Person = false);

/// The marked-draft card protocol: reading draft tool calls, the card's
/// labels and states, and the answer messages.
public static class DraftCards
{
    public const string Tool = "draft_message";
    public const string CardsPath = "/drafts/cards";
    /// <summary>
    /// Every answer message starts with this text. ParseAnswer requires it, after optional leading
    /// whitespace, and IsNormalHumanTurn uses it so that answers are not counted as typed turns, so
    /// it must stay in step with MarkRegex.
    /// </summary>
    public const string MarkLead = "[IxdaZo draft ";

    public static bool IsDraftTool(string name) => name == Tool;

    /// Turn an outgoing-draft protocol marker into what the operator reads
    /// — the card's own answer words — and null for ordinary messages.
    /// The marker is what the model sees; the bubble is what the chat
    /// shows.
    public static string? RewriteMarkerBubble(string text) =>
        string.IsNullOrEmpty(text) ? null : BubbleWords(text);

    /// Whether a short single line only says that a draft is ready, which
    /// the card already says.
    public static bool IsReadyBoilerplate(string text)
    {
        // The steps below reject anything that is likely to carry real content, and only then try
        // the regex.
        if (string.IsNullOrEmpty(text))
            return false;
        string t = text.Trim();
        // A line over 140 characters after trimming says more than "ready", so it is kept.
        if (t.Length == 0 || t.Length > 140)
            return false;
        if (t.IndexOfAny(Newlines) >= 0)
            return false;
        // A link or a backtick means the line carries content, so it is kept.
        if (t.Contains("http://", StringComparison.OrdinalIgnoreCase)
            || t.Contains("https://", StringComparison.OrdinalIgnoreCase)
            || t.Contains('`'))
            return false;
        // Lowercasing is needed because the regex is case-sensitive and written in lowercase, and
        // runs of whitespace collapse to single spaces; "Your  new reply is READY!" becomes "your
        // new reply is ready!", which matches.
        string normalized = string.Join(" ", t.ToLowerInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        return ReadyBoilerplateRegex.IsMatch(normalized);
    }

    /// Whether draft cards are on but have not been shown yet.
    public static bool CardsUntold(System.Text.Json.Nodes.JsonObject status) =>
        status is not null
            && J.Bool(status, "draftCards") == true
            && J.Bool(status, "draftCardsShown") != true;

    /// Upper bound, in UTF-8 bytes, of the arguments text
    /// <see cref="WholeArgsText"/> returns.
    public const int MaxArgsBytes = 256_000;

    /// The whole arguments of a draft call as JSON text, or null for
    /// another tool, no arguments, or text over <see cref="MaxArgsBytes"/>.
    public static string? WholeArgsText(string name, JsonObject? args)
    {
        // An empty arguments object gives null, the same as having no arguments.
        if (name != Tool || args is null || args.Count == 0)
            return null;
        string text = args.ToJsonString();
        // The limit counts UTF-8 bytes rather than characters, so non-ASCII text reaches it
        // sooner.
        if (Encoding.UTF8.GetByteCount(text) > MaxArgsBytes)
            return null;
        return text;
    }

    /// A message-draft call as a value, or null for another tool, a failed
    /// call, or arguments that do not parse.
    public static Draft? Parse(ToolCall call)
    {
        // Failed calls never become cards, but calls in any other state can.
        if (call.Name != Tool || call.State == ToolState.Failed)
            return null;
        JsonObject? args = null;
        // ArgsJson is used first; ArgsText is read only when ArgsJson is blank or is not a JSON
        // object.
        if (!string.IsNullOrWhiteSpace(call.ArgsJson)
            && J.Parse(call.ArgsJson) is JsonObject full)
            args = full;
        else if (!string.IsNullOrWhiteSpace(call.ArgsText)
            && J.Parse(call.ArgsText) is JsonObject fromText)
            args = fromText;
        return args is null ? null : Parse(args);
    }

    /// A draft from the tool's arguments, or null without a body or an app.
    public static Draft? Parse(JsonObject args)
    {
        // Trimmed gives "" for a missing or non-string value, so a numeric body counts as no body.
        string body = Trimmed(J.Get(args, "body"));
        string app = Trimmed(J.Get(args, "app"));
        if (body.Length == 0 || app.Length == 0)
            return null;
        string to = Trimmed(J.Get(args, "to"));
        string subject = Trimmed(J.Get(args, "subject"));
        string cc = ParseRecipients(J.Get(args, "cc"));
        string bcc = ParseRecipients(J.Get(args, "bcc"));
        // The app label is split into its name and an account or route, as SplitApp shows.
        var (appName, account, via) = SplitApp(app);
        // An explicit "from" argument wins over any account parsed from the app label.
        string from = Trimmed(J.Get(args, "from"));
        // The id hashes the whole app label, not the split name, so changing only the route or
        // account text gives a new id.
        return new Draft(Id(app, to, subject, body), app, to, cc, bcc, subject,
            body, from.Length == 0 ? account : from, appName, via,
            ParseThread(J.Get(args, "thread")));
    }

    /// <summary>
    /// This includes the Unicode line and paragraph separators. The same set rejects multi-line
    /// boilerplate and splits recipient lists.
    /// </summary>
    static readonly char[] Newlines =
        ['\r', '\n', '\v', '\f', '\u0085', '\u2028', '\u2029'];

    /// <summary>
    /// The order of this array does not choose the break: the earliest position in the label wins,
    /// and at a tie the break listed first is kept.
    /// </summary>
    static readonly string[] AppBreaks =
        [" — ", " – ", " - ", " (", ", ", ": ", " from ", " via "];

    /// Splits an app label at its first break into the app's name and the
    /// facts after it. Facts led by "from" name the sending account; any
    /// other facts name the route. Without a break the label is the name.
    public static (string App, string From, string Via) SplitApp(string app)
    {
        int split = -1, len = 0;
        foreach (string b in AppBreaks)
        {
            int i = app.IndexOf(b, StringComparison.OrdinalIgnoreCase);
            // A break at position 0 is ignored, so a label that starts with a break is not split
            // there.
            if (i > 0 && (split < 0 || i < split))
            {
                split = i;
                len = b.Length;
            }
        }
        if (split <= 0)
            return (app, "", "");
        string label = app[..split].Trim();
        string sep = app.Substring(split, len).Trim().ToLowerInvariant();
        // Trimming ')' drops the closing bracket of the " (" form. For "Mail (from work account)",
        // the label is "Mail", sep is "(" and facts are "from work account".
        string facts = app[(split + len)..].Trim(' ', ')');
        bool fromIsSender = sep == "from";
        // A leading "from" or "via" inside the facts overrides the break word. The example above
        // becomes ("Mail", "work account", ""), while "Chat via bot" becomes ("Chat", "", "bot").
        foreach (string key in new[] { "from ", "via " })
            if (facts.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                fromIsSender = key == "from ";
                facts = facts[key.Length..].Trim();
                break;
            }
        // If either side is empty the split is dropped and the whole label is the name.
        if (label.Length == 0 || facts.Length == 0)
            return (app, "", "");
        return fromIsSender ? (label, facts, "") : (label, "", facts);
    }

    /// Recipients from a string or a JSON array of strings, one per line,
    /// joined with commas; any other value gives an empty string.
    public static string ParseRecipients(System.Text.Json.Nodes.JsonNode? value)
    {
        // Non-string array items are skipped, and any non-string, non-array value gives no pieces.
        List<string> pieces = [];
        if (value is System.Text.Json.Nodes.JsonArray array)
            foreach (var n in array)
            {
                if (n is System.Text.Json.Nodes.JsonValue v
                    && v.TryGetValue<string>(out string? t))
                pieces.Add(t);
            }
        else if (value is System.Text.Json.Nodes.JsonValue v
            && v.TryGetValue<string>(out string? many))
            pieces.Add(many);
        // Pieces are split only at line breaks, and commas inside a line stay. ["a;", "b\nc,"]
        // gives "a, b, c".
        List<string> names = [];
        foreach (string piece in pieces)
            foreach (string raw in piece.Split(Newlines, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim().Trim(',', ';').Trim();
                if (name.Length > 0)
                    names.Add(name);
            }
        return string.Join(", ", names);
    }

    /// The conversation under a draft, in the given order, keeping only the
    /// last <see cref="MaxThread"/> messages.
    public static IReadOnlyList<DraftThreadMessage> ParseThread(
        System.Text.Json.Nodes.JsonNode? value)
    {
        // Returns the first non-empty value among several alias keys, so sources that use
        // different field names all work.
        static string First(System.Text.Json.Nodes.JsonObject o, params string[] keys)
        {
            foreach (var k in keys)
            {
                string t = Trimmed(J.Get(o, k));
                if (t.Length > 0)
                    return t;
            }
            return "";
        }
        if (value is not System.Text.Json.Nodes.JsonArray array)
            return [];
        List<DraftThreadMessage> thread = [];
        foreach (var n in array)
        {
            if (n is System.Text.Json.Nodes.JsonObject o)
            {
                // An object with no text under any alias is dropped. A plain string item becomes a
                // message with no sender and no time, and numbers give "" and are dropped.
                string text = First(o, "text", "body", "content", "message");
                if (text.Length > 0)
                    thread.Add(new DraftThreadMessage(
                        First(o, "from", "sender", "author", "name"),
                        First(o, "when", "time", "date", "sent"), text));
            }
            else
            {
                string t = Trimmed(n);
                if (t.Length > 0)
                    thread.Add(new DraftThreadMessage("", "", t));
            }
        }
        // Only the newest messages are kept; 45 messages give GetRange(15, 30).
        return thread.Count <= MaxThread
            ? thread : thread.GetRange(thread.Count - MaxThread, MaxThread);
    }

    /// Most messages kept from a draft's thread.
    public const int MaxThread = 30;

    /// A short id from the draft's app, recipient, subject and body: the
    /// same draft gives the same id, an edited draft a new one.
    public static string Id(string app, string to, string subject, string body)
    {
        string joined = string.Join("\n", app, to, subject, body);
        // The first 4 bytes of the SHA-256 hash make 8 lowercase hex digits, the exact form
        // MarkRegex accepts; changing the length would stop ParseAnswer from reading answers.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        return "d-" + Convert.ToHexString(hash.AsSpan(0, 4)).ToLowerInvariant();
    }

    public static string Name(Draft draft) =>
        string.IsNullOrEmpty(draft.AppName) ? draft.App : draft.AppName;

    /// The recipient with the app's name, or the app's name alone.
    public static string Place(Draft draft) =>
        string.IsNullOrEmpty(draft.To)
            ? Name(draft)
            : draft.To + " (" + Name(draft) + ")";

    /// The card's title: the app's name and "draft".
    public static string Heading(Draft draft) => Name(draft) + " draft";

    /// The control that opens the whole message or conversation.
    public static string ThreadTitle(Draft draft) =>
        draft.Thread.Count == 1
            ? "Show Whole Message"
            : "Show Conversation (" + draft.Thread.Count + ")";

    /// The card's detail lines, in order: recipients, sender, route,
    /// then the subject, which is quoted.
    public static IReadOnlyList<DraftField> Fields(Draft draft)
    {
        // Capacity 6 is the most fields this method can add.
        List<DraftField> fields = new(6);
        if (draft.To.Length > 0)
            fields.Add(new DraftField("To", draft.To, Person: true));
        if (draft.Cc.Length > 0)
            fields.Add(new DraftField("Cc", draft.Cc, Person: true));
        if (draft.Bcc.Length > 0)
            fields.Add(new DraftField("Bcc", draft.Bcc, Person: true));
        if (draft.From.Length > 0)
            fields.Add(new DraftField("From", draft.From));
        if (draft.Via.Length > 0)
            fields.Add(new DraftField("Via", draft.Via));
        if (draft.Subject.Length > 0)
            fields.Add(new DraftField("Subject", draft.Subject, Quoted: true));
        return fields;
    }

    /// A comma-separated list of names, each cut at
    /// <see cref="PeopleNameLength"/> characters; longer lists show
    /// <see cref="PeopleShown"/> names and "and N more".
    public const int PeopleShown = 12;
    public const int PeopleNameLength = 80;
    public static string ShownPeople(string value)
    {
        List<string> names = [.. value.Split(',')
            .Select(n => n.Trim())
            .Where(n => n.Length > 0)
            .Select(n => n.Length > PeopleNameLength ? n[..PeopleNameLength] + "…" : n)];
        // Up to 13 names are all shown, since "and 1 more" would save nothing; 14 names show 12
        // plus "and 2 more". A name over 80 characters is cut to 80 and gets an ellipsis.
        return names.Count <= PeopleShown + 1
            ? string.Join(", ", names)
            : string.Join(", ", names.Take(PeopleShown)) + ", and " + (names.Count - PeopleShown) + " more";
    }

    /// The status line, or null while the card still waits.
    public static string? StatusText(DraftState state, bool edited) => state switch
    {
        DraftState.Sent => edited ? "Approved to send, with your edits" : "Approved to send",
        DraftState.Skipped => "Not sent",
        DraftState.Superseded => "Revised below",
        DraftState.Stale => "Left unsent",
        _ => null,
    };

    /// The key under which drafts replace one another: the app and the
    /// recipient, or the app and the subject when there is no recipient.
    public static string TargetKey(Draft draft)
    {
        // Case and surrounding spaces are ignored, so "Mail" to " Ops" and "mail" to "ops" share a
        // key.
        string name = Name(draft).Trim().ToLowerInvariant();
        string to = draft.To.Trim().ToLowerInvariant();
        // The single bar marks the recipient form and the double bar the subject form, e.g.
        // "mail|ops" against "mail||lunch plans".
        if (to.Length > 0)
            return name + "|" + to;

        string subject = draft.Subject.Trim().ToLowerInvariant();
        return name + "||" + subject;
    }

    /// <summary>
    /// Both history scans build row ids this way, so their sets can be compared with each other.
    /// </summary>
    public static string RowId(string messageId, string callId) =>
        messageId + "|draft" + callId;

    /// A turn the user typed: a User-role message without a sender whose
    /// text is not one of the app's marked messages.
    public static bool IsNormalHumanTurn(ChatMessage message)
    {
        // Messages with a Sender are not counted as the user's typed turns.
        if (message.Role != Role.User || message.Sender != null)
            return false;
        // The text parts are joined and trimmed, so whitespace before a mark still counts as a
        // marked message.
        string text = string.Join("\n", message.Parts
            .OfType<TextPart>().Select(p => p.Text)).Trim();
        // Answers to other card kinds are excluded too, so clicking a card never counts as a new
        // turn.
        return !text.StartsWith(MarkLead, StringComparison.Ordinal)
            && !text.StartsWith("[IxdaZo ask ", StringComparison.Ordinal)
            && !text.StartsWith("[IxdaZo question ", StringComparison.Ordinal)
            && !text.StartsWith("[IxdaZo order ", StringComparison.Ordinal)
            && !text.StartsWith("[IxdaZo travel ", StringComparison.Ordinal);
    }

    /// Draft rows replaced by a later draft for the same target, or by a
    /// later draft in the same app drawn after more user turns.
    public static IReadOnlySet<string> SupersededRowIds(
        IReadOnlyList<ChatMessage> messages)
    {
        Dictionary<string, string> lastByTarget = new(StringComparer.Ordinal);
        List<(string Target, string Name, int MessageIndex, string RowId)> answerable = [];
        // turnsSoFar[i] is the number of typed turns before message i, because it is set before
        // the message itself is counted.
        int[] turnsSoFar = new int[messages.Count];
        int turnCount = 0;

        for (int i = 0; i < messages.Count; i++)
        {
            turnsSoFar[i] = turnCount;
            ChatMessage message = messages[i];
            if (IsNormalHumanTurn(message))
                turnCount++;
            if (message.Role != Role.Assistant)
                continue;

            foreach (ToolCall call in message.Tools)
            {
                if (call.Name != Tool)
                    continue;
                Draft? draft = Parse(call);
                if (draft is null)
                    continue;
                string target = TargetKey(draft);
                string targetName = Name(draft).Trim().ToLowerInvariant();
                string rowId = RowId(message.Id, call.Id);
                // Later drafts overwrite earlier ones, so after the loop each target maps to its
                // newest row.
                lastByTarget[target] = rowId;
                answerable.Add((target, targetName, i, rowId));
            }
        }

        HashSet<string> superseded = new(StringComparer.Ordinal);
        // With at most one draft, nothing can replace anything.
        if (answerable.Count <= 1)
            return superseded;

        // Despite its name, this is keyed by app name. It holds the highest turn count at which
        // that app drew any draft.
        Dictionary<string, int> lastAskByTarget = new(StringComparer.Ordinal);
        foreach (var item in answerable)
        {
            if (item.Name.Length == 0)
                continue;
            lastAskByTarget[item.Name] = lastAskByTarget.TryGetValue(item.Name, out int prior)
                ? Math.Max(prior, turnsSoFar[item.MessageIndex])
                : turnsSoFar[item.MessageIndex];
        }

        foreach (var item in answerable)
        {
            // Any row that is not the newest for its target is replaced.
            if (lastByTarget[item.Target] != item.RowId)
            {
                superseded.Add(item.RowId);
                continue;
            }
            // Even the newest row for a target is replaced if the same app drew a draft after more
            // user turns. A Mail draft to A at turn 1 and a Mail draft to B at turn 2 leave the
            // draft to A superseded. Drafts from the same message share a turn count, so they
            // survive together.
            if (item.Name.Length > 0
                && lastAskByTarget.TryGetValue(item.Name, out int askSeen)
                && askSeen > turnsSoFar[item.MessageIndex])
                superseded.Add(item.RowId);
        }

        return superseded;
    }

    /// Draft rows with at least two user turns after them.
    public static IReadOnlySet<string> StaleRowIds(
        IReadOnlyList<ChatMessage> messages)
    {
        int humanCount = 0;
        foreach (ChatMessage message in messages)
            if (IsNormalHumanTurn(message))
                humanCount++;

        HashSet<string> stale = new(StringComparer.Ordinal);
        // With fewer than two typed turns, no draft can have two after it.
        if (humanCount < 2)
            return stale;

        int humanSeen = 0;
        foreach (ChatMessage message in messages)
        {
            if (IsNormalHumanTurn(message))
            {
                humanSeen++;
                continue;
            }
            if (message.Role != Role.Assistant)
                continue;
            // humanCount - humanSeen is the number of turns still ahead. Once that is below two,
            // no later draft can qualify, so the loop stops. For H1 A1 H2 A2 H3, only A1's drafts
            // are stale.
            if (humanCount - humanSeen < 2)
                break;

            foreach (ToolCall call in message.Tools)
            {
                if (call.Name == Tool && Parse(call) is not null)
                    stale.Add(RowId(message.Id, call.Id));
            }
        }
        return stale;
    }

    /// Whether the nearest earlier non-system message is an assistant
    /// message that drew the draft with this id.
    public static bool IsAdjacentAnswerEcho(
        IReadOnlyList<ChatMessage> messages, int index, string draftId)
    {
        if (index <= 0 || index >= messages.Count)
            return false;
        // System messages are skipped, and the first other message decides: a user message gives
        // false at once.
        for (int i = index - 1; i >= 0; i--)
        {
            ChatMessage m = messages[i];
            if (m.Role == Role.System)
                continue;
            if (m.Role != Role.Assistant)
                return false;
            // The draft is parsed again so that its id can be compared with the answered one.
            return m.Tools.Any(c =>
                c.Name == Tool && Parse(c)?.Id == draftId);
        }
        return false;
    }

    /// The message that approves a draft with the given body.
    public static string SendMessage(Draft draft, string body) =>
        SendMessage(draft, body, null, null, null, null);

    /// The approval message with recipients and subject the user may have
    /// changed; a null value keeps the draft's own.
    public static string SendMessage(
        Draft draft, string body, string? to, string? cc, string? bcc,
        string? subject)
    {
        string text = body.Trim();
        // A null value keeps the draft's own field; a given value, even an empty one, replaces it.
        string exactTo = to is null ? draft.To : to.Trim();
        string exactCc = cc is null ? draft.Cc : NormalizeRecipients(cc);
        string exactBcc = bcc is null ? draft.Bcc : NormalizeRecipients(bcc);
        string exactSubject = subject is null ? draft.Subject : subject.Trim();
        Draft sentDraft = draft with
        {
            To = exactTo,
            Cc = exactCc,
            Bcc = exactBcc,
            Subject = exactSubject,
        };
        // Parse already trimmed the draft's body, so a change in whitespace alone is not an edit.
        // Cc and Bcc use the same ", " join that ParseRecipients uses, so an unchanged list
        // compares equal.
        bool edited = text != draft.Body || exactTo != draft.To || exactCc != draft.Cc
            || exactBcc != draft.Bcc || exactSubject != draft.Subject;
        // The first line is the mark that ParseAnswer reads. The second line tells the model where
        // to send; for instance, a draft to "ops" on Mail via "bot" reads "Send this to ops (Mail)
        // (bot) exactly as written:".
        List<string> lines =
        [
            MarkLead + draft.Id + ": send]",
            (edited ? EditedLead : "")
            + (sentDraft.To.Length == 0
                ? "Send this on " + Name(sentDraft)
                : "Send this to " + Place(sentDraft))
            + (sentDraft.From.Length == 0
                ? ""
                : " from " + sentDraft.From)
            + (sentDraft.Via.Length == 0
                ? ""
                : " (" + sentDraft.Via + ")")
            + Written,
        ];
        if (sentDraft.Cc.Length > 0)
            lines.Add("Cc: " + sentDraft.Cc);
        if (sentDraft.Bcc.Length > 0)
            lines.Add("Bcc: " + sentDraft.Bcc);
        if (sentDraft.Subject.Length > 0)
            lines.Add("Subject: " + sentDraft.Subject);
        // The blank line separates the header from the body, and ParseAnswer takes the body from
        // the first "\n\n".
        return string.Join("\n", lines) + "\n\n" + text;
    }

    const string Written = " exactly as written:";
    /// <summary>
    /// BubbleWords looks for this exact text right after the mark line, so rewording it means
    /// changing both places.
    /// </summary>
    const string EditedLead = "I edited it. ";

    /// Normalize a pasted list into comma-separated form. Newlines split
    /// the recipients, stray commas and semicolons at their ends are
    /// trimmed, and empties drop.
    static string NormalizeRecipients(string raw)
    {
        // These are the same per-line rules as in ParseRecipients, so the result can be compared
        // with the draft's own list.
        IEnumerable<string> parts = raw.Split(Newlines, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim().Trim(',', ';').Trim())
            .Where(part => part.Length > 0);
        return string.Join(", ", parts);
    }

    /// The message that declines a draft.
    public static string SkipMessage(Draft draft) =>
        MarkLead + draft.Id + ": skip]\nDon't send this draft.";

    /// The draft id and answer in a marked message, or null for any other
    /// text. For a send, the text after the first blank line is the body;
    /// none, or only whitespace, gives a null body.
    public static (string DraftId, DraftAnswer Answer)? ParseAnswer(string? text)
    {
        // A cheap prefix check comes first, so ordinary messages never run the regex.
        if (string.IsNullOrEmpty(text)
            || !text.TrimStart().StartsWith(MarkLead, StringComparison.Ordinal))
            return null;
        Match m = MarkRegex.Match(text);
        if (!m.Success)
            return null;
        string draftId = m.Groups[1].Value;
        // For a skip, any text after the mark line is ignored.
        if (m.Groups[2].Value == "skip")
            return (draftId, new DraftAnswer.Skip());

        // The match starts at position 0 and covers any leading whitespace, so rest begins just
        // after the closing bracket.
        string rest = text[m.Length..];
        int split = rest.IndexOf("\n\n", StringComparison.Ordinal);
        // A send with no blank line means "send the card text as it is".
        if (split < 0)
            return (draftId, new DraftAnswer.Send(null));
        string edited = rest[(split + 2)..].Trim();
        return (draftId, new DraftAnswer.Send(edited.Length == 0 ? null : edited));
    }

    /// The card's own answer words for the user's bubble, or null when the
    /// message is not one of the card's answers. The protocol line is
    /// what the model reads; this sentence is what the bubble shows.
    public static string? BubbleWords(string text)
    {
        if (ParseAnswer(text) is not { } parsed)
            return null;
        return parsed.Answer switch
        {
            DraftAnswer.Skip => "Don’t send it",
            DraftAnswer.Send => text.Contains("]\nI edited it. ", StringComparison.Ordinal)
                ? "Send it with my edits"
                : "Send it",
            _ => null,
        };
    }

    /// The newest recorded answer per draft id, read from the user's
    /// messages and then from the still-queued texts, which are not in the
    /// history yet.
    public static IReadOnlyDictionary<string, DraftAnswer> Answers(
        IReadOnlyList<ChatMessage> messages, IEnumerable<string>? queued = null)
    {
        // Later messages overwrite earlier answers, so the newest answer for each id wins. Only
        // User-role messages are read.
        Dictionary<string, DraftAnswer> answers = new(StringComparer.Ordinal);
        foreach (var message in messages)
            if (message.Role == Role.User)
                foreach (var part in message.Parts.OfType<TextPart>())
                    if (ParseAnswer(part.Text) is var m && m is not null)
                    {
                        answers[m.Value.DraftId] = m.Value.Answer;
                    }
        // Queued texts are read after the history, so a queued answer overrides one that is
        // already recorded.
        if (queued is not null)
        {
            foreach (var text in queued)
                if (ParseAnswer(text) is var m && m is not null)
                    answers[m.Value.DraftId] = m.Value.Answer;
        }
        return answers;
    }

    /// <summary>
    /// Non-string values, including numbers and objects, count as empty.
    /// </summary>
    static string Trimmed(System.Text.Json.Nodes.JsonNode? value) =>
        value is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out string? s)
            ? s.Trim() : "";

    /// Matches only generic lines saying a draft is ready or nothing has
    /// been sent; a line with anything more in it is kept.
    static readonly Regex ReadyBoilerplateRegex = new(
        @"^(?:(?:your|the)\s+(?:(?:revised|updated|new|corrected)\s+)?(?:[a-z0-9][a-z0-9&/-]{0,18}(?:\s+[a-z0-9&/-]{1,12})?\s+)?(?:draft|text|message|email|reply|note)(?:\s+(?:for|to)\s+[^.!?\n]{1,60})?\s+is\s+ready(?:\s+(?:to|for)\s+(?:review|send|sending|your\s+(?:review|approval)))?[.!]?(?:\s+nothing(?:['’]s|\s+has)\s+been\s+sent(?:\s+yet)?[.!]?)?|nothing(?:['’]s|\s+has)\s+been\s+sent(?:\s+yet)?[.!]?)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 is the id, in the form that Id produces, and group 2 is the verb. The pattern is
    /// anchored to the start and allows leading whitespace.
    /// </summary>
    static readonly Regex MarkRegex = new(
        @"^\s*\[IxdaZo draft (d-[0-9a-f]{8}): (send|skip)\]",
        RegexOptions.CultureInvariant);
}

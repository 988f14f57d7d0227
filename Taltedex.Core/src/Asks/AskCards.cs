/*
 * Reads ask_to_act tool calls into AskCard records, builds the chat text that a choice, a
 * free-text answer or an approved reply sends back, and parses that text again to show bubble
 * words and answered status. Parse cleans the arguments by trimming them, folding them to one line
 * and capping them. Id hashes the question, sender, quote and choices, so the "a-xxxxxxxx" id
 * written into the marker by ChoiceMessage, OtherMessage and SendMessage matches the card when
 * ParseAnswer reads it back. Answers keeps the latest answer per id, while StaleRowIds and
 * IsAdjacentAnswerEcho decide which cards still render. Every member is static, and the only
 * shared state is the read-only regexes and constants, which must agree with the message formats.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Drafts;
using Taltedex.Core.Model;

namespace Taltedex.Core.Asks;

/// <summary>Ask-to-act cards. A card is an ask_to_act tool call that names a decision and one or
/// more actions: a draft reply, a preview file, a link to act in an app. Choosing an action sends
/// the matching choice message back as ordinary chat text.</summary>
public static class AskCards
{
    /// <summary>Tool name of the card.</summary>
    public const string Tool = "ask_to_act";

    /// <summary>Workspace path of the saved cards.</summary>
    public const string CardsPath = "/asks/cards";

    /// <summary>First words of a message that answers a card.</summary>
    public const string MarkLead = "[IxdaZo ask ";

    /// <summary>Stored tool arguments past this many UTF-8 bytes are not returned whole.</summary>
    public const int MaxArgsBytes = 64000;

    /// <summary>Most choice buttons the card shows.</summary>
    public const int MaxChoices = 3;

    /// <summary>
    /// Parse stops once four attachments are kept, and entries skipped for having no name do not
    /// count toward the four.
    /// </summary>
    public const int MaxAttachments = 4;
    /// <summary>
    /// A reply longer than this is not cut short: Parse replaces it with "", and Reply then treats
    /// that choice as having no reply.
    /// </summary>
    public const int MaxReply = 20_000;
    /// <summary>
    /// Besides CR and LF, these are the vertical tab, form feed and the Unicode next-line,
    /// line-separator and paragraph-separator characters. OneLine splits on them, and
    /// IsReadyBoilerplate rejects text that contains any of them.
    /// </summary>
    private static readonly char[] Newlines = { '\r', '\n', '\v', '\f', '\u0085', '\u2028', '\u2029' };

    /// <summary>The choices a card gets when it names fewer than two of its own.</summary>
    public static readonly IReadOnlyList<string> DefaultChoices = new[] { "Yes", "No" };

    /// <summary>
    /// Group 1 is "a-" followed by eight lowercase hex digits, the form Id produces. Group 2 is a
    /// choice number from 1 to 3 with an optional " send", or the word "other", and group 3 is set
    /// only when " send" is present. Leading whitespace is allowed, and numbers above 3 never
    /// match, which keeps the marker in step with MaxChoices.
    /// </summary>
    private static readonly Regex MarkRegex = new(
        @"^\s*\[IxdaZo ask (a-[0-9a-f]{8}): ([1-3]( send)?|other)\]",
        RegexOptions.CultureInvariant);
    private static readonly Regex SendLineRegex = new(@"^(?:I edited it\. )?(.*?) Send this (?:to|on) ",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matched against the whole lowercased, space-folded line. It accepts three families of line:
    /// "the/your … card is ready …", "waiting on you / for your …" and "let me know how/what you'd
    /// like …", each with optional end punctuation and either a straight or a curly apostrophe.
    /// </summary>
    private static readonly Regex ReadyBoilerplateRegex = new(
        @"^(?:(?:the|your)\s+(?:approval|decision|ask|action|confirmation)\s+card\s+is\s+ready(?:\s+(?:above|below|for\s+review|to\s+review))?[.!]?|waiting\s+(?:on\s+you|for\s+your\s+(?:approval|answer|reply|call|confirmation))[.!]?|let\s+me\s+know\s+(?:how\s+you(?:['’]d|\s+would)\s+like\s+to\s+proceed|what\s+you(?:['’]d|\s+would)\s+like\s+(?:me\s+)?to\s+do)[.!]?)$",
        RegexOptions.CultureInvariant);

    public static bool IsAskTool(string name) => name == Tool;

    /// <summary>The bubble's words for a reply that answers a card; null for anything else, so the
    /// plain user bubble stands.</summary>
    public static string? RewriteMarkerBubble(string text) =>
        string.IsNullOrEmpty(text) ? null : BubbleWords(text);

    /// <summary>True when a draft card's text is the approval-card announcement rather than words to
    /// approve — a short line saying a decision card is on its way or is waiting. Such a draft must
    /// not be left in the composer (it would be sent as a reply); the card, not the draft, carries
    /// the decision.</summary>
    public static bool IsReadyBoilerplate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var trimmed = text!.Trim();
        // A line over 90 characters after trimming is never treated as boilerplate.
        if (trimmed.Length == 0 || trimmed.Length > 90) return false;
        // Text with any line break is never boilerplate.
        if (trimmed.IndexOfAny(Newlines) >= 0) return false;
        // Text with a link or a backtick is never boilerplate either.
        if (trimmed.Contains("http://", StringComparison.OrdinalIgnoreCase)) return false;
        if (trimmed.Contains("https://", StringComparison.OrdinalIgnoreCase)) return false;
        if (trimmed.Contains('`')) return false;
        // Lowercases the text and collapses whitespace runs, because a null separator splits on
        // any whitespace; for example "Waiting   on YOU." becomes "waiting on you.", which
        // matches.
        var folded = string.Join(" ", trimmed.ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return ReadyBoilerplateRegex.IsMatch(folded);
    }

    /// <summary>True when the status says cards were declared (actCards) but none has been shown yet
    /// (actCardsShown).</summary>
    public static bool CardsUntold(JsonObject? status) =>
        status != null && (J.Bool(status, "actCards") == true) &&
        !(status != null && (J.Bool(status, "actCardsShown") == true));

    /// <summary>Whole tool arguments as JSON, when the call is a card and the text is under the cap.</summary>
    public static string? WholeArgsText(string name, JsonObject? args)
    {
        // Returns null for any other tool, and for null or empty arguments.
        if (name != Tool || args is not { Count: > 0 }) return null;
        var text = args.ToJsonString();
        // The cap counts UTF-8 bytes, not characters, so non-ASCII text reaches it sooner; text of
        // exactly 64000 bytes is still returned.
        return Encoding.UTF8.GetByteCount(text) <= MaxArgsBytes ? text : null;
    }

    /// <summary>One card from a call: its ArgsJson, or else its stored ArgsText. A call that failed is
    /// no card.</summary>
    public static AskCard? Parse(ToolCall call)
    {
        if (call.Name != Tool || call.State == ToolState.Failed) return null;
        JsonObject? args = null;
        // ArgsText is used only when ArgsJson is blank or does not parse to a JSON object.
        if (!string.IsNullOrWhiteSpace(call.ArgsJson) && J.Parse(call.ArgsJson) is JsonObject live) args = live;
        else if (!string.IsNullOrWhiteSpace(call.ArgsText) && J.Parse(call.ArgsText) is JsonObject restored) args = restored;
        return args is null ? null : Parse(args);
    }

    /// <summary>
    /// Returns null only when the question is blank; every other field falls back to "", an empty
    /// list or a default.
    /// </summary>
    public static AskCard? Parse(JsonObject o)
    {
        var question = Trimmed(J.Get(o, "question"));
        if (question.Length == 0) return null;
        var from = Trimmed(J.Get(o, "from"));
        var quote = Trimmed(J.Get(o, "quote"));
        // A call with fewer than two distinct choices gets "Yes" and "No".
        var choices = ParseChoices(J.Get(o, "choices"));
        var app = OneLine(J.Get(o, "app"), 40);

        var attachments = new List<AskAttachment>();
        // An object entry supplies a name and a note, and a string entry is a bare name. Any other
        // node gives "" through Trimmed and is skipped.
        if (J.Arr(o, "attachments") is { } list)
        {
            foreach (var entry in list)
            {
                if (entry is JsonObject attachment)
                {
                    var name = OneLine(J.Get(attachment, "name"), 80);
                    if (name.Length == 0) continue;
                    attachments.Add(new AskAttachment(name, OneLine(J.Get(attachment, "note"), 160)));
                }
                else
                {
                    var name = OneLine(entry, 80);
                    if (name.Length == 0) continue;
                    attachments.Add(new AskAttachment(name, ""));
                }
                // Checked after each entry, so the loop ends as soon as the fourth attachment is
                // added.
                if (attachments.Count >= MaxAttachments) break;
            }
        }

        AskLink? link = null;
        if (J.Obj(o, "link") is { } linkObject)
        {
            // The link is kept only for an absolute https URL with a host; otherwise the card has
            // no link, even when a title is given.
            var url = ParseHttps(Trimmed(J.Get(linkObject, "url")));
            if (url != null)
            {
                var title = OneLine(J.Get(linkObject, "title"), 60);
                link = new AskLink(title.Length == 0 ? DefaultLinkTitle(app) : title, url);
            }
        }

        IReadOnlyList<string> replies = Array.Empty<string>();
        AskReplyTo? replyTo = null;
        // Replies line up with choices by index, so the array must have exactly as many entries as
        // the final choice list. For example, five distinct choices are capped to three, so five
        // replies do not match and all of them are dropped.
        if (J.Arr(o, "replies") is { } replyItems && replyItems.Count == choices.Count)
        {
            // A non-string reply, or one over MaxReply, becomes "", meaning that choice has no
            // reply.
            var values = replyItems.Select(item =>
            {
                var value = Trimmed(item);
                return value.Length <= MaxReply ? value : "";
            }).ToList();
            // Reply data is read only when at least one reply is non-empty.
            if (values.Any(r => r.Length > 0))
            {
                var block = J.Obj(o, "reply_to");
                var to = OneLine(block != null ? J.Get(block, "to") : null, 300);
                var subject = OneLine(block != null ? J.Get(block, "subject") : null, 300);
                var fromAddress = OneLine(block != null ? J.Get(block, "from") : null, 300);
                var appName = OneLine(block != null ? J.Get(block, "app") : null, 40);
                if (appName.Length == 0) appName = app; // fallback to the card's own app
                // Without an app name, from reply_to or from the card, the replies are dropped and
                // ReplyTo stays null, so Reply returns null for every choice.
                if (appName.Length > 0)
                {
                    replies = [.. values];
                    replyTo = new AskReplyTo(appName, to, subject, fromAddress);
                }
            }
        }

        int? recommended = ParseRecommended(J.Get(o, "recommended"), choices);
        // The id hashes the trimmed raw "from" text, while the From field shown on the card is
        // folded and capped at 120 characters. "then" is only trimmed and keeps its line breaks.
        return new AskCard(Id(question, from, quote, choices), question, Trimmed(J.Get(o, "then")),
            choices, app, OneLine(J.Get(o, "from"), 120), OneLine(J.Get(o, "where"), 120), OneLine(J.Get(o, "when"), 60),
            quote, attachments, link, replies, replyTo, recommended, OneLine(J.Get(o, "why"), 200));
    }

    /// <summary>Which choice the card recommends: the `recommended` argument — an index, a choice
    /// text, or a bare true for the first — or, failing that, a choice ending in
    /// " (Recommended)". No such choice: no recommendation.</summary>
    private static int? ParseRecommended(JsonNode? value, IReadOnlyList<string> choices)
    {
        if (value is System.Text.Json.Nodes.JsonValue v)
        {
            // A number inside the choice range wins. An out-of-range number falls past the string
            // check to the marker scan below.
            if (v.TryGetValue(out int index) && index >= 0 && index < choices.Count)
                return index;
            // A bare true picks the first choice; false falls through.
            if (v.TryGetValue(out bool first) && first && choices.Count > 0)
                return 0;
            if (v.TryGetValue(out string? text) && !string.IsNullOrWhiteSpace(text))
            {
                // The comparison ignores case and the marker, so "accept" matches the choice
                // "Accept (Recommended)".
                var name = BareChoice(text.Trim());
                for (var i = 0; i < choices.Count; i++)
                    if (string.Equals(BareChoice(choices[i]), name, StringComparison.OrdinalIgnoreCase)) return i;
            }
        }
        // The fallback is case-sensitive and needs the space before the marker.
        for (var i = 0; i < choices.Count; i++)
            if (choices[i].EndsWith(" (Recommended)", StringComparison.Ordinal)) return i;
        return null;
    }

    /// <summary>A choice without its recommendation marker.</summary>
    public static string BareChoice(string choice) =>
        choice.EndsWith(RecommendedMarker, StringComparison.Ordinal)
            ? choice[..^RecommendedMarker.Length].Trim() : choice;

    /// <summary>
    /// BareChoice looks for the marker without the leading space and trims after removing it, so
    /// "Accept(Recommended)" also becomes "Accept".
    /// </summary>
    private const string RecommendedMarker = "(Recommended)";

    /// <summary>
    /// Blank items and exact duplicates, compared case-sensitively, are dropped before the cap. For
    /// example, ["Go", "Go", " "] leaves one distinct choice, so the card gets Yes/No; four
    /// distinct choices keep the first three.
    /// </summary>
    public static IReadOnlyList<string> ParseChoices(JsonNode? value)
    {
        var values = new List<string>();
        if (value is JsonArray array)
            foreach (var item in array)
            {
                var choice = Trimmed(item);
                if (choice.Length > 0 && !values.Contains(choice)) values.Add(choice);
            }
        return values.Count >= 2 ? values.Take(MaxChoices).ToList() : DefaultChoices;
    }

    /// <summary>The reply a choice carries, or null when the card offers none for it.</summary>
    public static string? Reply(AskCard ask, int index)
    {
        // Returns null when there is no ReplyTo, the index is out of range, or the stored reply is
        // "".
        if (ask.ReplyTo == null || index < 0 || index >= ask.Replies.Count) return null;
        var reply = ask.Replies[index];
        return reply.Length > 0 ? reply : null;
    }

    /// <summary>The card's link label without an explicit one.</summary>
    public static string DefaultLinkTitle(string? app) =>
        string.IsNullOrEmpty(app) ? "Open" : $"Open in {app}";

    /// <summary>The card's id: "a-" and the first four bytes of the SHA-256 of the trimmed question,
    /// sender, quote and choices, one per line.</summary>
    public static string Id(string question, string from, string quote, IReadOnlyList<string> choices)
    {
        // Any change to the trimmed question, sender, quote, or to the choices or their order,
        // gives a new id, so earlier answer markers no longer match the card.
        var lines = new List<string> { question.Trim(), from.Trim(), quote.Trim() };
        foreach (var choice in choices) lines.Add(choice.Trim());
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        // Four bytes give eight hex digits. Convert.ToHexString writes them in uppercase, so the
        // lowercasing is needed for MarkRegex's [0-9a-f] to match.
        return "a-" + Convert.ToHexString(digest.AsSpan(0, 4)).ToLowerInvariant();
    }

    /// <summary>Sender, place and time stamp under the question.</summary>
    public static string SourceDetail(AskCard ask) =>
        string.Join(" · ", new[] { ask.From, ask.Place, ask.When }.Where(s => s.Length > 0));

    /// <summary>The heading above a choice's reply field.</summary>
    public static string ReplyHeading(AskReplyTo to) =>
        to.To.Length == 0 ? $"Reply on {to.App}" : $"Reply to {to.To} · {to.App}";

    /// <summary>The spoken form of a reply field.</summary>
    public static string ReplySpoken(AskReplyTo to, string reply) =>
        (to.To.Length == 0 ? $"Reply on {to.App}" : $"Reply to {to.To} on {to.App}") + $": {reply}";

    /// <summary>The choice as a sentence: a period is added when it has no end punctuation.</summary>
    public static string Sentence(string choice) =>
        choice.Length != 0 && "!.?…".Contains(choice[choice.Length - 1]) ? choice : choice + ".";

    /// <summary>A line without its one trailing period; an ellipsis stays.</summary>
    public static string ChoiceWords(string line) =>
        line.EndsWith('.') && !line.EndsWith("..", StringComparison.Ordinal) ? line[..^1] : line;

    /// <summary>The card's row id: one per card per message (id + "|ask" + tool-call id).</summary>
    public static string RowId(string messageId, string callId) => messageId + "|ask" + callId;

    /// <summary>Row ids of cards that should not render as cards: every card declared before the most
    /// recent normal human turn or the most recent assistant message that carries a card.</summary>
    public static IReadOnlySet<string> StaleRowIds(IReadOnlyList<ChatMessage> messages)
    {
        // latest ends as the index of the last normal human turn or the last assistant message
        // with a parseable card, whichever comes later.
        int latest = -1;
        for (var index = 0; index < messages.Count; index++)
        {
            var message = messages[index];
            if (DraftCards.IsNormalHumanTurn(message)) latest = index;
            else if (message.Role == Role.Assistant && message.Tools.Any(c => c.Name == Tool && Parse(c) != null))
                latest = index;
        }
        var stale = new HashSet<string>(StringComparer.Ordinal);
        // When latest is 0 or -1 there is nothing earlier to mark, so the set is empty.
        if (latest <= 0) return stale;
        // Only messages before latest are checked, so cards in the latest message itself stay
        // live. For example, [assistant with card A, human turn, assistant with card B] gives
        // latest = 2, which makes A stale and leaves B live.
        for (var index = 0; index < latest; index++)
        {
            var message = messages[index];
            if (message.Role != Role.Assistant) continue;
            foreach (var call in message.Tools)
                if (call.Name == Tool && Parse(call) != null) stale.Add(RowId(message.Id, call.Id));
        }
        return stale;
    }

    /// <summary>True when the previous non-system message is an assistant message carrying this same
    /// card.</summary>
    public static bool IsAdjacentAnswerEcho(IReadOnlyList<ChatMessage> messages, int index, string askId)
    {
        if (index <= 0 || index >= messages.Count) return false;
        // Only the first non-system message before index decides the result; system messages
        // between the two are skipped.
        for (var j = index - 1; j >= 0; j--)
        {
            var message = messages[j];
            if (message.Role == Role.System) continue;
            return message.Role == Role.Assistant &&
                   message.Tools.Any(call => call.Name == Tool && Parse(call) is { } card && card.Id == askId);
        }
        return false;
    }

    /// <summary>The chat text a card choice sends back.</summary>
    public static string? ChoiceMessage(AskCard ask, int index)
    {
        // The marker's number is 1-based, so index 1 writes ": 2]". The result is three lines: the
        // marker, the choice as a sentence, and the question line with any "then" text appended.
        if (index < 0 || index >= ask.Choices.Count) return null;
        var carried = ask.Then.Length == 0 ? "" : $" Go on as you said: {ask.Then}";
        return string.Join("\n",
            $"{MarkLead}{ask.Id}: {index + 1}]",
            Sentence(ask.Choices[index]),
            $"(Your question was: \"{ask.Question}\"{carried})");
    }

    /// <summary>The chat text the card's free-text "something else" field sends.</summary>
    public static string OtherMessage(AskCard ask, string text) =>
        string.Join("\n",
            $"{MarkLead}{ask.Id}: other]",
            text.Trim(),
            $"(Your question was: \"{ask.Question}\")");

    /// <summary>The message that sends choice `index`'s reply: the marker with "send", the choice with
    /// where to send it (prefixed "I edited it. " when the reply was changed), the subject if any,
    /// then the reply itself. Null when the choice or its reply doesn't exist.</summary>
    public static string? SendMessage(AskCard ask, int index, string reply)
    {
        if (index < 0 || index >= ask.Choices.Count) return null;
        if (ask.ReplyTo is not { } to) return null;
        var approved = Reply(ask, index);
        if (approved == null) return null;
        var trimmed = reply.Trim();
        // The text is edited when the trimmed reply differs, in an ordinal comparison, from the
        // stored reply, which Parse already trimmed.
        var edited = trimmed != approved;
        var target = to.To.Length == 0 ? $"Send this on {to.App}" : $"Send this to {to.To} ({to.App})";
        var lines = new List<string>
        {
            $"{MarkLead}{ask.Id}: {index + 1} send]",
            (edited ? EditedLead : "") + Sentence(ask.Choices[index]) + " " + target +
                (to.From.Length == 0 ? "" : $" from {to.From}") + Written,
        };
        if (to.Subject.Length > 0) lines.Add($"Subject: {to.Subject}");
        // The blank line separates the header lines from the reply body, and ParseAnswer looks for
        // the first "\n\n" after the marker to take the body back out.
        return string.Join("\n", lines) + $"\n\n{trimmed}";
    }

    /// <summary>
    /// EditedLead must stay equal to the prefix that SendLineRegex skips and that BubbleWords
    /// checks for.
    /// </summary>
    private const string Written = " exactly as written:";
    private const string EditedLead = "I edited it. ";

    /// <summary>Reads a card answer back out of message text: the card id and a choice, a send or
    /// something else.</summary>
    public static (string AskId, AskAnswer Answer)? ParseAnswer(string? text)
    {
        // Cheap prefix check; text must start with MarkLead after leading whitespace before the
        // regex runs.
        if (string.IsNullOrEmpty(text) || !text!.TrimStart().StartsWith(MarkLead, StringComparison.Ordinal)) return null;
        var match = MarkRegex.Match(text);
        if (!match.Success) return null;
        var askId = match.Groups[1].Value;
        var which = match.Groups[2].Value;
        // The second line holds the choice sentence or the send line, depending on the answer
        // kind; free text runs from the marker up to the question line.
        var second = SecondLine(text);
        if (which == "other")
        {
            var body = text[match.Length..];
            var end = body.LastIndexOf("\n(Your question was: \"", StringComparison.Ordinal);
            return (askId, new AskAnswer.Other((end < 0 ? body : body[..end]).Trim()));
        }
        // Takes only the digit, so "2 send" gives 2.
        if (!int.TryParse(which[..1], out var number)) return null;
        if (!match.Groups[3].Success) return (askId, new AskAnswer.Choice(number, second));
        var edit = SendLineRegex.Match(second);
        var choiceWords = edit.Success ? edit.Groups[1].Value : "";
        // The reply body is everything after the first blank line that follows the marker,
        // trimmed. When there is no blank line, the sent text is "".
        var after = text[match.Length..];
        var break_ = after.IndexOf("\n\n", StringComparison.Ordinal);
        var sent = break_ < 0 ? "" : after[(break_ + 2)..].Trim();
        return (askId, new AskAnswer.Sent(number, choiceWords, sent));
    }

    /// <summary>The words a reply bubble shows for a card answer: the chosen choice, "Something else"
    /// or what was written, or for a send the choice and how it was sent. Null when the text isn't a
    /// card's answer.</summary>
    public static string? BubbleWords(string text) =>
        ParseAnswer(text) is not ({ } _, var answer) ? null
        : answer switch
        {
            AskAnswer.Choice c => (ChoiceWords(c.Words) is var words && words.Length > 0 ? words : $"Choice {c.Number}"),
            AskAnswer.Other o => o.Words.Length == 0 ? "Something else" : o.Words,
            AskAnswer.Sent s => (ChoiceWords(s.ChoiceWords) is var entry && entry.Length > 0 ? entry : $"Choice {s.Number}")
                                + (text.Contains("]\nI edited it. ", StringComparison.Ordinal)
                                    ? " · Send it with my edits" : " · Send the reply"),
            _ => null,
        };

    /// <summary>Every card's answer, by id, from the user messages and then the queued texts. Later
    /// entries win.</summary>
    public static IReadOnlyDictionary<string, AskAnswer> Answers(
        IReadOnlyList<ChatMessage> messages, IEnumerable<string>? queued = null)
    {
        var answers = new Dictionary<string, AskAnswer>(StringComparer.Ordinal);
        // Messages are read in order, so a later answer to the same card replaces an earlier one.
        foreach (var message in messages)
            if (message.Role == Role.User)
                foreach (var text in message.Parts.OfType<TextPart>())
                    if (ParseAnswer(text.Text) is (var id, var answer)) answers[id] = answer;
        // Queued texts are read last, so a queued answer overrides a sent answer with the same id.
        if (queued != null)
            foreach (var text in queued)
                if (ParseAnswer(text) is (var id, var answer)) answers[id] = answer;
        return answers;
    }

    /// <summary>The card's answered subtitle ("You answered: {choice}"); a choice number the card
    /// doesn't have falls back to the answer's own words, and a send is suffixed "· Reply approved".</summary>
    public static string StatusText(AskCard ask, AskAnswer answer) =>
        answer switch
        {
            AskAnswer.Choice c =>
                "You answered: " + (c.Number >= 1 && c.Number <= ask.Choices.Count ? ask.Choices[c.Number - 1] : ChoiceWords(c.Words)),
            AskAnswer.Other o => "You answered: " + (o.Words.Length == 0 ? "something else" : o.Words),
            AskAnswer.Sent s =>
                "You answered: " + (s.Number >= 1 && s.Number <= ask.Choices.Count ? ask.Choices[s.Number - 1] : ChoiceWords(s.ChoiceWords)) + " · Reply approved",
            _ => "You answered",
        };

    private static string SecondLine(string text)
    {
        // Trimming first means whitespace before the marker does not shift the lines. Splitting on
        // '\n' leaves any '\r', which the per-line Trim then removes.
        var lines = text.Trim().Split('\n');
        return lines.Length > 1 ? lines[1].Trim() : "";
    }

    /// <summary>
    /// Null and any non-string JSON value, such as a number, bool, object or array, give "".
    /// </summary>
    private static string Trimmed(JsonNode? value) =>
        value is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : "";

    /// <summary>Trim, fold every Unicode line break into one space, cap with an ellipsis.</summary>
    private static string OneLine(JsonNode? value, int max)
    {
        var raw = Trimmed(value);
        if (raw.Length == 0) return "";
        // Splits only on line breaks, trims each piece and joins the pieces with one space, so "a
        // \n b" becomes "a b".
        var folded = string.Join(" ", raw.Split(Newlines, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()));
        // Over the cap, it keeps max - 1 characters, trims them and adds "…". For example, with
        // max 40 a 50-character line becomes its first 39 characters, trimmed, plus the ellipsis,
        // at most 40 in all.
        return folded.Length <= max ? folded : folded[..(max - 1)].Trim() + "…";
    }

    private static Uri? ParseHttps(string text)
    {
        // The scheme check ignores case, and the parsed URI must also have a non-empty host.
        if (!text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) ? uri : null;
    }
}

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.PhoneCalls;

/// <summary>One question AVA has paused to ask the owner by voice (the ask_owner tool).</summary>
/// <param name="ToolCallId">tool_call id — the answer key.</param>
/// <param name="Question">The question text from the call record.</param>
/// <param name="Choices">Tap-me options, capped at six.</param>
/// <param name="AskedAt">When the question was asked — for showing wait time.</param>
/// <param name="Answered">True once an answer for this tool_call id is known.</param>
/// <param name="AnswerText">Cleaned answer text.</param>
public sealed record PhoneQuestion(
    string ToolCallId,
    string Question,
    IReadOnlyList<string> Choices,
    DateTimeOffset? AskedAt = null,
    bool Answered = false,
    string? AnswerText = null);

/// <summary>A settled question-and-answer pair.</summary>
public sealed record PhoneQA(string Question, string Answer)
{
    public JsonObject ToJson() => new() { ["question"] = Question, ["answer"] = Answer };

    public static PhoneQA? FromJson(JsonNode? node)
    {
        // Returns null for a non-object or when either field is missing.
        if (node is not JsonObject) return null;
        var q = J.Text(node, "question");
        var a = J.Text(node, "answer");
        return q is not null && a is not null ? new PhoneQA(q, a) : null;
    }
}

/// <summary>What the conversation transcript needs from one read of a live Telnyx call.</summary>
public sealed record PhoneTranscriptSnapshot(
    IReadOnlyList<PhoneTranscriptLine> Lines,
    PhoneQuestion? PendingQuestion,
    IReadOnlyList<PhoneQA> QAs);

/// <summary>
/// Builds the on-call transcript from the call's conversation log — the very messages the
/// model is thinking from, so you see what AVA sees: the conversation, each question she
/// asks via ask_owner, and your answers.
/// </summary>
public static partial class PhoneTranscript
{
    [GeneratedRegex(@"</?emotion\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex EmotionTagRegex();

    [GeneratedRegex(@"\[long silence\]", RegexOptions.IgnoreCase)]
    private static partial Regex SilenceMarkerRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex MultiSpaceRegex();

    /// <summary>
    /// Strips the text-to-speech markup out of a spoken line before display:
    /// <c>&lt;emotion value="…"/&gt;</c> tags and <c>[long silence]</c> cues are removed and
    /// runs of whitespace collapsed. Idempotent, and applied to every line.
    /// </summary>
    public static string CleanText(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Tags are replaced with a space rather than removed, so "Hi<emotion value="x"/>there"
        // reads "Hi there" instead of fusing the words; the next step collapses the extra spaces.
        string kept = EmotionTagRegex().Replace(raw, " ");
        kept = SilenceMarkerRegex().Replace(kept, " ");
        return MultiSpaceRegex().Replace(kept, " ").Trim();
    }

    /// <summary>
    /// The full transcript: the call's conversation (system/user/assistant), each ask_owner
    /// exchange, plus any <paramref name="pendingOwnerLines"/> — your taps on the call, marked
    /// Pending until they appear in the conversation.
    /// </summary>
    /// <param name="localAnswers">
    /// Answers settled on-device, keyed by tool_call id. The call's own <c>role:"tool"</c>
    /// rows take precedence over them.
    /// </param>
    public static PhoneTranscriptSnapshot Read(
        IReadOnlyList<TelnyxMessage> messages,
        IReadOnlyList<PhoneTranscriptLine>? pendingOwnerLines = null,
        IReadOnlyDictionary<string, string>? localAnswers = null)
    {
        var lines = new List<PhoneTranscriptLine>();
        var answers = new Dictionary<string, string>(StringComparer.Ordinal);

        // Local answers first — overwritten by the call's own tool rows.
        if (localAnswers is not null)
            foreach (var (id, answer) in localAnswers)
                answers[id] = answer;

        // Pass 1: every tool answer's text, so an asking row can find its own result.
        foreach (var message in messages)
        {
            if (!string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)) continue;
            // This pass must finish before pass 2, because a tool row comes after the row that
            // asked. An empty cleaned answer never overwrites a local one.
            if (string.IsNullOrEmpty(message.ToolCallId)) continue;
            var cleaned = CleanText(message.Text);
            if (cleaned.Length > 0) answers[message.ToolCallId] = cleaned;
        }

        // Pass 2: the conversation, in arrival order. Every ask_owner tool_call also becomes
        // a question, answered or not.
        var byId = new Dictionary<string, PhoneQuestion>(StringComparer.OrdinalIgnoreCase);
        var orderedIds = new List<string>();
        var spoken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var message in messages)
        {
            var role = message.Role.Trim().ToLowerInvariant();

            // Tool rows carry answers, not asks, so any tool calls on them are ignored.
            if (role != "tool" && message.ToolCalls is not null)
                foreach (var tc in message.ToolCalls)
                {
                    if (!string.Equals(tc.Name, "ask_owner", StringComparison.OrdinalIgnoreCase)) continue;
                    var question = ParseAskOwner(tc, message.CreatedAt, answers);
                    if (question is null) continue;

                    var key = question.Question.Trim();
                    // Questions are keyed by their trimmed text (case-insensitive), not by
                    // tool_call id, so asking the same text again keeps its first position in the
                    // order. An answered row replaces an unanswered one, and a later unanswered
                    // re-ask replaces even an answered one.
                    if (!byId.TryGetValue(key, out var prior)) { byId[key] = question; orderedIds.Add(key); }
                    else if (!prior.Answered && question.Answered) byId[key] = question; // answered by another row
                    else if (!question.Answered)                  byId[key] = question; // a re-asked question supersedes
                }

            // This comes after the ask_owner parsing, so a row with tool calls but no spoken text
            // still contributes its questions.
            var text = CleanText(message.Text);
            if (text.Length == 0) continue;

            switch (role)
            {
                case "tool":
                    break; // answer text, shown under its ask row
                case "system":
                    // Owner instructions are saved as system rows prefixed "Owner instruction:".
                    if (!text.StartsWith("Owner instruction:", StringComparison.OrdinalIgnoreCase)) break;
                    // The prefix check ignores case, but the length is the same either way, so
                    // this slice removes exactly the prefix.
                    var note = text["Owner instruction:".Length..].Trim();
                    if (note.Length == 0) break;
                    spoken.Add(note);
                    lines.Add(new PhoneTranscriptLine(message.Id, PhoneSpeaker.You, note, message.CreatedAt));
                    break;
                default:
                    var speaker = role switch
                    {
                        "user" => PhoneSpeaker.Them,      // the caller
                        "assistant" => PhoneSpeaker.Assistant,
                        _ => PhoneSpeaker.System,
                    };
                    lines.Add(new PhoneTranscriptLine(message.Id, speaker, text, message.CreatedAt));
                    break;
            }
        }

        // Taps not yet in the conversation — shown until it includes them.
        if (pendingOwnerLines is not null)
            foreach (var owner in pendingOwnerLines)
            {
                var text = CleanText(owner.Text);
                // Taps are cleaned before matching, so a tap stays hidden once an owner
                // instruction with the same text (case-insensitive) is in the conversation.
                if (text.Length > 0 && !spoken.Contains(text))
                    lines.Add(owner with { Text = text, Pending = true });
            }

        // This keeps the newest 300 lines. Pending taps were appended last, so they are the last
        // to be cut.
        if (lines.Count > 300) lines = lines.Skip(lines.Count - 300).ToList();

        // Dialogue: an answered question rides as a Q→A pair; an unanswered one becomes Pending.
        var qas = new List<PhoneQA>();
        PhoneQuestion? pending = null;
        // The last unanswered question in this order becomes the pending one. Earlier unanswered
        // questions appear neither as pending nor in the Q→A list.
        foreach (var id in orderedIds)
        {
            var question = byId[id];
            if (question.Answered && !string.IsNullOrWhiteSpace(question.AnswerText))
                qas.Add(new PhoneQA(question.Question, question.AnswerText));
            else
                pending = question; // latest-wins on re-ask
        }

        return new PhoneTranscriptSnapshot(lines, pending, qas);
    }

    private static PhoneQuestion? ParseAskOwner(TelnyxToolCall tc, DateTimeOffset? at, IReadOnlyDictionary<string, string> answers)
    {
        var args = J.Parse(tc.ArgumentsJson);
        var question = CleanText(J.Str(args, "question"));
        if (question.Length == 0) return null;
        var choices = J.Arr(args, "choices") ?? new JsonArray();
        // Non-string choices are dropped. Duplicates keep their first spelling, and the cap of six
        // applies after deduplication, so eight choices with two repeats give six.
        var options = choices.Select(J.AsString).OfType<string>().Select(CleanText)
            .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
        // A whitespace-only answer leaves the question unanswered.
        var answered = answers.TryGetValue(tc.Id, out var a) && !string.IsNullOrWhiteSpace(a);
        return new PhoneQuestion(tc.Id, question, options, at, answered, answered ? a : null);
    }
}

namespace Taltedex.Core.Questions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using Taltedex.Core.Model;

/// <summary>The restored (settled) clarify card's pure logic: backlog recovery, late-answer
/// send, the question-id mirror, and the restored display.</summary>
public static class SettledClarify
{
    public const string AnswerNowTitle = "Answer Now";

    /// <summary>Builds the restored card for a settled clarify call, or null when the call is not
    /// one or holds no rows. Late answers found before the message's own position are ignored.</summary>
    public static SettledClarifyCard? Card(ToolCall call, ChatMessage message, IReadOnlyList<ChatMessage> messages, IEnumerable<string>? queued = null, bool room = false)
    {
        // A call still running has no settled result to parse, so it gets no card.
        if (call.Name != "clarify" || call.State == ToolState.Running) { return null; }
        IReadOnlyList<ClarifyQA>? rows = ClarifySettled.Parse(call.ResultText);
        if (rows == null || rows.Count <= 0) { return null; }
        string key = ClarifyLate.Key(rows.Select(r => r.Question));
        var queue = ClarifyLate.Answers(messages, queued);
        queue.TryGetValue(key, out var found);
        // An Index of int.MaxValue skips the position check below, so such an answer is always
        // kept.
        if (found != null && found.Index != int.MaxValue)
        {
            int rendered = -1;
            // Newest-first search for this card's own message. If it is absent, rendered stays -1
            // and the found answer is kept.
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                if (messages[i].Id == message.Id) { rendered = i; break; }
            }
            // A late answer placed before this card's message is discarded, and the rows show as
            // recorded.
            if (rendered >= 0 && found.Index < rendered) { found = null; }
        }
        var (filled, late) = ClarifyLate.Filled(rows, found);
        bool unfinished = filled.Any(r => r.Answer.Trim().Length == 0);
        // With room set, the card never reports itself unfinished, even when some rows are blank.
        return new SettledClarifyCard(filled, key, message.Id, MultiSelect(call.ArgsJson), unfinished && !room, late);
    }

    /// <summary>
    /// `call.args_json` -> the questions flagged multi_select, keyed by flattened prompt text.
    /// Every shape that fails to parse quietly yields no keys.
    /// </summary>
    public static IReadOnlySet<string> MultiSelect(string? argsJson)
    {
        var keys = new HashSet<string>();
        // A cheap substring test skips the parse when no question can carry the flag.
        if (argsJson == null || !argsJson.Contains("multi_select", StringComparison.Ordinal)) { return keys; }
        JsonNode? value;
        try { value = JsonNode.Parse(argsJson); }
        catch (JsonException) { return keys; }
        if (value is not JsonObject o || o["questions"] is not JsonArray list) { return keys; }
        foreach (var question in list)
        {
            if (question is not JsonObject qq) { continue; }
            // Only a literal JSON true counts; "true" or 1 do not. A question without a string
            // prompt adds nothing.
            if (qq["multi_select"] is JsonValue flag && flag.GetValueKind() == JsonValueKind.True
                && qq["question"] is JsonValue pv && pv.TryGetValue<string>(out var prompt))
            {
                // Keys are flattened so lookups through ClarifyLate.Flat(row.Question) match.
                keys.Add(ClarifyLate.Flat(prompt!));
            }
        }
        return keys;
    }

    /// <summary>An answer that trims to empty counts as skipped.</summary>
    public static (string Title, bool Skipped) Header(SettledClarifyCard card)
    {
        var rows = card.Rows;
        // An empty card is never "skipped"; its title is "Your answers".
        bool skipped = rows.Count > 0 && rows.All(r => r.Answer.Trim().Length == 0);
        string title = skipped
            ? (rows.Count == 1 ? "Question skipped" : $"{rows.Count} questions skipped")
            : (rows.Count == 1 ? "Your answer" : "Your answers");
        // Answered-later wording overrides both the skipped and the answered titles.
        if (card.AnsweredLater)
        {
            title = rows.Count == 1 ? "Answered later" : "Your answers, some later";
        }
        return (title, skipped);
    }

    /// <summary>A recorded row in words: the trimmed answer, else (for an unanswered row) "No answer", otherwise "Skipped".</summary>
    public static string Words(ClarifyQA row)
    {
        string a = row.Answer.Trim();
        return a.Length > 0 ? a : (row.Unanswered ? "No answer" : "Skipped");
    }

    public static string Spoken(SettledClarifyCard card)
    {
        const string sep = ". ";
        var lines = new List<string> { Header(card).Title };
        lines.AddRange(card.Rows.Select(r => $"{r.Question}: {Words(r)}"));
        // Example: "Your answer. Color: Red".
        return string.Join(sep, lines);
    }

    public static string AnswerNowHint(SettledClarifyCard card) =>
        card.Rows.Count == 1 ? "Answers the question now, in the chat" : "Answers the questions now, in the chat";

    public static ClarifyPrompt? LaterPrompt(SettledClarifyCard card)
    {
        // Rows that trim to empty are open, whether they were skipped or never answered.
        var open = card.Rows.Where(r => r.Answer.Trim().Length == 0).ToList();
        if (open.Count == 0) { return null; }
        // "q{i}" is the index into the open rows, NOT into the card's rows.
        var questions = open.Select((row, i) =>
        {
            // Choices over 8000 characters are dropped. A row left with none becomes free text and
            // cannot be multi-select.
            var choices = (row.Choices ?? []).Where(c => c.Length <= 8000).ToList();
            return new ClarifyQuestion($"q{i}", row.Question, choices.Count == 0 ? null : choices, choices.Count > 0 && card.Multi.Contains(ClarifyLate.Flat(row.Question)));
        }).ToList();
        // There are no locked answers, so InitialDraft replays nothing for a late prompt.
        return new ClarifyPrompt("late|" + card.Key, questions, new Dictionary<string, string>(), false);
    }

    public static bool HasAnswers(ClarifyDraft draft) =>
        draft.Stages.Values.Any(s => s.Choices.Count > 0 || s.Draft.Trim().Length > 0);

    public static (SettledClarifyCard Card, ClarifyPrompt Prompt) Kept(ClarifyPrompt gone)
    {
        var qs = gone.Questions;
        string key = ClarifyLate.Key(qs.Select(q => q.Question));
        // Every row starts blank and Unanswered, so Words shows "No answer" for each.
        var rows = qs.Select(q => new ClarifyQA(q.Question, "", true, q.Choices)).ToList();
        var multi = qs.Where(q => q.MultiSelect).Select(q => ClarifyLate.Flat(q.Question)).ToHashSet();
        // The empty MessageId makes LateSend fall back to Find by key.
        var card = new SettledClarifyCard(rows, key, "", multi, true, false);
        var prompt = new ClarifyPrompt("late|" + key, qs, new Dictionary<string, string>(), false);
        return (card, prompt);
    }

    /// <summary>
    /// Newest-first search for a stored prompt matching `key`. The pair is (the matching turn's
    /// id, whether any of its rows is still unanswered).
    /// </summary>
    public static (string MessageId, bool Unanswered)? Find(IReadOnlyList<ChatMessage> messages, string key)
    {
        for (int i = messages.Count - 1; i >= 0; i--)
        {
            var message = messages[i];
            if (message.Role != Role.Assistant) { continue; }
            foreach (var call in message.Tools)
            {
                if (call.Name != "clarify") { continue; }
                var rows = ClarifySettled.Parse(call.ResultText);
                // The first clarify call whose question list gives the same key wins, in the
                // newest assistant message.
                if (rows == null || rows.Count <= 0 || ClarifyLate.Key(rows.Select(r => r.Question)) != key) { continue; }
                return (message.Id, rows.Any(r => r.Answer.Trim().Length == 0));
            }
        }
        return null;
    }

    /// <summary>
    /// Where a finished late answer has to go: the card's turn id, else the newest stored
    /// prompt with the same key. A stored prompt whose rows are all answered gets no message.
    /// </summary>
    public static LateSendPlan LateSend(SettledClarifyCard card, ClarifyPrompt prompt, ClarifyDraft draft, IReadOnlyList<ChatMessage> messages)
    {
        var sent = ClarifyStaging.SentRows(prompt.Questions, draft.Stages)
            .Where(r => r.Answer != null && r.Answer.Trim().Length > 0)
            .Select(r => (r.Question, r.Answer!))
            .ToList();
        // No non-blank answer means nothing to send. The plan keeps the card's own id.
        if (sent.Count == 0) { return new LateSendPlan(false, null, card.MessageId); }
        string messageId = card.MessageId;
        if (messageId.Length == 0 && Find(messages, card.Key) is { } stored)
        {
            messageId = stored.MessageId;
            // The stored prompt is already fully answered, so the target is known but no message
            // is built.
            if (!stored.Unanswered) { return new LateSendPlan(true, null, messageId); }
        }
        return new LateSendPlan(true, ClarifyLate.Message(card.Key, sent), messageId);
    }
}

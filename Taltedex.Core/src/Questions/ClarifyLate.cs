using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Questions;

// Spec: ../../../spec/questions/clarify.allium.
//
// answered_late: an answer arrives after the request that asked the question has ended. It is
// delivered on the transcript as an ordinary user message that opens with a marker naming the
// batch key, followed by each question and its answer. Recovery reads those messages back from
// the transcript and fills the rows that are still unanswered.

/// <summary>The late-answer protocol's pure decisions and recovery.</summary>
public static class ClarifyLate
{
    /// <summary>Opens a late answer — the one user message the model classifies as an answer rather
    /// than some other instruction.</summary>
    public const string MarkLead = "[IxdaZo question ";

    private static readonly Regex Mark = new(
        @"^\s*\[IxdaZo question (q-[0-9a-f]{8}): answer\]", RegexOptions.CultureInvariant);

    /// <summary>Whitespace runs are lines, bullets and multi-space on the wire, so the wording is
    /// compared with every run flattened to one space — the form the model can still match.</summary>
    public static string Flat(string question)
    {
        // Only line breaks and whitespace at line edges are removed; spaces inside a line stay. "
        // What size?\r\n\n - small\t" becomes "What size? - small".
        return string.Join(" ", question.Split(Newlines).Select(l => l.Trim([' ', '\t', '\u00A0']))
            .Where(l => l.Length > 0));
    }

    /// <summary>The key a ready batch is keyed by — a digest over the (flattened) question wording,
    /// distinct per ask and stable across payloads, so the next send can identify questions already
    /// answered (or closed) rather than ask them again.</summary>
    public static string Key(IEnumerable<string> questions)
    {
        uint h = 2166136261;
        // Flat leaves no line break, so the "\n" joins keep question boundaries apart. Reordering
        // the questions changes the key.
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(string.Join("\n", questions.Select(Flat))))
        {
            // This is FNV-1a over the UTF-8 bytes, and the uint arithmetic wraps.
            h = (h ^ b) * 16777619;
        }
        // x8 pads to eight lowercase hex digits, the only form Mark accepts.
        return $"q-{h:x8}";
    }

    /// <summary>
    /// True when the late answer at <paramref name="index"/> only repeats the clarify card right
    /// above it: the nearest earlier message that is not a system line is a reply whose settled
    /// clarify call asked the batch <paramref name="key"/> names.
    /// </summary>
    public static bool IsAdjacentAnswerEcho(IReadOnlyList<ChatMessage> messages, int index, string key)
    {
        if (index <= 0 || index >= messages.Count) return false;
        for (int i = index - 1; i >= 0; i--)
        {
            ChatMessage m = messages[i];
            if (m.Role == Role.System) continue;
            if (m.Role != Role.Assistant) return false;
            return m.Tools.Any(c => c.Name == "clarify"
                && ClarifySettled.Parse(c.ResultText) is { Count: > 0 } rows
                && Key(rows.Select(r => r.Question)) == key);
        }
        return false;
    }

    /// <summary>The answers a batch was given, and the index of the message that recorded them.</summary>
    public sealed record Found(IReadOnlyDictionary<string, string> Answers, int Index);

    /// <summary>The late answer to be delivered: questions and answers in the order given, under
    /// the batch's key.</summary>
    public static string Message(
        string key, IReadOnlyList<(string Question, string Answer)> answers)
    {
        var header = answers.Count == 1
            ? "My answer to the question you asked earlier, which went unanswered:"
            : "My answers to the questions you asked earlier, which went unanswered:";
        var body = answers.Select(a => $"Q: {Flat(a.Question)}\nA: {a.Answer.Trim()}");
        // The first line must match Mark for Answer to read this back.
        return $"{MarkLead}{key}: answer]\n{header}\n\n{string.Join("\n\n", body)}";
    }

    /// <summary>The answer a clarify-answer user message carries back to the model, or null when the
    /// message is some other instruction and says nothing about what was asked.</summary>
    public static (string Key, IReadOnlyDictionary<string, string> Answers)? Answer(string text)
    {
        if (!text.TrimStart().StartsWith(MarkLead, StringComparison.Ordinal))
        {
            return null;
        }
        // Mark is anchored with ^ and is not multiline, so the marker must open the text. A lead
        // without a well-formed key is rejected.
        var match = Mark.Match(text);
        if (!match.Success)
        {
            return null;
        }
        var key = match.Groups[1].Value;
        const string lead = "\n\nQ: ";
        var at = text.IndexOf(lead, StringComparison.Ordinal);
        var answers = new Dictionary<string, string>();
        if (at < 0)
        {
            // A marker with no pairs still yields its key, with no answers.
            return (key, answers);
        }
        // Each piece is "question\nA: answer". The first "\nA: " splits it, so an answer may span
        // lines.
        foreach (var pair in text[(at + lead.Length)..].Split(lead))
        {
            var open = pair.IndexOf("\nA: ", StringComparison.Ordinal);
            if (open < 0)
            {
                continue;
            }
            var question = Flat(pair[..open]);
            var answer = pair[(open + 4)..].Trim();
            // Pairs with an empty side are dropped, and a repeated question keeps its last answer.
            if (question.Length > 0 && answer.Length > 0)
            {
                answers[question] = answer;
            }
        }
        return (key, answers);
    }

    /// <summary>The answer Taltedex *rendered* for a late answer — the bubble's words to the reader,
    /// which are not the model's: the model is told the full question wording, the reader sees only
    /// the answer, each on its own line. Null when the text is not a late answer.</summary>
    public static string? BubbleWords(string text)
    {
        if (Answer(text) is null)
        {
            return null;
        }
        var answers = new List<string>();
        // [1..] drops the marker and header, so with no "\n\nQ: " nothing is left and the result
        // is null. Unlike Answer, this keeps every nonempty answer in order, repeats included.
        foreach (var pair in text.Split("\n\nQ: ")[1..])
        {
            var open = pair.IndexOf("\nA: ", StringComparison.Ordinal);
            if (open < 0)
            {
                continue;
            }
            var answer = pair[(open + 4)..].Trim();
            if (answer.Length > 0)
            {
                answers.Add(answer);
            }
        }
        return answers.Count == 0 ? null : string.Join("\n", answers);
    }

    /// <summary>Every batch the transcript shows an answer to, keyed by batch key — the late answers
    /// delivered in user messages, plus the `queued` answers recorded this close, which are given
    /// the highest index.</summary>
    public static IReadOnlyDictionary<string, Found> Answers(
        IReadOnlyList<ChatMessage> messages,
        IEnumerable<string>? queued = null)
    {
        var output = new Dictionary<string, (Dictionary<string, string> Answers, int Index)>();
        for (var i = 0; i < messages.Count; i++)
        {
            var message = messages[i];
            // Only user messages count; the marker in any other role is ignored.
            if (message.Role != Role.User)
            {
                continue;
            }
            foreach (var body in message.Parts.OfType<TextPart>())
            {
                Record(body.Text, i);
            }
        }
        foreach (var text in queued ?? [])
        {
            // int.MaxValue puts queued answers after every transcript message, so their index is
            // always the latest.
            Record(text, int.MaxValue);
        }
        return output.ToDictionary(
            kv => kv.Key,
            kv => new Found(kv.Value.Answers, kv.Value.Index));

        void Record(string text, int index)
        {
            if (Answer(text) is not var (key, answers))
            {
                return;
            }
            // A batch answered more than once merges its answers and takes the latest index.
            if (!output.TryGetValue(key, out var slot))
            {
                slot = (new Dictionary<string, string>(), index);
            }
            foreach (var (question, answer) in answers)
            {
                slot.Answers[question] = answer;
            }
            // The tuple is a copy, so it is stored back to keep the newest index. The answers
            // dictionary is shared, so the merged answers are already in it.
            output[key] = (slot.Answers, index);
        }
    }

    /// <summary>The keys whose recovered answers differ between two recoveries — added, removed,
    /// or recorded differently.</summary>
    public static IReadOnlySet<string> Changed(
        IReadOnlyDictionary<string, Found> before,
        IReadOnlyDictionary<string, Found> now)
    {
        var keys = new HashSet<string>(before.Keys);
        keys.UnionWith(now.Keys);
        // Signature includes the index, so a batch answered again in a later message counts as
        // changed even with the same answers. A key present on only one side is never removed.
        keys.RemoveWhere(k => before.TryGetValue(k, out var was) && now.TryGetValue(k, out var then)
                              && Signature(new Dictionary<string, Found> { [k] = was }) == Signature(new Dictionary<string, Found> { [k] = then }));
        return keys;
    }

    /// <summary>Fills the rows that are still unanswered with the answers the transcript records.
    /// Returns whether anything changed, so a caught-up close stays caught up.</summary>
    public static (IReadOnlyList<ClarifyQA> Rows, bool Later) Filled(IReadOnlyList<ClarifyQA> rows, Found found)
    {
        if (found is null || found.Answers.Count == 0)
        {
            return (rows, false);
        }
        var later = false;
        // The spread runs the Select to the end before later is read, because tuple elements
        // evaluate left to right. If later were read first it would always be false.
        return ([.. rows.Select(row =>
        {
            // A row with a nonblank answer is never overwritten. The lookup flattens the question
            // because Answer stores flattened wording.
            if (row.Answer.Trim().Length > 0 || !found.Answers.TryGetValue(Flat(row.Question), out var answer))
            {
                return row;
            }
            later = true;
            return row with { Answer = answer, Unanswered = false };
        })], later);
    }

    public static string Signature(IReadOnlyDictionary<string, Found> found)
    {
        // Entries are sorted ordinally so the result does not depend on dictionary order.
        return string.Join("\x1F", found.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv =>
            kv.Key + "\x1E" + kv.Value.Index + "\x1E" +
            string.Join("\x1D", kv.Value.Answers.OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => a.Key + "\x1C" + a.Value))));
    }

    /// <summary>
    /// "\r" is included, so "\r\n" leaves an empty piece that Flat drops.
    /// </summary>
    private static readonly char[] Newlines = ['\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029'];
}

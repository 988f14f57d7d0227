namespace Taltedex.Core.Questions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Clarify normalization and choice labels. Everything here is pure.
/// </summary>
public static class ClarifyText
{
    public const string RecommendedLabel = "(Recommended)";
    public const int MaxChoiceChars = 8000;

    /// <summary>The tag stripped: what the reply and the sent snapshot carry.</summary>
    public static string BareChoice(string choice) =>
        choice.EndsWith(RecommendedLabel, StringComparison.Ordinal)
            ? choice[..^RecommendedLabel.Length].Trim()
            : choice;

    /// <summary>Whether the choice carries the recommended tag.</summary>
    public static bool IsRecommended(string choice) => BareChoice(choice) != choice;

    public static IReadOnlyList<ClarifyQuestion> Normalize(JsonNode? questions)
    {
        var output = new List<ClarifyQuestion>();
        if (questions is not JsonArray list)
        {
            return output;
        }
        foreach (var node in list)
        {
            if (node is not JsonObject record)
            {
                continue;
            }
            // Entries missing a qid or question after trimming are dropped.
            string qid = J.Str(record, "qid")?.Trim() ?? "";
            string question = J.Str(record, "question")?.Trim() ?? "";
            if (qid.Length == 0 || question.Length == 0)
            {
                continue;
            }
            var choices = (J.Arr(record, "choices") ?? new JsonArray())
                // A non-string choice is DROPPED, not stringified.
                .Select(c => c is JsonValue v && v.TryGetValue<string>(out var text) ? text : null)
                .Where(c => c != null
                    && c.Trim().Length > 0
                    && !(BareChoice(c).Length > MaxChoiceChars))
                .Select(c => c!)
                .ToList();
            output.Add(new ClarifyQuestion(qid, question, choices.Count == 0 ? null : choices,
                J.Bool(record, "multi_select") == true && choices.Count > 0));
        }
        return output;
    }

    /// <summary>
    /// An asker's `locked_answers`: strings as they are, any other value as its JSON text;
    /// a non-object value yields none.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LockedAnswers(JsonNode? value)
    {
        var output = new Dictionary<string, string>();
        if (value is not JsonObject record)
        {
            return output;
        }
        foreach (var (key, node) in record)
        {
            // Non-string values keep their JSON text, e.g. 5 -> "5". A JSON null is stored as a
            // null entry.
            output[key] = node switch
            {
                null => null!,
                JsonValue scalar when scalar.TryGetValue<string>(out var text) => text!,
                _ => node.ToJsonString(),
            };
        }
        return output;
    }
}

public static class ClarifyStaging
{
    /// <summary>What gets SUBMITTED for a question's stage; the Other draft counts only when
    /// Other is open or the question has no choices.</summary>
    public static string? StagedAnswer(ClarifyQuestion question, ClarifyStage? stage = null)
    {
        stage ??= ClarifyStage.Empty;
        bool structured = question.Choices is { Count: > 0 };
        // Typed text with Other closed on a structured question is ignored.
        string draft = stage.Other || !structured ? stage.Draft.Trim() : "";
        if (question.MultiSelect)
        {
            // Recommended tags stripped at the send.
            var multi = stage.Choices.Select(ClarifyText.BareChoice).ToList();
            if (draft.Length > 0)
            {
                multi.Add(draft);
            }
            // Example: picks A and B plus typed "x" give ["A","B","x"]. Nothing staged gives null,
            // meaning no answer.
            return multi.Count == 0 ? null : ClarifyStaging.JsonArray(multi);
        }
        if (stage.Choices.Count > 0)
        {
            // Single-select: a staged pick beats any typed draft, even with Other open.
            return ClarifyText.BareChoice(stage.Choices[0]);
        }
        return draft.Length > 0 ? draft : null;
    }

    /// <summary>A pick: a single-select question takes only this choice, a checkbox flips it.</summary>
    public static ClarifyStage Toggle(ClarifyQuestion question, ClarifyStage stage, string choice)
    {
        if (!question.MultiSelect)
        {
            // A single pick replaces any previous one, keeps the draft, and closes Other.
            return new ClarifyStage([choice], stage.Draft, false);
        }
        var set = stage.Choices.ToList();
        // Choices compare by exact string, tag included.
        if (!set.Remove(choice))
        {
            set.Add(choice);
        }
        return stage with { Choices = set };
    }

    /// <summary>Other opened: a single pick clears, a checkbox stage keeps its boxes.</summary>
    public static ClarifyStage OpenOther(ClarifyQuestion question, ClarifyStage stage) =>
        question.MultiSelect ? new ClarifyStage(stage.Choices, stage.Draft, true) : new ClarifyStage(Array.Empty<string>(), stage.Draft, true);

    /// <summary>A lock's staged answer as a stage. A checkbox lock is a JSON array; values that
    /// are NOT known choices become the Other text, and Other stays open on structured questions.</summary>
    public static ClarifyStage? Replay(ClarifyQuestion question, bool locked, string? answer)
    {
        if (!locked || answer == null)
        {
            return null;
        }
        var answers = new List<string> { answer };
        // The answer splits only when it parses to an array of all strings. Otherwise the whole
        // answer is one value.
        if (question.MultiSelect && J.Parse(answer) is JsonArray array
            && array.All(node => node is JsonValue v && v.TryGetValue<string>(out _)))
        {
            answers = array.Select(node => node!.GetValue<string>()).ToList();
        }
        var choices = (question.Choices ?? []).Where(c => answers.Contains(ClarifyText.BareChoice(c))).ToList();
        // Example: answers ["A","zzz"] with choices A and B give pick A, Other text "zzz", and
        // Other open.
        var typed = answers.Where(a => !choices.Any(c => ClarifyText.BareChoice(c) == a)).ToList();
        // All recognized answers render as staged picks.
        if (choices.Count > 0 && typed.Count == 0)
        {
            return new ClarifyStage(choices, "", false);
        }
        return new ClarifyStage(choices, string.Join(", ", typed), (question.Choices?.Count ?? 0) > 0);
    }

    /// <summary>Per row, IN PROMPT ORDER; skipped rows empty.</summary>
    public static IReadOnlyList<SentClarifyRow> SentRows(IReadOnlyList<ClarifyQuestion> questions, IReadOnlyDictionary<string, ClarifyStage> stages, bool skipped = false) =>
        questions.Select(q =>
        {
            if (skipped)
            {
                return new SentClarifyRow(q.Question, "");
            }
            string? answer = ClarifyStaging.StagedAnswer(q, stages.GetValueOrDefault(q.Qid));
            if (answer != null && q.MultiSelect && J.Parse(answer) is JsonArray parsed)
            {
                // A multi-select answer is sent back as comma text: ["A","B"] -> "A, B".
                return new SentClarifyRow(q.Question, string.Join(", ", parsed.Select(n => J.AsString(n) ?? "")));
            }
            return new SentClarifyRow(q.Question, answer);
        }).ToList();

    /// <summary>ClarifyDraft restore: the replayed stage per locked question, then the saved
    /// stages on top.</summary>
    public static ClarifyDraft InitialDraft(ClarifyPrompt prompt, ClarifyDraft? saved)
    {
        var stages = new Dictionary<string, ClarifyStage>();
        foreach (var question in prompt.Questions)
        {
            bool locked = prompt.LockedAnswers.TryGetValue(question.Qid, out var answer);
            if (Replay(question, locked, locked ? answer : null) is { } replayed)
            {
                stages[question.Qid] = replayed;
            }
        }
        // A saved stage replaces the replayed stage for that qid wholesale.
        foreach (var (qid, stage) in saved?.Stages ?? new Dictionary<string, ClarifyStage>())
        {
            stages[qid] = stage;
        }
        // Page is clamped to 0..Count-1. Example: saved page 7 with 3 questions gives 2; no
        // questions gives 0.
        return new ClarifyDraft(Math.Min(Math.Max(0, saved?.Page ?? 0), Math.Max(0, prompt.Questions.Count - 1)),
            stages, saved?.Minimized ?? false);
    }

    private static readonly JsonSerializerOptions Compact = new()
    {
        // Non-ASCII answer text is kept raw in the answer.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The compact JSON array the answer wire carries the values as.</summary>
    public static string JsonArray(IEnumerable<string> values) => JsonSerializer.Serialize(values.ToArray(), Compact);
}

/// <summary>
/// The approval countdown labels and tone.
/// </summary>
public static class ApprovalExpiry
{
    /// <summary>The label once no time remains.</summary>
    public const string Expired = "Expired";

    /// <summary>Hours above 99 minutes, minutes above 90 seconds, m:ss below.</summary>
    public static string Label(DateTimeOffset seenAt, TimeSpan timeout, DateTimeOffset now)
    {
        // Rounding up means 0.2 s left reads as 1 s, not expired.
        long remaining = (long)Math.Ceiling((seenAt + timeout - now).TotalSeconds);
        if (remaining <= 0)
        {
            return Expired;
        }
        // 5940 s is 99 minutes. Example: 6000 s -> 2 h, 91 s -> 2 min, 90 s -> 1:30.
        if (remaining > 5940)
        {
            return $"Expires within {(long)Math.Ceiling(remaining / 3600.0)} h";
        }
        if (remaining > 90)
        {
            return $"Expires within {(long)Math.Ceiling(remaining / 60.0)} min";
        }
        return $"Expires within {remaining / 60}:{remaining % 60:00}";
    }

    /// <summary>The warning tone: past the deadline, but read before it.</summary>
    public static (string Label, bool Warning) Countdown(DateTimeOffset seenAt, TimeSpan? timeout, DateTimeOffset? readAt, DateTimeOffset now)
    {
        // Without both a timeout and a read time, the label is empty and there is no warning.
        if (timeout is not { } t || readAt is not { } read)
        {
            return ("", false);
        }
        var deadline = seenAt + t;
        // Warns only when the deadline has passed but the item was read before it.
        bool warning = now >= deadline && read < deadline;
        string label = Label(seenAt, t, now);
        // Under warning, "Expired" is replaced with "Expires within 0:00".
        return (warning && label == Expired ? "Expires within 0:00" : label, warning);
    }

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(300);

    /// <summary>A finite positive `approvals.timeout` in seconds, else the default.</summary>
    public static TimeSpan Timeout(JsonNode? config) =>
        J.Num(J.Obj(config, "approvals"), "timeout") is { } n && double.IsFinite(n) && n > 0
            ? TimeSpan.FromSeconds(n)
            : DefaultTimeout;
}

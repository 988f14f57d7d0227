using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Questions;

/// <summary>
/// Swift <c>ClarifyQA</c>: one answered clarifying question, with the choices
/// that were offered for it, if any.
/// </summary>
public sealed record ClarifyQA(
    string Question,
    string Answer,
    bool Unanswered,
    IReadOnlyList<string>? Choices = null);

/// <summary>
/// The terminal clarify wire payload, parsed for recording.
/// </summary>
public static class ClarifySettled
{
    /// <summary>
    /// Settled responses from the resumed <c>tool.result</c> text, else
    /// <see langword="null"/>. A question counts as unanswered only when its
    /// answer is blank and its status is explicitly "unanswered".
    /// </summary>
    public static IReadOnlyList<ClarifyQA>? Parse(string? resultText)
    {
        // Blank text yields null, not an empty list.
        if (string.IsNullOrWhiteSpace(resultText))
            return null;
        JsonNode? node;
        try { node = JsonNode.Parse(resultText); }
        catch (JsonException) { return null; }
        return Parse(node);
    }

    public static IReadOnlyList<ClarifyQA>? Parse(JsonNode? result)
    {
        // Some writers double-encode: the wire value is a JSON string containing JSON.
        if (result is JsonValue v && v.TryGetValue<string>(out string? s))
            return Parse(s);
        // A missing or non-array "responses" yields null. An empty array yields an empty list.
        if (result is not JsonObject obj || obj["responses"] is not JsonArray responses)
            return null;
        var out_ = new List<ClarifyQA>();
        foreach (JsonNode? each in responses)
        {
            // Entries without a string question are skipped without error.
            if (each is not JsonObject o
                || o["question"] is not JsonValue q
                || !q.TryGetValue<string>(out string? question))
                continue;
            // Example: ["a", 2, "b"] gives "a, b" because non-strings are dropped. true gives
            // "true", and anything else gives "".
            string answer = o["user_response"] switch
            {
                JsonValue u when u.TryGetValue<string>(out string? text) => text,
                JsonArray parts => string.Join(", ", parts.Select(n => n is JsonValue part && part.TryGetValue<string>(out string? item) ? item : null).Where(x => x is not null)),
                JsonValue other when other.GetValueKind() is JsonValueKind.Number
                    or JsonValueKind.True or JsonValueKind.False
                    => other.ToJsonString(),
                _ => ""
            };
            // Blank choices are dropped. If none remain, Choices is null rather than empty.
            List<string> choices = (o["choices_offered"] as JsonArray ?? new JsonArray())
                .Select(n => n is JsonValue offered && offered.TryGetValue<string>(out string? item) ? item : null)
                .Where(x => x is not null && x.Trim().Length > 0)
                .Select(x => x!)
                .ToList();
            string? status = o["status"] is JsonValue st
                && st.TryGetValue<string>(out string? statusText) ? statusText : null;
            // Both conditions are required. A blank answer with a missing status still counts as
            // answered, and the status match is case-sensitive.
            bool unanswered = answer.Trim().Length == 0 && status == "unanswered";
            out_.Add(new ClarifyQA(
                question,
                answer,
                unanswered,
                Choices: choices.Count == 0 ? null : choices));
        }
        return out_;
    }
}

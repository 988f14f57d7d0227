using Taltedex.Core.Questions;

namespace Taltedex.Core.Voice;

/// <summary>
/// A <see cref="ClarifyQuestion"/> adapted for a spoken-only channel: the prompt, its
/// choices, and whether more than one choice may be picked.
/// </summary>
public sealed record VoiceQuestion(
    string Id,
    string Prompt,
    IReadOnlyList<string> Choices,
    bool MultiSelect)
{
    /// <summary>Adapt a question. A question without choices gets an empty list.</summary>
    public static VoiceQuestion From(ClarifyQuestion q) =>
        new(q.Qid, q.Question, q.Choices ?? [], q.MultiSelect);
}

namespace Taltedex.Core.Voice;

/// <summary>
/// What a voice question says aloud, and how a spoken answer is matched to one of its
/// choices.
/// <para>
/// <see cref="Speakable"/> condenses the prompt and its choices into one spoken sentence.
/// </para>
/// </summary>
public static class VoiceQuestionText
{
    /// <summary>
    /// <paramref name="q"/>'s prompt followed by its choices named in readable order:
    /// "Your options are Evening, Morning, both, or neither."
    /// </summary>
    public static string Speakable(VoiceQuestion q)
    {
        var prompt = SpeechText.SanitizeForSpeech(q.Prompt);
        if (q.Choices.Count == 0)
            return prompt;

        // Only the prompt is sanitized; choices are spoken as given. One choice "A" reads "A", two
        // read "A, or B", three read "A, B, or C".
        var choices = q.Choices.Count switch
        {
            1 => q.Choices[0],
            2 => $"{q.Choices[0]}, or {q.Choices[1]}",
            _ => $"{string.Join(", ", q.Choices.Take(q.Choices.Count - 1))}, or {q.Choices[^1]}",
        };

        // A prompt that sanitizes to empty leaves the options sentence standing alone.
        return string.IsNullOrEmpty(prompt) ? $"Your options are {choices}." : $"{prompt} Your options are {choices}.";
    }

    /// <summary>
    /// The choice a spoken answer refers to. Exact and contained matches win over
    /// "first"/"second"/"2" — a user may say "the first one" to a question whose second
    /// choice is the literal answer "first," and the contained match wins there. Null
    /// when nothing matches.
    /// </summary>
    public static string? MatchChoice(string? spoken, IReadOnlyList<string> choices)
    {
        if (string.IsNullOrWhiteSpace(spoken) || choices.Count == 0)
            return null;

        var said = spoken.Trim().ToLowerInvariant();

        foreach (var c in choices)
        {
            if (string.Equals(c.Trim(), said, StringComparison.OrdinalIgnoreCase))
                return c;
        }

        foreach (var c in choices)
        {
            // This is a plain substring test, so "good morning please" matches "Morning". When
            // several choices appear in the answer, the earlier one in the list wins.
            if (said.Contains(c.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                return c;
        }

        string[] ordinals = ["first", "second", "third", "fourth", "fifth", "sixth"];
        // Only the first six choices can be picked by position. A bare "2" must be the whole
        // answer, while "option 2" or "number 2" may sit inside a longer one.
        for (var i = 0; i < Math.Min(ordinals.Length, choices.Count); i++)
        {
            var number = (i + 1).ToString();
            if (said.Contains(ordinals[i], StringComparison.Ordinal)
                || said == number
                || said.Contains("option " + number, StringComparison.Ordinal)
                || said.Contains("number " + number, StringComparison.Ordinal))
                return choices[i];
        }

        return null;
    }
}

using System.Text.RegularExpressions;

namespace Taltedex.Core.Voice;

/// <summary>
/// Guards against the host picking up its own TTS through the speakers/mic and
/// delivering it back as heard speech, which otherwise lets the model answer
/// its own speech.
///
/// Pure text logic, no transport.
/// </summary>
public static class TalkEcho
{
    public const double DefaultWindowSeconds = 4.0;
    public const double DefaultThreshold = 0.65;

    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}\s]", RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var lower = text.ToLowerInvariant();
        var spaces = NonWord.Replace(lower, " ");
        var collapsed = Spaces.Replace(spaces, " ");
        return collapsed.Trim();
    }

    public static double Similarity(string heard, string spoken)
    {
        var heardN = Normalize(heard);
        var spokenN = Normalize(spoken);
        if (heardN.Length == 0 || spokenN.Length == 0) return 0.0;
        // Checked on characters, not tokens: any heard text that is a substring of the spoken text
        // scores 1.0, however short.
        if (spokenN.Contains(heardN, StringComparison.Ordinal)) return 1.0;

        var heardTokens = heardN.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var spokenTokens = spokenN.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (heardTokens.Length == 0 || spokenTokens.Length == 0) return 0.0;

        // Multiset of spoken tokens: each spoken word can match at most one heard word.
        var bag = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var t in spokenTokens) bag[t] = bag.GetValueOrDefault(t) + 1;

        var matches = 0;
        foreach (var t in heardTokens)
        {
            if (bag.TryGetValue(t, out var n) && n > 0)
            {
                bag[t] = n - 1;
                matches++;
            }
        }
        // Score is relative to heard length only, so extra spoken words never lower it. For heard
        // "yes yes no" and spoken "yes maybe", the score is 1/3.
        return (double)matches / heardTokens.Length;
    }

    /// <summary>
    /// True when heard appears to be the host's own recent speech output.
    /// Callers pass the most recent spoken text.
    /// </summary>
    public static bool IsEcho(
        string heard,
        string recentlySpoken,
        double elapsedSinceSpokenSeconds,
        double threshold = DefaultThreshold,
        double windowSeconds = DefaultWindowSeconds)
    {
        // A negative elapsed time, such as a clock that went backwards, is never an echo. The
        // window end is inclusive, so 4.0 s still counts.
        if (elapsedSinceSpokenSeconds < 0 || elapsedSinceSpokenSeconds > windowSeconds) return false;
        if (string.IsNullOrWhiteSpace(heard) || string.IsNullOrWhiteSpace(recentlySpoken)) return false;
        // Inclusive threshold: at 0.65, 2 of 3 heard words (0.667) is an echo, but 1 of 2 is not.
        return Similarity(heard, recentlySpoken) >= threshold;
    }
}

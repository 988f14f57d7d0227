using System.Text.RegularExpressions;

namespace Taltedex.Core.Voice;

/// <summary>
/// Detects a spoken "end this voice conversation" phrase in the transcript of
/// speech from the caller. Pure logic — the caller is responsible for
/// top-level shutdown.
/// </summary>
public static class TalkStopWord
{
    /// <summary>
    /// Apostrophes survive so "that's all" and "that's all!" normalize alike, while other
    /// punctuation becomes a space.
    /// </summary>
    private static readonly Regex StripPunct = new(@"[^\p{L}\p{N}\s']", RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matched only against the whole normalized utterance, so "please stop now" is not a stop
    /// phrase.
    /// </summary>
    private static readonly HashSet<string> ExactPhrases = new(StringComparer.OrdinalIgnoreCase)
    {
        "stop",
        "stop talking",
        "stop voice",
        "stop voice chat",
        "end voice",
        "end voice chat",
        "end conversation",
        "end the conversation",
        "end call",
        "hang up",
        "goodbye",
        "good bye",
        "bye",
        "bye bye",
        "exit voice",
        "exit voice mode",
        "quit voice",
        "turn off voice",
        "that's all",
        "thats all",
        "we're done",
        "were done",
        "i'm done",
        "im done",
    };

    public static string Normalize(string text)
    {
        // Curly apostrophes are mapped to straight ones, every other
        // non-word, non-whitespace char is replaced by a space (apostrophes
        // are kept), whitespace is collapsed and the result lowercased.
        // Forms with and without apostrophes are both listed as phrases.
        var withoutCurly = text.Replace('’', '\'');
        var stripped = StripPunct.Replace(withoutCurly, " ");
        var collapsed = Spaces.Replace(stripped, " ").Trim();
        return collapsed.ToLowerInvariant();
    }

    /// <summary>
    /// Returns false for empty or punctuation-only text. Only one bot-name affix is removed, so
    /// "taltedex stop taltedex" is not a stop phrase.
    /// </summary>
    public static bool IsStopPhrase(string text, string? botName = null)
    {
        var normalized = Normalize(text);
        if (normalized.Length == 0) return false;
        if (ExactPhrases.Contains(normalized)) return true;
        // Optional bot-name suffix or prefix: "Taltedex stop", "stop Taltedex",
        // case-insensitive (Normalize already lowercases).
        if (!string.IsNullOrWhiteSpace(botName))
        {
            var bot = Normalize(botName);
            if (bot.Length > 0)
            {
                // The leading space keeps the bot name whole, so a name like "mes" does not match
                // the tail of "stop taltedex".
                if (normalized.EndsWith(" " + bot, StringComparison.Ordinal))
                {
                    // Drops the name plus its space: for "stop taltedex" with bot "taltedex" (6
                    // chars), 7 chars go and "stop" remains.
                    var head = normalized[..^(bot.Length + 1)].Trim();
                    if (ExactPhrases.Contains(head)) return true;
                }
                if (normalized.StartsWith(bot + " ", StringComparison.Ordinal))
                {
                    var head = normalized[(bot.Length + 1)..].Trim();
                    if (ExactPhrases.Contains(head)) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True when typed text is itself a stop command. Uses a smaller, explicit
    /// set of commands than <see cref="IsStopPhrase"/>.
    /// </summary>
    public static bool IsTypedStop(string text)
    {
        var normalized = Normalize(text);
        // Farewells such as "bye" or "goodbye" are deliberately absent, so typing them does not
        // end voice mode.
        return normalized is "stop" or "end voice" or "end voice chat"
            or "hang up" or "stop voice" or "stop talking";
    }
}

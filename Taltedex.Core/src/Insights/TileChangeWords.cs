using System.Globalization;

namespace Taltedex.Core.Insights;

/// <summary>
/// The wording for the quick buttons under the change box: each button has a label, the words
/// it puts into the "what changes or asks" box, and a symbol shown on the button.
/// </summary>
public static class TileChangeWords
{
    /// <summary>
    /// Invariant culture with case- and accent-insensitive compares: a tile is always written
    /// in English, so "Trend" matches a tile that already asks for the "trend".
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

    /// <summary>
    /// IgnoreNonSpace drops accents and other combining marks from the compare, so "cafe" also
    /// matches "café".
    /// </summary>
    private const CompareOptions MatchOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// <summary>
    /// The buttons, in the order the app shows them: each one's words adapt to what the box
    /// already holds (<see cref="Toggling"/>), so pressing a button appends or takes out one
    /// ask while the other ones stay as written.
    /// </summary>
    public static readonly IReadOnlyList<QuickChange> Quick =
    [
        new("Bar Chart", "Make it a bar chart", "chart.bar.fill"),
        new("Vs Last Month", "Compare with last month", "calendar"),
        new("Trend", "Show the trend over time", "chart.line.uptrend.xyaxis"),
        new("Bigger Numbers", "Bigger numbers, fewer words", "textformat.size"),
        new("More Detail", "Show more detail", "list.bullet"),
        new("New Colors", "Change the colors", "paintpalette"),
        new("Fix What’s Wrong", "Fix anything that looks wrong", "wrench.and.screwdriver"),
        new("Update More Often", "Update it more often", "clock.arrow.circlepath"),
    ];

    /// <summary>True when the tile's words already ask for this change (letter case and accents
    /// are ignored, so the tile can phrase it its own way).</summary>
    public static bool Contains(string text, string change) =>
        !string.IsNullOrEmpty(change) &&
        Compare.IndexOf(text, change, MatchOptions) >= 0;

    /// <summary>
    /// The tile's words with this change added: the words alone when the box is empty,
    /// otherwise appended after a space when the text already ends in a punctuation mark
    /// (or after a comma when it doesn't), keeping their capital after a sentence end and
    /// making their first letter small otherwise.
    /// </summary>
    public static string Adding(string change, string text)
    {
        // The last mark is read from the trimmed words, so trailing spaces never hide a full stop;
        // trailing spaces are also dropped from the result.
        var said = text.Trim();
        // An empty or whitespace-only box gets the words exactly as written, capital included.
        if (said.Length == 0) return change;
        // The untouched original comes back, not the trimmed copy, so pressing a button whose ask
        // is already there changes nothing.
        if (Contains(said, change)) return text;

        // "Make it a bar chart" + "Compare with last month" gives "Make it a bar chart, compare
        // with last month"; after "Show more detail." it gives "Show more detail. Compare with
        // last month"; after "Trend;" the ask goes lowercase, since ";" and ":" don't end a
        // sentence.
        var lastMark = said[^1];
        var joiner = ".,;:!?".Contains(lastMark) ? " " : ", ";
        var words = ".!?".Contains(lastMark) ? change : LowerFirst(change);
        return said + joiner + words;
    }

    /// <summary>
    /// The tile's words with this change taken back out: the words cut out, with the comma
    /// or semicolon that came with them, and what is left starting with a capital.
    /// </summary>
    public static string Removing(string change, string text)
    {
        // The match can be longer or shorter than the change once accents are ignored, so the cut
        // uses the matched length, not change.Length.
        var found = Compare.IndexOf(text, change, MatchOptions, out int matchLength);
        if (found < 0) return text;

        var start = found;
        var end = found + matchLength;

        // A comma or a semicolon before the words goes with them; failing that, one right after them does.
        var joinerStart = start - 1;
        while (joinerStart >= 0 && char.IsWhiteSpace(text[joinerStart])) joinerStart--;
        // "A, compare with last month" loses ", compare with last month" and leaves "A".
        if (joinerStart >= 0 && text[joinerStart] is ',' or ';')
        {
            start = joinerStart;
        }
        else
        {
            // Only when nothing sits before the words, as for the first ask: "Make it a bar chart,
            // compare with last month" drops "Make it a bar chart, " and the rest becomes "Compare
            // with last month".
            var joinerEnd = end;
            while (joinerEnd < text.Length && char.IsWhiteSpace(text[joinerEnd])) joinerEnd++;
            if (joinerEnd < text.Length && text[joinerEnd] is ',' or ';')
            {
                end = joinerEnd + 1;
                while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
            }
        }

        // Only the first match is cut; a repeated ask stays in the box.
        var rest = (text[..start] + text[end..]).Trim();
        // The result never starts with a comma or semicolon, even if the box already began with
        // one.
        while (rest.Length > 0 && rest[0] is ',' or ';')
            rest = rest[1..].Trim();
        return UpperFirst(rest);
    }

    /// <summary>Removes an ask the tile already makes, otherwise adds it.</summary>
    public static string Toggling(string change, string text) =>
        Contains(text, change) ? Removing(change, text) : Adding(change, text);

    /// <summary>
    /// "Make it a bar chart" as part of a list of words: the first word made small unless
    /// it's a name in capitals like "JSON".
    /// </summary>
    private static string LowerFirst(string words)
    {
        if (words.Length == 0) return words;
        var wordEnd = 0;
        while (wordEnd < words.Length && !char.IsWhiteSpace(words[wordEnd])) wordEnd++;
        // A single letter such as "A" is still lowercased; only a whole first word in capitals of
        // two or more characters, like "JSON", keeps its case.
        if (wordEnd > 1 && words[..wordEnd] == words[..wordEnd].ToUpperInvariant()) return words;
        return char.ToLowerInvariant(words[0]) + words[1..];
    }

    private static string UpperFirst(string words) =>
        words.Length == 0 ? words : char.ToUpperInvariant(words[0]) + words[1..];

    /// <summary>One quick button: its label, the words it adds to the box, and its symbol name.</summary>
    public sealed record QuickChange(string Label, string Words, string Symbol);
}

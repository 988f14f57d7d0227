using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Text helpers: trimming horizontal whitespace, splitting into lines,
/// and capitalizing the first character.
/// </summary>
internal static class TxText
{
    /// <summary>
    /// Tab, space and Unicode space separators only. Line breaks are left out so TrimSpaces keeps
    /// them.
    /// </summary>
    private static readonly char[] HorizontalSpace =
    [
        '\t', ' ',
        '\u00A0', '\u1680', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004',
        '\u2005', '\u2006', '\u2007', '\u2008', '\u2009', '\u200A', '\u202F',
        '\u205F', '\u3000'
    ];

    public static string TrimSpaces(this string s) => s.Trim(HorizontalSpace);

    // Characters treated as line breaks
    private static readonly char[] NewlineChars =
    [
        '\n', '\r',
        '\u000B', '\u000C', '\u0085', '\u2028', '\u2029'
    ];

    public static bool IsNewline(char c) => Array.IndexOf(NewlineChars, c) >= 0;

    /// <summary>
    /// Splits on "\r\n" and every line-break character. Internal empty lines
    /// are kept; a trailing line break does not add an empty last element.
    /// </summary>
    public static List<string> Lines(string text)
    {
        if (text.Length == 0) return new List<string>();
        // Split and remove the trailing empty element if the string ends with a line break
        var parts = LineBreak.Split(text).ToList();
        // Only one trailing empty element is removed: "a\r\n\nb\n" → ["a", "", "b"], and "a\n\n" →
        // ["a", ""].
        if (parts.Count > 0 && parts[^1].Length == 0)
            parts.RemoveAt(parts.Count - 1);
        return parts;
    }

    /// <summary>Non-empty lines split on every line-break character.</summary>
    public static List<string> NonEmptyLines(string text)
        => text.Split(NewlineChars, StringSplitOptions.RemoveEmptyEntries).ToList();

    public static string Cap(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Static fields initialize in textual order, so this must stay below NewlineChars, which would
    /// still be null above it. "\r\n" comes first in the alternation so it counts as one break.
    /// </summary>
    private static readonly Regex LineBreak = new(@"\r\n|[" + string.Concat(NewlineChars) + @"]",
        RegexOptions.CultureInvariant);
}

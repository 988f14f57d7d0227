using System.Text.RegularExpressions;

namespace Taltedex.Core.Onboarding;

/// How the setup screens' prose is marked up, and how to read it back down to plain words.
///
///   **bold**          a heading inside body copy
///   [[keyboard keys]] a key or a key combination
///   `code`            a command, a folder, a key or a label
///   <<text|address>>  a link: the text is shown, the address is opened when tapped
///
/// Pure, so the contract can be asserted on its own.
public static partial class GuideText
{
    public enum Kind
    {
        Plain,
        /// **bold**
        Bold,
        /// [[keyboard keys]]
        Key,
        /// `code`
        Code,
        /// <<text|address>>
        Link
    }

    /// One piece of a line. Address is set only for links: <<text|address>>.
    public sealed record Span(Kind Kind, string Text, string? Address = null);

    /// <summary>
    /// Lazy groups end each span at the first closing delimiter, and markup does not nest. '.'
    /// excludes newlines, so a span never crosses a line. Unpaired delimiters, or empty ones like
    /// `` with nothing inside, stay in the plain text.
    /// </summary>
    [GeneratedRegex(@"\*\*(.+?)\*\*|\[\[(.+?)\]\]|`(.+?)`|<<(.+?)\|(.+?)>>")]
    private static partial Regex Markup();

    public static IReadOnlyList<Span> Parse(string text)
    {
        List<Span> spans = [];
        int at = 0;
        foreach (Match m in Markup().Matches(text))
        {
            // The text between two marked spans is kept as Plain, so Plain() loses only the
            // delimiters.
            if (m.Index > at) spans.Add(new Span(Kind.Plain, text[at..m.Index]));
            if (m.Groups[1].Success) spans.Add(new Span(Kind.Bold, m.Groups[1].Value));
            else if (m.Groups[2].Success) spans.Add(new Span(Kind.Key, m.Groups[2].Value));
            else if (m.Groups[3].Success) spans.Add(new Span(Kind.Code, m.Groups[3].Value));
            else spans.Add(new Span(Kind.Link, m.Groups[4].Value, m.Groups[5].Value));
            // Advancing past the whole match is what keeps the delimiters out of the following
            // Plain span.
            at = m.Index + m.Length;
        }
        // Leftover text after the last match becomes Plain. An empty input gives an empty list.
        if (at < text.Length) spans.Add(new Span(Kind.Plain, text[at..]));
        return spans;
    }

    /// The line with its marking removed: what a screen reader announces.
    public static string Plain(string text) => string.Concat(Parse(text).Select(s => s.Text));
}

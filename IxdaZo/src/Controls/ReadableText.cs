/*
 * Converts a markdown string into speakable plain text one line at a time. Fenced blocks pass
 * through verbatim without their fence lines. Every other line goes through ordered regex rewrites
 * that drop block markers, unwrap links and images, and strip inline emphasis and code ticks.
 */
using System.Text.RegularExpressions;

namespace IxdaZo.Controls;

/// <summary>
/// Turns markdown into plain text for screen readers by stripping markdown emphasis markers
/// and list/heading glyphs a synth reads aloud ("asterisk asterisk bold") badly. Fence
/// markers are dropped; the lines inside a fence are kept as they are. Text only; the
/// rendered bubble keeps its markdown.
/// </summary>
internal static class ReadableText
{
    /// <summary>
    /// A line that starts with three backticks or three tildes flips the fence state and is itself
    /// dropped, so an unclosed fence keeps every later line raw.
    /// </summary>
    private static readonly Regex Fence = new(@"^\s*(```|~~~)");

    /// <summary>
    /// Order matters: the first four rules (bullets and task boxes, headings, quotes, images) run
    /// before Link, since Link would otherwise match the bracket part of an image and leave a stray
    /// "!". Example: "- [x] **Done**" becomes "• Done".
    /// </summary>
    private static readonly (Regex pattern, string replacement)[] Rules =
    {
        (new Regex(@"^(\s*)[-*+]\s+(\[[ xX]\]\s+)?"), "$1• "),
        (new Regex(@"^\s*#{1,6}\s+"), ""),
        (new Regex(@"^\s*>\s?"), ""),
        (new Regex(@"!\[([^\]]*)\]\([^)]*\)"), "$1"),
        (new Regex(@"(\*\*|__)(?=\S)(.+?)(?<=\S)\1"), "$2"),
        (new Regex(@"(?<![\w*])\*(?=\S)([^*\n]+?)(?<=\S)\*(?![\w*])"), "$1"),
        (new Regex(@"(?<![\w])_(?=\S)([^_\n]+?)(?<=\S)_(?![\w])"), "$1"),
        (new Regex(@"~~(?=\S)(.+?)(?<=\S)~~"), "$1"),
        (new Regex(@"`([^`\n]+)`"), "$1"),
    };

    private static readonly Regex Link = new(@"\[([^\]]+)\]\(([^)\s]+)[^)]*\)");

    public static string Of(string markdown)
    {
        var inFence = false;
        var lines = new List<string>();
        // A null input throws here; CRLF and lone CR are folded to LF, and the result is always
        // joined with LF.
        foreach (var raw in markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (Fence.IsMatch(raw))
            {
                inFence = !inFence;
                continue;
            }
            if (inFence)
            {
                lines.Add(raw);
                continue;
            }
            var line = raw;
            for (var i = 0; i < 4; i++)
            {
                line = Rules[i].pattern.Replace(line, Rules[i].replacement);
            }
            // A link read back is its label — plus the URL only when the label differs from it.
            line = Link.Replace(line, m =>
                m.Groups[1].Value == m.Groups[2].Value
                    ? m.Groups[1].Value
                    : m.Groups[1].Value + " (" + m.Groups[2].Value + ")");
            for (var i = 4; i < Rules.Length; i++)
            {
                line = Rules[i].pattern.Replace(line, Rules[i].replacement);
            }
            lines.Add(line);
        }
        return string.Join("\n", lines);
    }
}

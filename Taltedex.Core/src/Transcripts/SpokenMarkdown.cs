/*
 * Turns markdown into text for speech. Plain first rewrites formulas with MathText.Spoken, then
 * has SummarizingBlocks replace fenced code and tables with short spoken summaries. After that, a
 * fixed chain of regex replacements strips the remaining markup; the order of the chain matters
 * where one pattern's syntax sits inside another's.
 */
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// Markdown turned into text to read aloud: it runs only where text becomes speech,
/// so the stored text and the visible view keep their markdown and their formulas.
public static class SpokenMarkdown {
    private const RegexOptions M = RegexOptions.Multiline;
    /// <summary>
    /// Removes a whole fence line, including any language word after the marker.
    /// </summary>
    private static readonly TranscriptRx Fence = new(@"^[ \t]*(?:```|~~~)[^\n]*\n?", M);
    private static readonly TranscriptRx Image = new(@"!\[([^\]\n]*)\]\([^)\n]*\)");
    private static readonly TranscriptRx Link = new(@"\[([^\]\n]+)\]\([^)\n]*\)");
    private static readonly TranscriptRx Heading = new(@"^[ \t]{0,3}#{1,6}[ \t]+", M);
    private static readonly TranscriptRx Quote = new(@"^[ \t]{0,3}>[ \t]?", M);
    /// <summary>
    /// Keeps the leading indent (group 1) and drops the bullet marker along with any task box such
    /// as [x].
    /// </summary>
    private static readonly TranscriptRx Bullet = new(@"^([ \t]*)[-*+][ \t]+(?:\[[ xX]\][ \t]+)?", M);
    private static readonly TranscriptRx Rule = new(@"^[ \t]*(?:-{3,}|\*{3,}|_{3,})[ \t]*$", M);
    /// <summary>
    /// [\s\S] lets bold span lines, and \1 requires the closer to match the opener.
    /// </summary>
    private static readonly TranscriptRx Strong = new(@"(\*\*|__)(?=\S)([\s\S]*?\S)\1");
    /// <summary>
    /// The lookarounds keep a single * or _ inside a word, as in snake_case, from being read as
    /// emphasis.
    /// </summary>
    private static readonly TranscriptRx Emphasis = new(@"(?<![\w*])([*_])(?=\S)([^*_\n]*?\S)\1(?![\w*])");
    private static readonly TranscriptRx Strike = new(@"~~(?=\S)([^~\n]*?\S)~~");
    private static readonly TranscriptRx Code = new(@"`+([^`\n]+)`+");
    /// <summary>
    /// Matches a table separator row such as |---|:--:|, together with its newline.
    /// </summary>
    private static readonly TranscriptRx TableRule = new(@"^[ \t]*\|?[ \t]*:?-{2,}:?[ \t]*(?:\|[ \t]*:?-{2,}:?[ \t]*)*\|?[ \t]*$\n?", M);
    private static readonly TranscriptRx Pipes = new(@"[ \t]*\|[ \t]*");

    public static string Plain(string markdown) {
        markdown = SummarizingBlocks(MathText.Spoken(markdown));
        // Returns early when no markup character appears.
        if (!markdown.Any("*_`#[>~|-".Contains)) return markdown;
        var plain = Fence.Replace(markdown, "");
        // Images are handled before links; otherwise Link would take the [alt](src) inside
        // ![alt](src) and leave the ! behind.
        plain = Image.Replace(plain, "$1");
        plain = Link.Replace(plain, "$1");
        plain = TableRule.Replace(plain, "");
        plain = Rule.Replace(plain, "");
        plain = Heading.Replace(plain, "");
        plain = Quote.Replace(plain, "");
        plain = Bullet.Replace(plain, "$1");
        // Strong runs before Emphasis, so Emphasis only sees single markers.
        plain = Strong.Replace(plain, "$2");
        plain = Emphasis.Replace(plain, "$2");
        plain = Strike.Replace(plain, "$1");
        plain = Code.Replace(plain, "$1");
        if (plain.Contains('|'))
            plain = string.Join("\n", plain.Split('\n').Select(line => {
                var t = TxText.TrimSpaces(line);
                return t.StartsWith('|') || t.EndsWith('|') ? Pipes.Replace(t.Trim('|', ' ', '\t'), ", ") : line;
            }));
        return plain.Trim();
    }

    /// A block too long to read aloud is named — what it is, how long, and where it
    /// begins — and the rest is left out. An unfinished block to the last line: one
    /// that is still being written reads the same way the finished one will.
    public static string SummarizingBlocks(string markdown) {
        string Plural(int s, string word) => $"{s} {word}{(s == 1 ? "" : "s")}";
        string[] Cells(string line) => TxText.TrimSpaces(line).Trim('|').Split('|')
                                             .Select(TxText.TrimSpaces).ToArray();
        if (!markdown.Contains("```") && !markdown.Contains("~~~") && !markdown.Contains('|')) return markdown;
        var lines = markdown.Split('\n');
        var out_ = new List<string>();
        for (int index = 0; index < lines.Length;) {
            var line = lines[index];
            var trimmed = TxText.TrimSpaces(line);
            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal)) {
                // Records the exact run of marker characters, such as four backticks, which the
                // closing fence must match.
                var opening = new string(trimmed[0], trimmed.TakeWhile(c => c == trimmed[0]).Count());
                var language = CodeLanguage.Label(trimmed[opening.Length..]);
                var code = new List<string>();
                index++;
                while (index < lines.Length) {
                    var l = TxText.TrimSpaces(lines[index]);
                    // A closing fence must consist only of the marker character and have at least
                    // as many as the opener.
                    if (l.StartsWith(opening, StringComparison.Ordinal) && l.Trim(opening[0]).Length == 0) break;
                    code.Add(lines[index]); index++;
                }
                // Steps past the closing fence. An unclosed block runs to the end, where index
                // passes lines.Length and the loop stops.
                index++;
                while (code.Count > 0 && TxText.TrimSpaces(code[^1]).Length == 0) code.RemoveAt(code.Count - 1);
                // A block holding only blank lines is dropped entirely.
                if (code.Count == 0) continue;
                var head = "Code, " + (language is null ? "" : language + ", ") + Plural(code.Count, "line");
                // Collapses every whitespace run to one space, then keeps at most CodePreview
                // characters. A three-line block reads "Code, " plus the label if there is one,
                // then "3 lines: ...".
                var body = string.Join(" ", string.Join(" ", code).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                out_.Add(head + ": " + (body.Length > CodePreview ? body[..CodePreview] : body));
                continue;
            }
            // A table needs a pipe row followed directly by a separator row.
            if (trimmed.Contains('|') && index + 1 < lines.Length
                && TableRule.Test(lines[index + 1]) && lines[index + 1].Contains('|')) {
                var columns = Cells(line);
                var rows = 0;
                int look = index + 2;
                // Body rows run until a line with no pipe or a blank line. A header "a|b", a rule
                // and two rows give "Table, 2 rows, 2 columns. a, b".
                while (look < lines.Length && lines[look].Contains('|') && TxText.TrimSpaces(lines[look]).Length > 0) { rows++; look++; }
                var head = columns.Where(c => c.Length > 0).ToList();
                out_.Add("Table, " + Plural(rows, "row") + ", " + Plural(columns.Length, "column")
                         + (head.Count == 0 ? "" : ". " + string.Join(", ", head)));
                index = look;
                continue;
            }
            out_.Add(line);
            index++;
        }
        return string.Join("\n", out_);
    }

    /// <summary>
    /// The maximum number of code characters read aloud for each block.
    /// </summary>
    public const int CodePreview = 300;
}

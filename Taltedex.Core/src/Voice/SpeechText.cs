using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Voice;

/// <summary>
/// Reply Read Aloud's text machinery.
/// </summary>
public static class SpeechText
{
    /// <summary>Shortest sentence released on its own; shorter ones ride along with the next.</summary>
    public const int MinSentence = 24;

    private static Regex R(string pattern, RegexOptions options = RegexOptions.None) =>
        new(pattern, options | RegexOptions.CultureInvariant);

    /// <summary>
    /// Markdown → plain prose for a blind listener: code, links, bullets, headings, markup sigils
    /// and URLs are dropped or unwrapped. Paragraph breaks become sentence boundaries and single
    /// line breaks become spaces; a bare <c>MEDIA:</c> path nobody can act on from audio is culled
    /// here.
    /// </summary>
    public static string SanitizeForSpeech(string text)
    {
        // Line-anchored steps run first, while line breaks still exist. Directive lines go, tables
        // shrink to their header, and a line-ending colon becomes a stop, so "Steps:" above a list
        // is read as a sentence of its own.
        var cleaned = LineFinalColon.Replace(SummarizeTables(DirectiveLine.Replace(text, "")), ".");
        cleaned = NormalizeLineBreaks(cleaned);
        cleaned = FencedCode.Replace(cleaned, "");
        cleaned = ThinkingPrefix.Replace(cleaned, " ");
        // Links are unwrapped before bare URLs are removed. Otherwise the URL pattern would
        // swallow the link's closing parenthesis, and the link would no longer match.
        cleaned = MarkdownLink.Replace(cleaned, "$1");
        cleaned = InlineCode.Replace(cleaned, "$1");
        cleaned = Url.Replace(cleaned, "");
        // The lazy path stops before trailing punctuation, so "see MEDIA:/a/b.png." becomes "see."
        // and keeps its sentence end.
        cleaned = MediaPath.Replace(cleaned, "");

        cleaned = WithoutEmoji(cleaned);
        // Every line break is a space by now, so this and Bullet match only at the very start of
        // the text. Other '#' signs fall to Markup.
        cleaned = Heading.Replace(cleaned, "");
        cleaned = Markup.Replace(cleaned, "");
        cleaned = Bullet.Replace(cleaned, "");
        cleaned = TrailingColon.Replace(cleaned, ".");
        cleaned = Whitespace.Replace(cleaned, " ");
        // A stop standing alone after sentence punctuation or at the start is dropped. For
        // example, a paragraph break after a removed code block leaves "Done. . Next", which
        // becomes "Done. Next".
        cleaned = OrphanStop.Replace(cleaned, "");

        return cleaned.Trim();
    }

    /// <summary>
    /// Markdown-table blocks → their header spoken as prose: the header's nonempty cells joined
    /// by ", ", closed with "." unless the last cell already ends in <c>.!?:</c>. Delimiter and
    /// body rows are dropped; every other line is kept as it is.
    /// </summary>
    public static string SummarizeTables(string text)
    {
        var kept = new List<string>();
        foreach (var (line, kind, cells) in TableLines(text))
        {
            if (kind == TableLineKind.Plain)
                kept.Add(line);
            else if (kind == TableLineKind.Header)
            {
                var header = TableHeader(cells);
                if (header is { Length: > 0 })
                    kept.Add(header);
            }
            // body and delimiter rows are dropped
        }
        return string.Join("\n", kept);
    }

    /// <summary>
    /// Every line of the text in source order, each marked as plain or as a table's header,
    /// delimiter or body row, with the row's cells (<see cref="SummarizeTables"/> keeps the
    /// original text, so the consumer defines what summarizing means).
    /// </summary>
    internal static IEnumerable<(string Raw, TableLineKind Kind, IReadOnlyList<string> Cells)> TableLines(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        var i = 0;
        while (i < lines.Length)
        {
            var line = lines[i++];
            // A line is a header only when the next line is a delimiter row with as many cells and
            // the same quote depth. The last line can never be a header.
            if (i == lines.Length || ParseRow(lines[i]) is not { } delimiter || !IsDelimiter(delimiter) ||
                ParseRow(line) is not { } header || header.Cells.Count != delimiter.Cells.Count ||
                header.Depth != delimiter.Depth)
            {
                yield return (line, TableLineKind.Plain, []);
                continue;
            }

            yield return (line, TableLineKind.Header, header.Cells);
            yield return (lines[i++], TableLineKind.Delimiter, delimiter.Cells);
            // Body rows are not held to the header's cell count. The first line that isn't a row
            // at the table's depth ends the table.
            while (i < lines.Length && ParseRow(lines[i]) is { } body && body.Depth == delimiter.Depth)
                yield return (lines[i++], TableLineKind.Body, body.Cells);
        }
    }

    internal enum TableLineKind { Plain, Header, Delimiter, Body }

    /// <param name="Depth">Blockquote levels in front of the row — a table inside a quote is
    /// still a table ("> a | b").</param>
    private sealed record TableRow(int Depth, List<string> Cells);

    /// <summary>
    /// A GFM table row: at least two cells split by pipes that are not escaped by an odd
    /// backslash run in front of them, OR a single cell closed by its own dangling pipe
    /// ("| a |"). Blockquote markers, each preceded by at most three spaces, count into
    /// <see cref="TableRow.Depth"/>; four spaces or a tab make the line code, not a row.
    /// </summary>
    private static TableRow? ParseRow(string line)
    {
        if (!line.Contains('|'))
            return null;

        var rest = line.AsSpan();
        var depth = 0;
        while (true)
        {
            var spaces = 0;
            while (StartsWithMarker(rest, ' '))
            {
                if (++spaces > 3)
                    return null; // four spaces: indented code, not a quote
                rest = rest[1..];
            }
            if (StartsWithMarker(rest, '\t')) // a tab is an indent too
                return null;
            if (!StartsWithMarker(rest, '>'))
                break;

            depth++;
            rest = rest[1..];
            if (StartsWithMarker(rest, ' '))
                rest = rest[1..];
        }
        // Trailing whitespace is cut so that a closing pipe still ends the row and leaves no empty
        // cell behind it.
        rest = rest.TrimEnd();

        var cells = new List<string>();
        var start = 0;
        var escaped = false;
        var sawCell = false;
        for (var i = 0; i < rest.Length;)
        {
            // Stepping by text element keeps a pipe or backslash that fuses with a following mark
            // from acting as syntax.
            var n = StringInfo.GetNextTextElementLength(rest[i..]);
            if (n == 1 && rest[i] == '\\')
            {
                // Only the parity of a backslash run counts: two before a pipe cancel out and it
                // still splits, while three escape it.
                escaped = !escaped;
                i++;
                continue;
            }
            if (n == 1 && rest[i] == '|' && !escaped)
            {
                if (i == 0)
                    sawCell = true; // leading empty cell ("| a | b"), dropped with its pipe
                else
                    cells.Add(TrimCell(rest[start..i]));
                start = i + 1;
            }
            escaped = false;
            i += n;
        }
        if (start == 0)
            return null; // not a row at all — every path to one sets start past a pipe
        var closed = start == rest.Length;
        if (!closed || cells.Count == 0)
            cells.Add(TrimCell(rest[start..])); // the unterminated (or ended-empty) final cell
        // "a | b" and "| a |" are rows, but "a |" and "| a" are not. A single cell needs both a
        // leading and a closing pipe.
        return cells.Count >= 2 || sawCell && closed ? new(depth, cells) : null;
    }

    /// <summary>A cell's escaped pipes (<c>\|</c>) replaced by <paramref name="replacement"/>,
    /// except where the pipe forms one glyph with what follows it.</summary>
    internal static string ReplaceTableEscapes(string cell, string replacement) =>
        cell.Contains(@"\|", StringComparison.Ordinal)
            ? EscapedPipe.Replace(cell, m =>
            {
                var at = m.Index + 1;
                if (StringInfo.GetNextTextElementLength(cell, at) == 1)
                    return replacement; // an ordinary "\|"
                // Here the pipe fuses with the code point after it. The escape is left as written
                // only when that code point, set after a heart and before a ZWJ and a second
                // heart, makes the probe a single text element.
                var ligature = "❤" + Rune.GetRuneAt(cell, at + 1) + "\u200D❤";
                return StringInfo.GetNextTextElementLength(ligature) == ligature.Length
                    ? m.Value // left as written
                    : replacement;
            })
            : cell;

    /// <summary>A header's cells, each with its escaped pipes spoken as a space
    /// (<see cref="ReplaceTableEscapes(string,string)"/>), its nonempty parts joined with ", ",
    /// the header's sentence capped with "." when the last cell doesn't already end in
    /// <c>.!?:</c>.</summary>
    private static string TableHeader(IReadOnlyList<string> cells)
    {
        var header = string.Join(", ",
            cells.Select(c => TrimCell(ReplaceTableEscapes(c, " "))).Where(c => c.Length > 0));
        // An empty header stays empty so SummarizeTables drops it. "| Name | Age |" gives "Name,
        // Age.", while a last cell ending in "?" keeps its own mark.
        return header.Length is 0 || ".!?:".Contains(header[^1]) ? header : header + ".";
    }

    private static bool IsDelimiter(TableRow row) =>
        row.Cells.All(c => TableDelimiter.IsMatch(c));

    /// <summary>Trim the leading and trailing space, tab and zero-width-space runs a reader
    /// shouldn't hear as pauses — nothing else (no internal collapsing).</summary>
    private static string TrimCell(ReadOnlySpan<char> cell)
    {
        // Zero-width space is a format character and tab a control character, not space
        // separators, so both are named here.
        static bool Space(char c) => c is '\t' or '\u200B' ||
            char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
        int start = 0, end = cell.Length;
        while (start < end && Space(cell[start])) start++;
        while (end > start && Space(cell[end - 1])) end--;
        return cell[start..end].ToString();
    }

    private static bool StartsWithMarker(ReadOnlySpan<char> row, char marker) =>
        row is not [] && row[0] == marker &&
        StringInfo.GetNextTextElementLength(row) == 1;

    /// <summary>
    /// An unclosed fence runs to the end of the text, so a reply cut off mid-block loses its
    /// unfinished code.
    /// </summary>
    private static readonly Regex FencedCode = R(@"```[\s\S]*?(?:```|\z)");

    private static readonly Regex InlineCode = R(@"`([^`]+)`");

    private static readonly Regex MarkdownLink = R(@"\[([^\]]+)\]\(([^)]+)\)");

    private static readonly Regex ParagraphBreak = R(@"[ \t]*\n{2,}[ \t]*");

    /// <summary>
    /// Closers after the stop are kept. "Done.**", a blank line, then "Next" becomes "Done.**
    /// Next", and Markup later leaves "Done. Next".
    /// </summary>
    private static readonly Regex PunctuatedParagraphBreak = R(@"([.!?])([*_~`>""'’”)}\]]*)[ \t]*\n{2,}[ \t]*");

    private static readonly Regex SoftBreak = R(@"[ \t]*\n[ \t]*");

    private static readonly Regex MediaPath = R(@"[ \t]*MEDIA:\S+?(?=[.,;:!?)\]]*(?:\s|\z))");

    /// <summary>
    /// The optional \r is matched because this step runs before line endings are normalized, and $
    /// matches only before \n.
    /// </summary>
    private static readonly Regex DirectiveLine = R(@"^[ \t]*::[a-z][\w-]*\{[^}\n]*\}[ \t]*\r?$", RegexOptions.Multiline);

    private static readonly Regex LineFinalColon = R(@":\s*$", RegexOptions.Multiline);

    /// <summary>
    /// Without Multiline, this matches only at the start of the text, and it needs three literal
    /// dots.
    /// </summary>
    private static readonly Regex ThinkingPrefix = R(@"^\s*(?:\([^)\n]{1,48}\)\s*)?(?:processing|thinking|reasoning|analyzing|pondering|contemplating|musing|cogitating|ruminating|deliberating|mulling|reflecting|computing|synthesizing|formulating|brainstorming)\.\.\.\s*", RegexOptions.IgnoreCase);

    private static readonly Regex Url = R(@"\bhttps?://\S+?(?=[.,;:!?)\]]*(?:\s|\z))", RegexOptions.IgnoreCase);

    private static readonly Regex HyphenBreak = R(@"(\p{L})-\n(\p{L})");

    private static readonly Regex Heading = R(@"^#{1,6}\s+", RegexOptions.Multiline);

    private static readonly Regex Markup = R(@"[*_~>#]");

    private static readonly Regex Bullet = R(@"^\s*[-+*]\s+", RegexOptions.Multiline);

    private static readonly Regex TrailingColon = R(@":\s*\z");

    private static readonly Regex Whitespace = R(@"\s+");

    private static readonly Regex OrphanStop = R(@"(?:(?<=[.!?…])\s+|^\s*)\.(?=\s|\z)");

    /// <summary>
    /// TrimCell keeps \v, \f, U+0085 and the line and paragraph separators, so one such character
    /// may trail a delimiter cell.
    /// </summary>
    private static readonly Regex TableDelimiter = R(@"\A:?-{3,}:?[\v\f\u0085\u2028\u2029]?\z");

    private static readonly Regex EscapedPipe = R(@"\\\|");

    /// <summary>
    /// Trailing whitespace is required after a Latin stop, and a full-width stop needs some following
    /// text, so a stop at the very end of the buffer waits for more text or a flush, and "3.5" is
    /// never cut.
    /// </summary>
    private static readonly Regex SentenceEnd = R(@"[.!?…]+[""'”’)\]]*\s+|(?>[。！？]+[""'”’)\]]*)(?:\s+|(?=\S))");

    private static readonly Regex ClosedCodeBlock = R(@"```[\s\S]*?```");

    /// <summary>
    /// Closed code blocks replaced by a line break; the text before the first remaining (unclosed)
    /// fence is the prose, the rest from that fence on is the code.
    /// </summary>
    public static (string Prose, string Code) WithoutCodeBlocks(string text)
    {
        // A closed block's language tag is code too — strip the whole block first, then split on
        // the leftover opening fence.
        var closed = ClosedCodeBlock.Replace(text, "\n");
        var idx = closed.IndexOf("```", StringComparison.Ordinal);
        return idx < 0 ? (closed, "") : (closed[..idx], closed[idx..]);
    }

    /// <summary>
    /// Sentences of at least <paramref name="minimum"/> text elements once trimmed (shorter runs
    /// accumulate) and the remainder; <paramref name="flush"/> releases the final cut.
    /// </summary>
    public static SentenceCut CutSentences(string buffer, bool flush, int minimum = MinSentence)
    {
        var sentences = new List<string>();
        var cutAt = 0;
        foreach (Match match in SentenceEnd.Matches(buffer))
        {
            var end = match.Index + match.Length;
            var sentence = buffer[cutAt..end].Trim();
            // A short run is not released and cutAt stays put, so it is prefixed to the next
            // sentence. With 24, "Hi there. This is the second one. " yields a single sentence.
            if (new StringInfo(sentence).LengthInTextElements < minimum)
                continue; // let the next sentence ride along
            sentences.Add(sentence);
            cutAt = end;
        }

        var rest = buffer[cutAt..];
        if (flush)
        {
            var tail = rest.Trim();
            // On flush the remainder is released however short, but a whitespace-only remainder is
            // dropped.
            if (tail.Length > 0)
                sentences.Add(tail);
            rest = "";
        }
        return new(sentences, rest);
    }

    /// <summary>
    /// Collapse the model's mid-sentence wrap breaks before they're mistaken for paragraphs: a
    /// hyphen between two letters across a line break rejoins without the hyphen, and a lone
    /// newline becomes a single space, so "this\nfeature" is not read as "this. feature". A
    /// blank line still gets its sentence boundary — after sentence punctuation just a space,
    /// elsewhere ". ".
    /// </summary>
    private static string NormalizeLineBreaks(string text)
    {
        var t = text.Replace("\r\n", "\n").Replace('\r', '\n');
        t = HyphenBreak.Replace(t, "$1$2");
        t = PunctuatedParagraphBreak.Replace(t, "$1$2 ");
        t = ParagraphBreak.Replace(t, ". ");
        return SoftBreak.Replace(t, " ");
    }

    /// <summary>
    /// Strip emoji from prose. Each run of consecutive emoji code points turns into a single
    /// space: position marked, nothing spoken. The result is left unsquashed —
    /// <see cref="SanitizeForSpeech"/>'s whitespace step owns that, once, at the end of the pipeline.
    /// </summary>
    private static string WithoutEmoji(string text)
    {
        var kept = new StringBuilder(text.Length);
        var inEmoji = false;
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsEmoji(rune.Value))
            {
                // A run of emoji, including ZWJ and VS16, leaves exactly one space, so two
                // adjacent emoji between words still leave a single gap.
                if (!inEmoji)
                    kept.Append(' ');
                inEmoji = true;
                continue;
            }
            inEmoji = false;
            kept.Append(rune.ToString()); // a surrogate pair's runes must not split
        }
        return kept.ToString();
    }

    /// <summary>
    /// Whether a code point renders as an emoji glyph rather than prose a screen reader may speak.
    /// </summary>
    private static bool IsEmoji(int rune) =>
        rune is >= 0x2600 and <= 0x27BF or 0xFE0F // misc symbols, dingbats, VS16
            or (>= 0x1F000 and <= 0x1FAFF) // mahjong → emoticons, the supplemental symbols
            or (>= 0xE0020 and <= 0xE007F) // tag characters: invisible, never spoken
            or 0x200D; // ZWJ, in case a ligature's parts arrived separately
}

/// <summary>
/// One <see cref="SpeechText.CutSentences"/> pass: the sentences ready to voice, and the text
/// still waiting for its end.
/// </summary>
public sealed record SentenceCut(IReadOnlyList<string> Sentences, string Rest);

/// <summary>
/// Accumulates streamed deltas and releases sentence-sized speakable cuts
/// (see <see cref="SpeechText"/>).
/// </summary>
public sealed class SentenceBuffer
{
    private string _buffer = "";

    /// <summary>
    /// Sentences ready to voice (see <see cref="SentenceCut.Sentences"/>).
    /// </summary>
    public IReadOnlyList<string> Append(string delta)
    {
        // The pending remainder is rescanned together with the delta, so a stop split across two
        // deltas is still found.
        var cut = SpeechText.CutSentences(_buffer + delta, flush: false);
        _buffer = cut.Rest;
        return cut.Sentences;
    }

    /// <summary>
    /// Releases the final cut (see <see cref="SentenceCut.Sentences"/>).
    /// </summary>
    public IReadOnlyList<string> Flush()
    {
        var cut = SpeechText.CutSentences(_buffer, flush: true);
        _buffer = "";
        return cut.Sentences;
    }
}

/*
 * Classifies markdown text as Simple, Deep or TooComplex in one forward pass over its lines,
 * without building a document. Evaluate hands the text to Scan. Scan returns TooComplex as soon as
 * any hard cap is crossed. Otherwise it reports Deep if some line passed a softer threshold. The
 * delimiter and bracket counters and the open fence carry state from line to line.
 * ShouldRenderPlainText adds a plain length check to that verdict.
 */
namespace Taltedex.Core.Transcripts;

/// <summary>
/// A cheap up-front estimate of how hard a markdown source is to render.
/// </summary>
/// <remarks>
/// The scan is linear in the text and allocation free. It is an estimate,
/// not a tiling of the document: the counters reset at blank lines,
/// container markers and headings, and fenced lines skip the delimiter and
/// bracket budgets.
/// </remarks>
public static class MarkdownComplexity
{
    /// <summary>Container-marker depth on one line past which the text is too complex.</summary>
    public const int MaxNesting = 32;

    /// <summary>Leading indentation, in columns, allowed on a line that opens a container.</summary>
    /// <remarks>Tabs count four columns.</remarks>
    public const int MaxListIndent = 128;

    /// <summary>Emphasis marks counted per block before the text is too complex.</summary>
    public const int MaxDelimiters = 500;

    /// <summary>Bracket and angle positions counted per block before the text is too complex.</summary>
    public const int MaxBrackets = 1000;

    /// <summary>Longest run of one '*' or '_' mark allowed outside a fence.</summary>
    public const int MaxDelimiterRun = 256;

    /// <summary>Longest run of one whitespace, emphasis or fence mark allowed anywhere.</summary>
    public const int MaxRun = 1000;

    /// <summary>Container-marker depth that makes the document Deep without blocking the render.</summary>
    private const int DeepNesting = 12;

    /// <summary>Emphasis run length that makes the document Deep without blocking the render.</summary>
    private const int DeepRun = 24;

    /// <summary>Delimiter count that makes the document Deep without blocking the render.</summary>
    private const int DeepDelimiters = 64;

    /// <summary>Text length above which the text is rendered as plain text.</summary>
    public const int PlainTextLimit = 200_000;

    /// <summary>Whether <paramref name="text"/> is longer than <see cref="PlainTextLimit"/>.</summary>
    public static bool ExceedsPlainTextLimit(string text) => text.Length > PlainTextLimit;

    /// <summary><c>true</c> when the scan hit one of the caps.</summary>
    public static bool IsTooComplex(string text) => Evaluate(text) == Verdict.TooComplex;

    /// <summary>Outcome of <see cref="Evaluate"/>.</summary>
    public enum Verdict
    {
        /// <summary>Within every threshold.</summary>
        Simple,

        /// <summary>Past a soft threshold, but within the caps.</summary>
        Deep,

        /// <summary>Past one of the caps; the text is shown as plain text.</summary>
        TooComplex
    }

    /// <summary>Combined text-length + density check.</summary>
    public static bool ShouldRenderPlainText(string text) => ExceedsPlainTextLimit(text) || IsTooComplex(text);

    /// <summary>Classifies <paramref name="text"/> without rendering it.</summary>
    public static Verdict Evaluate(string text) => Scan(text.AsSpan());

    private static Verdict Scan(ReadOnlySpan<char> b)
    {
        // Only tab and space count as whitespace here, so other Unicode spaces are treated as
        // ordinary characters.
        static bool Space(int c) => c == '\t' || c == ' ';

        // Letters, digits and anything past ASCII.
        static bool Word(int c) => (uint)((c | 0x20) - 'a') <= 'z' - 'a' || (uint)(c - '0') <= 9 || c >= 0x80;

        // fence holds the three marks that opened the current fence, or null outside one.
        var n = b.Length;
        (int, int, int)? fence = null;
        var delims = 0;
        var brackets = 0;
        bool deep = false;

        // The bound is i <= n, so empty text, or text ending in '\n', still yields a final empty
        // line that resets the counters. Setting i to core + 1 ends the loop once core reaches n.
        for (var i = 0; i <= n;)
        {
            // Line [i, end): end stops short of '\n' and of a trailing '\r'. col is the
            // width of the leading whitespace, tabs counting four.
            var core = i;
            while (core < n && b[core] != '\n')
            {
                core++;
            }

            // For a CRLF line "ab\r\n", end stops before the '\r', giving a line of length 2.
            var end = core > i && b[core - 1] == '\r' ? core - 1 : core;
            var j = i;
            var col = 0;
            while (j < end && Space(b[j]))
            {
                // For example, " \t x" gives col 1 + 4 + 1 = 6.
                col += b[j] == '\t' ? 4 : 1;
                j++;
            }

            // At returns -1 past the end, so a short line such as "``" cannot match a fence and
            // these reads never throw.
            var fencePrefix = (b.At(j), b.At(j + 1), b.At(j + 2));
            var opensOrCloses = fencePrefix is ('`', '`', '`') or ('~', '~', '~');

            // Inside a fence only the run check below applies. A fence closes only on a line
            // starting with the same three marks, so "~~~" does not close a "```" fence.
            if (fence is { } open)
            {
                // Fenced lines skip the delimiter and bracket budgets.
                if (opensOrCloses && fencePrefix == open)
                {
                    fence = null;
                }
            }
            else if (opensOrCloses)
            {
                fence = fencePrefix;
            }
            else if (j == end)
            {
                // A blank line ends the block, so the inline budgets start again from zero.
                delims = 0;
                brackets = 0;
            }
            else
            {
                // depth counts stacked markers at the start of the line: '>', a '*', '+' or '-'
                // followed by a space, and ordered markers. "> > - item" gives depth 3.
                var depth = 0;
                var pos = j;
                while (pos < end)
                {
                    var mark = b[pos];
                    if (mark == '>')
                    {
                        pos++;
                    }
                    else if (mark is '*' or '+' or '-' && pos + 1 < end && Space(b[pos + 1]))
                    {
                        pos += 2;
                    }
                    else if (mark is >= '0' and <= '9')
                    {
                        // An ordered marker takes at most nine digits, then ')' or '.', then a
                        // space. "12. x" moves pos past that space. A tenth digit, or "12.x",
                        // stops the marker scan instead.
                        var d = pos + 1;
                        while (d < end && d - pos < 9 && b[d] is >= '0' and <= '9')
                        {
                            d++;
                        }

                        if (!(d < end && b[d] is ')' or '.' && d + 1 < end && Space(b[d + 1])))
                        {
                            break;
                        }

                        pos = d + 2;
                    }
                    else
                    {
                        break;
                    }

                    // Spaces after each marker are skipped, so "-   -  x" counts two markers.
                    depth++;
                    while (pos < end && Space(b[pos]))
                    {
                        pos++;
                    }
                }

                if (depth > MaxNesting)
                {
                    return Verdict.TooComplex;
                }

                if (depth > DeepNesting)
                {
                    deep = true;
                }

                // Deep indentation under a container marker is capped whatever the depth.
                if (depth > 0 && col > MaxListIndent)
                {
                    return Verdict.TooComplex;
                }

                // Container markers and headings start a fresh inline count.
                if (depth > 0 || (pos < end && b[pos] == '#'))
                {
                    delims = 0;
                    brackets = 0;
                }

                // '|' is tested at j, before any markers, so only lines that begin with it are
                // skipped.
                if (j < end && b[j] == '|')
                {
                    // Table rows are not counted.
                }
                else
                {
                    for (var k = pos; k < end; k++)
                    {
                        var c = b[k];
                        if (c is '*' or '_')
                        {
                            // Only marks that could open or close emphasis count.
                            if (c == '*' ? k + 1 < end && !Space(b[k + 1]) : !Word(b.At(k - 1)))
                            {
                                delims++;
                            }
                        }
                        else if (c is '<' or '[')
                        {
                            // Only opening '<' and '[' are counted, so each link or tag costs one.
                            brackets++;
                        }

                        // The caps are tested after every character, so the scan stops at the
                        // first position that overflows.
                        if (delims > MaxDelimiters || brackets > MaxBrackets)
                        {
                            return Verdict.TooComplex;
                        }
                    }

                    if (delims > DeepDelimiters)
                    {
                        deep = true;
                    }
                }
            }

            // Runs of one whitespace, emphasis or fence mark: any run past MaxRun is cut,
            // and so is a '*' or '_' run past MaxDelimiterRun outside a fence.
            var prev = -1;
            var run = 0;
            // This check covers every line, fenced or not, from its first column.
            for (var k = i; k < end; k++)
            {
                var ch = b[k];
                if (ch == prev)
                {
                    run++;
                    // The fence test sees the state after this line was handled, so the line
                    // opening a fence escapes the 256 cap and the closing line does not. On an
                    // ordinary line, 257 '*' in a row give TooComplex, while 25 give Deep.
                    if (run > MaxRun || (run > MaxDelimiterRun && fence == null && ch is '*' or '_'))
                    {
                        return Verdict.TooComplex;
                    }

                    if (run > DeepRun && ch is '*' or '_')
                    {
                        deep = true;
                    }
                }
                else
                {
                    // Any other character sets prev to -1, which no character equals, so it never
                    // continues a run.
                    prev = ch is '\t' or ' ' or '*' or '_' or '`' or '~' ? ch : -1;
                    run = 1;
                }
            }

            // This steps over the '\n'. When core is n, it pushes i past n and ends the loop.
            i = core + 1;
        }

        return deep ? Verdict.Deep : Verdict.Simple;
    }

    // Out-of-range reads as -1.
    internal static int At(this ReadOnlySpan<char> span, int i)
        => i < 0 || i >= span.Length ? -1 : span[i];
}

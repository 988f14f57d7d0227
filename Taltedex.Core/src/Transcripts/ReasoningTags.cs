using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>How a reply's reasoning comes apart from its answer.
/// Reasoning reaches a transcript two ways, and the pairing is fixed
/// per agent (agent.md S4.5): a model that thinks out loud writes
/// <c>&lt;think&gt;...&lt;/think&gt;</c> into its reply, which is
/// reasoning represented as visible text, and an agent that says which
/// parts reason sends a line reply the transcript re-attributes
/// afterward (S4.6). Either way the agent posts one reply and the GUI
/// shows it as part of that reply (agent.md S2.3): reasoning is a
/// collapsed group, the answer after it is the text. The elements are
/// the ones agents were observed emitting, plus the spellings a hosted
/// runtime's parser reads.</summary>
public static class ReasoningTags
{
    /// <summary>
    /// These names go into a regex unescaped and into closing-tag searches, so they must be plain
    /// word characters. A tag with attributes, such as "&lt;think x&gt;", never matches.
    /// </summary>
    public const string Names =
        "think|thinking|reasoning|thought|reasoning_scratchpad|scratchpad|analysis";

    private static readonly Regex OpenTag = new(
        "<(" + Names + ")>", RegexOptions.IgnoreCase);

    /// <summary>Whether the text is nothing but reasoning: empty, or
    /// nothing left once its reasoning blocks are taken out, as with a
    /// <c>&lt;think&gt;</c> block left empty by an agent that named
    /// the parts it reasons with instead of writing inline (S4.6).</summary>
    public static bool IsBlank(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return true;
        }
        // Text with no '<' cannot hold a tag. Because Strip is called without streaming, an
        // unclosed block only counts when it comes first.
        return trimmed.Contains('<') && Strip(trimmed).Trim().Length == 0;
    }

    /// <summary>The text without its reasoning blocks: closed blocks,
    /// and a trailing block cut off where <paramref name="streaming"/>
    /// says the reply is still being written. Code stays code: a block
    /// inside a <c>```</c> fence, or inside an inline <c>`</c> span, is kept
    /// as written (agent.md S4.5, §4.2.3).</summary>
    public static string Strip(string text, bool streaming = false)
    {
        if (!text.Contains('<'))
        {
            return text;
        }
        var code = CodeRanges(text);
        var cuts = new List<(int Start, int Length)>();
        var cursor = 0;
        while (cursor < text.Length)
        {
            var open = OpenTag.Match(text, cursor);
            if (!open.Success)
            {
                break;
            }
            // Code keeps a block tag as it was written (§4.2.4).
            if (code.Any(
                    r => open.Index >= r.Start && open.Index < r.Start + r.Length)
                || InInlineCode(text, open.Index))
            {
                // Only the tag itself is skipped, so a real block later on is still found.
                cursor = open.Index + open.Length;
                continue;
            }
            var name = open.Groups[1].Value;
            var contentStart = open.Index + open.Length;
            // The first closing tag of the same name ends the block. In
            // "<think>a<think>b</think>c</think>", the result is "c</think>".
            var close = text.IndexOf(
                "</" + name + ">", contentStart, StringComparison.OrdinalIgnoreCase);
            if (close >= 0)
            {
                // A closed block takes the spaces and tabs after it, and
                // the newline ending its line, out with it.
                var end = close + name.Length + "</>".Length;
                while (end < text.Length && text[end] is '\t' or ' ') end++;
                if (end < text.Length && text[end] == '\n') end++;
                cuts.Add((open.Index, end - open.Index));
                cursor = end;
                continue;
            }
            // An unclosed block is cut when streaming if it opens its line. When the text is
            // finished, it is cut only if nothing comes before it. Otherwise, as in "use <think>
            // here", it stays as text.
            if (streaming ? StartsLine(text, open.Index)
                          : text[..open.Index].Trim().Length == 0)
            {
                var start = open.Index;
                // Indentation before the tag goes out with the block.
                while (start > 0 && text[start - 1] is '\t' or ' ')
                {
                    start--;
                }
                cuts.Add((start, text.Length - start));
                // An unclosed block runs to the end, so nothing after it is searched.
                break;
            }
            cursor = contentStart;
        }
        if (cuts.Count == 0)
        {
            return text;
        }
        var result = new StringBuilder(text);
        // Cuts are ascending and do not overlap. Removing from the back keeps the earlier starts
        // valid.
        for (var i = cuts.Count - 1; i >= 0; i--)
        {
            result.Remove(cuts[i].Start, cuts[i].Length);
        }
        return result.ToString();
    }

    /// <summary>Whether everything between the start of the tag's line
    /// and the tag is spaces and tabs, so the tag opens its line rather
    /// than a block mid-sentence (agent.md S4.5.2).</summary>
    private static bool StartsLine(string s, int index)
    {
        // Reaching the start of the text with only blanks counts as starting a line.
        for (var i = index; i > 0; i--)
        {
            var c = s[i - 1];
            if (c == '\n')
            {
                return true;
            }
            if (c != '\t' && c != ' ')
            {
                return false;
            }
        }
        return true;
    }

    private static bool InInlineCode(string s, int index)
    {
        var ticks = 0;
        for (var i = index; i > 0; i--)
        {
            var c = s[i - 1];
            if (c == '\n')
            {
                break;
            }
            if (c == '`')
            {
                ticks++;
            }
        }
        // An odd number of backticks earlier on the line means the index is inside a span. For
        // example, "`a` <think>" has two, so it is outside.
        return ticks % 2 == 1;
    }

    private static List<(int Start, int Length)> CodeRanges(string s)
    {
        var ranges = new List<(int Start, int Length)>();
        if (!s.Contains("```") && !s.Contains("~~~"))
        {
            return ranges;
        }
        string? fence = null;
        var openStart = 0;
        var cursor = 0;
        // Using <= lets a final empty line after a trailing newline be read. The loop ends at the
        // last line.
        while (cursor <= s.Length)
        {
            var newline = s.IndexOf('\n', cursor);
            var lineEnd = newline < 0 ? s.Length : newline;
            // Trimming lets indented fences count.
            var line = s[cursor..lineEnd].Trim(' ', '\t');
            if (fence is not null)
            {
                // Inside a fence: only a repeat of its fence closes it.
                if (line.StartsWith(fence, StringComparison.Ordinal)
                    && line.Trim(fence[0]).Length == 0)
                {
                    ranges.Add((openStart, lineEnd - openStart));
                    fence = null;
                }
            }
            else if (line.StartsWith("```", StringComparison.Ordinal)
                || line.StartsWith("~~~", StringComparison.Ordinal))
            {
                // The fence is the whole opening run, so "````js" gives "````". Only a line made
                // entirely of that character, at least as long, closes it. A bare "```" does not.
                fence = new string(line.TakeWhile(c => c == line[0]).ToArray());
                openStart = cursor;
            }
            if (newline < 0)
            {
                break;
            }
            cursor = lineEnd + 1;
        }
        if (fence is not null)
        {
            // Unclosed while the reply is still being written: what
            // arrived is code all the same.
            ranges.Add((openStart, s.Length - openStart));
        }
        return ranges;
    }
}

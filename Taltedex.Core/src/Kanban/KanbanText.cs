using System;

namespace Taltedex.Core.Kanban;

/// <summary>The description block as data, so the Add/Markdown/Editing rule is testable.</summary>
public sealed record KanbanDescriptionView(KanbanDescriptionMode Mode, string Text);

/// <summary>Card text helpers — folding, and the description's display markdown.</summary>
public static class KanbanText
{
    /// <summary>How many lines a part shows before it folds.</summary>
    public static int FoldLines(KanbanTextPart part) => part == KanbanTextPart.WorkingUpdate ? 6 : 12;

    /// <summary>Which of the three the description block shows.</summary>
    public static KanbanDescriptionView Description(string? body, string? editing)
        => editing is not null ? new(KanbanDescriptionMode.Editing, editing)
         : (body is { Length: > 0 } ? new(KanbanDescriptionMode.Markdown, Markdown(body)) : new(KanbanDescriptionMode.Add, ""));

    /// <summary>Makes the task body survive commonmark as the display markdown renders it.</summary>
    public static string Markdown(string text)
    {
        // A single newline is a space in commonmark, so the break goes where it is real:
        // a hard break is two spaces at the end of a line.
        // An indented line then opens a code block that nothing closes, and the rest of the card renders
        // as monospace — so a line that starts one is exempt. It may still continue the paragraph above
        // it (the indented-block rule); only a run that would otherwise begin a block is left alone.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // '\0' means no fence is open; otherwise this holds the fence character and width the
        // width of its opening run.
        char fence = '\0';
        int width = 0;
        // An indented line directly under another indented run continues it and must stay put.
        bool inItemText = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var blank = line.Trim().Length == 0;
            if (fence is not '\0')
            {
                // A fence closes only with the same character, a run at least as long, and nothing
                // after it. A block opened with four backticks is not closed by three.
                if (Fence(line) is (var c, var n, var rest) && c == fence && n >= width && rest.Trim().Length == 0) fence = '\0';
                continue;
            }
            if (Fence(line) is (var ch, var len, var info)
                // A backtick fence carrying one anywhere opens no code block — the line renders as inline code,
                // so left unopened the whole paragraph goes through inline parsing with its breaks intact.
                && (ch == '~' || !info.Contains('`')))
            { fence = ch; width = len; inItemText = false; continue; }
            if (blank) continue;
            // A line begins a block when it is first or follows a blank line; only then may
            // indentation open a code block.
            var starts = i == 0 || lines[i - 1].Trim().Length == 0;
            if (Indented(line) && (inItemText || starts))
            { inItemText = true; continue; }
            inItemText = false;
            // Two spaces go on a line only when a non-blank line follows and it has no hard break
            // already. The last line never gets them, so "a\nb" becomes "a  \nb".
            if (i + 1 < lines.Length && lines[i + 1].Trim().Length != 0
                && !line.EndsWith("  ", StringComparison.Ordinal) && !line.EndsWith('\\'))
                lines[i] = line + "  ";
        }
        return string.Join("\n", lines);
    }

    /// <summary>A code block opens at four spaces or a tab; anything less is left alone.</summary>
    static bool Indented(string line) => line.StartsWith('\t') || line.StartsWith("    ", StringComparison.Ordinal);

    /// <summary>A fence: up to three columns of indent, then three or more of a backtick or tilde — never mixed.</summary>
    static (char Char, int Width, string Remainder)? Fence(string line)
    {
        int i = 0;
        while (i < line.Length && i < 4 && line[i] == ' ') i++;
        if (i > 3 || i >= line.Length || line[i] is not ('`' or '~')) return null;
        char c = line[i];
        int j = i;
        while (j < line.Length && line[j] == c) j++;
        // Fewer than three marks is no fence. "````js" gives ('`', 4, "js") and "``x" gives null.
        return j - i < 3 ? null : (c, j - i, line[j..]);
    }
}

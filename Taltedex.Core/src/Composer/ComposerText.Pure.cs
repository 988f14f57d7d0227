using System.Linq;

namespace Taltedex.Core.Composer;

/// <summary>Pure text rules shared by the composer panel.</summary>
public static class ComposerText
{
    /// <summary>
    /// True when the composer's text holds nothing but line breaks and whitespace, with at least one line break.
    /// Pure so the shape is covered without a window.
    /// </summary>
    public static bool IsLeftoverLineBreaks(string text) => text.Any(c => c is '\n' or '\r') && text.Trim().Length == 0;

    /// <summary>The field text for a send: trimmed, attachments appended by the caller.</summary>
    public static string SendText(string text) => text.Trim();

    /// <summary>
    /// Where a dictated prompt goes: it replaces the selection, with a space before it when the text before
    /// does not already end in whitespace; an empty field becomes the prompt alone. Pure so every branch is
    /// covered without a window; the returned pair is (new text, new caret) and the new text is ONE value
    /// the caller replaces the draft with in one write, never typed at the caret.
    /// </summary>
    public static (string Text, int SelectionStart) InsertPrompt(string text, int selectionStart, int selectionLength, string prompt)
    {
        // A whitespace-only field is replaced whole, with the caret placed after the prompt.
        if (string.IsNullOrWhiteSpace(text))
            return (prompt, prompt.Length);
        // Out-of-range positions are clamped. For "abc" with start 5 and length 2, start becomes 3
        // and length 0, so the prompt is appended.
        var start = Math.Clamp(selectionStart, 0, text.Length);
        var length = Math.Clamp(selectionLength, 0, text.Length - start);
        var before = text[..start];
        // For "abc" with the caret at 3 and prompt "x", the result is ("abc x", 5). After "abc "
        // no space is added.
        var separator = before.Length == 0 || char.IsWhiteSpace(before[^1]) ? "" : " ";
        var insertion = separator + prompt;
        return (before + insertion + text[(start + length)..], start + insertion.Length);
    }
}

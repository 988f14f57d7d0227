namespace Taltedex.Core.Browser;

using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>Which slot a field is typed into, and the keyboard it should use.</summary>
public static class BrowserKeyboard
{
    /// <summary>
    /// Picks the slot and keyboard for a field:
    /// <list type="bullet">
    /// <item>a password field gets the <b>password</b> slot on a text keyboard</item>
    /// <item>a username or e-mail field gets the <b>username</b> slot, an e-mail field on an
    ///   e-mail keyboard</item>
    /// <item><b>code</b> is a one-time code, so it gets the code slot on a plain text keyboard</item>
    /// <item>anything else gets the <b>text</b> slot, with the keyboard that suits the field</item>
    /// </list>
    /// </summary>
    public static (BrowserKeyboardSlot Slot, BrowserKeyboardKind Keyboard) Slot(BrowserFieldKind? kind) =>
        kind switch
        {
            BrowserFieldKind.Password => (BrowserKeyboardSlot.Password, BrowserKeyboardKind.Text),
            BrowserFieldKind.Username => (BrowserKeyboardSlot.Username, BrowserKeyboardKind.Text),
            BrowserFieldKind.Email => (BrowserKeyboardSlot.Username, BrowserKeyboardKind.Email),
            BrowserFieldKind.Code => (BrowserKeyboardSlot.Code, BrowserKeyboardKind.Text),
            BrowserFieldKind.Tel => (BrowserKeyboardSlot.Text, BrowserKeyboardKind.Tel),
            BrowserFieldKind.Url => (BrowserKeyboardSlot.Text, BrowserKeyboardKind.Url),
            BrowserFieldKind.Number => (BrowserKeyboardSlot.Text, BrowserKeyboardKind.Decimal),
            BrowserFieldKind.Search => (BrowserKeyboardSlot.Text, BrowserKeyboardKind.Search),
            _ => (BrowserKeyboardSlot.Text, BrowserKeyboardKind.Text),
        };

    /// <summary>
    /// Splits pasted text so one paste never gets too long to send, into at most 50 chunks.
    /// A break never lands inside a character made from more than one step.
    /// </summary>
    public static List<string> PasteChunks(string text, int size = 2000)
    {
        // Settle the line breaks once: CRLF and CR both become LF.
        var clean = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        var chunks = new List<string>();
        var current = new StringBuilder();
        var run = 0;
        // Walking text elements rather than chars keeps each user-seen character whole, so an
        // emoji with modifiers or a letter with a combining mark never gets split across two
        // chunks.
        var textElements = StringInfo.GetTextElementEnumerator(clean);
        while (textElements.MoveNext())
        {
            var ch = textElements.GetTextElement();
            // The size limit counts Unicode scalars, not UTF-16 chars. For example, a flag made of
            // two scalars adds 2 to the run.
            var scalars = 0;
            foreach (var _ in ch.EnumerateRunes()) scalars++;
            // Without the Length check, one element longer than the limit would flush an empty
            // chunk. With it, that element goes into a chunk on its own.
            if (run + scalars > size && current.Length > 0)
            {
                chunks.Add(current.ToString());
                // At 50 chunks the rest of the text is dropped, not sent.
                if (chunks.Count == 50) return chunks;
                current.Clear();
                run = 0;
            }
            current.Append(ch);
            run += scalars;
        }
        // Empty text gives an empty list. The tail is kept only while there is still room under
        // the 50-chunk cap.
        if (current.Length > 0 && chunks.Count < 50) chunks.Add(current.ToString());
        return chunks;
    }
}

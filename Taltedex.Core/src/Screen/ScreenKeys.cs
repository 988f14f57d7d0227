using System.Globalization;
using System.Text;

namespace Taltedex.Core.Screen;

/// <summary>
///     Typing text from a keyboard — the pure half of what the screen session does with keystrokes.
/// </summary>
/// <remarks>
///     Three questions are answered here: which keysym stands for a scalar, what RFB messages produce a modifier
///     chord, and how a whole text is cut into the ordered messages that produce it.
/// </remarks>
public static class ScreenKeys
{
    /// <summary>
    ///     A modifier a chord can carry. Order is the press order.
    /// </summary>
    public enum Modifier { Shift, Ctrl, Alt, Meta }

    /// <summary>
    ///     The named keys a pane binds directly — the ones that are not a character a press would produce.
    /// </summary>
    public enum Named
    {
        Backspace, Tab, Enter, Escape, Delete,
        Left, Up, Right, Down,
        Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>
    ///     The X keysym of a modifier's own key. Shared so a chord is one definition wherever it is built.
    /// </summary>
    public static uint Keysym(this Modifier modifier) => modifier switch
    {
        Modifier.Shift => 0xFFE1,
        Modifier.Ctrl => 0xFFE3,
        Modifier.Alt => 0xFFE9,
        _ => 0xFFEB
    };

    /// <summary>
    ///     The X keysym of a named key.
    /// </summary>
    public static uint Keysym(this Named key) => key switch
    {
        Named.Backspace => 0xFF08,
        Named.Tab => 0xFF09,
        Named.Enter => 0xFF0D,
        Named.Escape => 0xFF1B,
        Named.Delete => 0xFFFF,
        Named.Left => 0xFF51,
        Named.Up => 0xFF52,
        Named.Right => 0xFF53,
        Named.Down => 0xFF54,
        Named.Home => 0xFF50,
        Named.End => 0xFF57,
        Named.PageUp => 0xFF55,
        Named.PageDown => 0xFF56,
        _ => Array.IndexOf(FunctionKeys, key) is >= 0 and var index ? 0xFFBE + (uint)index : 0xFFBE
    };

    /// <summary>
    /// This array's order sets the function keysyms by index from 0xFFBE, so F1 is 0xFFBE and F12
    /// is 0xFFC9. Reordering it changes what each key sends.
    /// </summary>
    private static readonly Named[] FunctionKeys =
        [Named.F1, Named.F2, Named.F3, Named.F4, Named.F5, Named.F6, Named.F7, Named.F8,
         Named.F9, Named.F10, Named.F11, Named.F12];

    /// <summary>
    ///     Every function key, in the order a pane binds them — F1, then 2, 3, 4, and so on through F12.
    /// </summary>
    public static IReadOnlyList<Named> Function { get; } = FunctionKeys;

    /// <summary>
    ///     The wire form of a named key: its name with the first letter in lower case, as in <c>pageUp</c> and
    ///     <c>pageDown</c>.
    /// </summary>
    public static string Raw(this Named key)
    {
        // An enum name is never empty, so name[0] always exists. For example, PageDown becomes
        // pageDown.
        var name = key.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    ///     The X keysym a scalar types as.
    /// </summary>
    /// <remarks>
    ///     Printable ASCII and Latin-1 are their own keysyms. Everything else is the scalar offset by
    ///     <c>0x01000000</c>, the Unicode range X11 reserves for it.
    /// </remarks>
    public static uint KeysymFor(uint codePoint) =>
        codePoint is >= 0x0020 and <= 0x007E or >= 0x00A0 and <= 0x00FF ? codePoint : 0x0100_0000 + codePoint;

    /// <summary>
    ///     The press/release bytes that hold <paramref name="mods" /> and hit <paramref name="keysym" />.
    /// </summary>
    /// <remarks>
    ///     Modifiers are pressed first and released last, so the key is seen with its modifiers and the press leaves the
    ///     remote keyboard the way it found it.
    /// </remarks>
    public static List<byte[]> Chord(uint keysym, IReadOnlyCollection<Modifier>? mods = null)
    {
        // Modifiers come out in declaration order (Shift, Ctrl, Alt, Meta), not in the caller's
        // order. A modifier listed twice is pressed once, and a null or empty set gives a bare
        // press and release.
        var modifiers = Enum.GetValues<Modifier>().Where(m => mods?.Contains(m) == true).ToList();
        var messages = modifiers.Select(m => RfbMessage.Key(m.Keysym(), true)).ToList();
        messages.Add(RfbMessage.Key(keysym, true));
        messages.Add(RfbMessage.Key(keysym, false));
        // Release runs in reverse press order. For example, Ctrl+Shift on 0x61 gives six messages:
        // Shift down, Ctrl down, 0x61 down, 0x61 up, Ctrl up, Shift up.
        for (var index = modifiers.Count - 1; index >= 0; index--)
            messages.Add(RfbMessage.Key(modifiers[index].Keysym(), false));
        return messages;
    }

    /// <summary>
    ///     The ordered chords that type <paramref name="text" /> under <paramref name="mods" />.
    /// </summary>
    public static List<byte[]> Text(string text, IReadOnlyCollection<Modifier>? mods = null)
    {
        var messages = new List<byte[]>();
        foreach (var rune in text.EnumerateRunes())
        {
            // Tab and line feed need their named keysyms because KeysymFor would map them into the
            // Unicode range (0x0A to 0x0100000A).
            switch (rune.Value)
            {
                // Line feed types Return.
                case 0x0A:
                    messages.AddRange(Chord(Named.Enter.Keysym(), mods));
                    continue;
                case 0x09:
                    messages.AddRange(Chord(Named.Tab.Keysym(), mods));
                    continue;
                // A carriage return is dropped, so a CRLF line ending types a single Return.
                case 0x0D:
                    continue;
            }

            // Examples: 0xE9 stays 0xE9, while 0x20AC becomes 0x010020AC. A surrogate pair arrives
            // as one rune, so it types as one chord.
            messages.AddRange(Chord(KeysymFor((uint)rune.Value), mods));
        }

        return messages;
    }

    /// <summary>
    ///     The wire bytes a cut-text message carries: one byte per scalar, and only for a Latin-1 text.
    /// </summary>
    /// <remarks>
    ///     A scalar above Latin-1 has no representation, so a text containing one returns <c>null</c>, as does a text
    ///     longer than <see cref="MaxCutText" />. Empty text is legal.
    /// </remarks>
    public static byte[]? Latin1(string text)
    {
        // The capacity is bounded so that a huge string does not preallocate a huge list.
        var output = new List<byte>(Math.Min(text.Length, MaxCutText + 1));
        foreach (var rune in text.EnumerateRunes())
        {
            // An ill-formed surrogate enumerates as the replacement character U+FFFD, which is
            // above 0xFF, so such a text also returns null.
            if (rune.Value > 0xFF) return null;
            output.Add((byte)rune.Value);
            // Capped as it is read: an oversized text does no work past the bound.
            if (output.Count > MaxCutText) return null;
        }

        return output.ToArray();
    }

    /// <summary>
    ///     The longest cut text the protocol carries — one length-prefixed message, capped so a pathological clipboard
    ///     cannot flood the pipe.
    /// </summary>
    public const int MaxCutText = 256 * 1024;

    /// <summary>
    ///     How many text elements a <see cref="ScreenTyper" /> puts into one slice.
    /// </summary>
    public const int TypingSlice = 500;

    /// <summary>
    ///     The lane a paste travels: on a Mac, a Latin-1 text is staged on the remote clipboard with one cut-text
    ///     message and pasted with Cmd-V; otherwise it is typed. Empty text is nothing to send.
    /// </summary>
    public static ScreenPaste Paste(string text, bool mac)
    {
        if (string.IsNullOrEmpty(text)) return new ScreenPaste.Empty();
        // A Mac text that Latin1 rejects, whether too long or above Latin-1, falls through to
        // typing.
        if (mac && Latin1(text) is { } latin)
        {
            var cut = RfbMessage.CutText(latin);
            // 0x76 is the keysym of lower-case v. The cut-text message must precede the chord so
            // the paste reads the staged text.
            return new ScreenPaste.Clipboard([cut, .. Chord(0x76, [Modifier.Meta])]);
        }

        return new ScreenPaste.Typed(text);
    }

    /// <summary>
    ///     The text committed from one composition event — what an editor asked for — or null when the event is still
    ///     composing or carries nothing to commit.
    /// </summary>
    /// <remarks>
    ///     Committing only non-empty data outside a composition keeps the text from arriving twice.
    /// </remarks>
    public static string? Committed(string text, bool composing) =>
        composing || string.IsNullOrEmpty(text) ? null : text;
}

/// <summary>
///     Cuts typed text into slices one at a time, so the caller can send each and ask whether it may continue.
/// </summary>
public sealed class ScreenTyper
{
    private readonly Queue<string> _pending = new();

    private IReadOnlyCollection<ScreenKeys.Modifier> _mods = [];

    /// <summary>
    ///     Whether there is nothing left to send.
    /// </summary>
    public bool IsEmpty => _pending.Count == 0;

    /// <summary>
    ///     How many text elements remain to send — for showing a paste still going out.
    /// </summary>
    public int Count => _pending.Count;

    /// <summary>
    ///     Queues text to send under the given modifiers.
    /// </summary>
    public void Add(string text, IReadOnlyCollection<ScreenKeys.Modifier> mods)
    {
        // Whole extended grapheme clusters, never scalars, so a slice never cuts an emoji or a combining sequence
        // in half.
        var elements = new StringInfo(text);
        // One queue entry per element, so Count and the slice size both count elements, not chars
        // or runes.
        for (var e = 0; e < elements.LengthInTextElements; e++)
            _pending.Enqueue(elements.SubstringByTextElements(e, 1));
        // Each Add replaces the modifiers for everything still queued, including text queued by
        // earlier calls.
        _mods = mods.ToArray();
    }

    /// <summary>
    ///     The next slice as chords, or an empty list when there is nothing left.
    /// </summary>
    public List<byte[]> Next()
    {
        if (_pending.Count == 0) return [];
        // Sliced on whole elements; the remainder stays queued and goes in the next slice, with the same modifiers.
        var chunk = new StringBuilder();
        // Example: 1,200 queued elements go out as slices of 500, 500, then 200.
        for (var taken = 0; taken < ScreenKeys.TypingSlice && _pending.Count > 0; taken++)
            chunk.Append(_pending.Dequeue());
        // One element may hold several runes, such as a combining sequence, so a slice can yield
        // more chords than elements.
        return ScreenKeys.Text(chunk.ToString(), _mods);
    }

    /// <summary>
    ///     Abandons what is left — the pane closed, or the person managed it by other means.
    /// </summary>
    public void Cancel() => _pending.Clear();
}

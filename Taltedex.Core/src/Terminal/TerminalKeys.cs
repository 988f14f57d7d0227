using System.Text;

namespace Taltedex.Core.Terminal;

/// <summary>
/// What the keyboard sends to the remote shell, as an xterm would: the named keys with their
/// modifiers (cursor keys in their application form when the shell asked for it), Ctrl with a
/// character as its control byte, and pasted text, fenced when the shell uses bracketed paste.
/// </summary>
public static class TerminalKeys
{
    /// <summary>The named keys; F1 to F12 stay last and in order, so F1 plus an offset is a key.</summary>
    public enum Key { Up, Down, Right, Left, Home, End, Pgup, Pgdn, Ins, Del, Backspace, Tab, Enter, Escape,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    const string Esc = "\u001b";

    public static byte[] Encode(Key key, bool shift, bool ctrl, bool alt, bool application)
    {
        // xterm's modifier parameter: 1, plus 1 for Shift, 2 for Alt and 4 for Ctrl.
        var mod = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0);
        string Cursor(char final) => mod > 1 ? $"{Esc}[1;{mod}{final}" : application ? $"{Esc}O{final}" : $"{Esc}[{final}";
        string Tilde(int code) => mod > 1 ? $"{Esc}[{code};{mod}~" : $"{Esc}[{code}~";
        string Function(char final) => mod > 1 ? $"{Esc}[1;{mod}{final}" : $"{Esc}O{final}";
        string prefix = alt ? Esc : "";
        var text = key switch
        {
            Key.Up => Cursor('A'),
            Key.Down => Cursor('B'),
            Key.Right => Cursor('C'),
            Key.Left => Cursor('D'),
            Key.Home => Cursor('H'),
            Key.End => Cursor('F'),
            Key.Ins => Tilde(2),
            Key.Del => Tilde(3),
            Key.Pgup => Tilde(5),
            Key.Pgdn => Tilde(6),
            Key.Backspace => prefix + (ctrl ? "\b" : "\u007f"),
            Key.Tab => shift ? $"{Esc}[Z" : prefix + "\t",
            Key.Enter => prefix + "\r",
            Key.Escape => prefix + Esc,
            Key.F1 => Function('P'),
            Key.F2 => Function('Q'),
            Key.F3 => Function('R'),
            Key.F4 => Function('S'),
            _ => Tilde(FunctionCodes[key - Key.F5]),
        };
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>The codes of F5 to F12: xterm skips 16 and 22.</summary>
    static readonly int[] FunctionCodes = [15, 17, 18, 19, 20, 21, 23, 24];

    /// <summary>Ctrl with a character: a letter gives its control byte (Ctrl+A is 1), and so do
    /// @ [ \ ] ^ _ and space; anything else has none.</summary>
    public static byte? Control(char ch)
    {
        if (ch is >= 'a' and <= 'z') return (byte)(ch - 'a' + 1);
        if (ch is >= 'A' and <= 'Z') return (byte)(ch - 'A' + 1);
        return ch switch
        {
            '@' or ' ' or '2' => 0,
            '[' => 27,
            '\\' => 28,
            ']' => 29,
            '^' or '6' => 30,
            '_' or '-' => 31,
            _ => null,
        };
    }

    /// <summary>Pasted text as the shell should get it: line breaks as carriage returns, and,
    /// when the shell uses bracketed paste, between the paste fences, with any end fence inside the
    /// text taken out so the paste can't end early.</summary>
    public static byte[] Paste(string text, bool bracketed)
    {
        var body = text.Replace("\r\n", "\r").Replace('\n', '\r');
        if (bracketed) body = $"{Esc}[200~" + body.Replace($"{Esc}[201~", "") + $"{Esc}[201~";
        return Encoding.UTF8.GetBytes(body);
    }
}

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Taltedex.Core.Shell;

// The keyboard shortcuts listed in the shortcuts dialog, and the record of registered keys.

/// <summary>
/// One keyboard chord, for example Ctrl+Shift+N. Display is the written form shown in
/// the dialog, Ctrl+Shift+N; Spoken is the form read out by a screen reader.
/// </summary>
/// <param name="Key">The key itself, for example "N", "Esc" or "Down".</param>
public sealed record KeyChord(string Key, bool Ctrl = false, bool Shift = false, bool Alt = false)
{
    /// <summary>
    /// Modifiers always come out in the order Ctrl, Alt, Shift, whatever order the arguments were
    /// given in. For example, NewChatHere shows as "Ctrl+Alt+N".
    /// </summary>
    public string Display => (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + Key;

    public string Spoken
    {
        get
        {
            List<string> parts = new();
            if (Ctrl) parts.Add("Control");
            if (Alt) parts.Add("Alt");
            if (Shift) parts.Add("Shift");
            // Symbols and short key names are turned into words so a screen reader says "Control
            // Comma" rather than reading a bare mark. Any key not listed, such as a letter, a
            // digit or F5, is spoken as written.
            parts.Add(Key switch
            {
                "," => "Comma",
                "/" => "Slash",
                "-" => "Minus",
                "Esc" => "Escape",
                "[" => "Left Bracket",
                "]" => "Right Bracket",
                "Down" => "Down Arrow",
                "Up" => "Up Arrow",
                _ => Key,
            });
            // Spoken words are joined by single spaces, so NewChatWith reads "Control Shift N".
            return string.Join(" ", parts);
        }
    }
}

/// <summary>The shell's bindings, written once so the shortcuts dialog cannot drift from them.</summary>
public static class ShellKeys
{
    public static readonly KeyChord NewChat = new("N", Ctrl: true);
    public static readonly KeyChord NewChatHere = new("N", Ctrl: true, Alt: true);
    public static readonly KeyChord NewChatWith = new("N", Ctrl: true, Shift: true);
    public static readonly KeyChord CloseChat = new("W", Ctrl: true);
    public static readonly KeyChord Settings = new(",", Ctrl: true);
    public static readonly KeyChord ArchiveChat = new("A", Ctrl: true, Alt: true);
    public static readonly KeyChord OpenQuickly = new("K", Ctrl: true);
    public static readonly KeyChord QuickActions = new("K", Ctrl: true, Shift: true);
    public static readonly KeyChord HideSidebar = new("S", Ctrl: true, Shift: true);
    public static readonly KeyChord HideList = new("L", Ctrl: true, Shift: true);

    // The workspace tabs: Ctrl+Tab and Ctrl+Shift+Tab, or Ctrl+Shift+] and [ (the Terminal keeps
    // Ctrl+Tab for its own tabs while it is open).
    public static readonly KeyChord NextTab = new("Tab", Ctrl: true);
    public static readonly KeyChord PreviousTab = new("Tab", Ctrl: true, Shift: true);
    public static readonly KeyChord NextTabBracket = new("]", Ctrl: true, Shift: true);
    public static readonly KeyChord PreviousTabBracket = new("[", Ctrl: true, Shift: true);

    // Ctrl+R refreshes; F5 does the same.
    public static readonly KeyChord Refresh = new("R", Ctrl: true);
    public static readonly KeyChord RefreshAlt = new("F5");

    public static readonly KeyChord KeyboardShortcuts = new("/", Ctrl: true);
    public static readonly KeyChord NextChat = new("Down", Ctrl: true);
    public static readonly KeyChord PreviousChat = new("Up", Ctrl: true);

    // Ctrl+1 through 9 go straight to the chat at that place.
    public static KeyChord Place(int n) => new(n.ToString(CultureInfo.InvariantCulture), Ctrl: true);
}

/// <summary>One registered shortcut, with where it came from.</summary>
public sealed record RegisteredKey(KeyChord Chord, string Source, string Needle);

// A row that shows the Mac keys next to the Windows chords for the same action.
public sealed record MacKeyRow(
    string Title,
    IReadOnlyList<string> MacKeys,
    IReadOnlyList<KeyChord> Windows,
    string? Gap = null,
    bool IsPlaces = false);

public sealed record MacKeySection(string Title, IReadOnlyList<MacKeyRow> Rows, string? Footer = null);

public sealed record ShortcutRow(string Title, IReadOnlyList<KeyChord> Keys)
{
    // Separated by a gap of several spaces, so the chords stay apart when shown.
    public string KeysText => string.Join("   ", Keys.Select(k => k.Display));
    /// <summary>
    /// Alternative chords are read as choices. A row with Refresh and RefreshAlt reads "Control R,
    /// or F5".
    /// </summary>
    public string Spoken => string.Join(", or ", Keys.Select(k => k.Spoken));
    /// <summary>
    /// A row titled "Refresh" would be announced as "Refresh, Control R, or F5".
    /// </summary>
    public string AccessibleName => Title + ", " + Spoken;
}

public sealed record ShortcutSection(string Title, IReadOnlyList<ShortcutRow> Rows, string? Footer = null);

namespace Taltedex.Core.Screen;

using System;
using System.Collections.Generic;

/// <summary>
/// <para>The adapter-facing key stream: named keys, chords and typed text.</para>
/// </summary>
public sealed class ScreenKeyInput {
    /// <summary>
    /// <para>A pending UTF-16 high surrogate, paired with the next low surrogate.</para>
    /// </summary>
    private char? _high;

    /// <summary>The remote received this text (printables only; surrogate pairs pass).</summary>
    public System.Action<string>? OnText { get; set; }

    /// <summary>A named key press; the remote gets its X keysym.</summary>
    public System.Action<ScreenKeys.Named, IReadOnlySet<ScreenKeys.Modifier>>? OnKey { get; set; }

    /// <summary>A chord the remote takes as itself (non-empty modifier set).</summary>
    public System.Action<string, IReadOnlySet<ScreenKeys.Modifier>>? OnChord { get; set; }

    /// <summary>Focus asserted/cleared by the adapter; keystrokes reach the remote only while held.</summary>
    public System.Action<bool>? OnFocusChange { get; set; }

    /// <summary>Whether the adapter currently holds focus.</summary>
    public bool Focused { get; private set; }

    /// <summary>Bridge to a ScreenViewerController: one call site per concern.</summary>
    public static ScreenKeyInput For(ScreenViewerController viewer) => new() {
        OnText = viewer.KeyText,
        OnKey = (key, mods) => viewer.KeyPress(ScreenKeys.Keysym(key), mods),
        OnChord = viewer.Chord,
        OnFocusChange = viewer.KeyboardFocusChanged,
    };

    public void FocusChanged(bool on) {
        // Every focus report discards a half-received surrogate pair, even when focus stays the
        // same.
        _high = null;
        if (on == Focused) return;
        Focused = on;
        OnFocusChange?.Invoke(on);
    }

    /// <summary>The closed named-key catalog, by virtual key. Null for any other key.</summary>
    public static ScreenKeys.Named? Named(int virtualKey)
        => NamedKeys.TryGetValue(virtualKey, out var key) ? key : null;

    /// <summary>The modifiers an event carried: Shift and Meta always; Control and Alt are suppressed while AltGr is held.</summary>
    public static HashSet<ScreenKeys.Modifier> Mods(
        bool shift = false, bool ctrl = false, bool alt = false, bool meta = false, bool altGr = false
    ) {
        var mods = new HashSet<ScreenKeys.Modifier>();
        if (shift) mods.Add(ScreenKeys.Modifier.Shift);
        // AltGr drops Ctrl and Alt, so characters typed with AltGr are never treated as chords.
        if (ctrl && !altGr) mods.Add(ScreenKeys.Modifier.Ctrl);
        if (alt && !altGr) mods.Add(ScreenKeys.Modifier.Alt);
        if (meta) mods.Add(ScreenKeys.Modifier.Meta);
        return mods;
    }

    // Ctrl, Alt and Meta make a chord; Shift only modifies the typed character.
    static bool Chording(IReadOnlySet<ScreenKeys.Modifier> mods)
        => mods.Contains(ScreenKeys.Modifier.Ctrl) || mods.Contains(ScreenKeys.Modifier.Alt)
            || mods.Contains(ScreenKeys.Modifier.Meta);

    /// <summary>Printable text carries no control scalars and no private-use function-key range.</summary>
    public static bool Printable(int scalar)
        => scalar >= 0x0020 && scalar != 0x007F
            && (scalar < 0xF700 || scalar > 0xF8FF); // the system's own private-use keys

    /// <summary>The unmodified character of a letter, digit, numpad digit or space key.</summary>
    public static string? Unmodified(int virtualKey) => virtualKey switch {
        >= 65 and <= 90 => ((char)('a' + virtualKey - 65)).ToString(), // VK_A..VK_Z
        >= 48 and <= 57 => ((char)virtualKey).ToString(),              // VK_0..VK_9
        >= 96 and <= 105 => ((char)('0' + virtualKey - 96)).ToString(), // VK_NUMPAD0..9
        32 => " ",                                                      // VK_SPACE
        _ => null,
    };

    /// <summary>
    /// <para>Keystrokes the window consumes: false unless focus is held. A named
    /// key is always taken; any other key is taken only as a chord whose
    /// character (given, or derived from <see cref="Unmodified"/>) is one
    /// printable scalar. Repeats of a chord are consumed but not sent.</para>
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods",
        Justification = "Chording, Unmodified and IsOneScalar dereference the mods and character without an ArgumentNullException.ThrowIfNull guard, so CA1062 reports them.")]
    public bool KeyDown(int virtualKey, IReadOnlySet<ScreenKeys.Modifier> mods, bool repeat = false, string? character = null) {
        if (!Focused) return false;
        if (Named(virtualKey) is { } key) {
            // A named key breaks any pending surrogate pair.
            _high = null;
            OnKey?.Invoke(key, mods);
            return true;
        }
        // Plain and shifted keys are not consumed, so their text arrives through the received
        // character instead.
        if (!Chording(mods)) return false;

        var text = character ?? Unmodified(virtualKey);
        // Ctrl+A with no character is sent as "a" from the key itself. A key outside the letter,
        // digit and space ranges has no text and is not consumed.
        if (text is not { Length: > 0 } || !IsOneScalar(text, out var scalar) || !Printable(scalar)) return false;
        // Lowercased, so Ctrl+Shift with the character "A" goes out as "a", and Shift stays in the
        // modifier set.
        if (!repeat) OnChord?.Invoke(text.ToLowerInvariant(), mods);
        return true;
    }

    /// <summary>
    /// <para>A character the input system composed. Chords and controls are
    /// filtered out; a pending high surrogate completes with the following low
    /// surrogate, and a lone low surrogate produces nothing.</para>
    /// </summary>
    public void CharacterReceived(char unit, IReadOnlySet<ScreenKeys.Modifier> mods) {
        // Chord characters are dropped here because the key-down already sent them as a chord.
        if (!Focused || Chording(mods)) { _high = null; return; }

        // A second high surrogate replaces the first one.
        if (char.IsHighSurrogate(unit)) { _high = unit; return; }

        string text;
        if (char.IsLowSurrogate(unit)) {
            // A low surrogate with nothing pending is dropped.
            if (_high is not { } high) return;

            Span<char> pair = stackalloc char[2];
            pair[0] = high;
            pair[1] = unit;
            text = new string(pair);
        } else
            text = unit.ToString();
        // Any other unit ends the pending high. A high followed by a non-surrogate loses the high,
        // and the unit is sent alone.
        _high = null;
        if (!Printable(char.ConvertToUtf32(text, 0))) return;

        OnText?.Invoke(text);
    }

    // A one-character string is exactly one scalar unless it is a surrogate; a
    // two-unit string is one only when it is a surrogate pair.
    static bool IsOneScalar(string text, out int scalar) {
        scalar = 0;
        if (text.Length == 1 && !char.IsSurrogate(text[0])) {
            scalar = text[0];
            return true;
        }
        if (text.Length == 2 && char.IsSurrogatePair(text[0], text[1])) {
            scalar = char.ConvertToUtf32(text[0], text[1]);
            return true;
        }
        return false;
    }
    /// <summary>Windows virtual key to named key.</summary>
    static readonly Dictionary<int, ScreenKeys.Named> NamedKeys = new() {
        [0x25] = ScreenKeys.Named.Left, [0x27] = ScreenKeys.Named.Right,
        [0x26] = ScreenKeys.Named.Up, [0x28] = ScreenKeys.Named.Down,
        [0x1B] = ScreenKeys.Named.Escape, [0x09] = ScreenKeys.Named.Tab,
        [0x2E] = ScreenKeys.Named.Delete, [0x08] = ScreenKeys.Named.Backspace,
        [0x0D] = ScreenKeys.Named.Enter, [0x24] = ScreenKeys.Named.Home,
        [0x23] = ScreenKeys.Named.End, [0x21] = ScreenKeys.Named.PageUp,
        [0x22] = ScreenKeys.Named.PageDown,
        [0x70] = ScreenKeys.Named.F1, [0x71] = ScreenKeys.Named.F2, [0x72] = ScreenKeys.Named.F3,
        [0x73] = ScreenKeys.Named.F4, [0x74] = ScreenKeys.Named.F5, [0x75] = ScreenKeys.Named.F6,
        [0x76] = ScreenKeys.Named.F7, [0x77] = ScreenKeys.Named.F8, [0x78] = ScreenKeys.Named.F9,
        [0x79] = ScreenKeys.Named.F10, [0x7A] = ScreenKeys.Named.F11, [0x7B] = ScreenKeys.Named.F12,
    };
}

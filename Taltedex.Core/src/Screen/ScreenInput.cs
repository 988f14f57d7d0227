using System;
using System.Collections.Generic;
namespace Taltedex.Core.Screen;
/// <summary>
/// Host keyboard state attached to a captured key transition.
/// </summary>
public readonly record struct ScreenKeyState(
    bool Shift = false,
    bool Ctrl = false,
    bool Alt = false,
    bool Meta = false,
    bool RightAlt = false)
{
    /// <summary>
    /// Right Alt plus Ctrl.
    /// </summary>
    public bool AltGr => RightAlt && Ctrl;
    /// <summary>
    /// Every active modifier under the canonical world's assignment.
    /// </summary>
    public System.Collections.Generic.HashSet<ScreenKeys.Modifier> Mods => Taltedex.Core.Screen.ScreenKeyInput.Mods(Shift, Ctrl, Alt, Meta, AltGr);
}
/// <summary>
/// Builds key events from host key transitions the same way the browser does:
/// the physical key reaches the agent, and text reaches the agent when the
/// platform produces it.
/// </summary>
public static class ScreenKeyFeed
{
    /// <summary>
    /// Windows virtual-key codes of the punctuation keys. The code stays fixed while the printed
    /// symbol varies by layout, so Unshifted can name the US symbol from the code alone. A layout
    /// lookup that answers still wins in ChordCharacter.
    /// </summary>
    public const int Oem1 = 186;
    public const int OemPlus = 187;
    public const int OemComma = 188;
    public const int OemMinus = 189;
    public const int OemPeriod = 190;
    public const int Oem2 = 191;
    public const int Oem3 = 192;
    public const int Oem4 = 219;
    public const int Oem5 = 220;
    public const int Oem6 = 221;
    public const int Oem7 = 222;
    /// <summary>
    /// Maps to a backslash like Oem5, so both keys yield the same chord character.
    /// </summary>
    public const int Oem102 = 226;
    /// <summary>
    /// Keypad operators. Subtract and Decimal give the same characters as OemMinus and OemPeriod,
    /// and the virtual key travels with the press to keep them apart. Code 108 has no entry and
    /// falls through to Unmodified.
    /// </summary>
    public const int Multiply = 106;
    public const int Add = 107;
    public const int Subtract = 109;
    public const int Decimal = 110;
    public const int Divide = 111;
    /// <summary>
    /// The US character a Windows virtual key produces with no modifier: the
    /// punctuation and keypad keys of the US row. Chords name the canonical
    /// world, so a key arriving in another layout must not reach the agent as
    /// its own character.
    /// </summary>
    public static string? Unshifted(int virtualKey) => virtualKey switch
    {
        Oem1 => ";",
        OemPlus => "=",
        OemComma => ",",
        OemMinus => "-",
        OemPeriod => ".",
        Oem2 => "/",
        Oem3 => "`",
        Oem4 => "[",
        Oem5 => "\\",
        Oem6 => "]",
        Oem7 => "'",
        Oem102 => "\\",
        Multiply => "*",
        Add => "+",
        Subtract => "-",
        Decimal => ".",
        Divide => "/",
        _ => null,
    };
    /// <summary>
    /// The character a key stands for under a modifier set, in the canonical
    /// world: the caller's layout first, then the US row, then the unmodified
    /// labels.
    /// </summary>
    /// <param name="layout">
    /// A host-specific lookup from a physical key to its label.
    /// </param>
    public static string? ChordCharacter(int virtualKey, Func<int, string?>? layout = null)
        => layout?.Invoke(virtualKey) ?? Unshifted(virtualKey) ?? Taltedex.Core.Screen.ScreenKeyInput.Unmodified(virtualKey);
    /// <summary>
    /// Converts a key press into an input event: the press with the modifier
    /// set folded in and the character the key stands for in the canonical
    /// world.
    /// </summary>
    public static bool KeyDown(ScreenKeyInput input, int virtualKey, ScreenKeyState keys, bool repeat = false, Func<int, string?>? layout = null)
        => input.KeyDown(virtualKey, keys.Mods, repeat, ChordCharacter(virtualKey, layout));
    /// <summary>
    /// A UTF-16 unit the platform delivered as text, passed on with the
    /// modifiers held at the time.
    /// </summary>
    public static void Character(ScreenKeyInput input, char unit, ScreenKeyState keys)
        => input.CharacterReceived(unit, keys.Mods);
}

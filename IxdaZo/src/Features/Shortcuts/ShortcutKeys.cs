using System;

using Taltedex.Core.Shell;
using Microsoft.UI.Xaml.Input;
using Windows.System;


namespace IxdaZo.Features.Shortcuts;

/// Turns the platform-neutral `KeyChord` picks in `Taltedex.Core.Shell.Shortcuts` into
/// render-side `KeyboardAccelerator`s.
public static class ShortcutKeys
{
    /// The accelerator for a chord; a key this surface doesn't bind throws `ArgumentException`.
    public static KeyboardAccelerator Accelerator(KeyChord chord)
    {
        // Modifier flags accumulate independently, so Ctrl+Shift+"K" gives Control|Shift with key
        // 0x4B (0x41 + 10).
        var mods = VirtualKeyModifiers.None;
        if (chord.Ctrl) mods |= VirtualKeyModifiers.Control;
        if (chord.Shift) mods |= VirtualKeyModifiers.Shift;
        // Alt is the Menu modifier in VirtualKeyModifiers.
        if (chord.Alt) mods |= VirtualKeyModifiers.Menu;
        // Key throws for an unbound key string, so no accelerator is ever returned for it.
        return new KeyboardAccelerator { Key = Key(chord.Key), Modifiers = mods };
    }

    /// The virtual key a stored key string names. A single letter or digit maps straight onto
    /// the matching `VirtualKey`.
    public static VirtualKey Key(string key) => key switch
    {
        "," => (VirtualKey)0xBC,
        "/" => (VirtualKey)0xBF,
        "-" => (VirtualKey)0xBD,
        "Plus" => (VirtualKey)0xBB,
        "Enter" => VirtualKey.Enter,
        "Tab" => VirtualKey.Tab,
        "Esc" => VirtualKey.Escape,
        "F5" => VirtualKey.F5,
        "Down" => VirtualKey.Down,
        "Up" => VirtualKey.Up,
        _ when key?.Length == 1 && key[0] is >= 'A' and <= 'Z' =>
            (VirtualKey)(0x41 + (key[0] - 'A')),
        _ when key?.Length == 1 && key[0] is >= '0' and <= '9' =>
            (VirtualKey)(0x30 + (key[0] - '0')),
        _ => throw new ArgumentException("no virtual key for " + key),
    };
}

using System.Collections.Generic;

namespace Taltedex.Core.Settings;

/// <summary>
/// The resource dictionaries of each look, in load order.
/// </summary>
public static class ThemeKeys
{
    /// <summary>
    /// High contrast replaces both looks with one dictionary. The dark look loads Dark before
    /// Default.
    /// </summary>
    public static IReadOnlyList<string> Dictionaries(bool dark, bool highContrast = false) => highContrast
        ? new[] { "HighContrast" }
        : dark ? new[] { "Dark", "Default" } : new[] { "Light" };

    public static Rgba ShotGround(bool dark) => dark
        ? Rgba.Hex(0x202020) : Rgba.Hex(0xF3F3F3);
}

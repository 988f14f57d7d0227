using Windows.UI;

namespace IxdaZo.Features.Insights;

/// <summary>
/// The star map's color vocabulary: each neighborhood slot gets one distinct hue, so every
/// place that draws a slot agrees on its color. The set and order are <see cref="Hues"/>, held
/// flat here so <see cref="Color"/> and any other consumer draw from the same source.
/// </summary>
public static class StarMapPalette
{
    /// <summary>The hue order itself — 12 distinct categories.</summary>
    public static readonly uint[] Hues =
    {
        0x5E5CE6u, // indigo
        0x30B94Du, // green
        0x0A84FFu, // blue
        0x00A2B8u, // teal
        0x8E5CD9u, // violet
        0xE5446Du, // rose
        0xA2845Eu, // tan
        0xF0902Au, // orange
        0xC9A000u, // gold
        0xE0483Eu, // red
        0x1FAE8Cu, // mint
        0x7A8CA8u, // slate
    };

    /// <summary>
    /// Accepts any int slot and wraps it over the twelve hues.
    /// </summary>
    public static Color Color(int slot)
    {
        var hues = Hues;
        // C# % keeps the slot's sign, so adding the length before the second % folds negatives
        // into range: slot -1 gives 11, slot 13 gives 1.
        uint hex = hues[((slot % hues.Length) + hues.Length) % hues.Length];
        return Kit.Rgb(hex);
    }
}

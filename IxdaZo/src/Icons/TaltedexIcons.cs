/*
 * Turns a glyph reference (a Segoe Fluent Icons code point, as QuickActionsPage.Glyph gives for a
 * tile's symbol) into the icon element a tile draws.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Icons;

public static class TaltedexIcons
{
    /// <summary>The icon for a glyph reference, at the size a tile's mark takes.</summary>
    public static FontIcon ForReference(string glyph) => new()
    {
        Glyph = glyph,
        FontSize = 20,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
    };
}

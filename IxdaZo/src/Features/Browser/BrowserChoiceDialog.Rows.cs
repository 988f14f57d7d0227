/*
 * Builds the selectable row used by the profile, hosted-browser and cloud sections, marked when it
 * is the current choice.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using IxdaZo.Features.Capabilities;

namespace IxdaZo.Features.Browser;
internal sealed partial class BrowserChoiceDialog
{
    /// <summary>A choice row carrying a check mark when it is the current one.</summary>
    private static UIElement CheckRow(string title, string subtitle, bool selected, bool enabled, Action click)
    {
        // Only the selected row gets the glyph. A disabled row gets no click handler at all.
        var glyph = selected ? Kit.Glyph("\uE73E", 14, Kit.Accent) : null;
        return Kit.Row(
            title,
            subtitle,
            null,
            glyph,
            enabled ? click : null,
            false,
            null,
            selected,
            null,
            null,
            false,
            2);
    }
}

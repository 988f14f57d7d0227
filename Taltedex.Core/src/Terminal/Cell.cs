namespace Taltedex.Core.Terminal;

/// One position on the grid. See [TerminalScreen] for why this holds text and not an
/// array of code points.
public struct Cell
{
    /// One grapheme cluster. Empty is a blank that nothing was ever written into.
    public string Text;

    public CellStyle Style;

    /// <summary>
    /// Blanking keeps colours but drops every attribute. The space marks the cell as written,
    /// unlike one never touched.
    /// </summary>
    public static Cell Blank(CellStyle style) => new() { Text = " ", Style = style with { Flags = CellStyle.Attr.None } };
}

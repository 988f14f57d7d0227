using static Taltedex.Core.Terminal.CellStyle;

namespace Taltedex.Core.Terminal;

/// How one cell is drawn, as far as it is drawn with at all: a colour, a background,
/// a weight.
///
/// Colour is 24-bit or nothing: what cannot be said as 24-bit is said to be the
/// device's own.
public record struct CellStyle(
    /// 24-bit foreground as made by [Rgb], or -1 for the device's own foreground.
    int Fg = -1,
    /// 24-bit background as made by [Rgb], or -1 for no background.
    int Bg = -1,
    Attr Flags = Attr.None)
{
    /// <summary>
    /// default(CellStyle) and new CellStyle() both give Fg and Bg of 0, not -1. Use Plain for an
    /// unstyled cell.
    /// </summary>
    public static readonly CellStyle Plain = new(-1, -1, Attr.None);

    [Flags]
    public enum Attr : ushort
    {
        None = 0,
        Bold = 1 << 0,
        Dim = 1 << 1,
        Italic = 1 << 2,
        Underline = 1 << 3,
        /// Foreground and background exchanged, once both are known.
        Inverse = 1 << 4,
        Hidden = 1 << 5,
        Strike = 1 << 6,
    }

    /// <summary>
    /// True if any bit of a is set, so Has(Bold | Dim) is true with either.
    /// </summary>
    public bool Has(Attr a) => (Flags & a) != 0;

    /// <summary>
    /// Bit 24 keeps black distinct from -1 and 0: Rgb(0,0,0) is 0x01000000 and Rgb(255,128,0) is
    /// 0x01FF8000. Each part must be 0–255.
    /// </summary>
    public static int Rgb(int r, int g, int b) => 0x01000000 | (r << 16) | (g << 8) | b;
}

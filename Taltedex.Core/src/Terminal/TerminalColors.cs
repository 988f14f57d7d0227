/*
 * Maps a cell's stored color numbers to 24-bit RGB. Resolve applies the bold, inverse and hidden
 * attributes, while Rgb decodes each number as a default, direct RGB, palette, cube or gray value.
 */
namespace Taltedex.Core.Terminal;

/// <summary>Turns VT cell colors into 24-bit RGB.</summary>
public static class TerminalColors
{
    public const int Background = 0x131417;
    public const int Foreground = 0xE6E6E6;

    public static readonly int[] Ansi =
    {
        0x000000, 0xCD3131, 0x0dbc79, 0xE5E510, 0x2472C8, 0xBC3FBC, 0x11A8CD, 0xE5E5E5,
        0x666666, 0xF14C4C, 0x23d18b, 0xF5F543, 0x3B8EEA, 0xD670D6, 0x29B8DB, 0xFFFFFF
    };

    public static (int Fg, int Bg) Resolve(CellStyle style)
    {
        // Bold lifts palette colors 0–7 to their bright pair 8–15.
        var fg = style.Has(CellStyle.Attr.Bold) && style.Fg is >= 0 and < 8 ? style.Fg + 8 : style.Fg;
        int fgRgb = Rgb(fg, foreground: true), bgRgb = Rgb(style.Bg, foreground: false);
        if (style.Has(CellStyle.Attr.Inverse)) (fgRgb, bgRgb) = (bgRgb, fgRgb);
        // This runs after the swap, so hidden text matches the final background.
        if (style.Has(CellStyle.Attr.Hidden)) fgRgb = bgRgb;
        return (fgRgb, bgRgb);
    }

    public static int Rgb(int color, bool foreground)
    {
        if (color < 0) return foreground ? Foreground : Background;
        // Values above 24 bits hold a direct RGB color, and the mask drops the high bits.
        if (color >= 0x1000000) return color & 0xFFFFFF;
        if (color < 16) return Ansi[color];
        if (color < 232)
        {
            int i = color - 16;
            // For example, 196 gives i=180 and levels 5,0,0, which is 0xFF0000.
            return (Level(i / 36) << 16) | (Level(i / 6 % 6) << 8) | Level(i % 6);
        }
        // On the gray ramp, 232 gives 8 and 255 gives 238.
        int g = 8 + (color - 232) * 10;
        return (g << 16) | (g << 8) | g;

        static int Level(int v) => v == 0 ? 0 : 55 + v * 40;
    }
}

using System.Text.RegularExpressions;

namespace Taltedex.Core.Groups;

/// <summary>
/// NameColor — a name's color, parsed from the GIVEN string (never derived from the display name), and WCAG-stepped until it reads against its bubble.
/// PROVIDES: Parse, Luminance, Contrast, Readable.
/// DEPENDS ON: nothing.
/// </summary>
public static class NameColor
{
    public readonly record struct Rgb(double R, double G, double B);

    public static readonly Rgb WebLightBubble = new(242, 242, 247);
    public static readonly Rgb WebDarkBubble = new(44, 44, 46);
    public static readonly Rgb LightBubble = new(233, 233, 235);
    /// <summary>
    /// The two-argument Readable defaults to LightBubble and DarkBubble; the Web pair is only used
    /// when a caller passes it.
    /// </summary>
    public static readonly Rgb DarkBubble = new(44, 44, 46);

    /// <summary>
    /// Only 3- or 6-digit hex is accepted, in either case.
    /// </summary>
    private static readonly Regex Hex = new("^#([0-9a-f]{3}|[0-9a-f]{6})$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Alpha in rgba() is not read; only the first three numbers are taken.
    /// </summary>
    private static readonly Regex RgbRx = new(@"^rgba?\(\s*([\d.]+)[\s,]+([\d.]+)[\s,]+([\d.]+)", RegexOptions.IgnoreCase);
    private static readonly Regex HslRx = new(@"^hsla?\(\s*([\d.]+)(?:deg)?[\s,]+([\d.]+)%[\s,]+([\d.]+)%", RegexOptions.IgnoreCase);

    /// <summary>
    /// Invariant culture keeps "0.5" parsing the same in every locale. A regex match such as
    /// "1.2.3" still fails here, and Parse returns null.
    /// </summary>
    private static bool TryNumber(string s, out double d)
        => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d);

    /// <summary>Hex, rgb(), or hsl() — the agent's own wording; null rather than any guess for an input it didn't mean.</summary>
    public static Rgb? Parse(string color)
    {
        var s = color.Trim();
        var m = Hex.Match(s);
        if (m.Success)
        {
            var h = m.Groups[1].Value;
            // Short hex doubles each digit, so "#f80" reads as "ff8800".
            uint n = Convert.ToUInt32(h.Length == 3 ? string.Concat(h.Select(c => $"{c}{c}")) : h, 16);
            return new Rgb(n >> 16 & 0xff, n >> 8 & 0xff, n & 0xff);
        }
        m = RgbRx.Match(s);
        if (m.Success && TryNumber(m.Groups[1].Value, out var r) && TryNumber(m.Groups[2].Value, out var g) && TryNumber(m.Groups[3].Value, out var b))
            return new Rgb(r, g, b);
        m = HslRx.Match(s);
        if (m.Success && TryNumber(m.Groups[1].Value, out var hDeg) && TryNumber(m.Groups[2].Value, out var sP) && TryNumber(m.Groups[3].Value, out var lP))
        {
            // Hue wraps into one turn: 480 becomes 120 degrees, then 1/3.
            var @h = hDeg % 360.0 / 360.0;
            var sat = sP / 100.0;
            var l = lP / 100.0;
            // Example hsl(0, 100%, 50%): q = 1, p = 0, giving channels 255, 0, 0.
            var q = l < 0.5 ? l * (1 + sat) : l + sat - l * sat;
            var p = 2 * l - q;
            double Channel(double raw)
            {
                var t = raw;
                if (t < 0) t += 1;
                if (t > 1) t -= 1;
                return Math.Round((t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p) * 255, MidpointRounding.AwayFromZero);
            }
            return new Rgb(Channel(@h + 1.0 / 3), Channel(@h), Channel(@h - 1.0 / 3));
        }
        return null;
    }

    /// <summary>WCAG relative luminance of a channel triple.</summary>
    public static double Luminance(Rgb c)
    {
        static double F(double raw)
        {
            var v = raw / 255.0;
            // sRGB linearisation with the WCAG 2.x threshold of 0.03928.
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * F(c.R) + 0.7152 * F(c.G) + 0.0722 * F(c.B);
    }

    public static double Contrast(Rgb a, Rgb b)
    {
        var x = Luminance(a);
        var y = Luminance(b);
        // The ratio runs from 1 (same luminance) to 21 (black on white); argument order doesn't
        // matter.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    /// <summary>Steps from color toward the toward-color until the ratio clears (WCAG AA, 4.5); the toward-color itself if no step does.</summary>
    public static Rgb Readable(Rgb color, Rgb surface, Rgb toward, double ratio = 4.5)
    {
        static double R(double v) => Math.Round(v, MidpointRounding.AwayFromZero);
        // 21 steps of 5%. Step 0 tests the colour unchanged, so the first passing step is the
        // smallest shift toward the target.
        for (var i = 0; i <= 20; i++)
        {
            var t = i / 20.0;
            var c = new Rgb(
                R(color.R + (toward.R - color.R) * t),
                R(color.G + (toward.G - color.G) * t),
                R(color.B + (toward.B - color.B) * t));
            if (Contrast(c, surface) >= ratio) return c;
        }
        // Step 20 already equals toward, so this is reached only when even toward misses the
        // ratio.
        return toward;
    }

    /// <summary>A picked NAME tint for BOTH scheme bubbles; null unless the color parses.</summary>
    public static (Rgb Light, Rgb Dark)? Readable(string? color, Rgb? light = null, Rgb? dark = null)
    {
        // A null or unparseable colour yields null rather than a fallback tint.
        if (color is not { } c || Parse(c) is not { } rgb) return null;
        // The light bubble steps toward black and the dark bubble toward white, both to WCAG AA
        // 4.5.
        return (Readable(rgb, light ?? LightBubble, new Rgb(0, 0, 0), 4.5),
                Readable(rgb, dark ?? DarkBubble, new Rgb(255, 255, 255), 4.5));
    }
}

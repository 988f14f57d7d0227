/*
 * Holds a color as sRGB channels from 0 to 1 with straight alpha, built from 0–255 components or a
 * packed 0xRRGGBB value. Blends weight each channel by its own alpha and then divide by the
 * blended alpha. Blends run either in sRGB or, through linear light, in OKLAB. CIELAB under D50
 * supplies lightness, distance and a lightness floor. Luminance and Contrast ignore alpha, so a
 * translucent color should be flattened with Over before its contrast is measured.
 */
namespace Taltedex.Core.Settings;

using System;

/// <summary>
/// The engine's colors: sRGB floats 0–1 with alpha, with OKLAB and CIELAB views and WCAG contrast.
/// </summary>
public readonly record struct Rgba(double R, double G, double B, double A = 1)
{
    public static readonly Rgba White = Hex(0xFFFFFF), Black = Hex(0), Clear = new(0, 0, 0, 0);
    public static Rgba C(double r255, double g255, double b255, double a = 1)
        => new(r255 / 255, g255 / 255, b255 / 255, a);
    /// <summary>
    /// Shift binds tighter than &amp;, so red comes from bits 16–23, green from 8–15 and blue from
    /// 0–7, and higher bits are dropped; 0x336699 gives 51, 102 and 153 out of 255.
    /// </summary>
    public static Rgba Hex(uint hex, double alpha = 1)
        => C(hex >> 16 & 0xFF, hex >> 8 & 0xFF, hex & 0xFF, alpha);
    public Rgba Alpha(double value) => this with { A = value };
    /// <summary>Alpha as a percentage of itself.</summary>
    public Rgba Faded(double percent) => this with { A = A * percent / 100 };
    /// <summary>Mix like CSS color-mix with premultiplied alpha.</summary>
    public Rgba Mix(double percent, Rgba other)
    {
        // t weights this color and k the other. With both opaque, a is 1 and the channels are a
        // plain lerp. A zero blended alpha returns Clear rather than dividing by zero.
        double t = percent / 100, k = 1 - t, a = A * t + other.A * k;
        return a <= 0 ? Clear : new((R * A * t + other.R * other.A * k) / a,
                                    (G * A * t + other.G * other.A * k) / a,
                                    (B * A * t + other.B * other.A * k) / a, a);
    }
    /// <summary>Mix in OKLAB with premultiplied alpha.</summary>
    public Rgba MixOklab(double percent, Rgba other)
    {
        double t = percent / 100, k = 1 - t, a = A * t + other.A * k;
        if (a <= 0) return Clear;
        var (L1, A1, B1) = Oklab;
        var (L2, A2, B2) = other.Oklab;
        // selfA is this color's alpha, kept apart from the OKLAB a component in A1 and A2; the
        // three OKLAB values are weighted by alpha exactly as Mix weights channels.
        double selfA = A;
        double Lerp(double x, double y) => (x * selfA * t + y * other.A * k) / a;
        return FromOklab(Lerp(L1, L2), Lerp(A1, A2), Lerp(B1, B2), a);
    }
    /// <summary>This color composited over another; the result is opaque.</summary>
    public Rgba Over(Rgba under) => new(R * A + under.R * (1 - A), G * A + under.G * (1 - A),
                                         B * A + under.B * (1 - A), 1);
    /// <summary>
    /// ToLinear does not clamp, but ToGamma clamps to 0–1. Out-of-gamut results from FromOklab and
    /// RaisingL are therefore clipped per channel, which can shift their lightness and hue.
    /// </summary>
    static double ToLinear(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    static double ToGamma(double v)
    {
        double s = v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
        return Math.Min(1, Math.Max(0, s));
    }
    /// <summary>L, a, b in OKLAB.</summary>
    public (double L, double A, double B) Oklab
    {
        get
        {
            double r = ToLinear(R), g = ToLinear(G), b = ToLinear(B);
            // White gives l, m and s of about 1, and so L of about 1 with a and b near 0.
            double l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
            double m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
            double s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
            return (0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
                    1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
                    0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
        }
    }
    public static Rgba FromOklab(double L, double A, double B, double alpha)
    {
        double l = Math.Pow(L + 0.3963377774 * A + 0.2158037573 * B, 3);
        double m = Math.Pow(L - 0.1055613458 * A - 0.0638541728 * B, 3);
        double s = Math.Pow(L - 0.0894841775 * A - 1.2914855480 * B, 3);
        return new(ToGamma(4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s),
                   ToGamma(-1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s),
                   ToGamma(-0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s), alpha);
    }
    /// <summary>Relative luminance, WCAG 2.1.</summary>
    public double Luminance
    {
        get
        {
            // The WCAG threshold of 0.03928 differs from ToLinear's 0.04045 only for values
            // between the two.
            static double Lin(double v) => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            return 0.2126 * Lin(R) + 0.7152 * Lin(G) + 0.0722 * Lin(B);
        }
    }
    public double Contrast(Rgba other)
    {
        double a = Luminance, b = other.Luminance;
        // The larger luminance always goes on top, so the ratio runs from 1 to 21 whatever the
        // argument order: white against black gives 1.05 / 0.05 = 21.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }
    /// <summary>CIE 1976 L*a*b* under D50, as in CSS Color Level 4.</summary>
    private (double L, double A, double B) LabD50
    {
        get
        {
            double F(double t) => t > 0.008856451679035631 ? Math.Cbrt(t)
                : (903.2962962962963 * t + 16) / 116;
            double r = ToLinear(R), g = ToLinear(G), b = ToLinear(B);
            double X = 0.4360747 * r + 0.3850649 * g + 0.1430804 * b;
            double Y = 0.2225045 * r + 0.7168786 * g + 0.0606169 * b;
            double Z = 0.0139322 * r + 0.0971045 * g + 0.7141733 * b;
            // Y needs no division because the reference white's Y is 1. White comes out near L =
            // 100.
            double fx = F(X / 0.96422), fy = F(Y), fz = F(Z / 0.82521);
            return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
        }
    }
    public double LabL => LabD50.L;
    public double LabDistance(Rgba other)
    {
        var (l1, a1, b1) = LabD50;
        var (l2, a2, b2) = other.LabD50;
        // Plain Euclidean distance in Lab, so black and white are about 100 apart.
        return Math.Sqrt((l1 - l2) * (l1 - l2) + (a1 - a2) * (a1 - a2) + (b1 - b2) * (b1 - b2));
    }
    /// <summary>This hue with its CIELAB lightness raised to at least the floor; when gamut
    /// clipping falls short, the lightness is raised a step at a time up to 100.</summary>
    public Rgba RaisingL(double floor)
    {
        // Inv undoes F, cubing above the split and using the linear segment below it.
        static double Inv(double t) => t * t * t > 0.008856451679035631 ? t * t * t : (116 * t - 16) / 903.2962962962963;
        var (L0, a, b) = LabD50;
        if (L0 >= floor) return this;
        double alpha = A;
        Rgba At(double L)
        {
            // a and b are kept and only the lightness changes; the color goes back through XYZ to
            // linear sRGB.
            double fy = (L + 16) / 116, fx = a / 500 + fy, fz = fy - b / 200;
            double X = Inv(fx) * 0.96422, Y = Inv(fy), Z = Inv(fz) * 0.82521;
            double r = 3.1338561 * X - 1.6168667 * Y - 0.4906146 * Z;
            double g = -0.9787684 * X + 1.9161415 * Y + 0.0334540 * Z;
            double bl = 0.0719453 * X - 0.2289914 * Y + 1.4052427 * Z;
            return new(ToGamma(r), ToGamma(g), ToGamma(bl), alpha);
        }
        var c = At(floor);
        // Clipping can lose lightness, so the measured LabL is checked with 0.25 of slack, and the
        // target rises by 1 per step. With floor 60, if At(60) measures 58, the next try is
        // At(61). The loop stops once the target reaches 100, even if the floor is still unmet.
        for (double L = floor; c.LabL < floor - 0.25 && L < 100; ) c = At(++L);
        return c;
    }
    public string HexString => $"#{Byte(R):X2}{Byte(G):X2}{Byte(B):X2}";
    /// <summary>
    /// Math.Round rounds halves to even, so 0.5 becomes 127.5 and then 128.
    /// </summary>
    public static byte Byte(double unit) => (byte)Math.Round(Math.Clamp(unit, 0.0, 1.0) * 255);
    /// <summary>
    /// The default tolerance is half of one 8-bit step. Alpha always uses a fixed 0.005 whatever
    /// tolerance is passed.
    /// </summary>
    public bool Near(Rgba other, double tolerance = 0.5 / 255)
        => Math.Abs(R - other.R) <= tolerance && Math.Abs(G - other.G) <= tolerance
        && Math.Abs(B - other.B) <= tolerance && Math.Abs(A - other.A) <= 0.5 / 100;
}

// Replacement for CSharpMath.SkiaSharp (not served by the registry), written for Taltedex.Typeset's calls:
// fonts from the machine's installed typefaces, text shaped and measured with SkiaSharp.
using System.Collections.Concurrent;
using System.Text;
using CSharpMath.Atom;
using CSharpMath.Display;
using SkiaSharp;

namespace CSharpMath.Rendering.BackEnd
{
    /// <summary>Typefaces, first choice first, at one point size.</summary>
    public sealed class Fonts
    {
        public Fonts(IEnumerable<SKTypeface> typefaces, float pointSize)
        {
            Typefaces = typefaces.ToArray();
            PointSize = pointSize;
        }

        /// <summary>
        /// The installed math fonts, then serif text fonts, as the machine has them; a character none of them
        /// holds comes from whatever installed font the font manager matches to it.
        /// </summary>
        public static IReadOnlyList<SKTypeface> GlobalTypefaces { get; } = Installed();

        public float PointSize { get; }
        internal IReadOnlyList<SKTypeface> Typefaces { get; }

        private static SKTypeface[] Installed()
        {
            string[] families =
            [
                "Cambria Math", "STIX Two Math", "Latin Modern Math", "DejaVu Math TeX Gyre",
                "Cambria", "Times New Roman", "DejaVu Serif", "Liberation Serif",
            ];
            var found = families
                .Select(family => SKFontManager.Default.MatchFamily(family))
                .Where(typeface => typeface is not null
                    && families.Contains(typeface.FamilyName, StringComparer.OrdinalIgnoreCase))
                .DistinctBy(typeface => typeface.FamilyName)
                .ToArray();
            return found.Length > 0 ? found : [SKTypeface.Default];
        }
    }

    /// <summary>A run of text in one typeface; a missing italic or bold is made by slanting or emboldening.</summary>
    public sealed class Glyph
    {
        internal Glyph(SKTypeface typeface, string text, bool slanted, bool emboldened)
        {
            Typeface = typeface;
            Text = text;
            Slanted = slanted;
            Emboldened = emboldened;
        }

        internal SKTypeface Typeface { get; }
        internal string Text { get; }
        internal bool Slanted { get; }
        internal bool Emboldened { get; }

        /// <summary>The Skia font the run is measured and drawn with; the caller disposes it.</summary>
        internal SKFont Font(float size) => new(Typeface, size)
        {
            SkewX = Slanted ? -0.2f : 0,
            Embolden = Emboldened,
            // Unhinted, linear metrics keep the layout the same at every scale it is drawn at.
            Hinting = SKFontHinting.None,
            LinearMetrics = true,
            Subpixel = true,
        };
    }

    public static class TypesettingContext
    {
        public static TypesettingContext<Fonts, Glyph> Instance { get; } = new SkiaContext();
    }

    internal sealed class SkiaContext : TypesettingContext<Fonts, Glyph>
    {
        /// <summary>Typefaces the font manager matched to characters the given ones lack.</summary>
        private readonly ConcurrentDictionary<int, SKTypeface?> _fallback = new();
        /// <summary>Axis and x-height per typeface, in ems.</summary>
        private readonly ConcurrentDictionary<SKTypeface, (float Axis, float XHeight)> _heights = new();

        internal override float PointSize(Fonts font) => font.PointSize;

        internal override Fonts WithSize(Fonts font, float pointSize) => new(font.Typefaces, pointSize);

        internal override Shaped<Glyph> Shape(string text, Fonts font, Variant variant)
        {
            // Consecutive characters in the same typeface and style make one run.
            var runs = new List<(Glyph Glyph, StringBuilder Text)>();
            foreach (var rune in text.EnumerateRunes())
            {
                var (code, typeface, slanted, emboldened) = Styled(rune.Value, variant, font.Typefaces);
                if (runs.Count > 0 && runs[^1].Glyph is var last && last.Typeface == typeface
                    && last.Slanted == slanted && last.Emboldened == emboldened)
                    runs[^1].Text.Append(char.ConvertFromUtf32(code));
                else
                    runs.Add((new Glyph(typeface, "", slanted, emboldened), new StringBuilder(char.ConvertFromUtf32(code))));
            }

            var glyphs = new List<(Glyph, float)>();
            float x = 0, right = 0, top = 0, bottom = 0;
            var inked = false;
            foreach (var (style, written) in runs)
            {
                var glyph = new Glyph(style.Typeface, written.ToString(), style.Slanted, style.Emboldened);
                using var skia = glyph.Font(font.PointSize);
                var advance = skia.MeasureText(glyph.Text, out var bounds);
                if (!bounds.IsEmpty)
                {
                    top = inked ? Math.Max(top, -bounds.Top) : -bounds.Top;
                    bottom = inked ? Math.Min(bottom, -bounds.Bottom) : -bounds.Bottom;
                    right = Math.Max(right, x + bounds.Right);
                    inked = true;
                }
                glyphs.Add((glyph, x));
                x += advance;
            }
            return new Shaped<Glyph>(glyphs, Math.Max(x, right), top, bottom);
        }

        internal override (float Axis, float XHeight) Heights(Fonts font)
        {
            var (axis, xHeight) = _heights.GetOrAdd(Pick('+', font.Typefaces), typeface =>
            {
                using var skia = new SKFont(typeface, 1000) { Hinting = SKFontHinting.None, LinearMetrics = true };
                skia.MeasureText("+", out var plus);
                skia.MeasureText("x", out var x);
                return (-(plus.Top + plus.Bottom) / 2000, -x.Top / 1000);
            });
            return (axis * font.PointSize, xHeight * font.PointSize);
        }

        /// <summary>The first typeface that holds a character, else the one the font manager matches to it.</summary>
        private SKTypeface Pick(int code, IReadOnlyList<SKTypeface> typefaces)
            => typefaces.FirstOrDefault(typeface => typeface.GetGlyph(code) != 0)
               ?? _fallback.GetOrAdd(code, c => SKFontManager.Default.MatchCharacter(c))
               ?? typefaces[0];

        private bool Held(int code, IReadOnlyList<SKTypeface> typefaces) => Pick(code, typefaces).GetGlyph(code) != 0;

        /// <summary>
        /// A character in a math alphabet: its letter from Unicode's mathematical alphanumerics where a font
        /// holds it, else the plain character, slanted for italic and emboldened for bold.
        /// </summary>
        private (int Code, SKTypeface Typeface, bool Slanted, bool Emboldened) Styled(int code, Variant variant,
            IReadOnlyList<SKTypeface> typefaces)
        {
            var styled = Alphanumeric(code, variant);
            if (styled != code && Held(styled, typefaces))
                return (styled, Pick(styled, typefaces), false, false);
            var letter = char.IsAsciiLetter((char)code) || code is >= 0x391 and <= 0x3F5;
            var slanted = letter && variant is Variant.Italic or Variant.BoldItalic;
            var emboldened = variant is Variant.Bold or Variant.BoldItalic;
            return (code, Pick(code, typefaces), slanted, emboldened);
        }

        /// <summary>Letters of the math alphabets that Unicode holds among its older letterlike symbols.</summary>
        private static readonly Dictionary<(Variant, char), int> Older = new[]
        {
            (Variant.Italic, "h\u210E"),
            (Variant.Script, "B\u212CE\u2130F\u2131H\u210BI\u2110L\u2112M\u2133R\u211Be\u212Fg\u210Ao\u2134"),
            (Variant.Fraktur, "C\u212DH\u210CI\u2111R\u211CZ\u2128"),
            (Variant.DoubleStruck, "C\u2102H\u210DN\u2115P\u2119Q\u211AR\u211DZ\u2124"),
        }.SelectMany(alphabet => alphabet.Item2.Chunk(2).Select(pair => ((alphabet.Item1, pair[0]), (int)pair[1])))
            .ToDictionary(pair => pair.Item1, pair => pair.Item2);

        private static int Alphanumeric(int code, Variant variant)
        {
            var upper = code is >= 'A' and <= 'Z';
            var lower = code is >= 'a' and <= 'z';
            if (upper || lower)
            {
                var letter = (char)code;
                // Letters Unicode already had before the math alphabets stand outside them.
                if (Older.TryGetValue((variant, letter), out var held))
                    return held;
                var start = variant switch
                {
                    Variant.Bold => 0x1D400,
                    Variant.Italic => 0x1D434,
                    Variant.BoldItalic => 0x1D468,
                    Variant.Script => 0x1D49C,
                    Variant.Fraktur => 0x1D504,
                    Variant.DoubleStruck => 0x1D538,
                    Variant.SansSerif => 0x1D5A0,
                    Variant.Monospace => 0x1D670,
                    _ => 0,
                };
                return start == 0 ? code : start + (upper ? code - 'A' : 26 + code - 'a');
            }
            if (code is >= '0' and <= '9')
            {
                var start = variant switch
                {
                    Variant.Bold => 0x1D7CE,
                    Variant.DoubleStruck => 0x1D7D8,
                    Variant.SansSerif => 0x1D7E2,
                    Variant.Monospace => 0x1D7F6,
                    _ => 0,
                };
                return start == 0 ? code : start + code - '0';
            }
            // Greek: capitals from U+0391, small letters from U+03B1, and the variant forms after them.
            var italic = variant is Variant.Italic or Variant.BoldItalic;
            var bold = variant is Variant.Bold or Variant.BoldItalic;
            if (!italic && !bold)
                return code;
            var offset = variant switch { Variant.Bold => 0, Variant.Italic => 0x3A, _ => 0x74 };
            return code switch
            {
                >= 0x391 and <= 0x3A9 => 0x1D6A8 + offset + code - 0x391,
                >= 0x3B1 and <= 0x3C9 => 0x1D6C2 + offset + code - 0x3B1,
                0x3F5 => 0x1D6DC + offset,
                0x3D1 => 0x1D6DD + offset,
                0x3F0 => 0x1D6DE + offset,
                0x3D5 => 0x1D6DF + offset,
                0x3F1 => 0x1D6E0 + offset,
                0x3D6 => 0x1D6E1 + offset,
                _ => code,
            };
        }
    }
}

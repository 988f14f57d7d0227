// Replacement for CSharpMath (not served by the registry), written for Taltedex.Typeset's calls:
// the typeset boxes MathEngine walks. Coordinates run up from the baseline. A list's children stand
// relative to the list's own position; the parts of every other box stand where the box itself stands,
// and move with it.
using System.Drawing;
using CSharpMath.Atom;

namespace CSharpMath.Display
{
    /// <summary>One typeset box: where it stands, its advance and its height above and depth below the baseline.</summary>
    public interface IDisplay<TFont, TGlyph>
    {
        PointF Position { get; set; }
        float Width { get; }
        float Ascent { get; }
        float Descent { get; }
    }

    /// <summary>What the typesetter needs from a font back end: sizes, shaped text and the font's heights.</summary>
    public abstract class TypesettingContext<TFont, TGlyph>
    {
        internal abstract float PointSize(TFont font);
        internal abstract TFont WithSize(TFont font, float pointSize);
        /// <summary>Text in one of the math alphabets, as runs of glyphs at their offsets, with its extent.</summary>
        internal abstract Shaped<TGlyph> Shape(string text, TFont font, Variant variant);
        /// <summary>The math axis (the middle of a minus sign) and the x-height, above the baseline.</summary>
        internal abstract (float Axis, float XHeight) Heights(TFont font);
    }

    /// <summary>
    /// Shaped text: its glyph runs, its advance (widened to the ink, which keeps an italic's overhang), and
    /// the top and bottom of its ink, up from the baseline; both are zero for text without ink.
    /// </summary>
    internal sealed record Shaped<TGlyph>(IReadOnlyList<(TGlyph Glyph, float X)> Glyphs, float Width, float InkTop, float InkBottom);

    internal static class Parts
    {
        /// <summary>Moves the parts of a box with the box.</summary>
        internal static void Move<TFont, TGlyph>(PointF from, PointF to, params IDisplay<TFont, TGlyph>?[] parts)
        {
            foreach (var part in parts)
                if (part is not null)
                    part.Position = new PointF(part.Position.X + to.X - from.X, part.Position.Y + to.Y - from.Y);
        }
    }
}

namespace CSharpMath.Display.Displays
{
    /// <summary>
    /// A horizontal list of boxes; its children stand relative to its position. Padding widens its ascent
    /// and descent beyond the children's.
    /// </summary>
    public sealed class ListDisplay<TFont, TGlyph> : IDisplay<TFont, TGlyph>
    {
        internal ListDisplay(IReadOnlyList<IDisplay<TFont, TGlyph>> displays, float width, float padding = 0)
        {
            Displays = displays;
            Width = width;
            Ascent = Math.Max(0, displays.Select(d => d.Position.Y + d.Ascent).DefaultIfEmpty().Max()) + padding;
            Descent = Math.Max(0, displays.Select(d => d.Descent - d.Position.Y).DefaultIfEmpty().Max()) + padding;
        }

        public IReadOnlyList<IDisplay<TFont, TGlyph>> Displays { get; }
        public PointF Position { get; set; }
        public float Width { get; }
        public float Ascent { get; }
        public float Descent { get; }
        /// <summary>The colour of the list's ink, when it is not the painter's.</summary>
        internal Color? TextColor { get; set; }
        /// <summary>A box behind the list, as wide as the list and as high as its ascent and descent.</summary>
        internal Color? Background { get; set; }
    }

    /// <summary>Shaped text in one font, stretched by <see cref="ScaleX"/> and <see cref="ScaleY"/> about its origin.</summary>
    internal sealed class GlyphDisplay<TFont, TGlyph>(TFont font, Shaped<TGlyph> shaped, float scaleX = 1, float scaleY = 1)
        : IDisplay<TFont, TGlyph>
    {
        internal TFont Font { get; } = font;
        internal IReadOnlyList<(TGlyph Glyph, float X)> Glyphs => shaped.Glyphs;
        internal float ScaleX { get; } = scaleX;
        internal float ScaleY { get; } = scaleY;
        internal float InkTop => shaped.InkTop * ScaleY;
        internal float InkBottom => shaped.InkBottom * ScaleY;
        public PointF Position { get; set; }
        public float Width => shaped.Width * ScaleX;
        public float Ascent => Math.Max(0, InkTop);
        public float Descent => Math.Max(0, -InkBottom);
    }

    /// <summary>A numerator over a denominator, with a rule of <see cref="LineThickness"/> on the axis.</summary>
    public sealed class FractionDisplay<TFont, TGlyph> : IDisplay<TFont, TGlyph>
    {
        private PointF _position;

        internal FractionDisplay(ListDisplay<TFont, TGlyph> numerator, ListDisplay<TFont, TGlyph> denominator,
            float width, float linePosition, float lineThickness)
        {
            Numerator = numerator;
            Denominator = denominator;
            Width = width;
            LinePosition = linePosition;
            LineThickness = lineThickness;
            Ascent = numerator.Position.Y + numerator.Ascent;
            Descent = denominator.Descent - denominator.Position.Y;
        }

        public ListDisplay<TFont, TGlyph> Numerator { get; }
        public ListDisplay<TFont, TGlyph> Denominator { get; }
        internal float LinePosition { get; }
        internal float LineThickness { get; }
        public float Width { get; }
        public float Ascent { get; }
        public float Descent { get; }

        public PointF Position
        {
            get => _position;
            set
            {
                Parts.Move(_position, value, Numerator, Denominator);
                _position = value;
            }
        }
    }

    /// <summary>
    /// A radical: the sign, drawn as strokes through <see cref="Sign"/> (relative to the position) and a rule
    /// of <see cref="LineThickness"/> at <see cref="LinePosition"/> over the radicand, the degree in its crook.
    /// </summary>
    public sealed class RadicalDisplay<TFont, TGlyph> : IDisplay<TFont, TGlyph>
    {
        private PointF _position;

        internal RadicalDisplay(ListDisplay<TFont, TGlyph> radicand, ListDisplay<TFont, TGlyph>? degree,
            PointF[] sign, float linePosition, float lineThickness, float width, float ascent, float descent)
        {
            Radicand = radicand;
            Degree = degree;
            Sign = sign;
            LinePosition = linePosition;
            LineThickness = lineThickness;
            Width = width;
            Ascent = ascent;
            Descent = descent;
        }

        public ListDisplay<TFont, TGlyph> Radicand { get; }
        public ListDisplay<TFont, TGlyph>? Degree { get; }
        internal PointF[] Sign { get; }
        internal float LinePosition { get; }
        internal float LineThickness { get; }
        public float Width { get; }
        public float Ascent { get; }
        public float Descent { get; }

        public PointF Position
        {
            get => _position;
            set
            {
                Parts.Move(_position, value, Radicand, Degree);
                _position = value;
            }
        }
    }

    /// <summary>A large operator with its limits set above and below it.</summary>
    public sealed class LargeOpLimitsDisplay<TFont, TGlyph> : IDisplay<TFont, TGlyph>
    {
        private PointF _position;

        internal LargeOpLimitsDisplay(IDisplay<TFont, TGlyph> nucleus, ListDisplay<TFont, TGlyph>? upper,
            ListDisplay<TFont, TGlyph>? lower, float width, float ascent, float descent)
        {
            NucleusDisplay = nucleus;
            UpperLimit = upper;
            LowerLimit = lower;
            Width = width;
            Ascent = ascent;
            Descent = descent;
        }

        public IDisplay<TFont, TGlyph> NucleusDisplay { get; }
        public ListDisplay<TFont, TGlyph>? UpperLimit { get; }
        public ListDisplay<TFont, TGlyph>? LowerLimit { get; }
        public float Width { get; }
        public float Ascent { get; }
        public float Descent { get; }

        public PointF Position
        {
            get => _position;
            set
            {
                Parts.Move(_position, value, NucleusDisplay, UpperLimit, LowerLimit);
                _position = value;
            }
        }
    }

    /// <summary>An accent mark over its accentee.</summary>
    public sealed class AccentDisplay<TFont, TGlyph> : IDisplay<TFont, TGlyph>
    {
        private PointF _position;

        internal AccentDisplay(IDisplay<TFont, TGlyph> accent, ListDisplay<TFont, TGlyph> accentee)
        {
            Accent = accent;
            Accentee = accentee;
            Width = Math.Max(accentee.Position.X + accentee.Width, accent.Position.X + accent.Width);
            Ascent = Math.Max(accentee.Ascent, accent.Position.Y + accent.Ascent);
            Descent = accentee.Descent;
        }

        public IDisplay<TFont, TGlyph> Accent { get; }
        public ListDisplay<TFont, TGlyph> Accentee { get; }
        public float Width { get; }
        public float Ascent { get; }
        public float Descent { get; }

        public PointF Position
        {
            get => _position;
            set
            {
                Parts.Move(_position, value, Accent, Accentee);
                _position = value;
            }
        }
    }

    /// <summary>A list with a rule of <see cref="LineThickness"/> at <see cref="LinePosition"/> over or under it.</summary>
    public sealed class OverOrUnderlineDisplay<TFont, TGlyph> : IDisplay<TFont, TGlyph>
    {
        private PointF _position;

        internal OverOrUnderlineDisplay(ListDisplay<TFont, TGlyph> inner, float linePosition, float lineThickness)
        {
            Inner = inner;
            LinePosition = linePosition;
            LineThickness = lineThickness;
            Width = inner.Width;
            Ascent = Math.Max(inner.Ascent, linePosition + 1.5f * lineThickness);
            Descent = Math.Max(inner.Descent, -linePosition + 1.5f * lineThickness);
        }

        public ListDisplay<TFont, TGlyph> Inner { get; }
        internal float LinePosition { get; }
        internal float LineThickness { get; }
        public float Width { get; }
        public float Ascent { get; }
        public float Descent { get; }

        public PointF Position
        {
            get => _position;
            set
            {
                Parts.Move(_position, value, Inner);
                _position = value;
            }
        }
    }

    /// <summary>A list between delimiters grown to its height.</summary>
    public sealed class InnerDisplay<TFont, TGlyph> : IDisplay<TFont, TGlyph>
    {
        private PointF _position;

        internal InnerDisplay(IDisplay<TFont, TGlyph>? left, ListDisplay<TFont, TGlyph> inner, IDisplay<TFont, TGlyph>? right)
        {
            Left = left;
            Inner = inner;
            Right = right;
            IDisplay<TFont, TGlyph>?[] parts = [left, inner, right];
            var present = parts.OfType<IDisplay<TFont, TGlyph>>().ToList();
            Width = present.Max(d => d.Position.X + d.Width);
            Ascent = present.Max(d => d.Position.Y + d.Ascent);
            Descent = present.Max(d => d.Descent - d.Position.Y);
        }

        public IDisplay<TFont, TGlyph>? Left { get; }
        public ListDisplay<TFont, TGlyph> Inner { get; }
        public IDisplay<TFont, TGlyph>? Right { get; }
        public float Width { get; }
        public float Ascent { get; }
        public float Descent { get; }

        public PointF Position
        {
            get => _position;
            set
            {
                Parts.Move(_position, value, Left, Inner, Right);
                _position = value;
            }
        }
    }
}

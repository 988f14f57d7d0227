// Replacement for CSharpMath (not served by the registry), written for Taltedex.Typeset's calls:
// sets a math list as boxes after TeX's rules in brief (TeXbook appendix G), with the font back end's
// measurements. Lengths are in the font's points; em is the point size of the style in force.
using System.Drawing;
using CSharpMath.Atom;
using CSharpMath.Atom.Atoms;
using CSharpMath.Display.Displays;

namespace CSharpMath.Display
{
    public static class Typesetter
    {
        /// <summary>One line of math at the font's size, in <paramref name="style"/>.</summary>
        public static ListDisplay<TFont, TGlyph> CreateLine<TFont, TGlyph>(MathList list, TFont font,
            TypesettingContext<TFont, TGlyph> context, LineStyle style)
            => new Layout<TFont, TGlyph>(context, font).Line(list, style, cramped: false);
    }

    /// <summary>
    /// Unlike CSharpMath, which takes its shifts, gaps and rule thickness from the font's OpenType
    /// MATH constants, this stub sets every such distance as a fixed factor of the point size. It
    /// asks the back end only for sizes, shaping, and the axis and x-height.
    /// </summary>
    internal sealed class Layout<TFont, TGlyph>(TypesettingContext<TFont, TGlyph> context, TFont font)
    {
        /// <summary>Spacing classes, in the order of <see cref="Spacing"/>'s rows and columns.</summary>
        private enum Class { Ord, Op, Bin, Rel, Open, Close, Punct, Inner }

        /// <summary>
        /// Space between a left class (row) and a right class (column): 1, 2, 3 a thin, medium or thick space,
        /// a, b, c the same only in display and text style.
        /// </summary>
        private static readonly string[] Spacing =
            ["01bc000a", "110c000a", "bb00b00b", "cc00c00c", "00000000", "01bc000a", "aa0aaaaa", "a1bca0aa"];

        private readonly float _size = context.PointSize(font);

        /// <summary>
        /// Script and scriptscript sizes are fixed here at 70% and 50% of the point size, so a
        /// 20-point font gives 14 and 10 points. CSharpMath reads these scale-downs from the font's
        /// MATH table instead.
        /// </summary>
        private float Em(LineStyle style) => _size * style switch
        {
            LineStyle.Script => 0.7f,
            LineStyle.ScriptScript => 0.5f,
            _ => 1f,
        };

        private TFont Font(LineStyle style) => context.WithSize(font, Em(style));

        /// <summary>The rule thickness of fractions, radicals and overlines, one for all styles.</summary>
        private float Rule => 0.05f * _size;

        private static LineStyle ScriptStyle(LineStyle style) => style <= LineStyle.Text ? LineStyle.Script : LineStyle.ScriptScript;

        public ListDisplay<TFont, TGlyph> Line(MathList list, LineStyle style, bool cramped)
        {
            var displays = new List<IDisplay<TFont, TGlyph>>();
            var x = 0f;
            Class? previous = null;
            for (var i = 0; i < list.Count; i++)
            {
                var atom = list[i];
                if (atom is Style switched)
                {
                    style = switched.LineStyle;
                    continue;
                }
                if (atom is Space space)
                {
                    x += space.Mu * Em(style) / 18;
                    continue;
                }

                var type = ClassOf(list, i, previous);
                if (previous is { } left)
                    x += Between(left, type, style);
                var nucleus = Nucleus(atom, style, cramped, out var withLimits);
                Place(nucleus, x);
                displays.Add(nucleus);
                x += nucleus.Width;
                if (!withLimits && (atom.Superscript.Count > 0 || atom.Subscript.Count > 0))
                    x += Scripts(atom, nucleus, style, cramped, x, displays);
                previous = type;
            }
            return new ListDisplay<TFont, TGlyph>(displays, x);
        }

        private static void Place(IDisplay<TFont, TGlyph> display, float x, float y = 0)
            => display.Position = new PointF(display.Position.X + x, display.Position.Y + y);

        private static Class Raw(MathAtom atom) => atom.Type switch
        {
            AtomType.LargeOperator => Class.Op,
            AtomType.BinaryOperator => Class.Bin,
            AtomType.Relation => Class.Rel,
            AtomType.Open => Class.Open,
            AtomType.Close => Class.Close,
            AtomType.Punctuation => Class.Punct,
            AtomType.Fraction => Class.Inner,
            AtomType.Inner when atom is Inner { LeftBoundary: not null } => Class.Inner,
            _ => Class.Ord,
        };

        /// <summary>An atom's class; a binary operator with no operand on one side is ordinary.</summary>
        private static Class ClassOf(MathList list, int at, Class? previous)
        {
            var type = Raw(list[at]);
            if (type != Class.Bin)
                return type;
            if (previous is null or Class.Bin or Class.Op or Class.Rel or Class.Open or Class.Punct)
                return Class.Ord;
            var next = list.Skip(at + 1).FirstOrDefault(a => a is not Style and not Space);
            return next is null || Raw(next) is Class.Rel or Class.Close or Class.Punct ? Class.Ord : Class.Bin;
        }

        private float Between(Class left, Class right, LineStyle style)
        {
            var code = Spacing[(int)left][(int)right];
            if (code is >= 'a' and <= 'c')
                code = style <= LineStyle.Text ? (char)(code - 'a' + '1') : '0';
            var mu = code switch { '1' => 3, '2' => 4, '3' => 5, _ => 0 };
            return mu * Em(style) / 18;
        }

        /// <summary>The box of an atom's nucleus, at x = 0; <paramref name="withLimits"/> when it took the scripts as limits.</summary>
        private IDisplay<TFont, TGlyph> Nucleus(MathAtom atom, LineStyle style, bool cramped, out bool withLimits)
        {
            withLimits = false;
            switch (atom)
            {
                case LargeOperator op:
                    var symbol = op.Symbol
                        ? Centered(Glyphs(op.Nucleus, style, Variant.Roman, style == LineStyle.Display ? 1.4f : 1f), style)
                        : Glyphs(op.Nucleus, style, Variant.Roman);
                    if (!(op.Limits ?? (op.DisplayLimits && style == LineStyle.Display)))
                        return symbol;
                    withLimits = true;
                    return Limits(symbol, atom, style, cramped);
                case Fraction fraction:
                    return Fraction(fraction, style, cramped);
                case Radical radical:
                    return Radical(radical, style);
                case Inner inner:
                    var body = Line(inner.InnerList, style, cramped);
                    return inner.LeftBoundary is null ? body : Delimited(body, inner.LeftBoundary, inner.RightBoundary ?? "", style);
                case Overline overline:
                    return Lined(Line(overline.InnerList, style, cramped: true), over: true);
                case Underline underline:
                    return Lined(Line(underline.InnerList, style, cramped), over: false);
                case Accent accent:
                    return Accented(accent, style);
                case Colored colored:
                    var ink = Line(colored.InnerList, style, cramped);
                    ink.TextColor = colored.Color;
                    return ink;
                case ColorBox box:
                    var boxed = Line(box.InnerList, style, cramped);
                    var pad = 0.15f * Em(style);
                    Place(boxed, pad);
                    return new ListDisplay<TFont, TGlyph>([boxed], boxed.Width + 2 * pad, pad) { Background = box.Color };
                case Table table:
                    return Table(table, style);
            }
            if (atom.Stretch > 0)
                return Delimiter(atom.Nucleus, atom.Stretch * Em(style), style);
            return Glyphs(atom.Nucleus, style, atom.Variant);
        }

        private GlyphDisplay<TFont, TGlyph> Glyphs(string text, LineStyle style, Variant variant, float scale = 1)
        {
            var sized = context.WithSize(font, Em(style) * scale);
            return new GlyphDisplay<TFont, TGlyph>(sized, context.Shape(text, sized, variant));
        }

        /// <summary>A box raised or lowered so that its ink is centred on the math axis.</summary>
        private GlyphDisplay<TFont, TGlyph> Centered(GlyphDisplay<TFont, TGlyph> glyphs, LineStyle style)
        {
            Place(glyphs, 0, context.Heights(Font(style)).Axis - (glyphs.InkTop + glyphs.InkBottom) / 2);
            return glyphs;
        }

        /// <summary>A delimiter whose ink covers at least <paramref name="height"/>, centred on the axis when it grows.</summary>
        private IDisplay<TFont, TGlyph> Delimiter(string delimiter, float height, LineStyle style)
        {
            if (delimiter.Length == 0) // "." leaves the null delimiter's space
                return new ListDisplay<TFont, TGlyph>([], 0.12f * Em(style));
            var natural = Glyphs(delimiter, style, Variant.Roman);
            var ink = natural.InkTop - natural.InkBottom;
            if (ink <= 0 || height <= ink)
                return natural;
            var sized = context.WithSize(font, Em(style));
            // A delimiter that must grow is its one natural glyph stretched vertically by height
            // over ink, so a glyph with 10 points of ink asked to cover 25 points is scaled by
            // 2.5. CSharpMath instead picks a larger variant glyph or builds one from glyph parts.
            return Centered(new GlyphDisplay<TFont, TGlyph>(sized, context.Shape(delimiter, sized, Variant.Roman), 1, height / ink), style);
        }

        /// <summary>A list between delimiters as tall as it is about the axis (TeX's delimiter factor and shortfall).</summary>
        private InnerDisplay<TFont, TGlyph> Delimited(ListDisplay<TFont, TGlyph> body, string left, string right, LineStyle style)
        {
            var axis = context.Heights(Font(style)).Axis;
            var reach = 2 * Math.Max(body.Ascent - axis, body.Descent + axis);
            var height = Math.Max(reach * 0.901f, reach - 0.5f * Em(style));
            var opening = Delimiter(left, height, style);
            var closing = Delimiter(right, height, style);
            Place(body, opening.Width);
            Place(closing, opening.Width + body.Width);
            return new InnerDisplay<TFont, TGlyph>(opening, body, closing);
        }

        private IDisplay<TFont, TGlyph> Fraction(Fraction fraction, LineStyle style, bool cramped)
        {
            var em = Em(style);
            var theta = Rule;
            var axis = context.Heights(Font(style)).Axis;
            var inner = style switch
            {
                LineStyle.Display => LineStyle.Text,
                LineStyle.Text => LineStyle.Script,
                _ => LineStyle.ScriptScript,
            };
            var numerator = Line(fraction.Numerator, inner, cramped);
            var denominator = Line(fraction.Denominator, inner, cramped: true);
            var display = style == LineStyle.Display;
            var up = display ? 0.677f * em : fraction.HasRule ? 0.394f * em : 0.444f * em;
            var down = display ? 0.686f * em : 0.345f * em;
            if (fraction.HasRule)
            {
                var clearance = display ? 3 * theta : theta;
                up += Math.Max(0, clearance - (up - numerator.Descent - (axis + theta / 2)));
                down += Math.Max(0, clearance - (axis - theta / 2 - (denominator.Ascent - down)));
            }
            else
            {
                var clearance = display ? 7 * theta : 3 * theta;
                var gap = up - numerator.Descent - (denominator.Ascent - down);
                if (gap < clearance)
                {
                    up += (clearance - gap) / 2;
                    down += (clearance - gap) / 2;
                }
            }

            var pad = 0.12f * em;
            var width = Math.Max(numerator.Width, denominator.Width) + 2 * pad;
            numerator.Position = new PointF((width - numerator.Width) / 2, up);
            denominator.Position = new PointF((width - denominator.Width) / 2, -down);
            var stacked = new FractionDisplay<TFont, TGlyph>(numerator, denominator, width, axis, fraction.HasRule ? theta : 0);
            if (fraction.LeftDelimiter.Length == 0 && fraction.RightDelimiter.Length == 0)
                return stacked;
            return Delimited(new ListDisplay<TFont, TGlyph>([stacked], width), fraction.LeftDelimiter, fraction.RightDelimiter, style);
        }

        private RadicalDisplay<TFont, TGlyph> Radical(Radical radical, LineStyle style)
        {
            var em = Em(style);
            var theta = Rule;
            var xHeight = context.Heights(Font(style)).XHeight;
            var radicand = Line(radical.Radicand, style, cramped: true);
            var gap = theta + (style == LineStyle.Display ? xHeight : theta) / 4;
            var line = radicand.Ascent + gap + theta / 2;
            var bottom = -Math.Max(radicand.Descent + theta, 0.1f * em);
            var height = line - bottom;
            var sign = Math.Min(0.8f * em, 0.45f * em + 0.1f * height);

            // The degree sits in the crook, its baseline at three fifths of the sign's height.
            var degree = radical.Degree is { Count: > 0 } written ? Line(written, LineStyle.ScriptScript, cramped: false) : null;
            var left = degree is null ? 0 : Math.Max(0, degree.Width - 0.5f * sign);
            if (degree is not null)
                degree.Position = new PointF(left + 0.5f * sign - degree.Width, bottom + 0.6f * height);

            var tick = Math.Min(0.45f * em, height / 2);
            // The sign is given as these four points, scaled to the computed height, where
            // CSharpMath sets the font's radical glyph or one of its larger variants.
            PointF[] strokes =
            [
                new(left, bottom + 0.55f * tick), new(left + 0.12f * sign, bottom + 0.65f * tick),
                new(left + 0.45f * sign, bottom), new(left + sign, line),
            ];
            radicand.Position = new PointF(left + sign + 0.05f * em, 0);
            var width = radicand.Position.X + radicand.Width + 0.1f * em;
            var ascent = Math.Max(line + 1.5f * theta, degree is null ? 0 : degree.Position.Y + degree.Ascent);
            return new RadicalDisplay<TFont, TGlyph>(radicand, degree, strokes, line, theta, width, ascent,
                Math.Max(radicand.Descent, -bottom + theta));
        }

        /// <summary>Limits over and under an operator, each centred on the widest of the three.</summary>
        private LargeOpLimitsDisplay<TFont, TGlyph> Limits(IDisplay<TFont, TGlyph> op, MathAtom atom, LineStyle style, bool cramped)
        {
            var em = Em(style);
            var script = ScriptStyle(style);
            var upper = atom.Superscript.Count > 0 ? Line(atom.Superscript, script, cramped) : null;
            var lower = atom.Subscript.Count > 0 ? Line(atom.Subscript, script, cramped: true) : null;
            var top = op.Position.Y + op.Ascent;
            var bottom = op.Descent - op.Position.Y;
            var width = Math.Max(op.Width, Math.Max(upper?.Width ?? 0, lower?.Width ?? 0));
            Place(op, (width - op.Width) / 2);
            var ascent = top;
            var descent = bottom;
            if (upper is not null)
            {
                upper.Position = new PointF((width - upper.Width) / 2,
                    top + Math.Max(0.111f * em, 0.2f * em - upper.Descent) + upper.Descent);
                ascent = upper.Position.Y + upper.Ascent + 0.1f * em;
            }
            if (lower is not null)
            {
                lower.Position = new PointF((width - lower.Width) / 2,
                    -(bottom + Math.Max(0.167f * em, 0.6f * em - lower.Ascent) + lower.Ascent));
                descent = lower.Descent - lower.Position.Y + 0.1f * em;
            }
            return new LargeOpLimitsDisplay<TFont, TGlyph>(op, upper, lower, width, ascent, descent);
        }

        /// <summary>Sub- and superscripts after a nucleus, at x; their advance.</summary>
        private float Scripts(MathAtom atom, IDisplay<TFont, TGlyph> nucleus, LineStyle style, bool cramped, float x,
            List<IDisplay<TFont, TGlyph>> displays)
        {
            var em = Em(style);
            var script = ScriptStyle(style);
            var scriptEm = Em(script);
            var xHeight = context.Heights(Font(style)).XHeight;
            var superscript = atom.Superscript.Count > 0 ? Line(atom.Superscript, script, cramped) : null;
            var subscript = atom.Subscript.Count > 0 ? Line(atom.Subscript, script, cramped: true) : null;

            // A single character starts from its baseline; any other box from its own top and bottom.
            var character = atom.Type is AtomType.Ordinary or AtomType.Number or AtomType.Variable or AtomType.BinaryOperator
                or AtomType.Relation or AtomType.Open or AtomType.Close or AtomType.Punctuation
                && atom.Nucleus.Length <= 2 && atom.Stretch == 0;
            var up = character ? 0 : nucleus.Position.Y + nucleus.Ascent - 0.386f * scriptEm;
            var down = character ? 0 : nucleus.Descent - nucleus.Position.Y + 0.05f * scriptEm;
            if (superscript is null)
                down = Math.Max(down, Math.Max(0.15f * em, subscript!.Ascent - 0.8f * xHeight));
            else
            {
                var rise = style == LineStyle.Display ? 0.413f : cramped ? 0.289f : 0.363f;
                up = Math.Max(up, Math.Max(rise * em, superscript.Descent + xHeight / 4));
                if (subscript is not null)
                {
                    down = Math.Max(down, 0.247f * em);
                    var gap = up - superscript.Descent - (subscript.Ascent - down);
                    if (gap < 4 * Rule)
                    {
                        down += 4 * Rule - gap;
                        var lift = 0.8f * xHeight - (up - superscript.Descent);
                        if (lift > 0)
                        {
                            up += lift;
                            down -= lift;
                        }
                    }
                }
            }

            var width = 0f;
            if (superscript is not null)
            {
                superscript.Position = new PointF(x, up);
                displays.Add(superscript);
                width = superscript.Width;
            }
            if (subscript is not null)
            {
                subscript.Position = new PointF(x, -down);
                displays.Add(subscript);
                width = Math.Max(width, subscript.Width);
            }
            return width + 0.05f * em;
        }

        private AccentDisplay<TFont, TGlyph> Accented(Accent accent, LineStyle style)
        {
            var em = Em(style);
            var accentee = Line(accent.InnerList, style, cramped: true);
            // An arrow over one letter is set small; a wide accent is stretched over its accentee.
            var mark = Glyphs(accent.Nucleus, style, Variant.Roman, accent.Nucleus == "→" && !accent.Wide ? 0.6f : 1f);
            if (accent.Wide && mark.Width > 0 && accentee.Width > mark.Width)
            {
                var sized = context.WithSize(font, Em(style));
                // A wide accent is its one glyph scaled horizontally by the accentee's width over
                // the glyph's own width. CSharpMath instead chooses among the font's horizontal
                // variants of the accent glyph.
                mark = new GlyphDisplay<TFont, TGlyph>(sized, context.Shape(accent.Nucleus, sized, Variant.Roman),
                    accentee.Width / mark.Width, 1);
            }
            // Over an italic letter the mark leans right with it.
            var skew = accent.InnerList is [{ Variant: Variant.Italic, Type: AtomType.Variable }] ? 0.08f * em : 0;
            Place(mark, (accentee.Width - mark.Width) / 2 + skew, accentee.Ascent + 0.08f * em - mark.InkBottom);
            return new AccentDisplay<TFont, TGlyph>(mark, accentee);
        }

        private OverOrUnderlineDisplay<TFont, TGlyph> Lined(ListDisplay<TFont, TGlyph> inner, bool over)
        {
            var theta = Rule;
            var line = over ? inner.Ascent + 3.5f * theta : -(inner.Descent + 3.5f * theta);
            return new OverOrUnderlineDisplay<TFont, TGlyph>(inner, line, theta);
        }

        /// <summary>Rows of cells in aligned columns, centred on the axis.</summary>
        private ListDisplay<TFont, TGlyph> Table(Table table, LineStyle style)
        {
            var em = Em(style);
            var aligned = table.Alignments == "rl";
            var cellStyle = table.Environment switch
            {
                "smallmatrix" => LineStyle.Script,
                "dcases" => LineStyle.Display,
                _ when aligned || table.Alignments == "c" && !table.Environment.Contains("matrix", StringComparison.Ordinal) => LineStyle.Display,
                _ => style == LineStyle.Display ? LineStyle.Text : style,
            };
            var rows = table.Cells.Select(row => row.Select(cell => Line(cell, cellStyle, cramped: false)).ToList()).ToList();
            var columns = rows.Max(row => row.Count);
            var widths = Enumerable.Range(0, columns)
                .Select(c => rows.Where(row => c < row.Count).Select(row => row[c].Width).DefaultIfEmpty().Max()).ToList();

            var cells = new List<IDisplay<TFont, TGlyph>>();
            var y = 0f;
            var top = 0f;
            var jot = aligned || cellStyle == LineStyle.Display ? 0.3f * em : 0;
            var below = 0f;
            for (var r = 0; r < rows.Count; r++)
            {
                var ascent = Math.Max(0.84f * em, rows[r].Select(cell => cell.Ascent).DefaultIfEmpty().Max());
                var descent = Math.Max(0.36f * em, rows[r].Select(cell => cell.Descent).DefaultIfEmpty().Max());
                if (r == 0)
                    top = ascent;
                else
                    y -= below + ascent + jot;
                below = descent;

                var x = 0f;
                for (var c = 0; c < columns; c++)
                {
                    // Columns of an aligned pair meet; pairs, and other columns, are set apart.
                    if (c > 0)
                        x += aligned ? (c % 2 == 1 ? 0 : 2 * em) : em;
                    if (c < rows[r].Count)
                    {
                        var cell = rows[r][c];
                        var slack = widths[c] - cell.Width;
                        var align = table.Alignments[c % table.Alignments.Length];
                        cell.Position = new PointF(x + (align == 'l' ? 0 : align == 'r' ? slack : slack / 2), y);
                        cells.Add(cell);
                    }
                    x += widths[c];
                }
            }

            var shift = context.Heights(Font(style)).Axis - (top + y - below) / 2;
            foreach (var cell in cells)
                Place(cell, 0, shift);
            return new ListDisplay<TFont, TGlyph>(cells, widths.Sum() + Enumerable.Range(1, Math.Max(0, columns - 1))
                .Sum(c => aligned ? (c % 2 == 1 ? 0 : 2 * em) : em));
        }
    }
}

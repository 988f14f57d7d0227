using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CSharpMath.Atom;
using CSharpMath.Atom.Atoms;
using CSharpMath.Display;
using CSharpMath.Display.Displays;
using CSharpMath.Rendering.BackEnd;
using CSharpMath.SkiaSharp;
using Taltedex.Core.Transcripts;
using SkiaSharp;
using ListDisplay = CSharpMath.Display.Displays.ListDisplay<CSharpMath.Rendering.BackEnd.Fonts, CSharpMath.Rendering.BackEnd.Glyph>;

namespace Taltedex.Typeset;

/// <summary>
/// The <c>taltedex.math</c> capability's typesetting engine: the TeX typesetter
/// running in-process.
///
/// <para>One typesetting of a line gives both its measurement and its
/// picture; the picture is rasterised at whatever density the caller asks.</para>
///
/// <para>Every member may be called from any thread: typesetting and drawing
/// serialise on one gate.</para>
/// </summary>
public static class MathEngine
{
    /// <summary>The feature's selection metric, typesetting measurement.</summary>
    public static readonly MathMeasure Measurer = Measure;

    private static readonly object Gate = new();

    /// <summary>
    /// TeX points per CSS px: 1 CSS px = 0.75 pt.
    /// </summary>
    public const double PointScale = 0.75;

    /// <summary>
    /// Natural ink size of one LaTeX, without rendering: width, ascent and
    /// descent in points of the typeset line; <c>null</c> when the latex does
    /// not typeset.
    /// </summary>
    public static (double Width, double Ascent, double Descent)? Measure(string latex, double size, bool block)
    {
        lock (Gate)
        {
            var line = Line(latex, size, block);
            return line is null ? null : (line.Width, line.Ascent, line.Descent);
        }
    }

    /// <summary>
    /// One premultiplied BGRA image of <paramref name="fit"/>: its bounds,
    /// rasterised at <paramref name="scale"/> device pixels per unit, with the
    /// bitmap's own row stride; <c>null</c> when the line does not typeset.
    /// </summary>
    public static MathPicture? Draw(MathFit fit, MathColor color, double scale = 1)
    {
        ArgumentNullException.ThrowIfNull(fit);
        if (scale <= 0 || !double.IsFinite(scale))
            throw new ArgumentOutOfRangeException(nameof(scale));

        // The baseline's distance below the image's top edge.
        var bounds = fit.Bounds;
        // With Y = -6 and Height 20, the baseline sits 14 units below the top edge.
        var baselineFromTop = bounds.Height + bounds.Y;
        // Ceiling keeps a partial pixel of ink, so 10.2 units at scale 2 gives 21 pixels. The
        // floor of 1 still yields a bitmap when the bounds are empty.
        var width = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale));
        var height = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale));

        lock (Gate) // one typesetting and drawing at a time
        {
            // The line is typeset again from the fit's latex, size and style; Bounds alone fixes
            // the bitmap size.
            var line = Line(fit.Latex, fit.Size, fit.Block);
            if (line is null)
                return null;
            using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                // Pixels the painter never touches stay fully transparent.
                canvas.Clear(SKColors.Transparent);

                // Draw in bound units; the canvas scales them to device pixels.
                canvas.Scale((float)scale);

                var painter = new MathPainter { TextColor = new SKColor(color.R, color.G, color.B, color.A), AntiAlias = true };
                // The origin is moved right by the overhang so that ink left
                // of the display's own origin stays inside the bitmap.
                MathPainter.DrawDisplay(painter, line.Display, canvas,
                    new PointF((float)(1 + line.Overhang), (float)baselineFromTop));
                // Pending drawing must reach the bitmap before its pixels are read.
                canvas.Flush();
            }

            // The pixels are copied row stride and all; the picture carries the stride.
            var pixels = new byte[bitmap.RowBytes * height];
            // GetPixels points into the bitmap's own memory. The copy must happen here, before the
            // using declaration disposes the bitmap at the end of the lock block.
            Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
            // The baseline is handed back in device pixels, in the same units as the bitmap.
            return new MathPicture(width, height, bitmap.RowBytes, pixels, scale, baselineFromTop * scale);
        }
    }

    /// <summary>
    /// One piece of math, fitted to its size limits (`MathTypeset.Fit`),
    /// typeset and drawn; null when it cannot be fitted or does not typeset.
    /// </summary>
    public static MathPicture? Draw(string source, bool block, double basePointSize, MathColor color, double scale = 1,
        double? maxHeight = null, double? maxWidth = null)
    {
        // Fitting measures with Measurer, the same path Draw typesets with, so fitted bounds and
        // drawn ink agree.
        var fit = MathTypeset.Fit(source, block, basePointSize, Measurer, maxHeight, maxWidth);
        return fit is null ? null : Draw(fit, color, scale);
    }

    /// <summary>
    /// The horizontal reach of a display's ink in its enclosing display's
    /// coordinates, given the enclosing origin <paramref name="origin"/>: the
    /// display's own box from its position and width, widened by the reach of
    /// the displays it contains. A missing display reaches nowhere.
    /// </summary>
    private static (double Min, double Max) Reach(IDisplay<Fonts, Glyph>? display, double origin)
    {
        // Positive infinity for Min and negative for Max leave Math.Min and Math.Max unchanged, so
        // a missing child never widens its parent.
        if (display is null)
            return (double.PositiveInfinity, double.NegativeInfinity);
        var left = origin + display.Position.X;
        var right = left + display.Width;

        // A list's children are placed relative to the list's own position;
        // the other containers' parts share the enclosing origin.
        IEnumerable<(IDisplay<Fonts, Glyph>? Child, double Origin)> parts = display switch
        {
            ListDisplay list => list.Displays.Select(child => (child, origin + display.Position.X)),
            InnerDisplay<Fonts, Glyph> inner => [(inner.Inner, origin), (inner.Left, origin), (inner.Right, origin)],
            FractionDisplay<Fonts, Glyph> fraction => [(fraction.Numerator, origin), (fraction.Denominator, origin)],
            RadicalDisplay<Fonts, Glyph> radical => [(radical.Radicand, origin), (radical.Degree, origin)],
            LargeOpLimitsDisplay<Fonts, Glyph> limits =>
                [(limits.NucleusDisplay, origin), (limits.UpperLimit, origin), (limits.LowerLimit, origin)],
            AccentDisplay<Fonts, Glyph> accent => [(accent.Accentee, origin), (accent.Accent, origin)],
            OverOrUnderlineDisplay<Fonts, Glyph> line => [(line.Inner, origin)],
            _ => [],
        };

        foreach (var (child, childOrigin) in parts)
        {
            var (childLeft, childRight) = Reach(child, childOrigin);
            left = Math.Min(left, childLeft);
            right = Math.Max(right, childRight);
        }
        return (left, right);
    }

    /// <summary>One typeset LaTeX's display and its metric.</summary>
    private sealed record Set(ListDisplay Display, double Width, double Ascent, double Descent, double Overhang);

    /// <summary>
    /// Typeset one LaTeX at a CSS font size (<c>size</c>, converted by
    /// <see cref="PointScale"/>), in <c>Display</c> style for a block and
    /// <c>Text</c> style inline. <see langword="null"/> when the size is not
    /// usable, the latex does not parse, the typesetter fails on it, or the
    /// result has no drawable ink.
    /// </summary>
    private static Set? Line(string latex, double size, bool block)
    {
        if (size <= 0 || !double.IsFinite(size))
            return null;
        // Any exception except OutOfMemoryException becomes null; out-of-memory still propagates.
        try
        {
            var (list, error) = LaTeXParser.MathListFromLaTeX(InCSharpMathWords(latex));
            if (error is not null || list is null)
                return null;

            var style = block ? LineStyle.Display : LineStyle.Text;
            AsSwiftMath(list, style);
            // Size is in CSS px and the font in points: 16 px gives a 12 pt font.
            var font = new Fonts(Fonts.GlobalTypefaces, (float)(size * PointScale));
            var display = Typesetter.CreateLine<Fonts, Glyph>(list, font, TypesettingContext.Instance,
                style);
            if (display.Width <= 0 || !float.IsFinite(display.Width) || !float.IsFinite(display.Ascent)
                || !float.IsFinite(display.Descent))
                return null; // a display with no drawable ink
            var reach = Reach(display, origin: 0);
            // With reach.Min = -2.5, the overhang is 2.5. With a display width of 30 and reach.Max
            // of 31, Width is 2.5 + 31 = 33.5.
            var overhang = Math.Max(0, -reach.Min); // ink left of the display's origin
            return new(display, Width: overhang + Math.Max(display.Width, reach.Max),
                Ascent: display.Ascent, Descent: display.Descent, Overhang: overhang);
        }
        catch (Exception thrown) when (thrown is not OutOfMemoryException)
        {
            return null; // a line the typesetter cannot handle
        }
    }

    /// <summary>
    /// Rewrites LaTeX commands into forms CSharpMath typesets:
    /// <c>\boldsymbol</c> becomes <c>\bm</c>, <c>\pmod{a}</c> becomes a
    /// parenthesised <c>\operatorname{mod}</c>, and <c>\substack</c> rows are
    /// stacked with <c>\atop</c>. Everything else is copied unchanged.
    /// </summary>
    internal static string InCSharpMathWords(string latex)
    {
        // Without a backslash there is no command to rewrite, and the input string itself is
        // returned.
        if (!latex.Contains('\\', StringComparison.Ordinal))
            return latex;
        var result = new StringBuilder(latex.Length + 16);
        var i = 0;
        while (i < latex.Length)
        {
            if (latex[i] == '\\' && Command(latex, i) is { } name)
            {
                var end = i + 1 + name.Length;

                switch (name)
                {
                    case "boldsymbol":
                        // The argument's braces follow unchanged.
                        result.Append("\\bm");
                        // Only the command name is replaced. A following brace group, or even a
                        // bare token, is copied by later iterations, so "\boldsymbol x" becomes
                        // "\bm x".
                        i = end;
                        continue;

                    // The argument is rewritten recursively, so commands inside \pmod are
                    // converted too. A failed guard falls through to default.
                    case "pmod" when Argument(latex, end) is var (pmodArgument, pmodEnd):
                        // Written out as a parenthesised \operatorname{mod}.
                        result.Append(@"\left(\operatorname{mod}\,\,{").Append(InCSharpMathWords(pmodArgument)).Append(@"}\right)");
                        i = pmodEnd;
                        continue;

                    case "substack" when Argument(latex, end) is var (argument, argumentEnd):
                        // Each row becomes a group; the rows are stacked with
                        // \atop, nesting from the top row down.
                        var rows = argument.Split(@"\\")
                            .Select(row => "{" + InCSharpMathWords(row.Trim()) + "}").ToList();
                        // Split always yields at least one row, so rows[0] exists even for an
                        // empty argument. "a \\ b \\ c" becomes {{{a} \atop {b}} \atop {c}}.
                        var stacked = rows[0];
                        foreach (var row in rows.Skip(1))
                            stacked = "{" + stacked + " \\atop " + row + "}";
                        result.Append(stacked);
                        i = argumentEnd;
                        continue;

                    // Any other command, and \pmod or \substack without a
                    // brace argument, passes through unchanged.
                    default:
                        result.Append('\\').Append(name);
                        i = end;
                        continue;
                }
            }

            // A backslash before a non-letter escapes one character; both are
            // copied together.
            if (latex[i] == '\\' && i + 1 < latex.Length)
            {
                // Copying the pair keeps "\\" followed by letters from being read as a command:
                // "\\boldsymbol" stays unchanged. A lone trailing backslash falls to the
                // single-character copy below.
                result.Append(latex, i, 2);
                i += 2;
                continue;
            }

            result.Append(latex[i]);
            i++;
        }

        return result.ToString();
    }

    /// TeX command name at a backslash: ASCII letters; null when there are none.
    private static string? Command(string latex, int at)
    {
        var end = at + 1;
        while (end < latex.Length && char.IsAsciiLetter(latex[end]))
            end++;
        // Null for "\{", "\\" or a trailing backslash, which have no letters after the backslash.
        return end > at + 1 ? latex[(at + 1)..end] : null;
    }

    /// One brace-delimited argument from a position, backslash escapes and
    /// nested braces honoured; null when the text is not a brace group.
    private static (string Argument, int Next)? Argument(string latex, int at)
    {
        // Whitespace before the brace is skipped, so "\pmod {n}" is accepted.
        while (at < latex.Length && char.IsWhiteSpace(latex[at]))
            at++;
        if (at >= latex.Length || latex[at] != '{')
            return null;
        var depth = 0;
        for (var i = at; i < latex.Length; i++)
        {
            // Skipping the escaped character keeps "\}" and "\{" from changing the depth. A
            // trailing backslash runs past the end and yields null.
            if (latex[i] == '\\') { i++; continue; }
            if (latex[i] == '{') depth++;
            else if (latex[i] == '}' && --depth == 0)
                return (latex[(at + 1)..i], i + 1);
        }
        // Unbalanced braces give null, and the caller passes the command through unchanged.
        return null;
    }

    /// <summary>
    /// Makes the line styles of a parsed list explicit, in place: the style in
    /// force follows each style switch, both branches of a fraction start in
    /// that style, a large operator in text style is set in display style,
    /// a radical's degree is set in scriptscript style, and scripts go one
    /// style smaller.
    /// </summary>
    private static void AsSwiftMath(MathList list, LineStyle style)
    {
        for (var i = 0; i < list.Count; i++)
        {
            var atom = list[i];
            switch (atom)
            {
                // A style switch holds for all following atoms of this list.
                case Style { LineStyle: var declared }:
                    // Style is a parameter, so a switch affects only the rest of this list and
                    // never the caller's list.
                    style = declared;
                    break;
                case Fraction fraction:
                    // Both branches start in the style in force at the fraction.
                    var numerator = fraction.Numerator;
                    var denominator = fraction.Denominator;
                    // The inserted Style is the first atom the recursive call sees, so it restates
                    // the style already passed in.
                    numerator.Insert(0, new Style(style));
                    denominator.Insert(0, new Style(style));
                    AsSwiftMath(numerator, style);
                    AsSwiftMath(denominator, style);
                    break;
                // The operator moves from i to i + 1 and the text switch lands at i + 2. Skipping
                // to i + 2 keeps the loop from meeting the operator again and inserting forever.
                case LargeOperator when style == LineStyle.Text:
                    // Inline, the operator alone is set in display style and
                    // text style resumes after it.
                    list.Insert(i, new Style(LineStyle.Display));
                    list.Insert(i + 2, new Style(LineStyle.Text));
                    i += 2;
                    break;
                case Radical radical:
                    AsSwiftMath(radical.Radicand, style);
                    if (radical.Degree is not null)
                        AsSwiftMath(radical.Degree, LineStyle.ScriptScript);
                    break;
                case Inner inner:
                    AsSwiftMath(inner.InnerList, style);
                    break;
                case Overline overline:
                    AsSwiftMath(overline.InnerList, style);
                    break;
                case Underline underline:
                    AsSwiftMath(underline.InnerList, style);
                    break;
                case Accent accent:
                    AsSwiftMath(accent.InnerList, style);
                    break;
                case Colored colored:
                    AsSwiftMath(colored.InnerList, style);
                    break;
                case ColorBox colorBox:
                    AsSwiftMath(colorBox.InnerList, style);
                    break;
                case Table table:
                    foreach (var row in table.Cells)
                        foreach (var cell in row)
                            AsSwiftMath(cell, style);
                    break;
            }

            // Scripts are in script style below display and text style,
            // scriptscript style beyond.
            var childStyle = style <= LineStyle.Text ? LineStyle.Script : LineStyle.ScriptScript;
            // The comparison relies on Display and Text ordering before Script in LineStyle. From
            // Script or ScriptScript, scripts go to ScriptScript.
            if (atom.Superscript.Count > 0)
                AsSwiftMath(atom.Superscript, childStyle);
            if (atom.Subscript.Count > 0)
                AsSwiftMath(atom.Subscript, childStyle);
        }
    }
}

// Replacement for CSharpMath.SkiaSharp (not served by the registry), written for Taltedex.Typeset's calls:
// paints typeset boxes onto an SKCanvas.
using System.Drawing;
using CSharpMath.Display;
using CSharpMath.Display.Displays;
using CSharpMath.Rendering.BackEnd;
using SkiaSharp;

namespace CSharpMath.SkiaSharp
{
    public sealed class MathPainter
    {
        public SKColor TextColor { get; set; } = SKColors.Black;
        public bool AntiAlias { get; set; } = true;

        /// <summary>Paints a display with its origin at <paramref name="position"/> of the canvas, whose y runs down.</summary>
        public static void DrawDisplay(MathPainter painter, IDisplay<Fonts, Glyph> display, SKCanvas canvas, PointF position)
        {
            using var paint = new SKPaint { IsAntialias = painter.AntiAlias, Color = painter.TextColor };
            Draw(painter, display, canvas, paint, position.X, position.Y);
        }

        /// <summary>One box, (x, y) being where its frame's origin lies on the canvas.</summary>
        private static void Draw(MathPainter painter, IDisplay<Fonts, Glyph>? display, SKCanvas canvas, SKPaint paint, float x, float y)
        {
            if (display is null)
                return;
            var left = x + display.Position.X;
            var baseline = y - display.Position.Y;
            // A display of any kind not matched below is skipped and paints nothing in this stub,
            // whereas in CSharpMath every display paints itself through its own Draw method.
            switch (display)
            {
                case ListDisplay<Fonts, Glyph> list:
                    var ink = paint;
                    if (list.Background is { } back)
                    {
                        using var fill = new SKPaint { IsAntialias = painter.AntiAlias, Color = Skia(back) };
                        canvas.DrawRect(SKRect.Create(left, baseline - list.Ascent, list.Width, list.Ascent + list.Descent), fill);
                    }
                    using (var colored = list.TextColor is { } color ? new SKPaint { IsAntialias = painter.AntiAlias, Color = Skia(color) } : null)
                        foreach (var child in list.Displays)
                            Draw(painter, child, canvas, colored ?? ink, left, baseline);
                    break;
                case GlyphDisplay<Fonts, Glyph> glyphs:
                    canvas.Save();
                    canvas.Translate(left, baseline);
                    canvas.Scale(glyphs.ScaleX, glyphs.ScaleY);
                    foreach (var (glyph, offset) in glyphs.Glyphs)
                    {
                        using var font = glyph.Font(glyphs.Font.PointSize);
                        font.Edging = painter.AntiAlias ? SKFontEdging.Antialias : SKFontEdging.Alias;
                        canvas.DrawText(glyph.Text, offset, 0, font, paint);
                    }
                    canvas.Restore();
                    break;
                case FractionDisplay<Fonts, Glyph> fraction:
                    Draw(painter, fraction.Numerator, canvas, paint, x, y);
                    Draw(painter, fraction.Denominator, canvas, paint, x, y);
                    Rule(canvas, paint, left, left + fraction.Width, baseline - fraction.LinePosition, fraction.LineThickness);
                    break;
                case RadicalDisplay<Fonts, Glyph> radical:
                    Draw(painter, radical.Radicand, canvas, paint, x, y);
                    Draw(painter, radical.Degree, canvas, paint, x, y);
                    var sign = radical.Sign.Select(p => new SKPoint(left + p.X, baseline - p.Y)).ToArray();
                    using (var stroke = new SKPaint { IsAntialias = painter.AntiAlias, Color = paint.Color, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round })
                    {
                        // The serif and the rising stroke are thin, the falling one is heavy.
                        for (var i = 0; i + 1 < sign.Length; i++)
                        {
                            stroke.StrokeWidth = radical.LineThickness * (i == 1 ? 2.2f : 1f);
                            canvas.DrawLine(sign[i], sign[i + 1], stroke);
                        }
                    }
                    Rule(canvas, paint, sign[^1].X - radical.LineThickness / 4, left + radical.Width, baseline - radical.LinePosition, radical.LineThickness);
                    break;
                case LargeOpLimitsDisplay<Fonts, Glyph> limits:
                    Draw(painter, limits.NucleusDisplay, canvas, paint, x, y);
                    Draw(painter, limits.UpperLimit, canvas, paint, x, y);
                    Draw(painter, limits.LowerLimit, canvas, paint, x, y);
                    break;
                case AccentDisplay<Fonts, Glyph> accent:
                    Draw(painter, accent.Accentee, canvas, paint, x, y);
                    Draw(painter, accent.Accent, canvas, paint, x, y);
                    break;
                case OverOrUnderlineDisplay<Fonts, Glyph> lined:
                    Draw(painter, lined.Inner, canvas, paint, x, y);
                    Rule(canvas, paint, left, left + lined.Width, baseline - lined.LinePosition, lined.LineThickness);
                    break;
                case InnerDisplay<Fonts, Glyph> inner:
                    Draw(painter, inner.Left, canvas, paint, x, y);
                    Draw(painter, inner.Inner, canvas, paint, x, y);
                    Draw(painter, inner.Right, canvas, paint, x, y);
                    break;
            }
        }

        /// <summary>A horizontal rule centred on <paramref name="middle"/>; none when it has no thickness.</summary>
        private static void Rule(SKCanvas canvas, SKPaint paint, float from, float to, float middle, float thickness)
        {
            if (thickness > 0)
                canvas.DrawRect(new SKRect(from, middle - thickness / 2, to, middle + thickness / 2), paint);
        }

        private static SKColor Skia(Color color) => new(color.R, color.G, color.B, color.A);
    }
}

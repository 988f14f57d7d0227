using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Shell;

public static class MathWalkProof
{
    public const string Walk = "chat-math";
    public const string Bot = "research";
    public const string Session = "s-chat-math";
    public const string Title = "The maths notes";

    /// <summary>
    /// Reply spells this fraction out in its own escaped text rather than through this constant, so
    /// changing one means changing the other.
    /// </summary>
    public const string InlineFraction = @"\frac{a}{b}";

    public const string Aligned =
        @"\begin{aligned} (a+b)^2 &= a^2 + 2ab + b^2 \\ (a-b)^2 &= a^2 - 2ab + b^2 \end{aligned}";

    public const string Cases = @"f(x) = \begin{cases} x^2 & x \ge 0 \\ -x & x < 0 \end{cases}";
    public const string Pmatrix = @"A = \begin{pmatrix} a & b \\ c & d \end{pmatrix}";
    public const string Sum = @"\sum_{i=1}^{n} i = \frac{n(n+1)}{2}";

    // The one formula the typesetter can't set.
    public const string Unset = @"\stackrel{a}{b}";

    /// The shot's words: an inline fraction, then each displayed sum in its own `$$` pair,
    /// ending with the formula the typesetter can't set.
    public static readonly string Reply =
        "The ratio is \\( \\frac{a}{b} \\) of the whole, and the squares open up as\n\n"
        + "$$\n" + Aligned + "\n$$\n\n"
        + "A piecewise function:\n\n"
        + "$$\n" + Cases + "\n$$\n\n"
        + "A matrix:\n\n"
        + "$$\n" + Pmatrix + "\n$$\n\n"
        + "And the sum:\n\n"
        + "$$\n" + Sum + "\n$$\n\n"
        + "One the typesetter can't set:\n\n"
        + "$$\n" + Unset + "\n$$";

    /// One picture, as the painter reports it: its kind, whether it sits on its own line,
    /// the words it was drawn for, its point size, its pixel size, the scale it was drawn
    /// at, how many pixels it inked, and whether that ink is the text's colour.
    public sealed record Drawn(
        MathRunKind Kind, bool Block, string Source,
        double Width, double Height,
        int PixelWidth, int PixelHeight, double Scale,
        int InkPixels, bool InkIsTextColour);

    /// The inline fraction as an inline picture, every displayed sum as a block picture,
    /// each painted the size and in the colour the pipeline promises, and the formula the
    /// typesetter can't set drawn as anything but a picture.
    public static string Formulas(IReadOnlyList<Drawn> drawn)
    {
        // Matching is by exact source and takes the first match. A repeated formula is judged here
        // by its first drawing, but every picture copy still goes through the metrics loop.
        var inline = drawn.FirstOrDefault(d => d.Source == InlineFraction);
        if (inline is null) return $"the inline fraction isn't drawn";
        if (inline.Kind != MathRunKind.Picture || inline.Block)
            return $"the inline fraction is drawn as {inline.Kind}{(inline.Block ? " block" : "")}, not an inline picture";
        foreach (var source in Blocks)
        {
            var block = drawn.FirstOrDefault(d => d.Source == source);
            if (block is null) return source + " isn't drawn";
            if (block.Kind != MathRunKind.Picture || !block.Block)
                return $"{source} is drawn as {block.Kind}, not a block picture";
        }
        // Only pictures are measured, so the unset formula is exempt from the size and ink checks.
        foreach (var f in drawn.Where(d => d.Kind == MathRunKind.Picture))
        {
            // The metrics are the rasteriser's own report, so they can be checked
            // without the image: the bitmap holds the size the caption claims, at
            // the scale it was drawn at.
            if (!(f.Scale > 0))
                return $"{f.Source} was drawn at scale {f.Scale}";
            // Scale has already passed "> 0", which also turns away NaN. For example, a width of
            // 10.2 at scale 1.5 is 15.3, which needs 16 pixels.
            int wide = (int)Math.Ceiling(f.Width * f.Scale), high = (int)Math.Ceiling(f.Height * f.Scale);
            // A zero-sized formula still gets a one-pixel bitmap, so sizes are floored at 1 before
            // comparing.
            if (f.PixelWidth != Math.Max(1, wide) || f.PixelHeight != Math.Max(1, high))
                return $"{f.Source} is {f.PixelWidth}×{f.PixelHeight} pixels, not {wide}×{high} at scale {f.Scale}";
            // A bitmap of the right size with no ink means the glyphs never painted.
            if (f.InkPixels == 0) return f.Source + " is drawn blank";
            if (!f.InkIsTextColour) return f.Source + "'s ink isn't the text's colour";
        }

        // The formula the typesetter can't set must be drawn, but not as a picture.
        var unset = drawn.FirstOrDefault(d => d.Source == Unset);
        if (unset is null) return "the formula the typesetter can't set isn't drawn at all";
        // Drawing the unset formula as a picture would mean a failed typeset was shown as an
        // image, so it must fall back to another kind.
        if (unset.Kind == MathRunKind.Picture) return "the formula the typesetter can't set is drawn as a picture";
        return null;
    }

    /// The displayed sums, in the order the reply shows them.
    public static readonly IReadOnlyList<string> Blocks = new[] { Aligned, Cases, Pmatrix, Sum };

    /// Names the elements on show that hold the formula the typesetter can't set, each
    /// with its plan.
    public static string Unread(IReadOnlyList<(string Name, MathRunKind? Kind)> holders) =>
        holders.Count == 0 ? $"no element on show holds {Unset}"
        : (holders.Count == 1 ? "1 element on show holds " : $"{holders.Count} elements on show hold ")
          + Unset + ": " + string.Join(", ", holders.Select(h => $"{h.Name} (plan {h.Kind?.ToString() ?? "null"})"));

    /// The ground is the shot's for the theme, and every picture's ink is its words'
    /// colour at their opacity and reads on that ground.
    public static string Theme(bool dark, Rgba ground, IReadOnlyList<(string Source, Rgba Ink, Rgba Words)> pictures)
    {
        var shot = ThemeKeys.ShotGround(dark);
        if (!ground.Near(shot)) return $"the ground is {ground.HexString}, not {shot.HexString} in {(dark ? "Dark" : "Light")}";
        // An empty list fails here rather than passing with nothing checked.
        if (pictures.Count == 0) return "no formula pictures to check";
        foreach (var (source, ink, words) in pictures)
        {
            if (!ink.Near(words))
                return $"{source}'s ink is {ink.HexString} at {ink.A:0.00}, not its words' {words.HexString} at {words.A:0.00}";
            // The ink is blended over the ground at its own opacity before measuring, so faint ink
            // is judged as it actually shows. The contrast ratio must be at least 3.
            var over = ink.Over(ground);
            if (over.Contrast(ground) < 3)
                return $"{source}'s ink {ink.HexString} doesn't read on the {(dark ? "dark" : "light")} ground {ground.HexString}";
        }
        return null;
    }

    /// The copy's proof: every formula its characters, no picture's stand-in in it.
    public static string Copied(string copied)
    {
        // Each set formula must appear verbatim, compared by ordinal. The unset formula is not
        // required in the copy.
        foreach (var piece in new[] { InlineFraction, Aligned, Cases, Pmatrix, Sum })
            if (!copied.Contains(piece, StringComparison.Ordinal)) return "the copy lacks " + piece;
        // U+FFFC is the object replacement character, left behind when an inline picture is copied
        // instead of its text.
        if (copied.Contains('\uFFFC')) return "the copy holds the picture's stand-in character";
        return null;
    }
}

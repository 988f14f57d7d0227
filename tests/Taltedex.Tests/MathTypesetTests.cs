/*
 * Checks LaTeX typesetting. A drawn picture grows with its formula, and a fraction is taller than
 * a flat sum and carries ink. A malformed formula gives null from both measuring and drawing. Fit
 * shrinks the size to meet a width limit but gives up past a floor.
 */
using Taltedex.Core.Transcripts;
using Taltedex.Typeset;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 32: LaTeX in messages typeset to a picture.</summary>
public class MathTypesetTests
{
    private static readonly MathColor Ink = new(0, 0, 0);

    [Fact]
    public void FormulaPictureFollowsTheFormula()
    {
        var fraction = MathEngine.Draw(@"\frac{a+b}{2}", true, 16, Ink);
        var longer = MathEngine.Draw(@"\frac{a+bcd}{2}", true, 16, Ink);
        var plain = MathEngine.Draw("a+b", true, 16, Ink);

        Assert.True(longer!.Width > fraction!.Width);
        Assert.True(fraction.Height > plain!.Height);
        Assert.Contains(fraction.Bgra, b => b != 0);
    }

    [Fact]
    public void MalformedFormulaIsNotTypeset()
    {
        Assert.Null(MathEngine.Measure(@"\frac{a", 16, true));
        Assert.Null(MathEngine.Draw(@"\frac{a", true, 16, Ink));
    }

    [Fact]
    public void FitShrinksToItsLimitAndNoFurtherThanItsFloor()
    {
        // This measure makes width ten times the size. Width 100 needs a size of at most 10 and
        // width 50 at most 5, and the null result shows Fit will not go that low.
        MathMeasure measure = (_, size, _) => (size * 10, size, size / 4);

        var fit = MathTypeset.Fit("x", true, 16, measure, maxWidth: 100);

        Assert.True(fit!.Size < 16 && fit.Bounds.Width <= 100);
        Assert.Null(MathTypeset.Fit("x", true, 16, measure, maxWidth: 50));
    }
}

using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Which formulas need the typesetter, and fitting one to its size limits through a <see cref="MathMeasure"/>.
/// </summary>
public static class MathTypeset
{
    /// <summary>The smallest share of its base size a formula is shrunk to; one that needs more does not fit.</summary>
    private const double MinScale = 0.6;

    /// <summary>Room left around the ink on each side, in CSS pixels: the engine draws one unit in from the edges.</summary>
    private const double Margin = 1.0;

    /// <summary>Constructs that stack or grow: fractions, roots, environments, \left and \right, accents, rules, limits.</summary>
    private static readonly Regex Stacked = new(
        @"\\(?:[dtc]?frac|[dt]?binom|sqrt|over|atop|choose|begin|left|overline|underline|widehat|widetilde|hat|bar|vec|tilde|dot|ddot|check|breve|acute|grave|mathring|overrightarrow|overleftarrow|substack|pmod)(?![A-Za-z])"
        + @"|\\(?:sum|prod|coprod|bigcup|bigcap|lim|int|iint|oint)(?![A-Za-z])\s*(?:\\limits\s*)?[_^]",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// True when the formula holds what words on one line cannot show: something stacked or grown (see
    /// <see cref="Stacked"/>), or a script within a script.
    /// </summary>
    public static bool NeedsTypesetting(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (Stacked.IsMatch(source))
            return true;
        for (var i = 0; i < source.Length; i++)
        {
            if (source[i] is not ('^' or '_'))
                continue;
            var open = i + 1;
            while (open < source.Length && char.IsWhiteSpace(source[open]))
                open++;
            if (open >= source.Length || source[open] != '{')
                continue;
            // A braced script argument with a ^ or _ of its own: "e^{-x^2}".
            var depth = 0;
            for (var j = open; j < source.Length; j++)
            {
                if (source[j] == '\\') { j++; continue; }
                if (source[j] == '{') depth++;
                else if (source[j] == '}' && --depth == 0) break;
                else if (source[j] is '^' or '_') return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The formula at <paramref name="basePointSize"/>, shrunk until it is no wider than <paramref name="maxWidth"/> and
    /// no taller than <paramref name="maxHeight"/>; null when it does not typeset, or would have to be set smaller than
    /// <see cref="MinScale"/> of its size. The bounds hold the measured ink and a margin of one pixel on every side.
    /// </summary>
    public static MathFit? Fit(string source, bool block, double basePointSize, MathMeasure measure,
        double? maxHeight = null, double? maxWidth = null)
    {
        ArgumentNullException.ThrowIfNull(measure);
        if (string.IsNullOrWhiteSpace(source))
            return null;
        var size = basePointSize;
        // The ink shrinks with the size, the margin does not. Ink that does not scale exactly with the size is
        // measured again.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (measure(source, size, block) is not { } measured)
                return null;
            var (width, ascent, descent) = measured;
            var shrink = Math.Min(Room(maxWidth - 2 * Margin, width), Room(maxHeight - 2 * Margin, ascent + descent));
            if (shrink >= 1)
                return new MathFit(source, size, block,
                    new MathBounds(-(descent + Margin), width + 2 * Margin, ascent + descent + 2 * Margin));
            size *= shrink;
            if (size < basePointSize * MinScale)
                return null;
        }
        return null;
    }

    /// <summary>The share of an extent that a limit leaves room for, 1 when there is no limit or it fits.</summary>
    private static double Room(double? limit, double extent)
        => limit is { } most && extent > most ? Math.Max(0, most) / extent : 1;
}

using System.Text;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// One piece of text in a <see cref="MathRun"/>: what is drawn, whether it is raised or lowered, the size, and the shift.
/// </summary>
public sealed record MathTextPiece(string Text, int Limit, double Size, double BaselineShift);

/// <summary>One formula already decided: how it is drawn (<see cref="MathFit"/>), where it stands, what it copies.</summary>
public sealed record MathRun(
    MathRunKind Kind,
    string Source,
    bool Block,
    MathFit Fit,
    IReadOnlyList<MathTextPiece> Text,
    double Width,
    double Height,
    double BaselineDrop,
    bool GrowsLine,
    string Copy,
    double TopGap,
    double BottomGap)
{
    /// <summary>The words that are drawn, joined in order - what the flow lays out.</summary>
    public string Drawn => string.Concat(Text.Select(t => t.Text));
}

/// <summary>
/// Every measurement that is shared commitment between the markdown flow (which reserves the space) and the paint pass
/// (which draws it). Two passes agreeing on one answer is a contract; these are measurements, never hit-testing geometry.
/// </summary>
public static class MathRunPlan
{
    /// <summary>Vertical reserve around a display formula, in CSS pixels.</summary>
    public const double BlockGap = 8.0;
    /// <summary>Portion of the base size used for superscripted and subscripted indices.</summary>
    public const double LimitScale = 0.72;
    /// <summary>Subscript drop below the link's baseline, as a portion of the base size.</summary>
    public const double LimitBelowOffset = -0.22;
    /// <summary>Superscript lift above the link's baseline, as a portion of the base size.</summary>
    public const double LimitAboveOffset = 0.4;

    /// <summary>The tallest an inline formula may be before it is set as a display of its own.</summary>
    public static double InlineMaxHeight(double lineHeight) { return Math.Round(lineHeight * 2.4, MidpointRounding.AwayFromZero); }

    /// <summary>
    /// An inline formula: it is either set (kept when it fits the line), or it keeps its readable words, or - as a last
    /// resort - the words it was written with. With <paramref name="inLink"/> it is about to be laid inside an ordinary
    /// link run, so its own copy is given up: the enclosing link copies the text it draws, and a formula that copied its
    /// text would be pasted twice.
    /// </summary>
    public static MathRun Inline(TakenFormula formula, double basePointSize, double lineHeight, MathMeasure measure, bool inLink = false)
    {
        ArgumentNullException.ThrowIfNull(formula);
        var copy = inLink ? null : formula.Source;            // inside an ordinary link the words are copied by the link

        var readable = MathText.Readable(formula.Source, block: false);
        // The readable words are worked out first, so a formula the engine does not set still has
        // them to fall back on.
        if (MathTypeset.NeedsTypesetting(formula.Source) || readable is null)
        {
            // The height cap is 2.4 lines, rounded: a 20 pixel line allows 48.
            var fit = MathTypeset.Fit(formula.Source, false, basePointSize, measure, maxHeight: InlineMaxHeight(lineHeight), maxWidth: 520.0);
            if (fit is not null)
            {
                var bounds = fit.Bounds;
                // The baseline drop is the negated top of the bounds. The line grows once the
                // picture comes within 2 pixels of the line height: with a 20 pixel line, a
                // picture over 18 pixels tall grows it.
                return new MathRun(MathRunKind.Picture, formula.Source, false, fit,
                    new[] { new MathTextPiece("\uFFFC", 0, basePointSize, 0.0) },
                    bounds.Width, bounds.Height, -bounds.Y, bounds.Height > lineHeight - 2.0, copy, 0.0, 0.0);
            }
        }

        if (readable is null)
        {
            // Nothing composes: the words as typed stand for the formula.
            return new MathRun(MathRunKind.Source, formula.Source, false, null,
                new[] { new MathTextPiece(formula.Written, 0, basePointSize, 0.0) }, 0, 0, 0, false, copy, 0.0, 0.0);
        }

        // Spaces and line breaks become no-break spaces and the glyphs are joined, so the formula stays together on one line.
        var words = readable.Replace('\n', '\u00A0').Replace(' ', '\u00A0');
        return new MathRun(MathRunKind.Readable, formula.Source, false, null, Pieces(Joined(words), basePointSize), 0, 0, 0, false, copy, 0.0, 0.0);
    }

    /// <summary>
    /// A display formula, set whole when the engine produced it, otherwise its composed words as one block -
    /// a display is readable text or it is its own words, never half of each. A column is never wider than a line.
    /// </summary>
    public static MathRun Display(TakenFormula formula, double basePointSize, MathMeasure measure, bool first, double? columnWidth = null)
    {
        ArgumentNullException.ThrowIfNull(formula);
        // A missing, zero or negative column width falls back to 520; otherwise the narrower wins,
        // so 300 gives 300 and 800 gives 520.
        var width = columnWidth is > 0 and var w ? Math.Min(w, 520.0) : 520.0;
        // The first display has no top reserve; every later one is set 8 pixels below what
        // precedes it.
        var top = first ? 0.0 : BlockGap;

        var fit = MathTypeset.Fit(formula.Source, block: true, basePointSize, measure, maxWidth: width);
        if (fit is not null)
        {
            var bounds = fit.Bounds;
            return new MathRun(MathRunKind.Picture, formula.Source, true, fit,
                new[] { new MathTextPiece("\uFFFC", 0, basePointSize, 0.0) },
                bounds.Width, bounds.Height, -bounds.Y, true, formula.Source, top, BlockGap);
        }

        var words = MathText.Readable(formula.Source, block: true);
        if (words is not null)
        {
            return new MathRun(MathRunKind.Readable, formula.Source, true, null, Pieces(words, basePointSize), 0, 0, 0, false, formula.Source, top, BlockGap);
        }

        return new MathRun(MathRunKind.Source, formula.Source, true, null,
            new[] { new MathTextPiece(formula.Source, 0, basePointSize, 0.0) }, 0, 0, 0, false, formula.Source, top, BlockGap);
    }

    /// <summary>Readable words with a word joiner between every text element, so the run does not break apart.</summary>
    private static string Joined(string s)
    {
        if (s.Length < 2) return s;
        var builder = new StringBuilder(s.Length * 2);
        // Walking text elements rather than chars keeps surrogate pairs and combining marks whole,
        // so "ab" becomes a, joiner, b.
        var en = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        var first = true;
        while (en.MoveNext())
        {
            if (!first) builder.Append('\u2060');
            builder.Append(en.GetTextElement());
            first = false;
        }

        return builder.ToString();
    }

    /// <summary>
    /// A readable formula as plain text and the lifted/lowered runs, in order: each script is written down one step
    /// smaller and shifted by a portion of the base size, so it lands at a level a reader can tell.
    /// </summary>
    public static IReadOnlyList<MathTextPiece> Pieces(string readable, double basePointSize)
    {
        var pieces = new List<MathTextPiece>();
        var words = new StringBuilder();
        void flush()
        {
            if (words.Length == 0) return;
            pieces.Add(new MathTextPiece(words.ToString(), 0, basePointSize, 0.0));
            words.Clear();
        }

        for (var i = 0; i < readable.Length; i++)
        {
            var c = readable[i];
            if (c is '\uE003' or '\uE004')
            {
                // A run of lifted or lowered words, delimited as the composer wrote them.
                var end = readable.IndexOf('\uE005', i + 1);
                // Without an end marker the script runs to the end of the text.
                if (end < 0) end = readable.Length;
                flush();
                var up = c == '\uE004';
                // Joins are stripped from the script text, and if nothing is left, no piece is
                // added.
                var inner = readable[(i + 1)..end].Replace("\u2060", "", StringComparison.Ordinal);
                if (inner.Length > 0)
                {
                    // With a base size of 10 a script is set at 7.2. A raised one shifts by 4 and
                    // a lowered one by -2, since 4.0 and -2.2 round to whole units.
                    pieces.Add(new MathTextPiece(
                        inner,
                        up ? 1 : -1,
                        basePointSize * LimitScale,
                        Math.Round(basePointSize * (up ? LimitAboveOffset : LimitBelowOffset), MidpointRounding.AwayFromZero)));
                }

                // Setting i to the end marker lets the loop step past it.
                i = end;
                continue;
            }

            if (c == '\uE005')
            {
                continue;           // a stray end marker is dropped
            }

            words.Append(c);
        }

        flush();
        return pieces;
    }
}

/// <summary>What one piece of a transcript text copies when a selection runs over it.</summary>
public sealed record CopyPiece(int Start, int Length, string Drawn, string? Copy = null, bool Code = false)
{
    public int End => Start + Length;
}

public static class MathCopy
{
    /// <summary>
    /// The selection of pieces as written down: a wholly selected formula with copy text copies it instead of the marks
    /// it is set with, and anything else copies what is drawn without the joins and marks that only helped it be set.
    /// </summary>
    public static string Plain(IReadOnlyList<CopyPiece> pieces, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        // An empty or reversed selection copies nothing.
        if (end <= start) return "";
        var copy = new StringBuilder();
        foreach (var piece in pieces)
        {
            var s = Math.Max(start, piece.Start);
            var e = Math.Min(end, piece.End);
            if (e <= s) continue;
            // Only a selection covering the whole piece swaps in its copy text; a partial one
            // copies the drawn slice.
            var whole = s == piece.Start && e == piece.End;
            if (piece.Copy is not null && whole)
            {
                copy.Append(piece.Copy);
                continue;
            }

            // Both ends are clamped into Drawn, and the end never falls before the start, so a
            // Drawn shorter than Length gives a shorter or empty slice instead of throwing.
            // Formula pieces are cleaned as code, so they lose narrow no-break spaces.
            copy.Append(Clean(piece.Drawn[Math.Clamp(s - piece.Start, 0, piece.Drawn.Length)..Math.Clamp(e - piece.Start, Math.Clamp(s - piece.Start, 0, piece.Drawn.Length), piece.Drawn.Length)], piece.Code || piece.Copy is not null));
        }

        return copy.ToString();
    }

    /// <summary>True when the selection crosses a formula whose copy is not what is drawn.</summary>
    public static bool Matters(IReadOnlyList<CopyPiece> pieces, int start, int end)
    {
        // The overlap must be strict: a selection that only touches a piece's edge does not count.
        return pieces.Any(p => p.Copy is not null && Math.Min(end, p.End) > Math.Max(start, p.Start));
    }

    /// <summary>
    /// What is drawn, stripped of the things that only helped it be set - the joins and the object marks. Narrow
    /// no-break spaces are dropped only from code or formula pieces; line separators become line breaks.
    /// </summary>
    private static string Clean(string s, bool code)
    {
        var clean = new StringBuilder(s.Length);
        var typography = s;
        foreach (var ch in typography)
        {
            if (ch == '\u2060') continue;                     // the glyph join: nothing when copied
            if (ch == '\uFFFC') continue;
            if (ch == '\u202F' && code) continue;             // a formula's own spacing is not copied
            if (ch == '\u2028') { clean.Append('\n'); continue; }
            clean.Append(ch);
        }

        return clean.ToString();
    }
}

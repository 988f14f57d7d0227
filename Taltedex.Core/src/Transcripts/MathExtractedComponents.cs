using System.Collections.Generic;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// A single delimited formula taken out of a piece of text.
/// </summary>
/// <param name="Start">Where the formula starts, including its delimiters.</param>
/// <param name="Length">How long the formula is, including its delimiters.</param>
/// <param name="Source">The formula's content, without its delimiters.</param>
/// <param name="Block">True when the formula is displayed on a block of its own.</param>
public sealed record MathSpan(int Start, int Length, string Source, bool Block)
{
    /// <summary>
    /// Where the formula stops, one past its last character.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>
/// A single formula taken out of a piece of text.
/// </summary>
/// <param name="Source">The formula's content, without its delimiters.</param>
/// <param name="Block">True when the formula is displayed on a block of its own.</param>
/// <param name="OwnParagraph">True when the formula stands on a paragraph of its own.</param>
/// <param name="Written">What the formula was written as.</param>
public sealed record TakenFormula(string Source, bool Block, bool OwnParagraph, string Written);

/// <summary>
/// Text with its formulas taken out and replaced by markers.
/// </summary>
/// <param name="Text">The text, with each formula replaced by its marker.</param>
/// <param name="Formulas">The formulas, in the order their markers appear.</param>
public sealed record MathExtracted(string Text, IReadOnlyList<TakenFormula> Formulas);

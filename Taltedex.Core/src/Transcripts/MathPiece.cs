namespace Taltedex.Core.Transcripts;

/// <summary>
/// A piece of text, either plain text or standing in for a formula.
/// </summary>
/// <param name="Text">The text, or for a formula the marker standing in for it.</param>
/// <param name="Formula">Which formula a formula piece is for, or nothing for plain text.</param>
public sealed record MathPiece(string Text, int? Formula);

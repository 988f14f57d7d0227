/*
 * Answer kinds are sealed records nested in one abstract base record, so a caller can
 * pattern-match on the derived type, and two answers compare equal by value.
 */
namespace Taltedex.Core.Asks;

/// <summary>
/// What comes back when somebody answers an ask card. <see cref="Choice"/> — a choice,
/// by number. <see cref="Other"/> — words instead of a choice.
/// <see cref="Sent"/> — a choice by number together with the user's own reply.
/// </summary>
public abstract record AskAnswer
{
    public sealed record Choice(int Number, string Words) : AskAnswer;
    public sealed record Other(string Words) : AskAnswer;
    /// <summary>
    /// Unlike Choice, this keeps the chosen choice's text and the user's reply in separate fields.
    /// </summary>
    public sealed record Sent(int Number, string ChoiceWords, string Reply) : AskAnswer;
}

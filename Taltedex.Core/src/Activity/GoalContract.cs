/*
 * A success contract made of five free-text parts, each defaulting to an empty string.
 */
namespace Taltedex.Core.Activity;

/// <summary>Work-declared success contract.</summary>
public sealed record GoalContract(
    string Outcome = "",
    string Verification = "",
    string Constraints = "",
    string Boundaries = "",
    string StopWhen = "")
{
    /// <summary>
    /// True only when all five strings have length zero, as in a default-constructed contract.
    /// </summary>
    public bool IsEmpty
        => Outcome.Length == 0 && Verification.Length == 0 && Constraints.Length == 0
        && Boundaries.Length == 0 && StopWhen.Length == 0;
}

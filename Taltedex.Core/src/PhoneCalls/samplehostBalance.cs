/*
 * Immutable account balance held as a decimal amount, with the currency defaulting to USD.
 */
namespace Taltedex.Core.PhoneCalls;

public sealed record samplehostBalance(
    decimal Amount,
    string Currency = "USD");

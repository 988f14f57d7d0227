/*
 * Immutable record of an Id and Hash string plus a double At, compared by value.
 */
namespace Taltedex.Core.Screen;

public sealed record SavedHold(string Id, string Hash, double At);

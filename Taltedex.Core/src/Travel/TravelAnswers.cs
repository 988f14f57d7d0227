/*
 * Looks up owed questions per member id, falling back to an empty set when the id has no entry.
 */
using System.Collections.Generic;

namespace Taltedex.Core.Travel;

/// <summary>
/// Which questions a turn of the planner still <i>owed</i> answers to, keyed by member id.
/// </summary>
public sealed record TravelAnswers(IReadOnlyDictionary<string, IReadOnlySet<TravelAsk>> Asked)
{
    /// <summary>No questions owed.</summary>
    public static TravelAnswers Empty { get; } = new(new Dictionary<string, IReadOnlySet<TravelAsk>>());

    /// <summary>
    /// Shared by every instance, so a miss in For allocates nothing and always returns this same
    /// set.
    /// </summary>
    private static readonly IReadOnlySet<TravelAsk> EmptySet = new HashSet<TravelAsk>();

    /// <summary>The questions owed for <paramref name="id"/>; empty when none.</summary>
    public IReadOnlySet<TravelAsk> For(string id) =>
        Asked.TryGetValue(id, out var asks) ? asks : EmptySet;
}

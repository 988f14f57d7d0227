/*
 * Gathers, per product name, what the person was asked, what each store returned and how far each
 * store got with its orders, in three separate maps. Empty gives a value with all three maps
 * empty. ForProduct reads the questions for one product and falls back to a shared empty set, so
 * callers never get null for a name with no entry.
 */
namespace Taltedex.Core.Shopping;

/// <summary>
/// The from-the-phone side of a shopping run: what the person was asked, and what each
/// store returned once those questions were answered.
/// </summary>
/// <param name="Asked">What the person was asked, keyed by product name.</param>
/// <param name="Orders">What the stores returned, keyed by product name.</param>
/// <param name="OrderStates">Where each store had got to with the orders it received, so a
/// view can watch them move. Keyed by name like <paramref name="Orders"/>.</param>
public sealed record ShoppingAnswers(
    IReadOnlyDictionary<string, IReadOnlySet<ShoppingAsk>> Asked,
    IReadOnlyDictionary<string, OrderAnswer> Orders,
    IReadOnlyDictionary<string, OrderState> OrderStates)
{
    /// <summary>
    /// Nothing asked, no orders, no order states.
    /// </summary>
    public static ShoppingAnswers Empty { get; } = new(
        new Dictionary<string, IReadOnlySet<ShoppingAsk>>(),
        new Dictionary<string, OrderAnswer>(),
        new Dictionary<string, OrderState>());

    /// <summary>
    /// What the person was asked about one product; an empty set when nothing was.
    /// </summary>
    public IReadOnlySet<ShoppingAsk> ForProduct(string id)
        => Asked.TryGetValue(id, out var answers) ? answers : EmptySet;

    /// <summary>
    /// One instance serves every product without questions, so a missed lookup allocates nothing.
    /// </summary>
    static readonly IReadOnlySet<ShoppingAsk> EmptySet = new HashSet<ShoppingAsk>();
}

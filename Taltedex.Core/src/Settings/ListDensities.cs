namespace Taltedex.Core.Settings;

/// Maps list density to its stored form and back; an unknown stored value parses to null.
public static class ListDensities
{
    /// <summary>
    /// Every value except Compact is stored as "standard".
    /// </summary>
    public static string Raw(this ListDensity d) => d == ListDensity.Compact ? "compact" : "standard";

    /// <summary>
    /// Matching is exact and case-sensitive.
    /// </summary>
    public static ListDensity? Parse(string raw) => raw switch
    {
        "standard" => ListDensity.Standard,
        "compact" => ListDensity.Compact,
        _ => null,
    };
}

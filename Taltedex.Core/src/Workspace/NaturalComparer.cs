/*
 * Orders workspace names for display; ChatWorkspace.Sorted uses its shared Instance as the
 * tie-break after directories. Compare walks both strings together, comparing whole digit runs by
 * value and other characters one at a time.
 */
namespace Taltedex.Core.Workspace;

/// Orders names so digit runs compare as numbers, not text: "item 2" sorts
/// before "item 10". Other characters compare case-insensitively.
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? a, string? b)
    {
        // Null is treated as an empty string, so null and "" compare as equal.
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int ai = i, aj = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are trimmed, so a longer run is the larger number: "010" becomes
                // "10", which beats "9" on length alone.
                var na = a[ai..i].TrimStart('0');
                var nb = b[aj..j].TrimStart('0');
                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                var cmp = string.CompareOrdinal(na, nb);
                if (cmp != 0) return cmp;
            }
            else
            {
                var cmp = string.Compare(a[i].ToString(), b[j].ToString(),
                    StringComparison.CurrentCultureIgnoreCase);
                if (cmp != 0) return cmp;
                i++; j++;
            }
        }
        // A string with characters left over after the walk sorts later. For equal remainders,
        // ordinal order breaks ties, so "a01" comes before "a1" and "A" comes before "a".
        int rest = (a.Length - i).CompareTo(b.Length - j);
        return rest == 0 ? string.CompareOrdinal(a, b) : rest;
    }
}

using System.Globalization;

namespace Taltedex.Core.Jobs;

/// <summary>
/// Natural string ordering: runs of digits compare by numeric value (leading zeros
/// ignored), other characters compare one at a time, case-insensitively.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    /// <summary>Shared instance.</summary>
    public static NaturalComparer Instance { get; } = new();

    public int Compare(string? a, string? b)
    {
        // Null is treated as empty, so null and "" compare equal and sort before any non-empty
        // string.
        a ??= "";
        b ??= "";

        var i = 0;
        var j = 0;

        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                // Read the maximal digit run on each side.
                var ai = i;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                var bi = j;
                while (j < b.Length && char.IsDigit(b[j])) j++;

                // Leading zeros are dropped, so "007" equals "7"; a run of only zeros becomes
                // empty and equals "0".
                var na = a[ai..i].TrimStart('0');
                var nb = b[bi..j].TrimStart('0');

                // A shorter run without leading zeros is the smaller number.
                if (na.Length != nb.Length)
                {
                    // Example: "job9" sorts before "job10", as "9" has one digit and "10" has two.
                    return na.Length.CompareTo(nb.Length);
                }

                // Same-length runs compare digit by digit, so runs of any length work without
                // parsing or overflow.
                var cmp = string.CompareOrdinal(na, nb);
                if (cmp != 0)
                {
                    return cmp;
                }
            }
            else
            {
                // Non-numeric characters compare case-insensitively.
                var cmp = string.Compare(
                    a[i].ToString(),
                    b[j].ToString(),
                    CultureInfo.InvariantCulture,
                    CompareOptions.IgnoreCase);
                if (cmp != 0)
                {
                    return cmp;
                }

                i++;
                j++;
            }
        }

        // The side with fewer remaining characters sorts first.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}

namespace Taltedex.Core.Shell;

/// The pass's proof that the model sheet reads as expected: one row per model, each drawn,
/// and exactly one marked current, matching the composer's pill. The view layer supplies the
/// reads; the verdicts are pure so the bare mode grades the same words.
public static class ModelsSheetWalkProof
{
    private const string CurrentSuffix = ", Current";

    /// Every row of the sheet, as the check reads it: its words and whether they draw with a
    /// brush. Null when the rows read exactly the expected ones.
    public static string RowsRead(IReadOnlyList<string> expected, IReadOnlyList<(string rendered, bool brushed)> shown)
    {
        // An empty expected list fails, so an empty sheet can't pass by matching nothing.
        if (expected.Count == 0) return "the sheet has no model rows to read";
        var blank = shown.Count(r => string.IsNullOrWhiteSpace(r.rendered));
        // Blank and brushless rows are reported before order, so a mismatch message never hides an
        // undrawn row.
        if (blank > 0) return $"{blank} of {shown.Count} model rows are blank";
        var unmarked = shown.Where(r => !r.brushed).Select(r => r.rendered).ToList();
        if (unmarked.Count > 0) return "rows with no brush (their words don't draw): " + string.Join(", ", unmarked);
        var read = shown.Select(r => r.rendered).ToList();
        // Order counts: the same rows in a different order fail.
        if (!read.SequenceEqual(expected)) return "the rows read " + (read.Count == 0 ? "nothing" : string.Join(", ", read)) + ", not " + string.Join(", ", expected);
        return null;
    }

    /// The pill names the row the sheet marks current: exactly one row is marked, and its
    /// name without the suffix is the pill's.
    public static string CurrentMatchesPill(string pill, IReadOnlyList<string> rowNames)
    {
        var current = rowNames.Where(n => n.EndsWith(CurrentSuffix, StringComparison.Ordinal)).ToList();
        // Zero or several marked rows both fail.
        if (current.Count != 1) return $"{current.Count} rows are marked current";
        // This drops the 9-character suffix, so "alpha, Current" becomes "alpha".
        var model = current[0][..^CurrentSuffix.Length];
        // A null pill never matches, because the trimmed name is never null.
        return model == pill ? null : "the current row is " + model + ", the composer's pill reads " + (pill ?? "nothing");
    }

    /// A current row's name wears the current suffix; the shown model is the name without it.
    public static string Shown(string rowName) => rowName.EndsWith(CurrentSuffix, StringComparison.Ordinal)
        ? rowName[..^CurrentSuffix.Length] : rowName;
}

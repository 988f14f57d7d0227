/*
 * Decides whether two brief bodies are near-duplicates and groups consecutive near-duplicate
 * deliveries into digest rows. Collapse walks the entries in the given order and takes each
 * unconsumed entry as a pivot. It extends a run while AreQuietPeers holds between that pivot and
 * the next entry; runs of two or more become a digest row and a lone entry becomes a single row.
 * AreQuietPeers normalizes both bodies, then applies an equality test, a length test and a
 * shared-prefix test. Nothing is cached or shared, so every call recomputes from its inputs.
 */
namespace Taltedex.Core.Briefs;

/// <summary>
/// One dock row in the Cron-briefs mode. Brief messages that are quiet peers
/// fuse into a single DIGEST row; any other message keeps its own row.
/// Pure data, no UI dependency.
/// </summary>
public abstract record BriefRow;

/// <summary>One brief delivery rendered as its own row.</summary>
public sealed record BriefSingleRow(BriefEntry Entry) : BriefRow;

/// <summary>
/// A fused cluster of ≥ 2 consecutive quiet-peer brief deliveries,
/// rendered as a single digest row. Derived from <see cref="BriefEntry"/>s,
/// never persisted.
/// </summary>
public sealed record BriefDigestRow(string JobName, IReadOnlyList<BriefEntry> Entries) : BriefRow
{
    public string Summary => $"{JobName} · {Entries.Count} ticks · quiet";
    /// <summary>
    /// Relies on Entries being newest-first, as Collapse passes its input order through unchanged;
    /// no timestamps are compared.
    /// </summary>
    public DateTimeOffset LatestTimestamp => Entries[0].Timestamp;
    public DateTimeOffset EarliestTimestamp => Entries[^1].Timestamp;

    /// <summary>
    /// Stable collapse/expand identity keyed on job + digest span.
    /// </summary>
    public string CollapseKey => $"{JobName}|{Entries[0].Id}|{Entries[^1].Id}";
}

/// <summary>
/// Proximity predicate for the brief-row DIGEST collapse: two deliveries fuse
/// when their normalized bodies are close in length and share an opening.
/// Nothing is written — the digest is recomputed from the stored messages.
/// </summary>
public static class BriefDigest
{
    /// <summary>
    /// Length-ratio floor, OR'd with the short-message tolerance below.
    /// </summary>
    private const double MinLengthRatio = 0.75;

    /// <summary>
    /// Absolute length tolerance: bodies whose normalized lengths differ by at
    /// most this many characters pass the length test regardless of ratio.
    /// </summary>
    private const int ShortLengthTolerance = 24;

    /// <summary>
    /// Upper cap on the shared-prefix length required for two bodies to collapse.
    /// </summary>
    private const int MaxPrefixWindow = 24;

    /// <summary>
    /// Fraction of the SHORTER body's length that must form the shared
    /// prefix (capped by <see cref="MaxPrefixWindow"/>).
    /// </summary>
    private const double MinPrefixFraction = 0.60;

    /// <summary>
    /// True when two brief bodies are QUIET PEERS: after whitespace
    /// normalization they are equal, or their lengths are within
    /// <see cref="MinLengthRatio"/> of each other or differ by at most
    /// <see cref="ShortLengthTolerance"/> characters AND they share a common
    /// prefix of at least <see cref="MinPrefixFraction"/> of the shorter
    /// length, capped at <see cref="MaxPrefixWindow"/>. Pure and deterministic.
    /// </summary>
    public static bool AreQuietPeers(string a, string b)
    {
        var normalizedA = Normalize(a);
        var normalizedB = Normalize(b);
        if (normalizedA.Length == 0 && normalizedB.Length == 0) return true;   // both empty
        if (normalizedA.Length == 0 || normalizedB.Length == 0) return false;  // one empty
        // Exact equality after normalization wins before any length or prefix test, so bodies
        // differing only in case or spacing always fuse.
        if (string.Equals(normalizedA, normalizedB, StringComparison.Ordinal)) return true;
        var shorter = Math.Min(normalizedA.Length, normalizedB.Length);
        var longer = Math.Max(normalizedA.Length, normalizedB.Length);
        // Either branch suffices: shorter 30 and longer 50 gives ratio 0.6, but the difference of
        // 20 is at most 24, so it passes. Shorter 100 and longer 140 gives ratio about 0.71 and a
        // difference of 40, so it fails.
        bool lengthOk = (double)shorter / longer >= MinLengthRatio || longer - shorter <= ShortLengthTolerance;
        if (!lengthOk) return false;

        var prefix = LongestCommonPrefix(normalizedA, normalizedB);
        // For a shorter length of 10, Ceiling(6.0) requires 6 shared characters. For 100, 60 is
        // capped to 24, so long bodies only need their first 24 normalized characters in common.
        var needed = Math.Min(MaxPrefixWindow, (int)Math.Ceiling(shorter * MinPrefixFraction));
        // Both bodies are non-empty here, so shorter is at least 1 and needed is at least 1; a
        // shorter length of 1 needs just one matching character.
        return prefix >= Math.Max(1, needed);
    }

    /// <summary>
    /// Collapse consecutive quiet-peer <see cref="BriefEntry"/>s of the same
    /// <paramref name="jobName"/> into single <see cref="BriefDigestRow"/> rows.
    /// A run of just one stays a <see cref="BriefSingleRow"/>; only ≥ 2
    /// consecutive peers fuse. Input is expected newest-first and all entries
    /// share the same JobName.
    /// </summary>
    public static IReadOnlyList<BriefRow> Collapse(string jobName, IReadOnlyList<BriefEntry> entries)
    {
        // Empty input yields an empty list rather than null.
        if (entries.Count == 0) return Array.Empty<BriefRow>();
        var rows = new List<BriefRow>(entries.Count);
        int i = 0;
        while (i < entries.Count)
        {
            var pivot = entries[i];
            var run = new List<BriefEntry> { pivot };
            int j = i + 1;
            // Consecutive peers only — a run is the prefix of bodies starting
            // at i that are quiet peers of the pivot.
            while (j < entries.Count && AreQuietPeers(pivot.Body, entries[j].Body))
            {
                run.Add(entries[j]);
                j++;
            }
            // The digest takes the jobName argument, not the entries' own JobName fields.
            rows.Add(run.Count >= 2
                ? new BriefDigestRow(jobName, run)
                : new BriefSingleRow(pivot));
            // Jumping to j puts each entry in exactly one row. The entry that broke the run
            // becomes the next pivot, so rows keep the input order.
            i = j;
        }
        return rows;
    }

    /// <summary>
    /// Whitespace-normalize: collapse whitespace runs to single spaces, trim,
    /// and lower-case. Blank bodies normalize to empty.
    /// </summary>
    private static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new System.Text.StringBuilder(text.Length);
        // Starting as true drops leading whitespace. Each later whitespace run emits one space, so
        // "  Hi\n\tThere  " becomes "hi there " before the trailing space is cut.
        bool space = true;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!space) { sb.Append(' '); space = true; }
                continue;
            }
            sb.Append(char.ToLowerInvariant(c));
            space = false;
        }
        // At most one trailing space can exist, because runs are already collapsed.
        if (sb.Length > 0 && sb[^1] == ' ') sb.Length--;
        return sb.ToString();
    }

    /// <summary>
    /// Number of leading characters shared by <paramref name="a"/> and
    /// <paramref name="b"/>.
    /// </summary>
    private static int LongestCommonPrefix(string a, string b)
    {
        int limit = Math.Min(a.Length, b.Length);
        int n = 0;
        while (n < limit && a[n] == b[n]) n++;
        return n;
    }
}

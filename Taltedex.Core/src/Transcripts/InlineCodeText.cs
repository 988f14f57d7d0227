using System.Globalization;
using System.Text;

namespace Taltedex.Core.Transcripts;

/// Inline code text:
///
///   - `Joiner` is a word joiner put after each dash of a flag, so a line does not
///     break inside it;
///   - `Display` is the form the cell draws; search matches the copied form and maps
///     every hit it takes into this one.
public static class InlineCodeText {
    public const char Joiner = '\u2060';

    /// The copied form: the drawn text without joiners.
    public static string Plain(string drawn) => drawn.Replace(Joiner.ToString(), "");

    /// Every place the trimmed query occurs in the text, ignoring case and accents.
    public static List<(int Start, int Length)> Find(string query, string text) {
        var needle = query.Trim();
        var hits = new List<(int Start, int Length)>();
        if (needle.Length == 0 || text.Length == 0) return hits;
        const System.Globalization.CompareOptions peer = System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace;
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        for (int start = 0; start < text.Length;) {
            // With ignored accents the match length can differ from the needle's, so count gives
            // the real length.
            var at = compare.IndexOf(text.AsSpan(start), needle.AsSpan(), peer, out var count);
            if (at < 0) break;
            hits.Add((start + at, count));
            // Steps past the hit, and at least one character, so the loop always moves forward.
            start += at + Math.Max(count, 1);
        }
        return hits;
    }

    public static List<(int Start, int Length)> FindRanges(string query, string drawn) {
        if (!drawn.Contains(Joiner)) return Find(query, drawn);
        var plain = new StringBuilder();
        var index = new List<int>();
        // index[k] is the drawn position of the k-th plain character.
        for (int i = 0; i < drawn.Length; i++) if (drawn[i] != Joiner) { plain.Append(drawn[i]); index.Add(i); }
        var ranges = new List<(int, int)>();
        foreach (var (s, n) in Find(query, plain.ToString())) {
            if (n <= 0 || s < 0 || s + n > index.Count) continue;
            // The range covers the first through the last matched character, so joiners inside a
            // hit fall within it.
            int a = index[s], b = index[s + n - 1] + 1;
            ranges.Add((a, b - a));
        }
        return ranges;
    }

    /// <summary>
    /// One or two dashes, then 1 to 39 characters.
    /// </summary>
    private static readonly TranscriptRx Flag = new(@"^--?[A-Za-z0-9][A-Za-z0-9_=.:/-]{0,38}$");
    public static bool IsFlag(string code) => Flag.Test(code);

    public static string Display(string code) => IsFlag(code) ? code.Replace("-", "-" + Joiner) : code;
}

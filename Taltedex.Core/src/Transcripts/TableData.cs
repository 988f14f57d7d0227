/*
 * Reads numbers out of markdown table cells, decides which columns are numeric, and sorts rows by
 * a column. It also exports rows as CSV or markdown, pulls a caption from the prose above a table,
 * and fits column widths to the space available. Number and IsNumber share the Leading pattern,
 * where groups 1 and 2 hold signs, group 3 the digits, group 4 a unit and group 5 the remainder.
 * NumericColumns and Order both treat a cell in Blanks, or a cell past the end of a short row, as
 * empty.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// Number recognition, cell ordering, column fitting and export for markdown tables.
public static class TableData
{
    /// <summary>
    /// A sign may sit before or after a currency symbol. Digits may carry thousands commas and a
    /// decimal part, or start at the dot, as in ".5".
    /// </summary>
    static readonly TranscriptRx Leading = new(
        @"^\s*([+\-−]?)\s*[$€£¥]?\s*([+\-−]?)(\d[\d,]*(?:\.\d+)?|\.\d+)" +
        @"\s?(GB|MB|KB|TB|bn|pts?|pp|ms|%|x|×|k|K|M|B|s|h)?(.*)$");

    /// <summary>
    /// Cells are matched exactly after trimming, so "n/a" is blank but "n/a (none)" is not.
    /// </summary>
    static readonly HashSet<string> Blanks = new() { "", "-", "–", "—", "n/a", "N/A", "NA", "?" };
    /// <summary>
    /// Matches one parenthesised note without nested parentheses, such as "(est.)".
    /// </summary>
    static readonly TranscriptRx Note = new(@"^\s*\([^()]*\)\s*$");

    /// <summary>
    /// Accepts the ASCII hyphen and the Unicode minus sign.
    /// </summary>
    internal static bool IsMinus(string? s) => s is "-" or "−";

    /// The signed value of `text`'s leading number, scaled by its unit suffix unless
    /// prose follows it directly, or null when it has none.
    public static double? Number(string text)
    {
        var m = Leading.Groups(text);
        // Commas are removed before parsing, and the sign is not parsed here because
        // AllowDecimalPoint rejects it. For "-$1,200", group 3 gives 1200 and group 1 makes it
        // negative.
        if (m is null || m[3] is null || !double.TryParse(
            m[3].Replace(",", ""), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var value)) return null;

        var negative = IsMinus(m[1]) || IsMinus(m[2]);
        var tail = m[5] ?? "";
        double scale;
        // A letter right after the unit means the unit was the start of a word. "5 Mbps" matches M
        // with tail "bps" and stays 5, while "3k" becomes 3000.
        if (tail.Length > 0 && char.IsLetter(tail[0])) scale = 1;
        else scale = m[4] switch
        {
            "k" or "K" => 1000,
            "M" => 1000000,
            "B" or "bn" => 1000000000,
            _ => 1,
        };
        return (negative ? -value : value) * scale;
    }

    /// <summary>
    /// Unlike Number, this rejects trailing prose: "12% (est.)" counts as a number, but "12 apples"
    /// does not.
    /// </summary>
    public static bool IsNumber(string text)
    {
        var m = Leading.Groups(text);
        if (m is null || m[3] is null) return false;
        var rest = (m[5] ?? "").TrimSpaces();
        return rest.Length == 0 || Note.Test(rest);
    }

    static string Cell(IReadOnlyList<string> row, int c) =>
        c < row.Count ? row[c].TrimSpaces() : "";

    /// <summary>
    /// A column is numeric only when every non-blank cell is a number and at least one such cell
    /// exists, so an all-blank column is false.
    /// </summary>
    public static List<bool> NumericColumns(IReadOnlyList<IReadOnlyList<string>> rows, int columns) =>
        Enumerable.Range(0, columns).Select(c =>
        {
            var found = false;
            foreach (var row in rows)
            {
                var cell = Cell(row, c);
                if (Blanks.Contains(cell)) continue;
                if (!IsNumber(cell)) return false;
                found = true;
            }
            return found;
        }).ToList();

    /// Natural ordering: runs of digits compare by value, other runs by the current
    /// culture, ignoring case, accents and width.
    public static int StandardCompare(string a, string b)
    {
        int i = 0, j = 0;
        var collation = CultureInfo.CurrentCulture.CompareInfo;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                var start = i; var jStart = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros are dropped so that "007" equals "7". A longer digit run is the
                // larger value, which puts "file9" before "file10" without parsing, so long runs
                // cannot overflow.
                var x = a[start..i].TrimStart('0');
                var y = b[jStart..j].TrimStart('0');
                if (x.Length != y.Length) return x.Length < y.Length ? -1 : 1;
                var c = string.CompareOrdinal(x, y); if (c != 0) return Math.Sign(c);
                continue;
            }
            var ia = i; var jb = j;
            while (ia < a.Length && !char.IsAsciiDigit(a[ia])) ia++;
            while (jb < b.Length && !char.IsAsciiDigit(b[jb])) jb++;
            var compared = collation.Compare(a[i..ia], b[j..jb],
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace |
                CompareOptions.IgnoreWidth);
            if (compared != 0) return Math.Sign(compared);
            i = ia; j = jb;
        }
        // When every compared run ties, the string with text left over sorts after the other, so
        // "a" comes before "a1".
        var length = (a.Length - i).CompareTo(b.Length - j);
        return length < 0 ? -1 : length > 0 ? 1 : 0;
    }

    public static List<int> Order(IReadOnlyList<IReadOnlyList<string>> rows,
        int column, bool ascending)
    {
        var cells = rows.Select(r => Cell(r, column)).ToList();
        var numbers = cells.Select(Number).ToList();
        var present = cells.Count(c => !Blanks.Contains(c));
        // Numeric sorting needs at least half of the non-blank cells to parse. With 3 non-blank
        // cells and 2 numbers, 4 >= 3 holds.
        var byNumber = present > 0 && numbers.Count(n => n.HasValue) * 2 >= present;
        var order = Enumerable.Range(0, cells.Count).ToList();

        bool Before(int a, int b)
        {
            int outcome;
            if (byNumber != true)
            {
                var an = Blanks.Contains(cells[a]);
                var bn = Blanks.Contains(cells[b]);
                // Returns before the direction is applied, so blanks go last whether the sort is
                // ascending or descending.
                if (an != bn) return bn;
                var order2 = StandardCompare(cells[a], cells[b]);
                // The lowercase ordinal tie-break separates strings that the collation treats as
                // equal, such as ones differing only by accent.
                outcome = order2 != 0 ? order2
                    : string.CompareOrdinal(cells[a].ToLowerInvariant(), cells[b].ToLowerInvariant());
            }
            else
            {
                var an = numbers[a];
                var bn = numbers[b];
                // Cells without a number sink to the end in both directions, and two such cells
                // are equal. Equal numbers fall back to comparing the cell text.
                if (an != bn || (!an.HasValue && !bn.HasValue))
                {
                    if (!an.HasValue) return false;
                    if (!bn.HasValue) return true;
                    outcome = an.Value.CompareTo(bn.Value);
                }
                else outcome = StandardCompare(cells[a], cells[b]);
            }
            return ascending ? outcome < 0 : outcome > 0;
        }

        // Before is strict, so it is asked both ways, and the pair counts as equal only when
        // neither comes first.
        order.Sort((a, b) => a == b ? 0 : Before(a, b) ? -1 : Before(b, a) ? 1 : 0);
        return order;
    }

    public static string Csv(IEnumerable<IEnumerable<string>> rows)
    {
        // TableText.Cell has already turned tabs and line breaks into spaces, so only commas and
        // quotes force quoting, with inner quotes doubled.
        string Field(string raw)
        {
            var text = TableText.Cell(raw);
            return text.Contains(',') || text.Contains('"')
                ? "\"" + text.Replace("\"", "\"\"") + "\""
                : text;
        }
        return string.Join("\n", rows.Select(row => string.Join(",", row.Select(Field))));
    }

    public static string Markdown(IReadOnlyList<IReadOnlyList<string>> rows,
        IReadOnlyList<TableAlignment> alignments)
    {
        if (rows.Count == 0) return "";
        // Rows shorter than the widest row are padded with empty cells, and pipes inside cells are
        // escaped.
        var columns = Math.Max(rows[0].Count, rows.Max(r => r.Count));
        if (columns <= 0) return "";

        string Row(IReadOnlyList<string> cells) => "| " +
            string.Join(" | ", Enumerable.Range(0, columns).Select(c =>
                TableText.Cell(c < cells.Count ? cells[c] : "").Replace("|", "\\|"))) + " |";
        string Delimiter(int c)
        {
            // A column without an alignment entry gets the plain left-aligned "---".
            var alignment = c < alignments.Count ? alignments[c] : TableAlignment.Left;
            var middle = alignment switch
            {
                TableAlignment.Center => ":---:",
                TableAlignment.Right => "---:",
                _ => "---",
            };
            return $" {middle} ";
        }

        var lines = new List<string>
        {
            Row(rows[0]),
            "|" + string.Join("|", Enumerable.Range(0, columns).Select(Delimiter)) + "|",
        };
        lines.AddRange(rows.Skip(1).Select(Row));
        return string.Join("\n", lines);
    }

    static readonly Regex OrderedNumber = new(
        @"^\d{1,9}[.)]\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Uses the last non-empty line, which must end in a colon unless lastLineIsHeading is set. One
    /// bullet or "3." prefix is stripped, so "- Results by region:" gives "Results by region". The
    /// result must be 2 to 80 characters.
    /// </summary>
    public static string? Caption(string prose, bool lastLineIsHeading = false)
    {
        var lines = TxText.NonEmptyLines(prose);
        if (lines.Count == 0) return null;
        var line = lines[^1].TrimSpaces();
        if (!line.EndsWith(':') && lastLineIsHeading != true) return null;
        line = line.TrimEnd(':').TrimSpaces();

        // Takes the first marker in array order, which is why the forms carrying a variation
        // selector come before their bare glyphs: the whole two-char marker is removed.
        if (ListMarkers.FirstOrDefault(m => line.StartsWith(m, StringComparison.Ordinal)) is { } marker)
            line = line[marker.Length..].TrimSpaces();
        if (OrderedNumber.Match(line) is { Success: true } number)
            line = line[number.Length..].TrimSpaces();

        return line.Length < 2 || line.Length > 80 ? null : line;
    }

    /// <summary>
    /// Counts positive-width cells that fit their column's natural width within 0.5. It reports
    /// true when more than a quarter of them exceed the fitted width, so with 8 such cells, 3
    /// breaking gives 12 &gt; 8 and returns true.
    /// </summary>
    public static bool SqueezeBreaksShortCells(IReadOnlyList<IReadOnlyList<double>> cells,
        IReadOnlyList<double> natural, IReadOnlyList<double> fitted)
    {
        int cellsCount = 0;
        int breaks = 0;
        foreach (var row in cells)
            for (int c = 0; c < row.Count; c++)
            {
                var width = row[c];
                if (c >= natural.Count || c >= fitted.Count || width <= 0 ||
                    width > natural[c] + 0.5) continue;
                cellsCount++;
                if (width > fitted[c] + 0.5) breaks++;
            }
        return cellsCount > 0 && breaks * 4 > cellsCount;
    }

    static readonly string[] ListMarkers = { "▪\uFE0E", "☑\uFE0E", "•", "◦", "▪", "–", "-", "*", "☐", "☑" };

    /// <summary>
    /// When the natural widths fit, each column grows in proportion, so [40,60] in 150 becomes
    /// [60,90]. Otherwise each column shrinks toward min(natural, minimum) in proportion to its
    /// slack. For natural [100,50], minimum [30,30] and 100 available, the result is [61.1,38.9],
    /// floored to [61,38], and the last column takes the remaining 1, giving [61,39].
    /// </summary>
    public static List<double> Fit(IReadOnlyList<double> natural,
        IReadOnlyList<double> minimum, double available)
    {
        if (natural.Count == 0 || available <= 0) return natural.ToList();
        var total = natural.Sum();
        List<double> widths;
        if (total <= available)
        {
            if (total <= 0) return natural.ToList();
            widths = natural.Select(n => n + (available - total) * n / total).ToList();
        }
        else
        {
            var floor = natural.Zip(minimum, Math.Min).ToList();
            var floorTotal = floor.Sum();
            // When even the floors overflow, their ceilings are returned and may exceed the
            // available width.
            if (floorTotal >= available) return floor.Select(Math.Ceiling).ToList();
            var slack = natural.Zip(floor, (n, f) => n - f).ToList();
            var slackTotal = slack.Sum();
            widths = floor.Zip(slack, (f, s) => f + s * (available - floorTotal) / slackTotal).ToList();
        }
        widths = widths.Select(Math.Floor).ToList();
        widths[^1] += Math.Floor(Math.Max(0, available - widths.Sum()));
        return widths;
    }
}

using System.Globalization;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// A parsed delimited file shown as a table, with copy as text, CSV or Markdown, column sort
/// and search. A sort or a filter changes only the order the view shows, never the file on disk.
/// </summary>
public sealed class DelimitedTable
{
    /// <summary>The window's title: the file's own name.</summary>
    public string Title { get; }
    /// <summary>The first record, offered as the header row.</summary>
    public IReadOnlyList<string> Header { get; }
    /// <summary>The records under it, in file order.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Body { get; }
    /// <summary>The header's field count — the columns the view has.</summary>
    public int Columns { get; }
    /// <summary>
    /// The file's full row count when <see cref="Body"/> holds only its head; null when it is all of it.
    /// </summary>
    public int? FileRows { get; }
    /// <summary>Per column, whether it holds numbers.</summary>
    public IReadOnlyList<bool> Numeric { get; }
    /// <summary>The column being ordered, and the way. Absent: the file's own order.</summary>
    public (int Column, bool Ascending)? Sort { get; private set; }
    /// <summary>Which <see cref="Body"/> indices the view shows, after the sort and the filter.</summary>
    public IReadOnlyList<int> Order { get; private set; }
    /// <summary>The filter as typed; empty shows every row.</summary>
    public string Query { get; private set; } = "";

    public DelimitedTable(DelimitedSheet sheet, string title)
    {
        Title = title;
        // An empty sheet gives an empty header and zero columns, so every column index is out of
        // range and CycleSort only ever returns "".
        Header = sheet.Rows.Count > 0 ? sheet.Rows[0] : [];
        Body = [.. sheet.Rows.Skip(1)];
        Columns = Header.Count;
        FileRows = sheet.IsCut ? sheet.TotalRows : null;
        Numeric = TableData.NumericColumns(Body, Columns);
        // Starts as the file's order with no filter, matching Sort and Query at their defaults.
        Order = [.. Enumerable.Range(0, Body.Count)];
    }

    /// <summary>
    /// Below this many rows the view offers no search box.
    /// </summary>
    public const int SearchFrom = 8;

    /// <summary>The menu's words for its copy actions.</summary>
    public const string CopyTitle = "Copy as Text";
    public const string CopyCsvTitle = "Copy as CSV";
    public const string CopyMarkdownTitle = "Copy as Markdown";

    /// <summary>The ids of the table's page and of its search box.</summary>
    public const string PageId = "table.sheet";
    public const string SearchId = "table.sheet.search";

    /// <summary>
    /// Counts every row, not the filtered ones, so the box stays while a search narrows the view.
    /// </summary>
    public bool ShowsSearch => Body.Count >= SearchFrom;
    public string SearchPlaceholder => $"Search {Body.Count} Rows";

    /// <summary>Cycles a column through its three orders — ascending, descending, the file's own —
    /// and returns the words announcing the new order; "" for a column out of range.</summary>
    public string CycleSort(int column)
    {
        if (column < 0 || column >= Columns) return "";
        // Same column: ascending, then descending, then the file's order. A different column
        // always starts ascending.
        Sort = Sort is ({ } c, true) && c == column ? (column, false)
            : Sort is ({ } d, false) && d == column ? null
            : (column, true);
        Apply();
        // A blank header is named by its 1-based position, so column 0 reads "column 1".
        string name = Header[column].Length > 0 ? Header[column] : $"column {column + 1}";
        return Sort is var (_, ascending)
            ? $"Sorted by {name}, {(ascending ? "ascending" : "descending")}"
            : "Original order";
    }

    /// <summary>Keeps the rows with a cell that contains the text, ignoring case and accents,
    /// in sorted order.</summary>
    public void Search(string text)
    {
        // Query keeps the text untrimmed, so "a" and "a " each re-run Apply even though they
        // filter alike.
        if (text == Query) return;
        Query = text;
        Apply();
    }

    void Apply()
    {
        // Rebuilt from scratch each time: sort first, then filter, so the rows that match keep the
        // sorted order.
        var order = Sort is var (column, ascending)
            ? TableData.Order(Body, column, ascending)
            : Enumerable.Range(0, Body.Count).ToList();
        // Only spaces and tabs are trimmed. An all-blank query shows every row, yet Subtitle still
        // reads "N of N rows".
        string needle = Query.Trim(' ', '\t');
        if (needle.Length > 0)
        {
            var compare = CultureInfo.CurrentCulture.CompareInfo;
            // Matching uses the current culture: IgnoreNonSpace drops accents, so "cafe" finds
            // "café".
            order = order.Where(r => Body[r].Any(cell =>
                compare.IndexOf(cell, needle, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)).ToList();
        }
        Order = order;
    }

    /// <summary>The arrow a column's header shows right of its name while it leads the sort;
    /// "" otherwise.</summary>
    public string SortMark(int column)
        => Sort is ({ } c, var ascending) && c == column ? (ascending ? "↑" : "↓") : "";

    /// <summary>The line under the title: the visible count against the whole — or, for a file
    /// read only in part, against the file's full count — and how many columns it has.</summary>
    public string Subtitle(System.IFormatProvider format = null)
    {
        int total = Body.Count;
        string rows = Query.Length > 0 ? $"{Order.Count} of {total} rows" : $"{total} {(total == 1 ? "row" : "rows")}";
        // The file-wide count is shown only with no query. With 500 rows read of 12000, an en-US
        // culture gives "first 500 of 12,000 rows".
        if (FileRows is { } file && file > total && Query.Length == 0)
            rows = string.Format(format ?? CultureInfo.CurrentCulture, "first {0:N0} of {1:N0} rows", total, file);
        return $"{rows} · {Columns} {(Columns == 1 ? "column" : "columns")}";
    }

    /// <summary>The header first, then the visible rows, in view order — what the copy actions copy.</summary>
    public IReadOnlyList<IReadOnlyList<string>> ShownRows()
    {
        // The header always leads, even when the filter leaves no rows.
        var rows = new List<IReadOnlyList<string>> { Header };
        rows.AddRange(Order.Select(r => Body[r]));
        return [.. rows];
    }

    /// <summary>The view's rows as copyable text — see <see cref="TableText.Copyable"/>.</summary>
    public string CopyText() => TableText.Copyable(ShownRows());

    /// <summary>The view's rows as CSV.</summary>
    public string CopyCsv() => TableData.Csv(ShownRows());

    /// <summary>The view's rows as a pipe table, numeric columns right-aligned.</summary>
    public string CopyMarkdown()
        => TableData.Markdown(ShownRows(), [.. Numeric.Select(n => n ? TableAlignment.Right : TableAlignment.Left)]);

    /// <summary>A column's width from its longest line of text, clamped between 64 and 360.
    /// A two-line cell counts its longer line.</summary>
    public double ColumnWidth(int column, double perChar = 7.5d)
    {
        int chars = Header.Count > column ? Longest(Header[column]) : 0;
        // Rows may be shorter than the header; a missing cell adds nothing.
        foreach (var row in Body) if (column < row.Count) chars = Math.Max(chars, Longest(row[column]));
        // At 7.5 per char, 20 chars give 150 + 40 = 190. 2 chars give 55, raised to 64. 60 chars
        // give 490, cut to 360.
        return Math.Clamp(Math.Ceiling(chars * perChar + 40), 64d, 360d);
    }

    static int Longest(string cell)
    {
        int chars = 0;
        // Splits on '\n' only, so a '\r' left from a CRLF counts as one more char.
        foreach (string line in cell.Split('\n')) chars = Math.Max(chars, line.Length);
        return chars;
    }
}

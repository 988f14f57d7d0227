namespace Taltedex.Core.Transcripts;

/// Cell text as shown and copied: tabs and line breaks become a space and the result
/// is trimmed. Also holds the strings of the expanded table sheet.
public static class TableText
{
    public const string ExpandWord = "Expand";
    public const string ExpandName = "Expand table";
    public const string ExpandId = "chat.table.expand";
    public const string SheetTitle = "Table";
    public const string CopyTitle = "Copy as Text";
    public const string SheetId = "table.sheet";
    public const string Failure = "Couldn’t copy. Select the table text and try again.";

    static readonly TranscriptRx Breaks = new(@"[\t\r\n]+");

    /// <summary>
    /// Runs of tabs and line breaks become a single space, so cells never contain the tab and
    /// newline separators used by Text, Csv and Markdown.
    /// </summary>
    public static string Cell(string text) => Breaks.Replace(text, " ").TrimSpaces();

    public static string Text(IEnumerable<IEnumerable<string>> rows) =>
        string.Join("\n", rows.Select(r => string.Join("\t", r.Select(Cell))));

    /// <summary>
    /// For example, "1 row · 3 columns".
    /// </summary>
    public static string FooterCounts(int rows, int columns) =>
        $"{rows} {(rows == 1 ? "row" : "rows")} · {columns} {(columns == 1 ? "column" : "columns")}";

    /// The copyable text for a table's cells, or null when there is nothing to
    /// hand to the pasteboard.
    public static string? Copyable(IEnumerable<IEnumerable<string>> rows)
    {
        var text = Text(rows);
        // Text made only of empty cells is just separators, and gives null. Any other text is
        // returned untrimmed.
        return text.Trim().Length == 0 ? null : text;
    }
}

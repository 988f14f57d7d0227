/*
 * Turns a CSV or TSV file into a bounded table for preview. Read checks the extension and size,
 * loads the bytes and hands them to Parse, which decodes them, takes tab for TSV or else the
 * separator guessed from the first non-empty line, and passes the text to Shape. Shape walks the
 * text one text element at a time through a quote-aware loop, drops blank rows, trims trailing
 * blank columns and caps rows, columns and cells into a DelimitedSheet whose first row is the
 * header. An unknown extension, a size out of range, an I/O or access error, undecodable text or
 * no non-blank row yields null.
 */
using System.Globalization;
using System.Text;

namespace Taltedex.Core.Artifacts;

/// <summary>A table read from a delimited file: the header row first, then the rows shown.
/// <see cref="TotalRows"/> counts the data rows the file held.</summary>
public sealed record DelimitedSheet(string Name, IReadOnlyList<IReadOnlyList<string>> Rows, int TotalRows)
{
    /// <summary>
    /// The first row is the header, so the data rows shown are one fewer; an empty Rows gives 0
    /// rather than -1.
    /// </summary>
    public int ShownRows => Math.Max(0, Rows.Count - 1);

    public bool IsCut => TotalRows > ShownRows;

    /// <summary>
    /// Shape pads every row to the same width, so the header's count is the column count of the
    /// whole table.
    /// </summary>
    public int Columns => Rows.Count == 0 ? 0 : Rows[0].Count;
}

/// <summary>Reads comma-, semicolon- or tab-separated files into a capped table for preview.</summary>
public static class DelimitedFile
{
    public const int MaxBytes = 8_000_000;
    public const int MaxRows = 400;
    public const int MaxColumns = 40;
    /// <summary>
    /// Shape shows at most MaxCells divided by the width data rows, never more than MaxRows and
    /// never fewer than one.
    /// </summary>
    public const int MaxCells = 6000;

    public static readonly IReadOnlySet<string> Extensions =
        new HashSet<string>(StringComparer.Ordinal) { "csv", "tsv" };

    /// <summary>
    /// The throwing flag makes these fail on malformed bytes instead of substituting, which is how
    /// Strict tells a wrong guess from a right one.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
    private static readonly Encoding StrictUtf16Le = new UnicodeEncoding(false, false, true);
    private static readonly Encoding StrictUtf16Be = new UnicodeEncoding(true, false, true);

    /// <summary>Windows-1252's characters for bytes 0x80 to 0x9F; zero where the byte is undefined.</summary>
    private static readonly char[] Cp1252High =
    {
        '€', '\0', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\0', 'Ž', '\0',
        '\0', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\0', 'ž', 'Ÿ',
    };

    /// <summary>The lower-case extension when it is one this reads, otherwise null.</summary>
    public static string? Kind(string? nameOrPath)
    {
        if (string.IsNullOrEmpty(nameOrPath)) return null;
        // Backslashes become slashes so both path styles lose their folders; a name with no slash
        // stays whole, since LastIndexOf then gives -1.
        var file = nameOrPath.Replace('\\', '/');
        file = file[(file.LastIndexOf('/') + 1)..];
        var dot = file.LastIndexOf('.');
        if (dot < 0) return null;
        // Lower-cased so "Data.CSV" is read as csv.
        var extension = file[(dot + 1)..].ToLowerInvariant();
        return Extensions.Contains(extension) ? extension : null;
    }

    public static bool Reads(string? nameOrPath) => Kind(nameOrPath) != null;

    public static bool Opens(string? name, long bytes) => Reads(name) && bytes > 0 && bytes <= MaxBytes;

    public static DelimitedSheet? Read(string path, string? name = null)
    {
        // The given name decides first, so a stored path without a readable extension can still be
        // read when the name has one.
        var kind = Kind(name) ?? Kind(path);
        if (kind is null) return null;

        byte[] data;
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            if (!info.Exists || info.Length <= 0 || info.Length > MaxBytes) return null;
            data = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or ArgumentException or NotSupportedException)
        {
            return null;
        }
        // Checked again on the bytes actually read, as the file can change after the FileInfo
        // look.
        if (data.Length == 0 || data.Length > MaxBytes) return null;

        var file = (name ?? path).Replace('\\', '/');
        file = file[(file.LastIndexOf('/') + 1)..];
        var dot = file.LastIndexOf('.');
        // The table's name is the file name without its last extension; dot > 0 keeps a
        // leading-dot name such as ".csv" whole.
        return Parse(data, kind == "tsv", dot > 0 ? file[..dot] : file);
    }

    public static DelimitedSheet? Parse(byte[] data, bool tab, string name)
    {
        if (data.Length == 0 || data.Length > MaxBytes) return null;
        var text = Decode(data);
        if (text is null) return null;
        return Shape(name, text, tab ? '\t' : Separator(text));
    }

    /// <summary>The text by its byte-order mark; without one, strict UTF-8, then
    /// Windows-1252, then Latin-1.</summary>
    public static string? Decode(byte[] data)
    {
        // A byte-order mark fixes the encoding and is skipped; if the rest fails under that
        // encoding the result is null, with no fallback to the guesses below.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return Strict(StrictUtf8, data, 3);
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Strict(StrictUtf16Le, data, 2);
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return Strict(StrictUtf16Be, data, 2);
        // Latin-1 maps every byte to a character, so without a byte-order mark Decode always
        // returns text.
        return Strict(StrictUtf8, data, 0) ?? Cp1252(data) ?? Encoding.Latin1.GetString(data);
    }

    private static string? Strict(Encoding encoding, byte[] data, int start)
    {
        try
        {
            return encoding.GetString(data, start, data.Length - start);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string? Cp1252(byte[] data)
    {
        // One char per byte: outside 0x80 to 0x9F the byte value is used as the character
        // directly.
        var chars = new char[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            var b = data[i];
            if (b >= 0x80 && b <= 0x9F)
            {
                var c = Cp1252High[b - 0x80];
                // An undefined byte means the data isn't Windows-1252, so Decode falls through to
                // Latin-1.
                if (c == '\0') return null;
                chars[i] = c;
            }
            else
            {
                chars[i] = (char)b;
            }
        }
        return new string(chars);
    }

    private static bool IsNewline(char c) =>
        c is '\n' or '\u000B' or '\u000C' or '\r' or '\u0085' or '\u2028' or '\u2029';

    /// <summary>The length of the character at <paramref name="i"/>: CR LF counts as one,
    /// plain ASCII is a single unit, anything else a whole text element.</summary>
    private static int Next(string text, int i)
    {
        var c = text[i];
        // CR LF is one element of length two, so a Windows line break ends one row, not two.
        if (c == '\r') return i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
        if (c < 128 && (i + 1 == text.Length || text[i + 1] < 128)) return 1;
        // A whole grapheme is returned, so a quote or separator with a combining mark attached has
        // length above one and Shape keeps it as ordinary text.
        return StringInfo.GetNextTextElementLength(text, i);
    }

    private static bool IsNewlineCharacter(string text, int i, int length) =>
        length == 1 ? IsNewline(text[i]) : length == 2 && text[i] == '\r' && text[i + 1] == '\n';

    /// <summary>The separator that appears most often in the first non-empty line,
    /// comma when none does.</summary>
    public static char Separator(string text)
    {
        var start = -1;
        var end = -1;
        var i = 0;
        // At most 4000 text elements are scanned, so a first line longer than that is judged on
        // its prefix.
        for (var steps = 0; i < text.Length && steps < 4000; steps++)
        {
            var length = Next(text, i);
            if (IsNewlineCharacter(text, i, length))
            {
                // Newlines before any content are skipped, so leading blank lines don't decide the
                // separator.
                if (start >= 0)
                {
                    end = i;
                    break;
                }
            }
            else if (start < 0)
            {
                start = i;
            }
            i += length;
        }
        // Text made only of newlines has no line to judge and gets a comma.
        if (start < 0) return ',';
        if (end < 0) end = i;

        var line = text.AsSpan(start, end - start);
        var best = ',';
        var most = 0;
        // Strict greater-than keeps the earlier candidate on a tie, so comma beats semicolon beats
        // tab; "a;b;c,d" has two semicolons to one comma and gives ';'.
        foreach (var candidate in new[] { ',', ';', '\t' })
        {
            var count = line.Count(candidate);
            if (count > most)
            {
                most = count;
                best = candidate;
            }
        }
        return best;
    }

    private static bool IsBlank(string cell)
    {
        foreach (var c in cell)
        {
            // Only tabs and space-separator characters count as blank, so a cell holding just a
            // newline from a quoted field is not blank.
            if (c != '\t' && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.SpaceSeparator)
                return false;
        }
        return true;
    }

    /// <summary>Splits the text into rows and cells, honouring quoted fields. Blank rows are
    /// dropped, columns are capped at <see cref="MaxColumns"/> and rows by
    /// <see cref="MaxRows"/> and <see cref="MaxCells"/>.</summary>
    public static DelimitedSheet? Shape(string name, string text, char separator)
    {
        var kept = new List<List<string>>();
        var keptRows = 0;
        var width = 0;
        var row = new List<string>();
        var rowCells = 0;
        // rowLast is the index of the current row's last non-blank cell, -1 while all are blank;
        // it decides whether the row is kept and how wide the table grows.
        var rowLast = -1;
        var field = new StringBuilder();

        void EndField()
        {
            var cell = field.ToString();
            field.Clear();
            if (!IsBlank(cell)) rowLast = rowCells;
            // Cells past MaxColumns aren't stored but are still counted, so rowLast and width can
            // exceed the cap and are clamped after the loop.
            if (rowCells < MaxColumns) row.Add(cell);
            rowCells++;
        }

        void EndRow()
        {
            // A row of only blank cells is dropped and not counted toward TotalRows.
            if (rowLast >= 0)
            {
                keptRows++;
                width = Math.Max(width, rowLast + 1);
                // Up to MaxRows + 1 rows are stored, the header plus MaxRows, while keptRows keeps
                // counting every non-blank row.
                if (kept.Count <= MaxRows) kept.Add(row);
            }
            row = new List<string>();
            rowCells = 0;
            rowLast = -1;
        }

        IReadOnlyList<string> Padded(List<string> cells)
        {
            // Short rows are filled with empty strings and long ones cut to width; CR LF kept
            // inside quoted cells becomes LF.
            var padded = new string[width];
            for (var c = 0; c < width; c++)
                padded[c] = c < cells.Count ? cells[c].Replace("\r\n", "\n") : "";
            return padded;
        }

        var quoted = false;
        for (var i = 0; i < text.Length;)
        {
            var at = i;
            var length = Next(text, at);
            i += length;
            var quote = length == 1 && text[at] == '"';
            if (quoted)
            {
                if (!quote)
                {
                    field.Append(text, at, length);
                }
                else if (i < text.Length && Next(text, i) == 1 && text[i] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    quoted = false;
                }
            }
            else if (quote && field.Length == 0)
            {
                quoted = true;
            }
            else if (length == 1 && text[at] == separator)
            {
                EndField();
            }
            else if (IsNewlineCharacter(text, at, length))
            {
                EndField();
                EndRow();
            }
            else
            {
                field.Append(text, at, length);
            }
        }
        // Flushes a last row with no trailing newline, including the rest of an unclosed quoted
        // field.
        if (field.Length > 0 || rowCells > 0)
        {
            EndField();
            EndRow();
        }
        // No non-blank row means no table, so Parse and Read return null.
        if (keptRows == 0) return null;

        width = Math.Min(Math.Max(width, 1), MaxColumns);
        // Width 40 gives 6000 / 40 = 150 data rows; width 10 gives 600, capped to 400.
        var rows = Math.Min(MaxRows, Math.Max(1, MaxCells / width));
        // rows + 1 makes room for the header row.
        var shown = kept.Take(rows + 1).Select(Padded).ToList();
        // TotalRows counts the data rows found, never fewer than those shown; 1,001 non-blank rows
        // at width 40 give TotalRows 1000 with 150 shown, so IsCut is true.
        return new DelimitedSheet(name, shown, Math.Max(keptRows - 1, shown.Count - 1));
    }
}

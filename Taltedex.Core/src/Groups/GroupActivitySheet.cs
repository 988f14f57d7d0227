namespace Taltedex.Core.Groups;

/// <summary>
/// What the group sheet's activity section renders: the title, the empty line, and the rows
/// newest first with their clock stamps. The row words come from <see cref="GroupRowWords"/>.
/// </summary>
public static class GroupActivitySheet
{
    /// <summary>The section heading.</summary>
    public const string Title = "Activity";

    /// <summary>The empty line's prose.</summary>
    public const string Empty = "No activity in this turn yet.";

    /// <summary>The list's test identifier.</summary>
    public const string ListId = "group-activity.list";

    /// <summary>The empty line's test identifier.</summary>
    public const string EmptyId = "group-activity.empty";

    /// <summary>A row's test identifier.</summary>
    public static string RowId(int index)
    {
        return $"group-activity.row.{index}";
    }

    /// <summary>
    /// The sheet's rows from a broadcast, newest first with their clock stamps: the broadcast
    /// retains oldest first, so the rows are read in reverse.
    /// </summary>
    public static IReadOnlyList<Row> Rows(
        IReadOnlyList<GroupActivityEvent> events,
        IReadOnlyDictionary<string, string> labels,
        TimeZoneInfo zone,
        System.Globalization.CultureInfo culture)
    {
        var result = new List<Row>(events.Count);
        // Events are read from last to first, so row 0 is the newest event and RowId(0) names it.
        for (var i = events.Count - 1; i >= 0; i--)
        {
            var record = events[i];
            // A member with no label shows its raw member string.
            var line = GroupRowWords.Activity(record, labels.TryGetValue(record.Member, out var label) ? label : record.Member);
            // At is read as milliseconds since the Unix epoch, UTC.
            var date = System.DateTimeOffset.FromUnixTimeMilliseconds((long)record.At);
            // Converting into the given zone makes the stamp follow that zone, not the machine's.
            var stamp = ShortTime(TimeZoneInfo.ConvertTime(date, zone), culture);
            result.Add(new Row(line.Text, line.Symbol, Glyph(line.Symbol), line.Red, stamp));
        }

        return result;
    }

    /// <summary>
    /// The sheet row's short clock stamp in the culture's short time pattern, with narrow
    /// and regular no-break spaces normalized to a plain space.
    /// </summary>
    public static string ShortTime(DateTimeOffset at, System.Globalization.CultureInfo culture)
    {
        return at.ToString("t", culture)
            .Replace('\u202F', ' ')
            .Replace('\u00A0', ' ');
    }

    /// <summary>
    /// The symbol's glyph at the symbol font's private-use codepoint, "" for a name outside
    /// the sheet set; public for the view's icon cell.
    /// </summary>
    public static string Glyph(string symbol)
    {
        // An unknown symbol gives "", so the row still renders its text with an empty icon cell.
        return symbol switch
        {
            "bubble.left" => "\uE8BD",
            "arrow.triangle.2.circlepath" => "\uE895",
            "checkmark" => "\uE73E",
            "circle" => "\uEA3A",
            "clock" => "\uE823",
            "exclamationmark.circle" => "\uE783",
            "xmark" => "\uE711",
            "checkmark.circle" => "\uE930",
            "forward.end" => "\uE893",
            "envelope.open" => "\uE8C3",
            "pause" => "\uE769",
            "stop" => "\uE71A",
            _ => "",
        };
    }

    /// <summary>
    /// One sheet row: the Text/Symbol/Red words, the glyph the symbol resolves to, and the
    /// row's clock stamp.
    /// </summary>
    public sealed record Row(string Text, string Symbol, string Glyph, bool Red, string Time)
    {
        /// <summary>
        /// The row's full spoken name — text, then time, when its clock stamp is set.
        /// </summary>
        public string AccessibleName => Time.Length == 0 ? Text : Text + ", " + Time;
    }
}

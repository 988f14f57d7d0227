using System.Globalization;
using System.Text;

namespace Taltedex.Core.Settings;

/// <summary>
/// What a person copies into a bug report: labelled rows in sections, and the recent errors with
/// repeats folded together. The text is redacted (<see cref="DiagnosticRedactor"/>) before it leaves.
/// </summary>
public static class DiagnosticsReport
{
    /// <summary>One labelled value; <paramref name="Key"/> names it for automation, or is null.</summary>
    public sealed record Row(string Label, string Value, string? Key);

    public sealed record Section(string Title, IReadOnlyList<Row> Rows, string? Footer);

    /// <summary>One error message, how often it was seen, and when last.</summary>
    public sealed record ErrorGroup(string Message, int Count, DateTimeOffset? Last);

    /// <summary>The newest errors first, a repeated message folded into one group that counts its
    /// repeats; at most <paramref name="limit"/> groups.</summary>
    public static IReadOnlyList<ErrorGroup> RecentErrors(IReadOnlyList<(string Text, DateTimeOffset? At)> entries, int limit)
    {
        var groups = new List<ErrorGroup>();
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var (text, at) = entries[i];
            var message = DiagnosticRedactor.Redact(text);
            var index = groups.FindIndex(g => g.Message == message);
            // The first sighting walked is the newest, so it keeps its time.
            if (index >= 0) groups[index] = groups[index] with { Count = groups[index].Count + 1 };
            else if (groups.Count < limit) groups.Add(new ErrorGroup(message, 1, at));
        }
        return groups;
    }

    /// <summary>How often and when, e.g. "3 times · last at 14:02:05"; empty when there is nothing to say.</summary>
    public static string ErrorMeta(ErrorGroup g)
    {
        var parts = new List<string>();
        if (g.Count > 1) parts.Add($"{g.Count} times");
        if (g.Last is { } at)
            parts.Add((g.Count > 1 ? "last at " : "at ") + at.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        return string.Join(" · ", parts);
    }

    /// <summary>A row label as shown: its first letter raised.</summary>
    public static string TitleCase(string label) =>
        label.Length == 0 ? label : char.ToUpperInvariant(label[0]) + label[1..];

    /// <summary>The whole report as plain text, redacted.</summary>
    public static string Text(IReadOnlyList<Section> sections, IReadOnlyList<ErrorGroup> errors)
    {
        var sb = new StringBuilder();
        foreach (var section in sections)
        {
            sb.AppendLine(section.Title);
            foreach (var row in section.Rows) sb.AppendLine($"  {TitleCase(row.Label)}: {row.Value}");
            sb.AppendLine();
        }
        sb.AppendLine("Recent errors");
        if (errors.Count == 0) sb.AppendLine("  None since launch.");
        foreach (var error in errors)
        {
            var meta = ErrorMeta(error);
            sb.AppendLine("  " + error.Message + (meta.Length > 0 ? " (" + meta + ")" : ""));
        }
        return DiagnosticRedactor.Redact(sb.ToString().TrimEnd());
    }
}

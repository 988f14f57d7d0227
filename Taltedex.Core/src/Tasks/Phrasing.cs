using System.Globalization;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Tasks;

/// <summary>What a new goal's words say besides its name: a date to reach it by and a number to
/// reach.</summary>
public sealed record GoalRead(string Name, DateTimeOffset? Due, double? Target, string? Unit);

/// <summary>A new goal as the dialog hands it to the store.</summary>
public sealed record GoalDraft(string Title, string Why, string? Due, GoalMeasure? Measure);

/// <summary>
/// Reads a goal's title: "by June 1", "by tomorrow", "by next month", "in 6 weeks" give its date,
/// and a number with its unit ("100 testers", "$500") its target. The name keeps the words around
/// the date.
/// </summary>
public static partial class Phrasing
{
    static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\b(?:by|before)\s+(tomorrow|next\s+week|next\s+month|next\s+year|end\s+of\s+(?:the\s+)?(?:month|year)|(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?\s+\d{1,2}(?:,?\s*\d{4})?|\d{4}-\d{2}-\d{2})\b", RegexOptions.IgnoreCase)]
    private static partial Regex ByDate();

    [GeneratedRegex(@"\bin\s+(\d{1,3})\s+(day|week|month|year)s?\b", RegexOptions.IgnoreCase)]
    private static partial Regex InSpan();

    [GeneratedRegex(@"(\$|€|£)?(\d+(?:[.,]\d+)?)(k)?\s*(%|[\p{L}]{2,})?", RegexOptions.IgnoreCase)]
    private static partial Regex Amount();

    /// <summary>The words with their spaces made single and the ends trimmed.</summary>
    public static string Trim(string text) => Spaces().Replace(text, " ").Trim();

    /// <summary>The title's date and number; null when it holds neither.</summary>
    public static GoalRead? Read(string text, DateTimeOffset now, TimeZoneInfo zone)
    {
        var name = Trim(text);
        var today = TodoDates.LocalDay(now, zone);
        DateTime? due = null;
        if (ByDate().Match(name) is { Success: true } by)
        {
            var words = Spaces().Replace(by.Groups[1].Value.ToLowerInvariant().TrimEnd('.'), " ");
            due = words switch
            {
                "tomorrow" => today.AddDays(1),
                "next week" => today.AddDays(7),
                "next month" => today.AddMonths(1),
                "next year" => today.AddYears(1),
                _ when words.StartsWith("end of") && words.EndsWith("month") => new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1),
                _ when words.StartsWith("end of") => new DateTime(today.Year, 12, 31),
                _ => Date(words, today),
            };
            if (due != null) name = Trim(name.Remove(by.Index, by.Length));
        }
        else if (InSpan().Match(name) is { Success: true } span)
        {
            var n = int.Parse(span.Groups[1].Value, CultureInfo.InvariantCulture);
            due = span.Groups[2].Value.ToLowerInvariant() switch
            {
                "day" => today.AddDays(n),
                "week" => today.AddDays(7 * n),
                "month" => today.AddMonths(n),
                _ => today.AddYears(n),
            };
            name = Trim(name.Remove(span.Index, span.Length));
        }

        double? target = null;
        string? unit = null;
        if (Amount().Match(name) is { Success: true } amount
            && double.TryParse(amount.Groups[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            target = amount.Groups[3].Success ? value * 1000 : value;
            unit = amount.Groups[1].Success ? amount.Groups[1].Value : amount.Groups[4].Success ? amount.Groups[4].Value : null;
        }

        if (due is null && target is null) return null;
        return new GoalRead(name, due is { } day ? TodoDates.StartOfDay(day, zone) : null, target, unit);
    }

    /// <summary>"by Jun 1 · 100 testers": what was read, in the words the dialog shows.</summary>
    public static string ReadWords(GoalRead read)
    {
        var parts = new List<string>();
        if (read.Due is { } due) parts.Add("by " + due.ToString("MMM d", En));
        if (read.Target is { } target)
        {
            var number = target.ToString("0.##", CultureInfo.InvariantCulture);
            parts.Add(read.Unit is { Length: 1 } sign && !char.IsLetter(sign[0]) && sign != "%" ? sign + number
                : read.Unit is { } unit ? number + (unit == "%" ? "%" : " " + unit) : number);
        }
        return string.Join(" · ", parts);
    }

    static DateTime? Date(string words, DateTime today)
    {
        if (DateTime.TryParseExact(words, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso)) return iso;
        var formats = new[] { "MMM d", "MMMM d", "MMM d yyyy", "MMMM d yyyy", "MMM d, yyyy", "MMMM d, yyyy" };
        if (!DateTime.TryParseExact(words, formats, En, DateTimeStyles.AllowWhiteSpaces, out var date)) return null;
        // Without a year the next such day is meant.
        if (!Regex.IsMatch(words, @"\d{4}") && date.Date < today) date = date.AddYears(1);
        return date.Date;
    }
}

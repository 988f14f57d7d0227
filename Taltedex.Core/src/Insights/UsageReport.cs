using System.Globalization;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// A rollup of token and skill activity for the Usage screen, built from a usage-insights JSON document.
/// Every numeric field is nullable: a source may leave anything out, and the screen leaves what is missing
/// blank rather than guessing.
/// </summary>
public sealed record UsageReport
{
    public int PeriodDays { get; init; }

    public long? Tokens { get; init; }

    public long? Sessions { get; init; }

    public double? Cost { get; init; }

    public IReadOnlyList<Day> Daily { get; init; } = Array.Empty<Day>();

    public IReadOnlyList<Model> Models { get; init; } = Array.Empty<Model>();

    public IReadOnlyList<Skill> Skills { get; init; } = Array.Empty<Skill>();

    /// <summary>Parse a usage-insights-v1 document. <paramref name="asked"/> is the period window the caller requested.</summary>
    public static UsageReport Parse(JsonNode json, int asked)
    {
        JsonNode? totals = J.Get(json, "totals");
        long? input = J.Int(totals, "total_input");
        long? output = J.Int(totals, "total_output");
        double? cost = J.Num(totals, "total_estimated_cost");

        // Dates are distinct and counts are not negative. A document that repeats a day must not draw the same bar twice.
        var seen = new HashSet<DateTime>();
        var days = new List<Day>();
        foreach (JsonNode? node in J.Arr(json, "daily") ?? new JsonArray())
        {
            // A date is the key, so one with no readable value is not a row. A value that is present but not
            // text is skipped the same way.
            if (J.Get(node, "day") is JsonValue dayValue && dayValue.TryGetValue(out string? text))
            {
                DateTime? date = ParseDate(text);
                // The parsed date is the key, so the first row for a date wins and later repeats are
                // dropped.
                if (date is DateTime asDate && seen.Add(asDate))
                {
                    // A missing count reads as zero, and a negative one is raised to zero.
                    days.Add(new Day(text, asDate, Math.Max(0, J.Int(node, "input_tokens") ?? 0), Math.Max(0, J.Int(node, "output_tokens") ?? 0), Math.Max(0, J.Int(node, "sessions") ?? 0)));
                }
            }
        }
        // Rows are kept in date order whatever order the document used, so the chart runs left to
        // right in time.
        days.Sort((a, b) => a.Date.CompareTo(b.Date));

        var seenModels = new HashSet<string>();
        var models = new List<Model>();
        foreach (JsonNode? node in J.Arr(json, "by_model") ?? new JsonArray())
        {
            // No model name is no model row. A value that is present but not text is skipped the same way.
            if (J.Get(node, "model") is JsonValue nameValue && nameValue.TryGetValue(out string? name) && name.Length > 0 && seenModels.Add(name))
            {
                // The clamp applies to the sum, not to each part. Sessions and cost stay null when
                // the row leaves them out.
                models.Add(new Model(name, Math.Max(0, (J.Int(node, "input_tokens") ?? 0) + (J.Int(node, "output_tokens") ?? 0)), J.Int(node, "sessions"), J.Num(node, "estimated_cost")));
            }
        }

        var seenSkills = new HashSet<string>();
        var skills = new List<Skill>();
        foreach (JsonNode? node in J.Arr(J.Get(json, "skills"), "top_skills") ?? new JsonArray())
        {
            if (J.Get(node, "skill") is JsonValue nameValue && nameValue.TryGetValue(out string? name) && name.Length > 0 && seenSkills.Add(name))
            {
                long? count = J.Int(node, "total_count");
                // A stated total_count wins even when it is zero. Only a missing one falls back to
                // the sum, so 3 views and 2 manages give 5.
                long total = count ?? (J.Int(node, "view_count") ?? 0) + (J.Int(node, "manage_count") ?? 0);
                skills.Add(new Skill(name, Math.Max(0, total)));
            }
        }

        // The document states the window it actually aggregated; if it does not, what was asked for stands in for it.
        // A document that says 0 days said that; a document that left the window out has not, and the asked figure stands.
        return new UsageReport
        {
            PeriodDays = (int)(J.Int(json, "period_days") ?? asked),

            // When neither input nor output was given, there is no token total.
            Tokens = input is not null || output is not null ? (input ?? 0) + (output ?? 0) : null,
            Sessions = J.Int(totals, "total_sessions"),
            Cost = cost is double c && double.IsFinite(c) ? c : null,
            Daily = days,
            Models = models,
            Skills = skills,
        };
    }

    /// <summary>
    /// True when nothing came back — no days, no counts, no models. The screen shows one calm empty state
    /// for this rather than a row of zeros.
    /// </summary>
    public bool IsEmpty => Daily.All(d => d.Tokens == 0 && d.Sessions == 0) && Models.Count == 0 && (Sessions ?? 0) == 0 && (Tokens ?? 0) == 0;

    /// <summary>A short sentence describing the busiest day, for the chart's accessibility summary.</summary>
    /// <param name="culture">
    /// The culture for the date in it, which is read aloud. Left out for the machine's own;
    /// the screen passes the language it is showing, so the summary matches the words on it.
    /// </param>
    public string ChartSummary(CultureInfo? culture = null)
    {
        string sentence = $"Daily tokens, {Daily.Count} {(Daily.Count == 1 ? "day" : "days")}";
        Day? peak = Daily.Count == 0 ? null : Daily.MaxBy(d => d.Tokens);
        return peak is null || peak.Tokens <= 0 ? sentence : $"{sentence}. Most on {peak.Date.ToString("MMMM d", culture ?? CultureInfo.CurrentCulture)}: {UsageFormat.Compact(peak.Tokens)}.";
    }

    /// <summary>One day from the report. The raw day carries the totals; everything else is derived.</summary>
    public sealed record Day(string Id, DateTime Date, long Input, long Output, long Sessions)
    {
        public long Tokens => Input + Output;
    }

    /// <summary>A model from the report, keyed by the name the log used. The id is the name, never an index.</summary>
    public sealed record Model(string Id, long Tokens, long? Sessions, double? Cost);

    /// <summary>A skill from the report, keyed by the name the log used.</summary>
    public sealed record Skill(string Id, long Count);

    /// <summary>Reads the year-month-day start of a day key; null when it is not a date.</summary>
    public static DateTime? ParseDate(string day)
    {
        // Only the first ten characters count, so a key with a time after the date still reads as
        // that date. Empty pieces are dropped, so a doubled dash still leaves three parts.
        var parts = (day.Length > 10 ? day[..10] : day).Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3
            || !int.TryParse(parts[0], out int year)
            || !int.TryParse(parts[1], out int month)
            || !int.TryParse(parts[2], out int dayOfMonth)
            || month is < 1 or > 12
            || dayOfMonth is < 1 or > 31)
        {
            return null;
        }

        try
        {
            // A day past the month's end is pulled back to its last day, so "2024-02-31" reads as
            // 29 February 2024. A year the calendar cannot hold makes DaysInMonth or the
            // constructor throw, and that becomes null.
            return new DateTime(year, month, Math.Min(dayOfMonth, DateTime.DaysInMonth(year, month)));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // ----- Read only: derived from the report, committed to nothing. -----

    /// <summary>The number of days to average over; never less than one.</summary>
    public int DayCount => Math.Max(1, Daily.Count == 0 ? PeriodDays : Daily.Count);

    /// <summary>
    /// This is summed from the daily rows, not from the totals, so it can differ from Tokens.
    /// </summary>
    public long InputTotal => Daily.Sum(d => d.Input);

    public long OutputTotal => Daily.Sum(d => d.Output);

    /// <summary>
    /// MaxBy keeps the first of equal maxima, so the earliest of tied days is the peak. A peak of
    /// zero tokens is no peak.
    /// </summary>
    public Day? Peak => Daily.Count == 0 || Daily.MaxBy(d => d.Tokens) is not { Tokens: > 0 } day ? null : day;

    public string? TokensNote => InputTotal + OutputTotal > 0 ? $"{UsageFormat.Compact(InputTotal)} read · {UsageFormat.Compact(OutputTotal)} written" : null;

    /// <summary>
    /// Ten sessions over four days gives 2.5, which rounds to 3. The floor of one keeps a sparse
    /// month from reading "about 0 a day"; only a total of none reads that.
    /// </summary>
    public string? SessionsNote => Sessions is long s ? $"about {(s > 0 ? Math.Max(1, (long)Math.Round((double)s / DayCount, MidpointRounding.AwayFromZero)) : 0)} a day" : null;

    /// <summary>
    /// A cost of 3.0 over 30 days reads as 0.1 a day.
    /// </summary>
    public string? CostNote => Cost is double c ? $"about {UsageFormat.Cost(c / DayCount)} a day" : null;
}

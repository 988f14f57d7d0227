using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Jobs;

/// One input the job accepts. The fields come from the creation blueprint the agent wrote —
/// the app never ships a preset list. `deliver` keeps its special place: the app renders it as
/// the delivery picker (`JobBlueprints.Control`), not as a field.
public sealed record BlueprintField(
    string Name, string Type = "text", string Label = "", string? DefaultValue = null,
    IReadOnlyList<string>? Options = null, bool Optional = false, bool Strict = true, string Help = "")
{
    public IReadOnlyList<string> Choices => Options ?? [];

    public static BlueprintField? Parse(JsonNode? json)
    {
        if (json is not JsonObject) return null;
        var name = JobJson.PgString(J.Get(json, "name"))?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        var options = new List<string>();
        // Entries that yield null are dropped.
        options.AddRange((J.Arr(json, "options") ?? []).Select(JobJson.PgString).OfType<string>());
        return new BlueprintField(
            name, JobJson.StrictString(J.Get(json, "type"))?.Trim().ToLowerInvariant() ?? "text",
            JobJson.PgString(J.Get(json, "label"))?.Trim() ?? "", JobJson.PgString(J.Get(json, "default")), options,
            JobJson.StrictBool(J.Get(json, "optional")) ?? false, JobJson.StrictBool(J.Get(json, "strict")) ?? true,
            JobJson.PgString(J.Get(json, "help")) ?? "");
    }

    /// Label for display, falling back to the field name.
    public string Title => Label.Length == 0 ? JobWords.TitleCase(Name) : Label;

    /// Options compare by content, not by list instance.
    public bool Equals(BlueprintField? other) => other is not null
        && Name == other.Name && Type == other.Type && Label == other.Label && DefaultValue == other.DefaultValue
        && Choices.SequenceEqual(other.Choices) && Optional == other.Optional && Strict == other.Strict
        && Help == other.Help;

    /// <summary>
    /// Hashes a subset of what `Equals` compares, so equal fields still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Type, Label);
}

/// What a user can kick off: a named template the agent wrote from asking the user. There is
/// no built-in creation flow — nobody hard-codes what the agent asks.
public sealed record Blueprint(
    string Key, string Title, string Description = "", string Category = "", IReadOnlyList<BlueprintField>? FieldList = null)
{
    public IReadOnlyList<BlueprintField> Fields => FieldList ?? [];

    public static Blueprint? Parse(JsonNode? json)
    {
        if (json is not JsonObject) return null;
        var key = JobJson.PgString(J.Get(json, "key"))?.Trim();
        if (string.IsNullOrEmpty(key)) return null;
        var title = JobJson.PgString(J.Get(json, "title"))?.Trim() ?? "";
        var seen = new HashSet<string>();
        var fields = new List<BlueprintField>();
        // The first field with a given name wins and later duplicates are dropped. The `seen` set
        // relies on this sequence being enumerated exactly once.
        fields.AddRange((J.Arr(json, "fields") ?? [])
            .Select(BlueprintField.Parse).OfType<BlueprintField>().Where(f => seen.Add(f.Name)));
        // A missing title falls back to the key in title case. Description is trimmed but category
        // is kept as written.
        return new Blueprint(key, title.Length == 0 ? JobWords.TitleCase(key) : title,
            JobJson.PgString(J.Get(json, "description"))?.Trim() ?? "",
            JobJson.PgString(J.Get(json, "category")) ?? "", fields);
    }

    public static List<Blueprint> List(JsonNode? json)
    {
        // Falls back to treating the input itself as the list when it is a bare array.
        var items = (J.Arr(json, "blueprints") ?? json as JsonArray ?? []).Select(Parse).OfType<Blueprint>();
        var seen = new HashSet<string>();
        // Duplicate keys keep the first blueprint. `ToList` enumerates once, so `seen` is filled a
        // single time.
        return items.Where(b => seen.Add(b.Key)).ToList();
    }

    /// Fields compare by content, not by list instance.
    public bool Equals(Blueprint? other) => other is not null
        && Key == other.Key && Title == other.Title && Description == other.Description && Category == other.Category
        && Fields.SequenceEqual(other.Fields);

    /// <summary>
    /// Hashes a subset of what `Equals` compares, so equal blueprints still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Key, Title);
}

public static partial class JobBlueprints
{
    public const string DeliverField = "deliver";

    /// The control a blueprint field renders as. `deliver` is the output destination (local
    /// or a messaging channel), not an input.
    public static BlueprintControl Control(BlueprintField field) => field.Name == DeliverField ? BlueprintControl.Deliver
        : field.Type switch
        {
            "time" => BlueprintControl.Time,
            "enum" or "weekdays" when field.Choices.Count > 0 => BlueprintControl.Choice,
            _ => BlueprintControl.Text,
        };

    /// A default that reads as prose rather than something to submit — "two or three
    /// questions…" means the agent hasn't picked yet, so it's shown as a placeholder instead
    /// of being filled into the box. The agent writes defaults to be replaced; an example
    /// left pre-filled just reads as noise and blocks the user from typing their own.
    [GeneratedRegex(@"^(?:an?|two or three|one or two|some)\s.*(?:\sor\s|,)", RegexOptions.IgnoreCase)]
    private static partial Regex ExampleDefault();

    /// True when a text field's default reads as an example for the agent, not a value to
    /// submit. Only text fields — a picker or time default is real data, always shown.
    public static bool IsExampleDefault(BlueprintField field) => field.Type == "text"
        && ExampleDefault().IsMatch((field.DefaultValue ?? "").Trim());

    /// Initial value for every field, shared by every client so they can't drift: the
    /// agent's default shown as-is, except an example reads as a placeholder instead of
    /// filled in, and `deliver` defaults to this app.
    public static Dictionary<string, string> InitialValues(Blueprint blueprint)
    {
        var values = new Dictionary<string, string>();
        foreach (var field in blueprint.Fields)
        {
            var def = field.DefaultValue ?? "";
            // Only an empty or "origin" deliver default becomes "local". Any other deliver default
            // goes through the branch below.
            if (field.Name == DeliverField && (def.Length == 0 || def == "origin")) values[field.Name] = "local";
            else values[field.Name] = IsExampleDefault(field) ? "" : def;
        }
        return values;
    }

    /// <summary>
    /// Only the first character changes; the rest is kept as written.
    /// </summary>
    private static string Capitalised(string text) => text.Length == 0 ? text
        : char.ToUpperInvariant(text[0]) + text[1..];

    private static readonly Dictionary<string, string> WeekdayWords = new()
    {
        ["everyday"] = "Every day", ["weekdays"] = "Weekdays", ["weekends"] = "Weekends",
    };

    /// Show a stored option in reader words: `9` after an hour field becomes `9 AM`, `60` an
    /// interval becomes `Every hour`. Any other option is shown capitalised.
    public static string OptionLabel(BlueprintField field, string option)
    {
        var raw = option.Trim();
        // This lookup is case-sensitive. Other casings fall through and are only capitalised.
        if (WeekdayWords.TryGetValue(raw, out var weekLabel)) return weekLabel;
        // Matching ignores case but returns the spelling stored in `JobWords.Days`.
        if (JobWords.Days.FirstOrDefault(d => d.Equals(raw, StringComparison.OrdinalIgnoreCase)) is { } day) return day;
        if (JobWords.Int(raw) is { } n)
        {
            // Only values up to 23 get AM or PM; larger numbers fall through and are shown raw.
            if (field.Name.EndsWith("_hour") && n <= 23)
            {
                // 0 gives 12 AM, 12 gives 12 PM, 13 gives 1 PM.
                var hour12 = n % 12 == 0 ? 12 : n % 12;
                return $"{hour12} {(n < 12 ? "AM" : "PM")}";
            }
            if (Regex.IsMatch(field.Name, @"^interval_(?:min|minutes)$"))
                return n == 60 ? "Every hour" : $"Every {n} minutes";
            if (Regex.IsMatch(field.Name, @"^interval_(?:h|hours)$"))
                return n switch { 24 => "Once a day", 1 => "Every hour", _ => $"Every {n} hours" };
            return raw;
        }
        return Capitalised(raw);
    }

    /// Help text under a field, or `null` when the control already says enough. The time
    /// control's clock note, never repeated per field.
    public static string? FieldHelp(BlueprintField field)
    {
        if (field.Name == DeliverField) return null;
        if (field.Type == "time") return JobSchedule.ClockNote;
        if (Control(field) == BlueprintControl.Text) return null;
        // Strips a "(24h)" note and the space before it, e.g. "Hour (24h)" becomes "Hour". Text
        // fields never reach here; their hint is the placeholder.
        var help = Regex.Replace(field.Help, @"\s*\(24h\)", "", RegexOptions.IgnoreCase).Trim();
        return help.Length == 0 ? null : Capitalised(help);
    }

    /// Placeholder for an empty text field: the authored hint, else the field label.
    public static string Placeholder(BlueprintField field)
    {
        var help = field.Help.Trim();
        return help.Length == 0 ? field.Title : Capitalised(help);
    }

    /// A save error, made readable: the "NN:" CLI prefix removed.
    public static string CleanFieldError(string message) => new Regex(@"^\d+:\s*").Replace(message, "", 1);

    /// Which blueprint field a save error is about, so the inline error can name it beside
    /// the control rather than leaving the user to guess.
    public static string? FieldNamed(string error, Blueprint blueprint)
    {
        var names = blueprint.Fields.Select(f => f.Name).ToList();
        // Explicitly named fields are checked before the generic time and recurrence wording, so a
        // named field takes precedence.
        if (Regex.Match(error, @"missing required value:\s*([\w-]+)") is { Success: true } missing
            && names.Contains(missing.Groups[1].Value)) return missing.Groups[1].Value;
        if (Regex.Match(error, @"^([\w-]+)=") is { Success: true } named
            && names.Contains(named.Groups[1].Value)) return named.Groups[1].Value;
        if (Regex.IsMatch(error, @"invalid time|a time is required", RegexOptions.IgnoreCase))
            return blueprint.Fields.FirstOrDefault(f => f.Type == "time")?.Name;
        if (Regex.IsMatch(error, "unknown recurrence", RegexOptions.IgnoreCase) && names.Contains("recurrence"))
            return "recurrence";
        if (Regex.IsMatch(error, "unknown day", RegexOptions.IgnoreCase) && names.Contains("day"))
            return "day";
        return null;
    }

    /// Pull an `HH:MM` clock time out of a value, or `null` (24-hour, `:` separator).
    public static (int hour, int minute)? Time(string value)
    {
        // Matches a prefix only, so "09:30:00" gives 9:30 and any trailing "pm" is ignored. Two
        // digits at most, so `int.Parse` cannot overflow.
        var match = Regex.Match(value.Trim(), @"^(\d{1,2}):(\d{2})");
        if (!match.Success) return null;
        var hour = int.Parse(match.Groups[1].Value);
        var minute = int.Parse(match.Groups[2].Value);
        // Out-of-range parts give null, e.g. "24:00" or "7:60".
        return hour is >= 0 and <= 23 && minute is >= 0 and <= 59 ? (hour, minute) : null;
    }

    /// <summary>
    /// Zero-pads to match what `Time` reads back, e.g. (7, 5) gives "07:05".
    /// </summary>
    public static string TimeValue(int hour, int minute) => $"{hour:00}:{minute:00}";

    /// Create stays off while any required field holds nothing but whitespace.
    public static bool IsIncomplete(Blueprint blueprint, IReadOnlyDictionary<string, string> values) => blueprint.Fields
        .Any(f => !f.Optional
            && (values.TryGetValue(f.Name, out var v) ? v : "").Trim().Length == 0);

    /// Whether a crafted task matches the search. Name and description only.
    public static bool Matches(Blueprint blueprint, string words) => words.Length == 0
        || blueprint.Title.Contains(words, StringComparison.OrdinalIgnoreCase)
        || blueprint.Description.Contains(words, StringComparison.OrdinalIgnoreCase);
}

/// Where a finished run sends its transcript. The job's own `deliver` field reads and
/// writes as one of these ids.
public sealed record DeliveryTarget(string Id, string Name, bool HomeTargetSet = true, string? HomeEnvVar = null)
{
    public static DeliveryTarget? Parse(JsonNode? json)
    {
        if (json is not JsonObject) return null;
        var id = JobJson.PgString(J.Get(json, "id"))?.Trim();
        if (string.IsNullOrEmpty(id)) return null;
        // Absent or non-scalar means set. A bool is used as is, a number is set unless zero, and a
        // string is unset only for "false", "0", "no" or empty, in any case. Any other scalar
        // counts as set.
        var homeTargetSet = J.Get(json, "home_target_set") is not JsonValue flag ? true
            : flag.TryGetValue<bool>(out var set) ? set
            : flag.TryGetValue<double>(out var number) ? number != 0
            : !flag.TryGetValue<string>(out var text) || !new[] { "false", "0", "no", "" }.Contains(text.ToLowerInvariant());
        return new DeliveryTarget(id, JobJson.PgString(J.Get(json, "name"))?.Trim() ?? "",
            homeTargetSet,
            JobJson.StrictString(J.Get(json, "home_env_var")));
    }

    public static List<DeliveryTarget> List(JsonNode? json)
    {
        var items = (J.Arr(json, "targets") ?? json as JsonArray ?? []).Select(Parse).OfType<DeliveryTarget>();
        var seen = new HashSet<string>();
        return items.Where(t => seen.Add(t.Id)).ToList();
    }
}

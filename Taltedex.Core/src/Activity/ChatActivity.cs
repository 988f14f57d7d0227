namespace Taltedex.Core.Activity;
using Tail = IReadOnlyDictionary<string, SubagentTail>;


public sealed record ChatActivity
{
    /// <summary>
    /// Shared default snapshot with every collection empty and RuntimeId left unset; new snapshots
    /// can be built from it with `with` expressions.
    /// </summary>
    public static readonly ChatActivity None = new();

    /// <summary>Session the snapshot describes.</summary>
    public string RuntimeId { get; init; }
    /// <summary>All tracked subagents (live vs finished are derived, not stored).</summary>
    public ValueList<SubagentProgress> Subagents { get; init; } = ValueList<SubagentProgress>.Empty;
    /// <summary>Live todo list, or null when none is available.</summary>
    public ValueList<TodoItem>? LiveTodos { get; init; }
    /// <summary>Retained todo list, possibly empty.</summary>
    public ValueList<TodoItem> RetainedTodos { get; init; } = ValueList<TodoItem>.Empty;
    /// <summary>Control state, including the goal snapshot.</summary>
    public ControlEntry Control { get; init; } = new(ControlCapability.Unknown, null, null, null);
    public bool NativeSubagentEvents { get; init; }
    /// <summary>Most recent tool activity per subagent.</summary>
    public Tail Tails { get; init; } = new Dictionary<string, SubagentTail>();
    /// <summary>Helper failures not yet read, kept apart from Subagents.</summary>
    public ValueList<SubagentProgress> UnreadHelperFailures { get; init; } = ValueList<SubagentProgress>.Empty;


    /// <summary>
    /// Filters and allocates a new list on every access, while HasLiveSubagents only scans and
    /// stops at the first live entry.
    /// </summary>
    public IReadOnlyList<SubagentProgress> LiveSubagents => Subagents.Where(s => s.IsLive).ToList();
    public bool HasLiveSubagents => Subagents.Any(s => s.IsLive);
    public GoalSnapshot? Goal => Control.Snapshot?.Goal;
    /// <summary>
    /// Falls back to an empty list when LiveTodos is null; RetainedTodos is never consulted here.
    /// </summary>
    public IReadOnlyList<TodoItem> Todos => LiveTodos ?? ValueList<TodoItem>.Empty;

    /// <summary>True when there is nothing worth displaying.</summary>
    public bool IsEmpty =>
        Subagents.Count == 0 && LiveTodos is null
        && RetainedTodos.Count == 0 && Goal is null && UnreadHelperFailures.Count == 0;
}

/// <summary>Tolerant accessors for JSON nodes.</summary>
public static class ActivityJson
{
    /// <summary>Equivalent of `typeof v === 'string' ? v : ''`.</summary>
    public static string Str(System.Text.Json.Nodes.JsonNode? value) =>
        value is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : "";

    /// <summary>
    /// Unlike Str, this separates a missing or non-string node (null) from a real empty string.
    /// </summary>
    public static string? StrOrNull(System.Text.Json.Nodes.JsonNode? value) =>
        value is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;

    public static double? Num(System.Text.Json.Nodes.JsonNode? value)
    {
        if (value is not System.Text.Json.Nodes.JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
        // Reparses the raw JSON text with the invariant culture. Values that overflow a double,
        // such as 1e400, parse to infinity and are rejected as null by the finiteness check.
        return double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;
    }

    public static int? Int(System.Text.Json.Nodes.JsonNode? value)
    {
        var d = Num(value);
        // Accepts only whole numbers that fit in an int: 3.0 gives 3, while 3.5 and 3e9 give null.
        return d is { } x && Round(x) == x && Math.Abs(x) < 9007199254740992 && x >= int.MinValue && x <= int.MaxValue
            ? (int?)x : null;
    }

    /// <summary>
    /// Only an actual JSON boolean matching expected counts; the string "true" or a missing node
    /// gives false.
    /// </summary>
    public static bool IsBool(System.Text.Json.Nodes.JsonNode? value, bool expected) =>
        value is System.Text.Json.Nodes.JsonValue v && (v.GetValueKind() == (expected ? System.Text.Json.JsonValueKind.True : System.Text.Json.JsonValueKind.False));

    /// <summary>
    /// Non-string elements are dropped rather than converted, and anything other than an array
    /// yields an empty list.
    /// </summary>
    public static List<string> Strings(System.Text.Json.Nodes.JsonNode? value) =>
        value is System.Text.Json.Nodes.JsonArray a ? a.Select(StrOrNull).OfType<string>().ToList() : [];

    /// <summary>Object payload, parsing JSON-ENCODED-in-a-string payloads.</summary>
    public static System.Text.Json.Nodes.JsonObject Object(System.Text.Json.Nodes.JsonNode? value)
    {
        if (value is System.Text.Json.Nodes.JsonObject o) return o;
        // A string holding JSON is accepted only when J.Parse returns an object; otherwise a new
        // empty object comes back, so callers can read keys without null checks.
        if (value is System.Text.Json.Nodes.JsonValue v && StrOrNull(v) is { } s
            && J.Parse(s) is System.Text.Json.Nodes.JsonObject parsed) return parsed;
        return [];
    }

    /// <summary>JavaScript-ish truthiness.</summary>
    public static bool IsTruthy(System.Text.Json.Nodes.JsonNode? value) => value switch
    {
        null => false,
        System.Text.Json.Nodes.JsonValue v => v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.Number => Num(v) is { } n && n != 0,
            System.Text.Json.JsonValueKind.String => Str(v).Length > 0,
            _ => false,
        },
        _ => true,
    };

    /// <summary>
    /// Returns true even when the key is present with a JSON null value.
    /// </summary>
    public static bool Has(System.Text.Json.Nodes.JsonNode? node, string key) =>
        node is System.Text.Json.Nodes.JsonObject o && o.ContainsKey(key);

    /// <summary>Render like JavaScript: whole numbers without a fractional part (2.0 becomes "2").</summary>
    public static string JsNumber(double n) =>
        Round(n) == n && Math.Abs(n) < 1e15 ? ((long)n).ToString(System.Globalization.CultureInfo.InvariantCulture) : n.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds midpoints away from zero, so 2.5 becomes 3 and -2.5 becomes -3, instead of .NET's
    /// default round-half-to-even; Int and JsNumber rely on it for their whole-number tests.
    /// </summary>
    public static double Round(double x) => Math.Round(x, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Counts text elements, so "e" followed by a combining accent has length 1, not 2.
    /// </summary>
    public static int Length(string s) => new System.Globalization.StringInfo(s).LengthInTextElements;
    public static string Prefix(string s, int count)
    {
        var probe = new System.Globalization.StringInfo(s);
        // Returns the string unchanged when count reaches its length, because
        // SubstringByTextElements would throw when asked for more elements than exist.
        if (count >= probe.LengthInTextElements) return s;
        return probe.SubstringByTextElements(0, count);
    }
}

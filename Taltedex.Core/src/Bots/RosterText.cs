using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Bots;

/// <summary>
/// Lenient readers for roster JSON: a field may come as a string, a number or a boolean, or be
/// missing, and each reader says what it makes of every shape.
/// </summary>
public static class RosterText
{
    /// <summary>A string as it stands, a number or boolean as its JSON text; "" for anything
    /// else, a missing node included.</summary>
    public static string Text(JsonNode? node)
    {
        if (node is not JsonValue v) return "";
        return v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Number => v.ToJsonString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }

    /// <summary>Text trimmed, or null when nothing is left.</summary>
    public static string? Trimmed(JsonNode? node) => NonBlank(Text(node).Trim());

    /// <summary>The text itself when it holds more than white space, else null.</summary>
    public static string? NonBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>A JSON boolean, or the words "true"/"false" and "1"/"0", or a number (non-zero is
    /// true); null for anything else.</summary>
    public static bool? Bool(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Number: return Number(v) is { } d ? d != 0 : null;
            case JsonValueKind.String:
                return v.GetValue<string>().Trim().ToLowerInvariant() switch
                {
                    "true" or "1" => true,
                    "false" or "0" => false,
                    _ => null,
                };
            default: return null;
        }
    }

    /// <summary>Truthiness as the roster's writers mean it: missing, null, false, 0, "" and
    /// "false"/"0" are false; any object or array and any other value are true.</summary>
    public static bool Truthy(JsonNode? node) => node switch
    {
        null => false,
        JsonObject or JsonArray => true,
        JsonValue v => v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>().Length > 0 && Bool(v) != false,
            JsonValueKind.Number => Number(v) is { } d && d != 0,
            JsonValueKind.True => true,
            _ => false,
        },
        _ => false,
    };

    /// <summary>A finite number, from a JSON number or a numeric string; null otherwise.</summary>
    public static double? Number(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        double d;
        if (v.GetValueKind() == JsonValueKind.Number)
            d = v.TryGetValue<double>(out var x) ? x
                : v.TryGetValue<long>(out var l) ? l
                : v.TryGetValue<int>(out var i) ? i
                : v.TryGetValue<decimal>(out var m) ? (double)m
                : double.NaN;
        else if (v.GetValueKind() != JsonValueKind.String
                 || !double.TryParse(v.GetValue<string>().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            return null;
        return double.IsFinite(d) ? d : null;
    }

    /// <summary>A whole count: a number with no fraction, or such a number in a string; null
    /// otherwise.</summary>
    public static long? Count(JsonNode? node) =>
        Number(node) is { } d && d == Math.Floor(d) && d >= long.MinValue && d <= long.MaxValue ? (long)d : null;

    /// <summary>A detached copy of a roster row that can be kept and attached elsewhere; keys
    /// holding JSON null are left out of an object row.</summary>
    public static JsonNode? CleanRow(JsonNode? node)
    {
        if (node is not JsonObject o) return node?.DeepClone();
        var clean = new JsonObject();
        foreach (var (key, value) in o)
            if (value is not null) clean[key] = value.DeepClone();
        return clean;
    }
}

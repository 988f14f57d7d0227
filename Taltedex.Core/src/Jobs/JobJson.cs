using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Jobs;

/// <summary>
/// Null-safe access to the values of a job's JSON object.
/// </summary>
public static class JobJson
{
    /// <summary>
    /// Renders a scalar (string, number or bool) as a string; anything else yields null.
    /// Integral numbers render in integer form (1.0 -> "1"), bools as "true"/"false".
    /// </summary>
    public static string? PgString(JsonNode? v)
    {
        if (v is JsonValue value)
        {
            if (value.TryGetValue<string>(out var s))
            {
                return s;
            }

            // Below about 2^53 every integer is exact in a double and fits a long, so 42.0 renders
            // "42"; 2.5 and 1e20 keep double formatting.
            if (value.TryGetValue<double>(out var d))
            {
                // Integral values are written without a fractional part.
                return d == Math.Round(d) && Math.Abs(d) < 9.007e15
                    ? ((long)d).ToString(CultureInfo.InvariantCulture)
                    : d.ToString(CultureInfo.InvariantCulture);
            }

            if (value.TryGetValue<bool>(out var b))
            {
                return b ? "true" : "false";
            }
        }

        // Objects, arrays and JSON null all yield null.
        return null;
    }

    /// <summary>
    /// The value if it is a JSON string; null for every other type.
    /// </summary>
    public static string? StrictString(JsonNode? v) =>
        v is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// The value if it is a JSON boolean; null for every other type.
    /// </summary>
    public static bool? StrictBool(JsonNode? v) =>
        v is JsonValue value && value.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// A number, or a string that parses as a number (invariant culture); null otherwise.
    /// </summary>
    public static double? Number(JsonNode? v)
    {
        if (v is JsonValue value)
        {
            if (value.TryGetValue<double>(out var d))
            {
                return d;
            }

            // NumberStyles.Float allows a sign, a decimal point and an exponent but not thousands
            // separators, so "1,000" yields null; "NaN" and "Infinity" parse.
            if (value.TryGetValue<string>(out var s) &&
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// A finite, positive number of seconds, or null.
    /// </summary>
    public static double? Seconds(JsonNode? v)
    {
        var value = Number(v);
        // Zero, negatives, NaN and infinities yield null: "90" gives 90, while "0" and "-5" give
        // null.
        return value is { } seconds && double.IsFinite(seconds) && seconds > 0 ? seconds : null;
    }

    /// <summary>Array child or null.</summary>
    public static JsonArray? Array(JsonNode? v) => v as JsonArray;

    /// <summary>Object/map child or null.</summary>
    public static JsonNode? Key(JsonNode? v, string key) =>
        v is JsonObject o && o.TryGetPropertyValue(key, out var child) ? child : null;
}

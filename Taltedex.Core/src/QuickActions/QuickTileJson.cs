using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.QuickActions;

/// <summary>
/// Shared between <see cref="QuickTileStore"/> and <see cref="QuickTile"/>:
/// strict and canonical JSON handling the ported Swift code gets from Foundation.
/// </summary>
internal static class QuickTileJson
{
    /// <summary>
    /// The writer below allows one level less than this. Going past it throws
    /// InvalidOperationException, which Encode turns into null.
    /// </summary>
    internal static readonly JsonDocumentOptions ReadOptions =
        new() { MaxDepth = 512 };

    private static readonly JsonWriterOptions Options = new()
    {
        // Relaxed escaping: HTML-sensitive and non-ASCII characters are written as they are.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        MaxDepth = 511
    };

    /// <summary>
    /// Equal for exact ordinals and NFC-normalized forms. Field values use the
    /// '\uFFFE'-joined convention, so each segment is normalized on its own.
    /// </summary>
    private static string TextKey(string text)
    {
        // Normalize() uses form C, so a precomposed "é" and "e" followed by U+0301 give the same
        // key.
        if (!text.Contains('\uFFFE'))
            return text.Normalize();
        return string.Join(
            '\uFFFE',
            text.Split('\uFFFE')
                .Select(segment => segment.Normalize()));
    }

    /// <summary>
    /// The hash is taken from the normalized key, so strings that compare equal also hash equal.
    /// </summary>
    internal static readonly IEqualityComparer<string> Text =
        EqualityComparer<string>.Create(
            (a, b) => a == b || a is not null && b is not null &&
                TextKey(a) == TextKey(b),
            static s => TextKey(s).GetHashCode(StringComparison.Ordinal));

    /// <summary>
    /// TryAdd keeps the first of any duplicate keys, including keys that only match after
    /// normalization.
    /// </summary>
    internal static Dictionary<string, JsonElement> Fields(JsonElement value)
    {
        var fields = new Dictionary<string, JsonElement>(Text);
        foreach (JsonProperty p in value.EnumerateObject())
            fields.TryAdd(p.Name, p.Value);
        return fields;
    }

    /// <summary>
    /// Each value goes through Value, so one unrepresentable number anywhere makes the whole object
    /// throw.
    /// </summary>
    internal static JsonObject Object(Dictionary<string, JsonElement> fields)
    {
        var object_ = new JsonObject();
        foreach (var p in fields)
            object_[p.Key] = Value(p.Value);
        return object_;
    }

    /// <summary>Decimal coefficient text of a JSON number (any shape/size), without its exponent.</summary>
    internal static ReadOnlySpan<char> Mantissa(JsonElement number)
    {
        // GetRawText returns the literal as written. For example, "-1.50E+3" gives "-1.50".
        ReadOnlySpan<char> raw = number.GetRawText().AsSpan();
        int exponentStart = raw.IndexOfAny('e', 'E');
        return exponentStart < 0 ? raw : raw[..exponentStart];
    }

    // A number reads as a Double only when it is finite and, if it reads as zero,
    // its literal holds no nonzero digit (a nonzero literal that underflows is refused).
    private static bool CanReadDouble(JsonElement number)
    {
        // Example: "1e-400" reads as 0 but its mantissa "1" has a nonzero digit, so it is refused.
        // "0.000e5" is accepted.
        double d = number.GetDouble();
        return double.IsFinite(d) &&
            (d != 0 || !Mantissa(number).ContainsAnyInRange('1', '9'));
    }

    internal static JsonNode Value(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.Object => Object(Fields(value)),
            JsonValueKind.Array => new JsonArray(
                value.EnumerateArray().Select(Value).ToArray()),
            JsonValueKind.Number when !CanReadDouble(value) =>
                // One unrepresentable number makes the whole value unreadable.
                throw new JsonException("Number not representable as a JSONValue"),
            _ => JsonValue.Create(value.Clone())!
        };

    /// <summary>
    /// Whether two serialized values are the same VALUE: object key order,
    /// whitespace and formatting do not matter. Objects compare by key SET,
    /// arrays elementwise in order, strings by <see cref="Text"/> equality,
    /// numbers by their Double value. Unparseable text is never the same.
    /// </summary>
    internal static bool SameValue(string? a, string? b)
    {
        // This also covers both inputs being null.
        if (a == b)
            return true;
        if (a is null || b is null)
            return false;
        try
        {
            using var parsedA = JsonDocument.Parse(a, ReadOptions);
            using var parsedB = JsonDocument.Parse(b, ReadOptions);
            return SameValue(parsedA.RootElement, parsedB.RootElement);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool SameValue(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind)
            return false;
        switch (a.ValueKind)
        {
            case JsonValueKind.Object:
                // Keys are matched through the Text comparer. Duplicate keys in b collapse to
                // their first value.
                var bFields = Fields(b);
                foreach (JsonProperty p in a.EnumerateObject())
                    if (!bFields.Remove(p.Name, out JsonElement value) ||
                        !SameValue(p.Value, value))
                        return false;
                // A duplicate key in a fails its second Remove, so {"x":1,"x":1} differs from
                // {"x":1}.
                return bFields.Count == 0; // same key SET, not just same count
            case JsonValueKind.Array:
                if (a.GetArrayLength() != b.GetArrayLength())
                    return false;
                JsonElement.ArrayEnumerator eb = b.EnumerateArray();
                foreach (JsonElement each in a.EnumerateArray())
                {
                    // The lengths are already equal, so this always advances.
                    eb.MoveNext();
                    if (!SameValue(each, eb.Current))
                        return false;
                }
                return true;
            case JsonValueKind.String:
                return Text.Equals(a.GetString(), b.GetString());
            case JsonValueKind.Number:
                // "1", "1.0" and "1e0" are equal. Integers above 2^53 that round to the same
                // Double also compare equal.
                return a.TryGetDouble(out double da) && b.TryGetDouble(out double db) && da == db;
            default:
                // Null, True and False carry no payload, so matching kinds is enough.
                return true;
        }
    }

    /// <summary>
    /// Compact UTF-8 text with every object's keys in ordinal order, what
    /// <c>JSONSerialization</c> with <c>.sortedKeys</c> produces. Integral doubles
    /// below 9.007e15 render without a point, other finite numbers via shortest
    /// round-trip; strings, booleans and null as they are.
    /// </summary>
    public static string? Canonical(JsonNode? node)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, Options))
            Write(writer, node);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(Utf8JsonWriter w, JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                w.WriteStartObject();
                // Ordinal order compares UTF-16 code units, not culture rules.
                foreach (var (key, child) in o.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    w.WritePropertyName(key);
                    Write(w, child);
                }
                w.WriteEndObject();
                break;
            case JsonArray a:
                w.WriteStartArray();
                foreach (JsonNode? child in a)
                    Write(w, child);
                w.WriteEndArray();
                break;
            case JsonValue v:
                switch (v.GetValueKind())
                {
                    case JsonValueKind.String:
                        w.WriteStringValue(v.GetValue<string>());
                        break;
                    case JsonValueKind.True:
                        w.WriteBooleanValue(true);
                        break;
                    case JsonValueKind.False:
                        w.WriteBooleanValue(false);
                        break;
                    case JsonValueKind.Number:
                        if (v.TryGetValue(out JsonElement e))
                        {
                            double d = e.GetDouble();
                            // Example: 3.0 is written as 3, and -0.0 as 0. 1e16 falls through to
                            // the Double form.
                            if (Math.Round(d) == d && Math.Abs(d) < 9.007e15)
                                w.WriteNumberValue((long)d);
                            else if (double.IsFinite(d))
                                w.WriteNumberValue(d);
                            else
                                w.WriteNullValue();
                        }
                        else
                        {
                            // Not backed by a JsonElement: written as it stands.
                            v.WriteTo(w);
                        }
                        break;
                    default:
                        w.WriteNullValue();
                        break;
                }
                break;
            default:
                w.WriteNullValue();
                break;
        }
    }
}

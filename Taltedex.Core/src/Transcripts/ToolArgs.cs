/*
 * Turns a tool call's argument text into a dictionary from key to JsonNode. Of prefers ArgsJson
 * over ArgsText and passes it to Parse. Parse returns a shared empty dictionary for null or empty
 * text. Text over ParseLimit bytes goes to the bounded regex ScanHead, and text that J.Parse turns
 * into a JsonObject is copied key by key. Anything else goes to the lenient regex Scan, which also
 * accepts a value cut off at the end. Both scanners decode values through Unescape, and Str and
 * FirstString read values back out.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

public static class ToolArgs
{
    /// <summary>
    /// Measured in UTF-8 bytes, not chars, both for the size check in Parse and for the cut in
    /// ScanHead.
    /// </summary>
    public const int ParseLimit = 8192;

    /// <summary>
    /// One shared read-only instance is returned for every empty input, so callers must not rely on
    /// getting a fresh dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JsonNode?> Empty = new Dictionary<string, JsonNode?>();

    public static IReadOnlyDictionary<string, JsonNode?> Of(Model.ToolCall call)
        => Parse(call.ArgsJson ?? call.ArgsText);

    public static IReadOnlyDictionary<string, JsonNode?> Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return Empty;
        // Oversized text never reaches J.Parse, even when it is valid JSON. Only the keys listed
        // in StringField and "urls" survive, all as strings.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > ParseLimit) return ScanHead(text);
        // Only this path keeps non-string values such as numbers, arrays and objects. Both
        // scanners yield string values only.
        if (J.Parse(text) is JsonObject obj)
            return obj.ToDictionary(kv => kv.Key, kv => kv.Value);
        // Reached for arrays and scalars, and for text J.Parse does not turn into an object, such
        // as JSON truncated mid-string.
        return Scan(text);
    }

    /// <summary>
    /// A value must close with a quote within 4096 plain or escaped units, so a longer value yields
    /// no entry for that key at all.
    /// </summary>
    private static readonly Regex StringField = new(
        "\"(path|file|filepath|file_path|command|code|query|search_term|url|name)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.){0,4096})\"");
    /// <summary>
    /// Captures up to 6000 non-']' characters after the bracket, so a list cut by the head still
    /// gives its complete literals.
    /// </summary>
    private static readonly Regex UrlsField = new("\"urls\"\\s*:\\s*\\[([^\\]]{0,6000})");
    private static readonly Regex StringLiteral = new("\"((?:[^\"\\\\]|\\\\.)*)\"");

    private static IReadOnlyDictionary<string, JsonNode?> ScanHead(string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // Cutting at a byte count can split a multi-byte character. The decoder then puts U+FFFD
        // in its place rather than failing.
        string head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, ParseLimit));
        var found = new Dictionary<string, JsonNode?>();
        foreach (Match match in StringField.Matches(head))
            found.TryAdd(match.Groups[1].Value, JsonValue.Create(Unescape(match.Groups[2].Value)));
        if (UrlsField.Match(head) is { Success: true } u)
            found["urls"] = new JsonArray(StringLiteral.Matches(u.Groups[1].Value)
                .Select(x => (JsonNode?)JsonValue.Create(Unescape(x.Groups[1].Value))).ToArray());
        return found;
    }

    /// <summary>
    /// The last group accepts a closing quote or the end of text, optionally after a backslash. A
    /// value truncated mid-string is still captured.
    /// </summary>
    private static readonly Regex Field = new(
        "\"(path|command|code|pattern|query|url|prompt|goal|text|name|ref|question|category|action|file|file_path|aspect_ratio)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)(\"|\\\\?$)");
    /// <summary>
    /// Only the first element of the urls list is taken.
    /// </summary>
    private static readonly Regex UrlsOne = new("\"urls\"\\s*:\\s*\\[\\s*\"((?:[^\"\\\\]|\\\\.)*)(\"|\\\\?$)");

    public static IReadOnlyDictionary<string, JsonNode?> Scan(string text)
    {
        var found = new Dictionary<string, JsonNode?>();
        foreach (Match match in Field.Matches(text))
            found.TryAdd(match.Groups[1].Value, JsonValue.Create(Unescape(match.Groups[2].Value)));
        if (UrlsOne.Match(text) is { Success: true } u)
            found["urls"] = new JsonArray(JsonValue.Create(Unescape(u.Groups[1].Value)));
        return found;
    }

    private static string Unescape(string raw)
    {
        // Text with no backslash has no escapes and is returned as is.
        if (!raw.Contains('\\')) return raw;
        string value = raw;
        // Drops a lone trailing backslash left by truncation, so "a\" becomes "a" and the quoted
        // form stays parseable. An escaped backslash "\\" at the end is kept.
        if (value.EndsWith('\\') && !value.EndsWith(@"\\")) value = value[..^1];
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<string>("\"" + value + "\"") ?? value;
        }
        catch (System.Text.Json.JsonException)
        {
            // For an invalid escape such as \x, only \n and \" are converted and everything else
            // stays literal.
            return value.Replace("\\n", "\n").Replace("\\\"", "\"");
        }
    }

    /// <summary>
    /// Null when the key is absent. Otherwise the conversion is whatever J.AsString gives.
    /// </summary>
    public static string? Str(IReadOnlyDictionary<string, JsonNode?> args, string key)
        => args.TryGetValue(key, out var v) ? J.AsString(v) : null;

    /// <summary>
    /// Tries the keys in order and returns the first string value that is not blank, trimmed.
    /// Non-string nodes are skipped. For path "  " and file "a.txt" it returns "a.txt", and with no
    /// match it returns "".
    /// </summary>
    public static string FirstString(IReadOnlyDictionary<string, JsonNode?> args, params string[] keys)
    {
        foreach (string key in keys)
            if (args.TryGetValue(key, out var node)
                && node is JsonValue v
                && v.TryGetValue<string>(out string s)
                && s.Trim().Length > 0)
                return s.Trim();
        return "";
    }
}

using System.Text.Json.Nodes;

namespace Taltedex.Core;

/// Extension methods over System.Text.Json's untyped tree — the protocols trade loosely
/// shaped JSON, so callers ask "give me text for this key, whatever its encoding" rather
/// than descend a typed DOM. Numerics arrive as JSON numbers or numeric strings depending on
/// the producer; Num/Int/Bool/UnixTime accept either. Object navigation names the wire keys
/// directly rather than translating to C# casing.
public static class J
{
	/// <summary>
	/// A non-object node yields null, and so does a key holding JSON null. Chained lookups on
	/// arrays or scalars therefore return null instead of throwing.
	/// </summary>
	public static JsonNode? Get(this JsonNode node,string key)=>node is JsonObject o&&o.TryGetPropertyValue(key,out var v)?v:null;
	/// Value rendering without JSON punctuation: string → raw text, number → digits, bool → true/false.
	public static string? Str(this JsonNode node,string key)=>AsString(node.Get(key));
	/// Node → text without punctuation: string raw, number digits, bool word; anything structural → null.
	public static string? AsString(JsonNode? v)=>v is JsonValue jv?(jv.TryGetValue<string>(out var s)?s:jv.GetValueKind()==System.Text.Json.JsonValueKind.Number?jv.ToJsonString():jv.GetValueKind()==System.Text.Json.JsonValueKind.True?"true":jv.GetValueKind()==System.Text.Json.JsonValueKind.False?"false":null):null;
	/// Text only, trimmed; string or number → text, empty/whitespace/structural → null.
	public static string? Text(this JsonNode node,string key)=>node.Str(key)?.Trim() is {Length:>0} s?s:null;
	/// Double from key; JSON number, integer or decimal, or decimal string accepted → nullable value.
	public static double? Num(this JsonNode node,string key)=>node.Get(key) is JsonValue v?(v.TryGetValue<double>(out var d)?d:v.TryGetValue<long>(out var l)?l:v.TryGetValue<int>(out var i)?i:v.TryGetValue<decimal>(out var m)?(double)m:v.TryGetValue<float>(out var f)?f:v.TryGetValue<string>(out var str)&&double.TryParse(str,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var p)?p:null):null;
	/// Truncated Num (numbers are doubles; ids/offsets are longs).
	public static long? Int(this JsonNode node,string key)=>node.Num(key) is {} d?(long)d:null;
	/// <summary>
	/// This accepts JSON booleans and numbers, where any nonzero number is true. It also accepts
	/// the exact strings "true", "1", "false" and "0". Other strings give null, including "True",
	/// "yes" and "2", so numeric strings are not read as numbers here, unlike in Num. Structural
	/// values also give null.
	/// </summary>
	public static bool? Bool(this JsonNode node,string key)=>node.Get(key) is JsonValue v?(v.TryGetValue<bool>(out var b)?b:v.TryGetValue<string>(out var s)?(s=="true"||s=="1"?true:s=="false"||s=="0"?false:null):v.TryGetValue<double>(out var d)?d!=0:v.TryGetValue<long>(out var l)?l!=0:v.TryGetValue<int>(out var i)?i!=0:null):null;
	/// Child array, or null when the key is missing or holds something else.
	public static JsonArray? Arr(this JsonNode node,string key)=>node.Get(key) as JsonArray;
	/// Child object, or null when the key is missing or holds something else.
	public static JsonObject? Obj(this JsonNode node,string key)=>node.Get(key) as JsonObject;
	/// Parse text into a JSON tree, null on malformed payloads so network/replay callers can ignore bad frames.
	public static JsonNode? Parse(string text){try{return JsonNode.Parse(text);}catch(System.Text.Json.JsonException){return null;}}
	/// Gateway time in Unix seconds; missing, non-positive or past the last date (sent in ms) → null.
	public static DateTimeOffset? UnixTime(this JsonNode node,string key)=>UnixSeconds(node.Num(key));
	/// Unix seconds, fractions kept to the ms; null, non-positive, NaN or past the last date (sent in ms) → null.
	public static DateTimeOffset? UnixSeconds(double? t)=>t is {} s&&s>0&&s*1000<=DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()?DateTimeOffset.FromUnixTimeMilliseconds((long)(s*1000)):null;
}

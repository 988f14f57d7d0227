using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>Where two configs differ, leaf by leaf.</summary>
public static class ConfigDiff
{
    /// <summary>
    /// Every leaf of <paramref name="after"/> (under its dotted key, with its value) that
    /// <paramref name="before"/> doesn't hold as is. An object in after against a non-object in
    /// before is walked down to its leaves; an empty object is a leaf of its own.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, JsonNode?>> Leaves(JsonNode? before, JsonNode? after, string prefix = "")
    {
        if (after is not JsonObject now) yield break;
        foreach (var (key, value) in now)
        {
            var path = prefix.Length == 0 ? key : prefix + "." + key;
            var old = before is JsonObject b && b.TryGetPropertyValue(key, out var o) ? o : null;
            bool had = before is JsonObject bb && bb.ContainsKey(key);
            if (value is JsonObject { Count: > 0 } inner)
            {
                foreach (var leaf in Leaves(old, inner, path)) yield return leaf;
            }
            else if (!had || !JsonNode.DeepEquals(old, value))
                yield return new(path, value);
        }
    }
}

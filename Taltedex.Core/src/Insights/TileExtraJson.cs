using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

internal static class TileExtraJson
{
    /// <summary>
    /// Builds the canonical extra-key JSON for a parsed JSON root, keeping only keys
    /// not in <paramref name="known"/>, and outputs null when no unknown keys remain.
    /// </summary>
    public static string? Capture(JsonNode? node, HashSet<string> known)
    {
        // An array, scalar or null root yields null.
        if (node is not JsonObject obj) return null;

        JsonObject? extra = null;
        // Ordinal key order makes equal content produce an identical string whatever the input
        // order.
        foreach (var (key, val) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!known.Contains(key))
            {
                // Created on the first unknown key only, so all-known input returns null rather
                // than "{}".
                extra ??= [];
                // A JsonNode can have only one parent, so the value must be copied before joining
                // a new object.
                extra[key] = CloneCanonical(val);
            }
        }
        return extra?.ToJsonString();
    }

    /// <summary>
    /// Applies captured extra-key JSON onto a JsonObject, overwriting any members of the same name.
    /// </summary>
    public static void ApplyTo(JsonObject target, string? extraJson)
    {
        // Empty, malformed or non-object JSON leaves the target unchanged.
        if (string.IsNullOrEmpty(extraJson)) return;

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(extraJson);
        }
        catch (JsonException)
        {
            return;
        }

        if (node is not JsonObject obj) return;

        foreach (var (key, val) in obj)
        {
            target[key] = val?.DeepClone();
        }
    }

    /// <summary>
    /// Recursively clones a JSON node while sorting all objects by key (ordinal); arrays keep their order.
    /// </summary>
    private static JsonNode? CloneCanonical(JsonNode? node) => node switch
    {
        null => null,
        JsonObject obj => new JsonObject(obj.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key, CloneCanonical(p.Value)))),
        JsonArray arr => new JsonArray(arr.Select(CloneCanonical).ToArray()),
        _ => node.DeepClone(),
    };
}

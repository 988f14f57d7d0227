using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// The gateway config addressed by dotted keys ("agent.reasoning_effort"): reading and writing one
/// leaf, laying a patch over a tree, and the patch that takes one tree to another.
/// </summary>
public static class ConfigPath
{
    /// <summary>The config's list of tool groups that are on.</summary>
    public const string ToolsetsKey = "toolsets";

    private static string[] Parts(string key) => key.Split('.');

    /// <summary>The node at <paramref name="key"/>, or null where any step of the path is missing or not an object.</summary>
    public static JsonNode? Get(JsonNode? root, string key)
    {
        var node = root;
        foreach (var part in Parts(key))
        {
            if (node is not JsonObject o || !o.TryGetPropertyValue(part, out node)) return null;
        }
        return node;
    }

    /// <summary>
    /// Puts <paramref name="value"/> at <paramref name="key"/>, making the objects on the way (and
    /// replacing a step that isn't one), and returns the root. A root that isn't an object is
    /// replaced by a new one.
    /// </summary>
    public static JsonNode Set(JsonNode? root, string key, JsonNode? value)
    {
        var top = root as JsonObject ?? new JsonObject();
        var parts = Parts(key);
        var at = top;
        foreach (var part in parts[..^1])
        {
            if (at[part] is not JsonObject next) at[part] = next = new JsonObject();
            at = next;
        }
        // A node already in a tree is copied, since it can have only one parent.
        at[parts[^1]] = value?.Parent is null ? value : value.DeepClone();
        return top;
    }

    /// <summary>
    /// A copy of <paramref name="root"/> with <paramref name="patch"/> laid over it: objects merge
    /// key by key, anything else in the patch replaces what was there.
    /// </summary>
    public static JsonNode Merge(JsonNode? root, JsonObject patch)
    {
        var merged = root is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();
        Lay(merged, patch);
        return merged;
    }

    private static void Lay(JsonObject into, JsonObject patch)
    {
        foreach (var (key, value) in patch)
        {
            if (value is JsonObject inner && into[key] is JsonObject existing) Lay(existing, inner);
            else into[key] = value?.DeepClone();
        }
    }

    /// <summary>
    /// The patch that takes <paramref name="current"/> to <paramref name="desired"/>: every leaf of
    /// desired that current doesn't hold as is. Keys only current has stay out, so a patch never
    /// takes a setting away.
    /// </summary>
    public static JsonObject Diff(JsonNode? current, JsonNode? desired)
    {
        var patch = new JsonObject();
        if (desired is not JsonObject want) return patch;
        var have = current as JsonObject;
        foreach (var (key, value) in want)
        {
            var old = have?[key];
            if (value is JsonObject inner && old is JsonObject)
            {
                var nested = Diff(old, inner);
                if (nested.Count > 0) patch[key] = nested;
            }
            else if (have is null || !have.ContainsKey(key) || !JsonNode.DeepEquals(old, value))
                patch[key] = value?.DeepClone();
        }
        return patch;
    }

    /// <summary>
    /// Whether going from <paramref name="current"/> to <paramref name="desired"/> empties the tool
    /// groups: current has some on and desired names the list empty.
    /// </summary>
    public static bool ClearsEnabledToolsets(JsonNode? current, JsonNode? desired) =>
        Get(current, ToolsetsKey) is JsonArray { Count: > 0 } && Get(desired, ToolsetsKey) is JsonArray { Count: 0 };
}

using System.Text.Json.Nodes;

namespace Taltedex.Core.Bots;

/// <summary>Merges the roster's server-side meta into the locally kept per-bot meta entries.</summary>
public static class BotMetaMerge
{
    /// <summary>Returns a copy of <paramref name="local"/> with every roster profile's server
    /// meta applied. Profiles without server meta, or fenced ones, are skipped. A non-blank
    /// local image wins over the server's, <c>chat</c> is dropped, and a local <c>group</c> is
    /// retired when the server sends a <c>groups</c> array but no <c>group</c>. Entries not
    /// in the roster are passed through unchanged.</summary>
    public static Dictionary<string, JsonObject> Merge(
        IReadOnlyDictionary<string, JsonObject> local, IEnumerable<RosterProfile> roster, Func<string, bool>? fenced = null)
    {
        // Only the dictionary is copied; roster names that are skipped or absent keep the same
        // JsonObject instances as local.
        var result = local.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var profile in roster)
        {
            if (profile.ServerMeta is not { } server || fenced?.Invoke(profile.Name) == true)
            {
                continue;
            }
            // Reads from result, so a name repeated in the roster merges onto the entry built for
            // its earlier occurrence.
            var existing = result.TryGetValue(profile.Name, out var found) ? found : new JsonObject();
            // a null server value replaces the key too
            var entry = (JsonObject)existing.DeepClone();
            foreach (var (key, value) in server)
            {
                // Cloned because a JsonNode can have only one parent, and the server object still
                // owns this value.
                entry[key] = value?.DeepClone();
            }
            // only a non-blank local image replaces the server path
            if (existing["image"] is { } image && RosterText.Truthy(image))
            {
                // The image is read from existing, before the merge, so it overrides whatever
                // image the server just wrote.
                entry["image"] = image.DeepClone();
            }
            entry.Remove("chat");
            // only a local `group` in a server-side-grouped file is retired
            if (server["groups"] is JsonArray && existing.ContainsKey("group") && !server.ContainsKey("group"))
            {
                entry.Remove("group");
            }
            result[profile.Name] = entry;
        }
        return result;
    }
}

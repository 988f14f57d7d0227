/*
 * Merges raw preference strings three ways between base, local and remote copies. Two JSON string
 * arrays merge as lists: a union when no base list exists, otherwise remote order with local
 * removals and additions applied. Objects merge key by key. Anything else picks one whole value.
 * The decode helpers dedupe arrays and drop empty items and null object values. The encode helper
 * sorts object keys so equal maps yield equal strings.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>Order-preserving three-way merge for UI preferences.</summary>
public static class UiPreferencesMerge
{
    /// <summary>
    /// Primary order comes first, then unseen secondary items: [a,b] with [b,c] gives [a,b,c].
    /// </summary>
    public static List<string> UnionList(IEnumerable<string> primary, IEnumerable<string> secondary)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var value in primary)
            if (seen.Add(value)) result.Add(value);
        foreach (var value in secondary)
            if (seen.Add(value)) result.Add(value);
        return result;
    }

    /// <summary>
    /// Keeps remote order, drops base items the local copy removed, then appends local additions.
    /// For base [a,b], local [b,c] and remote [a,b,d], a is removed and c is added, giving [b,d,c].
    /// </summary>
    public static List<string> RebaseList(IReadOnlyList<string> baseList, IReadOnlyList<string> local, IReadOnlyList<string> remote)
    {
        var baseSet = new HashSet<string>(baseList, StringComparer.Ordinal);
        var localSet = new HashSet<string>(local, StringComparer.Ordinal);
        var removedLocally = new HashSet<string>(baseSet.Where(x => !localSet.Contains(x)), StringComparer.Ordinal);
        var localAdds = local.Where(x => !baseSet.Contains(x)).ToList();

        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in remote)
        {
            if (removedLocally.Contains(item)) continue;
            if (seen.Add(item)) result.Add(item);
        }
        foreach (var item in localAdds)
        {
            if (seen.Add(item)) result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Starts from remote, then applies local deletes and changes. A key deleted locally is removed
    /// even if remote edited it. A key added or changed locally overwrites remote. Unchanged keys
    /// and remote-only keys keep the remote value.
    /// </summary>
    public static Dictionary<string, JsonNode> RebaseRecord(
        IReadOnlyDictionary<string, JsonNode> baseRecord,
        IReadOnlyDictionary<string, JsonNode> local,
        IReadOnlyDictionary<string, JsonNode> remote)
    {
        var result = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        foreach (var (key, value) in remote)
            result[key] = value.DeepClone();

        var allKeys = new HashSet<string>(baseRecord.Keys, StringComparer.Ordinal);
        allKeys.UnionWith(local.Keys);

        foreach (var key in allKeys)
        {
            var inBase = baseRecord.TryGetValue(key, out var before);
            var inLocal = local.TryGetValue(key, out var mine);
            if (inBase && !inLocal) { result.Remove(key); continue; }
            if (!inLocal) continue;
            if (!inBase || !JsonNode.DeepEquals(mine, before))
                result[key] = mine!.DeepClone();
        }
        return result;
    }

    public static string? RebaseJsonString(string? baseRaw, string? localRaw, string? remoteRaw)
    {
        // No local value means nothing to merge, so remote is returned unchanged.
        if (localRaw is null) return remoteRaw;

        var remoteList = DecodeStringArray(remoteRaw);
        if (remoteList is not null)
        {
            var local = DecodeStringArray(localRaw);
            // Remote is a list but local is not, so remote wins whole.
            if (local is null) return remoteRaw;
            var baseList = DecodeStringArray(baseRaw);
            return EncodeStringArray(
                baseList is null
                    ? UnionList(remoteList, local)
                    : RebaseList(baseList, local, remoteList));
        }

        var remoteObject = DecodeJsonObject(remoteRaw);
        if (remoteObject is not null)
        {
            var local = DecodeJsonObject(localRaw);
            if (local is null) return remoteRaw;
            // Without a decodable base object every local key counts as added and overrides
            // remote, and no local deletion can be detected.
            return EncodeJsonObject(RebaseRecord(DecodeJsonObject(baseRaw) ?? new(StringComparer.Ordinal), local, remoteObject));
        }

        // Local wins only when a base exists and local differs from it. For base "1", local "2"
        // and remote "3" the result is "2". A null base returns remote.
        return baseRaw is not null && localRaw != baseRaw ? localRaw : remoteRaw;
    }

    public static List<string>? DecodeStringArray(string? raw)
    {
        // Null, empty or non-array text gives null, which differs from "[]", an empty list.
        if (string.IsNullOrEmpty(raw)) return null;
        if (J.Parse(raw) is not JsonArray array) return null;
        var values = new List<string>(array.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in array)
        {
            var value = J.AsString(node);
            // Null or empty items are dropped and repeats keep their first position.
            if (!string.IsNullOrEmpty(value) && seen.Add(value))
                values.Add(value);
        }
        return values;
    }

    public static string EncodeStringArray(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items) array.Add(item);
        return array.ToJsonString();
    }

    public static HashSet<string>? DecodeVisibilitySet(string? raw)
        => DecodeStringArray(raw) is { } list
            ? new HashSet<string>(list, StringComparer.Ordinal)
            : null;

    public static Dictionary<string, JsonNode>? DecodeJsonObject(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        if (J.Parse(raw) is not JsonObject obj) return null;
        var map = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        // Null members are dropped, so {"a":null} decodes without "a", and RebaseRecord then sees
        // "a" as absent.
        foreach (var (key, value) in obj)
            if (value is not null) map[key] = value.DeepClone();
        return map;
    }

    public static string EncodeJsonObject(IReadOnlyDictionary<string, JsonNode> map)
    {
        var obj = new JsonObject();
        // Ordinal key order makes the output stable regardless of insertion order.
        foreach (var (key, value) in map.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            obj[key] = value.DeepClone();
        return obj.ToJsonString();
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>Reading and writing the per-tool switches each connector stores under <c>tools</c>. A whitelist (<c>include</c>)
/// wins over a blacklist (<c>exclude</c>); a server with neither exposes everything. Nothing here decides what a tool
/// is; that stays the connector's own concern.</summary>
public static class McpToolFilter
{
    /// <summary>
    /// Anything other than an array reads as null (absent), not as empty. An empty include array
    /// therefore still counts as a whitelist.
    /// </summary>
    static List<string>? Names(JsonNode? v) => v is JsonArray a
        ? a.Select(J.AsString).OfType<string>().ToList() : null;

    /// <summary>The server's <c>tools</c> block as two name lists, reading only typed string arrays.</summary>
    public static (List<string>? Include, List<string>? Exclude) Read(JsonNode? server)
    {
        var tools = J.Obj(server, "tools");
        return (Names(J.Get(tools, "include")), Names(J.Get(tools, "exclude")));
    }

    /// <summary><c>include</c> (a whitelist) wins over <c>exclude</c>; with neither, everything is on.</summary>
    public static bool IsEnabled(JsonNode? server, string name)
    {
        var (include, exclude) = Read(server);
        // A present whitelist decides alone, even when empty, in which case every tool is off.
        if (include != null) return include.Contains(name);
        return !(exclude?.Contains(name) ?? false);
    }

    /// <summary>Stores the disabled set for the discovered tools: an existing whitelist is rewritten to the enabled
    /// ones, otherwise the blacklist to the disabled ones. Stored names the server did not advertise are kept, and an
    /// emptied block is removed.</summary>
    public static JsonNode SetDisabled(JsonNode? server, IEnumerable<string> disabled, IReadOnlyList<string> discovered)
    {
        if (server is not JsonObject copy) return server!.DeepClone();
        // The method works on a clone, so the caller's node is never modified.
        copy = (JsonObject)copy.DeepClone();
        var (include, exclude) = Read(server);
        var off = disabled.ToHashSet();
        var known = discovered.ToHashSet();
        // The tools block is cloned rather than rebuilt, so keys other than include and exclude
        // survive.
        var tools = J.Obj(copy, "tools")?.DeepClone() is JsonObject kept ? kept : new JsonObject();
        // For example include [a, x], discovered [a, b] and disabled [a] give [b, x]. A whitelist
        // is written even when empty, which keeps every tool off and also keeps the block from
        // being removed.
        if (include != null)
            tools["include"] = new JsonArray([.. discovered.Where(n => !off.Contains(n))
                .Concat(include.Where(n => !known.Contains(n))).Select(n => (JsonNode?)n)]);
        else
        {
            // For example exclude [z], discovered [a, b] and disabled [b] give [b, z]. Disabled
            // names outside discovered are ignored.
            var stored = discovered.Where(off.Contains).Concat((exclude ?? new List<string>()).Where(n => !known.Contains(n))).ToList();
            if (stored.Count == 0) tools.Remove("exclude");
            else tools["exclude"] = new JsonArray([.. stored.Select(n => (JsonNode?)n)]);
        }
        // An emptied block is removed so the server falls back to exposing everything.
        if (tools.Count == 0) copy.Remove("tools");
        else copy["tools"] = tools;
        return copy;
    }

    /// <summary>How many of the given tool names are switched on for this connector's current settings.</summary>
    public static int CountEnabled(JsonNode? server, IEnumerable<string> names) => names.Count(n => IsEnabled(server, n));

    /// <summary>Whether a value is masked rather than real. Masked values must never be written back, or a save would
    /// overwrite a stored secret with the placeholder.</summary>
    public static bool LooksRedacted(JsonNode? value) => value switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) =>
            s.Contains('•') || s.Contains("***") || s == "••••••",
        JsonArray a => a.Any(LooksRedacted),
        JsonObject o => o.Any(p => LooksRedacted(p.Value)),
        _ => false,
    };
}

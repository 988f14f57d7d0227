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

    /// <summary>The level stored for a tool under <c>tools.levels</c>; none stored, or a token this client doesn't know,
    /// reads as always allow.</summary>
    public static McpToolPermission StoredLevel(JsonNode? server, string name) =>
        McpToolPermissions.Parse(J.Str(J.Obj(server!, "tools")?.Obj("levels")!, name)) ?? McpToolPermission.AlwaysAllow;

    /// <summary>A tool switched off is blocked whatever its stored level; a tool that is on has its stored level, a stored
    /// block reading as always allow.</summary>
    public static McpToolPermission PermissionFor(JsonNode? server, string name) =>
        !IsEnabled(server, name) ? McpToolPermission.Blocked
        : StoredLevel(server, name) is var level && level != McpToolPermission.Blocked ? level : McpToolPermission.AlwaysAllow;

    /// <summary>Every named tool's level for this connector's current settings.</summary>
    public static Dictionary<string, McpToolPermission> Permissions(JsonNode? server, IEnumerable<string> names)
    {
        var all = new Dictionary<string, McpToolPermission>(StringComparer.Ordinal);
        foreach (var name in names) all[name] = PermissionFor(server, name);
        return all;
    }

    /// <summary>Stores the levels under <c>tools.levels</c> (who is off stays <see cref="SetDisabled"/>'s business): always
    /// allow removes a tool's level, a blocked tool keeps the level it had so switching it back on restores it, and an
    /// emptied block is removed.</summary>
    public static JsonNode SetLevels(JsonNode server, IReadOnlyDictionary<string, McpToolPermission> levels)
    {
        if (server is not JsonObject copy) return server.DeepClone();
        copy = (JsonObject)copy.DeepClone();
        var tools = copy.Obj("tools") ?? new JsonObject();
        var stored = tools.Obj("levels") ?? new JsonObject();
        foreach (var (name, level) in levels)
        {
            if (level == McpToolPermission.AlwaysAllow) stored.Remove(name);
            else if (level != McpToolPermission.Blocked) stored[name] = level.Raw();
        }
        if (stored.Count == 0) tools.Remove("levels");
        else tools["levels"] = stored;
        if (tools.Count == 0) copy.Remove("tools");
        else copy["tools"] = tools;
        return copy;
    }

    /// <summary>The save bar's line for a draft: with levels, how many tools change and how many will ask or be reviewed;
    /// without, how many go off and how many come back on.</summary>
    public static string DraftSummary(bool levels, int changed, int off, int backOn, int review, int ask)
    {
        var parts = new List<string>();
        if (levels)
        {
            parts.Add(CapabilitiesWords.Plural(changed, "tool", "tools") + " changed");
            if (review > 0) parts.Add(review + " auto-reviewed");
            if (ask > 0) parts.Add(ask + " ask first");
            if (off > 0) parts.Add(off + " off");
        }
        else
        {
            if (off > 0) parts.Add(CapabilitiesWords.Plural(off, "tool", "tools") + " off");
            if (backOn > 0) parts.Add(CapabilitiesWords.Plural(backOn, "tool", "tools") + " back on");
        }
        return parts.Count > 0 ? string.Join(" · ", parts) : "Unsaved changes";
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

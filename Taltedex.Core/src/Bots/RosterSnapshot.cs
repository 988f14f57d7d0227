using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Bots;

/// <summary>One decoded roster: the profiles plus the optional `bot_mode_protocol` and
/// `install_id` facts. Profiles are deduped by name, first one wins.</summary>
public sealed record RosterSnapshot(
    IReadOnlyList<RosterProfile> Profiles,
    bool? BotModeProtocol = null,
    string? InstallId = null)
{
    /// <summary>Shape check, per-row decode and name dedupe of a bot list result.</summary>
    public static RosterSnapshot Decode(JsonNode? result)
    {
        // A null result, or missing or non-array profiles, throws.
        if (result?["profiles"] is not JsonArray array)
        {
            throw new GatewayException("not-taltedex", "The gateway's bot list was not readable.");
        }
        var seen = new HashSet<string>();
        var profiles = new List<RosterProfile>();
        foreach (var node in array)
        {
            // Rows that fail to decode are dropped without claiming their name. Later rows with a
            // seen name are dropped.
            if (RosterProfile.From(node) is { } profile && seen.Add(profile.Name))
            {
                profiles.Add(profile);
            }
        }
        return new RosterSnapshot(
            profiles,
            RosterText.Bool(result["bot_mode_protocol"]),
            result["install_id"] is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? value.GetValue<string>() : null);
    }

    /// <summary>Merges slimmed roster rows with the previous rows: session fields missing
    /// from a slimmed row are carried over from the previous row of the same name. Rows
    /// without a match are copied as they are.</summary>
    public static List<JsonNode?> MergeSlim(IEnumerable<JsonNode?> slim, IEnumerable<JsonNode?> previous)
    {
        var known = new Dictionary<string, JsonObject>();
        foreach (var node in previous)
        {
            // The first previous row per name wins. Rows without a usable name are never matched.
            if (node is JsonObject row && RosterText.Trimmed(row["name"]) is { } name && !known.ContainsKey(name))
            {
                known[name] = row;
            }
        }
        // Only these session fields are carried over. All other fields come from the slimmed row
        // alone.
        var fields = new[] { "last_session", "worker_session", "canonical_session" };
        return slim.Select(row =>
        {
            if (row is not JsonObject slimmed || RosterText.Trimmed(slimmed["name"]) is not { } name
                || !known.TryGetValue(name, out var carried))
            {
                // Cloned so the output shares no nodes with the input.
                return row?.DeepClone();
            }
            var merged = (JsonObject)slimmed.DeepClone();
            foreach (var key in fields)
            {
                // A key the slimmed row already has, even with a null value, is left untouched.
                if (!merged.ContainsKey(key) && carried.TryGetPropertyValue(key, out var value))
                {
                    merged[key] = value?.DeepClone();
                }
            }
            return merged;
        }).ToList();
    }
}

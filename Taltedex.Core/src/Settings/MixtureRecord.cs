/*
 * Reads the moa record's named presets. It lists and sorts their names, chooses the default,
 * checks that every preset is filled in, and flattens the default preset onto the top level. Every
 * method accepts a possibly null node and treats a missing presets table as empty. Mirrored works
 * on a deep copy, so the caller's record is not changed, and relies on DefaultPreset to pick which
 * preset to copy. AdviceLine turns a preset's fanout setting into a sentence for the screen.
 */
using System.Globalization;

namespace Taltedex.Core.Settings;

/// <summary>Read and write access to a <c>model.json</c> <c>moa</c> Mixture of Agents record.</summary>
public static class MixtureRecord
{
    /// <summary>The provider id that marks a record as a Mixture of Agents definition.</summary>
    public const string ProviderId = "moa";

    /// <summary>The named presets in the record, whatever the preset's own content.</summary>
    public static System.Text.Json.Nodes.JsonObject Presets(System.Text.Json.Nodes.JsonNode? record) =>
        J.Obj(record, "presets") ?? new System.Text.Json.Nodes.JsonObject();

    /// <summary>The preset names, sorted ordinally, for the preset list.</summary>
    public static IReadOnlyList<string> PresetNames(System.Text.Json.Nodes.JsonNode? record) =>
        [.. Presets(record).Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal)];

    /// <summary>The preset a turn uses when it does not name one of its own.</summary>
    public static string DefaultPreset(System.Text.Json.Nodes.JsonNode? record)
    {
        var names = PresetNames(record);
        var last = J.Str(record, "default_preset");
        // A stored default_preset is used only while it still names an existing preset. Otherwise
        // the first name in ordinal order is used, or an empty string when there are no presets.
        // For example, presets "b" and "a" with default_preset "c" give "a".
        return last is not null && names.Contains(last) ? last : (names.Count > 0 ? names[0] : "");
    }

    /// <summary>True when every preset names an aggregator and a non-empty reference roster.</summary>
    public static bool Complete(System.Text.Json.Nodes.JsonNode? record)
    {
        var presets = Presets(record);
        // An empty table counts as incomplete, so a record with no presets never passes.
        if (presets.Count == 0) return false;
        foreach (var (_, value) in presets)
        {
            var roster = J.Arr(value, "reference_models");
            if (roster is null || roster.Count == 0) return false;
            // Each reference slot and the aggregator need a non-blank provider and model. One
            // unfilled slot in any preset fails the whole record.
            if (!roster.All(SlotDone)) return false;
            if (!SlotDone(J.Get(value, "aggregator"))) return false;
        }
        return true;
    }

    private static bool SlotDone(System.Text.Json.Nodes.JsonNode? slot) =>
        !string.IsNullOrWhiteSpace(J.Str(slot, "provider")) && !string.IsNullOrWhiteSpace(J.Str(slot, "model"));

    /// <summary>
    /// The record with the default preset mirrored at the top level, for the single-preset
    /// conversation that reads the flat keys and never sees the preset table.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Mirrored(System.Text.Json.Nodes.JsonNode? record)
    {
        // Works on a deep clone so the flat keys are added to a copy and the caller's record is
        // left as it was; a record that is not an object starts from an empty object.
        var result = record is System.Text.Json.Nodes.JsonObject o
            ? (System.Text.Json.Nodes.JsonObject)o.DeepClone()
            : new System.Text.Json.Nodes.JsonObject();
        var name = DefaultPreset(result);
        // With no presets table, or a default that names no object, the copy is returned without
        // any flat keys changed. This includes the empty name returned when there are no presets.
        if (J.Obj(result, "presets") is not { } presets || J.Get(presets, name) is not System.Text.Json.Nodes.JsonObject preset)
            return result;
        foreach (var key in FlatKeys)
        {
            // Only keys the preset has overwrite, so a flat key the preset lacks keeps whatever
            // top-level value the record already carried. Each value is cloned because a
            // System.Text.Json node can belong to only one parent.
            if (J.Get(preset, key) is { } value) result[key] = value.DeepClone();
        }
        return result;
    }

    private static readonly string[] FlatKeys =
    [
        "aggregator",
        "aggregator_temperature",
        "reference_models",
        "reference_temperature",
        "reference_timeout",
        "degraded_reference_policy",
        "fanout",
        "enabled",
    ];

    /// <summary>The one-line description of how often the references are asked.</summary>
    public static string AdviceLine(System.Text.Json.Nodes.JsonNode? preset)
    {
        // A missing fanout defaults to user_turn, and lowering the value makes the matches below
        // case-insensitive.
        var fanout = (J.Str(preset, "fanout") ?? "user_turn").ToLowerInvariant();
        string cadence;
        if (fanout == "per_iteration")
        {
            cadence = "at every step";
        }
        else if (fanout.StartsWith("every_n:", StringComparison.Ordinal)
            && int.TryParse(fanout["every_n:".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && n >= 2)
        {
            cadence = $"every {n} steps";
        }
        else
        {
            // Reached for user_turn, for any unrecognised value, and for an every_n count that
            // fails to parse or is below 2. So "every_n:1" or "every_n:x" reads as once per
            // message, while "every_n:3" reads as every 3 steps.
            cadence = "once per message";
        }
        return $"The aggregator answers and uses the tools. The reference models advise it {cadence}.";
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// A tile's version list, as the index file stores it: which version is
/// shown now and the versions that were kept. A broken file reads as none.
/// </summary>
public sealed record TileVersionList(int Current, IReadOnlyList<TileVersion> Versions)
{
    /// <summary>No versions kept.</summary>
    public static readonly TileVersionList Empty = new(0, []);

    /// <summary>The version shown now, or null where none is kept under that number.</summary>
    public TileVersion? Shown => Versions.FirstOrDefault(v => v.Number == Current);

    /// <summary>The number that will be given the next one taken.</summary>
    public int Next => Versions.Count == 0 ? 1 : Versions.Max(v => v.Number) + 1;

    /// <summary>Newest first.</summary>
    public IReadOnlyList<TileVersion> NewestFirst =>
        Versions.OrderByDescending(v => v.Number).ToList();

    /// <summary>
    /// Writes the two keys Parse requires, "current" and "versions", indented, so a list written
    /// here reads back through Parse.
    /// </summary>
    public string ToJsonString()
    {
        var outer = new JsonObject { ["current"] = Current, ["versions"] = new JsonArray([.. Versions.Select(v => v.ToJson())]) };
        return outer.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The list the index file holds, or null where it does not hold one:
    /// bad JSON, or a version entry lacking its number, time, kind, file or
    /// design. Case-sensitive.
    /// </summary>
    public static TileVersionList? Parse(string text)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(text); }
        catch (JsonException) { return null; }
        // The root must be an object with a whole-number "current" and an array "versions".
        // Anything else gives null, which the store reads as no versions.
        if (root is not JsonObject o) { return null; }
        if (Int(o["current"]) is not { } current) { return null; }
        if (o["versions"] is not JsonArray list) { return null; }
        var versions = new List<TileVersion>();
        foreach (var item in list)
        {
            // One bad entry rejects the whole list; no entry is skipped on its own.
            if (item is not JsonObject v) { return null; }
            if (Int(v["number"]) is not { } number) { return null; }
            if (Double(v["at"]) is not { } at) { return null; }
            if (Str(v["kind"]) is not { } raw) { return null; }
            var kind = KindOf(raw);
            if (kind is null) { return null; }
            if (Str(v["file"]) is not { } file) { return null; }
            if (Str(v["design"]) is not { } design) { return null; }
            string? what = null;
            // "what" may be absent or JSON null. Present with any other type, it rejects the list.
            if (v.TryGetPropertyValue("what", out var w) && w is not null)
            {
                if (Str(w) is not { } s) { return null; }
                what = s;
            }
            versions.Add(new TileVersion(number, at, kind.Value, what, file, design));
        }
        return new TileVersionList(current, versions);
    }

    /// <summary>
    /// Only these four exact, case-sensitive names are known. Any other rejects the list.
    /// </summary>
    private static TileVersionKind? KindOf(string raw) => raw switch
    {
        "made" => TileVersionKind.Made,
        "changed" => TileVersionKind.Changed,
        "outside" => TileVersionKind.Outside,
        "first" => TileVersionKind.First,
        _ => null,
    };

    private static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static double? Double(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue(out double d) ? d : null;

    /// <summary>
    /// Only whole numbers within int range pass: 3.0 gives 3, while 3.5 and 1e10 give null.
    /// </summary>
    private static int? Int(JsonNode? n) =>
        Double(n) is { } d && d == System.Math.Floor(d) && d is >= int.MinValue and <= int.MaxValue ? (int)d : null;
}

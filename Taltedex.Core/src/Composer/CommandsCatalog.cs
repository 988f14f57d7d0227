/*
 * Turns a JSON node into an immutable catalog of command categories, name/description pairs,
 * per-command metadata, a canon string map, skill entries and an optional warning. Parse reads
 * each section separately through the J helpers. When a section is not found, its property stays
 * null rather than becoming an empty collection. PairList handles both the top-level pairs and
 * each category's pairs.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

public sealed record CommandCatalogMeta(string? ArgumentMode, string? Desktop);

public sealed record SkillCatalogEntry(long? Usage, string? Origin);

public sealed record CommandCategory(string Name, IReadOnlyList<(string Name, string Desc)> Pairs);

public sealed record CommandsCatalog
{
    public IReadOnlyList<CommandCategory>? Categories { get; init; }
    public IReadOnlyList<(string Name, string Desc)>? Pairs { get; init; }
    public IReadOnlyDictionary<string, CommandCatalogMeta>? Commands { get; init; }
    public IReadOnlyDictionary<string, string>? Canon { get; init; }
    public IReadOnlyDictionary<string, SkillCatalogEntry>? Skills { get; init; }
    public string? Warning { get; init; }

    /// <summary>
    /// Keeps only array elements whose first item is a string, so ["deploy"] becomes ("deploy", "")
    /// and [5, "x"] is skipped. Returns null only when the value itself is not an array.
    /// </summary>
    static List<(string Name, string Desc)>? PairList(JsonNode? value)
    {
        if (value is not JsonArray arr)
            return null;
        var list = new List<(string, string)>();
        foreach (var node in arr)
        {
            if (node is JsonArray pair && pair.Count > 0)
            {
                var name = J.AsString(pair[0]);
                if (name is not null)
                    list.Add((name, pair.Count > 1 ? J.AsString(pair[1]) ?? "" : ""));
            }
        }
        return list;
    }

    public static CommandsCatalog Parse(JsonNode json)
    {
        var commands = J.Obj(json, "commands") is { } cObj
            ? cObj.ToDictionary(
                p => p.Key,
                p => new CommandCatalogMeta(J.Str(p.Value, "argument_mode"), J.Str(p.Value, "desktop")))
            : null;

        // Entries whose value is not a string are dropped, which is what makes the later
        // null-forgiving AsString call hold.
        var canon = J.Obj(json, "canon") is { } dObj
            ? dObj.Where(p => J.AsString(p.Value) is not null)
                  .ToDictionary(p => p.Key, p => J.AsString(p.Value)!)
            : null;

        var skills = J.Obj(json, "skills") is { } sObj
            ? sObj.ToDictionary(
                p => p.Key,
                p => new SkillCatalogEntry(J.Int(p.Value, "usage"), J.Str(p.Value, "origin")))
            : null;

        // Non-object category elements are skipped, and a missing name or pairs list becomes "" or
        // an empty list.
        return new CommandsCatalog
        {
            Categories = J.Arr(json, "categories") is { } catsArr
                ? catsArr.OfType<JsonObject>()
                    .Select(c => new CommandCategory(J.Str(c, "name") ?? "", PairList(J.Get(c, "pairs")) ?? new()))
                    .ToList()
                : null,
            Pairs = PairList(J.Get(json, "pairs")),
            Commands = commands,
            Canon = canon,
            Skills = skills,
            Warning = J.Text(json, "warning"),
        };
    }
}

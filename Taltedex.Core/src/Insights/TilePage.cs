/*
 * Stores a named tile group with an optional symbol and converts it to and from JSON while keeping
 * keys it does not recognise. FromJson captures every key outside KnownKeys into ExtraJson. ToJson
 * writes those back first, then sets the known fields over them.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>One tile stack — a named group, with its own symbol. Id "main" is the base.</summary>
public sealed record TilePage(string Id, string Name, string? Symbol = null)
{
    public const string MainId = "main";
    public static readonly TilePage Main = new(MainId, "Main");

    /// <summary>Symbol choices for a group, each with a display name.</summary>
    public static readonly (string Symbol, string Name)[] SymbolChoices =
    {
        ("rectangle.3.group", "Default"), ("chart.bar.fill", "Metrics"),
        ("briefcase.fill", "Work"), ("house.fill", "Home"), ("calendar", "Schedule"),
        ("dollarsign.circle.fill", "Finance"), ("chevron.left.forwardslash.chevron.right", "Code"),
        ("heart.fill", "Health"), ("bolt.fill", "Ops"), ("star.fill", "Starred"),
        ("globe", "News"), ("tray.full.fill", "Inbox"),
    };

    private string? ExtraJson { get; init; }

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Extras go in before the known fields, so a known field always overwrites an extra with
        // the same name.
        TileExtraJson.ApplyTo(o, ExtraJson);
        o["id"] = Id; o["name"] = Name;
        // A null or empty symbol is left out of the output, even if the extras supplied one.
        if (!string.IsNullOrEmpty(Symbol)) o["symbol"] = Symbol; else o.Remove("symbol");
        return o;
    }

    public static TilePage? FromJson(JsonNode? n)
    {
        var id = J.Text(n, "id");
        // A node without an id gives null. A missing name falls back to the id, so {"id":"work"}
        // gets the Name "work".
        return id is null ? null : new TilePage(id, J.Str(n, "name") ?? id, J.Text(n, "symbol"))
        {
            ExtraJson = TileExtraJson.Capture(n, KnownKeys),
        };
    }
    /// <summary>
    /// These are the keys ToJson writes itself, so they are not captured as extras.
    /// </summary>
    private static readonly HashSet<string> KnownKeys = new() { "id", "name", "symbol" };
}

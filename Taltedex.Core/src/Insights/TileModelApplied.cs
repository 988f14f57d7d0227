/*
 * Pairs a pinned pick with an optional fallback, writing the pin's fields at top level and the
 * fallback nested under "fallback".
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// The model pinned for a tile, and the fallback it keeps.
public sealed record TileModelApplied(TileModelPick Pin, TileModelPick? Fallback)
{
    public JsonObject ToJson()
    {
        var json = new JsonObject { ["provider"] = Pin.Provider, ["model"] = Pin.Model };
        if (Fallback != null) json["fallback"] = Fallback.ToJson();
        return json;
    }

    public static TileModelApplied? FromJson(JsonNode? node)
    {
        var pin = TileModelPick.FromJson(node);
        // With no valid top-level model there is no result at all, while a missing or invalid
        // fallback only leaves Fallback null.
        return pin == null ? null : new TileModelApplied(pin, TileModelPick.FromJson(node is null ? null : J.Get(node, "fallback")));
    }
}

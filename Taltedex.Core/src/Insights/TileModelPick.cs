/*
 * Holds a trimmed provider and model pair and converts it to and from JSON. It reads both single
 * objects and lists that mix objects with "provider:model" strings. Same treats an empty provider
 * as matching any provider.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// A provider and model. <see cref="Provider" /> may be empty.
public sealed record TileModelPick
{
    public string Provider { get; }
    public string Model { get; }

    public TileModelPick(string? provider, string? model)
    {
        Provider = (provider ?? "").Trim();
        Model = (model ?? "").Trim();
    }

    public bool Same(TileModelPick other)
    {
        if (Model != other.Model) return false;
        // Models must match exactly, while providers are compared ignoring case. For example, ("",
        // "m") is Same as ("x", "m"), but ("x", "m") is not Same as ("y", "m").
        return Provider.Length == 0 || other.Provider.Length == 0
            || string.Equals(Provider, other.Provider, StringComparison.OrdinalIgnoreCase);
    }

    public JsonObject ToJson() => new() { ["provider"] = Provider, ["model"] = Model };

    public static TileModelPick? FromJson(JsonNode? node)
    {
        if (node is not JsonObject) return null;
        var model = J.Str(node, "model")?.Trim();
        // An object without a non-blank model gives null.
        return string.IsNullOrEmpty(model) ? null : new TileModelPick(J.Str(node, "provider") ?? "", model);
    }

    /// A JSON array of provider+model objects. Bare "provider:model" strings
    /// are read too.
    public static List<TileModelPick>? ParseList(JsonNode? value)
    {
        // A non-array gives null, unlike an array with no usable items, which gives an empty list.
        if (value is not JsonArray arr) return null;
        var picks = new List<TileModelPick>();
        foreach (var item in arr)
        {
            if (J.AsString(item) is { } s)
            {
                var i = s.IndexOf(':');
                // Splits at the first colon, so "a:b:c" gives provider "a" and model "b:c". A
                // string without a colon becomes the model with an empty provider. Unlike
                // FromJson, this path keeps a pick even when the model part is empty.
                picks.Add(i < 0 ? new TileModelPick("", s) : new TileModelPick(s[..i], s[(i + 1)..]));
                continue;
            }
            if (FromJson(item) is { } pick) picks.Add(pick);
        }
        return picks;
    }
}

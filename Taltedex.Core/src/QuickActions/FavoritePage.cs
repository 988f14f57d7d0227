/*
 * Describes a favorite page by id, display name and optional symbol name, with a fixed Main page
 * and a list of symbol choices paired with labels. Read builds a page from a JsonElement, FromJson
 * builds one from a JsonNode, and ToJson writes one back. An empty symbol is treated as no symbol
 * throughout, so it is stored as null and never written.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.QuickActions;

public sealed record FavoritePage(
    string Id,
    string Name,
    string? Symbol = null)
{
    public const string MainId = "main";

    /// <summary>
    /// The built-in home page; its Id is MainId and it has no symbol.
    /// </summary>
    public static readonly FavoritePage Main = new(Id: MainId, Name: "Home");

    public static readonly (string Symbol, string Name)[] SymbolChoices =
    [
        ("star.fill", "Favorites"),
        ("house.fill", "Home"),
        ("briefcase.fill", "Work"),
        ("sun.max.fill", "Daily"),
        ("bolt.fill", "Ops"),
        ("chart.bar.fill", "Metrics"),
        ("bubble.left.and.bubble.right.fill", "Chats"),
        ("checklist", "Tasks"),
        ("chevron.left.forwardslash.chevron.right", "Code"),
        ("heart.fill", "Personal"),
        ("sparkles", "AI"),
        ("globe", "Web"),
    ];

    /// <summary>
    /// Compares all three fields with the shared text comparer, while GetHashCode uses only Id,
    /// which equal pages always share.
    /// </summary>
    public bool Equals(FavoritePage? other)
    {
        return ReferenceEquals(this, other)
            || (other is not null
                && SameText(this.Id, other.Id)
                && SameText(this.Name, other.Name)
                && SameText(this.Symbol, other.Symbol));
    }

    internal static bool SameText(string? a, string? b) =>
        QuickTileJson.Text.Equals(a, b);

    public override int GetHashCode() => QuickTileJson.Text.GetHashCode(this.Id);

    internal static FavoritePage? Read(System.Text.Json.JsonElement el)
    {
        if (el.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        var f = QuickTileJson.Fields(el);
        var ok = true;
        string? Str(string key)
        {
            if (!f.TryGetValue(key, out var v) || v.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
            {
                return null;
            }

            if (v.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                ok = false;
                return null;
            }

            return v.GetString();
        }

        var id = Str("id");
        var name = Str("name");
        var symbol = Str("symbol");
        // A present but non-string id, name or symbol clears ok and rejects the whole object; an
        // empty id string is still accepted here.
        if (!ok || id is null || name is null)
        {
            return null;
        }

        return new FavoritePage(id, name, string.IsNullOrEmpty(symbol) ? null : symbol);
    }

    internal static FavoritePage? FromJson(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return null;
        }

        var id = J.Str(obj, "id");
        var name = J.Str(obj, "name");
        // Unlike Read, this rejects an empty id, while an empty name is still allowed.
        if (string.IsNullOrEmpty(id) || name is null)
        {
            return null;
        }

        var symbol = J.Str(obj, "symbol");
        return new FavoritePage(id, name, string.IsNullOrEmpty(symbol) ? null : symbol);
    }

    internal JsonObject ToJson()
    {
        JsonObject o = new()
        {
            ["id"] = this.Id,
            ["name"] = this.Name,
        };
        // Skipping an empty symbol matches both readers, which turn an empty symbol into null.
        if (!string.IsNullOrEmpty(this.Symbol))
        {
            o["symbol"] = this.Symbol;
        }

        return o;
    }
}

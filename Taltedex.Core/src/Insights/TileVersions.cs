using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// What a version comes from (the note's wording is the saved data; the kind picks the
/// stored word and the default wording).
/// </summary>
public enum TileVersionKind
{
    /// <summary>
    /// Stored as "made"; an empty note reads "The tile as it was made".
    /// </summary>
    Made,
    Changed,
    /// <summary>
    /// Any note is ignored; it always reads "Changed in a chat".
    /// </summary>
    Outside,
    /// <summary>
    /// KindRaw and Words treat any value not named here as First.
    /// </summary>
    First,
}

/// <summary>
/// One version of a dashboard tile: the page as it was at that point plus the note about it.
/// </summary>
public sealed record TileVersion(
    int Number,
    double At,
    TileVersionKind Kind,
    string? What,
    string File,
    string Design)
{
    /// <summary>Just the number: the change list and the viewer both call a version this.</summary>
    public string Title => $"Version {Number}";

    /// <summary>
    /// The stored kind in the "made", "changed", "outside" and "first" words.
    /// </summary>
    public string KindRaw => Kind switch
    {
        TileVersionKind.Made => "made",
        TileVersionKind.Changed => "changed",
        TileVersionKind.Outside => "outside",
        _ => "first",
    };

    /// <summary>
    /// The note as the list and the viewer show it: an empty note on a made or changed
    /// version gets a default wording, and chat edits all read the same.
    /// </summary>
    public string Words => Kind switch
    {
        TileVersionKind.Made => string.IsNullOrWhiteSpace(What) ? "The tile as it was made" : What!.Trim(),
        TileVersionKind.Changed => string.IsNullOrWhiteSpace(What) ? "Changed in Tiles" : What!.Trim(),
        TileVersionKind.Outside => "Changed in a chat",
        _ => "The tile when versions began",
    };

    /// <summary>One version as an element of the "versions" array the tile entry carries.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["at"] = At,
            ["design"] = Design,
            ["file"] = File,
            ["kind"] = KindRaw,
            ["number"] = Number,
        };
        // The key is left out when What is null, but an empty string is written; Words shows the
        // default wording for both.
        if (What != null) o["what"] = What;
        return o;
    }
}

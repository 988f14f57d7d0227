using System;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Bots;

/// <summary>What section (if any) a save came from. It is a sum type, not a nullable string,
/// because the nil answer means two different things: <see cref="Unrecorded"/> (no record of
/// where the save came from) keeps a bot's pin, while <see cref="NoSection"/> (a save that
/// affirmatively came from nowhere) drops it. A string could not tell those apart.</summary>
public abstract record PinHome
{
    public sealed record Unrecorded : PinHome;
    public sealed record NoSection : PinHome;
    public sealed record Section(string Id, string? Name) : PinHome;

    public static readonly PinHome None = new Unrecorded();

    public static PinHome From(JsonObject? meta, string key = "pinnedFrom")
    {
        // A missing key, or no metadata at all, counts as Unrecorded, which keeps a derived pin.
        if (meta is null || !meta.ContainsKey(key)) return None;
        JsonNode? node = meta[key];
        // The key is present but holds JSON null, which JsonObject returns as C# null. This means
        // the save affirmatively came from no section.
        if (node is null) return new NoSection();
        // Only an object whose id is a non-empty JSON string makes a Section. The name is kept
        // only when it is also a JSON string.
        if (node is JsonObject o && o["id"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                                 && v.GetValue<string>() is { Length: > 0 } id)
        {
            return new Section(id, (o["name"] as JsonValue)?.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? o["name"]!.GetValue<string>() : null);
        }
        return None;
    }
}

public sealed record BotMeta
{
    public string? Title { get; init; }
    public string? Description { get; init; }
    public bool Pinned { get; init; }
    public bool Hidden { get; init; }
    public string? SectionId { get; init; }
    public string? SectionName { get; init; }
    /// <summary>
    /// Defaults to Unrecorded. EffectivePinned reads as Pinned || (derived pinned section
    /// &amp;&amp; Unrecorded), because &amp;&amp; binds tighter than ||.
    /// </summary>
    public PinHome PinnedFrom { get; init; } = PinHome.None;
    public double? Created { get; init; }

    public static BotMeta From(JsonNode? json)
    {
        if (json is not JsonObject o) return new BotMeta();
        return new BotMeta
        {
            Title = RosterText.Trimmed(o["title"]),
            Description = RosterText.Trimmed(o["description"]),
            Pinned = RosterText.Truthy(o["pinned"]),
            Hidden = RosterText.Truthy(o["hidden"]),
            SectionId = RosterText.Truthy(o["sectionId"]) ? RosterText.NonBlank(RosterText.Text(o["sectionId"])) : null,
            SectionName = RosterText.Trimmed(o["sectionName"]),
            PinnedFrom = PinHome.From(o),
            Created = RosterText.Number(o["created"]),
        };
    }

    /// <summary>
    /// Whether this bot displays as pinned: the stored pin flag, or the derived pinned section
    /// when there is no record of where the save came from (<see cref="PinHome.Unrecorded"/>).
    /// </summary>
    public bool EffectivePinned =>
        Pinned
            || SectionId == "ixdazo-pinned"
            && PinnedFrom is PinHome.Unrecorded;

    /// <summary>The section the bot belongs to: for the derived pinned section, the recorded
    /// originating section (null when none is recorded); otherwise <see cref="SectionId"/>.</summary>
    public string? HomeSectionId => SectionId == "ixdazo-pinned"
        ? (PinnedFrom as PinHome.Section)?.Id
        : SectionId;
}

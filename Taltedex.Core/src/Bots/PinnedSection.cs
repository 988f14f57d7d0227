using System.Text.Json.Nodes;

namespace Taltedex.Core.Bots;

/// <summary>
/// Meta patches for pinning and moving a bot. A pin is the <c>pinned</c> flag; the bot keeps its
/// section. A bot another client put in the derived pinned section
/// (<see cref="RosterRules.PinnedSectionId"/>) has its home in <c>pinnedFrom</c>, so unpinning
/// sends it home and a move changes that home.
/// </summary>
public static class PinnedSection
{
    /// <summary>The section the bot belongs to, the home of a derived pin included.</summary>
    public static string? Current(JsonObject meta) => BotMeta.From(meta).HomeSectionId;

    /// <summary>The patch that pins or unpins the bot; null when it already reads so.</summary>
    public static JsonObject? PinPatch(JsonObject meta, bool pinned, Func<string, string?> sectionName)
    {
        var m = BotMeta.From(meta);
        if (m.EffectivePinned == pinned) return null;
        var patch = new JsonObject { ["pinned"] = pinned };
        // Unpinning a derived pin takes the bot out of the pinned section, back to its home.
        if (!pinned && m.SectionId == RosterRules.PinnedSectionId)
        {
            var home = m.HomeSectionId;
            patch["sectionId"] = home;
            patch["sectionName"] = home is null ? null : sectionName(home);
            patch["pinnedFrom"] = null;
        }
        return patch;
    }

    /// <summary>For a bot in the derived pinned section: the patch that moves its home to
    /// <paramref name="target"/> and keeps it pinned, or an empty patch when the home is already
    /// there. Null for any other bot: a plain move applies.</summary>
    public static JsonObject? SectionMovePatch(JsonObject meta, string? target, Func<string, string?> sectionName)
    {
        var m = BotMeta.From(meta);
        if (m.SectionId != RosterRules.PinnedSectionId) return null;
        if (m.HomeSectionId == target) return new JsonObject();
        return new JsonObject
        {
            ["pinned"] = true,
            ["pinnedFrom"] = target is null ? null : new JsonObject { ["id"] = target, ["name"] = sectionName(target) },
        };
    }
}

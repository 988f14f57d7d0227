/*
 * Wraps a plugin entry or a skill so one merged list can sort, filter and search both. Each member
 * reads the plugin when it is set and otherwise the skill, so an item needs at least one of the
 * two.
 */
namespace Taltedex.Core.Capabilities
{
    /// <summary>A plugin and a skill sit in one catalogue; the merged list shows either.</summary>
    public sealed record MarketplaceItem(PluginCatalogEntry? Plugin = null, MarketSkill? Skill = null)
    {
        public string Id => Plugin is not null ? "plugin:" + Plugin.Name : "skill:" + Skill!.InstallIdentifier;

        public MarketplaceTier Tier =>
            Plugin is null
                ? (Skill!.IsOfficial ? MarketplaceTier.Official : MarketplaceTier.Community)
                : (Plugin.IsOfficial ? MarketplaceTier.Official : Plugin.IsVerified ? MarketplaceTier.Verified : MarketplaceTier.Community);

        public string Name => Plugin?.Title ?? Skill!.Name;

        public string? Category => (Plugin is null ? null : PluginCatalogCategories.Raw(Plugin.Category)) ?? Skill!.Category;

        public IReadOnlyList<string> Tags => Skill?.Tags ?? Array.Empty<string>();

        public int? Stars => Plugin?.Stars;

        public DateTimeOffset? AddedAt => Plugin?.AddedAt;

        /// <summary>
        /// An entry that was never updated sorts by when it was added, and skills have no dates, so
        /// they get null.
        /// </summary>
        public DateTimeOffset? UpdatedAt => Plugin?.UpdatedAt ?? Plugin?.AddedAt;

        public int Score(string q) => Plugin?.Score(q) ?? Skill!.Score(q);
    }
}

/*
 * Holds the text the Marketplace shows: fixed labels and footers, extension methods that turn the
 * kind, sort and tier enums into titles, and messages built from a plugin entry or a skill, worded
 * by whether it is official or verified.
 */
namespace Taltedex.Core.Capabilities
{
    /// <summary>
    /// The words the Marketplace shows people.
    /// </summary>
    public static class MarketplaceWords
    {
        public const string SearchPrompt = "Search Marketplace";

        /// <summary>
        /// Any kind other than All and Plugins reads as Skills, including values outside the named
        /// ones.
        /// </summary>
        public static string Title(this MarketplaceKind k) => k switch
        {
            MarketplaceKind.All => "All",
            MarketplaceKind.Plugins => "Plugins",
            _ => "Skills",
        };

        /// <summary>
        /// Name is the fallback, so any sort not named here is titled Name.
        /// </summary>
        public static string Title(this MarketplaceSort s) => s switch
        {
            MarketplaceSort.Stars => "Stars",
            MarketplaceSort.Newest => "Newest",
            MarketplaceSort.Updated => "Updated",
            _ => "Name",
        };

        /// <summary>
        /// What is behind a tile.
        /// </summary>
        public static string Title(this MarketplaceTier t) => t switch
        {
            MarketplaceTier.Official => "Official",
            MarketplaceTier.Verified => "Certified",
            _ => "Community",
        };

        public const string SkillsFooter =
            "Skills from Taltedex, Quavavan, NVIDIA, OpenAI, Hugging Face and Anthropic. "
            + "Search the Skills Hub on the Skills page for community skills.";

        public const string PluginsFooter =
            "Quavavan reviews every plugin before it is listed, and Taltedex installs the exact version it checked.";

        public const string SkillsBlurb =
            "Ready-made know-how your bots load when a task needs it.";

        public const string QualityBlurb =
            "The most-starred desktop and tool plugins in the catalog.";

        /// <summary>
        /// The query goes between curly quotes exactly as typed, with no trimming or escaping.
        /// </summary>
        public static string NothingFor(string q) => "Nothing in the Marketplace matches “" + q + "”.";

        public const string NothingMatches = "Nothing here matches these filters.";

        /// <summary>
        /// Official entries name Quavavan. Others name the entry's maintainer, so an empty
        /// maintainer leaves a gap in the sentence.
        /// </summary>
        public static string PluginInstallMessage(PluginCatalogEntry e) =>
            (e.IsOfficial ? "It comes from Quavavan. " : "It comes from " + e.Maintainer + ", listed in the Taltedex Marketplace. ")
            + "Taltedex installs the exact version Quavavan checked.";

        /// <summary>
        /// The bot name is inserted as given. Non-official skills name their source through
        /// SourceWord, so a HuggingFace skill reads "Hugging Face".
        /// </summary>
        public static string SkillInstallMessage(MarketSkill e, string bot) =>
            (e.IsOfficial ? "It comes from Quavavan. " : "It comes from " + e.SourceWord + ", listed in the Taltedex Marketplace. ")
            + "The gateway downloads it and checks it before it is installed. " + bot + " can use it in new chats.";

        public static string TrustNote(PluginCatalogEntry e)
        {
            // Official is checked before verified, so an entry that is both gets the official
            // note.
            if (e.IsOfficial) { return "An official plugin, made by Quavavan. Taltedex installs the exact version listed here."; }
            return e.IsVerified
                ? "Certified: made by the company behind the service, checked by Quavavan. Taltedex installs the exact version Quavavan reviewed."
                : "Made by the Taltedex community. Quavavan reviewed this exact version before listing it, and Taltedex installs only that version.";
        }
    }
}

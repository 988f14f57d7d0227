/*
 * Gives each plugin catalogue category a lowercase raw key, a display title and a blurb, and turns
 * raw keys back into categories. Parse checks a string against Raw of every enum value, so the two
 * always agree. Title and Blurb fall back to the desktop-only wording for any value their switches
 * do not name.
 */
namespace Taltedex.Core.Capabilities;

/// What a plugin is *for*: its title and blurb in the catalogue.
/// 
/// Any category not named here is shown as the desktop-only group.
/// 
public static class PluginCatalogCategories
{
    public static readonly PluginCatalogCategory[] All = Enum.GetValues<PluginCatalogCategory>();

    /// <summary>
    /// Lowercases the enum name, so Web gives "web", not its title "Web &amp; Browser".
    /// </summary>
    public static string Raw(this PluginCatalogCategory c) => c.ToString().ToLowerInvariant();

    /// <summary>
    /// The cast to nullable makes FirstOrDefault return null, rather than the first category, when
    /// nothing matches. The match is case-sensitive, so "Web" or null finds nothing.
    /// </summary>
    public static PluginCatalogCategory? Parse(string? raw) =>
        All.Cast<PluginCatalogCategory?>().FirstOrDefault(c => Raw(c!.Value) == raw);

    /// <summary>
    /// Platform is titled "Messaging", so a title can differ from its raw key.
    /// </summary>
    public static string Title(this PluginCatalogCategory c) => c switch
    {
        PluginCatalogCategory.Memory => "Memory",
        PluginCatalogCategory.Tools => "Tools",
        PluginCatalogCategory.Models => "Models",
        PluginCatalogCategory.Web => "Web & Browser",
        PluginCatalogCategory.Voice => "Voice",
        PluginCatalogCategory.Platform => "Messaging",
        PluginCatalogCategory.Automation => "Automation",
        PluginCatalogCategory.General => "General",
        _ => "Taltedex Desktop"
    };

    public static string Blurb(this PluginCatalogCategory c) => c switch
    {
        PluginCatalogCategory.Memory => "Long-term memory and context for your bots.",
        PluginCatalogCategory.Tools => "New tools your bots can use.",
        PluginCatalogCategory.Models => "More model and inference providers.",
        PluginCatalogCategory.Web => "Search, reading pages and browser control.",
        PluginCatalogCategory.Voice => "Speech, voices and live audio.",
        PluginCatalogCategory.Platform => "Reach your bots from more chat apps.",
        PluginCatalogCategory.Automation => "Hooks, wake-ups and work that runs on its own.",
        PluginCatalogCategory.General => "Plugins that do a bit of everything.",
        _ => "Panes and views for the Taltedex desktop app. They show only in Taltedex on a computer, not in IxdaZo."
    };
}

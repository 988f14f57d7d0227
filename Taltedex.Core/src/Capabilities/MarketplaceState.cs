using System.Globalization;

namespace Taltedex.Core.Capabilities;

/// <summary>The Marketplace search: what kind of thing the visitor is browsing, the words, the chosen channels
/// and categories, the sort order and how many rows are shown.</summary>
public sealed class MarketplaceState
{
    public const int PageSize = 24;

    public MarketplaceState(MarketplaceKind kind = MarketplaceKind.Plugins, string query = "")
    {
        Kind = kind;
        Query = query;
        Tiers = [];
        Categories = [];
        Limit = PageSize;
    }

    public MarketplaceKind Kind { get; set; }
    public string Query { get; set; }
    public HashSet<MarketplaceTier> Tiers { get; }

    /// <summary>The category keys the visitor has chosen.</summary>
    public HashSet<string> Categories { get; }
    public MarketplaceSort Sort { get; set; }

    /// <summary>How many rows the list shows; starts at the page size.</summary>
    public int Limit { get; set; }

    public string Trimmed => Query.Trim();

    /// <summary>The default listing: plugins only, no words, no channels or categories chosen, stars first.</summary>
    public bool Browsing => Kind == MarketplaceKind.Plugins && Trimmed.Length == 0 && Tiers.Count == 0
                            && Categories.Count == 0 && Sort == MarketplaceSort.Stars;

    public void Choose(MarketplaceKind kind)
    {
        Kind = kind;
        Categories.Clear();
        // Only a switch to skills drops the channel choice; plugins and any other kind keep it.
        if (kind == MarketplaceKind.Skills) Tiers.Clear();
        // Every switch drops the categories and shows one page of rows again.
        Limit = PageSize;
    }

    /// <summary>Whatever is inside the scope the visitor chose; the order lands in Ordered.</summary>
    public List<MarketplaceItem> Scoped(IEnumerable<PluginCatalogEntry> plugins, IEnumerable<MarketSkill> skills)
    {
        var result = new List<MarketplaceItem>();
        // A kind that is neither Plugins nor Skills takes both lists, plugins first.
        if (Kind != MarketplaceKind.Skills) result.AddRange(plugins.Select(p => new MarketplaceItem(p)));
        if (Kind != MarketplaceKind.Plugins) result.AddRange(skills.Select(s => new MarketplaceItem(Skill: s)));
        return result;
    }

    /// <summary>What the visitor chose: the words, the chosen channels, the chosen categories. The channel row
    /// asks Filter to ignore the channel choice so another can always be picked, and the category list does the
    /// same with categories.</summary>
    public List<MarketplaceItem> Filter(IEnumerable<MarketplaceItem> items, bool exceptTier = false, bool exceptCategory = false)
    {
        var q = Trimmed;
        // An empty channel set, an empty category set or blank words let every item through on
        // that test.
        return items.Where(i =>
            (exceptTier || Tiers.Count == 0 || Tiers.Contains(i.Tier))
            && (exceptCategory || Categories.Count == 0 || Categories.Contains(i.Category))
            && (q.Length == 0 || i.Score(q) > 0)).ToList();
    }

    /// <summary>Exact name leads the list on whatever sort order was asked for.</summary>
    public List<MarketplaceItem> Ordered(IEnumerable<MarketplaceItem> items)
    {
        var sorted = Sorted(items, Sort);
        var q = Trimmed.ToLowerInvariant();
        if (q.Length == 0) return sorted;
        // Plugins match on name or title, skills on name only, both ignoring case.
        bool Exact(MarketplaceItem i) => i.Plugin is { } p ? p.Name.ToLowerInvariant() == q || p.Title.ToLowerInvariant() == q : i.Skill.Name.ToLowerInvariant() == q;
        // Where keeps the sorted order, so exact matches and the rest each stay in sort order.
        var front = sorted.Where(Exact).ToList();
        front.AddRange(sorted.Where(i => !Exact(i)));
        return front;
    }

    /// <summary>Most stars first — an item with no stars at all sits after every item that has some —
    /// or by name; the other two sorts are by date added and date updated, with undated items last.</summary>
    public static List<MarketplaceItem> Sorted(IEnumerable<MarketplaceItem> items, MarketplaceSort sort) => sort switch
    {
        MarketplaceSort.Stars => items.OrderByDescending(i => i.Stars ?? -1).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
        MarketplaceSort.Name => items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
        _ => items.OrderByDescending(i => (sort == MarketplaceSort.Newest ? i.AddedAt : i.UpdatedAt) ?? DateTimeOffset.MinValue)
            .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
    };

    /// <summary>The channel counts under the same filtering as the list, minus the channels; a channel with
    /// nothing in it isn't listed unless it has been chosen.</summary>
    public List<(MarketplaceTier Tier, int Count)> TierRows(IEnumerable<MarketplaceItem> items)
    {
        // Skills show no channel row unless a channel is still chosen.
        if (Kind == MarketplaceKind.Skills && Tiers.Count == 0) return [];
        // Counts leave the channel choice out, so each count is what that channel would list with
        // every other choice kept.
        var counts = Filter(items, exceptTier: true).GroupBy(i => i.Tier).ToDictionary(g => g.Key, g => g.Count());
        // Rows follow the enum's order; a chosen channel with a count of 0 stays listed.
        return Enum.GetValues<MarketplaceTier>().Select(t => (t, counts.GetValueOrDefault(t))).Where(r => r.Item2 > 0 || Tiers.Contains(r.Item1)).ToList();
    }

    public List<(string Key, string Label, int Count)> CategoryRows(IEnumerable<MarketplaceItem> items)
    {
        // Plugins show no category row unless a category is already chosen.
        if (Kind == MarketplaceKind.Plugins && Categories.Count == 0) return [];
        var labels = new Dictionary<string, string>();
        var counts = new Dictionary<string, int>();
        foreach (var item in Filter(items, exceptCategory: true))
        {
            labels[item.Category] = (item.Plugin is { } p ? PluginCatalogCategories.Title(p.Category) : null) ?? item.Skill.CategoryLabel;
            counts[item.Category] = counts.GetValueOrDefault(item.Category) + 1;
        }
        // A chosen key that matches nothing still gets a row with a count of 0; an unknown key is
        // title-cased, so "web tools" reads "Web Tools".
        foreach (var key in Categories.Where(k => !labels.ContainsKey(k)))
            labels[key] = PluginCatalogCategories.Parse(key) is { } c ? PluginCatalogCategories.Title(c) : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key);
        // The "other" key always sorts last; the rest go by label.
        return labels.Keys.OrderBy(k => k == "other" ? 1 : 0).ThenBy(k => labels[k], StringComparer.CurrentCultureIgnoreCase)
            .Select(k => (k, labels[k], counts.GetValueOrDefault(k))).ToList();
    }
}

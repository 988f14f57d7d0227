/*
 * Every app in the gateway's connector catalog that the bot doesn't have yet, searchable.
 */
using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// Lists the catalog entries in model.CatalogAvailable that match the screen's query, one row each,
/// and redraws whenever the model changes while the screen is shown.
/// </summary>
internal sealed class CatalogBrowseScreen(CapabilitiesModel model) : Screen
{
    public override string Title => "All Apps";
    public override string? SearchPrompt => CapabilitiesWords.SearchApps(model.CatalogAvailable.Count);

    /// <summary>
    /// Paired with the unsubscribe in Hidden, so a hidden screen does not redraw on model changes.
    /// </summary>
    public override void Shown() => model.Changed += Render;
    public override void Hidden() => model.Changed -= Render;
    public override Task RefreshAsync() => model.ReloadCatalog();

    public override void Build(StackPanel page)
    {
        var shown = model.CatalogAvailable.Where(e => e.Matches(Query)).ToList();
        var rows = new List<UIElement>();
        // An empty result shows this message, quoting the trimmed query.
        if (shown.Count == 0) rows.Add(Kit.Plain($"No app matches “{Query.Trim()}”."));
        rows.AddRange(shown.Select(e => ListScreen.CatalogRow(model, e, this)));
        page.Children.Add(Kit.Section(null, rows));
    }
}

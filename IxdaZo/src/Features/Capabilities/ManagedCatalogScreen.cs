/*
 * Lists the hosted app catalog in three groups, filtered by the screen's search query and by a
 * category chosen from the menu. It re-renders on model changes between Shown and Hidden. A
 * catalog failure adds a retry notice above any apps the model still holds. Each row pushes an app
 * screen for its slug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Capabilities;

internal sealed class ManagedCatalogScreen : Screen
{
    private readonly CapabilitiesModel _m;
    /// <summary>
    /// Null means all categories. The menu marks whichever entry equals this field.
    /// </summary>
    private string? _category;

    public ManagedCatalogScreen(CapabilitiesModel m, string query)
    {
        _m = m;
        Query = query;
    }

    public override string Title => "Apps";
    public override string? SearchPrompt => CapabilitiesWords.SearchApps(_m.Managed?.Apps.Count ?? 0);

    public override void Shown() => _m.Changed += Render;
    public override void Hidden() => _m.Changed -= Render;

    public override IEnumerable<MenuFlyoutItemBase> Menu()
    {
        // Picking a category stores it and re-renders. Check marks are worked out each time the
        // menu is built.
        yield return Kit.CheckItem("All Categories", _category == null, () => { _category = null; Render(); });
        foreach (var category in ManagedJoin.Categories(_m.Managed?.Apps ?? []))
        {
            yield return Kit.CheckItem(category, _category == category, () => { _category = category; Render(); });
        }
        yield return new MenuFlyoutSeparator();
        yield return Kit.Item("Refresh", "\uE72C", () => _m.ReloadManaged());
    }

    public override void Build(StackPanel page)
    {
        var managed = _m.Managed;
        if (managed is null)
        {
            // Nothing is drawn until the model has managed data.
            return;
        }
        if (managed.CatalogFailure is { } failure)
        {
            page.Children.Add(Kit.Section(null, [Kit.Notice(failure.Words("The app catalog is unavailable right now. Try again later."), "\uE7BA", tint: Kit.Caution, action: "Try Again", run: () => _m.ReloadManaged())]));
        }
        // An app must match the query and, when a category is set, belong to it.
        var apps = managed.Apps.Where(a => a.Matches(Query) && (_category == null || a.Category == _category)).ToList();
        if (apps.Count == 0)
        {
            // Clearing resets both the query and the category, then asks the host to render this
            // screen.
            page.Children.Add(Kit.Section(null, [Kit.Plain("No matching apps"), Kit.Pad(Kit.Button("Clear the Search", () => { Query = ""; _category = null; Host.Render(this); }), 9)]));
            return;
        }
        // Connected apps first, broken connections before idle ones.
        var mine = ManagedJoin.Mine(apps.Where(a => a.Connected));
        // Sorted by name, ignoring case, in the current culture.
        var available = apps.Where(a => a.State == ManagedState.Available).OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Only paused apps with no connection go here.
        var off = apps.Where(a => a.State == ManagedState.Off && !a.Connected).ToList();
        if (mine.Count > 0)
        {
            page.Children.Add(Kit.Section("Connected", mine.Select(a => ManagedSection.Row(_m, a, () => Push(new ManagedAppScreen(_m, a.Slug)))), footer: "Broken connections first."));
        }
        if (available.Count > 0)
        {
            page.Children.Add(Kit.Section("Available", available.Select(a => ManagedSection.Row(_m, a, () => Push(new ManagedAppScreen(_m, a.Slug)), showDescription: true, connectButton: true))));
        }
        if (off.Count > 0)
        {
            page.Children.Add(Kit.Section("Turned Off", off.Select(a => ManagedSection.Row(_m, a, () => Push(new ManagedAppScreen(_m, a.Slug)))), footer: "Sign-ins are kept."));
        }
    }
}

/*
 * Lists the Quavavan apps that match the screen's search query and an optional category, grouped
 * into Connected, Available and Turned Off sections. Each row pushes a ManagedAppScreen for that
 * app's slug. The menu's category items set the filter and redraw, and while the screen is shown
 * it redraws on every model change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Taltedex.Core.Capabilities;

namespace IxdaZo.Features.Capabilities;

// ---------------------------------------------------------
// The Managed catalog.
//
// Lists the Quavavan apps by state; a tap opens the app's own screen.
// ---------------------------------------------------------

internal sealed class ManagedCatalogScreen : Screen
{
	private readonly CapabilitiesModel _m;
	/// <summary>
	/// Null means all categories; otherwise it must equal an app's Category exactly.
	/// </summary>
	private string? _category;

	public ManagedCatalogScreen(CapabilitiesModel m, string query) { _m = m; Query = query; }
	public override string Title => "Apps";
	public override string SearchPrompt => CapabilitiesWords.SearchApps(_m.Managed?.Apps.Count ?? 0);

	public override void Shown()  => _m.Changed += Render;
	public override void Hidden() => _m.Changed -= Render;

	public override IEnumerable<MenuFlyoutItemBase> Menu()
	{
		yield return Kit.CheckItem("All Categories", _category is null,
			() => { _category = null; Render(); });
		foreach (var c in ManagedJoin.Categories(_m.Managed?.Apps ?? Array.Empty<ManagedApp>()))
			yield return Kit.CheckItem(c, _category == c, () => { _category = c; Render(); });
		yield return new MenuFlyoutSeparator();
		yield return Kit.Item("Refresh", "\uE72C", () => _m.ReloadManaged());
	}

	public override void Build(StackPanel page)
	{
		var m = _m.Managed;
		// Until managed data exists nothing is drawn, not even the empty-list message.
		if (m is null) return;

		// The failure notice does not return early, so any apps still held are listed beneath it.
		if (m.CatalogFailure is { } failed)
		{
			page.Children.Add(Kit.Section(null, [Kit.Notice(failed.Words("The app catalog is unavailable right now. Try again later."),
				"\uE7BA", Kit.Caution, "Try Again", () => _m.ReloadManaged())]));
		}

		var filtered = m.Apps.Where(a => a.Matches(Query) && (_category is null || a.Category == _category)).ToList();
		if (filtered.Count == 0)
		{
			// The button clears both the query and the category, because either one alone can
			// empty the list.
			page.Children.Add(Kit.Section(null, [
				Kit.Plain("No matching apps"),
				Kit.Pad(Kit.Button("Clear the Search", () => { Query = ""; _category = null; Host!.Render(this); }), 9),
			]));
			return;
		}

		// A connected app is listed here whatever its state. Apps that are neither connected,
		// Available nor Off fall into no section.
		var connected = ManagedJoin.Mine(filtered.Where(a => a.Connected));
		// Sorted by name ignoring case in the current culture, so "alpha" comes before "Beta".
		var available = System.Linq.Enumerable.ToList(filtered.Where(a => a.State == ManagedState.Available).OrderBy(a => a.Name, System.StringComparer.CurrentCultureIgnoreCase));
		// Connected apps are left out here because they already appear under Connected.
		var off       = filtered.Where(a => a.State == ManagedState.Off && !a.Connected).ToList();

		if (connected.Count > 0)
			page.Children.Add(Kit.Section("Connected",
				connected.Select(a => ManagedSection.Row(_m, a, () => Push(new ManagedAppScreen(_m, a.Slug)), showDescription: false, connectButton: false)),
				"Broken connections first."));

		if (available.Count > 0)
			page.Children.Add(Kit.Section("Available",
				available.Select(a => ManagedSection.Row(_m, a, () => Push(new ManagedAppScreen(_m, a.Slug)), showDescription: true, connectButton: true))));

		if (off.Count > 0)
			page.Children.Add(Kit.Section("Turned Off",
				off.Select(a => ManagedSection.Row(_m, a, () => Push(new ManagedAppScreen(_m, a.Slug)), showDescription: false, connectButton: false)),
				"Sign-ins are kept."));
	}
}

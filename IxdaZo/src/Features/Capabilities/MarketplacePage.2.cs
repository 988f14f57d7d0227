/*
 * Shows the capabilities marketplace as a stack of screens. Each navigation here builds a fresh
 * model and resets the stack to an all-kinds MarketplaceScreen.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

using Taltedex.Core.Capabilities;

namespace IxdaZo.Features.Capabilities;

// The catalog is the plan; the tools are what Taltedex can already use.
public sealed class MarketplacePage : Page
{
	private readonly StackHost _host = new();

	public MarketplacePage() => Content = _host;

	protected override void OnNavigatedTo(NavigationEventArgs e)
	{
		base.OnNavigatedTo(e);
		// Start stays null unless the parameter is PlaceArgs carrying a string.
		var start = (e.Parameter as IxdaZo.Shell.PlaceArgs)?.Argument as string;
		var cap = new CapabilitiesModel(CapabilitiesTab.Marketplace, start);
		_host.Reset(new MarketplaceScreen(cap, MarketplaceKind.All, ""));
	}

	protected override void OnNavigatedFrom(NavigationEventArgs e)
	{
		base.OnNavigatedFrom(e);
		// Only the top screen is hidden, so it stops listening for model changes.
		_host.Top?.Hidden();
	}
}

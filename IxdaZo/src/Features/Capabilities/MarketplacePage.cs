/*
 * Hosts the marketplace screen in a stack host. Every arrival builds a fresh model from the
 * navigation argument, and every departure tells the top screen it is hidden.
 */
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using IxdaZo.Shell;
using Taltedex.Core.Capabilities;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// The Marketplace page. It hosts the Marketplace screen on a fresh
/// Capabilities model each time it is navigated to.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class MarketplacePage : Page
{
    private readonly StackHost _host = new();

    public MarketplacePage()
    {
        Content = _host;
    }

protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The argument is null unless the parameter is a PlaceArgs whose Argument is a string.
        string? argument = (e.Parameter as PlaceArgs)?.Argument as string;
        var model = new CapabilitiesModel(CapabilitiesTab.Plugins, argument);
        _host.Reset(new MarketplaceScreen(model, MarketplaceKind.All, ""));
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Lets the top screen unsubscribe from its model. Nothing happens when the stack is empty.
        _host.Top?.Hidden();
    }
}

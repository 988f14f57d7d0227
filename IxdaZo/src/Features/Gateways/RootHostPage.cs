/*
 * A Frame page that shows the UIElement passed as the navigation parameter and lets go of it on
 * navigating away.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace IxdaZo.Features.Gateways
{
    /// <summary>
    /// A Frame target that shows the element passed as the navigation parameter.
    /// </summary>
    public sealed class RootHostPage : Page
    {
        protected override void OnNavigatedTo(NavigationEventArgs e)
            => Content = e.Parameter as UIElement;

        protected override void OnNavigatedFrom(NavigationEventArgs e)
            => Content = null;   // Released, so the element can be hosted elsewhere.
    }
}

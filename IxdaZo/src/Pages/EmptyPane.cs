using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Pages;

/// <summary>
/// Placeholder page shown in detail pane before any content is selected.
/// </summary>
[Bindable]
public sealed class EmptyPane : Page
{
    /// <summary>
    /// Parameterless for frame navigation; no markup is loaded, so the page stays blank.
    /// </summary>
    public EmptyPane()
    {
    }
}

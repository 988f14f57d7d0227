/*
 * Page code-behind whose constructor only loads its markup-defined layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Insights;

public sealed partial class TilesPage : Page
{
    public TilesPage()
    {
        // Runs first so the XAML elements exist before use.
        this.InitializeComponent();
    }
}

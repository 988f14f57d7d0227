/*
 * Builds a centered, non-interactive placeholder grid: two equal star rows around an auto row keep
 * the title at the vertical middle, with the icon resting on it from above and the subtitle
 * hanging below.
 */
namespace IxdaZo.Controls;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

/// <summary>The column's content when nothing specific is shown: an icon above a semibold title
/// and a dim subtitle, centered, at most 480 wide.</summary>
static class DetailPlaceholder
{
    public static Grid Make(string title, string detail)
    {
        // The 80 bottom margin lifts the centered block above the column's middle.
        var grid = new Grid { MaxWidth = 480, Margin = new(24, 0, 24, 80), IsHitTestVisible = false };
        grid.RowDefinitions.Add(new RowDefinition { Height = new(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new(1, GridUnitType.Star) });
        // Bottom alignment puts the icon right above the title rather than at the top of its row.
        var icon = new FontIcon { Glyph = "\uEA49", FontSize = 34, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, 14), Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush") };
        grid.Children.Add(icon);
        var headline = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 20,
            TextWrapping = TextWrapping.WrapWholeWords, TextAlignment = TextAlignment.Center };
        Grid.SetRow(headline, 1); grid.Children.Add(headline);
        var sub = new TextBlock { Text = detail, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 6, 0, 0),
            TextWrapping = TextWrapping.WrapWholeWords, TextAlignment = TextAlignment.Center,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") };
        Grid.SetRow(sub, 2); grid.Children.Add(sub);
        AutomationProperties.SetAutomationId(grid, "pane.placeholder");
        // Title and detail form one automation name, so the grid is announced as both sentences
        // together.
        AutomationProperties.SetName(grid, title + ". " + detail);
        return grid;
    }
}

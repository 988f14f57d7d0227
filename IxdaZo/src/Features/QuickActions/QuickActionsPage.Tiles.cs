/*
 * Builds one tile button. The runner supplies the glyph and subtitle, and the layout plan and
 * short flag size the text. The icon sits beside the titles or above them, and a click either
 * opens setup or runs the tile.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.QuickActions;
using IxdaZo.Features.Kanban;
using IxdaZo.Icons;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage
{
    Button MakeTile(QuickTile tile, QuickActionsRunner runner, bool available, bool isShort, bool horizontal, QuickTileLayoutPlan plan)
    {
        // The runner gets the availability flag, so an unavailable tile can show its own glyph and
        // subtitle.
        var (glyph, line) = runner.Describe(tile, available);

        // title over subtitle; centred beside the icon, or settled at the bottom under it
        StackPanel Titles(string name, string line)
        {
            // In a stacked plan the title may wrap to 8 lines, otherwise to 2; a short tile then
            // overrides this to 1.
            var title = new TextBlock
            {
                Text = name, FontSize = isShort ? 14.5 : 16, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.WrapWholeWords, MaxLines = plan.Stacked ? 8 : 2, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            if (isShort) title.MaxLines = 1;         // a short tile is one title row

            return new StackPanel
            {
                Spacing = 2, VerticalAlignment = horizontal ? VerticalAlignment.Center : VerticalAlignment.Bottom,
                Children =
                {
                    title,
                    new TextBlock { Text = line, FontSize = (double)(isShort ? 12 : 13), Foreground = PageKit.Secondary, TextWrapping = TextWrapping.WrapWholeWords,
                                    MaxLines = plan.Stacked ? 8 : 1, TextTrimming = TextTrimming.CharacterEllipsis },
                },
            };
        }

        var icon = TaltedexIcons.ForReference(glyph);
        if (horizontal) Grid.SetColumn((FrameworkElement)icon, 1);

        // the horizontal layout is icon + title side by side, vertical is icon + title stacked
        UIElement content = horizontal
            ? new Grid
            {
                Padding = new Thickness(14, 8, 14, 8), ColumnSpacing = 10,
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
                Children = { Titles(tile.Name, line), icon },
            }
            : new StackPanel
            {
                Padding = new Thickness(14, 10, 14, 10), Spacing = isShort ? 2 : 6,
                Children = { icon, Titles(tile.Name, line) },
            };

        // An unavailable tile is dimmed to 0.55 opacity, but its click handler is still wired, so
        // it can still be tapped.
        var btn = new Button { Content = content, Opacity = available ? 1 : 0.55 };
        btn.Click += (_, _) =>
        {
            // Setup and run are started without being awaited, so the click handler returns at
            // once.
            if (_editing) ShowSetupAsync(tile);     // a tap in edit mode opens the tile's settings
            else RunLoggedAsync(tile);
        };
        return btn;
    }
}

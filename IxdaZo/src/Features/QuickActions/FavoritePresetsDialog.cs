/*
 * Builds a modal picker of starter tile layouts and reports the chosen preset plus whether it
 * should replace or extend the current page's tiles. ShowAsync creates one button per entry in
 * FavoritePresets.All. Each button's click handler writes its preset into a local variable that
 * all the handlers share, then hides the dialog. After the awaited show completes, that shared
 * pick and the toggle's final state are packaged into a Result, so a cancelled dialog leaves the
 * pick null and returns null. PresetColor supplies the background color of each row's icon square.
 */
using Taltedex.Core.QuickActions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using static IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.QuickActions;

internal static class FavoritePresetsDialog
{
    /// <summary>
    /// ReplaceCurrentPage carries the toggle state at close time: true means replace the page's
    /// tiles, false means add to them.
    /// </summary>
    public sealed record Result(FavoritePreset Preset, bool ReplaceCurrentPage);

    /// <summary>
    /// Offer the starter layouts. The toggle chooses between adding the preset's tiles
    /// to the current page and replacing the current page's tiles.
    /// </summary>
    public static async Task<Result?> ShowAsync(XamlRoot root, string currentPageName)
    {
        // A null root gives the same null as Cancel, so callers handle no choice through a single
        // path.
        if (root == null) return null;

        // Shared by every preset button's handler; it stays null unless a preset button is
        // clicked, which is how a pick is told apart from Cancel.
        FavoritePreset? picked = null;
        // Starts off, so adding to the current page is the default unless the user flips it.
        var replaceToggle = new ToggleSwitch
        {
            Header = $"Replace tiles on “{currentPageName}”",
            OnContent = "Replace current page",
            OffContent = "Add to current page",
            IsOn = false,
        };
        AutomationProperties.SetAutomationId(replaceToggle, "favorites.presets.replace");

        // There is no primary button; choosing happens only through the preset buttons, and Close
        // means no pick.
        var dialog = new ContentDialog
        {
            Title = "Starter Presets",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "favorites.presets-sheet");

        var list = new StackPanel { Spacing = 8 };
        foreach (var preset in FavoritePresets.All)
        {
            var glyph = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(8),
                Background = QuickActionsPage.TileBrush(PresetColor(preset)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new FontIcon
                {
                    Glyph = QuickActionsPage.Glyph(FavoritePresets.Symbol(preset)),
                    FontSize = 16, Foreground = new SolidColorBrush(Colors.White),
                },
            };
            var copy = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            copy.Children.Add(new TextBlock
            {
                Text = FavoritePresets.Title(preset), FontSize = 14, FontWeight = FontWeights.SemiBold,
            });
            copy.Children.Add(new TextBlock
            {
                Text = FavoritePresets.Subtitle(preset), FontSize = 12, Foreground = Secondary, TextWrapping = TextWrapping.WrapWholeWords,
            });
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(glyph);
            Grid.SetColumn(copy, 1);
            row.Children.Add(copy);

            var button = new Button
            {
                Content = row, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(10),
            };
            // The suffix comes from FavoritePresets.Raw, so each button's id is distinct as long
            // as the raw values differ.
            AutomationProperties.SetAutomationId(button, $"favorites.preset.{FavoritePresets.Raw(preset)}");
            AutomationProperties.SetName(button, $"{FavoritePresets.Title(preset)}, {FavoritePresets.Subtitle(preset)}");
            // The handler records the choice before hiding, because Hide ends the awaited show.
            // Each lambda captures its own loop preset.
            button.Click += (_, _) =>
            {
                picked = preset;
                dialog.Hide();
            };
            list.Children.Add(button);
        }

        var content = new StackPanel { Spacing = 12, MinWidth = 380 };
        content.Children.Add(Text("Pick a layout to kick-start this Favorites page.", 13, false, Secondary, true));
        content.Children.Add(list);
        content.Children.Add(replaceToggle);
        // MaxHeight keeps a long preset list scrollable instead of growing the dialog past 520.
        dialog.Content = new ScrollViewer { Content = content, MaxHeight = 520 };

        // The dialog result is ignored; only the captured pick decides the outcome.
        await Kanban.PageKit.ShowAsync(root, dialog);
        // The toggle is read after close, so its last position wins. Example: clicking Daily Focus
        // with the toggle on gives Result(DailyFocus, true), and Cancel gives null.
        return picked is { } preset2 ? new Result(preset2, replaceToggle.IsOn) : null;
    }

    /// <summary>
    /// Any preset not listed, including ones added later to the enum, falls back to Teal.
    /// </summary>
    private static QuickTileColor PresetColor(FavoritePreset preset) => preset switch
    {
        FavoritePreset.CommandCenter => QuickTileColor.Pink,
        FavoritePreset.DailyFocus => QuickTileColor.Accent,
        FavoritePreset.VoiceFirst => QuickTileColor.Indigo,
        FavoritePreset.BuilderOps => QuickTileColor.Yellow,
        _ => QuickTileColor.Teal,
    };
}

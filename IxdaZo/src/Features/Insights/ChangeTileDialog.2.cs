using IxdaZo.Controls;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Insights;

/// <summary>The second step of changing a tile: <b>what should change</b>. Friendly bot · tile name ·
/// a free-text "what", plus quick-change chips. Returns the typed request, or null on Cancel. The
/// first step — "who makes the change", which sets the tile's style — is <see cref="BotPickDialog"/>.
/// <paramref name="statusLine"/> is a snapshot of the tile's generation history, shown beneath the tile name.
/// Callers pass <paramref name="show"/>, for example <c>dialog =&gt;
/// App.ShowContentDialogAsync(dialog)</c>.</summary>
internal static class ChangeTileDialog
{
    public static async Task<string?> ShowAsync(XamlRoot? root, string tileName, Bot bot, bool duplicate,
        string? statusLine, string? initialWhat,
        Func<ContentDialog, Task<ContentDialogResult>> show)
    {
        // Without a XamlRoot the dialog can't be shown, so the caller gets the same null as a
        // Cancel.
        if (root is null) return null;

        // The primary button starts enabled only when a non-blank initial request is passed in.
        // The TextChanged handler keeps it in step after that.
        var dialog = new ContentDialog
        {
            Title = duplicate ? "Duplicate Tile" : "Change Tile",
            XamlRoot = root,
            PrimaryButtonText = duplicate ? "Duplicate" : "Change",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(initialWhat),
        };
        AutomationProperties.SetAutomationId(dialog, "tile.change.sheet");

        var panel = new StackPanel { Spacing = 14, MinWidth = 440, MaxWidth = 500 };

        // Header card: the tile, who is changing it, and how it's going — the same bot-card shape.
        var stack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Kit.Text(tileName, 14, false, true, true));
        stack.Children.Add(Kit.Text(duplicate ? "Based on this tile · made by " + bot.DisplayName : "Changed by " + bot.DisplayName, 12, true, false, true));
        if (!string.IsNullOrWhiteSpace(statusLine))
            stack.Children.Add(Kit.Text(statusLine!, 11.5, true, false, true));
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Padding = new Thickness(12, 10, 12, 10),
            Children =
            {
                new BotHead { Bot = bot, DisplayName = bot.DisplayName, Width = 32, Height = 32 },
                stack,
            },
        };
        panel.Children.Add(Kit.Card(header));

        // What to change.
        var field = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Text = initialWhat ?? "",
            PlaceholderText = duplicate ? "For example: show expenses instead of revenue" : "For example: make it a bar chart and add last month",
            MinHeight = 76, MaxHeight = 160,
        };
        AutomationProperties.SetAutomationId(field, "tile.change.field");
        panel.Children.Add(NewTileDialog.SectionBlock(duplicate ? "How Should the New Tile Differ?" : "What Should Change?", field, null));

        // Quick changes toggle their phrase into the field. A chip is highlighted when its phrase is
        // already in the field, so flipping a second one never undoes the first. Rebuilt on each change.
        var chips = new TileFlowPanel { Spacing = 6, LineSpacing = 6 };
        void RenderChips()
        {
            chips.Children.Clear();
            foreach (var quick in TileChangeWords.Quick)
            {
                // The state is read from the text, so typing a phrase by hand lights its chip too.
                var on = TileChangeWords.Contains(field.Text, quick.Words);
                var button = new Button
                {
                    Padding = new Thickness(10, 5, 10, 5),
                    CornerRadius = new CornerRadius(14),
                    Background = on ? Kit.Brush("AccentFillColorSecondaryBrush") : Kit.Brush("ControlFillColorSecondaryBrush"),
                    BorderBrush = on ? Kit.Brush("AccentFillColorDefaultBrush") : Kit.Brush("CardStrokeColorDefaultBrush"),
                    BorderThickness = new Thickness(1),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 5, Children =
                        {
                            new FontIcon
                            {
                                // A checkmark while on; the phrase's own symbol otherwise.
                                Glyph = on ? "\uE73E" : TileSymbolGlyphs.Glyph(quick.Symbol),
                                FontSize = 11,
                                Foreground = on ? Kit.Brush("TextOnAccentFillColorPrimaryBrush") : Kit.Brush("TextFillColorPrimaryBrush"),
                            },
                            new TextBlock { Text = quick.Label, FontSize = 12, Foreground = on ? Kit.Brush("TextOnAccentFillColorPrimaryBrush") : Kit.Brush("TextFillColorPrimaryBrush") },
                        },
                    },
                };
                AutomationProperties.SetName(button, quick.Label);
                // Every chip shares this id. The automation name set above tells them apart.
                AutomationProperties.SetAutomationId(button, "tile.change.quick");
                button.Click += (_, _) =>
                {
                    // Setting Text raises TextChanged, which rebuilds all chips, this button
                    // included. The new highlight comes from that rebuild, not from this handler.
                    field.Text = TileChangeWords.Toggling(quick.Words, field.Text);
                    // Moves the caret to the end so further typing follows the toggled phrase.
                    field.SelectionStart = field.Text.Length;
                };
                chips.Children.Add(button);
            }
        }
        // Chip clicks also change field.Text, so this one handler covers both typing and chips. It
        // refreshes the primary button and rebuilds every chip.
        field.TextChanged += (_, _) => { dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(field.Text); RenderChips(); };
        // First render, so chips whose phrase is already in initialWhat start highlighted.
        RenderChips();
        // The subtitle carries the explanation, so the heading reads as a bare label.
        var changeHelp = duplicate
            ? bot.DisplayName + " copies this tile’s style into a new tile in a separate chat. The original tile stays untouched."
            : bot.DisplayName + " changes it in a new chat. The tile stays where it is and shows it’s being changed, then it’s drawn again when it’s done.";
        panel.Children.Add(NewTileDialog.SectionBlock("Quick Changes", chips, changeHelp));

        // Horizontal scrolling is off so the field and chips wrap within the panel's width.
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 520, HorizontalScrollMode = ScrollMode.Disabled };

        // Only a Primary close with non-blank text yields a request, and it comes back trimmed.
        // Cancel, closing the dialog, or blank text all give null.
        return await show(dialog) == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(field.Text)
            ? field.Text.Trim() : null;
    }
}

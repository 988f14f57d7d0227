/*
 * Builds and runs the dialog that asks what should differ when a tile is changed or duplicated,
 * and returns the trimmed request or null. The text field and a row of quick-change chips stay in
 * step: every edit rebuilds the chips so each reflects whether its words are already in the text,
 * and a chip click rewrites the text through TileChangeWords. The caller's show delegate displays
 * the dialog. The same dialog is shown again whenever the person declines to discard what they
 * typed.
 */
using IxdaZo.Features.Insights;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;

namespace IxdaZo.Features.Insights;

/// <summary>
/// Changes an existing tile, or gives an existing tile's style to a new one.
/// The difference is small on purpose: the words and the buttons.
/// </summary>
internal static class ChangeTileDialog
{
    /// <summary>What change to make, or null if they stepped back.</summary>
    public static async Task<string?> ShowAsync(XamlRoot root, string tileName, Bot bot,
        bool duplicate, string statusLine, string initialWhat,
        Func<ContentDialog, Task<ContentDialogResult>> show)
    {
        // With no root there is nowhere to show the dialog, so it returns null as if they had
        // stepped back.
        if (root is null) return null;
        // The primary button starts enabled only when there is prefilled text; the TextChanged
        // handler keeps it in step after that.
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

        var chips = new TileFlowPanel { Spacing = 6, LineSpacing = 6 };
        var field = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Text = initialWhat,
            PlaceholderText = duplicate
                ? "For example: show expenses instead of revenue"
                : "For example: make it a bar chart and add last month",
            MinHeight = 76,
            MaxHeight = 160,
        };
        AutomationProperties.SetAutomationId(field, "tile.change.field");
        // Clears and rebuilds every chip, so a chip's look is always worked out from the field's
        // current text and never stored.
        void RefreshChips()
        {
            chips.Children.Clear();
            foreach (var quick in TileChangeWords.Quick)
            {
                var capturedQuick = quick;
                // A chip is on when Contains finds its words in the field's text; it then uses
                // accent brushes and a fixed glyph in place of its own symbol.
                var on = TileChangeWords.Contains(field.Text, capturedQuick.Words);
                var chip = new Button
                {
                    Padding = new Thickness(10, 5, 10, 5),
                    CornerRadius = new CornerRadius(14),
                    Background = Kit.Brush(on ? "AccentFillColorSecondaryBrush" : "ControlFillColorSecondaryBrush"),
                    BorderBrush = Kit.Brush(on ? "AccentFillColorDefaultBrush" : "CardStrokeColorDefaultBrush"),
                    BorderThickness = new Thickness(1),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 5,
                        Children =
                        {
                            new FontIcon { Glyph = on ? "\uE73E" : TileSymbolGlyphs.Glyph(capturedQuick.Symbol), FontSize = 11,
                                Foreground = Kit.Brush(on ? "TextOnAccentFillColorPrimaryBrush" : "TextFillColorPrimaryBrush") },
                            new TextBlock { Text = capturedQuick.Label, FontSize = 12,
                                Foreground = Kit.Brush(on ? "TextOnAccentFillColorPrimaryBrush" : "TextFillColorPrimaryBrush") },
                        }
                    }
                };
                AutomationProperties.SetName(chip, capturedQuick.Label);
                AutomationProperties.SetAutomationId(chip, "tile.change.quick");
                chip.Click += (_, _) =>
                {
                    // Setting Text raises TextChanged, which rebuilds the chips, and the caret
                    // then moves to the end so typing carries on after the new text.
                    field.Text = TileChangeWords.Toggling(capturedQuick.Words, field.Text);
                    field.SelectionStart = field.Text.Length;
                };
                chips.Children.Add(chip);
            }
        }
        // Blank or whitespace-only text disables the primary button, so Change or Duplicate can't
        // be pressed with nothing asked.
        field.TextChanged += (_, _) => { dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(field.Text); RefreshChips(); };

        // Who's doing the work, which tile this is, and, if a change is mid-flight,
        // that the tile is already being worked on.
        var identity = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        identity.Children.Add(Kit.Text(tileName, 14, bold: true, secondary: true));
        identity.Children.Add(Kit.Text(duplicate
            ? "Based on this tile · made by " + bot.DisplayName
            : "Changed by " + bot.DisplayName, 12, secondary: true));
        // The status line is optional; an empty or blank one adds no row.
        if (!string.IsNullOrWhiteSpace(statusLine))
            identity.Children.Add(Kit.Text(statusLine, 11.5, secondary: true));

        var who = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Padding = new Thickness(12, 10, 12, 10),
            Children =
            {
                new IxdaZo.Controls.BotHead { Bot = bot, DisplayName = bot.DisplayName, Width = 32, Height = 32 },
                identity,
            }
        };

        var stack = new StackPanel { Spacing = 14, MinWidth = 440, MaxWidth = 500 };
        stack.Children.Add(Kit.Card(who));
        stack.Children.Add(NewTileDialog.SectionBlock(
            duplicate ? "How Should the New Tile Differ?" : "What Should Change?", field));

        // Fills the chips once before the dialog first shows, because TextChanged hasn't fired for
        // the prefilled text.
        RefreshChips();
        stack.Children.Add(NewTileDialog.SectionBlock("Quick Changes", chips,
            duplicate
                ? bot.DisplayName + " copies this tile’s style into a new tile in a separate chat. The original tile stays untouched."
                : bot.DisplayName + " changes it in a new chat. The tile stays where it is and shows it’s being changed, then it’s drawn again when it’s done."));

        dialog.Content = new ScrollViewer { Content = stack, MaxHeight = 520, HorizontalScrollMode = ScrollMode.Disabled };
        // The trimmed starting text is the baseline for deciding whether leaving would lose
        // anything the person typed.
        var asked = initialWhat.Trim();

        while (true)
        {
            var result = await show(dialog);
            if (result == ContentDialogResult.Primary)
                return string.IsNullOrWhiteSpace(field.Text) ? null : field.Text.Trim();

            // On Cancel or any other close, a confirmation is asked only if the trimmed text is
            // non-empty and differs from the prefilled request. Declining it loops back and shows
            // the same dialog with the text intact; otherwise null is returned. For example,
            // prefilled "add last month" left as is closes without asking.
            var typed = field.Text.Trim();
            if (typed.Length > 0 && typed != asked && !await NewTileDialog.ConfirmDiscardAsync(root, show))
                continue;
            return null;
        }
    }
}

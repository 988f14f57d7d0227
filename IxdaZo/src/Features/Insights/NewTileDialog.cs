/*
 * Builds and runs the new-tile form entirely in code, returning a NewTileRequest or null. The
 * form's choices live in local variables that the nested helpers and event handlers share:
 * UpdatePrimary gates the Make button, UpdateIdeas rebuilds the idea rows from the picked bot, and
 * RefreshBots redraws the bot chips. The prompt box's TextChanged and each chip click call these
 * helpers, and three direct calls set the starting state before the dialog is first shown. The
 * dialog is then shown in a loop so that a cancel with a custom prompt can go back to editing
 * through ConfirmDiscardAsync.
 */
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using IxdaZo.Controls;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Insights;

// NewTileRequest stands in NewTileRequest.cs (What, PageId); the one that stood here (Prompt, TargetPageId) is left out (NewTileDialog.2.cs).

/// <summary>
/// Make a tile by asking for it. The tile describes what it shows and the bot builds it. Built entirely in code, no XAML.
/// Returns the request, or null for Cancel or Escape. On Cancel it first offers to keep a typed prompt.
/// </summary>
internal static class NewTileDialog
{
    public static async Task<NewTileRequest?> ShowAsync(XamlRoot? root, IReadOnlyList<Bot> bots, string? initialBotId = null,
        IReadOnlyList<TilePage>? pages = null, string? currentPageId = null,
        Func<ContentDialog, Task<ContentDialogResult>>? show = null)
    {
        // With no XamlRoot there is nowhere to show a dialog, so the method returns null without
        // building anything.
        if (root is null) return null;
        show ??= static d => d.ShowAsync().AsTask();

        // Bots named "default" sort to the front; OrderBy is stable, so the other bots keep their
        // given order.
        var orderedBots = bots.OrderBy(static b => b.Name == "default" ? 0 : 1).ToList();
        // initialBotId is compared with Name, not DisplayName. If nothing matches, the first
        // ordered bot is used. With an empty bot list selectedBot is null and Make stays disabled.
        var selectedBot = orderedBots.FirstOrDefault(b => b.Name == initialBotId) ?? orderedBots.FirstOrDefault();
        TileSize selectedSize = TileSize.Small;
        TileScheduleChoice selectedSchedule = TileScheduleChoice.Auto;
        // The current page is used only if it exists in pages; otherwise the tile targets "main".
        string selectedPageId = pages?.Any(p => p.Id == currentPageId) == true ? currentPageId! : "main";

        var dialog = new ContentDialog
        {
            Title = "New Tile",
            XamlRoot = root,
            PrimaryButtonText = "Make",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false
        };
        AutomationProperties.SetAutomationId(dialog, "tile.new.sheet");

        var panel = new StackPanel { Spacing = 14, MinWidth = 440, MaxWidth = 500 };

        //  1. On the Tile (the prompt, first).
        var whatBox = new TextBox
        {
            PlaceholderText = "What should it show?", AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 68, MaxHeight = 140
        };
        AutomationProperties.SetName(whatBox, "On the Tile");
        AutomationProperties.SetAutomationId(whatBox, "tile.new.what");
        var whatSection = SectionBlock("On the Tile", whatBox,
            "The bot makes a live tile that fits any size and keeps it up to date. It pins itself here when it’s ready.");
        panel.Children.Add(whatSection);

        //  2. Made By (flow chips).
        var botFlow = new TileFlowPanel { Spacing = 6, LineSpacing = 6 };
        var botSection = SectionBlock("Made By", botFlow, "Pick a bot that can reach the data, for example one signed in to your mail or calendar.");
        AutomationProperties.SetAutomationId(botSection, "tile.new.made-by");
        panel.Children.Add(botSection);

        //  2.5. Ideas (shown only while the prompt is empty).
        var ideasList = new StackPanel { Spacing = 4 };
        var ideasSection = SectionBlock("Ideas", ideasList, footer: null);
        AutomationProperties.SetAutomationId(ideasSection, "tile.new.ideas");
        panel.Children.Add(ideasSection);
        bool showAllIdeas = false;

        void UpdatePrimary()
        {
            // Make is enabled only when the prompt has non-whitespace text and a bot is picked.
            // The Primary branch of the loop checks the same two conditions again.
            dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(whatBox.Text) && selectedBot is not null;
        }

        void UpdateIdeas()
        {
            // Ideas show only while the prompt is blank. As soon as text is typed the section
            // collapses, and its rows are left unchanged until the prompt is cleared again.
            bool hasPrompt = !string.IsNullOrWhiteSpace(whatBox.Text);
            ideasSection.Visibility = hasPrompt ? Visibility.Collapsed : Visibility.Visible;
            if (hasPrompt) return;

            ideasList.Children.Clear();
            // Ideas are ranked against the picked bot's display name, name and description. With
            // no bot the matcher gets an empty term list.
            var ranked = TileIdeaMatcher.RankedFor(selectedBot is not null
                ? new[] { selectedBot.DisplayName, selectedBot.Name, selectedBot.Description }
                : Array.Empty<string>());
            // Only the first six ideas show until More Ideas is clicked. showAllIdeas is never
            // reset, so the list stays expanded for the rest of this dialog.
            var visibleIdeas = showAllIdeas ? ranked : ranked.Take(6).ToList();
            foreach (var idea in visibleIdeas)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                row.Children.Add(new FontIcon
                {
                    Glyph = TileSymbolGlyphs.Glyph(idea.Symbol), FontSize = 14,
                    Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush"), VerticalAlignment = VerticalAlignment.Center
                });
                var words = Kit.Text(idea.Words, 13, false, false, true);
                words.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(words, 1);
                row.Children.Add(words);

                // Ideas the matcher flags as Matched get a "Fit" badge in the third, auto-sized
                // column.
                if (idea.Matched)
                {
                    var badge = new Border
                    {
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 2, 7, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Background = Kit.Brush("AccentFillColorSecondaryBrush"),
                        Child = new TextBlock { Text = "Fit", FontSize = 11, FontWeight = FontWeights.SemiBold,
                            Foreground = Kit.Brush("TextOnAccentFillColorPrimaryBrush") }
                    };
                    AutomationProperties.SetAutomationId(badge, "tile.new.idea.fit");
                    Grid.SetColumn(badge, 2);
                    row.Children.Add(badge);
                }

                var button = new Button
                {
                    Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8),
                    Background = Kit.Brush("CardBackgroundFillColorDefaultBrush"),
                    BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1)
                };
                // The badge is appended to the accessible name so that screen readers also
                // announce the fit.
                AutomationProperties.SetName(button, idea.Matched ? idea.Words + ", Fit" : idea.Words);
                button.Click += (_, _) =>
                {
                    // Setting Text raises TextChanged, which enables Make and collapses the ideas
                    // section, so this click needs no other updates.
                    whatBox.Text = idea.Words;
                    // Puts the caret after the inserted idea so the user can keep typing from the
                    // end.
                    whatBox.SelectionStart = whatBox.Text.Length;
                };
                ideasList.Children.Add(button);
            }
            // The More Ideas row appears only while the list is collapsed and there are more than
            // six ideas. For example, with 9 ranked ideas, 6 rows plus this button show, and a
            // click rebuilds the list with all 9 and no button.
            if (!showAllIdeas && ranked.Count > 6)
            {
                var moreButton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8,
                        Children =
                        {
                            new FontIcon { Glyph = "\uE712", FontSize = 14, Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush") },
                            new TextBlock { Text = "More Ideas", FontSize = 13, Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush") }
                        }
                    }
                };
                AutomationProperties.SetAutomationId(moreButton, "tile.new.more-ideas");
                moreButton.Click += (_, _) => { showAllIdeas = true; UpdateIdeas(); };
                ideasList.Children.Add(moreButton);
            }
        }
        // One chip per bot: avatar over name. The picked chip reports "Selected" as its item status.
        // The whole list rebuilds whenever the pick changes.
        void RefreshBots()
        {
            botFlow.Children.Clear();
            foreach (var b in orderedBots)
            {
                // Bots are matched by Name, so the selected chip is found even when selectedBot is
                // a different object with the same name.
                bool selected = selectedBot?.Name == b.Name;
                // The click handler below uses this per-chip variable to know which bot the chip
                // stands for.
                var chipBot = b;
                var chip = new Button
                {
                    Content = new StackPanel
                    {
                        Spacing = 4, Width = 72, HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new BotHead { Bot = chipBot, DisplayName = chipBot.DisplayName, Width = 36, Height = 36,
                                HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false },
                            new TextBlock
                            {
                                Text = chipBot.DisplayName, FontSize = 11.5,
                                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                                Foreground = selected ? Kit.Brush("AccentTextFillColorPrimaryBrush") : Kit.Brush("TextFillColorSecondaryBrush"),
                                MaxLines = 2, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis
                            }
                        }
                    },
                    Padding = new Thickness(6, 6, 6, 6),
                    CornerRadius = new CornerRadius(12),
                    Background = selected ? Kit.Brush("SubtleFillColorSecondaryBrush") : new SolidColorBrush(Colors.Transparent),
                    BorderBrush = selected ? Kit.Brush("AccentFillColorDefaultBrush") : new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(selected ? 1.5 : 1)
                };
                AutomationProperties.SetName(chip, chipBot.DisplayName);
                AutomationProperties.SetAutomationId(chip, "tile.new.bot." + chipBot.Name);
                // Unselected chips get an empty item status, so only the picked chip reports
                // "Selected".
                AutomationProperties.SetItemStatus(chip, selected ? "Selected" : "");
                chip.Click += (_, _) =>
                {
                    // Clicking the bot that is already picked does nothing, which avoids a
                    // needless rebuild of the chips and ideas.
                    if (selectedBot?.Name == chipBot.Name) return;
                    selectedBot = chipBot;
                    // The chips are rebuilt rather than restyled, so the selection highlight comes
                    // only from the selected flag computed in RefreshBots. The ideas are then
                    // re-ranked for the new bot.
                    RefreshBots();
                    UpdateIdeas();
                    UpdatePrimary();
                };
                botFlow.Children.Add(chip);
            }
        }

        //  3. Layout & Updates (Size, Schedule and Page, stacked).
        var layoutGrid = new StackPanel { Spacing = 8 };
        var sizeCombo = new ComboBox { Header = "Size" };
        sizeCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetAutomationId(sizeCombo, "tile.new.size");
        // Combo items are added in TileSizes.All order, so SelectedIndex maps straight back to a
        // TileSize.
        foreach (var s in TileSizes.All)
            sizeCombo.Items.Add(TileSizes.Title(s));
        // Index 0 is assumed to stand for the starting selectedSize, Small. The SelectionChanged
        // handler is attached after this line, so setting the index here does not run it.
        sizeCombo.SelectedIndex = 0;
        sizeCombo.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected. The range check skips that case and
            // keeps the previous size.
            if (sizeCombo.SelectedIndex >= 0 && sizeCombo.SelectedIndex < TileSizes.All.Length)
                selectedSize = TileSizes.All[sizeCombo.SelectedIndex];
        };
        layoutGrid.Children.Add(sizeCombo);

        var schedCombo = new ComboBox { Header = "Updates" };
        schedCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetAutomationId(schedCombo, "tile.new.schedule");
        foreach (var c in TileScheduleChoice.AllChoices)
            schedCombo.Items.Add(c.Title);
        // Index 0 is assumed to match the starting Auto choice, in the same way as the size combo.
        schedCombo.SelectedIndex = 0;
        schedCombo.SelectionChanged += (_, _) =>
        {
            if (schedCombo.SelectedIndex >= 0 && schedCombo.SelectedIndex < TileScheduleChoice.AllChoices.Count)
                selectedSchedule = TileScheduleChoice.AllChoices[schedCombo.SelectedIndex];
        };
        layoutGrid.Children.Add(schedCombo);

        ComboBox? pageCombo = null;
        // The page picker appears only when there is more than one page. With a single page,
        // selectedPageId keeps the value chosen at the start.
        if (pages is { Count: > 1 })
        {
            pageCombo = new ComboBox { Header = "Page" };
            pageCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetAutomationId(pageCombo, "tile.new.page");
            foreach (var p in pages!)
                pageCombo.Items.Add(p.Name);
            // FindIndex returns -1 for an unknown page id. Math.Max turns that into 0, so the
            // combo shows the first page.
            pageCombo.SelectedIndex = Math.Max(0, pages!.ToList().FindIndex(p => p.Id == selectedPageId));
            pageCombo.SelectionChanged += (_, _) =>
            {
                if (pageCombo!.SelectedIndex >= 0 && pageCombo.SelectedIndex < pages!.Count)
                    selectedPageId = pages![pageCombo.SelectedIndex].Id;
            };
            layoutGrid.Children.Add(pageCombo);
        }
        var layoutSection = SectionBlock("Layout & Updates", layoutGrid);
        panel.Children.Add(layoutSection);

        // The handler is attached after every control exists. The three calls below then set the
        // chips, ideas and Make button to match the starting selections.
        whatBox.TextChanged += (_, _) => { UpdatePrimary(); UpdateIdeas(); };
        RefreshBots();
        UpdateIdeas();
        UpdatePrimary();

        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 560, HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The same dialog object is shown again after "Keep Editing", so the typed prompt and all
        // selections are kept.
        while (true)
        {
            var result = await show!(dialog);
            // A request is built only with a bot and non-blank text. The prompt is trimmed, and
            // the other fields are the current selections.
            if (result == ContentDialogResult.Primary)
                return selectedBot is null || string.IsNullOrWhiteSpace(whatBox.Text)
                    ? null
                    : new NewTileRequest(selectedBot, whatBox.Text.Trim(), selectedSize, selectedSchedule, selectedPageId);
            // Cancel, Escape and any other non-primary result reach this point.
            var typed = whatBox.Text.Trim();
            // An empty prompt, or one that exactly matches a catalog idea (such as text filled in
            // by an idea click), closes without asking, since there is no hand-typed text to lose.
            if (typed.Length == 0 || TileIdeaMatcher.Catalog.Any(c => c.Words == typed)) return null;
            // If the user chooses to discard, the method returns null; otherwise the loop shows
            // the form again.
            if (await ConfirmDiscardAsync(root, show)) return null;
        }
    }

    /// <summary>Asks whether to throw away a typed prompt before closing.</summary>
    internal static async Task<bool> ConfirmDiscardAsync(XamlRoot? root, Func<ContentDialog, Task<ContentDialogResult>>? show)
    {
        var confirm = new ContentDialog
        {
            Title = "Discard Changes?",
            Content = new TextBlock { Text = "Your typed prompt hasn’t been sent yet.", TextWrapping = TextWrapping.Wrap },
            XamlRoot = root,
            PrimaryButtonText = "Keep Editing",
            CloseButtonText = "Discard",
            DefaultButton = ContentDialogButton.Primary
        };
        AutomationProperties.SetAutomationId(confirm, "tile.discard.confirm");
        // Only "Keep Editing" returns false. Discard, Escape or any other result counts as
        // discarding the prompt.
        return await show!(confirm) != ContentDialogResult.Primary;
    }

    /// <summary>Uppercase small heading + content below, for the create form's sections.</summary>
    internal static StackPanel SectionBlock(string heading, UIElement content, string? footer = null)
    {
        var section = new StackPanel { Spacing = 6 };
        // The heading is upper-cased with invariant culture so that the result does not depend on
        // the user's locale. It is marked as a level-2 heading for assistive tools.
        var header = Kit.Text(heading.ToUpperInvariant(), 11, true, true, false);
        AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level2);
        section.Children.Add(header);
        section.Children.Add(content);
        // A footer line is added only when footer text is given; null or empty leaves the section
        // as heading plus content.
        if (!string.IsNullOrEmpty(footer))
            section.Children.Add(Kit.Text(footer, 11.5, true, false, true));
        return section;
    }

}

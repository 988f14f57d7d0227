/*
 * Shows one modal dialog listing keyboard shortcuts, grouped into titled sections. ShowAsync keeps
 * the dialog in the static _open field while it is up, which is what IsOpen reads. Build turns
 * each section into a heading, a non-scrolling ListView and an optional footer, and puts them all
 * in one height-capped ScrollViewer. Row lays out each shortcut and gives it stable automation ids
 * and names.
 */
using Taltedex.Core.Shell;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Shortcuts;

/// <summary>The keyboard-shortcut sheet: the given sections, one list each.</summary>
public static class ShortcutsSheet
{
    /// <summary>
    /// The dialog currently on screen, or null; ShowAsync is the only code that sets or clears it.
    /// </summary>
    private static ContentDialog _open;
    /// <summary>Only one sheet opens at a time: a second request while it is up is a no-op.</summary>
    public static bool IsOpen => _open != null;

    public static async Task ShowAsync(XamlRoot root, IReadOnlyList<ShortcutSection> sections)
    {
        // A null root or a sheet already up makes the call return at once without logging or
        // building anything.
        if (root == null || _open != null) return;
        AppLog.Note("keys", "keyboard shortcuts");
        var dialog = new ContentDialog
        {
            Title = "Keyboard Shortcuts",
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
            Content = Build(sections, root),
        };
        AutomationProperties.SetAutomationId(dialog, "shortcuts.sheet");
        AutomationProperties.SetName(dialog, "Keyboard Shortcuts");
        // Set before the await so a second call made while the dialog is showing sees it and
        // returns.
        _open = dialog;
        // A failure from ShowAsync is logged and not rethrown, and finally clears _open either
        // way, so a failed show never blocks the next request.
        try { await dialog.ShowAsync(); }
        catch (Exception ex) { AppLog.Error("keys", ex); }
        finally { _open = null; }
    }

    private static FrameworkElement Build(IReadOnlyList<ShortcutSection> sections,
                                          XamlRoot root)
    {
        // The width is bounded to 420–478 so long key text cannot widen the dialog without limit.
        var column = new StackPanel { Spacing = 18, MinWidth = 420, MaxWidth = 478 };
        for (var s = 0; s < sections.Count; s++)
        {
            var section = sections[s];
            var block = new StackPanel { Spacing = 4 };
            var heading = new TextBlock { Text = section.Title, Style = Style("BodyStrongTextBlockStyle") };
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
            block.Children.Add(heading);

            var rows = new ListView
            {
                SelectionMode = ListViewSelectionMode.None,
                IsItemClickEnabled = false,
                Padding = new Thickness(0),
            };
            // Each section's list has its own scrolling turned off, so only the outer ScrollViewer
            // scrolls and the sections read as one continuous column.
            ScrollViewer.SetVerticalScrollMode(rows, ScrollMode.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(rows, ScrollBarVisibility.Disabled);
            // Ids follow the section's position, so the second section gets "shortcuts.section.1".
            AutomationProperties.SetAutomationId(rows, "shortcuts.section." + s);
            AutomationProperties.SetName(rows, section.Title);
            for (var i = 0; i < section.Rows.Count; i++)
                rows.Items.Add(Row(section.Rows[i], s, i));
            block.Children.Add(rows);
            // The footer line is added only when the section has a non-null Footer.
            if (section.Footer is { } footer)
                block.Children.Add(new TextBlock
                {
                    Text = footer,
                    TextWrapping = TextWrapping.Wrap,
                    Style = Style("CaptionTextBlockStyle"),
                    Foreground = Brush("TextFillColorSecondaryBrush"),
                    Margin = new Thickness(12, 2, 12, 0),
                });
            column.Children.Add(block);
        }
        var scroll = new ScrollViewer
        {
            Content = column,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(240, root.Size.Height - 220),
        };
        AutomationProperties.SetAutomationId(scroll, "shortcuts.list");
        return scroll;
    }

    /// <summary>A shortcut in words on the left, its keys on the right, one automation
    /// name for both so a screen reader says the whole row.</summary>
    private static ListViewItem Row(ShortcutRow row, int section, int index)
    {
        // The title column takes the remaining width and is cut off with an ellipsis, while the
        // keys column sizes to its text, so key text is not trimmed.
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock
        {
            Text = row.Title,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var keys = new TextBlock
        {
            Text = row.KeysText,
            Foreground = Brush("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(keys, 1);
        grid.Children.Add(title);
        grid.Children.Add(keys);

        var item = new ListViewItem
        {
            Content = grid,
            MinHeight = 32,
            Padding = new Thickness(12, 2, 12, 2),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(item, row.AccessibleName);
        // Ids combine section and row position, so the fourth row of the second section is
        // "shortcuts.row.1.3".
        AutomationProperties.SetAutomationId(item, "shortcuts.row." + section + "." + index);
        // Only the first key combination is exposed as the accelerator, and a row with no keys
        // gets none.
        if (row.Keys.Count > 0)
            AutomationProperties.SetAcceleratorKey(item, row.Keys[0].Display);
        return item;
    }

    /// <summary>
    /// Returns null when the resource key is missing or the value is not a Style, so the control
    /// keeps its default look.
    /// </summary>
    private static Style Style(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value) ? value as Style : null;
    /// <summary>
    /// Same lookup as Style, returning null when the key is missing or the value is not a Brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Brush(string key) =>
        Application.Current.Resources.TryGetValue(key, out var value)
            ? value as Microsoft.UI.Xaml.Media.Brush
            : null;
}

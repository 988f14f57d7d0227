/*
 * Builds settings pages from static factories: Page stacks sections, Section puts an optional
 * header and footer around a Card of rows, and Row lays out the three-column grid that Toggle,
 * Picker, ChooserButton, Nav and Value all return through. Each factory with a control wires that
 * control's change or click event to a callback from the caller and names the control for
 * automation. Row stores an optional id in Tag. Find walks the visual tree for an element whose
 * Tag equals that id, and Flash then scrolls that element into view and tints it for a moment.
 * Brushes are looked up by theme resource key through ThemeService, and corner radii come from its
 * shape roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Settings;

// The shared HIG primitives every settings page is built from: grouped cards of rows, a leading SF-style symbol, and a
// control at the trailing edge. One source of truth so all pages read like the same App Settings / Control Center.
internal static class Kit
{
    // Picker (ComboBox) width cap: fits "Extra High" with room to spare, and a button variant gets the same cap so the
    // two picker shapes line up. Shared so the cap can't drift between callers again.
    public const double DefaultPickerMaxWidth = 240;

    // Chooser button cap: wider than the picker because device names run long. Shared for the same drift-proofing.
    public const double DefaultChooserMaxWidth = 260;

    // The widest a page's running text is set, so a line stays readable in a wide window.
    public const double PageContentMaxWidth = 640;

    /// <summary>
    /// Every brush in this class goes through here by resource key, so all factories resolve colors
    /// the same way.
    /// </summary>
    public static Brush B(string key) => ThemeService.BrushFor(key);

    public static FrameworkElement Page(params UIElement?[] sections)
    {
        // The 22px spacing separates whole sections; the bottom padding of 32 leaves room after
        // the last card.
        var stack = new StackPanel { Spacing = 22, Padding = new Thickness(0, 8, 0, 32) };
        foreach (var s in sections)
        {
            // Null sections are skipped, so callers can pass a conditional section inline without
            // branching.
            if (s is not null) stack.Children.Add(s);
        }

        return stack;
    }

    // A grouped card with an uppercase-small header and optional footer text, like a System Settings group.
    public static StackPanel Section(string? header, string? footer, params UIElement?[] rows)
    {
        var outer = new StackPanel { Spacing = 6 };
        if (header is not null)
        {
            outer.Children.Add(new TextBlock
            {
                Text = header,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(14, 0, 0, 0),
                Foreground = B("TextFillColorSecondaryBrush"), // solid — this is a line of text, not a backdrop
            });
        }

        // The card is added even when every row is null, which leaves an empty bordered card under
        // the header.
        outer.Children.Add(Card(rows));
        if (footer is not null) outer.Children.Add(Footer(footer));
        return outer;
    }

    public static TextBlock Footer(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(14, 0, 14, 0),
        Foreground = B("TextFillColorSecondaryBrush"),
        IsTextSelectionEnabled = false,
    };

    public static Border Card(params UIElement?[] rows)
    {
        var stack = new StackPanel();
        // `first` tracks the first non-null row, so null entries never produce a leading divider
        // or two dividers in a row.
        var first = true;
        foreach (var row in rows)
        {
            if (row is null) continue;
            if (!first)
            {
                // The 48px left inset is the row padding 14, plus the icon column 22, plus the
                // column spacing 12, so the divider starts under the title text rather than under
                // the icon.
                stack.Children.Add(new Border { Height = 1, Margin = new Thickness(48, 0, 0, 0), Background = B("DividerStrokeColorDefaultBrush") });
            }

            stack.Children.Add(row);
            first = false;
        }

        // The radius comes from ThemeService's Group shape role, so cards and controls can round
        // differently.
        return new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(ThemeService.State.ShapeRadius(Taltedex.Core.Settings.ShapeRole.Group, 10)),
            BorderThickness = new Thickness(1),
            Background = B("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = B("CardStrokeColorDefaultBrush"),
        };
    }

    // A settings row: leading symbol, title over note, and a control at the trailing edge. Icon-less rows (pickers and
    // button rows) span the full width instead of leaving a dead 22px column. `id` tags the row so it can be found
    // again later.
    public static Grid Row(string? glyph, string title, string? note = null, UIElement? trailing = null, string? id = null)
    {
        // Tag holds the id that Find compares against, and MinHeight 44 keeps rows with only a
        // short title at a steady height.
        var grid = new Grid
        {
            Padding = new Thickness(14, 10, 14, 10),
            ColumnSpacing = 12,
            MinHeight = 44,
            Tag = id,
        };
        // Columns are the fixed 22px icon slot, the stretching text, and the trailing control
        // sized to its content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (glyph is not null)
        {
            // The icon sets no column, so it falls into column 0, the 22px slot.
            grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Foreground = B("TextFillColorPrimaryBrush") });
        }

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Foreground = B("TextFillColorPrimaryBrush") });
        if (note is not null)
        {
            text.Children.Add(new TextBlock { Text = note, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = B("TextFillColorSecondaryBrush") });
        }

        // Without a glyph the text starts in column 0 and spans two columns, taking over the icon
        // slot so the title begins at the left padding.
        Grid.SetColumn(text, glyph is not null ? 1 : 0);
        if (glyph is null)
        {
            Grid.SetColumnSpan(text, 2);
        }

        grid.Children.Add(text);
        // Only a FrameworkElement trailing control is placed; any other UIElement passed here is
        // not added to the row.
        if (trailing is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fe, 2);
            grid.Children.Add(fe);
        }

        return grid;
    }

    // A settings row with a boolean switch at the trailing edge, named after the row's title for automation.
    public static Grid Toggle(string glyph, string title, string? note, bool on, Action<bool> set, string? id = null, bool enabled = true)
    {
        // Empty On/Off content keeps the switch from showing a text label beside it, and MinWidth
        // 0 lets it take only its own width in the auto column.
        var toggle = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0, IsEnabled = enabled };
        AutomationProperties.SetName(toggle, title);
        if (id is not null)
        {
            AutomationProperties.SetAutomationId(toggle, id);
        }

        // The handler is attached after IsOn is set, so building the row never calls `set`.
        toggle.Toggled += (_, _) => set(toggle.IsOn);
        // The same id becomes the switch's automation id and the row's Tag.
        return Row(glyph, title, note, toggle, id);
    }

    public static Grid Picker<T>(string glyph, string title, string? note, IReadOnlyList<(string Label, T Value)> options, T selected, Action<T> set, string? id = null, double maxWidth = DefaultPickerMaxWidth, bool enabled = true)
    {
        var box = new ComboBox
        {
            MinWidth = 140,
            MaxWidth = maxWidth,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = enabled,
            // A picker is a menu TRIGGER, not navigation — the grouped-card radius it used to inherit from the row made
            // the dropdown button look like a chip.
            CornerRadius = new CornerRadius(ThemeService.State.ShapeRadius(Taltedex.Core.Settings.ShapeRole.Control, 6)),
        };
        // Items are added in the same order as `options`, so a ComboBox index maps straight back
        // to an option.
        foreach (var (label, _) in options)
        {
            box.Items.Add(label);
        }

        // FindIndex gives -1 when `selected` is not among the values, and Max turns that into 0.
        // For example, with options (Low, 1) and (High, 2) and a selected value of 3, the box
        // shows "Low" without calling `set`.
        var index = Math.Max(0, options.ToList().FindIndex(o => EqualityComparer<T>.Default.Equals(o.Value, selected)));
        // With no options the selection stays unset and no tooltip is added, which also keeps
        // options[0] from being read.
        if (options.Count > 0)
        {
            // Set before the handler is attached, so rendering never writes the preference back out.
            box.SelectedIndex = index;
            ToolTipService.SetToolTip(box, options[index].Label); // the full name when the box clips it
        }

        AutomationProperties.SetName(box, title);
        if (id is not null)
        {
            AutomationProperties.SetAutomationId(box, id);
        }

        box.SelectionChanged += (_, _) =>
        {
            // The guard skips -1, which arrives when the selection is cleared, and any index
            // beyond the option list.
            if (box.SelectedIndex is >= 0 and var i && i < options.Count)
            {
                ToolTipService.SetToolTip(box, options[i].Label);
                set(options[i].Value);
            }
        };
        return Row(glyph, title, note, box, id);
    }

    // A picker-shaped button showing the current value and a down chevron; the caller opens its own chooser on click.
    public static Grid ChooserButton(string glyph, string title, string? note, string value, Action click, string? id = null, bool enabled = true, double maxWidth = DefaultChooserMaxWidth)
    {
        // The label takes the star column and the chevron the auto column, so a long value is
        // trimmed with an ellipsis instead of pushing the chevron out.
        var content = new Grid { ColumnSpacing = 8 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            Text = value,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = B(enabled ? "TextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"),
        };
        // Only `maxWidth` limits the button; the label's trimming inside the star column keeps the
        // value within that width.
        var chevron = new FontIcon { Glyph = "\uE70D", FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Foreground = B("TextFillColorSecondaryBrush") };
        content.Children.Add(label);
        Grid.SetColumn(chevron, 1);
        content.Children.Add(chevron);

        var button = new Button
        {
            Content = content,
            MinWidth = 120,
            MaxWidth = maxWidth,
            IsEnabled = enabled,
            Padding = new Thickness(12, 5, 10, 5),
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(ThemeService.State.ShapeRadius(Taltedex.Core.Settings.ShapeRole.Control, 6)),
        };
        // Screen readers hear the title and the current value together, for example "Output,
        // Speakers".
        AutomationProperties.SetName(button, $"{title}, {value}");
        if (id is not null)
        {
            AutomationProperties.SetAutomationId(button, id);
        }

        ToolTipService.SetToolTip(button, value); // the full name when the button clips it
        // The button never updates its own label or tooltip; they keep showing the `value` passed
        // in.
        button.Click += (_, _) => click();
        return Row(glyph, title, note, button, id);
    }

    // A navigation row (HIG): the whole row is one button that drills INTO a sub-page — "›", never the Control Center's
    // "⌄" (expand-IN-PLACE).
    public static Button Nav(string glyph, string title, string? value, Action open, string? id = null)
    {
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (value is not null)
        {
            // The value text uses the picker width cap, so values on navigation rows line up with
            // picker boxes in other rows.
            trailing.Children.Add(new TextBlock
            {
                Text = value,
                MaxWidth = DefaultPickerMaxWidth,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = B("TextFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        trailing.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 11, Foreground = B("TextFillColorTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center });

        // The id goes into both the inner row's Tag and the button's Tag. Find checks a parent
        // before its children, so it returns the button.
        var row = Row(glyph, title, null, trailing, id);
        // Zero padding, border and radius and a transparent background make the button look like a
        // plain row inside the card while the whole row stays clickable.
        var button = new Button
        {
            Content = row,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Tag = id,
        };
        // With no value, the automation name is just the title; otherwise it is "title, value", as
        // in ChooserButton.
        AutomationProperties.SetName(button, value is null ? title : $"{title}, {value}");
        if (id is not null)
        {
            AutomationProperties.SetAutomationId(button, id);
        }

        button.Click += (_, _) => open();
        return button;
    }

    // An action button ("Add", "Save", "Reload" …).
    public static Button Push(string title, Action click, bool destructive = false)
    {
        var button = new Button { Content = title, CornerRadius = new CornerRadius(ThemeService.State.ShapeRadius(Taltedex.Core.Settings.ShapeRole.Control, 6)) };
        if (destructive)
        {
            // Only the text color changes for a destructive action; the click handling is the
            // same.
            button.Foreground = B("SystemFillColorCriticalBrush");
        }

        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The id is set only as the text's automation id and is never passed to Row, so Find cannot
    /// locate a value row by it.
    /// </summary>
    public static Grid Value(string title, string value, string? id = null)
    {
        // Copyable — a disabled TextBox would gray a path the user needs to read out.
        var text = new TextBlock { Text = value, Foreground = B("TextFillColorSecondaryBrush"), IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
        if (id is not null)
        {
            AutomationProperties.SetAutomationId(text, id);
        }

        return Row(null, title, null, text);
    }

    // Brief highlight for a row the app just scrolled to (search indexes, Quick Help targets) — it found the right
    // control; the eye has to find it too.
    public static async void Flash(FrameworkElement row)
    {
        try
        {
            // Scrolling starts first, with a ratio of 0.4 placing the row a little above the
            // middle of the viewport; elements without a Background stop here and are only
            // scrolled to.
            row.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.4, AnimationDesired = true });
            if (row is not (Panel or Control))
            {
                return;
            }

            // The current brush is saved so the row gets its own background back, not a default
            // one.
            var before = row is Panel panel ? panel.Background : ((Control)row).Background;
            SetBackground(Kit.B("HQChosenRowBrush"));
            // The tint stays for 1.4 seconds, and the page stays usable while it waits.
            await System.Threading.Tasks.Task.Delay(1400);
            if (!row.IsLoaded || AppShutdown.Stopping)
            {
                return; // the user left the page (or the app is exiting) — don't paint a stale element
            }

            // SetBackground is a local function, so it can be called above its declaration and
            // shares the captured `row`.
            SetBackground(before);

            void SetBackground(Brush? b)
            {
                if (row is Panel p)
                {
                    p.Background = b;
                }
                else
                {
                    ((Control)row).Background = b;
                }
            }
        }
        catch (Exception)
        {
            // best effort — the row may have been torn down mid-animation (page disposed); the highlight just fails
        }
    }

    /// <summary>
    /// A depth-first search that checks each node before its children and returns the first element
    /// whose Tag equals `id`, or null. Equals on objects handles a null Tag and compares strings by
    /// value. Only elements already in the visual tree can be found.
    /// </summary>
    public static FrameworkElement? Find(DependencyObject root, string id)
    {
        if (root is FrameworkElement fe && Equals(fe.Tag, id))
        {
            return fe;
        }

        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            // The first match in child order ends the search, so when ids repeat, the earliest one
            // in the tree wins.
            if (Find(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i), id) is { } found)
            {
                return found;
            }
        }

        return null;
    }
}

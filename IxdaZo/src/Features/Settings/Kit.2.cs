using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace IxdaZo.Features.Settings;

/// <summary>
/// The shared builder set for the Settings window: one place that draws a grouped section (header +
/// rounded card of rows), a toggle / navigation / picker row, and a footer button — so every
/// page reads the same and can highlight its own rows.
/// All colours are pulled from the theme by key.
/// </summary>
internal static class Kit
{
    /// <summary>A theme brush by key.</summary>
    public static Brush B(string key) => ThemeService.BrushFor(key);

    /// <summary>Assemble the page's sections, applying the standard outer padding and section spacing.</summary>
    public static FrameworkElement Page(params UIElement[] sections)
    {
        var stack = new StackPanel { Spacing = 22, Padding = new Thickness(0, 8, 0, 32) };
        foreach (var section in sections)
            if (section is not null) stack.Children.Add(section);
        return stack;
    }

    /// <summary>A grouped section: a muted header, the bordered card of rows, and an optional muted footer note.</summary>
    public static StackPanel Section(string? header, string? footer, params UIElement[] rows)
    {
        var panel = new StackPanel { Spacing = 6 };
        if (header is not null)
            panel.Children.Add(new TextBlock
            {
                Text = header, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Margin = new Thickness(14, 0, 0, 0), Foreground = B("TextFillColorSecondaryBrush"),
            });
        panel.Children.Add(Card(rows));
        if (footer is not null) panel.Children.Add(Footer(footer));
        return panel;
    }

    /// <summary>A small muted explanatory line, indented to the card's inset.</summary>
    public static TextBlock Footer(string text) => new()
    {
        Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(14, 0, 14, 0), Foreground = B("TextFillColorSecondaryBrush"),
        IsTextSelectionEnabled = false,
    };

    /// <summary>The rounded bordered card that hosts a section's rows with hairline dividers between them.</summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        bool first = true;
        foreach (var row in rows)
        {
            if (row is null) continue;
            // The 48px inset is the row's 14px left padding plus the 22px glyph column plus 12px
            // column spacing, so the divider starts under the title text. Skipping null rows
            // before this check means a left-out row never leaves a doubled divider.
            if (!first) stack.Children.Add(new Border { Height = 1, Margin = new Thickness(48, 0, 0, 0), Background = B("DividerStrokeColorDefaultBrush") });
            stack.Children.Add(row);
            first = false;
        }
        return new Border
        {
            Child = stack, CornerRadius = new CornerRadius(ThemeService.State.DesktopLook ? 4 : 10), BorderThickness = new Thickness(1),
            Background = B("CardBackgroundFillColorDefaultBrush"), BorderBrush = B("CardStrokeColorDefaultBrush"),
        };
    }

    /// <summary>One row: optional glyph, title (+ muted wrapping note), trailing control. <paramref name="id"/> tags the row for deep links.</summary>
    public static Grid Row(string? glyph, string title, string? note = null, UIElement? trailing = null, string? id = null)
    {
        var grid = new Grid
        {
            Padding = new Thickness(14, 10, 14, 10), ColumnSpacing = 12, MinHeight = 44, Tag = id,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (glyph is not null)
            grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16, Foreground = B("TextFillColorPrimaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Foreground = B("TextFillColorPrimaryBrush") });
        if (note is not null)
            text.Children.Add(new TextBlock { Text = note, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = B("TextFillColorSecondaryBrush") });
        // Without a glyph the text spans the glyph column too, so it starts at the left padding
        // instead of after an empty 22px gap.
        Grid.SetColumn(text, glyph is not null ? 1 : 0);
        if (glyph is null) Grid.SetColumnSpan(text, 2);
        grid.Children.Add(text);
        // A trailing element that is not a FrameworkElement is dropped.
        if (trailing is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(fe, 2); grid.Children.Add(fe); }
        return grid;
    }

    /// <summary>A labelled on/off toggle row.</summary>
    public static Grid Toggle(string? glyph, string title, string? note, bool on, Action<bool> set, string? id = null, bool enabled = true)
    {
        // Empty On/Off content and MinWidth 0 keep the switch from reserving room for a state
        // label.
        var toggle = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0, IsEnabled = enabled };
        AutomationProperties.SetName(toggle, title);
        if (id is not null) AutomationProperties.SetAutomationId(toggle, id);
        // The handler is attached after IsOn is set, so the initial value does not call set.
        toggle.Toggled += (_, _) => set(toggle.IsOn);
        return Row(glyph, title, note, toggle, id);
    }

    /// <summary>A labelled picker row: a dropdown of (label, value) options, preselecting <paramref name="selected"/>.</summary>
    public static Grid Picker<T>(string? glyph, string title, string? note, IReadOnlyList<(string Label, T Value)> options, T selected,
        Action<T> set, string? id = null)
    {
        var box = new ComboBox { MinWidth = 140 };
        foreach (var (label, _) in options) box.Items.Add(label);
        // When selected matches no option, FindIndex gives -1 and the first option is shown, but
        // set is not called for it. The index is assigned before SelectionChanged is attached, so
        // preselecting does not call set.
        box.SelectedIndex = Math.Max(0, options.ToList().FindIndex(o => EqualityComparer<T>.Default.Equals(o.Value, selected)));
        AutomationProperties.SetName(box, title);
        if (id is not null) AutomationProperties.SetAutomationId(box, id);
        // SelectedIndex can be -1 when the selection is cleared, and that case must not index into
        // options.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) set(options[box.SelectedIndex].Value); };
        return Row(glyph, title, note, box, id);
    }

    /// <summary>A value row with a trailing chevron, whose whole row fires <paramref name="open"/> when tapped (it navigates to a sub-page).</summary>
    public static Button Nav(string? glyph, string title, string? value, Action open, string? id = null)
    {
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (value is not null)
            trailing.Children.Add(new TextBlock { Text = value, Foreground = B("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        trailing.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 11, Foreground = B("TextFillColorTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center }); // ChevronRight
        var row = Row(glyph, title, null, trailing, id);
        var button = new Button
        {
            Content = row, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0), Tag = id,
        };
        // The current value is folded into the name so a screen reader announces it together with
        // the title.
        AutomationProperties.SetName(button, value is null ? title : $"{title}, {value}");
        if (id is not null) AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => open();
        return button;
    }

    /// <summary>A button below a card (Reset, Log out…), optionally tinted in the critical red.</summary>
    public static Button Push(string title, Action click, bool destructive = false)
    {
        var button = new Button { Content = title };
        if (destructive) button.Foreground = B("SystemFillColorCriticalBrush");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A read-only key/value row (About): the value is selectable and wraps.</summary>
    public static Grid Value(string title, string value, string? id = null)
    {
        var box = new TextBlock { Text = value, Foreground = B("TextFillColorSecondaryBrush"), IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
        if (id is not null) AutomationProperties.SetAutomationId(box, id);
        // The id only becomes the text's automation id; the row itself gets no Tag, so Find does
        // not match it.
        return Row(null, title, null, box);
    }

    /// <summary>Pulse a row's background briefly so a deep link points at what it did land on.</summary>
    public static async void Flash(FrameworkElement row)
    {
        // A ratio of 0.4 places the row slightly above the middle of the viewport.
        row.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.4, AnimationDesired = true });
        // Other element types are only scrolled into view, because only panels and controls expose
        // a Background to swap.
        if (row is not (Panel or Control)) return;
        var before = row is Panel p ? p.Background : ((Control)row).Background;
        void Set(Brush b) { if (row is Panel panel) panel.Background = b; else ((Control)row).Background = b; }
        Set(B("HQChosenRowBrush"));
        await System.Threading.Tasks.Task.Delay(1400);
        Set(before);
    }

    /// <summary>Walk a (possibly lazily-built) tree for the first element tagged with this id — for deep links that must wait for a page to render.</summary>
    public static FrameworkElement? Find(DependencyObject root, string id)
    {
        // The search is depth-first, parent first, and returns the first match. It only sees
        // elements already in the visual tree, so it returns null until the page has rendered.
        if (root is FrameworkElement fe && Equals(fe.Tag, id)) return fe;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
            if (Find(VisualTreeHelper.GetChild(root, i), id) is { } hit) return hit;
        return null;
    }
}

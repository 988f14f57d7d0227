using Taltedex.Core.Insights;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace IxdaZo.Features.Insights;

/// <summary>Shared look for More pages: grouped card sections, content columns, states.</summary>
public static class Kit
{
    /// <summary>Every More page column is this wide so content doesn't jump between pages.</summary>
    public const double ReadableWidth = 640;

    /// <summary>Theme brush by resource key, so pages recolor on theme change.</summary>
    public static Brush Brush(string key) => ThemeBrushes.Get(key);

    /// <summary>App style by resource key.</summary>
    public static Style Style(string key) => (Style)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>Plain body text in the theme's text fill: primary by default, secondary when secondary is true; selectable text can be copied.</summary>
    public static TextBlock Text(string text, double size = 14, bool secondary = false, bool bold = false, bool wrap = true, bool selectable = false) => new()
    {
        Text = text,
        IsTextSelectionEnabled = selectable,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        Foreground = secondary
            ? Brush("TextFillColorSecondaryBrush")
            : Brush("TextFillColorPrimaryBrush")
    };

    /// <summary>A max-<paramref name="maxWidth"/>-wide column for scrollable page content.</summary>
    public static ScrollViewer Column(out StackPanel column, double maxWidth = ReadableWidth)
    {
        // When the available width exceeds MaxWidth, a Stretch-aligned element is centered, so
        // wide windows get a centered 640 column. The side padding of 16 lines up with the section
        // headers and row text.
        column = new StackPanel { Spacing = 0, MaxWidth = maxWidth, Padding = new Thickness(16, 4, 16, 24), HorizontalAlignment = HorizontalAlignment.Stretch };
        // Disabling horizontal scrolling ties the column to the viewport width, so long text wraps
        // instead of widening the page.
        return new ScrollViewer { Content = column, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>A grey section header over a card of <paramref name="rows"/>, with optional grey footer text.</summary>
    public static StackPanel Section(string? header, IEnumerable<UIElement> rows, string? footer = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 10) };
        if (header is not null)
        {
            var head = Text(header, 13, secondary: true, bold: true);
            head.Margin = new Thickness(16, 0, 0, 6);
            // Marking the header as a heading lets screen reader users jump between sections.
            AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level2);
            stack.Children.Add(head);
        }
        stack.Children.Add(Card(rows));
        if (footer is not null)
        {
            var foot = Text(footer, 12, secondary: true);
            foot.Margin = new Thickness(16, 6, 16, 0);
            stack.Children.Add(foot);
        }
        return stack;
    }

    /// <summary>Borderless card with a divider between rows, like the Home cards.</summary>
    public static Border Card(params IEnumerable<UIElement> rows)
    {
        var list = new StackPanel();
        bool first = true;
        foreach (var row in rows)
        {
            // Dividers go only between rows, never above the first. One row gets no divider, and
            // no rows gives an empty card.
            if (!first)
                list.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(16, 0, 0, 0),
                    Background = Brush("DividerStrokeColorDefaultBrush")
                });
            list.Children.Add(row);
            first = false;
        }
        return new Border
        {
            Child = list,
            CornerRadius = new CornerRadius(10),
            Background = Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>A grouped-list row: title (top) over optional detail (bottom), with a value on the right. An <paramref name="open"/> action makes the row a button with a chevron on the right; a <paramref name="trailing"/> element takes the value's place, for pickers or chips.</summary>
    public static FrameworkElement Row(string title, string? value = null, string? detail = null,
        Brush? detailColor = null, Action? open = null, UIElement? trailing = null, Brush? titleColor = null)
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var titleBlock = Text(title);
        if (titleColor is not null) titleBlock.Foreground = titleColor;
        text.Children.Add(titleBlock);
        if (!string.IsNullOrEmpty(detail))
        {
            var detailBlock = Text(detail, 12, secondary: true);
            if (detailColor is not null) detailBlock.Foreground = detailColor;
            text.Children.Add(detailBlock);
        }
        // The left padding of 16 matches the divider indent in Card and the section header margin,
        // so text, dividers and headers share one edge.
        var grid = new Grid { Padding = new Thickness(16, 10, 14, 10), MinHeight = 44, ColumnSpacing = 8 };
        // Column 0 takes the leftover width for the title and detail. Column 1 holds the value or
        // trailing element, and column 2 holds the chevron.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        // A trailing element takes precedence: when both are given, value is not drawn but is
        // still used in the automation name.
        var end = trailing;
        if (end is null && value is not null)
        {
            // The value never wraps, so a long value is cut with an ellipsis instead of pushing
            // the row taller.
            var valueBlock = Text(value, 14, secondary: true, wrap: false);
            valueBlock.VerticalAlignment = VerticalAlignment.Center;
            end = valueBlock;
        }
        if (end is not null)
        {
            // The trailing element must be a FrameworkElement, or this cast throws.
            Grid.SetColumn((FrameworkElement)end, 1);
            grid.Children.Add(end);
        }
        if (open is not null)
        {
            var chevron = new FontIcon
            {
                Glyph = "\uE76C", // ChevronRight
                FontSize = 11,
                Foreground = Brush("TextFillColorTertiaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(chevron, 2);
            grid.Children.Add(chevron);
            // The whole grid is the button content, so the full row is clickable. The transparent
            // background and zero border keep the card's look.
            var btn = new Button
            {
                Content = grid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(8)
            };
            // Screen readers hear the title and value together. The detail text is not part of the
            // name.
            AutomationProperties.SetName(btn, value is null ? title : $"{title}, {value}");
            btn.Click += (_, _) => open();
            return btn;
        }
        return grid;
    }

    /// <summary>A small colored dot + text for live status lines.</summary>
    public static StackPanel StatusLine(string text, Color color) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center },
            Text(text, 13, secondary: true, wrap: false)
        }
    };

    /// <summary>An opaque color from a 0xRRGGBB hex value.</summary>
    public static Color Rgb(uint hex) => Color.FromArgb(255, (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);

    /// <summary>Status colors, shared so every page shows the same colors.</summary>
    public static readonly Color Green = Rgb(0x30D158);   // systemGreen
    /// <summary>
    /// Each byte cast keeps only the low 8 bits of the shifted value. For example, 0xFF453A gives
    /// R=255, G=69, B=58 with alpha always 255.
    /// </summary>
    public static readonly Color Red = Rgb(0xFF453A);     // systemRed
    public static readonly Color Orange = Rgb(0xFF9F0A);  // systemOrange
    public static readonly Color Grey = Rgb(0x8E8E93);    // systemGray
    public static readonly Color Blue = Rgb(0x0A84FF);    // systemBlue

    /// <summary>Centered progress ring named <paramref name="label"/> for automation. After
    /// <see cref="InsightsWire.SlowAfter"/> it adds a "still loading" note and, if <paramref name="retry"/> is
    /// given, a Try Again button.</summary>
    public static FrameworkElement Loading(string label = "Loading…", Action? retry = null)
    {
        var ring = new ProgressRing { IsActive = true, Width = 28, Height = 28 };
        var panel = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 440 };
        panel.Children.Add(ring);
        AutomationProperties.SetName(panel, label);
        AutomationProperties.SetAutomationId(panel, "more.page.loading");
        // This must run on a UI thread. GetForCurrentThread returns null on a thread without a
        // dispatcher queue.
        var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = InsightsWire.SlowAfter;
        // The timer is one-shot, so a single load adds the note and button at most once.
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var note = Text("Still loading… Your gateway is taking longer than usual.", 13, secondary: true);
            note.TextAlignment = TextAlignment.Center;
            panel.Children.Add(note);
            if (retry is not null)
            {
                var btn = new Button { Content = "Try Again", HorizontalAlignment = HorizontalAlignment.Center };
                btn.Click += (_, _) => retry();
                panel.Children.Add(btn);
            }
        };
        // Loaded starts the clock, Unloaded stops it, so navigating away before the timer fires
        // never adds a stale "still loading" note.
        panel.Loaded += (_, _) => timer.Start();
        panel.Unloaded += (_, _) => timer.Stop();
        // The outer Grid fills the host so the centered panel sits in the middle of the page.
        return new Grid { Children = { panel } };
    }

    /// <summary>Centered error screen with Try Again and Copy Details (scrubbed reason).</summary>
    public static FrameworkElement Error(string title, string reason, Action retry, string? page = null,
        string? unavailableGlyph = null)
    {
        // The "updating may add it" message gets its own screen: large glyph, subtitle naming the page, no technical details.
        if (reason == "Not available on this Taltedex. Updating Taltedex may add it.")
            return Empty(unavailableGlyph ?? "\uE7BA", "Not Available on This Taltedex", InsightsWire.NotAvailableBody(page ?? InsightsWire.PageName(title)));
        // Only an exact match of that reason gets the Not Available screen. Any other reason gets
        // the full error screen below.
        var retryBtn = new Button { Content = "Try Again", Style = Style("AccentButtonStyle") };
        AutomationProperties.SetAutomationId(retryBtn, "more.page.retry");
        retryBtn.Click += (_, _) => retry();
        var copy = new Button { Content = "Copy Details" };
        copy.Click += async (_, _) =>
        {
            // The clipboard gets the title and the scrubbed reason on separate lines. The label
            // shows "Copied" for two seconds, then reverts.
            var package = new DataPackage();
            package.SetText($"{title}\n{InsightsWire.Scrubbed(reason)}");
            Clipboard.SetContent(package);
            copy.Content = "Copied";
            await System.Threading.Tasks.Task.Delay(2000);
            copy.Content = "Copy Details";
        };
        // Retry comes first in the array, so it is the leftmost button.
        var error = Empty("\uE7BA", title, reason, retryBtn, copy);
        // This runs after Empty, which sets "more.page.empty", so the error id replaces it.
        AutomationProperties.SetAutomationId(error, "more.page.error");
        return error;
    }

    /// <summary>Centered status screen: a large secondary-colored glyph, a title, short hint text, and optional buttons, all centered in a max-440 column.</summary>
    public static FrameworkElement Empty(string glyph, string title, string text, params UIElement[] actions)
    {
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 440, Padding = new Thickness(24) };
        stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 40, Foreground = Brush("TextFillColorSecondaryBrush") });
        var titleBlock = Text(title, 20, bold: true);
        titleBlock.TextAlignment = TextAlignment.Center;
        stack.Children.Add(titleBlock);
        // An empty text skips the body line. A null text would throw here.
        if (text.Length > 0)
        {
            var body = Text(text, 14, secondary: true);
            body.TextAlignment = TextAlignment.Center;
            stack.Children.Add(body);
        }
        if (actions.Length > 0)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var action in actions)
            {
                // Buttons size to content, with a 128 floor.
                if (action is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
                // A MinWidth the caller already set is kept. Only buttons left at 0 get the 128
                // floor.
                if (action is Button b && b.MinWidth == 0) b.MinWidth = 128;
                buttons.Children.Add(action);
            }
            stack.Children.Add(buttons);
        }
        var frame = new Grid { Children = { stack } };
        // Error overwrites this id with "more.page.error".
        AutomationProperties.SetAutomationId(frame, "more.page.empty");
        return frame;
    }

    /// <summary>Borderless icon button for pane-bar actions like sort or search, with the tip as tooltip and automation name.</summary>
    public static Button BarButton(string glyph, string tip, Action click)
    {
        var btn = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 15 },
            Padding = new Thickness(8, 6, 8, 6),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0)
        };
        ToolTipService.SetToolTip(btn, tip);
        AutomationProperties.SetName(btn, tip);
        btn.Click += (_, _) => click();
        return btn;
    }
}

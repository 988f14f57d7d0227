/*
 * Builds the sidebar's search and compose buttons and picks one of two layouts for them. Build
 * gives both buttons their automation ids, names, tooltips and click callbacks, then asks
 * SidebarSearch.Layout(rail) for the arrangement: SideBySideWithRule goes to Folded, and anything
 * else goes to Open. Open turns both buttons into wells through per-theme resource overrides and
 * dims the search content while it is pressed. Folded uses the app's QuietButtonStyle and adds a
 * hairline that repaints when the theme changes. Ink builds the black or white brushes at a given
 * alpha for both the wells and the hairline.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltedex.Core.Shell;

namespace IxdaZo.Shell;

/// <summary>The search and compose buttons at the top of the sidebar: full
/// wells when the bar is open, bare marks side by side on the rail.</summary>
public static class SidebarTools
{
    const string Glass = "\uE721";    // Segoe UI "Zoom"
    const string Pencil = "\uE70F";   // Segoe UI "Edit"

    /// <summary>
    /// The callbacks run only on Click. The "shell.tools" id is set on whichever container comes
    /// back, so automation finds the same id in either layout.
    /// </summary>
    public static FrameworkElement Build(bool rail, Action openQuickly, Action newChat)
    {
        var search = new Button { Padding = new Thickness(0), BorderThickness = new Thickness(0) };
        AutomationProperties.SetAutomationId(search, "shell.search");
        AutomationProperties.SetName(search, "Search");
        ToolTipService.SetToolTip(search, SidebarSearch.SearchToolTip);
        search.Click += (_, _) => openQuickly();

        var compose = new Button { Padding = new Thickness(0), BorderThickness = new Thickness(0) };
        AutomationProperties.SetAutomationId(compose, "shell.compose");
        AutomationProperties.SetName(compose, "New Chat");
        ToolTipService.SetToolTip(compose, SidebarSearch.ComposeToolTip);
        compose.Click += (_, _) => newChat();

        FrameworkElement tools = SidebarSearch.Layout(rail) == SidebarSearch.Arrangement.SideBySideWithRule
            ? Folded(search, compose) : Open(search, compose);
        AutomationProperties.SetAutomationId(tools, "shell.tools");
        return tools;
    }

    /// <summary>Full well: glass, "Search" and the hint, with the pencil well
    /// beside it. Pressed dims the ink rather than relying on the button's own
    /// state visuals.</summary>
    static global::Microsoft.UI.Xaml.Controls.Grid Open(Button search, Button compose)
    {
        // One size sets the search height and both sides of compose, so compose is a square
        // exactly as tall as the search well.
        double side = SidebarSearch.OpenSide;
        var tools = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 2, 0, 6) };
        // The star column gives search all the width compose leaves over, and the auto column
        // sizes to compose's fixed width.
        tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Well(search);
        search.Height = side;
        search.HorizontalAlignment = HorizontalAlignment.Stretch;
        search.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        search.VerticalContentAlignment = VerticalAlignment.Stretch;
        // Inner columns: 15px fixed for the glass, star for the word, which trims with an ellipsis
        // when the bar is narrow, and auto for the hint. The hint's -6 left margin pulls it 6px
        // into the 12px column spacing.
        var stack = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 0, 10, 0) };
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var glass = new FontIcon
        {
            Glyph = Glass,
            FontSize = SidebarSearch.GlassSize,
            Foreground = Res("HQLabel2Brush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var word = new TextBlock
        {
            Text = "Search",
            FontSize = SidebarSearch.WordSize,
            Foreground = Res("HQLabel2Brush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(word, 1);
        var hint = new TextBlock
        {
            Text = SidebarSearch.SearchHint, FontSize = SidebarSearch.HintSize,
            Foreground = Res("HQLabelBrush"), Opacity = 0.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-6, 0, 0, 0),
        };
        Grid.SetColumn(hint, 2);
        stack.Children.Add(glass);
        stack.Children.Add(word);
        stack.Children.Add(hint);
        search.Content = stack;
        // This call must come after the opacities are set, because it records each element's rest
        // opacity at call time. For example, the hint rests at 0.5 and drops to 0.25 while
        // pressed.
        DimsWhenPressed(search, glass, word, hint);
        tools.Children.Add(search);

        Well(compose);
        compose.Width = side;
        compose.Height = side;
        compose.Content = new FontIcon
        {
            Glyph = Pencil, FontSize = SidebarSearch.ComposeGlyphSize(false),
            Foreground = Res("HQLabelBrush"),
        };
        Grid.SetColumn(compose, 1);
        tools.Children.Add(compose);
        return tools;
    }

    /// <summary>Collapsed rail: the two buttons side by side, with a hairline
    /// under them. No wells: the bare marks.</summary>
    static StackPanel Folded(Button search, Button compose)
    {
        double width = SidebarSearch.RailSide;
        foreach (var b in new[] { search, compose })
        {
            // Padding is set again after the style so that the local zero wins over any padding
            // the style sets.
            b.Style = (Style)Application.Current.Resources["QuietButtonStyle"];
            b.Padding = new Thickness(0);
            b.Width = width;
            b.Height = width;
        }
        search.Content = new FontIcon
        {
            Glyph = Glass, FontSize = SidebarSearch.RailGlassSize,
            Foreground = Res("HQLabel2Brush"),
        };
        compose.Content = new FontIcon
        {
            Glyph = Pencil, FontSize = SidebarSearch.ComposeGlyphSize(true),
            Foreground = Res("HQLabel2Brush"),
        };

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        stack.Children.Add(search);
        stack.Children.Add(compose);

        // An ink hairline under the marks: 7px above it, 8px below.
        var rule = new Rectangle
        {
            Height = 1,
            Width = SidebarSearch.RailRowWidth - 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 7, 0, 8),
        };
        // The rule paints once it is loaded and again whenever its effective theme changes, so its
        // fill follows light and dark switches.
        rule.Loaded += (_, _) => Paint();
        rule.ActualThemeChanged += (_, _) => Paint();
        void Paint() => rule.Fill = Ink(rule.ActualTheme == ElementTheme.Dark,
            SidebarSearch.RuleAlpha(rule.ActualTheme == ElementTheme.Dark));

        return new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
            Children = { stack, rule } };
    }

    /// <summary>The quiet well: ink fill, no visible border.</summary>
    static void Well(Button button)
    {
        // The theme dictionaries under "Light" and "Dark" override the Button template's brush
        // keys for this button only. Transparent border brushes in the rest, hover and pressed
        // states hide the border in all three.
        button.CornerRadius = new CornerRadius(SidebarSearch.WellCorner);
        var dict = new ResourceDictionary();
        foreach (var (theme, dark) in new[] { ("Light", false), ("Dark", true) })
        {
            var entry = new ResourceDictionary();
            entry["ButtonBackground"] = Ink(dark, SidebarSearch.WellAlpha(dark));
            entry["ButtonBackgroundPointerOver"] = Ink(dark, SidebarSearch.WellHoverAlpha(dark));
            // Pressed matches hovered.
            entry["ButtonBackgroundPressed"] = Ink(dark, SidebarSearch.WellHoverAlpha(dark));
            foreach (var key in new[] { "ButtonBorderBrush", "ButtonBorderBrushPointerOver",
                                        "ButtonBorderBrushPressed" })
                entry[key] = new SolidColorBrush(Colors.Transparent);
            dict.ThemeDictionaries[theme] = entry;
        }
        button.Resources = dict;
    }

    /// <summary>Black or white ink at a given opacity.</summary>
    static SolidColorBrush Ink(bool dark, double alpha)
    {
        // For example, with dark true and alpha 0.5, the ink is 255 and A is Math.Round(127.5),
        // which is 128. Values outside 0 to 1 would overflow the byte cast.
        byte ink = (byte)(dark ? 255 : 0);
        return new SolidColorBrush(ColorHelper.FromArgb((byte)Math.Round(alpha * 255), ink, ink, ink));
    }

    /// <summary>Pressed halves each element's own rest opacity, restored on
    /// release, cancel, capture loss or exit.</summary>
    static void DimsWhenPressed(Button button, params FrameworkElement[] ink)
    {
        // The rest values are captured once, and Set multiplies from them rather than from the
        // current opacity. Repeated presses therefore never compound the dimming.
        var rest = ink.Select(e => e.Opacity).ToArray();
        void Set(bool pressed)
        {
            for (int i = 0; i < ink.Length; i++) ink[i].Opacity = rest[i] * (pressed ? 0.5 : 1);
        }
        // Passing true for handledEventsToo lets these handlers fire even when the Button itself
        // has already marked the pointer event handled.
        button.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => Set(true)), true);
        foreach (var up in new[] { UIElement.PointerReleasedEvent, UIElement.PointerCanceledEvent,
                                   UIElement.PointerCaptureLostEvent, UIElement.PointerExitedEvent })
            button.AddHandler(up, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => Set(false)), true);
    }

    /// <summary>
    /// Brushes are looked up once, while the buttons are being built.
    /// </summary>
    static Brush Res(string key) => ThemeBrushes.Get(key);
}

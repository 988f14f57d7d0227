/*
 * Builds the onboarding welcome screen: a heading, a lead line, one row per point from the
 * onboarding copy, and two buttons that move an optional guide context to its start or connect
 * step. Button colours are painted into the light and dark theme dictionaries before
 * InitializeComponent runs. Later theme changes recolour those same brushes. Type sizes come from
 * WelcomeMetrics and are applied in the constructor, again on load, and on every theme or system
 * text-scale change while the control stays loaded. The built rows are kept in a list so that each
 * sizing pass can reach their pieces.
 */
using Taltedex.Core.Onboarding;
using Taltedex.Core.Settings;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.Onboarding;

public sealed partial class WelcomeScreen : UserControl
{
    /// <summary>
    /// True when the guide context asks for a centred layout; SizeType then passes the theme's UI
    /// scale percent to WelcomeMetrics instead of a flat 100.
    /// </summary>
    private readonly bool _rootWelcome;

    public WelcomeScreen() : this(null)
    {
    }

    internal WelcomeScreen(GuideContext? c)
    {
        // With no context, as from the parameterless constructor, the screen counts as not centred
        // but keeps its centred column and padding, since the block below runs only for a non-null
        // context.
        _rootWelcome = c?.Centred ?? false;
        // install: true creates the brushes. It must run before any later PaintButtons call, which
        // casts the existing entries to SolidColorBrush and has nothing to cast if the keys were
        // never filled.
        PaintButtons(install: true);

        // The buttons' brushes live in per-theme dictionaries, so a theme
        // switch picks up the colours painted here.
        Resources.ThemeDictionaries["Light"] = _light;
        Resources.ThemeDictionaries["Dark"] = _dark;
        // The high-contrast dictionary is left empty, so no button brushes are set for it here.
        Resources.ThemeDictionaries["HighContrast"] = new ResourceDictionary();

        InitializeComponent();

        Heading.Text = "Your Taltedex,\nwherever you are.";
        Lead.Text = "Chat with your agents, see what they\u2019re working on, and get a ping when they\u2019re done, right from your PC.";
        AutomationProperties.SetName(Heading, "Your Taltedex, wherever you are.");
        foreach (var point in OnboardingCopy.Welcome.Points) AddPoint(point);

        Start.Content = "Get Started";
        Address.Content = "I Already Have an Address";
        AutomationProperties.SetName(Start, "Get Started");
        AutomationProperties.SetName(Address, "I Already Have an Address");
        if (c is not null)
        {
            // The handlers capture the context; without one, both buttons are wired to nothing.
            Start.Click += (_, _) => c.Go(OnboardingStep.Start);

            Address.Click += (_, _) => c.Go(OnboardingStep.Connect);
        }
        if (c is not null && !c.Centred)
        {
            Column.VerticalAlignment = VerticalAlignment.Top;

            Room.Padding = new Thickness(18.48, 9.24, 18.48, 24.64);
        }
        // Gives the text its first sizes; ObserveAppearance sizes it again once the control is
        // loaded.
        SizeType();
        Loaded += (_, _) => ObserveAppearance(true);
        Unloaded += (_, _) => ObserveAppearance(false);
    }

    /// <summary>The style the guide's bars share.</summary>
    internal Style GuideBarStyle => (Style)PageGround.Resources["WelcomeGuideBar"];

    /// <summary>Adds one point, its symbol in the first column.</summary>
    private void AddPoint(OnboardingCopy.Point point)
    {
        var symbol = new ColumnDefinition();
        var row = new Grid { ColumnSpacing = 10.78 };
        row.ColumnDefinitions.Add(symbol);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new FontIcon
        {
            Glyph = point.Glyph,
            Style = (Style)PageGround.Resources["PointSymbol"],
            VerticalAlignment = VerticalAlignment.Top
        };

        // The row's name already carries the point.
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);

        var title = Words(point.Title, "PointTitle");
        var detail = Words(point.Text, "PointDetail");
        var words = new StackPanel { Spacing = 1.54, Children = { title, detail } };
        Grid.SetColumn(words, 1);
        row.Children.Add(icon);
        row.Children.Add(words);

        // The row carries the name, so its pieces are read together.
        AutomationProperties.SetName(row, point.Title + " " + point.Text);
        Points.Children.Add(row);
        // SizeType walks this list, so a row built without being added here would keep its default
        // sizes.
        _rows.Add((symbol, icon, title, detail));

        TextBlock Words(string text, string style) => new()
        {
            Text = text,
            Style = (Style)PageGround.Resources[style],
            TextWrapping = TextWrapping.Wrap,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
    }

    private readonly UISettings _text = new();
    private readonly ResourceDictionary _light = new();
    private readonly ResourceDictionary _dark = new();

    private readonly List<(ColumnDefinition Symbol, FontIcon Icon, TextBlock Title, TextBlock Detail)> _rows = [];

    private void ObserveAppearance(bool observe)
    {
        // Detaching first means a second Loaded cannot add a duplicate handler, and Unloaded only
        // needs this part.
        _text.TextScaleFactorChanged -= TextChanged;
        ThemeService.Changed -= AppearanceChanged;
        if (!observe) return;

        _text.TextScaleFactorChanged += TextChanged;
        ThemeService.Changed += AppearanceChanged;
        // Repaints and resizes at once, picking up any theme change made while the control was
        // unloaded.
        AppearanceChanged();
    }
    private void AppearanceChanged()
    {
        PaintButtons();
        SizeType();
    }

    /// <summary>Resizes the guide's type when the system text scaling changes.</summary>
    private void TextChanged(UISettings sender, object args)
    {
        if (AppShutdown.Stopping) return;
        // The resize is queued on the control's dispatcher queue, and it does nothing if that
        // queue is null. Shutdown and IsLoaded are checked again when the queued call runs,
        // because either can change after the event arrives.
        DispatcherQueue?.TryEnqueue(() =>
        {
            if (!AppShutdown.Stopping && IsLoaded) SizeType();
        });
    }

    /// <summary>
    /// The room spans the scroller, so the column centres when it fits and
    /// scrolls past the top when it runs long.
    /// </summary>
    private void ViewportChanged(object sender, SizeChangedEventArgs e) =>
        Room.MinHeight = e.NewSize.Height;

    /// <summary>Sizes the screen's type to the current scaling and inset.</summary>
    private void SizeType()
    {
        double factor;
        try
        {
            factor = _text.TextScaleFactor;
        }
        catch (COMException)
        {
            // If reading the factor throws, the text is sized as if unscaled.
            factor = 1;
        }
        var theme = ThemeService.State;
        // For example, a non-centred screen at a UI scale of 125 still passes 100, so only the
        // centred screen follows that scale.
        var metrics = WelcomeMetrics.For(factor, theme.DesktopLook, _rootWelcome ? theme.UiScalePercent : 100);
        Heading.FontSize = metrics.Title;
        ApplyWords(Heading, metrics.TitleLine);
        // The buttons share the body size with the lead text.
        Start.FontSize = Address.FontSize = Lead.FontSize = metrics.Body;
        ApplyWords(Lead, metrics.LeadLine);
        Start.MinHeight = Address.MinHeight = metrics.ButtonMinHeight;
        Start.CornerRadius = Address.CornerRadius = new CornerRadius(metrics.ButtonCorner);
        foreach (var row in _rows)
        {
            row.Symbol.Width = new GridLength(metrics.SymbolTrack);
            row.Icon.FontSize = metrics.Symbol;
            row.Title.FontSize = metrics.Body;
            row.Title.LineHeight = metrics.HeadlineLine;
            row.Detail.FontSize = metrics.Detail;
            row.Detail.LineHeight = metrics.DetailLine;
        }
    }

    /// <summary>
    /// Holds each button's colour as an explicit brush per theme. On install
    /// both palettes get new brushes; afterwards the existing brushes are
    /// recoloured in place.
    /// </summary>
    private void PaintButtons(bool install = false)
    {
        Fill(_light, ThemeService.Set.Light, false);
        Fill(_dark, ThemeService.Set.Dark, true);

        void Fill(ResourceDictionary palette, ThemeTokens t, bool dark)
        {
            WelcomeMetrics.ButtonBrushes(t, dark, ThemeService.State.DesktopLook, (key, color) =>
            {
                // On later passes the brush is recoloured in place rather than replaced, so
                // anything already holding it shows the new colour.
                if (install) palette[key] = new SolidColorBrush(ThemeService.ToColor(color));
                else ((SolidColorBrush)palette[key]).Color = ThemeService.ToColor(color);
            });
        }
    }

    /// <summary>
    /// Sets a text block's line height and its bottom margin from a line's measures.
    /// </summary>
    internal static void ApplyWords(TextBlock words, WelcomeLine line)
    {
        words.LineHeight = line.Pitch;
        var margin = words.Margin;
        // Only the bottom margin changes; the left, top and right margins set elsewhere are kept.
        words.Margin = new Thickness(margin.Left, margin.Top, margin.Right, line.EndMargin);
    }
}

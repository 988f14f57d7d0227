/*
 * Builds the small XAML pieces the questions feature is assembled from: card borders, icon
 * headers, wrapped text, pill buttons and a spinner. Colours, styles and fonts are looked up by
 * resource key through ThemeBrushes, and each helper call returns a new element that the caller
 * places in its own tree.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Questions;

/// Theme-resource helpers shared by the cards, tray and panel — everything resolves
/// against `ActualTheme`, so the feature follows light/dark with no branching.
internal static class QuestionUi
{
    public static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    public static Brush Brush(string key) => Res<Brush>(key);

    /// A rounded, padded container in the skin's card colours — the base of every
    /// inline card and tray row.
    public static Border Card(UIElement child) => new()
    {
        Child = child,
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(14, 12, 14, 12),
        Margin = new Thickness(16, 6, 16, 6),
        Background = Brush("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = Brush("CardStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1),
    };

    /// Circled icon + title: the header every event kind shares.
    public static StackPanel Header(string title, string glyph, bool dim = false) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new Border
            {
                // A 26×26 box with corner radius 13, half its side, renders as a circle; `dim`
                // swaps the accent fill for the disabled fill.
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = Brush(dim ? "ControlStrongFillColorDisabledBrush" : "AccentFillColorDefaultBrush"),
                Child = new FontIcon
                {
                    Glyph = glyph, FontSize = 13,
                    Foreground = Brush("TextOnAccentFillColorPrimaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
            new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap },
        },
    };

    /// <summary>
    /// `brush` is a resource key, not a Brush, so callers pass names such as
    /// "TextFillColorSecondaryBrush".
    /// </summary>
    public static TextBlock Text(string text, double size = 14, string brush = "TextFillColorPrimaryBrush", bool semibold = false, bool selectable = false) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush(brush),
        FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Normal,
        IsTextSelectionEnabled = selectable,
    };

    /// <summary>
    /// `accent` wins when both flags are set, because `plain` is only checked in the else branch:
    /// Capsule("Send", accent: true, plain: true) gets AccentButtonStyle and keeps its border.
    /// </summary>
    public static Button Capsule(string title, bool accent = false, bool plain = false)
    {
        // Corner radius 16 is half of MinHeight 32, so the ends are fully rounded at the minimum
        // height.
        var b = new Button { Content = title, CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 6, 14, 6), MinHeight = 32, FontWeight = FontWeights.SemiBold };
        if (accent) b.Style = Res<Style>("AccentButtonStyle");
        else if (plain)
        {
            // With no fill and no border, only the secondary-coloured text remains, so the button
            // reads as a text link.
            b.Background = new SolidColorBrush(Colors.Transparent);
            b.BorderThickness = new Thickness(0);
            b.Foreground = Brush("TextFillColorSecondaryBrush");
        }
        return b;
    }

    public static ProgressRing Spinner() => new() { IsActive = true, Width = 16, Height = 16 };

    /// <summary>
    /// Resolved again on every read rather than stored.
    /// </summary>
    public static FontFamily Mono => Res<FontFamily>("CodeFont");
}

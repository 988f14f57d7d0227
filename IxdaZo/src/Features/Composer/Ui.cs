/*
 * Factory helpers that each return a new control set up in one place, so composer views share the
 * same sizes, secondary brush and button styles. Dialogs are shown through SafeDialog.
 */
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Threading.Tasks;

namespace IxdaZo.Features.Composer;

/// Small builders for the composer's text, buttons and dialogs, styled from the app theme.
internal static class Ui
{
    public static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    public static TextBlock Text(string text, double size = 14, bool secondary = false, bool bold = false, bool wrap = true)
    {
        // With wrap off, the text stays on one line and is cut with an ellipsis; with wrap on, it
        // wraps and is never trimmed.
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        // Only secondary text gets an explicit foreground; any other block keeps the default text
        // colour.
        if (secondary) block.Foreground = Res<Brush>("TextFillColorSecondaryBrush");
        return block;
    }

    public static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(4, 12, 0, 4),
        Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
    };

    public static Button Quiet(UIElement content, string tip, RoutedEventHandler click)
    {
        // The tip is also the automation name, so a quiet button that holds only a glyph still has
        // a name for screen readers.
        var button = new Button { Content = content, Style = Res<Style>("QuietButtonStyle") };
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        button.Click += click;
        return button;
    }

    public static FontIcon Glyph(string glyph, double size = 14) => new() { Glyph = glyph, FontSize = size };

    public static Button Row(UIElement content, RoutedEventHandler click)
    {
        // Row buttons stretch their content across the full width, with a transparent background
        // and no border.
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
        };
        button.Click += click;
        return button;
    }

    public static Task<ContentDialogResult> Show(XamlRoot root, ContentDialog dialog) => SafeDialog.ShowAsync(root, dialog);

    /// <summary>
    /// A one-button dialog whose OK is both the close button and the default button, so Enter
    /// dismisses it.
    /// </summary>
    public static Task Alert(XamlRoot root, string title, string message) => Show(root, new ContentDialog
    {
        Title = title,
        Content = Text(message),
        CloseButtonText = "OK",
        DefaultButton = ContentDialogButton.Close,
    });
}

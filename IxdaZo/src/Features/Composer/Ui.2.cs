using System.Threading.Tasks;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Composer;

/// <summary>Small WinUI helpers for this feature — the existing hand-rolled styling idiom
/// (quiet buttons, caption type) inlined at the sites that build rows.</summary>
internal static class Ui
{
    public static T Res<T>(string key) => ThemeBrushes.Res<T>(key);

    /// <summary>
    /// With wrap off, the text is trimmed with a character ellipsis instead of running past its
    /// bounds.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, bool secondary = false, bool bold = false,
        bool wrap = true)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        // Without secondary, Foreground stays unset, so the block inherits the surrounding text
        // brush.
        if (secondary)
            block.Foreground = Res<Brush>("TextFillColorSecondaryBrush");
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

    /// <summary>A quiet, chrome-free anchor — the chat chip's own click language.</summary>
    public static Button Quiet(UIElement content, string tip, RoutedEventHandler click)
    {
        var b = new Button { Content = content, Style = Res<Style>("QuietButtonStyle") };
        ToolTipService.SetToolTip(b, tip);
        // The tip is also the accessible name, which icon-only content would otherwise not have.
        AutomationProperties.SetName(b, tip);
        b.Click += click;
        return b;
    }

    public static FontIcon Glyph(string glyph, double size = 14)
        => new() { Glyph = glyph, FontSize = size };

    /// <summary>A quiet row for a list — no frame until you point at it.</summary>
    public static Button Row(UIElement content, RoutedEventHandler click)
    {
        // A transparent brush, unlike a null one, keeps the whole row hit-testable between its
        // contents.
        var b = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
        };
        b.Click += click;
        return b;
    }

    /// <summary>Attach the app's XAML root to a dialog and run it without raising.</summary>
    public static async Task<ContentDialogResult> Show(XamlRoot root, ContentDialog dialog)
    {
        // In WinUI 3 a dialog needs its XamlRoot before ShowAsync, or it has no window to appear
        // in.
        dialog.XamlRoot = root;
        try { return await dialog.ShowAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // A previous dialog somehow still owns the XamlRoot. Re-raising from here
            // can close the shell window, which is a far worse failure than no answer.
            AppLog.Note("composer", "a dialog was already open");
            // Callers get None here, the same result as a dismissal, so a refused dialog reads as
            // a cancel.
            return ContentDialogResult.None;
        }
    }

    /// <summary>
    /// The dialog result is dropped. The task ends when the dialog closes or is refused.
    /// </summary>
    public static Task Alert(XamlRoot root, string title, string message)
        => Show(root, new ContentDialog
        {
            Title = title,
            Content = Text(message),
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        });
}

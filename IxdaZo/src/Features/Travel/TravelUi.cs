/*
 * Builds the WinUI pieces the travel screens share. It opens links only after
 * TravelCards.IsSafeWebUri accepts them, and it makes photo boxes that fade a web image in over a
 * glyph placeholder. It also makes themed cards, titles, bullet rows and chips, plus a panel that
 * wraps its children onto new lines. Every brush is looked up by resource key through
 * ThemeBrushes.Get, so colours follow the theme. TravelFlowPanel applies the same line-break rule
 * in measure and in arrange, so the lines it plans in measure are the lines it places.
 */
using System;
using Taltedex.Core.Travel;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace IxdaZo.Features.Travel;

/// <summary>
/// Shared visual + value helpers for the Travel tabs — photo cards, actions, section
/// chips and the flow layout. Deliberately WinUI-only; the link safety check
/// lives in <c>Taltedex.Core.Travel</c>.
/// </summary>
internal static class TravelUi
{
    /// <summary>Open only http(s) links; everything else is refused with no I/O.</summary>
    public static void OpenSafeLink(Uri uri)
    {
        // Links that IsSafeWebUri rejects return here, before Launcher is ever called.
        if (!TravelCards.IsSafeWebUri(uri))
        {
            return;
        }

        try
        {
            // The returned operation is discarded, so the launch's success result is ignored and
            // the catch below sees only exceptions thrown synchronously by the call.
            _ = Launcher.LaunchUriAsync(uri);
        }
        catch (Exception)
        {
            // No default http handler (or a policy block) — nothing useful to surface from a
            // row tap; the caller already has the raw address text to copy.
        }
    }

    /// <summary>Photo box: subtle tint + a type glyph placeholder until a safe image lands.</summary>
    public static Border PhotoBox(Uri? uri, double? width, double height, string placeholderGlyph, double radius = 0)
    {
        var holder = new Grid
        {
            Height = height,
            Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
        };
        // With no width the Grid's Width stays unset, so the box takes its width from its
        // container while the height stays fixed.
        if (width is { } w)
        {
            holder.Width = w;
        }

        var placeholder = new FontIcon
        {
            Glyph = placeholderGlyph,
            FontSize = 24,
            Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The placeholder is added first, so an image added later draws above it in the same Grid
        // cell.
        holder.Children.Add(placeholder);

        // Decoded at 2x the display width (900 px when no width is given) so a huge source can't balloon memory.
        if (uri is not null && TravelCards.IsSafeWebUri(uri))
        {
            // Decode width is twice the display width, rounded up: a width of 180 gives 360, and
            // 180.3 gives Ceiling(360.6) = 361.
            int decode = width is { } wpx ? (int) Math.Ceiling(wpx * 2) : 900;
            var bitmap = new BitmapImage(uri) { DecodePixelWidth = decode };
            // The image starts at Opacity 0, so the glyph stays visible while the bitmap
            // downloads.
            var img = new Image
            {
                Source = bitmap,
                Stretch = Stretch.UniformToFill,
                Opacity = 0,
            };
            bitmap.ImageOpened += (_, _) =>
            {
                img.Opacity = 1;
                placeholder.Visibility = Visibility.Collapsed;
            };
            // On failure only the image is collapsed, and the glyph that was never hidden remains
            // as the final look.
            bitmap.ImageFailed += (_, _) =>
            {
                img.Visibility = Visibility.Collapsed; // keep the glyph placeholder
            };
            holder.Children.Add(img);
        }

        return new Border
        {
            Child = holder,
            CornerRadius = new CornerRadius(radius),
        };
    }

    /// <summary>A soft rounded card wrapping any section body.</summary>
    public static Border SectionCard(UIElement child)
        => new()
        {
            Child = child,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(14),
            Background = ThemeBrushes.Get("HQPromptCardBrush"),
            BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"),
            BorderThickness = new Thickness(1),
        };

    /// <summary>Compact dialog title with text that can wrap once instead of being clipped.</summary>
    public static TextBlock DialogTitle(string text)
        => new()
        {
            Text = text,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>Small caption heading for a section block inside a card.</summary>
    public static TextBlock SectionHeading(string text, string brushKey = "TextFillColorSecondaryBrush")
        => new()
        {
            Text = text,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get(brushKey),
        };

    /// <summary>A glyph bullet + wrapping text line.</summary>
    public static UIElement BulletRow(string text, string glyph, string tintBrush)
    {
        // The Auto column fits the glyph, and the star column gives the label all the remaining
        // width to wrap in.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The icon is top-aligned and nudged down 2 px, so it lines up with the first line of text
        // when the label wraps.
        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = 13,
            Foreground = ThemeBrushes.Get(tintBrush),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            Text = text,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>Chip with a wrapping label of up to three lines, accent tinted when requested.</summary>
    public static Border Pill(string text, bool accent = false)
        => new()
        {
            Padding = new Thickness(9, 4, 9, 4),
            CornerRadius = new CornerRadius(10),
            Background = ThemeBrushes.Get(accent
                ? "AccentFillColorDefaultBrush"
                : "SubtleFillColorSecondaryBrush"),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get(accent
                    ? "TextOnAccentFillColorPrimaryBrush"
                    : "TextFillColorSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
            },
        };
}

/// <summary>
/// Minimal wrapping flow panel: lays children out left-to-right and wraps onto a new line at
/// the available width. Order preserved, so suggestions / day bands keep their meaning.
/// </summary>
internal sealed class TravelFlowPanel : Panel
{
    /// <summary>
    /// Spacing is the horizontal gap between items on one line, and LineSpacing is the vertical gap
    /// between lines.
    /// </summary>
    public double Spacing { get; set; } = 6;
    public double LineSpacing { get; set; } = 6;

    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite or non-positive width, as inside a horizontal scroller, falls back to 560 so
        // wrapping still has a limit.
        double width = double.IsInfinity(availableSize.Width) || availableSize.Width <= 0
            ? 560 : availableSize.Width;
        double x = 0, y = 0, lineHeight = 0, usedWidth = 0;
        foreach (UIElement child in Children)
        {
            // Each child may be as wide as a whole line and as tall as it likes, so a multi-line
            // chip reports its wrapped height.
            child.Measure(new Size(width, double.PositiveInfinity));
            Size d = child.DesiredSize;
            // The x > 0 guard always places the first item of a line, even one wider than the
            // panel, so no empty line is ever produced.
            if (x > 0 && x + d.Width > width)
            {
                y += lineHeight + LineSpacing;
                x = 0;
                lineHeight = 0;
            }

            // usedWidth is taken before Spacing is added, so a trailing gap never counts. With
            // width 100, spacing 6 and three 40-wide items, the first two end at 86 and the third
            // wraps, giving width 86.
            x += d.Width;
            usedWidth = Math.Max(usedWidth, x);
            x += Spacing;
            lineHeight = Math.Max(lineHeight, d.Height);
        }

        // With no children the result is 0 by 0, and otherwise the height is every line plus the
        // gaps between them.
        return new Size(usedWidth, y + lineHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Breaks are decided again from the final width. If it differs from the measured width,
        // items can wrap at different points than measure planned.
        double width = finalSize.Width > 0 ? finalSize.Width : 560;
        double x = 0, y = 0, lineHeight = 0;
        foreach (UIElement child in Children)
        {
            Size d = child.DesiredSize;
            if (x > 0 && x + d.Width > width)
            {
                y += lineHeight + LineSpacing;
                x = 0;
                lineHeight = 0;
            }

            // Children get exactly their desired size and are never stretched to fill a line.
            child.Arrange(new Rect(x, y, d.Width, d.Height));
            x += d.Width + Spacing;
            lineHeight = Math.Max(lineHeight, d.Height);
        }

        // The panel reports the full arranged width, not just the widest line.
        return new Size(width, y + lineHeight);
    }
}

/*
 * Renders the shopping suggestion cards as WinUI elements and sends merchant links to the system
 * browser. PhotoBox draws a tinted placeholder and swaps in a remote photo once it loads.
 * PhotoWithBadge stacks a status or promo chip over that photo. PriceAndRatingLine lays out price,
 * earlier price and rating in two columns. The text comes from ShoppingCards helpers, and every
 * web address is first checked with TravelCards.IsSafeWebUri.
 */
using Taltedex.Core.Shopping;
using Taltedex.Core.Travel;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using Windows.System;

namespace IxdaZo.Features.Shopping;

/// <summary>Shared shopping-card rendering. The agent fills in link targets, photos,
/// checkout URLs and options; HQ owns the card layout, safety policy and the
/// open-in-browser handoff (buy links open in the shopper's browser). The card *models*
/// live in Taltedex.Core/Shopping.</summary>
internal static class ShoppingUi
{
    /// <summary>Open a merchant link in the shopper's browser - never an in-app web view -
    /// only when it passes the safe web link check.</summary>
    public static void OpenSafeLink(Uri uri)
    {
        // A link that fails the check is silently dropped, so the caller gets no signal that
        // nothing opened.
        if (!TravelCards.IsSafeWebUri(uri))
        {
            return;
        }

        // The launch task is discarded rather than awaited, and anything thrown while starting the
        // call is swallowed so it never reaches the caller.
        try { _ = Launcher.LaunchUriAsync(uri); } catch (Exception) { }
    }

    /// <summary>Image area that gracefully omits the photo when it is absent or fails to
    /// load: a tinted placeholder stays behind and shows through. <paramref name="width"/>
    /// null stretches to the card width; <paramref name="height"/> is fixed.</summary>
    public static Border PhotoBox(Uri? uri, double? width, double height, double radius = 0, bool dimmed = false)
    {
        // The grid carries the fixed height, the optional dimming and the tinted fill that shows
        // whenever the photo is missing.
        var box = new Grid
        {
            Height = height,
            Opacity = dimmed ? 0.55 : 1.0,
            Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
        };
        if (width is double explicitWidth)
        {
            box.Width = explicitWidth;
        }

        // The placeholder is added first, so the photo added later draws over it in the same cell.
        var placeholder = new FontIcon
        {
            Glyph = "\uE7BF",
            FontSize = 22,
            Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        box.Children.Add(placeholder);

        // An absent or unsafe address leaves only the placeholder, and no download is started.
        if (uri != null && TravelCards.IsSafeWebUri(uri))
        {
            // Decode near display size, not full resolution, to keep memory flat in long lists.
            var decodeWidth = width is double w ? (int)Math.Ceiling(w * 2) : 720;
            var source = new BitmapImage(uri) { DecodePixelWidth = decodeWidth };
            // The image starts fully transparent, so the placeholder stays visible while the
            // download is in progress.
            var image = new Image
            {
                Source = source,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                Opacity = 0,
            };
            // Only a successful load reveals the photo and hides the placeholder.
            source.ImageOpened += (_, _) =>
            {
                image.Opacity = 1;
                placeholder.Visibility = Visibility.Collapsed;
            };
            // On failure only the image is collapsed, so the placeholder that was never hidden
            // stays as the fallback.
            source.ImageFailed += (_, _) => image.Visibility = Visibility.Collapsed;
            box.Children.Add(image);
        }

        return new Border { Child = box, CornerRadius = new CornerRadius(radius) };
    }

    /// <summary>Photo with an availability/badge chip clamped to its top-left - the status
    /// sits on the image, never at the card's own corner.</summary>
    public static Grid PhotoWithBadge(ProductOption product, double? width, double height, double radius)
    {
        // The holder takes the same size as the photo, so the chip added later sits in the same
        // cell and overlays the photo's top-left corner.
        var holder = new Grid { Height = height };
        if (width is double w)
        {
            holder.Width = w;
        }

        // The photo is dimmed only when the stock state is OutOfStock.
        holder.Children.Add(PhotoBox(product.Image, width, height, radius, product.Stock == StockState.Out));

        var availability = ShoppingCards.StockText(product.Stock);
        // Text from StockText takes precedence over Badge; with no stock text, an empty Badge
        // produces no chip at all.
        var label = availability ?? (product.Badge.Length > 0 ? product.Badge : null);
        if (label != null)
        {
            // The flag is true when the chip shows stock text, and it selects a neutral brush pair
            // instead of the accent pair used for promo badges.
            var out_ = availability != null;
            var chip = new Border
            {
                Padding = new Thickness(7, 2, 7, 2),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Background = ThemeBrushes.Get(out_ ? "HQPromptCardBrush" : "AccentFillColorDefaultBrush"),
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get(out_ ? "TextFillColorPrimaryBrush" : "TextOnAccentFillColorPrimaryBrush"),
                },
            };
            holder.Children.Add(chip);
        }

        return holder;
    }

    /// <summary>Price (with struck-through reference), or stock when there is no price, on
    /// the left; star rating on the right.</summary>
    public static UIElement PriceAndRatingLine(ProductOption product)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        // The star column takes the leftover width for the price, and the auto column sizes itself
        // to the rating.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var price = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var priceText = ShoppingCards.PriceText(product, null);
        if (priceText != null)
        {
            price.Children.Add(new TextBlock
            {
                Text = priceText,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            });
        }

        var wasText = ShoppingCards.WasText(product, null);
        if (wasText != null)
        {
            price.Children.Add(new TextBlock
            {
                Text = wasText,
                FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
                TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        // Stock text is used only when neither a price nor an earlier price was produced, so a
        // priced product never shows it here.
        if (price.Children.Count == 0)
        {
            var availability = ShoppingCards.StockText(product.Stock);
            if (availability != null)
            {
                price.Children.Add(new TextBlock
                {
                    Text = availability,
                    FontSize = 13,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                });
            }
        }

        grid.Children.Add(price);

        var stars = ShoppingCards.RatingText(product.Rating, null, null);
        if (stars != null)
        {
            var rating = new TextBlock
            {
                Text = "★ " + stars,
                FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The rating goes in the auto column, which keeps it pinned to the right edge while
            // the price panel stays in column 0.
            Grid.SetColumn(rating, 1);
            grid.Children.Add(rating);
        }

        return grid;
    }
}

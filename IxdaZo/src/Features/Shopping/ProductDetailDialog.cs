/*
 * Builds and shows a modal detail dialog for one ProductOption by stacking its sections top to
 * bottom in a scrollable panel and handing it to SafeDialog. ShowAsync drives the whole flow, and
 * BuildPhotoPager, KeyValueCard and OfferRow each return one finished section element. All of them
 * take brushes from ThemeBrushes and text from ShoppingCards. Every action button goes through a
 * local Submit closure that shares a submitted flag and the dialog variable, so only the first
 * click reaches onAsk. The dialog object is created last, after all content exists, and Submit
 * reads it only from click handlers that run while it is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Shopping;
using IxdaZo.Features.Travel;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Shopping;

/// <summary>Read-only detail view of one <see cref="ProductOption"/> in a <see cref="ContentDialog"/>: a photo
/// gallery (a single photo shows on its own; several show a paged carousel with a “1 / N” counter), an info card
/// (brand, title, price/was, rating/stock/delivery, badge), the chosen options, the “Why it fits” / caution bullets,
/// a “Where to buy” card carrying the main price + every compared store offer (each deep-linked), the details, and
/// offer actions — Buy or Notify Me, plus a Notify Me of a Price Drop action on a buyable product showing a price.
/// Shows “Asked” instead of the action buttons when an offer has already been asked. Each action closes the dialog
/// and raises the host's hook exactly once (later actions are ignored). Carries
/// `AutomationProperties.AutomationId "shopping.page"` on the dialog, `"shopping.asked"` on the asked marker and
/// `"shopping.buy"`/`"shopping.watch-stock"`/`"shopping.watch-price"` on the action buttons when shown.</summary>
public static class ProductDetailDialog
{
    /// <summary>Pops the detail dialog for <paramref name="product"/>. The optional <paramref name="onAsk"/> runs at
    /// most once — with the chosen offer kind — and the dialog then closes. When <paramref name="asks"/> already
    /// describes an asked offer, the action buttons are replaced by an “Asked” line. Guards a null
    /// <paramref name="xamlRoot"/>.</summary>
    public static async System.Threading.Tasks.Task ShowAsync(
        ProductOption product,
        XamlRoot? xamlRoot,
        Action<ShoppingAsk> onAsk,
        IReadOnlySet<ShoppingAsk>? asks = null)
    {
        // Without a XamlRoot the dialog has nowhere to attach, so the method returns before
        // building anything, and onAsk is never called.
        if (xamlRoot is null) return;
        // A null set counts as empty, so AskedText sees no asked offer and the action buttons can
        // appear.
        var asked = asks ?? new HashSet<ShoppingAsk>();

        // Both locals are captured by Submit; dialog stays null until the ContentDialog is created
        // just before showing.
        bool submitted = false;
        ContentDialog? dialog = null;
        void Submit(ShoppingAsk ask)
        {
            // The flag is set before Hide and the callback run, so a second click while the dialog
            // closes, or a re-entrant call from onAsk, stops here; clicking Buy and then the
            // price-drop button quickly passes only Buy to onAsk.
            if (submitted) return;
            submitted = true;
            // The null-conditional matters only if Submit ran before dialog was assigned; here it
            // is reached through button clicks, which happen while the dialog is showing.
            dialog?.Hide();
            onAsk?.Invoke(ask);
        }

        // Min and max width bound the content horizontally; height is bounded later by the
        // ScrollViewer's MaxHeight.
        var panel = new StackPanel { Spacing = 10, MinWidth = 440, MaxWidth = 560 };
        // Zero images adds no gallery at all, exactly one gets a static photo, and two or more get
        // the paged carousel.
        if (product.Images.Count == 1)
        {
            // These PhotoBox arguments match the pager's, so a lone photo and a paged photo look
            // the same.
            var photo = ShoppingUi.PhotoBox(product.Images[0], null, 220, 14, false);
            photo.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(photo);
        }
        else if (product.Images.Count > 1)
        {
            panel.Children.Add(BuildPhotoPager(product));
        }
        // An empty brand adds no line rather than an empty TextBlock that would still take a
        // Spacing gap.
        if (product.Brand.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = product.Brand, FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = product.Title, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
        });
        // Price row — only added when something in it shows.
        var priceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Price, old price and badge are each optional on their own, so the row may hold any mix
        // of them, for example only a badge.
        var price = ShoppingCards.PriceText(product);
        if (price is not null)
        {
            priceRow.Children.Add(new TextBlock
            {
                Text = price, FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            });
        }
        var was = ShoppingCards.WasText(product);
        if (was is not null)
        {
            priceRow.Children.Add(new TextBlock
            {
                Text = was, FontSize = 14, Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
                TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        if (product.Badge.Length > 0)
        {
            priceRow.Children.Add(new TextBlock
            {
                Text = product.Badge, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get("HQTintTextBrush"), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // The row is added only when something is in it, which avoids an empty element and its
        // extra spacing in the outer stack.
        if (priceRow.Children.Count > 0) panel.Children.Add(priceRow);
        // Rating, stock and delivery share one line.
        var infoParts = new List<string>();
        // Only present parts are joined with " · "; if RatingText yields R, stock text is null and
        // Delivery is "Tomorrow", the line reads "★ R · Tomorrow".
        var rating = ShoppingCards.RatingText(product.Rating, product.Reviews);
        if (rating is not null) infoParts.Add("★ " + rating);
        var stock = ShoppingCards.StockText(product.Stock);
        if (stock is not null) infoParts.Add(stock);
        if (product.Delivery.Length > 0) infoParts.Add(product.Delivery);
        if (infoParts.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", infoParts), FontSize = 13,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap,
            });
        }
        // Options reuse the specs layout; the guard keeps KeyValueCard from producing an empty
        // card.
        if (product.Options.Count > 0)
        {
            panel.Children.Add(KeyValueCard(product.Options.Select(o => (o.Name, o.Value))));
        }

        // Once AskedText yields a line, the action buttons are left out entirely, so no further
        // ask can be raised from this dialog.
        var askedLine = ShoppingCards.AskedText(asked);
        if (askedLine is not null)
        {
            var askedMarker = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 4),
                Children =
                {
                    new FontIcon
                    {
                        Glyph = "\uE73E", FontSize = 14,
                        Foreground = ThemeBrushes.Get("HQTintTextBrush"),
                    },
                    new TextBlock
                    {
                        Text = askedLine, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    },
                },
            };
            // These automation ids are the hooks named in the class summary for locating elements.
            AutomationProperties.SetAutomationId(askedMarker, "shopping.asked");
            panel.Children.Add(askedMarker);
        }
        else if (onAsk is not null)
        {
            // This runs only when nothing is asked and onAsk is non-null; the main ask, button
            // label and automation id all follow the same Buyable flag.
            var mainAsk = product.Buyable ? ShoppingAsk.Buy : ShoppingAsk.WatchStock;
            var watchButton = new Button
            {
                Content = product.Buyable ? "Buy" : "Notify Me",
                Style = ThemeBrushes.Res<Style>("AccentButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(18),
                MinHeight = 38,
                FontWeight = FontWeights.SemiBold,
            };
            AutomationProperties.SetAutomationId(watchButton,
                product.Buyable ? "shopping.buy" : "shopping.watch-stock");
            // mainAsk is fixed before the handler is attached, so the submitted kind always
            // matches the label shown.
            watchButton.Click += (_, _) => Submit(mainAsk);
            panel.Children.Add(watchButton);
            // The price-drop action needs both a buyable product and a known price; a buyable
            // product with a null Price shows only Buy.
            if (product.Buyable && product.Price.HasValue)
            {
                var priceButton = new Button
                {
                    Content = "Notify Me of a Price Drop",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    CornerRadius = new CornerRadius(18),
                    MinHeight = 36,
                    FontWeight = FontWeights.SemiBold,
                };
                AutomationProperties.SetAutomationId(priceButton, "shopping.watch-price");
                priceButton.Click += (_, _) => Submit(ShoppingAsk.WatchPrice);
                panel.Children.Add(priceButton);
            }
        }

        // The section appears when either list has items, with reasons first and then cautions,
        // each drawn with its own icon and brush.
        if (product.Why.Count > 0 || product.Caution.Count > 0)
        {
            panel.Children.Add(TravelUi.SectionHeading("Why It Fits"));
            var reasonsCard = new StackPanel { Spacing = 8 };
            foreach (var reason in product.Why)
            {
                reasonsCard.Children.Add(TravelUi.BulletRow(reason, "\uE73E", "HQGreenBrush"));
            }
            foreach (var caution in product.Caution)
            {
                reasonsCard.Children.Add(TravelUi.BulletRow(caution, "\uE7BA", "HQOrangeBrush"));
            }
            panel.Children.Add(TravelUi.SectionCard(reasonsCard));
        }

        // This section is always added, because the main offer row is built from the product's own
        // fields even when Offers is empty.
        panel.Children.Add(TravelUi.SectionHeading("Where to Buy"));
        // The main offer (price + link + stock + delivery) followed by every compared store — main first, in order.
        var offers = new List<ProductOffer>(1 + product.Offers.Count)
        {
            new(product.Store, product.Url, product.Price, product.Was, product.Stock, product.Delivery),
        };
        // Compared offers keep their given order after the main offer; the list's capacity is
        // sized for exactly these entries.
        offers.AddRange(product.Offers);
        var offersList = new StackPanel { Spacing = 4 };
        for (int i = 0; i < offers.Count; i++)
        {
            // Dividers go between rows only, so three offers produce two dividers.
            if (i > 0)
            {
                offersList.Children.Add(new Border
                {
                    Height = 1, Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush"),
                });
            }
            // Only the first row, the main offer, is quiet, so its stock and delivery are not
            // repeated beneath it; the info line above already shows them.
            offersList.Children.Add(OfferRow(offers[i], product.Currency, quiet: i == 0));
        }
        panel.Children.Add(TravelUi.SectionCard(offersList));

        if (product.Specs.Count > 0)
        {
            panel.Children.Add(TravelUi.SectionHeading("Details"));
            panel.Children.Add(KeyValueCard(product.Specs.Select(s => (s.Label, s.Value))));
        }

        // Horizontal scrolling is disabled so content wraps inside the panel width; vertical
        // scrolling starts past 580.
        var scroll = new ScrollViewer
        {
            Content = panel, MaxHeight = 580,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };

        // Assigning dialog here is what lets Submit's Hide reach it; the title is derived from the
        // main store.
        dialog = new ContentDialog
        {
            Title = TravelUi.DialogTitle(product.Store), Content = scroll, CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "shopping.page");

        // The dialog is displayed through SafeDialog, and the method finishes when that awaited
        // call returns.
        await SafeDialog.ShowAsync(xamlRoot, dialog);
    }

    // ---- photo pager

    /// <remarks>Shows <c>product.Images[index]</c> one at a time (via <see cref="ShoppingUi.PhotoBox"/>) with a
    /// centred “1 / N” counter and prev/next buttons that are enabled only when there is a photo that way; each
    /// switch re-renders the photo slot and re-syncs the counter + button states.
    /// Only built for <c>product.Images.Count &gt;= 2</c> — a single photo takes the static path above.</remarks>
    private static UIElement BuildPhotoPager(ProductOption product)
    {
        var panel = new StackPanel { Spacing = 6 };

        var photoHost = new Grid();
        var counter = new TextBlock
        {
            FontSize = 12, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var prev = new Button { Content = "‹ Prev", CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 4, 10, 4) };
        var next = new Button { Content = "Next ›", CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 4, 10, 4) };

        // count is fixed when the pager is built, and index is shared by Show and both click
        // handlers.
        int count = product.Images.Count;
        int index = 0;
        void Show(int i)
        {
            // Out-of-range requests are ignored; with three photos, Show(3) or Show(-1) changes
            // nothing.
            if (i < 0 || i >= count) return;
            index = i;
            // Clearing first keeps exactly one photo in the host after every switch.
            photoHost.Children.Clear();
            var photo = ShoppingUi.PhotoBox(product.Images[index], null, 220, 14, false);
            photo.HorizontalAlignment = HorizontalAlignment.Stretch;
            photoHost.Children.Add(photo);
            // The counter is one-based: index 0 of 3 reads "1 / 3", with prev disabled and next
            // enabled.
            counter.Text = $"{index + 1} / {count}";
            prev.IsEnabled = index > 0;
            next.IsEnabled = index < count - 1;
        }
        // The lambdas read index when clicked, not when subscribed, so every click steps from the
        // current photo.
        prev.Click += (_, _) => Show(index - 1);
        next.Click += (_, _) => Show(index + 1);

        // Three columns: prev sized to content, a star column that centres the counter, and next
        // sized to content; prev keeps the default column 0.
        var nav = new Grid { ColumnSpacing = 8 };
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nav.Children.Add(prev);
        Grid.SetColumn(counter, 1);
        nav.Children.Add(counter);
        Grid.SetColumn(next, 2);
        nav.Children.Add(next);

        panel.Children.Add(photoHost);
        panel.Children.Add(nav);
        // The initial Show sets the photo, the counter text and both enabled states; without it
        // the pager would start empty, with a blank counter and both buttons enabled.
        Show(0);
        return panel;
    }

    // ---- cards

    /// <summary>A card of <c>value</c>-heavy rows (name → value, value wrapping right-aligned beside the name) — the
    /// chosen options and the specs share this layout. Call sites guard an empty list.</summary>
    private static UIElement KeyValueCard(IEnumerable<(string Label, string Value)> pairs)
    {
        var card = new StackPanel { Spacing = 6 };
        // The first flag puts dividers only between rows; three pairs give three rows and two
        // dividers.
        bool first = true;
        foreach (var (label, value) in pairs)
        {
            if (!first)
            {
                card.Children.Add(new Border
                {
                    Height = 1, Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush"),
                });
            }
            first = false;
            // Values sit in the star column, wrapping and right-aligned, while labels take their
            // natural width, so a long label narrows the space for its value.
            var valueText = new TextBlock
            {
                Text = value, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            };
            Grid.SetColumn(valueText, 1);
            card.Children.Add(new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children =
                {
                    new TextBlock
                    {
                        Text = label, FontSize = 13,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    },
                    valueText,
                },
            });
        }
        // The card is wrapped in the shared section card; an empty sequence would yield an empty
        // card, which is why callers check counts first.
        return TravelUi.SectionCard(card);
    }

    /// <summary>One store offer: store name + price (+ struck-through previous price) on a top row with a right
    /// chevron, then — unless <paramref name="quiet"/> — a stock/delivery line. The whole row deep-links the store
    /// through <see cref="ShoppingUi.OpenSafeLink"/>.</summary>
    private static UIElement OfferRow(ProductOffer offer, string currency, bool quiet)
    {
        var rowStack = new StackPanel { Spacing = 2 };

        var amounts = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
        };
        // Price and old price are each optional; with neither, amounts stays empty but still holds
        // its grid column.
        if (offer.Price is { } amount)
        {
            amounts.Children.Add(new TextBlock
            {
                Text = ShoppingCards.FormatPrice(amount, currency), FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            });
        }
        if (offer.Was is { } previous)
        {
            amounts.Children.Add(new TextBlock
            {
                Text = ShoppingCards.FormatPrice(previous, currency), FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
                TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough,
            });
        }
        // The store name takes the star column and wraps, while amounts and chevron keep their
        // natural widths on the right.
        Grid.SetColumn(amounts, 1);
        var chevron = new FontIcon
        {
            Glyph = "\uE8A7", FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chevron, 2);

        var nameAmount = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children =
            {
                new TextBlock
                {
                    Text = offer.Store, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                    TextWrapping = TextWrapping.Wrap,
                },
                amounts,
                chevron,
            },
        };
        rowStack.Children.Add(nameAmount);
        // Quiet rows show only the top line; other rows add stock and delivery joined with " · "
        // when either is present.
        if (!quiet)
        {
            var details = new List<string>();
            var offerStock = ShoppingCards.StockText(offer.Stock);
            if (offerStock is not null) details.Add(offerStock);
            if (offer.Delivery.Length > 0) details.Add(offer.Delivery);
            if (details.Count > 0)
            {
                rowStack.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", details), FontSize = 12,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap,
                });
            }
        }
        // The whole row is the button content, and both stretch settings make the full width
        // clickable.
        var button = new Button
        {
            Content = rowStack, Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(4, 6, 4, 6),
        };
        // Every click opens the offer's own Url; this is separate from Submit, so it neither
        // closes the dialog nor calls onAsk.
        button.Click += (_, _) => ShoppingUi.OpenSafeLink(offer.Url);
        return button;
    }
}

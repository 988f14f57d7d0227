/*
 * Builds and shows a modal detail sheet for one hotel offer entirely in code, with no XAML.
 * ShowAsync stacks section cards from top to bottom: the photo or gallery, the name, rating and
 * price header with pills, location, address, amenities, then the why and caution lists and the
 * action row. It wraps them in a height-capped ScrollViewer inside a ContentDialog shown through
 * SafeDialog.ShowAsync. BuildGallery runs only when there is more than one image and keeps the
 * current photo index in closure state. The Book and Watch handlers share a local submitted flag
 * and the dialog variable, which they capture before the dialog exists. Each hides the dialog and
 * then raises at most one ask per showing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Taltedex.Core.Shopping;
using Taltedex.Core.Travel;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace IxdaZo.Features.Travel;

/// <summary>
/// The hotel detail dialog.
/// Hero photo with a click-through gallery of thumbnails, star badge +
/// rating line, location, the full Why List / Amenities / Things-to-Note, the openable
/// Address row and the Book / Watch / Open-Site buttons — whose actions call
/// <paramref name="onAsk"/> with the matching <see cref="TravelAsk"/>.
///
/// <r>asks</r> drives the action row: asks already raised show as read-only
/// footnotes instead of buttons. With <r>bookingLocked</r> and no booking asked for,
/// the Book button is not shown.
/// </summary>
public static class HotelDetailDialog
{
    /// <summary>
    /// Completes once SafeDialog.ShowAsync returns for this dialog. A null onAsk removes the Book
    /// and Watch buttons, leaving only Open Site and any footnotes for asks already raised.
    /// </summary>
    public static async Task ShowAsync(
        HotelOption hotel,
        XamlRoot? xamlRoot,
        Action<TravelAsk>? onAsk,
        IReadOnlySet<TravelAsk>? asks = null,
        bool bookingLocked = false)
    {
        // Without a XamlRoot the ContentDialog has nothing to attach to, so the method returns
        // quietly and no ask is ever raised.
        if (xamlRoot is null) return;
        // A null asks set counts as empty, so every action allowed by bookingLocked and onAsk
        // appears as a button. The set is only read here and never changed.
        var state = asks ?? new HashSet<TravelAsk>();

        // Dismissal guard: the buttons hide the dialog themselves BEFORE raising asks,
        // and a second click sees the flag already set and doesn't raise a duplicate ask.
        var submitted = false;
        // Declared before the handlers so the Book and Watch closures can capture it. It is
        // assigned further down, before the dialog is shown, so it is already set by the time a
        // click can happen.
        ContentDialog? dialog = null;

        // The width bounds keep wrapped text and stretched buttons between 460 and 580 pixels
        // whatever the hotel content is.
        var root = new StackPanel { Spacing = 12, MinWidth = 460, MaxWidth = 580 };

        // Hero photo: a single image stays a plain photo box;
        // several get the click-through gallery.
        if (hotel.Images.Count == 1)
        {
            // With no images neither photo branch runs, and the sheet opens directly on the header
            // card.
            var hero = TravelUi.PhotoBox(hotel.Images[0], null, 210, "\uE707", 14);
            hero.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Uses the same id pattern as the gallery thumbnails, so the id ending in photo.0
            // exists whichever branch runs.
            AutomationProperties.SetAutomationId(hero, "travel.hotel.photo.0");
            root.Children.Add(hero);
        }
        else if (hotel.Images.Count > 1)
        {
            // Reached only for two or more images, so the gallery's first ShowAt always has a
            // valid index.
            root.Children.Add(BuildGallery(hotel));
        }

        var main = new StackPanel { Spacing = 8 };

        // Name + rating line on the left, nightly price on the right.
        var headerGrid = new Grid { ColumnSpacing = 12 };
        // The star column takes the remaining width so a long name wraps, while the Auto price
        // column sizes to its widest price line.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 4 };
        left.Children.Add(new TextBlock
        {
            Text = hotel.Name,
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        // Optional parts are collected and joined with " · ". For example Stars 4, Rating 8.46,
        // Reviews 1203, Neighborhood "Old Town" and an empty Distance give "★★★★ · 8.5 (1203) ·
        // Old Town".
        var sub = new List<string>();
        // One star character per star, so the badge's length equals the star count.
        if (hotel.Stars is { } stars) sub.Add(new string('★', stars));
        // F1 with the invariant culture rounds to one decimal with a dot separator in every
        // locale. The review count in parentheses appears only when Reviews is set.
        if (hotel.Rating is { } rating)
            sub.Add(rating.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) +
                    (hotel.Reviews is { } reviews ? $" ({reviews})" : ""));
        // Text fields count as absent when they are empty.
        if (hotel.Neighborhood.Length > 0) sub.Add(hotel.Neighborhood);
        if (hotel.Distance.Length > 0) sub.Add(hotel.Distance);
        // When no optional part is present, the secondary line is left out entirely rather than
        // shown blank.
        if (sub.Count > 0)
        {
            left.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", sub),
                FontSize = 12.5,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        headerGrid.Children.Add(left);

        // Each price line is optional. If the nightly, total and previous prices are all missing,
        // this column stays empty.
        var rightCol = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        if (hotel.PricePerNight is { } ppn)
        {
            // The nightly price gets the "/nt" suffix and the largest, bold text, so it is read
            // first.
            rightCol.Children.Add(new TextBlock
            {
                Text = ShoppingCards.FormatPrice(ppn, hotel.Currency) + "/nt",
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        }
        if (hotel.TotalPrice is { } total)
        {
            rightCol.Children.Add(new TextBlock
            {
                Text = ShoppingCards.FormatPrice(total, hotel.Currency) + " total",
                FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        }
        // The previous price is drawn struck through in the tertiary colour. It is shown whenever
        // set and is not compared with the current price.
        if (hotel.Was is { } was)
        {
            rightCol.Children.Add(new TextBlock
            {
                Text = ShoppingCards.FormatPrice(was, hotel.Currency),
                FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
                TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough,
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        }
        // Column 1 is the Auto column, so the prices stay right-aligned beside the wrapping name.
        Grid.SetColumn(rightCol, 1);
        headerGrid.Children.Add(rightCol);
        main.Children.Add(headerGrid);

        // Pills: the deal badge, cancellation, breakfast.
        if (hotel.Badge.Length > 0 || hotel.Cancellation.Length > 0 || hotel.Breakfast.Length > 0)
        {
            // The flow panel wraps pills onto new lines. Only the deal badge is tinted.
            var pillFlow = new TravelFlowPanel { Spacing = 8, LineSpacing = 8 };
            if (hotel.Badge.Length > 0) pillFlow.Children.Add(TravelUi.Pill(hotel.Badge, accent: true));
            if (hotel.Cancellation.Length > 0) pillFlow.Children.Add(TravelUi.Pill(hotel.Cancellation));
            if (hotel.Breakfast.Length > 0) pillFlow.Children.Add(TravelUi.Pill(hotel.Breakfast));
            main.Children.Add(pillFlow);
        }
        // The header card is always added, because the name is shown even when every optional
        // field is empty.
        root.Children.Add(TravelUi.SectionCard(main));

        // Coordinates row with an "Open in Maps" link.
        if (hotel.Latitude is { } lat && hotel.Longitude is { } lng)
        {
            // The location card needs both coordinates. A latitude without a longitude, or the
            // reverse, shows nothing.
            var locRow = new Grid { ColumnSpacing = 12 };
            locRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            locRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var coords = new StackPanel { Spacing = 3 };
            coords.Children.Add(TravelUi.SectionHeading("LOCATION", "TextFillColorSecondaryBrush"));
            // Four decimals with the invariant culture, for example 48.856613 and 2.352222 show as
            // "48.8566, 2.3522". The text is selectable so it can be copied.
            coords.Children.Add(new TextBlock
            {
                Text = $"{lat.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}, {lng.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}",
                FontSize = 13,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                IsTextSelectionEnabled = true,
            });
            locRow.Children.Add(coords);
            var mapsBtn = new Button { Content = "Open in Maps", CornerRadius = new CornerRadius(16), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(mapsBtn, "travel.hotel.map");
            mapsBtn.Click += (_, _) =>
            {
                // The query is built at click time. Trim drops the trailing space when the address
                // is empty, and EscapeDataString percent-encodes spaces and reserved characters
                // for the query string.
                var query = Uri.EscapeDataString((hotel.Name + " " + hotel.Address).Trim());
                // FormattableString.Invariant keeps the F6 coordinates dot-separated in every
                // locale, so 48.8566134 becomes 48.856613. If TryCreate fails, the click does
                // nothing.
                if (Uri.TryCreate(FormattableString.Invariant($"https://www.bing.com/maps?cp={lat:F6}~{lng:F6}&lvl=15&q={query}"), UriKind.Absolute, out var mapUri))
                    TravelUi.OpenSafeLink(mapUri);
            };
            Grid.SetColumn(mapsBtn, 1);
            locRow.Children.Add(mapsBtn);
            root.Children.Add(TravelUi.SectionCard(locRow));
        }

        // Address row: a selectable address with a Copy action.
        if (hotel.Address.Length > 0)
        {
            // Three columns: an Auto icon, the address taking the remaining width so it wraps, and
            // the Auto copy button.
            var addrRow = new Grid { ColumnSpacing = 10 };
            addrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            addrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addrRow.Children.Add(new FontIcon
            {
                Glyph = "\uE707",
                FontSize = 15,
                Foreground = ThemeBrushes.Get("HQTintTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var addrText = new TextBlock
            {
                Text = hotel.Address,
                FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            };
            Grid.SetColumn(addrText, 1);
            addrRow.Children.Add(addrText);
            var copyBtn = new Button
            {
                Content = "Copy address",
                CornerRadius = new CornerRadius(16),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetAutomationId(copyBtn, "travel.hotel.copyAddress");
            // Shows "Copied" for 1.8 seconds and then restores the label. Each click starts its
            // own delay, so after quick repeated clicks an earlier delay can restore the label
            // before 1.8 seconds have passed since the last click.
            copyBtn.Click += async (_, _) =>
            {
                SafeClipboard.TrySetText(hotel.Address);
                copyBtn.Content = "Copied";
                // The await resumes on the UI thread's context, which lets the Content property be
                // changed again after the delay.
                await System.Threading.Tasks.Task.Delay(1800);
                copyBtn.Content = "Copy address";
            };
            Grid.SetColumn(copyBtn, 2);
            addrRow.Children.Add(copyBtn);
            root.Children.Add(TravelUi.SectionCard(addrRow));
        }

        // Amenities appear as one wrapped line joined with " · " rather than one row each.
        if (hotel.Amenities.Count > 0)
        {
            var amenities = new StackPanel { Spacing = 6 };
            amenities.Children.Add(TravelUi.SectionHeading("AMENITIES", "TextFillColorSecondaryBrush"));
            amenities.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", hotel.Amenities),
                FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            });
            root.Children.Add(TravelUi.SectionCard(amenities));
        }

        // The why and caution lists share one card and appear only when at least one list is
        // non-empty.
        if (hotel.Why.Count > 0 || hotel.Caution.Count > 0)
        {
            var extra = new StackPanel { Spacing = 6 };
            if (hotel.Why.Count > 0)
            {
                extra.Children.Add(TravelUi.SectionHeading("WHY IT FITS", "TextFillColorSecondaryBrush"));
                foreach (var w in hotel.Why) extra.Children.Add(TravelUi.BulletRow(w, "\uE73E", "HQGreenBrush"));
            }
            if (hotel.Caution.Count > 0)
            {
                var cHead = TravelUi.SectionHeading("THINGS TO NOTE", "HQOrangeBrush");
                // The top margin separates the caution heading only when a why list sits above it.
                if (hotel.Why.Count > 0) cHead.Margin = new Thickness(0, 6, 0, 0);
                extra.Children.Add(cHead);
                foreach (var c in hotel.Caution) extra.Children.Add(TravelUi.BulletRow(c, "\uE7BA", "HQOrangeBrush"));
            }
            root.Children.Add(TravelUi.SectionCard(extra));
        }

        // Actions. Asks already raised stay as read-only footnotes.
        var actions = new StackPanel { Spacing = 8 };
        // A booking already requested always shows as a read-only footnote, whether or not booking
        // is locked or onAsk is set.
        if (state.Contains(TravelAsk.Book))
        {
            var booked = TravelUi.SectionCard(TravelUi.BulletRow("Booking requested", "\uE73E", "TextFillColorSecondaryBrush"));
            AutomationProperties.SetAutomationId(booked, "travel.hotel.booked");
            actions.Children.Add(booked);
        }
        // Once booking is locked, the Book button is not shown; Watch/Open-Site stay.
        else if (!bookingLocked && onAsk is not null)
        {
            // When the nightly price is known, the label reads "Book Hotel · <formatted
            // price>/nt", using the same formatting as the header.
            var primary = new Button
            {
                Content = "Book Hotel" + (hotel.PricePerNight is { } priceValue
                    ? " · " + ShoppingCards.FormatPrice(priceValue, hotel.Currency) + "/nt"
                    : ""),
                Style = ThemeBrushes.Res<Style>("AccentButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(18),
                MinHeight = 38,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
            AutomationProperties.SetAutomationId(primary, "travel.hotel.book");
            primary.Click += (_, _) =>
            {
                // The submitted flag is shared by Book and Watch, so after either fires once,
                // every later click on both is ignored.
                if (submitted) return;
                submitted = true;
                // The flag is set before Hide and onAsk. A second click while the dialog is hiding
                // returns early, and the dialog is already closing when the caller receives the
                // ask.
                dialog?.Hide();
                onAsk(TravelAsk.Book);
            };
            actions.Children.Add(primary);
        }
        // Two equal columns: Watch or its footnote in column 0 and Open Site in column 1. Column 0
        // stays empty when onAsk is null and no watch was asked for.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (state.Contains(TravelAsk.WatchPrice))
        {
            // With no column set, the footnote sits in column 0, in the same place as the Watch
            // button.
            row.Children.Add(TravelUi.SectionCard(TravelUi.BulletRow("Watching rate", "\uEA8F", "TextFillColorSecondaryBrush")));
        }
        else if (onAsk is not null)
        {
            var watch = new Button
            {
                Content = "Watch Rate",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(18),
                MinHeight = 36,
            };
            AutomationProperties.SetAutomationId(watch, "travel.hotel.watch");
            watch.Click += (_, _) =>
            {
                if (submitted) return;
                submitted = true;
                // Follows the same hide-then-ask order as Book.
                dialog?.Hide();
                onAsk(TravelAsk.WatchPrice);
            };
            row.Children.Add(watch);
        }
        var open = new Button
        {
            Content = "Open Site",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(18),
            MinHeight = 36,
        };
        AutomationProperties.SetAutomationId(open, "travel.hotel.site");
        // Open Site does not check submitted and does not close the dialog, so it can be clicked
        // any number of times.
        open.Click += (_, _) => TravelUi.OpenSafeLink(hotel.Url);
        Grid.SetColumn(open, 1);
        row.Children.Add(open);
        actions.Children.Add(row);
        root.Children.Add(actions);

        // The 580 maximum height makes long content scroll. Horizontal scrolling is disabled so
        // text wraps to the dialog width.
        var scroll = new ScrollViewer
        {
            Content = root,
            MaxHeight = 580,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };

        // Assigning the captured variable here is what lets the earlier handlers' dialog?.Hide()
        // reach this instance.
        dialog = new ContentDialog
        {
            Title = TravelUi.DialogTitle(hotel.Name),
            Content = scroll,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "travel.hotel.sheet");
        // Awaiting here keeps ShowAsync pending until the dialog is dismissed, either by Close or
        // by a Book or Watch hide.
        await SafeDialog.ShowAsync(xamlRoot, dialog);
    }

    /// <summary>
    /// Click-through photo gallery: a big hero (reusing <see cref="TravelUi.PhotoBox"/>)
    /// with a "N / M" counter and prev/next buttons, over a horizontally scrolling row of
    /// thumbnail buttons. Images come from <see cref="HotelOption.Images"/>.
    /// </summary>
    private static UIElement BuildGallery(HotelOption hotel)
    {
        // The hero host, navigation row and thumbnail strip are stacked in that order. All three
        // are driven by the single ShowAt function below.
        var stack = new StackPanel { Spacing = 8 };

        var heroHost = new Grid();
        var counterLabel = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var prevBtn = new Button { Content = "‹ Prev", CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 4, 10, 4) };
        var nextBtn = new Button { Content = "Next ›", CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 4, 10, 4) };

        var image = hotel.Images;
        var count = image.Count;
        // The current index lives in a closure shared by ShowAt and the Prev and Next handlers, so
        // every control sees the same position.
        var index = 0;

        // Ignores out-of-range targets, then rebuilds the hero and updates the counter and
        // buttons. With three images, ShowAt(2) gives "3 / 3", enables Prev and disables Next.
        void ShowAt(int next)
        {
            if (next < 0 || next >= count) return;
            index = next;
            // Clearing first keeps exactly one hero in the host after repeated navigation.
            heroHost.Children.Clear();
            var hero = TravelUi.PhotoBox(image[index], null, 200, "\uE707", 14);
            hero.HorizontalAlignment = HorizontalAlignment.Stretch;
            heroHost.Children.Add(hero);
            counterLabel.Text = $"{index + 1} / {count}";
            prevBtn.IsEnabled = index > 0;
            nextBtn.IsEnabled = index < count - 1;
        }

        // The handlers read index at click time, so they always step from the photo currently
        // shown.
        prevBtn.Click += (_, _) => ShowAt(index - 1);
        nextBtn.Click += (_, _) => ShowAt(index + 1);

        var nav = new Grid { ColumnSpacing = 8 };
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nav.Children.Add(prevBtn);
        counterLabel.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(counterLabel, 1);
        nav.Children.Add(counterLabel);
        Grid.SetColumn(nextBtn, 2);
        nav.Children.Add(nextBtn);

        var thumbs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        for (var i = 0; i < count; i++)
        {
            // A for loop's variable is shared across iterations, so without this copy every
            // thumbnail would capture the final value of i.
            var target = i;
            var thumb = new Button
            {
                Content = TravelUi.PhotoBox(image[i], 56, 42, "\uE707", 8),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
            };
            // Thumbnail ids count from 0, matching the id given to a lone hero photo.
            AutomationProperties.SetAutomationId(thumb, $"travel.hotel.photo.{i}");
            thumb.Click += (_, _) => ShowAt(target);
            thumbs.Children.Add(thumb);
        }

        stack.Children.Add(heroHost);
        stack.Children.Add(nav);
        // Only horizontal scrolling is enabled, so many thumbnails stay on one row instead of
        // growing the dialog's height.
        stack.Children.Add(new ScrollViewer
        {
            Content = thumbs,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        // The first call fills the empty hero, sets "1 / N" and disables Prev. Before it runs, the
        // hero host and counter are blank.
        ShowAt(0);
        return stack;
    }
}

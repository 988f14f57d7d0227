/*
 * Builds a scrollable pop-up for one flight offer in code and shows it on the given XAML root.
 * ShowAsync stacks section cards in a fixed order: a header with times and prices, one stanza per
 * leg, a foldable rules card, the fits-and-cautions verdict, then the ask buttons. Any section
 * whose source fields are all empty is skipped. Asks already in the passed set are drawn as status
 * cards instead of buttons. Book and Watch go through a local Submit that hides the dialog and
 * reports the ask to the caller at most once, while Open Site only opens the offer's link and
 * leaves the dialog up.
 */
using System.Linq;
using Taltedex.Core.Shopping;
using Taltedex.Core.Travel;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Travel;

/// <summary>Tapping a Flight card opens this dialog: itinerary, bags, changes, refunds, the verdict
/// and the two booking asks.</summary>
public static class FlightDetailDialog
{
    /// <summary>
    /// asks lists requests already made for this offer, and each one turns its button into a status
    /// line. bookingLocked removes only the Book button, not Watch. When onAsk is null, neither a
    /// Book nor a Watch button is created.
    /// </summary>
    public static async Task ShowAsync(FlightOption flight, Microsoft.UI.Xaml.XamlRoot xamlRoot,
                                       Action<TravelAsk> onAsk,
                                       IReadOnlySet<TravelAsk>? asks = null,
                                       bool bookingLocked = false)
    {
        // With no root there is nothing to host the dialog, so the call returns without showing
        // anything or invoking onAsk.
        if (xamlRoot is null) return;
        // A null asks set counts as no earlier requests, so every available button is shown.
        var states = asks ?? new HashSet<TravelAsk>();
        // submitted and dialog are captured by Submit. dialog stays null while the buttons are
        // built and is assigned just before showing, which is why Submit hides it through a
        // null-conditional call.
        bool submitted = false;
        ContentDialog? dialog = null;
        // Submit accepts only the first ask. A second click on Book or Watch while the dialog is
        // closing stops at the submitted check, so onAsk fires at most once per ShowAsync call,
        // and the dialog is hidden before the callback runs.
        void Submit(TravelAsk ask)
        {
            if (submitted) return;
            submitted = true;
            dialog?.Hide();
            onAsk?.Invoke(ask);
        }

        // These widths bound the dialog body horizontally; the scroller further down caps its
        // height.
        var content = new StackPanel { Spacing = 12, MinWidth = 440, MaxWidth = 560 };

        // Header — airline/flight number · big times · duration · stops above (left), price below (right).
        var head = new Grid { ColumnSpacing = 12 };
        // The star column gives the left text all leftover width, and the auto column is sized to
        // fit the price stack.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 3 };
        // The separator and flight number are added only when the number is non-empty, so an offer
        // with no number shows just the airline.
        left.Children.Add(new TextBlock
        {
            Text = flight.Airline + (flight.FlightNumber.Length > 0 ? " · " + flight.FlightNumber : ""),
            FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        left.Children.Add(new TextBlock { Text = flight.DepartTime + " – " + flight.ArriveTime, FontSize = 18, FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap });
        // Empty fields are filtered out before joining, so no doubled separators appear. For
        // example, a duration and a cabin with empty stops and fare tier give "duration · cabin".
        // If all four are empty, the line is left out.
        string firstLine = string.Join(" · ", new[] { flight.Duration, flight.StopsLabel, flight.Cabin, flight.FareTier }.Where(s => s.Length > 0));
        if (firstLine.Length > 0)
            left.Children.Add(new TextBlock { Text = firstLine, FontSize = 12.5,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap });
        head.Children.Add(left);
        var right = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(new TextBlock { Text = ShoppingCards.FormatPrice(flight.Price, flight.Currency),
            FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Right });
        // The earlier price appears struck through only when Was has a value, and it uses the same
        // currency as the current price.
        if (flight.Was is { } was)
            right.Children.Add(new TextBlock { Text = ShoppingCards.FormatPrice(was, flight.Currency), FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
                TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough,
                HorizontalAlignment = HorizontalAlignment.Right });
        if (flight.Badge.Length > 0)
        {
            var pill = TravelUi.Pill(flight.Badge, accent: true);
            pill.HorizontalAlignment = HorizontalAlignment.Right;
            right.Children.Add(pill);
        }
        // Placing the price stack in column 1 keeps it in the auto-width column at the right edge.
        Grid.SetColumn(right, 1);
        head.Children.Add(right);
        content.Children.Add(TravelUi.SectionCard(head));

        // Itinerary — one stanza per leg with its operator and any layover.
        if (flight.Segments.Count > 0)
        {
            var it = new StackPanel { Spacing = 8 };
            it.Children.Add(TravelUi.SectionHeading("ITINERARY", "TextFillColorSecondaryBrush"));
            // Legs are listed in the order of flight.Segments, with no sorting.
            for (int i = 0; i < flight.Segments.Count; i++)
            {
                var leg = flight.Segments[i];
                // A divider goes before every leg but the first, so n legs get n − 1 dividers;
                // three legs get two.
                if (i > 0) it.Children.Add(new Microsoft.UI.Xaml.Controls.Border
                {
                    Height = 1, Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush"),
                });

                var legRow = new Grid { ColumnSpacing = 8 };
                legRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                legRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                legRow.Children.Add(new TextBlock { Text = leg.Origin + " → " + leg.Destination, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush") });
                if (leg.Duration.Length > 0)
                {
                    var dur = new TextBlock { Text = leg.Duration, FontSize = 12.5,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") };
                    Grid.SetColumn(dur, 1); legRow.Children.Add(dur);
                }
                it.Children.Add(legRow);
                // Operator text is added only when the leg has a flight number, so a leg with an
                // airline but no number shows its times alone.
                string op = leg.FlightNumber.Length > 0 ? " · " + leg.Airline + " " + leg.FlightNumber : "";
                it.Children.Add(new TextBlock { Text = leg.DepartTime + " – " + leg.ArriveTime + op, FontSize = 12.5,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap });
                // The layover text follows the leg it belongs to, and a leg with an empty layover
                // adds no line.
                if (leg.Layover.Length > 0)
                    it.Children.Add(new TextBlock { Text = leg.Layover, FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeBrushes.Get("HQOrangeBrush"), TextWrapping = TextWrapping.Wrap });
            }
            content.Children.Add(TravelUi.SectionCard(it));
        }

        // Bags / Changes / Refunds — prettier collapsible rows.
        if (flight.CarryOn.Length > 0 || flight.CheckedBag.Length > 0 || flight.ChangeRule.Length > 0 || flight.RefundRule.Length > 0)
        {
            // The card is built only if at least one of the four rule strings is non-empty, and it
            // starts expanded.
            bool rulesExpanded = true;
            var rulesContent = new StackPanel { Spacing = 8 };
            // Row skips empty values, so only the rules the offer carries are shown. Because the
            // outer check guarantees at least one value, rulesContent is never left empty.
            void Row(string glyph, string title, string value)
            {
                if (value.Length == 0) return;
                var grid = new Grid { ColumnSpacing = 10 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 13,
                    Foreground = ThemeBrushes.Get("HQTintTextBrush"),
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });

                var col = new StackPanel { Spacing = 1 };
                col.Children.Add(new TextBlock { Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") });
                col.Children.Add(new TextBlock { Text = value, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
                    Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush") });
                Grid.SetColumn(col, 1);
                grid.Children.Add(col);
                rulesContent.Children.Add(grid);
            }
            Row("\uE7B8", "Carry-on", flight.CarryOn);
            Row("\uE821", "Checked bag", flight.CheckedBag);
            Row("\uE8AB", "Changes", flight.ChangeRule);
            Row("\uE7A7", "Refunds", flight.RefundRule);

            // The chevron starts with the expanded glyph and is swapped on every toggle, together
            // with the rows' visibility.
            var chevron = new FontIcon { Glyph = "\uE70E", FontSize = 11,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") };
            var headGrid = new Grid();
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headGrid.Children.Add(TravelUi.SectionHeading("BAGS, CHANGES & REFUNDS", "TextFillColorSecondaryBrush"));
            Grid.SetColumn(chevron, 1);
            headGrid.Children.Add(chevron);
            var btn = new Button
            {
                Content = headGrid,
                Style = ThemeBrushes.Res<Microsoft.UI.Xaml.Style>("QuietButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0, 2, 0, 2),
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(btn, "travel.flight.rulesToggle");
            btn.Click += (_, __) =>
            {
                // rulesExpanded is captured by this handler and flipped on each click. Collapsing
                // only hides the rows; they are not rebuilt.
                rulesExpanded = !rulesExpanded;
                rulesContent.Visibility = rulesExpanded ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
                chevron.Glyph = rulesExpanded ? "\uE70E" : "\uE70D";
            };
            var rulesStack = new StackPanel { Spacing = 8 };
            rulesStack.Children.Add(btn);
            rulesStack.Children.Add(rulesContent);
            content.Children.Add(TravelUi.SectionCard(rulesStack));
        }

        // Verdict
        if (flight.Why.Count > 0 || flight.Caution.Count > 0)
        {
            // The verdict card appears when either list has entries, and each heading is added
            // only for a non-empty list.
            var s = new StackPanel { Spacing = 6 };
            if (flight.Why.Count > 0)
            {
                s.Children.Add(TravelUi.SectionHeading("WHY IT FITS", "TextFillColorSecondaryBrush"));
                foreach (var w in flight.Why)
                    s.Children.Add(TravelUi.BulletRow(w, "\uE73E", "HQGreenBrush"));
            }
            if (flight.Caution.Count > 0)
            {
                var noteHead = TravelUi.SectionHeading("THINGS TO NOTE", "HQOrangeBrush");
                // The extra top margin is applied only when the fits list sits above, so a card
                // with cautions alone has no gap at its top.
                if (flight.Why.Count > 0) noteHead.Margin = new Thickness(0, 6, 0, 0);
                s.Children.Add(noteHead);
                foreach (var c in flight.Caution)
                    s.Children.Add(TravelUi.BulletRow(c, "\uE7BA", "HQOrangeBrush"));
            }
            content.Children.Add(TravelUi.SectionCard(s));
        }

        // Ask actions (stacked “Book Flight”, then “Watch Fare” + “Open site”).
        var actions = new StackPanel { Spacing = 8 };
        // An earlier Book request shows a status card whether or not booking is locked. Otherwise
        // the button exists only when booking is not locked and a callback was given.
        if (states.Contains(TravelAsk.Book))
        {
            var done = TravelUi.SectionCard(TravelUi.BulletRow("Booking requested", "\uE73E", "TextFillColorSecondaryBrush"));
            AutomationProperties.SetAutomationId(done, "travel.flight.booked");
            actions.Children.Add(done);
        }
        else if (!bookingLocked && onAsk is not null)
        {
            // The button label repeats the header price, formatted by the same helper with the
            // same currency.
            var book = new Button
            {
                Content = "Book Flight · " + ShoppingCards.FormatPrice(flight.Price, flight.Currency),
                Style = ThemeBrushes.Res<Microsoft.UI.Xaml.Style>("AccentButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(18), MinHeight = 38, FontWeight = FontWeights.SemiBold,
            };
            AutomationProperties.SetAutomationId(book, "travel.flight.book");
            book.Click += (_, __) => Submit(TravelAsk.Book);
            actions.Children.Add(book);
        }

        // Two equal star columns split the row: the watch status or button sits in column 0 and
        // Open Site in column 1.
        var btnRow = new Grid { ColumnSpacing = 8 };
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The watch status or button takes column 0 by default. If onAsk is null and no watch was
        // asked, column 0 stays empty and Open Site keeps its half width.
        if (states.Contains(TravelAsk.WatchPrice))
        {
            btnRow.Children.Add(TravelUi.SectionCard(TravelUi.BulletRow("Watching fare", "\uEA8F", "TextFillColorSecondaryBrush")));
        }
        else if (onAsk is not null)
        {
            var watch = new Button { Content = "Watch Fare", HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(18), MinHeight = 36 };
            AutomationProperties.SetAutomationId(watch, "travel.flight.watch");
            watch.Click += (_, __) => Submit(TravelAsk.WatchPrice);
            btnRow.Children.Add(watch);
        }
        var doc = new Button { Content = "Open Site", HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(18), MinHeight = 36 };
        AutomationProperties.SetAutomationId(doc, "travel.flight.site");
        // Open Site calls TravelUi.OpenSafeLink and never Submit, so the dialog stays open and no
        // ask is reported.
        doc.Click += (_, __) => TravelUi.OpenSafeLink(flight.Url);
        Grid.SetColumn(doc, 1);
        btnRow.Children.Add(doc);
        actions.Children.Add(btnRow);
        content.Children.Add(actions);

        // Content taller than 560 scrolls vertically. Horizontal scrolling is disabled, so
        // wrapping text stays within the panel's width bounds.
        var scroller = new ScrollViewer { Content = content, MaxHeight = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled,
        };
        // The dialog is assigned only after every button exists, which lets Submit find and hide
        // it once it is showing.
        dialog = new ContentDialog
        {
            Title = TravelUi.DialogTitle(flight.RouteLabel),
            Content = scroller,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "travel.flight.sheet");
        // Showing goes through SafeDialog with the same root that was null-checked at the top.
        await SafeDialog.ShowAsync(xamlRoot, dialog);
    }
}

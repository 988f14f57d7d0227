/*
 * Turns an assistant tool call into an interactive travel card, or returns null when the call is
 * neither flights nor hotels or its arguments do not parse. Each builder keeps per-card state in
 * locals (an asks map and, for flights, an expanded flag) that a local Render closure captures;
 * Render clears and rebuilds the whole card. Tapping a row or tile opens a detail dialog whose
 * callback records the ask, sends a formatted chat message and calls Render again, so badges and
 * the booking lock refresh. Follow-up chips skip that state and send their text directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Model;
using Taltedex.Core.Shopping;
using Taltedex.Core.Travel;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Travel;

/// <summary>
/// Builds native cards for HQ's travel tool results: flights (tappable rows → detail) and hotels (photo tiles → detail).
/// </summary>
public static class TravelCardsView
{
    /// <summary>
    /// Until the toggle is used, the flight card shows at most this many rows; it also decides
    /// whether a toggle appears at all.
    /// </summary>
    private const int FlightsShownCollapsed = 4;
    /// <summary>
    /// Caps both card roots and the hotel scroll viewer, so a tile strip that is wider than this
    /// scrolls instead of stretching the card.
    /// </summary>
    private const double MaxCardWidth = 660;

    /// <summary>
    /// Each `when ... is { } x` guard parses and binds in one step, so a recognised name whose
    /// payload fails to parse falls through to null. A null sendMessage still lets dialogs record
    /// asks, but no message is sent.
    /// </summary>
    public static UIElement? TryBuild(ToolCall call, Action<string>? sendMessage) => call.Name switch
    {
        "show_flights" when TravelCards.ParseFlights(call) is { } flights => BuildFlights(flights, sendMessage),
        "show_hotels" when TravelCards.ParseHotels(call) is { } hotels => BuildHotels(hotels, sendMessage),
        _ => null
    };

    // ─── Flights ─────────────────────────────────────────────────────────────

    private static UIElement BuildFlights(FlightList model, Action<string>? sendMessage)
    {
        var root = new StackPanel { Spacing = 8, MaxWidth = MaxCardWidth, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(16, 6, 16, 6) };
        AutomationProperties.SetAutomationId(root, "travel.flights");
        AutomationProperties.SetName(root, $"{model.Flights.Count} flights");

        // Asks made from this card, per flight id.
        Dictionary<string, HashSet<TravelAsk>> asked = new(StringComparer.Ordinal);

        // Lives outside Render so the expanded state survives every rebuild, including rebuilds
        // caused by asks.
        bool expanded = false;
        // Called once at build time, again on each toggle click and again after each ask, so every
        // row is recreated with the current asks and lock state.
        void Render()
        {
            // Render only appends, so without this clear each rebuild would stack a second copy of
            // the card under the first.
            root.Children.Clear();
            if (model.Step.Length > 0)
            {
                var step = new TextBlock
                {
                    Text = model.Step, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.Get("HQTintTextBrush"),
                    TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis
                };
                AutomationProperties.SetAutomationId(step, "travel.flights.step");
                root.Children.Add(step);
            }
            if (model.Note.Length > 0)
                root.Children.Add(new TextBlock { Text = model.Note, FontSize = 13, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis });
            if (model.RelaxedFilters.Count > 0)
            {
                var relaxed = new TextBlock
                {
                    Text = TravelCards.RelaxedFiltersText(model), FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 3
                };
                AutomationProperties.SetAutomationId(relaxed, "travel.flights.relaxed");
                root.Children.Add(new Border
                {
                    Child = relaxed, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(10),
                    Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush")
                });
            }

            // After any flight on this card gets a Book ask, every row and its dialog receive
            // true.
            bool bookingLocked = asked.Values.Any(s => s.Contains(TravelAsk.Book));
            // Example: with 7 flights and the card collapsed, Math.Min(4, 7) gives 4 rows, and the
            // toggle reads "3 more ›". With 3 flights, 3 rows show and no toggle is added.
            int shown = expanded ? model.Flights.Count : Math.Min(FlightsShownCollapsed, model.Flights.Count);
            for (int i = 0; i < shown; i++)
            {
                var flight = model.Flights[i];
                // Rows that were never asked get a fresh empty set that is not stored in the map.
                // That is why the callback below creates and inserts its own set.
                var rowAsked = asked.TryGetValue(flight.Id, out var s) ? s : new HashSet<TravelAsk>();
                root.Children.Add(BuildFlightRow(flight, i, rowAsked, bookingLocked, root, ask =>
                {
                    // The flight variable is declared inside the loop, so each callback records
                    // against its own flight's Id. Flights that share an Id share one set. A
                    // repeated ask leaves the set unchanged but still sends the message again.
                    if (!asked.TryGetValue(flight.Id, out var set)) asked[flight.Id] = set = new HashSet<TravelAsk>();
                    set.Add(ask);
                    sendMessage?.Invoke(TravelCards.FormatMessage(ask, flight));
                    // Rebuilding replaces every row, which turns this row's badge into "Requested"
                    // and passes the new lock to all rows.
                    Render();
                }));
            }
            if (model.Flights.Count > FlightsShownCollapsed)
            {
                var toggle = new Button
                {
                    Content = expanded ? "Show Less" : $"{model.Flights.Count - FlightsShownCollapsed} more ›",
                    Style = ThemeBrushes.Res<Style>("QuietButtonStyle"), Foreground = ThemeBrushes.Get("HQTintTextBrush"),
                    FontWeight = FontWeights.SemiBold, FontSize = 13, Padding = new Thickness(4, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left
                };
                AutomationProperties.SetAutomationId(toggle, "travel.flights.toggle");
                // The click flips the flag and rebuilds; the button is recreated with the opposite
                // label rather than updated in place.
                toggle.Click += (_, _) => { expanded = !expanded; Render(); };
                root.Children.Add(toggle);
            }
            // Chips always come last, after the rows and the toggle.
            if (model.FollowUps.Count > 0) root.Children.Add(BuildFollowUpChips(model.FollowUps, sendMessage));
        }
        Render();
        return root;
    }

    /// <summary>One flight as a wide, tappable row: airline · times · route · stops · price, opening the detail
    /// dialog.</summary>
    private static UIElement BuildFlightRow(FlightOption flight, int index, IReadOnlySet<TravelAsk> asks, bool bookingLocked, FrameworkElement anchor, Action<TravelAsk> onAsk)
    {
        // The star column gives the text stack all the width the auto-sized price column leaves
        // over.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        string timesLine = $"{flight.DepartTime} – {flight.ArriveTime}";
        // Only non-empty parts are joined, and the fare tier wins over the cabin. Example: airline
        // "A", duration "2h", stops "Nonstop", an empty fare tier and cabin "Economy" give "A · 2h
        // · Nonstop · Economy".
        string metaLine = string.Join(" · ", new[] { flight.Airline, flight.Duration, flight.StopsLabel, flight.FareTier.Length > 0 ? flight.FareTier : flight.Cabin }.Where(s => s.Length > 0));
        string feesLine = string.Join(" · ", new[] { flight.CarryOn, flight.RefundRule }.Where(s => s.Length > 0));

        var leftStack = new StackPanel { Spacing = 2 };
        leftStack.Children.Add(new TextBlock { Text = timesLine + "  ·  " + flight.RouteLabel, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });
        leftStack.Children.Add(new TextBlock { Text = metaLine, FontSize = 12.5, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });
        // When neither carry-on nor refund text exists, the line becomes a hint to open the
        // dialog, so the row keeps three lines.
        leftStack.Children.Add(new TextBlock { Text = feesLine.Length > 0 ? feesLine : "Click for bags, changes & refund rules", FontSize = 12, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 });
        grid.Children.Add(leftStack);

        var rightStack = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        rightStack.Children.Add(new TextBlock { Text = ShoppingCards.FormatPrice(flight.Price, flight.Currency), FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"), HorizontalAlignment = HorizontalAlignment.Right });
        // The struck-through former price appears only when Was has a value, and it uses the same
        // currency as the current price.
        if (flight.Was is { } was)
            rightStack.Children.Add(new TextBlock { Text = ShoppingCards.FormatPrice(was, flight.Currency), FontSize = 11.5, Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"), TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough, HorizontalAlignment = HorizontalAlignment.Right });
        // The badge falls back in this order: "Requested" once this flight has a Book ask, then
        // the flight's own badge, then "Details ›". The colour below uses the same Book test.
        string badge = asks.Contains(TravelAsk.Book) ? "Requested" : flight.Badge.Length > 0 ? flight.Badge : "Details ›";
        rightStack.Children.Add(new TextBlock { Text = badge, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.Get(asks.Contains(TravelAsk.Book) ? "TextFillColorSecondaryBrush" : "HQTintTextBrush"), HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(rightStack, 1);
        grid.Children.Add(rightStack);

        var row = new Button
        {
            Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(14),
            Background = ThemeBrushes.Get("HQPromptCardBrush"), BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"), BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetAutomationId(row, $"travel.flight.{index}");
        // The accessible name repeats the visible facts in one sentence, because the row's content
        // is a grid of separate text blocks.
        AutomationProperties.SetName(row, $"{flight.Airline}, {flight.RouteLabel}, {flight.DepartTime} to {flight.ArriveTime}, {flight.StopsLabel}, {ShoppingCards.FormatPrice(flight.Price, flight.Currency)}");
        // If the card is not yet in a visual tree, anchor.XamlRoot is null, and the dialog falls
        // back to the main window content's XamlRoot.
        row.Click += (_, _) => FlightDetailDialog.ShowAsync(flight, anchor.XamlRoot ?? App.Window?.Content?.XamlRoot!, onAsk, asks, bookingLocked);
        return row;
    }

    // ─── Hotels ──────────────────────────────────────────────────────────────

    private static UIElement BuildHotels(HotelList model, Action<string>? sendMessage)
    {
        var root = new StackPanel { Spacing = 8, MaxWidth = MaxCardWidth, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(16, 6, 16, 6) };
        AutomationProperties.SetAutomationId(root, "travel.hotels");
        AutomationProperties.SetName(root, $"{model.Hotels.Count} hotels");

        // This map works like the flight card's asks map but is keyed by hotel Id. It persists
        // across rebuilds because Render captures it.
        Dictionary<string, HashSet<TravelAsk>> asked = new(StringComparer.Ordinal);

        void Render()
        {
            root.Children.Clear();
            if (model.Step.Length > 0)
                root.Children.Add(new TextBlock { Text = model.Step, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.Get("HQTintTextBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
            string metaLine = TravelCards.HotelMetaWords(model);
            if (metaLine.Length > 0)
                root.Children.Add(new TextBlock { Text = metaLine, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis });
            if (model.Note.Length > 0)
                root.Children.Add(new TextBlock { Text = model.Note, FontSize = 13, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis });

            bool bookingLocked = asked.Values.Any(s => s.Contains(TravelAsk.Book));
            // A lone hotel gets a wider 340 tile placed without a scroll viewer. Two or more
            // hotels get 224 tiles in a horizontal strip.
            bool single = model.Hotels.Count == 1;
            double tileWidth = single ? 340 : 224;

            var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            for (int i = 0; i < model.Hotels.Count; i++)
            {
                var hotel = model.Hotels[i];
                // As with flights, hotels that were never asked get an unsaved empty set, and the
                // callback inserts a real one on the first ask.
                var hotelAsked = asked.TryGetValue(hotel.Id, out var s) ? s : new HashSet<TravelAsk>();
                strip.Children.Add(BuildHotelTile(hotel, i, tileWidth, hotelAsked, bookingLocked, root, ask =>
                {
                    if (!asked.TryGetValue(hotel.Id, out var set)) asked[hotel.Id] = set = new HashSet<TravelAsk>();
                    set.Add(ask);
                    sendMessage?.Invoke(TravelCards.FormatMessage(ask, hotel));
                    Render();
                }));
            }
            if (single)
            {
                root.Children.Add(strip);
            }
            else
            {
                // Scrolling is horizontal only. Example: three tiles of 224 plus two gaps of 10
                // come to 692, which exceeds the 660 cap, so the strip scrolls.
                root.Children.Add(new ScrollViewer
                {
                    Content = strip, HorizontalScrollMode = ScrollMode.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    MaxWidth = MaxCardWidth
                });
            }
            // As on the flight card, chips close the card and use the same sendMessage.
            if (model.FollowUps.Count > 0) root.Children.Add(BuildFollowUpChips(model.FollowUps, sendMessage));
        }
        Render();
        return root;
    }

    /// <summary>
    /// Builds one hotel as a fixed-width button: a photo over the name, an optional subtitle and a
    /// price-or-action line. Tapping it opens the hotel detail dialog with this hotel's asks and
    /// the card-wide booking lock.
    /// </summary>
    private static UIElement BuildHotelTile(HotelOption hotel, int index, double width, IReadOnlySet<TravelAsk> asks, bool bookingLocked, FrameworkElement anchor, Action<TravelAsk> onAsk)
    {
        // The fixed width keeps every tile in a strip the same size; the tile's vertical stretch
        // evens out their heights.
        var stack = new StackPanel { Width = width };
        // The photo is sized to the tile width and 120 high, so it lines up with the tile edges.
        var photo = TravelUi.PhotoBox(hotel.Image, width, 120, "\uE707", 0);
        stack.Children.Add(photo);

        var body = new StackPanel { Spacing = 3, Padding = new Thickness(10, 8, 10, 10) };
        body.Children.Add(new TextBlock { Text = hotel.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });
        string subtitle = TravelCards.HotelSubtitle(hotel);
        if (subtitle.Length > 0)
            body.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });

        // With a nightly price the line reads "<price>/nt", followed by " · Requested" after a
        // Book ask or " · Map" when coordinates exist. Without a price it becomes an action label,
        // so "Requested" never shows on an unpriced tile.
        string priceOrAction = hotel.PricePerNight is { } nightly
            ? $"{ShoppingCards.FormatPrice(nightly, hotel.Currency)}/nt{(asks.Contains(TravelAsk.Book) ? " · Requested" : hotel.HasCoordinates ? " · Map" : "")}"
            : (hotel.HasCoordinates ? "View map & details" : "View details");
        body.Children.Add(new TextBlock { Text = priceOrAction, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.Get("HQTintTextBrush"), MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        stack.Children.Add(body);

        var tile = new Button
        {
            Content = stack, Padding = new Thickness(0), CornerRadius = new CornerRadius(14),
            Background = ThemeBrushes.Get("HQPromptCardBrush"), BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetAutomationId(tile, $"travel.hotel.{index}");
        string accProp = hotel.PricePerNight is { } np ? $"{ShoppingCards.FormatPrice(np, hotel.Currency)} per night" : "";
        // Empty parts are dropped before joining, so a hotel with no neighbourhood or price does
        // not produce dangling commas in its accessible name.
        AutomationProperties.SetName(tile, string.Join(", ", new[] { hotel.Name, hotel.Neighborhood, accProp }.Where(s => s.Length > 0)));
        // This uses the same XamlRoot fallback as the flight rows, and it passes the hotel card's
        // asks and lock into the dialog.
        tile.Click += (_, _) => HotelDetailDialog.ShowAsync(hotel, anchor.XamlRoot ?? App.Window?.Content?.XamlRoot!, onAsk, asks, bookingLocked);
        return tile;
    }

    // ─── Shared ──────────────────────────────────────────────────────────────

    private static UIElement BuildFollowUpChips(IReadOnlyList<string> followUps, Action<string>? sendMessage)
    {
        // The flow panel wraps chips onto new lines with 6 units of spacing both across and
        // between lines.
        var flow = new TravelFlowPanel { Spacing = 6, LineSpacing = 6 };
        foreach (string prompt in followUps)
        {
            var chip = new Button
            {
                Content = prompt, CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 5, 12, 5),
                FontSize = 12.5, FontWeight = FontWeights.Medium
            };
            // A chip sends its prompt verbatim. It records no ask and triggers no rebuild, and
            // nothing happens when sendMessage is null.
            chip.Click += (_, _) => sendMessage?.Invoke(prompt);
            flow.Children.Add(chip);
        }
        return flow;
    }
}

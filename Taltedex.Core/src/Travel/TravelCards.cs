/*
 * Reads the flight and hotel tool-call arguments, keeps only rows that have the required fields
 * and an https link, caps each list, and trims every text field to one line of bounded length.
 * Each accepted row gets a short id hashed from its identifying fields. FormatMessage puts that id
 * and the chosen ask in a bracketed first line, and ParseAnswer reads them back through MarkRegex.
 * Answers then collects every id and ask found in user turns and queued texts, and BubbleWords
 * reuses the message's second line as compact chat text. The field readers accept snake_case or
 * camelCase keys, and numbers given either as JSON numbers or as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;
using Taltedex.Core.Shopping;

namespace Taltedex.Core.Travel;

/// <summary>Wire format and shared types for flight and hotel result cards.</summary>
public static class TravelCards
{
    /// <summary>The flight-results tool's name.</summary>
    public const string FlightsTool = "show_flights";

    /// <summary>The hotel-results tool's name.</summary>
    public const string HotelsTool = "show_hotels";

    /// <summary>The web path for both cards.</summary>
    public const string CardsPath = "/travel/cards";

    /// <summary>How a rewritten card message starts.</summary>
    public const string Lead = "[IxdaZo travel ";

    /// <summary>The per-call argument cap. </summary>
    public const int MaxArgsBytes = 256000;

    /// <summary>Result caps. Rows past the cap are dropped.</summary>
    public const int MaxFlights = 12;
    /// <summary>
    /// The same rule of dropping rows past the cap applies to each list below: images per hotel,
    /// legs per flight, amenities, why and caution lines, follow-ups and relaxed filters.
    /// </summary>
    public const int MaxHotels = 12;
    public const int MaxImages = 12;
    public const int MaxSegments = 6;
    public const int MaxAmenities = 10;
    public const int MaxWhy = 3;
    public const int MaxCaution = 2;
    public const int MaxFollowUps = 3;
    public const int MaxRelaxed = 4;

    /// <summary>Whether <paramref name="name"/> is one of the two travel-card tools.</summary>
    public static bool IsTravelTool(string name) => name == FlightsTool || name == HotelsTool;

    /// <summary>
    /// The compact bubble words for a rewritten marker message; null for empty text.
    /// </summary>
    public static string? RewriteMarkerBubble(string text)
        => !string.IsNullOrEmpty(text) ? BubbleWords(text!) : null;

    /// <summary>
    /// Whether the completed assistant turn queued a card the transcript still has not shown
    /// (travelCards true and travelCardsShown absent or false).
    /// </summary>
    public static bool CardsUntold(JsonObject? status)
        => status is not null && J.Bool(status, "travelCards") is true && J.Bool(status, "travelCardsShown") is not true;

    /// <summary>
    /// The whole arguments object as one JSON string; null for another tool, empty args, or args over
    /// <see cref="MaxArgsBytes"/>.
    /// </summary>
    public static string? WholeArgsText(string name, JsonObject? args)
    {
        // Any tool other than the two card tools, a null object or an object with no keys yields
        // null before anything is serialized.
        if (!IsTravelTool(name) || args is null || args.Count == 0) return null;
        var text = args.ToJsonString();
        // The cap counts UTF-8 bytes, not chars: 100,000 characters of three UTF-8 bytes each make
        // 300,000 bytes and are rejected, even though the string length is under 256,000.
        return Encoding.UTF8.GetByteCount(text) <= MaxArgsBytes ? text : null;
    }

    private static JsonObject? ReadArgs(ToolCall call, string expectedTool)
    {
        // A failed call never yields a card even if its arguments parse, and the name check keeps
        // a flight call from being read as hotels.
        if (call.Name != expectedTool || call.State == ToolState.Failed) return null;
        // Try ArgsJson first, then ArgsText.
        if (!string.IsNullOrWhiteSpace(call.ArgsJson) && J.Parse(call.ArgsJson) is JsonObject a) return a;
        // ArgsText is used only when ArgsJson is blank or does not parse to an object, such as an
        // array or a bare string.
        if (!string.IsNullOrWhiteSpace(call.ArgsText) && J.Parse(call.ArgsText) is JsonObject b) return b;
        return null;
    }

    /// <summary>Null unless the tool succeeded AND has at least one well-formed flight.</summary>
    public static FlightList? ParseFlights(ToolCall call)
        => ReadArgs(call, FlightsTool) is { } args ? ParseFlights(args) : null;

    /// <summary>
    /// Walks the rows in order, skipping non-objects and rows that ParseFlight rejects; the cap
    /// counts accepted rows only, so 20 rows with 5 invalid still yield the first 12 valid ones.
    /// </summary>
    public static FlightList? ParseFlights(JsonObject args)
    {
        var flights = new List<FlightOption>();
        if (J.Arr(args, "flights") is { } rows)
        {
            foreach (var node in rows)
            {
                if (node is not JsonObject o) continue;
                var flight = ParseFlight(o);
                if (flight is not null)
                {
                    flights.Add(flight);
                    if (flights.Count >= MaxFlights) break;
                }
            }
        }
        // An empty or wholly invalid list yields null rather than an empty list.
        if (flights.Count == 0) return null;

        // Each key pair is read snake_case first; the camelCase key is used only when the
        // snake_case lookup gives null.
        var relaxed = ReadStrings(J.Get(args, "relaxed_filters") ?? J.Get(args, "relaxedFilters"), MaxRelaxed, 60);
        var followUps = ReadStrings(J.Get(args, "follow_ups") ?? J.Get(args, "followUps"), MaxFollowUps, 60);
        // step falls back to status; after line breaks collapse to spaces, the note keeps up to
        // 200 chars and the step up to 60.
        return new FlightList(OneLine(J.Get(args, "note"), 200), OneLine(J.Get(args, "step") ?? J.Get(args, "status"), 60),
                              relaxed, flights, followUps);
    }

    /// <summary>Null unless the row has an airline, an origin, a destination, a positive price, and an https URL.</summary>
    public static FlightOption? ParseFlight(JsonObject o)
    {
        // Trimmed also accepts numbers, so a numeric airline value becomes its digits instead of
        // failing the row.
        var airline = Trimmed(J.Get(o, "airline"));
        // Codes are upper-cased before the emptiness check and before hashing the id, so "lax" and
        // "LAX" give the same id.
        var origin = Trimmed(J.Get(o, "origin") ?? J.Get(o, "from")).ToUpperInvariant();
        var destination = Trimmed(J.Get(o, "destination") ?? J.Get(o, "to")).ToUpperInvariant();
        var link = Trimmed(J.Get(o, "url"));
        if (airline.Length == 0 || origin.Length == 0 || destination.Length == 0) return null;
        // Fare rejects zero, negatives, non-numbers and values of 10,000,000 or more, so such a
        // row is dropped entirely rather than kept without a price.
        if (Fare(J.Get(o, "price")) is not { } price) return null;
        if (ParseHttps(link) is not { } url) return null;

        var number = OneLine(J.Get(o, "flight_number") ?? J.Get(o, "flightNumber"), 24);
        var depart = OneLine(J.Get(o, "depart_time") ?? J.Get(o, "departTime") ?? J.Get(o, "depart"), 40);
        var arrive = OneLine(J.Get(o, "arrive_time") ?? J.Get(o, "arriveTime") ?? J.Get(o, "arrive"), 40);
        // Stops is rounded away from zero and kept only in 0–9: 1.5 becomes 2, while 12 or a
        // missing value becomes 0.
        int stops = Whole(Amount(J.Get(o, "stops")), 0, 9) ?? 0;

        var segments = new List<FlightLeg>();
        if (J.Arr(o, "segments") is { } rows)
        {
            foreach (var node in rows)
            {
                if (node is not JsonObject s) continue;
                var legOrigin = Trimmed(J.Get(s, "origin") ?? J.Get(s, "from")).ToUpperInvariant();
                var legDestination = Trimmed(J.Get(s, "destination") ?? J.Get(s, "to")).ToUpperInvariant();
                // A leg missing either endpoint is skipped and does not count toward MaxSegments;
                // the leg's other fields may all be empty.
                if (legOrigin.Length == 0 || legDestination.Length == 0) continue;
                segments.Add(new FlightLeg(
                    OneLine(J.Get(s, "airline"), 60),
                    OneLine(J.Get(s, "flight_number") ?? J.Get(s, "flightNumber"), 24),
                    Cut(legOrigin, 8), Cut(legDestination, 8),
                    OneLine(J.Get(s, "depart_time") ?? J.Get(s, "departTime") ?? J.Get(s, "depart"), 40),
                    OneLine(J.Get(s, "arrive_time") ?? J.Get(s, "arriveTime") ?? J.Get(s, "arrive"), 40),
                    OneLine(J.Get(s, "duration"), 30),
                    OneLine(J.Get(s, "layover"), 60)));
                if (segments.Count >= MaxSegments) break;
            }
        }

        // The id is hashed from the uncut airline and codes and from the trimmed URL text, before
        // Cut shortens the display fields, so display limits never change the id; Was survives
        // only when it is greater than Price.
        return new FlightOption(
            Id: FlightId(airline, origin, destination, depart, link),
            Airline: Cut(airline, 60), FlightNumber: number,
            Origin: Cut(origin, 8), Destination: Cut(destination, 8),
            DepartTime: depart, ArriveTime: arrive,
            Duration: OneLine(J.Get(o, "duration"), 30), Stops: stops,
            StopSummary: OneLine(J.Get(o, "stop_summary") ?? J.Get(o, "stopSummary"), 60),
            Cabin: OneLine(J.Get(o, "cabin"), 40),
            FareTier: OneLine(J.Get(o, "fare_tier") ?? J.Get(o, "fareTier"), 40),
            Price: price,
            Was: Above(Amount(J.Get(o, "was")), price),
            Currency: Currency(J.Get(o, "currency")),
            Url: url, Badge: OneLine(J.Get(o, "badge"), 28),
            CarryOn: OneLine(J.Get(o, "carry_on") ?? J.Get(o, "carryOn"), 80),
            CheckedBag: OneLine(J.Get(o, "checked_bag") ?? J.Get(o, "checkedBag"), 80),
            ChangeRule: OneLine(J.Get(o, "change_rule") ?? J.Get(o, "changeRule"), 120),
            RefundRule: OneLine(J.Get(o, "refund_rule") ?? J.Get(o, "refundRule"), 120),
            Segments: segments,
            Why: ReadStrings(J.Get(o, "why"), MaxWhy, 120),
            Caution: ReadStrings(J.Get(o, "caution"), MaxCaution, 120));
    }

    /// <summary>Null unless the tool succeeded AND has at least one well-formed hotel.</summary>
    public static HotelList? ParseHotels(ToolCall call)
        => ReadArgs(call, HotelsTool) is { } args ? ParseHotels(args) : null;

    /// <summary>
    /// Follows the same walk as the flight list: invalid rows are skipped, accepted rows are capped
    /// at MaxHotels, and null is returned when none survive. The hotel list has no relaxed filters
    /// but adds trip-wide location, dates and guests.
    /// </summary>
    public static HotelList? ParseHotels(JsonObject args)
    {
        var hotels = new List<HotelOption>();
        if (J.Arr(args, "hotels") is { } rows)
        {
            foreach (var node in rows)
            {
                if (node is not JsonObject o) continue;
                var hotel = ParseHotel(o);
                if (hotel is not null)
                {
                    hotels.Add(hotel);
                    if (hotels.Count >= MaxHotels) break;
                }
            }
        }
        if (hotels.Count == 0) return null;

        var followUps = ReadStrings(J.Get(args, "follow_ups") ?? J.Get(args, "followUps"), MaxFollowUps, 60);
        return new HotelList(
            OneLine(J.Get(args, "note"), 200), OneLine(J.Get(args, "step") ?? J.Get(args, "status"), 60),
            OneLine(J.Get(args, "location"), 80),
            OneLine(J.Get(args, "check_in") ?? J.Get(args, "checkIn"), 40),
            OneLine(J.Get(args, "check_out") ?? J.Get(args, "checkOut"), 40),
            OneLine(J.Get(args, "guests"), 40), hotels, followUps);
    }

    /// <summary>Null unless the row has a name and an https URL.</summary>
    public static HotelOption? ParseHotel(JsonObject o)
    {
        var name = Trimmed(J.Get(o, "name") ?? J.Get(o, "title"));
        var link = Trimmed(J.Get(o, "url"));
        // Unlike a flight, a hotel needs no price; only the name (or title) and the URL decide
        // whether the row survives.
        if (name.Length == 0 || ParseHttps(link) is not { } url) return null;

        // Dedupe while preserving order.
        var images = new List<Uri>();
        // Uri equality decides duplicates, so the same link given both as image and inside images
        // is kept once, at its first position.
        var seen = new HashSet<Uri>();
        void AddImage(JsonNode? node)
        {
            // Checked before parsing, so once 12 images are in, the remaining rows are ignored.
            if (images.Count >= MaxImages) return;
            if (ParseHttps(Trimmed(node)) is { } image && seen.Add(image)) images.Add(image);
        }
        // The single image field goes in first, so it leads the list when both forms are present.
        AddImage(J.Get(o, "image"));
        if (J.Arr(o, "images") is { } imageRows) foreach (var node in imageRows) AddImage(node);

        var latitude = Coordinate(J.Get(o, "latitude") ?? J.Get(o, "lat"), 90);
        var longitude = Coordinate(J.Get(o, "longitude") ?? J.Get(o, "lng") ?? J.Get(o, "lon"), 180);
        // Coordinates are kept only as a pair: a valid latitude with a missing or out-of-range
        // longitude leaves both null.
        var hasMap = latitude is not null && longitude is not null;
        var stars = Whole(Amount(J.Get(o, "stars")), 1, 5);
        // Ratings above 5 are treated as a 10-point scale and halved, then clamped to 0–5: 8.6
        // becomes 4.3, 12 becomes 5 and -1 becomes 0.
        double? rating = Amount(J.Get(o, "rating")) is { } r
            ? Math.Clamp(r > 5 ? r / 2 : r, 0, 5) : null;
        // The cast truncates fractional review counts toward zero; negatives and counts of a
        // billion or more give null.
        int? reviews = Amount(J.Get(o, "reviews")) is { } rev && rev >= 0 && rev < 1e9 ? (int)rev : null;
        // price_per_night falls back to pricePerNight and then to a plain price key; either price
        // may be null and the row is still kept.
        var night = Fare(J.Get(o, "price_per_night") ?? J.Get(o, "pricePerNight") ?? J.Get(o, "price"));
        var total = Fare(J.Get(o, "total_price") ?? J.Get(o, "totalPrice") ?? J.Get(o, "total"));
        var address = Trimmed(J.Get(o, "address"));

        // Was is compared with the nightly price, so a slashed price with no nightly price is
        // dropped; the id uses the trimmed but uncut name and address.
        return new HotelOption(
            Id: HotelId(name, address, link), Name: Cut(name, 140),
            Neighborhood: OneLine(J.Get(o, "neighborhood") ?? J.Get(o, "area"), 80),
            Address: OneLine(J.Get(o, "address"), 200),
            Latitude: hasMap ? latitude : null, Longitude: hasMap ? longitude : null,
            Stars: stars, Rating: rating, Reviews: reviews,
            PricePerNight: night, TotalPrice: total,
            Currency: Currency(J.Get(o, "currency")), Was: Above(Amount(J.Get(o, "was")), night),
            Url: url, Images: images, Badge: OneLine(J.Get(o, "badge"), 28),
            Cancellation: OneLine(J.Get(o, "cancellation"), 100),
            Breakfast: OneLine(J.Get(o, "breakfast"), 60),
            Distance: OneLine(J.Get(o, "distance"), 60),
            Amenities: ReadStrings(J.Get(o, "amenities"), MaxAmenities, 40),
            Why: ReadStrings(J.Get(o, "why"), MaxWhy, 120),
            Caution: ReadStrings(J.Get(o, "caution"), MaxCaution, 120));
    }

    // ---- Shared meta lines ------------------------------------------------

    /// <summary>"Relaxed filters: a, b".</summary>
    public static string RelaxedFiltersText(FlightList list) => "Relaxed filters: " + string.Join(", ", list.RelaxedFilters);

    /// <summary>
    /// Empty parts are dropped before joining, so a model with only a check-in date shows just that
    /// date with no dash, and with no dates shows "location · guests".
    /// </summary>
    public static string HotelMetaWords(HotelList model)
    {
        var dates = string.Join(" – ", new[] { model.CheckIn, model.CheckOut }.Where(s => s.Length > 0));
        return string.Join(" · ", new[] { model.Location, dates, model.Guests }.Where(s => s.Length > 0));
    }

    /// <summary>★ rating and neighborhood; failing both, address → distance → stars.</summary>
    public static string HotelSubtitle(HotelOption hotel)
    {
        var parts = new List<string>(2);
        // Invariant culture keeps a decimal point in every locale, so a rating of 4 prints "★
        // 4.0".
        if (hotel.Rating is { } rating) parts.Add(string.Create(CultureInfo.InvariantCulture, $"★ {rating:F1}"));
        // Stars show as, for example, "4-star" only when rating, neighborhood, address and
        // distance are all missing.
        if (hotel.Neighborhood.Length > 0) parts.Add(hotel.Neighborhood)
            ; return parts.Count > 0 ? string.Join(" · ", parts) : hotel.Address.Length > 0 ? hotel.Address
                                    : hotel.Distance.Length > 0 ? hotel.Distance
                                    : hotel.Stars is { } stars ? $"{stars}-star" : "";
    }

    // ---- URL protocol allowlist ----

    /// <summary>True only for an absolute http/https URL with a host.</summary>
    public static bool IsSafeWebUri(Uri? uri) => uri is not null && uri.IsAbsoluteUri
        && (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase))
        && !string.IsNullOrEmpty(uri.Host);

    // ---- The booking conversation (rewrite + transcript join) --------------

    /// <summary>The tag word for an ask.</summary>
    public static string RawValue(TravelAsk ask) => ask switch
    {
        TravelAsk.Book => "book",
        _ => "watch price"
    };

    /// <summary>
    /// Builds "[IxdaZo travel &lt;id&gt;: &lt;book|watch price&gt;]\n&lt;instruction&gt;". A booking instruction
    /// ends with the safety line: stop before final payment and confirm the total.
    /// </summary>
    public static string FormatMessage(TravelAsk ask, FlightOption flight)
    {
        // The first line must match MarkRegex exactly (bracket, space, id, colon, space, tag)
        // because ParseAnswer reads the id and ask back from this text.
        var firstLine = $"{Lead}{flight.Id}: {RawValue(ask)}]";
        var price = ShoppingCards.FormatPrice(flight.Price, flight.Currency, ShoppingCards.MessageCulture);
        // BubbleWords later shows this label: it takes the second line after its first colon,
        // which falls after "for me" or after the watched price, so the colons inside the times
        // come later and stay in the label.
        var flightLabel = $"{flight.Airline} {flight.RouteLabel} ({flight.DepartTime}–{flight.ArriveTime}) for {price}";
        var instruction = ask switch
        {
            TravelAsk.Book =>
                $"{firstLine}\nBook this flight for me: {flightLabel}.\n{flight.Url.AbsoluteUri}\n" +
                "Verify the current fare, bag rules, and seat availability, then stop before final payment and confirm the total with me.",
            TravelAsk.WatchPrice =>
                $"{firstLine}\nWatch the fare on this flight and tell me if it drops below {price}: {flightLabel}.\n{flight.Url.AbsoluteUri}",
            _ => firstLine
        };
        return instruction;
    }

    /// <summary>
    /// Mirrors the flight form; the nightly part is left out when no nightly price was parsed, so
    /// the sentence reads "Book this hotel for me: Name.".
    /// </summary>
    public static string FormatMessage(TravelAsk ask, HotelOption hotel)
    {
        var firstLine = $"{Lead}{hotel.Id}: {RawValue(ask)}]";
        var nightly = hotel.PricePerNight is { } n
            ? " at " + ShoppingCards.FormatPrice(n, hotel.Currency, ShoppingCards.MessageCulture) + "/night" : "";
        return ask switch
        {
            TravelAsk.Book =>
                $"{firstLine}\nBook this hotel for me: {hotel.Name}{nightly}.\n{hotel.Url.AbsoluteUri}\n" +
                "Verify room availability, taxes, and cancellation terms, then stop before final payment and confirm the total with me.",
            TravelAsk.WatchPrice =>
                $"{firstLine}\nWatch the nightly rate for this hotel and tell me if it drops: {hotel.Name}{nightly}.\n{hotel.Url.AbsoluteUri}",
            _ => firstLine
        };
    }

    /// <summary>
    /// The id and intent in a rewritten user message: after leading whitespace the text starts with the
    /// marker, both kinds recognized, travel ids required.
    /// </summary>
    public static (string Id, TravelAsk Ask)? ParseAnswer(string? text)
    {
        // The cheap prefix test runs before the regex; both allow leading whitespace.
        if (string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith(Lead, StringComparison.Ordinal)) return null;
        // MarkRegex is anchored at the start and needs an f- or h- id of exactly eight lowercase
        // hex chars, so a typed message with uppercase hex or a shorter id is not recognized.
        var match = MarkRegex.Match(text);
        if (!match.Success) return null;
        // The regex admits only the two tags, so a successful match never reaches the null arm.
        TravelAsk? ask = match.Groups[2].Value switch { "book" => TravelAsk.Book, "watch price" => TravelAsk.WatchPrice, _ => null };
        return ask is { } a ? (match.Groups[1].Value, a) : null;
    }

    // Walks the user turns in order, then the queued texts.
    public static TravelAnswers Answers(IReadOnlyList<ChatMessage> messages, IEnumerable<string>? queued = null)
    {
        // Ids are compared ordinally, matching the lowercase hex they are built with.
        var asked = new Dictionary<string, HashSet<TravelAsk>>(StringComparer.Ordinal);
        void Scan(string text)
        {
            if (ParseAnswer(text) is not { } found) return;
            var (id, ask) = found;
            // An id seen more than once keeps one set, so a card that was both booked and watched
            // records both asks, and repeats collapse.
            if (!asked.TryGetValue(id, out var set)) { set = new HashSet<TravelAsk>(); asked[id] = set; }
            set.Add(ask);
        }
        // Only user turns count, so a marker line quoted in an assistant reply never marks a card
        // as acted on; each text part of a message is scanned on its own.
        foreach (var m in messages)
            if (m.Role == Role.User)
                foreach (var p in m.Parts.OfType<TextPart>()) Scan(p.Text);
        // Queued texts are scanned too, so a card whose message is still waiting to send already
        // counts as acted on.
        if (queued is not null) foreach (var q in queued) Scan(q);
        return new TravelAnswers(asked.ToDictionary(kv => kv.Key, kv => (IReadOnlySet<TravelAsk>)kv.Value, StringComparer.Ordinal));
    }

    /// <summary>
    /// The chat bubble for a rewritten message: the verb, then the second line's text after its first colon,
    /// e.g. "Book: DL LAX → JFK (08:15–16:20) for $338".
    /// </summary>
    public static string? BubbleWords(string text)
    {
        // Anything that is not a recognized marker message gives null.
        if (ParseAnswer(text) is not { } found) return null;
        var ask = found.Ask;
        // Empty entries are removed, so a blank line between the marker and the instruction does
        // not shift the detail line; a trailing \r from CRLF text is stripped next.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var detail = lines.Length > 1 ? lines[1].TrimEnd('\r') : "";
        var verb = ask == TravelAsk.Book ? "Book" : "Watch price";
        var colon = detail.IndexOf(':');
        if (colon >= 0)
        {
            // Spaces and dots are trimmed from both ends, which removes the sentence's final
            // period; past 72 chars, Cut keeps 71 chars plus an ellipsis.
            var fields = detail[(colon + 1)..].Trim([' ', '.']);
            if (fields.Length > 0) return verb + ": " + Cut(fields, 72);
        }
        // With no second line, or no colon in it, only the verb is shown.
        return verb;
    }

    // ---- Ids --------------------------------------------------------------

    /// <summary>"f-" + 8 lowercase hex chars: airline|origin|destination|depart|url.</summary>
    public static string FlightId(string airline, string origin, string destination, string depart, string url)
        => "f-" + Hex8(string.Join("\n", airline.Trim(), origin.Trim(), destination.Trim(), depart.Trim(), url.Trim()));

    /// <summary>"h-" + 8 lowercase hex chars: name|address|url. Price and rating deliberately excluded.</summary>
    public static string HotelId(string name, string address, string url)
        => "h-" + Hex8(string.Join("\n", name.Trim(), address.Trim(), url.Trim()));

    /// <summary>
    /// The first 4 bytes of the SHA-256 digest give 8 hex chars; Convert.ToHexString emits
    /// uppercase, hence the lowercasing that MarkRegex requires.
    /// </summary>
    private static string Hex8(string text)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(bytes.AsSpan(0, 4)).ToLowerInvariant();
    }

    // ---- Tolerant field reads ----

    private static string Trimmed(JsonNode? value)
    {
        if (value is not JsonValue jv) return "";
        // String values are trimmed; booleans, nulls, objects and arrays all read as empty.
        if (jv.TryGetValue<string>(out var s)) return s.Trim();
        // Numbers of magnitude 1e15 or more, infinities and NaN read as empty, which keeps the
        // long cast in range: 42.0 prints "42" and 3.5 prints "3.5".
        if (jv.GetValueKind() == JsonValueKind.Number && TryReadDouble(jv, out var n) && double.IsFinite(n) && Math.Abs(n) < 1e15)
        {
            // Whole numbers print without a fraction.
            return Math.Round(n) == n ? ((long)n).ToString(CultureInfo.InvariantCulture) : n.ToString(CultureInfo.InvariantCulture);
        }
        return "";
    }

    /// <summary>
    /// The result never exceeds max: max − 1 chars are kept, trailing spaces are trimmed and an
    /// ellipsis is added, so with max 8 a 10-char string keeps 7 chars plus "…".
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..(max - 1)].Trim() + "…";

    private static string OneLine(JsonNode? value, int max)
    {
        var text = Trimmed(value);
        // Each run of line breaks, including Unicode line and paragraph separators, becomes one
        // space before the cut, so a two-line note reads as one line.
        return text.Length == 0 ? "" : Cut(string.Join(" ", text.Split(Newlines, StringSplitOptions.RemoveEmptyEntries)), max);
    }

    /// <summary>
    /// An array yields up to max non-empty items in order, skipping items that read as empty; a
    /// lone string becomes a one-item list; anything else, including a lone number, gives an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> ReadStrings(JsonNode? value, int max, int length)
    {
        var list = new List<string>();
        if (value is JsonArray rows)
        {
            foreach (var node in rows)
            {
                var s = OneLine(node, length);
                if (s.Length > 0) { list.Add(s); if (list.Count >= max) break; }
            }
            return list;
        }
        if (value is JsonValue jv && jv.TryGetValue<string>(out _))
        {
            var s = OneLine(value, length);
            if (s.Length > 0) list.Add(s);
        }
        return list;
    }

    /// <summary>THE URL rule: https only, non-empty host with a dot, ≤ 2048 chars. Applied to flight and hotel URLs alike.</summary>
    private static Uri? ParseHttps(string text)
    {
        if (text.Length == 0 || text.Length > 2048) return null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return null;
        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return null;
        // Requiring a dot in the host rejects single-label hosts such as localhost.
        if (string.IsNullOrEmpty(uri.Host) || !uri.Host.Contains('.')) return null;
        return uri;
    }

    /// <summary>
    /// JSON numbers and numeric strings are both accepted; commas are removed before parsing, so
    /// "1,299.50" reads as 1299.5, and values of magnitude 1e12 or more give null.
    /// </summary>
    private static double? Amount(JsonNode? value)
    {
        if (value is JsonValue jv)
        {
            if (jv.GetValueKind() == JsonValueKind.Number && TryReadDouble(jv, out var n))
                return double.IsFinite(n) && Math.Abs(n) < 1e12 ? n : null;
            if (jv.TryGetValue<string>(out var s) && double.TryParse(s.Trim().Replace(",", "", StringComparison.Ordinal),
                                                                      NumberStyles.Float, CultureInfo.InvariantCulture, out var p)
                && double.IsFinite(p) && Math.Abs(p) < 1e12) return p;
        }
        return null;
    }

    /// <summary>
    /// Tries several numeric types in turn, so a value that holds any of them converts to double.
    /// </summary>
    private static bool TryReadDouble(JsonValue jv, out double value)
    {
        if (jv.TryGetValue<double>(out value)) return true;
        if (jv.TryGetValue<long>(out var l)) { value = l; return true; }
        if (jv.TryGetValue<int>(out var i)) { value = i; return true; }
        if (jv.TryGetValue<decimal>(out var m)) { value = (double)m; return true; }
        if (jv.TryGetValue<float>(out var f)) { value = f; return true; }
        value = 0;
        return false;
    }

    private static double? Fare(JsonNode? value) => Amount(value) is { } v && v > 0 && v < 1e7 ? v : null;

    private static int? Whole(double? value, int min, int max)
    {
        if (value is not { } d || !double.IsFinite(d)) return null;
        // Away-from-zero rounding turns 2.5 into 3 rather than banker's 2; the range check comes
        // after rounding, so 5.4 stars rounds to 5 and is kept.
        var rounded = Math.Round(d, MidpointRounding.AwayFromZero);
        return rounded >= min && rounded <= max ? (int)rounded : null;
    }

    /// <summary>
    /// The bound is inclusive, so -90 and 90 pass as latitudes.
    /// </summary>
    private static double? Coordinate(JsonNode? value, double limit) => Amount(value) is { } n && Math.Abs(n) <= limit ? n : null;

    /// <summary>A slashed price only counts as real at a genuine discount.</summary>
    private static double? Above(double? was, double? price) => was is { } w && price is { } p && w > p ? w : null;

    private static string Currency(JsonNode? value)
    {
        var code = Trimmed(value).ToUpperInvariant();
        // Upper-casing comes first, so "eur" becomes "EUR", while "euro" or an empty value gives
        // "USD".
        return code.Length == 3 && code.All(char.IsAscii) ? code : "USD";
    }

    /// <summary>
    /// These are the separators OneLine collapses: CR, LF, vertical tab, form feed, NEL, and the
    /// Unicode line and paragraph separators.
    /// </summary>
    private static readonly char[] Newlines = ['\r', '\n', '\v', '\f', '\u0085', '\u2028', '\u2029'];
    /// <summary>
    /// Group 1 is the id and group 2 the tag; only the start of the text is matched, so the
    /// instruction lines after the marker are free-form.
    /// </summary>
    private static readonly Regex MarkRegex = new(
        @"^\s*\[" + Regex.Escape("IxdaZo travel") + @" ([fh]-[0-9a-f]{8}): (book|watch price)\]",
        RegexOptions.CultureInvariant);
}

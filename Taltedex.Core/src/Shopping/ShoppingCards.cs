/*
 * Reads the model's show_products and order_card tool-call arguments into product and order
 * records. Anything malformed is dropped, and lists and text lengths are capped. Each product and
 * order gets a short id taken from a SHA-256 hash, and that id goes into a bracketed marker at the
 * start of the chat message a tap sends: buy, watch stock, watch price, pay or cancel. Later,
 * regexes read those same messages to recover the id and the ask, so cards can show what was
 * already answered and reply bubbles can show short words instead of the wire text. The message
 * builders, the leads and the regexes must stay in step, because the sentence shapes written here
 * are exactly what the readers cut apart again.
 */
namespace Taltedex.Core.Shopping;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

/// <summary>The pure logic behind IxdaZo's shopping cards. The model calls
/// <c>show_products</c> and <c>order_card</c>; IxdaZo renders the arguments as cards.
/// No UI, no randomness, no clock, no IO.
///
/// Parsing returns null for anything it cannot read, the card never guesses a price,
/// and ids are deterministic hashes.</summary>
public static class ShoppingCards
{
    public const string ProductsTool = "show_products";
    public const string OrderTool = "order_card";
    public const string CardsPath = "/shopping/cards";
    /// <summary>
    /// The leads open every marker. The id, a colon, the verb and a closing bracket follow, so a
    /// change here also needs the matching regex changed.
    /// </summary>
    public const string ProductLead = "[IxdaZo shopping ";
    public const string OrderLead = "[IxdaZo order ";

    /// <summary>
    /// Upper bound, in UTF-8 bytes, on the serialized arguments WholeArgsText returns.
    /// </summary>
    public const int MaxArgsBytes = 256000;
    /// <summary>
    /// Caps on how many entries each list keeps. Parsing stops reading a list once its cap is
    /// reached, so later entries are the ones dropped, and invalid entries never count toward a
    /// cap.
    /// </summary>
    public const int MaxProducts = 12;
    public const int MaxImages = 8;
    public const int MaxWhy = 3;
    public const int MaxCaution = 2;
    public const int MaxOptions = 4;
    public const int MaxSpecs = 8;
    public const int MaxOffers = 5;
    public const int MaxFollowUps = 3;
    public const int MaxItems = 20;
    public const int MaxCharges = 6;

    /// <summary>en-US, so <c>FormatPrice</c> writes what the model reads back.</summary>
    public static readonly CultureInfo MessageCulture = CultureInfo.GetCultureInfo("en-US");

    /// <summary>The shared lead of both watch messages.</summary>
    private const string WatchJob = "Set up a scheduled job that checks every 6 hours "
        + "(use your price watch job if you have one)";

    /// <summary>
    /// Every character OneLine treats as a line break. A run of them collapses into a single space.
    /// </summary>
    private static readonly char[] Newlines = ['\r', '\n', '\v', '\f', '\u0085', '\u2028', '\u2029'];
    /// <summary>
    /// Matches a product marker at the start of the text, after optional whitespace. Group 1 is the
    /// p- id of eight lowercase hex digits and group 2 the verb. Hex8 lowercases its output, so
    /// every id it writes fits this pattern.
    /// </summary>
    private static readonly Regex ProductMark = new(
        @"^\s*\[IxdaZo shopping (p-[0-9a-f]{8}): (buy|watch stock|watch price)\]",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Same shape as ProductMark for order markers, with pay or cancel as the verb in group 2.
    /// </summary>
    private static readonly Regex OrderMark = new(
        @"^\s*\[IxdaZo order (o-[0-9a-f]{8}): (pay|cancel)\]",
        RegexOptions.CultureInvariant);

    public static bool IsShoppingTool(string name) =>
        name == ProductsTool || name == OrderTool;

    /// <summary>A bubble that holds a shopping marker is shown as words instead of the
    /// wire format. Null when the text is empty or holds no known marker.</summary>
    public static string? RewriteMarkerBubble(string? text)
    {
        // Empty text gives null here, and BubbleWords gives null for text with no marker, so a
        // caller treats both cases alike and keeps the bubble as it is.
        if (string.IsNullOrEmpty(text)) return null;
        return BubbleWords(text);
    }

    /// <summary>True when the status says shopping cards exist but have not been shown.</summary>
    public static bool CardsUntold(JsonObject? status) =>
        status is not null && J.Bool(status, "shoppingCards") is true && J.Bool(status, "shoppingCardsShown") is not true;

    public static string? WholeArgsText(string name, JsonObject? args)
    {
        // Only shopping tools with a non-empty argument object return their JSON text. The cap is
        // measured in UTF-8 bytes, not chars, so multibyte text reaches it sooner.
        if (!IsShoppingTool(name) || args is null || args.Count == 0) return null;
        var serialized = args.ToJsonString();
        return Encoding.UTF8.GetByteCount(serialized) <= MaxArgsBytes ? serialized : null;
    }

    // ---- reading a call -------------------------------------------------

    /// <summary>Args are parsed structurally: the JSON form first, then the text form.</summary>
    private static JsonObject? ReadArgs(ToolCall call, string expectedTool)
    {
        // A failed call never yields a card, even when its arguments are readable.
        if (call.Name != expectedTool || call.State == ToolState.Failed) return null;
        // ArgsJson wins when both forms parse to an object. A form that is blank, or parses to
        // anything but an object, falls through to ArgsText.
        if (!string.IsNullOrWhiteSpace(call.ArgsJson) && J.Parse(call.ArgsJson) is JsonObject fromJson) return fromJson;
        if (!string.IsNullOrWhiteSpace(call.ArgsText) && J.Parse(call.ArgsText) is JsonObject fromText) return fromText;
        return null;
    }

    // ---- parsing --------------------------------------------------------

    public static ProductList? ParseProducts(ToolCall call) =>
        ReadArgs(call, ProductsTool) is { } args ? ParseProducts(args) : null;

    /// <summary><c>args</c> is the whole arguments object of a show_products call.</summary>
    public static ProductList? ParseProducts(JsonObject args)
    {
        // Products that ParseProduct rejects are skipped without counting toward MaxProducts. A
        // list of 15 where 3 are invalid still yields 12.
        var products = new List<ProductOption>();
        if (J.Arr(args, "products") is { } raw)
            foreach (var node in raw)
                if (node is JsonObject o && ParseProduct(o) is { } product)
                {
                    products.Add(product);
                    if (products.Count >= MaxProducts) break;
                }
        // A list with no readable product is no card at all, even if a note or follow-ups came
        // with it.
        if (products.Count == 0) return null;
        // The snake_case key is used when present and non-null, otherwise the camelCase one. Each
        // follow-up is flattened to one line of at most 60 chars.
        var followUps = ReadStrings(J.Get(args, "follow_ups") ?? J.Get(args, "followUps"), MaxFollowUps, 60);
        return new ProductList(OneLine(J.Get(args, "note"), 200), products, followUps);
    }

    /// <summary>
    /// Adds one https image URL, skipping repeats by Uri equality. Non-string and non-https values
    /// are ignored.
    /// </summary>
    private static void PickUpImages(JsonNode? value, Accumulator acc)
    {
        // Once the list holds MaxImages images, further candidates are ignored.
        if (acc.Images.Count >= MaxImages) return;
        if (ParseHttps(Trimmed(value)) is not { } image) return;
        if (acc.Seen.Add(image)) acc.Images.Add(image);
    }

    /// <summary>
    /// One product from one JSON object, or <c>null</c> when the title, store, or an
    /// https link is missing. The price is kept as given, unformatted.
    /// </summary>
    public static ProductOption? ParseProduct(JsonObject o)
    {
        // Each field is trimmed, and a non-string JSON value reads as empty, so a numeric title
        // fails the check below.
        var title = Trimmed(J.Get(o, "title"));
        var store = Trimmed(J.Get(o, "store"));
        var url = Trimmed(J.Get(o, "url"));
        if (title.Length == 0 || store.Length == 0 || ParseHttps(url) is not { } link) return null;
        // The price may be null. It is kept unrounded and only formatted when shown.
        var price = Amount(J.Get(o, "price"));

        var acc = new Accumulator();
        // The single image field is read before the images array, so it leads the list whenever it
        // is valid.
        PickUpImages(J.Get(o, "image"), acc);
        if (J.Arr(o, "images") is { } rawImages) foreach (var node in rawImages) PickUpImages(node, acc);

        // The rating is clamped, not rejected: 7 becomes 5 and -1 becomes 0.
        double? rating = Amount(J.Get(o, "rating")) is { } r ? Math.Clamp(r, 0, 5) : null;
        // Only non-negative counts below 1e12 are taken, and the cast truncates a fraction: 12.9
        // becomes 12.
        int? reviews = Amount(J.Get(o, "reviews")) is { } n && n >= 0 && n < 1_000_000_000_000 ? (int)n : null;

        // Offers follow the same pattern as products: invalid ones are skipped and reading stops
        // at MaxOffers.
        var offers = new List<ProductOffer>();
        if (J.Arr(o, "offers") is { } rawOffers)
            foreach (var node in rawOffers)
                if (node is JsonObject entry && ParseOffer(entry) is { } offer)
                {
                    offers.Add(offer);
                    if (offers.Count >= MaxOffers) break;
                }

        // The id hashes the trimmed but uncut title, store and url. Cutting display text never
        // changes it, and the same product shown twice gets the same id. Was is kept only when
        // strictly above the price.
        return new ProductOption(
            Id: ProductId(title, store, url),
            Title: Cut(title, 160),
            Store: Cut(store, 60),
            Url: link,
            Price: price,
            Currency: Currency(J.Get(o, "currency")),
            Was: Above(Amount(J.Get(o, "was")), price),
            Images: acc.Images,
            Brand: OneLine(J.Get(o, "brand"), 60),
            Rating: rating,
            Reviews: reviews,
            Badge: OneLine(J.Get(o, "badge"), 24),
            Stock: ParseStock(J.Get(o, "stock")),
            Delivery: OneLine(J.Get(o, "delivery"), 80),
            Why: ReadStrings(J.Get(o, "why"), MaxWhy, 120),
            Caution: ReadStrings(J.Get(o, "caution"), MaxCaution, 120),
            Options: ReadPairs(J.Get(o, "options"), "name", "value", MaxOptions)
                .Select(p => new ProductChoice(p.Name, p.Value)).ToList(),
            Specs: ReadPairs(J.Get(o, "specs"), "label", "value", MaxSpecs)
                .Select(p => new ProductSpec(p.Name, p.Value)).ToList(),
            Offers: offers);
    }

    /// <summary>
    /// An offer needs a store and an https link. Its price and list price follow the same rules as
    /// a product's.
    /// </summary>
    public static ProductOffer? ParseOffer(JsonObject o)
    {
        var store = Trimmed(J.Get(o, "store"));
        if (store.Length == 0 || ParseHttps(Trimmed(J.Get(o, "url"))) is not { } link) return null;
        var price = Amount(J.Get(o, "price"));
        return new ProductOffer(Cut(store, 60), link, price, Above(Amount(J.Get(o, "was")), price),
            ParseStock(J.Get(o, "stock")), OneLine(J.Get(o, "delivery"), 80));
    }

    public static OrderCard? ParseOrder(ToolCall call) =>
        ReadArgs(call, OrderTool) is { } args ? ParseOrder(args) : null;

    public static OrderCard? ParseOrder(JsonObject o)
    {
        var store = Trimmed(J.Get(o, "store"));
        // An order needs a store and a readable total. A missing or unparsable total rejects the
        // whole card rather than showing an amount that was never given.
        if (store.Length == 0 || Amount(J.Get(o, "total")) is not { } total) return null;

        var items = new List<OrderItem>();
        if (J.Arr(o, "items") is { } rawItems)
            foreach (var node in rawItems)
            {
                // Non-object entries and entries without a title are skipped and do not count
                // toward MaxItems.
                if (node is not JsonObject entry) continue;
                var title = Trimmed(J.Get(entry, "title"));
                if (title.Length == 0) continue;
                var options = ReadPairs(J.Get(entry, "options"), "name", "value", MaxOptions)
                    .Select(p => new ProductChoice(p.Name, p.Value)).ToList();
                // The title is kept whole here, not cut. Quantity defaults to 1 and is capped at
                // 999, and the image and link stay null unless they are https.
                items.Add(new OrderItem(title, OneLine(J.Get(entry, "detail"), 120), Quantity(J.Get(entry, "qty")),
                    Amount(J.Get(entry, "price")), ParseHttps(Trimmed(J.Get(entry, "image"))),
                    ParseHttps(Trimmed(J.Get(entry, "url"))), options));
                if (items.Count >= MaxItems) break;
            }
        // An order with no valid line is no card.
        if (items.Count == 0) return null;

        var charges = new List<OrderCharge>();
        if (J.Arr(o, "charges") is { } rawCharges)
            foreach (var node in rawCharges)
            {
                // A charge needs both a numeric amount and a non-empty label. Zero and negative
                // amounts are kept, so discounts survive into the card.
                if (node is not JsonObject entry || Amount(J.Get(entry, "amount")) is not { } amount) continue;
                var label = Trimmed(J.Get(entry, "label"));
                if (label.Length == 0) continue;
                charges.Add(new OrderCharge(Cut(label, 40), amount));
                if (charges.Count >= MaxCharges) break;
            }

        // Either key is accepted. When neither holds an object, the name and address read as empty
        // strings.
        var shipTo = J.Obj(o, "ship_to") ?? J.Obj(o, "shipTo");
        var currency = Currency(J.Get(o, "currency"));
        // The id uses the trimmed, uncut store, the parsed total, the three-letter currency as
        // given and the kept items.
        return new OrderCard(
            Id: OrderId(store, total, currency, items),
            Store: Cut(store, 60),
            Site: ParseHttps(Trimmed(J.Get(o, "site"))),
            Items: items,
            Charges: charges,
            Total: total,
            Currency: currency,
            ShipName: OneLine(shipTo is null ? null : J.Get(shipTo, "name"), 80),
            ShipAddress: OneLine(shipTo is null ? null : J.Get(shipTo, "address"), 200),
            PayWith: OneLine(J.Get(o, "pay_with") ?? J.Get(o, "payWith"), 60),
            Arrives: OneLine(J.Get(o, "arrives"), 60),
            Note: OneLine(J.Get(o, "note"), 160));
    }

    // ---- things the client already knows in order to ask ---------------

    /// <summary>Every product option the agent has shown before, in transcript order.</summary>
    public static IReadOnlyList<ProductOption> CatalogProducts(IReadOnlyList<ChatMessage> messages)
    {
        // Products are appended in message order and then call order, so a later index is newer.
        // ProductFor depends on this when it scans backwards.
        var catalog = new List<ProductOption>();
        foreach (var message in messages)
        {
            // Only assistant messages carry shown cards. Tool calls echoed in other roles are
            // ignored.
            if (message.Role != Role.Assistant) continue;
            foreach (var call in message.Tools)
                if (ParseProducts(call) is { } list) catalog.AddRange(list.Products);
        }
        return catalog;
    }

    /// <summary>
    /// The shown product an order line stands for: the newest with the same link, else the
    /// newest with the same title and store, else (for a line without a link) the newest with
    /// the same title where a store is missing. Otherwise a bare product at the line's link
    /// or the order's page, or null when neither is there.
    /// </summary>
    public static ProductOption? ProductFor(
        OrderItem item, OrderCard order, IReadOnlyList<ProductOption>? history = null)
    {
        // Comparison is trimmed and case-insensitive, so "Desk Lamp " matches "desk lamp".
        string Norm(string text) => text.Trim().ToLowerInvariant();

        // A null history behaves as an empty catalog, which leaves only the fallback product.
        var catalog = history ?? Array.Empty<ProductOption>();
        // Options come from the order line, so a matched product shows the variant being ordered
        // rather than the catalog's default.
        var options = ParsedOptions(item);

        // First pass: exact Uri equality with the line's link, newest product first.
        if (item.Url is { } link)
            for (var i = catalog.Count - 1; i >= 0; i--)
                if (catalog[i].Url == link) return Applying(options, item, catalog[i]);

        var title = Norm(item.Title);
        var store = Norm(order.Store);
        // Second pass: same normalized title and same normalized store, newest first. This also
        // runs for lines that have a link which matched nothing.
        if (title.Length > 0)
        {
            for (var i = catalog.Count - 1; i >= 0; i--)
                if (Norm(catalog[i].Title) == title && Norm(catalog[i].Store) == store)
                {
                    var product = Applying(options, item, catalog[i]);
                    // When the line has its own link, it replaces the catalog's link, so opening
                    // goes to the page being ordered.
                    return item.Url is not null ? product with { Url = item.Url } : product;
                }
            // This pass only runs for a line without a link. It accepts a title match when either
            // the order's store or the product's store is empty. Example: order store "" and
            // catalog "Desk Lamp" at "Acme" match on title alone.
            if (item.Url is null)
                for (var i = catalog.Count - 1; i >= 0; i--)
                    if (Norm(catalog[i].Title) == title
                        && (store.Length == 0 || Norm(catalog[i].Store).Length == 0))
                        return Applying(options, item, catalog[i]);
        }

        // With no match, a minimal product is built at the line's link, else the order's site.
        // With neither, the line cannot be opened.
        if ((item.Url ?? order.Site) is not { } fallback) return null;
        // The fallback has no price history, ratings or specs and reads as in stock. Its id is
        // built like a parsed product's, from the line title, the order store and the link.
        return new ProductOption(
            Id: ProductId(item.Title, order.Store, fallback.AbsoluteUri),
            Title: Cut(item.Title, 160), Store: order.Store, Url: fallback,
            Price: item.Price, Currency: order.Currency, Was: null,
            Images: item.Image is { } image ? [image] : [], Brand: "", Rating: null, Reviews: null,
            Badge: "", Stock: StockState.InStock, Delivery: order.Arrives,
            Why: [], Caution: [], Options: options, Specs: [], Offers: []);
    }

    /// <summary>
    /// Some line in the order can be opened as a product. Matches ProductFor — otherwise
    /// a label shows for a line that opens nothing.
    /// </summary>
    public static IReadOnlySet<int> OpenableItemIndices(OrderCard order, IReadOnlyList<ProductOption>? history = null)
    {
        // Each line is tested through ProductFor itself, so this set agrees with what tapping a
        // line opens. The cost is the number of lines times the catalog size.
        var indices = new HashSet<int>();
        for (var i = 0; i < order.Items.Count; i++)
            if (ProductFor(order.Items[i], order, history) is not null) indices.Add(i);
        return indices;
    }

    private static ProductOption Applying(IReadOnlyList<ProductChoice> options, OrderItem item, ProductOption baseProduct)
    {
        var images = baseProduct.Images.ToList();
        // The line's own image is put first unless the product already holds it.
        if (item.Image is { } image && !images.Contains(image)) images.Insert(0, image);
        // The with-copy leaves baseProduct untouched. Price and Images are set on the copy only.
        // The line's price overrides the catalog price. A line without one keeps the catalog's.
        var product = baseProduct with
        {
            Options = options.Count > 0 ? options : baseProduct.Options,
            Price = item.Price ?? baseProduct.Price,
            Images = images,
        };
        return product;
    }

    /// <summary>Structured pairs when the agent sent them, otherwise the detail text split back apart.</summary>
    private static IReadOnlyList<ProductChoice> ParsedOptions(OrderItem item)
    {
        // Structured options sent with the line win outright.
        if (item.SafeOptions.Count > 0) return item.SafeOptions;
        if (item.Detail.Length == 0) return [];
        // Detail text is split on commas, empty parts are dropped and at most MaxOptions are kept.
        // Example: "Color: Red, Large" gives Color=Red and Detail=Large.
        var parts = item.Detail.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).Take(MaxOptions).ToList();
        var choices = new List<ProductChoice>(parts.Count);
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // A part splits at its first colon. If either side is empty, the part is kept whole
            // under a generic name.
            var cut = part.IndexOf(':');
            if (cut >= 0)
            {
                var name = part[..cut].Trim();
                var value = part[(cut + 1)..].Trim();
                if (name.Length > 0 && value.Length > 0) { choices.Add(new ProductChoice(name, value)); continue; }
            }
            // Only the first unnamed part is called Option and every later one Detail: "Red,
            // Large" gives Option=Red, Detail=Large.
            choices.Add(new ProductChoice(i == 0 ? "Option" : "Detail", part));
        }
        return choices;
    }

    // ---- identity -------------------------------------------------------

    /// <summary>A product card's identity: title, store and link go into the hash.</summary>
    public static string ProductId(string title, string store, string url) =>
        "p-" + Hex8(string.Join("\n", title.Trim(), store.Trim(), url.Trim()));

    /// <summary>
    /// The order card's identity: store, total, currency and every item go into the hash.
    /// </summary>
    public static string OrderId(string store, double total, string currency,
        IReadOnlyList<OrderItem> items)
    {
        // The total is fixed to two decimals in the invariant culture, so the id does not depend
        // on the machine's culture. 19.999 and 20 both give "20.00" and the same id.
        var basis = string.Join("\n", store.Trim(), total.ToString("F2", CultureInfo.InvariantCulture), currency.Trim());
        // Items enter as quantity and trimmed title, in order. Price, detail and options are left
        // out, so a change to only those keeps the id.
        var itemKey = string.Join("\n", items.Select(i => $"{i.Qty} x {i.Title.Trim()}"));
        // Eight hex digits, which is what the marker regexes expect.
        return "o-" + Hex8(basis + "\n" + itemKey);
    }

    /// <summary>The first eight hex digits of the text's SHA-256.</summary>
    private static string Hex8(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 4)).ToLowerInvariant();

    // ---- one way to print each money value ------------------------------

    /// <summary>Known currencies get their symbol; any other keeps its code after the number.</summary>
    public static string FormatPrice(double amount, string currency, CultureInfo? culture = null)
    {
        // The culture decides separators. Message builders pass MessageCulture so the text the
        // model reads back is stable.
        var cul = culture ?? CultureInfo.CurrentCulture;
        // A blank currency is treated as USD. The code is upper-cased before the symbol lookup.
        var code = string.IsNullOrWhiteSpace(currency) ? "USD" : currency.Trim().ToUpperInvariant();
        // The sign is split off so the minus comes before the symbol: -5 USD gives -$5.00, not
        // $-5.00.
        var negative = amount < 0;
        var magnitude = Math.Abs(amount);
        // JPY and KRW print with no decimals and every other code with two: 1234.4 JPY gives
        // ¥1,234 in en-US.
        var number = code is "JPY" or "KRW" ? magnitude.ToString("N0", cul) : magnitude.ToString("N2", cul);

        string? symbol = code switch
        {
            "USD" => "$",
            "EUR" => "€",
            "GBP" => "£",
            "JPY" => "¥",
            "CNY" => "CN¥",
            "CAD" => "CA$",
            "AUD" => "A$",
            "NZD" => "NZ$",
            "HKD" => "HK$",
            "SGD" => "S$",
            "MXN" => "MX$",
            "BRL" => "R$",
            "INR" => "₹",
            "KRW" => "₩",
            _ => null,
        };
        // A known symbol goes before the number. An unknown code follows it after a space: 12 CHF
        // gives 12.00 CHF.
        if (symbol is not null) return negative ? "-" + symbol + number : symbol + number;
        return negative ? "-" + number + " " + code : number + " " + code;
    }

    public static string? PriceText(ProductOption product, CultureInfo? culture = null) =>
        product.Price is { } price ? FormatPrice(price, product.Currency, culture) : null;

    public static string? WasText(ProductOption product, CultureInfo? culture = null) =>
        product.Was is { } was ? FormatPrice(was, product.Currency, culture) : null;

    public static string? RatingText(double? rating, int? reviews, CultureInfo? culture = null)
    {
        if (rating is not { } value) return null;
        var cul = culture ?? CultureInfo.CurrentCulture;
        var text = value.ToString("F1", cul);
        // The review count is added only when positive: rating 4.56 with 1200 reviews gives "4.6
        // (1,200)" in en-US.
        return reviews is { } n && n > 0 ? text + " (" + n.ToString("N0", cul) + ")" : text;
    }

    /// <summary>
    /// In stock gives null, so a card shows no stock label in the usual case.
    /// </summary>
    public static string? StockText(StockState stock) => stock switch
    {
        StockState.InStock => null,
        StockState.Out => "Out of stock",
        StockState.Preorder => "Pre-order",
        StockState.Backorder => "Back-ordered",
        _ => null,
    };

    /// <summary>
    /// Options are written as name-colon-value pairs separated by commas. No options give an empty
    /// string.
    /// </summary>
    public static string OptionsText(ProductOption product) =>
        string.Join(", ", product.Options.Select(o => o.Name + ": " + o.Value));

    public static string TotalText(OrderCard order, CultureInfo? culture = null) =>
        FormatPrice(order.Total, order.Currency, culture);

    /// <summary>
    /// A charge line's amount. A deduction is a minus sign, so a negative one reads as
    /// what it is — a saving on an order, or a refund — instead of being dropped down to
    /// a "Free", which a shopper reads as a price.
    /// </summary>
    public static string ChargeAmountText(double value, string currency, CultureInfo? culture = null)
    {
        // Exactly zero reads as Free. A negative value is formatted from its absolute value and
        // prefixed with a Unicode minus sign, so -5 USD gives −$5.00.
        if (value == 0) return "Free";
        var amount = FormatPrice(Math.Abs(value), currency, culture);
        return value < 0 ? "−" + amount : amount;
    }

    // ---- the sentences --------------------------------------------------

    /// <summary>Title plus chosen options, what the asks read back.</summary>
    private static string Named(ProductOption product)
    {
        // With options the result reads like "Lamp (Color: Red)". Without them it is the bare
        // title.
        var options = OptionsText(product);
        return options.Length == 0 ? product.Title : product.Title + " (" + options + ")";
    }

    public static string BuyMessage(ProductOption product)
    {
        // With no price the phrase is left out entirely, so the message never states a price that
        // was not given.
        var cost = PriceText(product, MessageCulture) is { } priceText ? " for " + priceText : "";
        // Line one is the marker and line two the sentence BubbleWords reads back between "Buy
        // this for me: " and the last " from ". The link is line three.
        return string.Join('\n',
            ProductLead + product.Id + ": buy]",
            $"Buy this for me: {Named(product)} from {product.Store}{cost}.",
            product.Url.AbsoluteUri,
            "Check the price and that it is in stock, take it to the last step of checkout, "
            + "then show me the order with order_card and wait for my answer before you pay.");
    }

    /// <summary>
    /// BubbleWords reads line two between its lead and the last " at ", so the name must stay
    /// before the store.
    /// </summary>
    public static string WatchStockMessage(ProductOption product) => string.Join('\n',
        ProductLead + product.Id + ": watch stock]",
        $"Tell me when this is back in stock: {Named(product)} at {product.Store}.",
        product.Url.AbsoluteUri,
        WatchJob + " and tells me only when it is available.");

    public static string? WatchPriceMessage(ProductOption product)
    {
        // With no price there is no threshold to watch below, so no message is built.
        if (PriceText(product, MessageCulture) is not { } priceText) return null;
        return string.Join('\n',
            ProductLead + product.Id + ": watch price]",
            $"Tell me when the price of this drops below {priceText}: {product.Title} at {product.Store}.",
            product.Url.AbsoluteUri,
            WatchJob + " and tells me only when it drops.");
    }

    /// <summary>The sentence a tap sends.</summary>
    public static string? FormatMessage(ShoppingAsk ask, ProductOption product) => ask switch
    {
        ShoppingAsk.Buy => BuyMessage(product),
        ShoppingAsk.WatchStock => WatchStockMessage(product),
        ShoppingAsk.WatchPrice => WatchPriceMessage(product),
        _ => null,
    };

    /// <summary>
    /// The total sits between ", total " and ". Pay exactly", which BubbleWords cuts out to label
    /// the bubble.
    /// </summary>
    public static string PayMessage(OrderCard order) =>
        ($"{OrderLead}{order.Id}: pay]\nPlace this order now: {order.Store}, total {TotalText(order, MessageCulture)}. " +
         "Pay exactly this total. If the total on the page is different now, stop and show me a new order card.");

    public static string CancelMessage(OrderCard order) =>
        OrderLead + order.Id + ": cancel]\nDon't place this order. Nothing should be charged.";

    // ---- reading what the client queued --------------------------------

    public static (string Id, ShoppingAsk Ask)? ParseProductAnswer(string? text)
    {
        // A cheap ordinal prefix check runs before the regex. Both allow leading whitespace, and
        // text without a marker returns null.
        if (string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith(ProductLead, StringComparison.Ordinal)) return null;
        if (ProductMark.Match(text) is not { Success: true } match) return null;
        // Only the three verbs the regex admits map to asks. The null arm makes the switch total.
        if (match.Groups[2].Value switch
        {
            "buy" => ShoppingAsk.Buy,
            "watch stock" => ShoppingAsk.WatchStock,
            "watch price" => ShoppingAsk.WatchPrice,
            _ => (ShoppingAsk?)null,
        } is not { } ask) return null;
        return (match.Groups[1].Value, ask);
    }

    public static (string Id, OrderAnswer Answer)? ParseOrderAnswer(string? text)
    {
        // Same two-step check as for products, with the order lead and regex.
        if (string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith(OrderLead, StringComparison.Ordinal)) return null;
        if (OrderMark.Match(text) is not { Success: true } match) return null;
        var verb = match.Groups[2].Value;
        if (verb == "pay")
            return (match.Groups[1].Value, OrderAnswer.Pay);
        if (verb == "cancel")
            return (match.Groups[1].Value, OrderAnswer.Cancel);
        return null;
    }

    /// <summary>"Cancel order" for the cancel marker; "Pay" plus the sentence's own total
    /// for a pay marker; short words for a product marker; null for anything unrecognised.</summary>
    public static string? BubbleWords(string? text)
    {
        // Order markers are tried first. The two leads differ, so at most one parser can match.
        if (ParseOrderAnswer(text) is { } order)
        {
            if (order.Answer != OrderAnswer.Pay) return "Cancel order";
            // Text is non-null here because ParseOrderAnswer returned null for null text.
            var paySecondLine = SecondLine(text!);
            // Example: "Place this order now: Acme, total $42.50. Pay exactly …" gives "Pay
            // $42.50".
            var paySentence = paySecondLine.LastIndexOf(", total ", StringComparison.Ordinal);
            if (paySentence >= 0)
            {
                var rest = paySecondLine[(paySentence + ", total ".Length)..];
                var stop = rest.IndexOf(". Pay exactly", StringComparison.Ordinal);
                var total = stop >= 0 ? rest[..stop] : rest;
                if (total.Length > 0) return "Pay " + total;
            }
            // A pay marker whose sentence no longer has the expected shape still reads as plain
            // "Pay".
            return "Pay";
        }
        if (ParseProductAnswer(text) is not { } product) return null;
        // Product bubbles name the item from line two. When the expected wording is missing, each
        // ask falls back to its bare label.
        var secondLine = SecondLine(text!);
        return product.Ask switch
        {
            ShoppingAsk.Buy => Between(secondLine, "Buy this for me: ", " from ") is { } name
                ? "Buy: " + name : "Buy",
            ShoppingAsk.WatchStock => Between(secondLine, "Tell me when this is back in stock: ", " at ") is { } name
                ? "Notify me: " + name : "Notify me",
            ShoppingAsk.WatchPrice => secondLine.IndexOf(": ", StringComparison.Ordinal) is >= 0 and var i
                && Between(secondLine[(i + 2)..], "", " at ") is { } name
                ? "Notify me of a price drop" + (name.Length > 0 ? ": " + name : "")
                : "Notify me of a price drop",
            _ => null,
        };
    }

    // ---- one question, one answer --------------------------------------

    /// <summary>
    /// What each marker recorded. The newest answer for an order id wins; an unanswered
    /// order card is Waiting when it is the last one and Replaced otherwise.
    /// </summary>
    public static ShoppingAnswers Answers(IReadOnlyList<ChatMessage> messages, IEnumerable<string>? queued = null)
    {
        // Every ask ever sent for a product id. A set, so repeated taps collapse.
        var asked = new Dictionary<string, HashSet<ShoppingAsk>>(StringComparer.Ordinal);
        // The latest answer per order id. A later read overwrites an earlier one.
        var orders = new Dictionary<string, OrderAnswer>(StringComparer.Ordinal);

        void Read(string text)
        {
            // A text can hold only one lead, so at most one of the two branches records anything.
            if (ParseProductAnswer(text) is var (id, ask))
            {
                if (!asked.TryGetValue(id, out var asks)) asked[id] = asks = [];
                asks.Add(ask);
            }
            if (ParseOrderAnswer(text) is var (orderId, answer)) orders[orderId] = answer;
        }

        // Every order_card call by the assistant that parses, in transcript order. Two calls with
        // the same arguments share an order id, so one answer settles both.
        var cards = new List<(string CallId, string OrderId)>();
        foreach (var message in messages)
        {
            foreach (var part in message.Parts)
                if (part is TextPart text && message.Role == Role.User) Read(text.Text);
                else if (part is ToolPart tool)
                {
                    var call = tool.Call;
                    if (message.Role == Role.Assistant && call.Name == OrderTool
                        && ParseOrder(call) is { } card)
                        cards.Add((call.Id, card.Id));
                }
        }
        // Queued texts are read after the transcript, so a queued answer overrides one already
        // sent.
        if (queued is not null) foreach (var text in queued) Read(text);

        var orderStates = new Dictionary<string, OrderState>(StringComparer.Ordinal);
        // An answered card takes its answer. Among unanswered cards only the last one in the
        // transcript waits: cards A, B, C with only A paid give Approved, Replaced, Waiting.
        for (var i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            if (orders.TryGetValue(card.OrderId, out var answer))
                orderStates[card.CallId] = answer == OrderAnswer.Pay ? OrderState.Approved : OrderState.Cancelled;
            else
                orderStates[card.CallId] = i == cards.Count - 1 ? OrderState.Waiting : OrderState.Replaced;
        }

        // Product asks are keyed by product id, answers by order id and states by the card's call
        // id.
        return new ShoppingAnswers(
            asked.ToDictionary(kv => kv.Key, kv => (IReadOnlySet<ShoppingAsk>)kv.Value, StringComparer.Ordinal),
            orders,
            orderStates);
    }

    /// <summary>The outcome shown once a checkout is closed. Null while open.</summary>
    public static string? StatusText(OrderState state, OrderCard order, CultureInfo? culture = null) => state switch
    {
        OrderState.Waiting => null,
        OrderState.Approved => "You approved " + TotalText(order, culture),
        OrderState.Cancelled => "Cancelled. Nothing was charged.",
        OrderState.Replaced => "A newer order replaced this one",
        _ => null,
    };

    /// <summary>What the product cards show for each tapped ask; buying outranks watching.</summary>
    public static string? AskedText(IReadOnlySet<ShoppingAsk> asks)
    {
        // A product that was both bought and watched reads "Asked to buy".
        if (asks.Contains(ShoppingAsk.Buy)) return "Asked to buy";
        if (asks.Contains(ShoppingAsk.WatchStock) || asks.Contains(ShoppingAsk.WatchPrice)) return "Watching";
        return null;
    }

    // ---- shared helpers -------------------------------------------------

    private static string SecondLine(string text)
    {
        // Splitting after trimming means leading blank lines don't count. A trailing carriage
        // return is dropped for CRLF text, and single-line text gives "".
        var lines = text.Trim().Split('\n');
        return lines.Length > 1 ? lines[1].TrimEnd('\r') : "";
    }

    /// <summary>
    /// The trimmed text between the lead and the last occurrence of the end marker (null
    /// when the lead or the marker is missing, or the middle is empty).
    /// </summary>
    private static string? Between(string line, string lead, string end)
    {
        // The lead must sit at the very start. An empty lead always matches.
        if (!line.StartsWith(lead, StringComparison.Ordinal)) return null;
        var cut = line.LastIndexOf(end, StringComparison.Ordinal);
        // The end must lie at or after the end of the lead. Example: "Buy this for me: Lamp from
        // Acme" gives "Lamp".
        if (cut < lead.Length) return null;
        var middle = line[lead.Length..cut].Trim();
        return middle.Length > 0 ? middle : null;
    }

    /// <summary>
    /// A non-string JSON value, such as a number, reads as empty.
    /// </summary>
    private static string Trimmed(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    /// <summary>
    /// Over max, the text keeps max-1 UTF-16 chars, is trimmed and gets an ellipsis, so the result
    /// is at most max chars: Cut("abcdef", 4) gives "abc…".
    /// </summary>
    private static string Cut(string text, int max) =>
        text.Length > max ? text[..(max - 1)].Trim() + "…" : text;

    /// <summary>One display line: flattened, trimmed, and capped.</summary>
    private static string OneLine(JsonNode? value, int max)
    {
        var text = Trimmed(value);
        // Text is split on any break char, empty pieces are dropped and the rest are joined with
        // single spaces before cutting.
        return text.Length == 0 ? "" : Cut(string.Join(" ", text.Split(Newlines, StringSplitOptions.RemoveEmptyEntries)), max);
    }

    /// <summary>A string where a list was wanted gives a one-item list.</summary>
    private static IReadOnlyList<string> ReadStrings(JsonNode? value, int max, int length)
    {
        // Each entry is flattened and cut to length. Empty entries are skipped and do not count
        // toward max.
        var lines = new List<string>();
        if (value is JsonArray array)
        {
            foreach (var node in array)
            {
                var line = OneLine(node, length);
                if (line.Length > 0) { lines.Add(line); if (lines.Count >= max) break; }
            }
        }
        else if (value is JsonValue v && v.TryGetValue<string>(out _))
        {
            var line = OneLine(value, length);
            if (line.Length > 0) lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Names are capped at 40 chars and values at 80. A pair missing either side is skipped and
    /// does not count toward max.
    /// </summary>
    private static IReadOnlyList<(string Name, string Value)> ReadPairs(JsonNode? value, string keyA, string keyB, int max)
    {
        var pairs = new List<(string Name, string Value)>();
        if (value is not JsonArray array) return pairs;
        foreach (var node in array)
        {
            if (node is not JsonObject entry) continue;
            var name = OneLine(J.Get(entry, keyA), 40);
            var data = OneLine(J.Get(entry, keyB), 80);
            if (name.Length == 0 || data.Length == 0) continue;
            pairs.Add((name, data));
            if (pairs.Count >= max) break;
        }
        return pairs;
    }

    /// <summary>A JSON number, or a string spelling one (prices come either way). Misses
    /// return null — a guessed number would be displayed as a real one, which is worse.</summary>
    private static double? Amount(JsonNode? value)
    {
        if (value is not JsonValue v) return null;
        double number;
        // A number tries double first. The other types only run when that conversion fails.
        switch (v.GetValueKind())
        {
            case JsonValueKind.Number:
                if (v.TryGetValue<double>(out var d)) number = d;
                else if (v.TryGetValue<long>(out var l)) number = l;
                else if (v.TryGetValue<int>(out var i)) number = i;
                else if (v.TryGetValue<decimal>(out var m)) number = (double)m;
                else if (v.TryGetValue<float>(out var f)) number = f;
                else return null;
                break;
            default:
                if (!v.TryGetValue<string>(out var spelled)) return null;
                // Commas are stripped as thousands separators, so "1,299.99" reads as 1299.99. A
                // currency sign such as "$5" fails the parse and gives null.
                var text = spelled.Trim().Replace(",", "", StringComparison.Ordinal);
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return null;
                break;
        }
        // NaN, infinities and magnitudes of 1e12 or more are rejected.
        return double.IsFinite(number) && Math.Abs(number) < 1e12 ? number : null;
    }

    /// <summary>A list price only undercuts when it is strictly above the price asked.</summary>
    private static double? Above(double? was, double? price) =>
        was is { } w && price is { } p && w > p ? was : null;

    /// <summary>
    /// An unreadable value or anything under 1 becomes 1. Fractions truncate and large counts cap
    /// at 999, so 2.7 gives 2.
    /// </summary>
    private static int Quantity(JsonNode? value) =>
        Amount(value) is { } n && n >= 1 ? (int)Math.Min(n, 999) : 1;

    /// <summary>Exactly three letters; anything else is USD so one payload prices one way.</summary>
    private static string Currency(JsonNode? value)
    {
        // The case is kept as given. FormatPrice upper-cases the code when printing.
        var text = Trimmed(value);
        return text.Length == 3 && text.All(char.IsLetter) ? text : "USD";
    }

    /// <summary>
    /// Matching ignores case. Anything unrecognized, including a missing field, reads as in stock.
    /// </summary>
    private static StockState ParseStock(JsonNode? value) => Trimmed(value).ToLowerInvariant() switch
    {
        "out" => StockState.Out,
        "preorder" => StockState.Preorder,
        "backorder" => StockState.Backorder,
        _ => StockState.InStock,
    };

    /// <summary>Product and order links go out as buttons, so only https opens.</summary>
    private static Uri? ParseHttps(string text)
    {
        // The scheme is checked on the raw text, ignoring case, before parsing. The parsed URI
        // must also have a host.
        if (!text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        return Uri.TryCreate(text, UriKind.Absolute, out var url) && !string.IsNullOrEmpty(url.Host) ? url : null;
    }

    /// <summary>A product's images, in the order the page gave them, deduplicated and capped.</summary>
    private sealed class Accumulator
    {
        /// <summary>
        /// The images kept, in the order first seen.
        /// </summary>
        public List<Uri> Images { get; } = [];
        /// <summary>
        /// Every image added so far, so a repeat across the image field and the images array is
        /// caught.
        /// </summary>
        public HashSet<Uri> Seen { get; } = [];
    }
}

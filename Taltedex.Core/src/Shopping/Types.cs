namespace Taltedex.Core.Shopping;

/// <summary>A purchasable listing on a vendor's site, as read from its rendered
/// (JavaScript-executed) page. Every field the site omits stays <c>null</c> —
/// nothing is defaulted, because an unrendered price is "unavailable" not "free"
/// and the two must not look the same. A price of zero (a promotional listing) is
/// also distinct from no price at all.</summary>
///
/// <param name="Id">The vendor's own item identifier (an SKU), when the page names it.</param>
/// <param name="Title">The listing title. Always present — a page without one is not a listing.</param>
/// <param name="Store">The vendor the listing belongs to, by its display name ("JB Hi-Fi").</param>
/// <param name="Url">The absolute URL of the listing's own page, or null.</param>
/// <param name="Price">The sale price in <paramref name="Currency"/>, or null when the page shows no price.
/// Zero is a real price and is kept as such.</param>
/// <param name="Currency">The ISO-4217 currency the price is in (<c>AUD</c>). Carried beside the
/// number so a price is never shown without its denomination.</param>
/// <param name="Was">The stricken-through former price of a discounted listing, or null when there
/// is no same-site comparison (vendors never compare across one another).</param>
/// <param name="Images">Product images, primary first; empty when the page renders none.</param>
/// <param name="Brand">The brand, when the page names one.</param>
/// <param name="Rating">The vendor's average rating, in <c>[0, 5]</c>, or null when unrated.
/// Zero is a real (terrible) rating and is kept as such.</param>
/// <param name="Reviews">How many reviews the <paramref name="Rating"/> aggregates, or null when unrated.</param>
/// <param name="Badge">A short label the page itself puts on the listing ("Clearance", "New",
/// "Top Rated") — the vendor's own merchandising, surfaced rather than reinvented. Null when the
/// page draws none.</param>
/// <param name="Stock">How buyable the listing is, as far as the read could tell.</param>
/// <param name="Delivery">The vendor's own delivery promise, verbatim ("Get it by Saturday,
/// delivered to you by Aramex"), or null when the page makes none.</param>
/// <param name="Why">Selection cues — reasons to pick it ("Freshly baked before 10am").</param>
/// <param name="Caution">Honest caveats — what it trades away ("Not marked low-fat").</param>
/// <param name="Options">The single-select attribute sets the seller publishes — internal storage,
/// memory and colour, each with its price premiums. Empty when the product has none.</param>
/// <param name="Specs">The manufacturer's published attributes. Empty when the page has none.</param>
/// <param name="Offers">Other sellers selling the same thing, with their own prices; empty when
/// this is the only listing of its kind.</param>
public sealed record ProductOption(
	string? Id,
	string Title,
	string Store,
	Uri? Url,
	double? Price,
	string Currency,
	double? Was,
	IReadOnlyList<Uri> Images,
	string? Brand,
	double? Rating,
	int? Reviews,
	string? Badge,
	StockState Stock,
	string? Delivery,
	IReadOnlyList<string> Why,
	IReadOnlyList<string> Caution,
	IReadOnlyList<ProductChoice> Options,
	IReadOnlyList<ProductSpec> Specs,
	IReadOnlyList<ProductOffer> Offers)
{
	/// <summary>The primary image — the first of <see cref="Images"/>, or null.</summary>
	public Uri? Image => Images.Count > 0 ? Images[0] : null;

	/// <summary>True unless the listing is out of stock.</summary>
	public bool Buyable => Stock is not StockState.Out;
}

/// <summary>The curated return of a cross-vendor product comparison: a handful of
/// representative listings rather than every page one found.</summary>
///
/// <param name="Note">What was compared and how the picks were made, in plain words. Null
/// when the listings carry nothing worth saying beside themselves.</param>
/// <param name="Products">The curated listings. Empty when no comparable listing survived.</param>
/// <param name="FollowUps">Questions likely to come next, as full prompts the user could
/// have said aloud ("Compare them", "Which of these is cheapest?"). Empty when there are none.</param>
public sealed record ProductList(
	string? Note,
	IReadOnlyList<ProductOption> Products,
	IReadOnlyList<string> FollowUps);

/// <summary>One line in an order review — what a cart would buy.</summary>
///
/// <param name="Title">The listing title, reused from what was seen and never embellished.</param>
/// <param name="Detail">The one reading-level fact under it ("JB Hi-Fi", "Bestseller · JB Hi-Fi"),
/// or empty when there is nothing reliable to add beneath the title.</param>
/// <param name="Qty">How many, at least 1.</param>
/// <param name="Price">The unit price, or null — a gift card, a voucher, an item exported
/// from another app, all legitimately carry none. Unknown and zero are deliberately different.</param>
/// <param name="Image">An image, or null when nothing was seen.</param>
/// <param name="Url">The listing's own page, or null.</param>
/// <param name="Options">Any options picked for this line (size, colour), or null when
/// there are none.</param>
public sealed record OrderItem(
	string Title,
	string Detail,
	int Qty,
	double? Price,
	Uri? Image,
	Uri? Url = null,
	IReadOnlyList<ProductChoice>? Options = null)
{
	/// <summary>The options as a list, for the client to render without null checks; empty when
	/// there are none.</summary>
	public IReadOnlyList<ProductChoice> SafeOptions => Options ?? [];
}

/// <summary>A line in an order review that is not an item — freight, the card's own surcharge.</summary>
///
/// <param name="Label">What the charge is ("Delivery").</param>
/// <param name="Amount">The amount.</param>
public sealed record OrderCharge(string Label, double Amount);

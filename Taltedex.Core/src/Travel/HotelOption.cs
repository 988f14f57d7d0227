/*
 * Holds one hotel as an immutable record in which everything except Id, Name and the four lists
 * may be absent, and derives a cover picture and a map-readiness flag from the stored values.
 */
using System;
using System.Collections.Generic;

namespace Taltedex.Core.Travel;

/// <summary>
/// A hotel enriched with the details people actually decide on — the neighborhood, photos, the per-night
/// rate and its earlier price, the star class and the guest rating.
/// </summary>
public sealed record HotelOption(
    string Id,
    string Name,
    string? Neighborhood,
    string? Address,
    double? Latitude,
    double? Longitude,
    /// <summary>Star classification.</summary>
    int? Stars,
    /// <summary>Guest rating. <c>null</c> when absent.</summary>
    double? Rating,
    int? Reviews,
    double? PricePerNight,
    double? TotalPrice,
    string? Currency,
    double? Was,
    Uri? Url,
    /// <summary>The hotel's pictures, in page order.</summary>
    IReadOnlyList<Uri> Images,
    string? Badge,
    string? Cancellation,
    string? Breakfast,
    string? Distance,
    IReadOnlyList<string> Amenities,
    /// <summary>Why it stands out: deal, review count, and the like.</summary>
    IReadOnlyList<string> Why,
    IReadOnlyList<string> Caution
)
{
    /// <summary>
    /// Takes the first entry of Images, so list order decides the cover; an empty list yields null,
    /// and a null Images would throw here.
    /// </summary>
    public Uri? Image => Images.Count > 0 ? Images[0] : null;

    /// <summary>Both coordinates are known.</summary>
    public bool HasCoordinates => Latitude is not null && Longitude is not null;
}

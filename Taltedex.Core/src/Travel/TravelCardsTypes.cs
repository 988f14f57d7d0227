/*
 * Holds the card models parsed from tool arguments and the lookup of asks already sent.
 * TravelCards fills FlightList and HotelList, FormatMessage reads an option's Id, Url and prices,
 * and Answers builds TravelAnswers from the transcript so each card can tell whether its book or
 * watch ask was already sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Travel;

/// <summary>Whether the chat's booking buttons are live.</summary>
public enum TravelActivity { Idle, Sending }

/// <summary>
/// What a rewritten travel message asks for.
/// </summary>
public enum TravelAsk { Book, WatchPrice }

/// <summary>
/// When built by ParseFlights, every string is empty rather than null for a missing argument, and
/// Flights holds 1 to 12 entries.
/// </summary>
public sealed record FlightList(
    string Note,
    string Step,
    IReadOnlyList<string> RelaxedFilters,
    IReadOnlyList<FlightOption> Flights,
    IReadOnlyList<string> FollowUps);

public sealed record HotelList(
    string Note,
    string Step,
    string Location,
    string CheckIn,
    string CheckOut,
    string Guests,
    IReadOnlyList<HotelOption> Hotels,
    IReadOnlyList<string> FollowUps);

/// <summary>One leg inside a flight option.</summary>
public sealed record FlightLeg(
    string Airline,
    string FlightNumber,
    string Origin,
    string Destination,
    string DepartTime,
    string ArriveTime,
    string Duration,
    string Layover);

/// <summary>
/// When built by ParseFlight, Price is always positive, and Was is null unless it is above Price.
/// </summary>
public sealed record FlightOption(
    string Id,
    string Airline,
    string FlightNumber,
    string Origin,
    string Destination,
    string DepartTime,
    string ArriveTime,
    string Duration,
    int Stops,
    string StopSummary,
    string Cabin,
    string FareTier,
    double Price,
    double? Was,
    string Currency,
    Uri Url,
    string Badge,
    string CarryOn,
    string CheckedBag,
    string ChangeRule,
    string RefundRule,
    IReadOnlyList<FlightLeg> Segments,
    IReadOnlyList<string> Why,
    IReadOnlyList<string> Caution)
{
    /// <summary>"LAX → JFK" / arrow form</summary>
    public string RouteLabel => (Origin.Length > 0 && Destination.Length > 0) ? $"{Origin} → {Destination}" : "";
}

/// <summary>
/// Latitude and Longitude are either both set or both null; PricePerNight and TotalPrice may each
/// be null.
/// </summary>
public sealed record HotelOption(
    string Id,
    string Name,
    string Neighborhood,
    string Address,
    double? Latitude,
    double? Longitude,
    int? Stars,
    double? Rating,
    int? Reviews,
    double? PricePerNight,
    double? TotalPrice,
    string Currency,
    double? Was,
    Uri Url,
    IReadOnlyList<Uri> Images,
    string Badge,
    string Cancellation,
    string Breakfast,
    string Distance,
    IReadOnlyList<string> Amenities,
    IReadOnlyList<string> Why,
    IReadOnlyList<string> Caution);

/// <summary>Which cards have already shared, and what each shared. Built by TravelCards.Answers.</summary>
public sealed class TravelAnswers
{
    private readonly IReadOnlyDictionary<string, IReadOnlySet<TravelAsk>> _rewritten;
    public TravelAnswers(IReadOnlyDictionary<string, IReadOnlySet<TravelAsk>> rewritten) => _rewritten = rewritten;
    /// <summary>
    /// Empty answers report false for every id and ask.
    /// </summary>
    public static TravelAnswers Empty { get; } = new(new Dictionary<string, IReadOnlySet<TravelAsk>>());

    /// <summary>
    /// Both the id and the ask must match, so a card that was booked still reports false for
    /// WatchPrice.
    /// </summary>
    public bool AlreadyRewritten(string id, TravelAsk ask)
        => _rewritten.TryGetValue(id, out var asks) && asks.Contains(ask);
}

using System;
using System.Collections.Generic;

namespace Taltedex.Core.Travel;

/// <summary>One bookable flight option.</summary>
public sealed record FlightOption(
    string Id,
    string Airline,                               // display name e.g. "Delta"
    string FlightNumber,                          // e.g. "DL 2692"
    string Origin,                                // IATA, e.g. "SEA"
    string Destination,                           // IATA, e.g. "PDX"
    string DepartTime,                            // e.g. "8:15 AM"
    string ArriveTime,                            // e.g. "9:05 AM"
    string Duration,                              // e.g. "51m"
    int Stops,                                    // 0 = nonstop, 1 = one stop, …
    string? StopSummary,                          // e.g. "Nonstop" | "1 stop (AUS)"
    string Cabin,                                 // "Economy" | "Premium" | "Business"
    string? FareTier,                             // e.g. "Main" | "Refundable" | "Business"
    double Price,                                 // per traveller, quoted currency
    double? Was,                                  // struck-through "was" price, if shown
    string? Currency,
    Uri? Url,
    string? Badge,
    string? CarryOn,                              // policy text
    string? CheckedBag,
    string? ChangeRule,
    string? RefundRule,
    IReadOnlyList<FlightLeg>? Segments,           // typed legs
    IReadOnlyList<string> Why,                    // "why this ranks #N"
    IReadOnlyList<string> Caution)                // per-seat caution (price jump, bag fee, …)
{
    /// <summary>"SEA → PDX" — the route strip header.</summary>
    public string RouteLabel => $"{Origin} → {Destination}";

    /// <summary>"Nonstop" / "1 stop" — the stop summary when given, else
    /// derived from the stop count.</summary>
    public string StopsLabel => !string.IsNullOrEmpty(StopSummary) ? StopSummary
        : Stops switch { 0 => "Nonstop", 1 => "1 stop", _ => $"{Stops} stops" };
}

/// <summary>The list of flight options rendered for one search.</summary>
public sealed record FlightList(
    string Note,
    string Step,
    IReadOnlyList<string> RelaxedFilters,         // e.g. "dropped Premium" — why fewer results returned
    IReadOnlyList<FlightOption> Flights,
    IReadOnlyList<string> FollowUps);             // follow-up prompts

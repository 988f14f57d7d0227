/*
 * Spells out by hand what a positional record would generate: a constructor taking all eight
 * values, init-only properties holding them, and a Deconstruct returning them in the same order,
 * so instances can be built, copied with with-expressions and unpacked positionally.
 */
using System.Collections.Generic;

namespace Taltedex.Core.Travel;

/// <summary>
/// The typed result of a hotel search: the hotels found, enriched with the per-night price, star class,
/// rating and cover picture a guest weighs up first, together with the request's location, dates and
/// guests, and the follow-up prompts to offer.
/// </summary>
public sealed record HotelList
{
    /// <summary>
    /// Assigns each argument unchanged and checks nothing, so a null passed for Step, Hotels or
    /// FollowUps is kept.
    /// </summary>
    public HotelList(
        string? Note,
        string Step,
        string? Location,
        string? CheckIn,
        string? CheckOut,
        string? Guests,
        IReadOnlyList<HotelOption> Hotels,
        IReadOnlyList<string> FollowUps)
    {
        this.Note = Note;
        this.Step = Step;
        this.Location = Location;
        this.CheckIn = CheckIn;
        this.CheckOut = CheckOut;
        this.Guests = Guests;
        this.Hotels = Hotels;
        this.FollowUps = FollowUps;
    }

    public string? Note { get; init; }

    public string Step { get; init; }

    public string? Location { get; init; }

    public string? CheckIn { get; init; }

    public string? CheckOut { get; init; }

    public string? Guests { get; init; }

    public IReadOnlyList<HotelOption> Hotels { get; init; }

    public IReadOnlyList<string> FollowUps { get; init; }

    /// <summary>
    /// Out parameters follow the constructor's order exactly; Location, CheckIn, CheckOut and
    /// Guests are all nullable strings, so swapping any two would still compile but hand callers
    /// the wrong values.
    /// </summary>
    public void Deconstruct(
        out string? Note,
        out string Step,
        out string? Location,
        out string? CheckIn,
        out string? CheckOut,
        out string? Guests,
        out IReadOnlyList<HotelOption> Hotels,
        out IReadOnlyList<string> FollowUps)
    {
        Note = this.Note;
        Step = this.Step;
        Location = this.Location;
        CheckIn = this.CheckIn;
        CheckOut = this.CheckOut;
        Guests = this.Guests;
        Hotels = this.Hotels;
        FollowUps = this.FollowUps;
    }
}

/*
 * Defines the destination records a caller can ask to travel to, and a static event that carries
 * each request to whatever has subscribed. Go raises Requested synchronously on the calling
 * thread; with no subscriber the request is dropped without error, which is what Listening lets
 * callers check first. Open is shorthand for Go with a PlaceDestination.
 */
using System;
using Taltedex.Core.Model;
using IxdaZo.Services;

namespace IxdaZo.Shell;

/// <summary>
/// Destinations HQ can arrive at — a closed union, because the Navigator's handler switches on them and C#
/// only checks a <c>switch</c> for exhaustiveness when the cases form a sealed hierarchy.
/// </summary>
public abstract record Destination;

/// <summary>An actual bot.</summary>
public sealed record BotChatDestination(Bot Bot) : Destination;

/// <summary>A chat reached because a feature already knows which one — a review pass, a job's session. Routes to the same chat view as a bot, keeping the conversation's profile, since the transcript lives there.</summary>
public sealed record ChatDestination(string Profile, string StoredId, string Title, string Draft = "") : Destination;

/// <summary>A group room, addressed by its <paramref name="Key"/>.</summary>
public sealed record RoomDestination(string Key) : Destination;

/// <summary>
/// A surface mounted in place of the body — <see cref="PlaceId"/> names it in the seam, <see cref="Argument"/> carries
/// a per-place parameter (ℓ16) with surface-owned meaning.
/// </summary>
public sealed record PlaceDestination(string PlaceId, object? Argument = null) : Destination;

/// <summary>
/// The one destination router — a window-lifetime event on the static: HQ subscribes at window construction;
/// surfaces request travel by raising it, never by holding a HQ reference.
/// </summary>
public static class Navigator
{
    /// <summary>
    /// As a static event it keeps each subscriber referenced for the life of the process until that
    /// subscriber unsubscribes.
    /// </summary>
    public static event Action<Destination>? Requested;

    /// <summary>
    /// Every subscriber receives the destination in subscription order; a throwing handler stops
    /// the later ones, and the exception reaches the caller.
    /// </summary>
    public static void Go(Destination d) => Requested?.Invoke(d);

    /// <summary>
    /// Whether any handler is subscribed — separates "travel is available" from "travel is unmounted" for callers whose
    /// fallback would paint over live content (ℓ9).
    /// </summary>
    public static bool Listening => Requested != null;

    /// <summary>
    /// Mount a registered place in the body (ℓ16) — one call shape for every surrounding surface,
    /// arguments expressed in the destination vocabulary rather than ad-hoc parameterless handlers.
    /// </summary>
    public static void Open(string placeId, object? argument = null) => Go(new PlaceDestination(placeId, argument));
}

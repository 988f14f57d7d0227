using Taltedex.Core.Model;

namespace IxdaZo.Shell;

/// <summary>Where navigation may go.</summary>
public abstract record Destination;
/// <summary>
/// Records, so two requests with the same fields compare equal, and Argument uses its own Equals.
/// </summary>
public sealed record BotChatDestination(Bot? Bot) : Destination;
public sealed record ChatDestination(string Profile, string? StoredId, string? Title, string? Draft = "")
    : Destination;
public sealed record RoomDestination(string Key) : Destination;
public sealed record PlaceDestination(string PlaceId, object? Argument = null) : Destination;

public static class Navigator
{
    /// <summary>Raised for every navigation request; the shell listens.</summary>
    public static event Action<Destination>? Requested;

    /// <summary>
    /// With no listener the request is dropped silently; check Listening where that matters.
    /// </summary>
    public static void Go(Destination d) => Requested?.Invoke(d);

    /// True once the shell has joined, and only then.
    public static bool Listening => Requested is not null;

    /// <summary>Switches to a place by id, carrying an optional per-visit value.</summary>
    public static void Open(string placeId, object? argument = null) =>
        Go(new PlaceDestination(placeId, argument));
}

namespace Taltedex.Core.Voice;

// TalkRouteKind (the kind of device a route is) stands in VoiceEnums.cs; the one that stood here (which half a
// route serves: Input, Output) is left out (TalkRouting.2.cs).

/// <summary>
/// One audio destination the OS reports.
/// </summary>
/// <param name="Kind">The kind of device it is.</param>
/// <param name="IsActive">True for the route currently in use.</param>
/// <param name="IsDefault">True for the system default route.</param>
public sealed record TalkAudioRoute(
    string Id,
    string Name,
    TalkRouteKind Kind,
    bool IsActive,
    bool IsDefault = false);

/// <summary>
/// One selectable router in the Voice window.
/// </summary>
/// <param name="Id">The device id (<see cref="TalkAudioRoute.Id"/>).</param>
/// <param name="Kind">The kind of device it is.</param>
/// <param name="IsSelected">True only for the router the user chose.</param>
public sealed record TalkRouteChoice(
    string Id,
    string Label,
    TalkRouteKind Kind,
    bool IsSelected);

/// <summary>
/// The one button behind a speaking route: whether it can be pressed, whether
/// it is on, and the label and glyph it shows.
/// </summary>
public sealed record TalkSpeakerButton(
    bool Enabled,
    bool Active,
    string Label,
    string Glyph);

namespace Taltedex.Core.Voice;

/// <summary>
/// Which half a route serves.
/// </summary>
public enum TalkRouteKind
{
    /// <summary>
    /// Listening half. Routes and choices both carry a kind, so one list can hold both halves and
    /// be split by it.
    /// </summary>
    Input,
    /// <summary>
    /// Speaking half. The speaker button stands behind a route of this kind.
    /// </summary>
    Output,
}

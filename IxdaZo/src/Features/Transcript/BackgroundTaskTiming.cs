namespace IxdaZo.Features.Transcript;

/// <summary>
/// What the background panel saw of one process on its last fetch: when it was observed, and when
/// its output was last seen to change (null until a change has been seen or the server says).
/// </summary>
internal sealed record BackgroundTaskTiming(DateTimeOffset ObservedAt, DateTimeOffset? OutputChangedAt);

using Taltedex.Core.Voice;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Event bridge the app host raises (suspend/resume, audio-device change);
/// the core only ever listens.
/// </summary>
public sealed class WindowsMemoSystemEvents : IMemoSystemEvents
{
    public event Action<MemoSystemEvent>? Raised;

    /// <summary>
    /// Raised synchronously on the caller's thread. With no subscribers, nothing happens.
    /// </summary>
    public void Raise(MemoSystemEvent ev) => Raised?.Invoke(ev);
}

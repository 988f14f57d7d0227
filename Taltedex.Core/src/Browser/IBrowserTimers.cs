namespace Taltedex.Core.Browser;

/// <summary>The platform's timers on the viewer's thread: one call, one timer, stopped by disposing it.</summary>
public interface IBrowserTimers
{
    /// <summary>Runs <paramref name="fire"/> after <paramref name="after"/>, once or on every interval.</summary>
    IDisposable Schedule(TimeSpan after, bool repeats, Action fire);
}

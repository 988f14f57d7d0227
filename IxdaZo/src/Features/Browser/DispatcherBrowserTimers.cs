using Taltedex.Core.Browser;
using Microsoft.UI.Dispatching;

namespace IxdaZo.Features.Browser;

/// <summary>
/// The WinUI <see cref="IBrowserTimers"/>. Each <see cref="Schedule"/> call creates
/// its own timer on the dispatcher queue — the queue stays alive, and each timer is
/// stopped when disposed (or after firing, for a one-shot), so timers never pile up.
/// </summary>
internal sealed class DispatcherBrowserTimers : IBrowserTimers, Taltedex.Core.Screen.IScreenViewerTimers
{
    private DispatcherQueue _queue;

    public DispatcherBrowserTimers(DispatcherQueue queue)
    {
        _queue = queue;
    }

    public IDisposable Schedule(TimeSpan after, bool repeats, Action fire)
    {
        DispatcherQueueTimer timer = _queue.CreateTimer();
        // Negative delays clamp to zero, so an already-due deadline fires as soon as the queue
        // runs the timer.
        timer.Interval = after < TimeSpan.Zero ? TimeSpan.Zero : after;
        timer.IsRepeating = repeats;
        timer.Tick += (t, _) =>
        {
            if (!repeats)
            {
                // A one-shot stops itself — nobody will ever get the chance to
                // dispose the token once it has fired.
                t.Stop();
            }
            // The one-shot stops before fire runs, so a callback that throws or schedules again
            // never leaves this timer ticking.
            fire();
        };
        timer.Start();
        return new Stop(timer.Stop);
    }

    private sealed class Stop : IDisposable
    {
        private Action _stop;
        private bool _done;

        public Stop(Action stop)
        {
            _stop = stop;
        }

        public void Dispose()
        {
            // A second Dispose is a no-op, and so is disposing a one-shot that has already stopped
            // itself.
            if (_done)
            {
                return;
            }
            _done = true;
            _stop();
        }
    }
}

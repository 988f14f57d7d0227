using System;

namespace Taltedex.Core.Notifications;

/// A tap on a banner that arrives before the app is ready to show a window waits here for Ready and is handed over
/// at once.
public sealed class NotificationOpener
{
    private readonly object _gate = new();
    private NotificationTarget _pending;
    private Action<NotificationTarget> _open;

    public void Tapped(NotificationTarget target)
    {
        Action<NotificationTarget> receiver;
        // The tap is parked under the same lock that Ready takes. Only the latest early tap is
        // kept; a second replaces the first.
        lock (_gate) { receiver = _open; if (receiver is null) _pending = target; }
        receiver?.Invoke(target);
    }

    public void Ready(Action<NotificationTarget> open)
    {
        NotificationTarget pending;
        lock (_gate)
        {
            _open = open;
            // Ready(null) keeps the waiting tap for a later Ready or TakePending.
            pending = open is not null ? _pending : null;
            if (pending is not null) _pending = null;
        }
        // Opened outside the lock, so the callback never runs while the gate is held.
        if (pending is not null) open!(pending);
    }

    /// Take whatever was tapped while no window could open, for the call site ready to act on it some other way.
    public NotificationTarget TakePending()
    {
        // Clearing here means a tap is handed over at most once, by this or by Ready.
        lock (_gate) { var taken = _pending; _pending = null; return taken; }
    }
}

using System;

namespace Taltedex.Core.Notifications;

/// An answer from a banner that arrives before anything is ready to receive it waits here and is handed over once.
public sealed class LocalAnswerQueue
{
    private readonly object _gate = new();
    private (string request, bool approve)? _pending;
    private Action<string, bool>? _answer;

    public void Answered(string request, bool approve)
    {
        Action<string, bool>? receiver;
        // The receiver is read and the answer parked under one lock, so a racing Ready sees it.
        // Only one answer waits; a later one replaces it.
        lock (_gate) { receiver = _answer; if (receiver is null) _pending = (request, approve); }
        receiver?.Invoke(request, approve);
    }

    public void Ready(Action<string, bool>? answer)
    {
        (string request, bool approve)? queued;
        lock (_gate)
        {
            _answer = answer;
            // Ready(null) detaches the receiver and leaves any waiting answer in place.
            queued = answer is null ? null : _pending;
            if (queued is not null) _pending = null;
        }
        // Called outside the lock, so the callback never runs while the gate is held.
        if (queued is (var request, var approve)) answer!(request, approve);
    }

    /// Take what a banner left behind, for the call site ready to act on it some other way.
    public (string request, bool approve)? TakePending()
    {
        lock (_gate) { var taken = _pending; _pending = null; return taken; }
    }
}

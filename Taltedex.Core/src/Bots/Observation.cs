using Taltedex.Core.Chat;
using Taltedex.Core.Groups;

namespace Taltedex.Core.Bots;

/// <summary>The undo pill's countdown: a remainder that counts down while running and is
/// frozen while any hold is on.</summary>
public sealed class UndoPillClock
{
    public const double Seconds = 4.0;
    /// <summary>The minimum window when accessibility text scaling is on.</summary>
    public const double AccessibilitySeconds = 8.0;
    public const double AccessibilityTextScaleFactor = 1.5;
    /// <summary>Whether the given text scale factor counts as accessibility scaling.</summary>
    public static bool AccessibilityTextScale(double textScaleFactor) => textScaleFactor >= AccessibilityTextScaleFactor;

    private DateTimeOffset? _runningSince;
    private readonly HashSet<UndoPillHold> _holds = [];

    /// <summary>
    /// Accessibility only lengthens the window: 4 becomes 8, while 10 stays 10.
    /// </summary>
    public UndoPillClock(double duration, bool accessibilitySize)
        => Remaining = accessibilitySize ? Math.Max(AccessibilitySeconds, duration) : duration;

    /// <summary>The remainder as of the last hold; frozen while any hold is on.</summary>
    public double Remaining { get; private set; }
    public IReadOnlySet<UndoPillHold> Holds => _holds;
    /// <summary>Whether the clock is counting now.</summary>
    public bool IsRunning => _runningSince != null;

    /// <summary>Starts counting from now unless a hold is on, and returns the seconds left.
    /// Null means held.</summary>
    public double? Resume(DateTimeOffset now)
    {
        if (_holds.Count > 0)
        {
            return null;
        }
        // ??= keeps the original start, so a repeated Resume does not restart the count.
        _runningSince ??= now;
        return Left(now);
    }

    /// <summary>Adds a hold: the clock stops and the remainder freezes.</summary>
    public void Hold(UndoPillHold hold, DateTimeOffset now)
    {
        if (_runningSince is { } since)
        {
            // Folds the elapsed time into Remaining, floored at 0. For example, 4.0 held after 1.5
            // s leaves 2.5.
            Remaining = Math.Max(0, Remaining - (now - since).TotalSeconds);
            _runningSince = null;
        }
        // A set, so adding the same hold twice counts once, and one Release clears it.
        _holds.Add(hold);
    }

    /// <summary>Removes a hold and resumes if no other hold is on. Null stays held.</summary>
    public double? Release(UndoPillHold hold, DateTimeOffset now)
    {
        // Removing a hold that is not present changes nothing, but the clock still resumes if no
        // holds remain.
        _holds.Remove(hold);
        return Resume(now);
    }

    /// <summary>
    /// Reading the remainder does not change the clock's state.
    /// </summary>
    public double Left(DateTimeOffset now) => _runningSince is { } since
        ? Math.Max(0, Remaining - (now - since).TotalSeconds)
        : Remaining;
}

/// <summary>One undo pill's deadline over the clock: holds cancel the scheduled timer, a
/// release re-arms it for the fresh remainder, and a timer that is no longer the armed one
/// is ignored when it fires.</summary>
public sealed class UndoPillLife(UndoPillClock clock, Func<DateTimeOffset> now, Func<TimeSpan, Action, IDisposable> schedule, Action expired)
{
    public UndoPillClock Clock { get; } = clock;
    public IDisposable? Timer { get; private set; }
    public bool Ended { get; private set; }

    public void Start()
    {
        if (Ended)
        {
            return;
        }
        // Drops any earlier timer so that only one is ever armed.
        Stop();
        if (Clock.Resume(now()) is { } left)
        {
            Arm(left);
        }
    }

    public void SetHold(UndoPillHold hold, bool on)
    {
        if (Ended)
        {
            return;
        }
        if (on)
        {
            if (Clock.Holds.Contains(hold))
            {
                return;
            }
            Clock.Hold(hold, now());
            Stop();
        }
        else
        {
            // Without this guard, releasing an unknown hold on a running clock would re-arm a
            // fresh timer.
            if (!Clock.Holds.Contains(hold))
            {
                return;
            }
            if (Clock.Release(hold, now()) is { } left)
            {
                Arm(left);
            }
        }
    }

    public void End()
    {
        Ended = true;
        Stop();
    }

    private void Arm(double seconds)
    {
        Stop();
        // Declared before assignment so the callback can compare itself with Timer.
        IDisposable? armed = null;
        // A zero remainder still schedules a short positive delay instead of zero.
        armed = schedule(TimeSpan.FromSeconds(Math.Max(0.01, seconds)), () =>
        {
            // A timer that was disposed or replaced but still fires is ignored.
            if (Ended || !ReferenceEquals(Timer, armed))
            {
                return;
            }
            // Ended is set first, so calls made during expired are no-ops.
            End();
            expired();
        });
        Timer = armed;
    }

    private void Stop()
    {
        Timer?.Dispose();
        Timer = null;
    }
}

/// <summary>One undo pill's single responder: the first press takes it and runs dismiss,
/// then undo; once taken or gone, further presses do nothing.</summary>
public sealed class UndoPillPress(Action dismiss, Action undo)
{
    private int _state; // 0 open, 1 taken, 2 gone

    public bool Taken => System.Threading.Volatile.Read(ref _state) == 1;

    public bool Open => System.Threading.Volatile.Read(ref _state) == 0;

    /// <summary>Takes the pill if it is still open. Returns whether this press took it.</summary>
    public bool Press()
    {
        // Only the move from state 0 succeeds, so exactly one Press or Gone wins across threads.
        // Dismiss runs before undo.
        if (System.Threading.Interlocked.CompareExchange(ref _state, 1, 0) != 0)
        {
            return false;
        }
        dismiss();
        undo();
        return true;
    }

    /// <summary>Closes a still-open pill without running its actions.</summary>
    public void Gone()
    {
        // Has no effect once the pill is taken, so Taken stays true.
        System.Threading.Interlocked.CompareExchange(ref _state, 2, 0);
    }
}

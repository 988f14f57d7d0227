/*
 * Samples memory on a timer, opens one prompt at a time through an injected asker, and calls an
 * injected stop when the footprint keeps climbing while that prompt goes unanswered. All mutable
 * state sits behind one lock. The footprint read, the timer disposal, the stop callback and the
 * prompt all happen outside the lock. A prompt's open time doubles as its identity, which Answered
 * checks. Once fired the guard stays fired: Tick returns early and Start does nothing.
 */
using System.Diagnostics;

namespace Taltedex.Core.Diagnostics;

/// <summary>
/// Watches the process footprint for runaway growth. Each sample that finds no pending prompt starts
/// one, records a baseline and asks the host. If the prompt stays pending while the footprint climbs
/// past <see cref="RunawayJudge.GrowthMb"/> over <see cref="RunawayJudge.Stuck"/>, the guard fires
/// once, stops sampling and invokes the stop callback.
///
/// The guard carries no platform assumptions. The footprint counter, the UI hop and the stop are all
/// injected, so it can be tested without a process or a dialog.
/// </summary>
public sealed class RunawayGuard : IDisposable
{
    private readonly Func<long?> _footprintMb;
    private readonly Action<TimeSpan, long, long> _stop;
    private readonly Action<Action>? _dispatchToUi;

    private Timer? _timer;
    private DateTimeOffset? _askedAt;
    private long _fromMb;
    /// <summary>
    /// The time of the previous sample, updated even after firing, is used to spot long gaps such
    /// as a suspended host.
    /// </summary>
    private DateTimeOffset? _lastTick;
    /// <summary>
    /// A latch set at most once under the lock, which keeps the stop callback to a single call.
    /// </summary>
    private bool _fired;
    private readonly object _lock = new();

    /// <param name="footprintMb">
    /// Supplies the footprint in MB. Null uses <see cref="SampleFootprintMb"/>.
    /// </param>
    /// <param name="stop">
    /// What the host does when the guard fires. It receives the time waited, the baseline and the
    /// current footprint in MB.
    /// </param>
    /// <param name="dispatchToUi">
    /// Hops onto the host's UI thread before asking. Null asks on the thread pool.
    /// </param>
    public RunawayGuard(
        Func<long?>? footprintMb = null,
        Action<TimeSpan, long, long>? stop = null,
        Action<Action>? dispatchToUi = null)
    {
        _footprintMb = footprintMb ?? SampleFootprintMb;
        _stop = stop ?? (static (_, _, _) => { });
        _dispatchToUi = dispatchToUi;
    }

    /// <summary>
    /// Whether the stop has gone through.
    /// </summary>
    public bool Fired
    {
        get { lock (_lock) return _fired; }
    }

    /// <summary>
    /// Process private memory in MB. Returns null where it cannot be read, and the judgement then
    /// withholds itself.
    /// </summary>
    public static long? SampleFootprintMb()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Integer division truncates, so 1,572,863,999 bytes gives 1,499 MB.
            return process.PrivateMemorySize64 / (1024L * 1024L);
        }
        catch
        {
            return null;
        }
    }

    public void Start()
    {
        lock (_lock)
        {
            // Start does nothing while a timer is running or after firing. After Stop it creates a
            // new timer.
            if (_timer is not null || _fired)
            {
                return;
            }

            _timer = new Timer(_ => Tick(), null, RunawayJudge.Interval, RunawayJudge.Interval);
        }
    }

    public void Stop()
    {
        Timer? timer;
        lock (_lock)
        {
            timer = _timer;
            _timer = null;
        }

        // The timer is disposed outside the lock. A callback already in flight may still run one
        // more Tick.
        timer?.Dispose();
    }

    /// <summary>
    /// Takes one sample. Tests drive this directly and pin the clock.
    ///
    /// <para>Only one prompt is open at a time. <see cref="_askedAt"/> holds it open until it is
    /// answered, or until a gap of at least <see cref="RunawayJudge.Late"/> between samples clears
    /// it.</para>
    /// </summary>
    public void Tick(DateTimeOffset? now = null, Action<Action>? ask = null)
    {
        var current = now ?? DateTimeOffset.UtcNow;
        // The footprint is read before the lock is taken, since reading it can query the process.
        var footprint = _footprintMb();

        (TimeSpan Waited, long FromMb, long NowMb)? stopAt = null;
        Timer? timerToStop = null;
        var offer = false;
        lock (_lock)
        {
            // Example: samples at 0 s and 6 s leave a 6 s gap. The pending prompt is dropped, and
            // this same tick opens a fresh one with a new baseline.
            var lateGap = _lastTick is { } previous && current - previous >= RunawayJudge.Late;
            _lastTick = current;
            if (_fired)
            {
                return;
            }

            if (lateGap)
            {
                _askedAt = null;
            }

            if (_askedAt is { } askedAt)
            {
                // Both readings must be positive, so an unreadable footprint or a zero baseline
                // never fires.
                if (footprint is { } pendingMb && pendingMb > 0
                    && _fromMb > 0 && RunawayJudge.Stops(current - askedAt, _fromMb, pendingMb))
                {
                    _fired = true;
                    // The timer is taken under the lock and disposed after it, so no further ticks
                    // are scheduled.
                    timerToStop = _timer;
                    _timer = null;
                    stopAt = (current - askedAt, _fromMb, pendingMb);
                }
            }
            else
            {
                // The baseline is recorded when the prompt opens; an unreadable footprint leaves it
                // at zero, which withholds the judgement for this prompt.
                _askedAt = current;
                _fromMb = footprint ?? 0;
                offer = true;
            }
        }

        timerToStop?.Dispose();

        if (stopAt is { } stop)
        {
            // The callback runs outside the lock, so it can call back into the guard.
            _stop(stop.Waited, stop.FromMb, stop.NowMb);
            return;
        }

        // A prompt is still pending and the rule did not hold, so this sample ends here.
        if (!offer)
        {
            return;
        }

        // This captures the current tick's time, which equals the _askedAt just set, so the answer
        // matches only this prompt.
        var answer = () => Answered(current);
        if (ask is not null)
        {
            ask(answer);
        }
        else if (_dispatchToUi is { } dispatch)
        {
            dispatch(answer);
        }
        else
        {
            // Headless: answer on the thread pool rather than on the sampling thread.
            ThreadPool.QueueUserWorkItem(static callback => ((Action)callback!)(), answer);
        }
    }

    /// <summary>
    /// The user has answered. This clears only the prompt opened at <paramref name="asked"/>, so a
    /// late answer cannot cancel a newer prompt.
    /// </summary>
    public void Answered(DateTimeOffset asked)
    {
        lock (_lock)
        {
            if (_askedAt == asked)
            {
                _askedAt = null;
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }
}

/*
 * Runs cache trim steps that owners register, and decides when to run them: once a background
 * delay has passed, or at once on a memory warning. Registrations, counters, the delay and the
 * scheduling state live in static fields guarded by one lock. A pressure warning runs the steps
 * synchronously on the caller's thread. Background trims and RunAsync calls go through one chained
 * task, so queued runs never overlap each other. Each ScheduleBackground or CancelBackground call
 * bumps a generation number, and a delayed trim runs only if the number is still the one it
 * captured.
 */
using System.Diagnostics;

namespace Taltedex.Core.Diagnostics;

/// <summary>
/// Decides when registered caches are dropped. This happens after the host has been backgrounded for
/// <see cref="BackgroundDelay"/>, or at once on an OS memory warning.
///
/// What counts as disposable, and how it is dropped, stays with each owner. An owner registers a trim
/// step through <see cref="Register"/>. This type only decides the timing and runs the steps.
/// </summary>
public static class MemoryTrim
{
    /// <summary>Time spent backgrounded before caches are dropped.</summary>
    public static TimeSpan BackgroundDelay
    {
        // Reads and writes share Gate. ScheduleBackground copies the delay when it schedules, so a
        // change affects only trims scheduled after it.
        get { lock (Gate) return _backgroundDelay; }
        set { lock (Gate) _backgroundDelay = value; }
    }

    /// <summary>Chats kept warm in the background.</summary>
    public const int BackgroundChats = 4;

    /// <summary>
    /// Works out to 4 × 1024 × 1024 = 4,194,304.
    /// </summary>
    public const int BackgroundBytes = BackgroundChats * 1024 * 1024;

    /// <summary>Number of trim runs completed.</summary>
    public static int Runs
    {
        get { lock (Gate) return _runs; }
    }

    /// <summary>Total the most recent run dropped.</summary>
    public static int LastDropped
    {
        get { lock (Gate) return _lastDropped; }
    }

    /// <summary>
    /// Registers a trim step. A step registered again under the same name replaces the earlier one.
    /// </summary>
    public static void Register(string name, Func<MemoryTrimReason, int> trim)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(trim);
        lock (Gate)
        {
            // Removing by name before adding keeps at most one step per name. The replacement goes
            // to the end of the list, so it runs last.
            Trims.RemoveAll(r => r.Name == name);
            Trims.Add(new(name, trim));
        }
    }

    /// <summary>
    /// Spacing for <see cref="PressureSignal"/>. Warnings that arrive within this window of the last
    /// handled one are ignored.
    /// </summary>
    public static readonly TimeSpan PressureWindow = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Handles an OS memory warning by running every registered trim at once. A burst of warnings is
    /// merged: a warning within <see cref="PressureWindow"/> of the last handled one returns false and
    /// does nothing.
    ///
    /// <para>Time comes from the monotonic clock unless the caller supplies <paramref name="now"/>.</para>
    /// </summary>
    public static bool PressureSignal(TimeSpan? now = null)
    {
        var at = now ?? Stopwatch.GetElapsedTime(ClockStart);
        lock (Gate)
        {
            // Example: if the last handled warning came at 10.0 s, one at 10.4 s is dropped and
            // one at 11.0 s runs. A supplied time earlier than the last handled one is never
            // merged.
            if (_lastPressure is { } last && at >= last && at - last < PressureWindow)
            {
                return false;
            }

            // The time is stamped under the lock before the run, so concurrent warnings in the
            // same window see it and return false.
            _lastPressure = at;
        }

        // Runs on the caller's thread, outside the queue that RunAsync keeps.
        RunNow(MemoryTrimReason.Pressure);
        return true;
    }

    static readonly long ClockStart = Stopwatch.GetTimestamp();

    // A scheduled background trim that fires later than its delay plus this grace is skipped.
    static readonly TimeSpan BackgroundLateGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Schedules a background trim after <see cref="BackgroundDelay"/>. A later call, or a call to
    /// <see cref="CancelBackground"/>, supersedes any trim scheduled before it. A trim that fires
    /// more than <see cref="BackgroundLateGrace"/> past its delay is skipped.
    /// </summary>
    public static void ScheduleBackground()
    {
        TimeSpan delay;
        long generation;
        lock (Gate)
        {
            // The captured number identifies this schedule, and any later increment makes the
            // pending task give up.
            generation = ++_backgroundGeneration;
            delay = _backgroundDelay;
        }

        var scheduledAt = Stopwatch.GetTimestamp();

        _ = Task.Run(async () =>
        {
            if (delay > TimeSpan.Zero)
            {
                try { await Task.Delay(delay).ConfigureAwait(false); }
                catch { return; }
            }

            // A host that was suspended may wake the timer long after it was due; the trim is then
            // skipped rather than landing at an arbitrary moment.
            if (Stopwatch.GetElapsedTime(scheduledAt) > delay + BackgroundLateGrace)
            {
                // Example: with a 20 s delay and the 2 s grace, a timer that wakes 23 s after
                // scheduling returns here without trimming.
                return;
            }

            lock (Gate)
            {
                // This is checked after the wait, so a CancelBackground or a newer schedule made
                // during the delay wins.
                if (_backgroundGeneration != generation)
                {
                    return;
                }
            }

            await RunAsync(MemoryTrimReason.Background).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Called on return to the foreground. It cancels any scheduled background trim, and the next
    /// backgrounding starts the clock again.
    /// </summary>
    public static void CancelBackground()
    {
        lock (Gate)
        {
            _backgroundGeneration++;
        }
    }

    /// <summary>
    /// Queues a run of every registered trim. Queued runs execute one at a time, in the order they
    /// were queued.
    /// </summary>
    public static Task RunAsync(MemoryTrimReason reason)
    {
        lock (Gate)
        {
            // With TaskContinuationOptions.None the continuation runs whether the previous run
            // completed or faulted. A failing step therefore does not stall later runs, though the
            // task returned for that run carries its exception.
            _queueTail = _queueTail.ContinueWith(
                _ => RunNow(reason),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
            return _queueTail;
        }
    }

    public static int RunNow(MemoryTrimReason reason)
    {
        Registered[] snapshot;
        // Copying under the lock lets the steps run without holding Gate, so a step can call
        // Register. Registrations made in the meantime apply from the next run.
        lock (Gate) { snapshot = Trims.ToArray(); }

        var dropped = 0;
        foreach (var t in snapshot)
        {
            // A step that throws ends the run here and leaves Runs and LastDropped unchanged.
            dropped += t.Trim(reason);
        }

        lock (Gate)
        {
            _runs++;
            _lastDropped = dropped;
        }

        return dropped;
    }

    /// <summary>
    /// Completes once every run queued before the call has finished.
    /// </summary>
    public static Task SettleAsync()
    {
        lock (Gate) { return _queueTail; }
    }

    /// <summary>
    /// For tests and host re-creation. It clears the registrations and counters and restores the
    /// default delay.
    /// </summary>
    public static void ResetForTests()
    {
        lock (Gate)
        {
            // Bumping the generation also cancels a background trim that is already waiting. The
            // queue tail is left as it is.
            _backgroundGeneration++;
            Trims.Clear();
            _runs = 0;
            _lastDropped = 0;
            _backgroundDelay = TimeSpan.FromSeconds(20);
            _lastPressure = null;
        }
    }

    private static readonly object Gate = new();
    private static readonly List<Registered> Trims = new();
    private static TimeSpan _backgroundDelay = TimeSpan.FromSeconds(20);
    private static Task _queueTail = Task.CompletedTask;
    private static int _runs;
    private static int _lastDropped;
    private static long _backgroundGeneration;
    private static TimeSpan? _lastPressure;

    private sealed record Registered(string Name, Func<MemoryTrimReason, int> Trim);
}

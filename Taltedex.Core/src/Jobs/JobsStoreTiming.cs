namespace Taltedex.Core.Jobs;

using System;

/// <summary>
/// The timings behind the store's scheduling, in one testable place.
/// </summary>
public sealed record JobsStoreTiming
{
    /// <summary>
    /// This is the shared default set. Because this is a record with init-only properties, tests
    /// and callers can derive variants with `Standard with { … }` without altering the default. The
    /// Due* values are plain seconds; every other value is a TimeSpan. A watched file waits longest
    /// (5 min), work running out of view waits less (90 s), and a file with no watch waits least
    /// (30 s).
    /// </summary>
    public static JobsStoreTiming Standard { get; } = new();

    /// <summary>Coalesces a batch of writes into one read pass.</summary>
    public TimeSpan ChangeGap { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>The longest a waiter stays asleep between passes while the
    /// store file is watched.</summary>
    public TimeSpan Backstop { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>The longest a waiter stays asleep between passes when no
    /// watch is available, so timed re-reads are the only way an edit is
    /// found.</summary>
    public TimeSpan BackstopWithoutEvents { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The longest a waiter stays asleep between passes while work
    /// is running out of view.</summary>
    public TimeSpan BackstopWorkOutOffScreen { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>The longest a single run may take before it is given up on.</summary>
    public TimeSpan RunTimeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>How often a run that still looks busy is checked again.</summary>
    public TimeSpan StillRunningRecheck { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long a run may still look busy before it is treated as
    /// failed.</summary>
    public TimeSpan StillRunningGiveUp { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>Seconds a due check may come ahead of a trigger's exact fire
    /// time.</summary>
    public double DueLead { get; init; } = 3.0;

    /// <summary>Seconds between due checks while a due batch's claim is
    /// blocked.</summary>
    public double DueRecheck { get; init; } = 10.0;

    /// <summary>Seconds before a due check comes back while a trigger's claim
    /// window is still open.</summary>
    public double DueWindow { get; init; } = 120.0;

    /// <summary>Seconds between due checks while no watch is standing.</summary>
    public double DueRecheckOffScreen { get; init; } = 40.0;
}

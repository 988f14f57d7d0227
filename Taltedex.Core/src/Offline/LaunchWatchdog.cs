/*
 * A schedulable clock exposing the current time, and the launch blockers.
 */
using System;

namespace Taltedex.Core.Offline;

public interface ILaunchClock
{
    IDisposable Schedule(TimeSpan after, Action run);
    DateTimeOffset Now { get; }
}

public enum LaunchBlocker
{
    Cover,
    Loading
}

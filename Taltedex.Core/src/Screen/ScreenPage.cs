/*
 * Stage actions, stuck verdicts, and a timer that schedules one-shot or repeating callbacks.
 */
using System;

namespace Taltedex.Core.Screen;

public enum ScreenStageAct { Click, RightClick, ScrollUp, ScrollDown, ZoomIn, ZoomOut, Fit }

public enum ScreenStuckVerdict { Stuck, NoPicture }

public interface IScreenViewerTimers
{
    IDisposable Schedule(TimeSpan after, bool repeats, Action fire);
}

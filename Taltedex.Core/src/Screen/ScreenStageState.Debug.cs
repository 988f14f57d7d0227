/*
 * Calls ScheduleMove and reports whether a frame-tick move link exists; only DropTouches clears
 * that link.
 */
namespace Taltedex.Core.Screen;

public sealed partial class ScreenStageState {
    public void DebugScheduleMove() { ScheduleMove(); }

    public bool DebugHasMoveLink => _moveLink is not null;
}

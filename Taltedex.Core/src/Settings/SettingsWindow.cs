/*
 * Settings window outcomes, the three handled key presses, and the actions those keys may map to.
 */
using Taltedex.Core.Shell;

namespace Taltedex.Core.Settings;

public enum SettingsWindowOutcome { InMainWindow, Opened, BroughtForward }

public enum SettingsWindowKeyPress { Escape, CtrlW, CtrlComma }

public enum SettingsWindowKeyAction { CloseWindow, LeaveToWhatIsOver, ClearSearch, GoBack, Nothing, BringForward }

using System.Globalization;
using Taltedex.Core.Artifacts;

namespace Taltedex.Core.Settings;

/// <summary>What opening the settings window should do.</summary>
public enum SettingsWindowOutcome { InMainWindow, BroughtForward, Opened }

/// <summary>A keystroke the settings window reacts to.</summary>
public enum SettingsWindowKeyPress { Escape, CtrlW }

/// <summary>What a key in the settings window does.</summary>
public enum SettingsWindowKeyAction
{
    /// <summary>Something above has focus: it handles this key itself.</summary>
    Nothing,
    /// <summary>
    /// Escape closes whatever is over the window before anything else.
    /// </summary>
    LeaveToWhatIsOver,
    /// <summary>
    /// Escape during a search empties the search before any navigation.
    /// </summary>
    ClearSearch,
    /// <summary>From a district back to the index.</summary>
    Back,
    /// <summary>All the way out.</summary>
    CloseWindow,
    BringForward,
}

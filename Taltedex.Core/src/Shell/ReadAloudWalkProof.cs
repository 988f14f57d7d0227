using Taltedex.Core.Shell;

namespace Taltedex.Core.Shell;

/// <summary>
/// What the desktop shell walk’s Read Aloud steps check off the window: the menu’s entries and that
/// stopping the reading leaves nothing reading and quiets the voice once.
/// </summary>
public static class ReadAloudWalkProof
{
    public const string ReadAloud = "Read Aloud";
    public const string StopReading = "Stop Reading";

    /// <summary>
    /// Stopping leaves nothing still reading and has quieted the voice exactly once.
    /// </summary>
    public static string? Stopped(string state, int stops)
    {
        // An exact, case-sensitive match on "idle".
        if (state != "idle")
        {
            return $"the reading is still {state} after {StopReading}";
        }

        // Both zero stops and repeated stops fail.
        return stops == 1 ? null : $"the voice was stopped {stops} times, not once";
    }
}

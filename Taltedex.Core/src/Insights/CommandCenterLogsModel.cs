namespace Taltedex.Core.Insights;

/// <summary>
/// Platform-free state for the Command Center Logs page.  The view binds a
/// <see cref="LogLevelFilter"/> and the log lines, and calls
/// <see cref="ReadAsync"/> when it appears and <see cref="SetLevel"/> when the
/// filter changes.  The newest read wins a race; a failed refresh over loaded
/// lines is remembered rather than replacing them.
/// </summary>
public sealed class CommandCenterLogsModel
{
    /// <summary>
    /// Bumped by every read; a read whose number no longer matches was overtaken by a newer one,
    /// and its answer or failure is dropped.
    /// </summary>
    readonly CommandCenterApi api;
    int _serial;

    public CommandCenterLogsModel(CommandCenterApi api)
    {
        this.api = api;
        Lines = new List<string>();
        // The constructor does not fetch, so the page starts in Loading until the view calls
        // ReadAsync.
        State = new Load.Loading();
    }

    /// <summary>The currently shown lines, in the reverse of the order they were read back in.</summary>
    public List<string> Lines { get; private set; }

    public Load State { get; private set; }

    /// <summary>True when a refresh failed after <see cref="Lines"/> had already been loaded.</summary>
    public bool RefreshFailed { get; private set; }

    /// <summary>True while a fetch is in flight (first load and every refresh).</summary>
    public bool Busy { get; private set; }

    /// <summary>
    /// The level <see cref="Lines"/> was actually read back at - not
    /// necessarily <see cref="Level"/>, which flips the moment the picker
    /// changes, before the new read even lands.  The messages are worded off
    /// it so they never claim a filter the shown lines don't come from.
    /// </summary>
    public LogLevelFilter ShownLevel { get; private set; }

    /// <summary>Raised whenever observable state changes.  The view model relays this.</summary>
    public event Action? Changed;

    /// <summary>
    /// The level filter the next read asks for.
    /// </summary>
    public LogLevelFilter Level { get; private set; }

    /// <summary>
    /// Records the picker's new selection and reads back right away.
    /// Reselecting the current level does nothing.
    /// </summary>
    public void SetLevel(LogLevelFilter level)
    {
        // Prevents a second read for an unchanged filter.
        if (level == Level) return;
        Level = level;
        Changed?.Invoke();
        // Fire-and-forget: ReadAsync catches fetch failures itself and reports through Changed.
        _ = ReadAsync();
    }

    /// <summary>
    /// Fetches (or re-fetches) the page's lines.  Re-entry is the caller's job
    /// to avoid - this does not schedule a second read if one is already in
    /// flight, it just lets the newer one win.
    /// </summary>
    public async Task ReadAsync()
    {
        int mine = ++_serial;
        // Captured before the await so ShownLevel records what was asked, even if Level moves
        // while the fetch is in flight.
        LogLevelFilter asked = Level;
        Busy = true;
        Changed?.Invoke();

        try
        {
            List<string> lines = await api.LogsAsync(asked, 200);
            // An overtaken read leaves Lines, State and RefreshFailed to the newer read.
            if (mine != _serial) return;

            // Reversed in place. If the fetch returns a, b, c, then Lines holds c, b, a, and Text
            // reverses back to "a\nb\nc".
            lines.Reverse();
            Lines = lines;
            ShownLevel = asked;
            State = new Load.Ready();
            RefreshFailed = false;
        }
        catch (Exception ex)
        {
            if (mine != _serial) return;

            // Once the page is showing loaded content, a failed refresh is
            // remembered, not surfaced over the content - the old lines keep
            // their exact ShownLevel.  Only the very first load, with nothing
            // to fall back on, gets the full-page Failed state.
            if (State is Load.Ready)
            {
                RefreshFailed = true;
            }
            else
            {
                State = new Load.Failed(InsightsWire.Reason(ex));
            }
        }
        finally
        {
            // Only the newest read clears Busy, so an overtaken read finishing first cannot hide a
            // fetch still in flight.
            if (mine == _serial)
            {
                Busy = false;
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// The error view's Retry entry point.  Goes back to Loading unless lines
    /// are already shown, then reads again.
    /// </summary>
    public void Retry()
    {
        // Ready pages keep their lines and RefreshFailed during the retry. Both change only when
        // the read finishes.
        if (State is not Load.Ready)
        {
            State = new Load.Loading();
            Changed?.Invoke();
        }

        _ = ReadAsync();
    }

    /// <summary>
    /// The refresh-failure message, worded off what's actually on screen
    /// (<see cref="ShownLevel"/>) and what the view was asked for
    /// (<see cref="Level"/>).
    /// </summary>
    public string RefreshFailedText => LogLines.RefreshFailedText(ShownLevel, Level);

    /// <summary>The picker's empty state - see <see cref="LogLines.EmptyText"/>.</summary>
    public string EmptyText => LogLines.EmptyText(ShownLevel);

    /// <summary>
    /// Every shown line, in the reverse of <see cref="Lines"/>, joined with
    /// newlines into one string for the screen's one selectable text block.
    /// </summary>
    public string Text => string.Join("\n", Lines.Reverse<string>());

    public abstract record Load
    {
        public sealed record Loading : Load;
        public sealed record Ready : Load;
        public sealed record Failed(string Reason) : Load;
    }
}

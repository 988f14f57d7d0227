namespace Taltedex.Core.Insights;

/// <summary>
/// Platform-free state for the Command Center Usage page.  The view binds a
/// <see cref="Days"/> selector and the usage values; it calls
/// <see cref="Appear"/> when the page shows and <see cref="SetDays"/> when the
/// selector changes.
/// </summary>
public sealed class UsagePageModel
{
    readonly CommandCenterApi api;
    int _serial;
    /// <summary>
    /// Set on first appearance so later appearances do not re-read a loaded page.
    /// </summary>
    bool _appeared;

    public UsagePageModel(CommandCenterApi api)
    {
        this.api = api;
        Days = 30;
        // Matches Days so texts worded before the first read name the same window.
        ShownDays = 30;
        State = new Load.Loading();
    }

    /// <summary>The window in days the selector asks for (30 by default).</summary>
    public int Days { get; private set; }

    /// <summary>
    /// The window <see cref="Usage"/> was actually read back at (30 until the
    /// first read) - not necessarily <see cref="Days"/>, which flips the moment
    /// the selector changes, before the new read even lands.  Messages are
    /// worded off it so they never claim a window the shown numbers don't
    /// actually cover.
    /// </summary>
    public int ShownDays { get; private set; }

    public UsageReport? Usage { get; private set; }

    public Load State { get; private set; }

    public bool Busy { get; private set; }

    /// <summary>
    /// A read failed after <see cref="Usage"/> was already loaded - the page
    /// keeps its exact-<see cref="ShownDays"/> numbers instead of blanking to a
    /// full-screen Failed state.  Cleared by the next good read.
    /// </summary>
    public bool RefreshFailed { get; private set; }

    /// <summary>Raised whenever observable state changes.  The view model relays this.</summary>
    public event Action? Changed;

    /// <summary>
    /// The page's appearing entry point.  Only the first appearance reads;
    /// later appearances do nothing, except on a failed page, where they
    /// retry.
    /// </summary>
    public void Appear()
    {
        // Checked before the plain _appeared return; otherwise a failed page could never retry by
        // being shown again.
        if (_appeared && State is Load.Failed)
        {
            // A failed page tries again when it is shown again.
            Retry();
            return;
        }
        if (_appeared) return;

        _appeared = true;
        _ = ReadAsync();
    }

    /// <summary>
    /// Records the selector's new window and reads right away.  Reselecting
    /// the current <see cref="Days"/> value does nothing.
    /// </summary>
    public void SetDays(int days)
    {
        if (days == Days) return;
        Days = days;
        Changed?.Invoke();
        _ = ReadAsync();
    }

    /// <summary>
    /// Fetches (or re-fetches) <see cref="Usage"/> for
    /// <see cref="Days"/>.  A newer read makes the answers of older ones be
    /// ignored.
    /// </summary>
    public async Task ReadAsync()
    {
        int serial = ++_serial;
        // Captured before the await; ShownDays must name the window actually fetched, not one
        // picked mid-flight.
        int asked = Days;
        Busy = true;
        Changed?.Invoke();

        try
        {
            UsageReport report = await api.UsageAsync(asked);

            // An overtaken read returns without touching Usage, ShownDays or State.
            if (serial != _serial) return;

            Usage = report;
            ShownDays = asked;
            State = new Load.Ready();
            RefreshFailed = false;
        }
        catch (Exception ex)
        {
            if (serial != _serial) return;

            // A failure over already-loaded content is only remembered; the
            // request-specific message lives in RefreshFailedText.
            if (Usage != null)
            {
                // Failed is set only while Usage is null, so loaded numbers are never hidden by
                // the Failed page.
                RefreshFailed = true;
            }
            else
            {
                State = new Load.Failed(InsightsWire.Reason(ex));
            }
        }
        finally
        {
            // Busy belongs to the newest read; overtaken reads must not clear it or raise Changed.
            if (serial == _serial)
            {
                Busy = false;
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// The refresh-failure message, worded off what's actually on screen
    /// (<see cref="ShownDays"/>) and what the view was asked for
    /// (<see cref="Days"/>).
    /// </summary>
    public string RefreshFailedText => UsageFormat.RefreshFailedText(ShownDays, Days);

    /// <summary>
    /// The error view's Retry entry point.  Only triggers a read: it never
    /// moves <see cref="Days"/>.
    /// </summary>
    public void Retry()
    {
        // Back to Loading only when nothing is already on screen.
        if (Usage == null)
        {
            // Failed pages always get here, since Failed is set only while Usage is null; the view
            // leaves Failed for Loading before the read starts.
            State = new Load.Loading();
            Changed?.Invoke();
        }

        _ = ReadAsync();
    }

    public abstract record Load
    {
        public sealed record Loading : Load;
        public sealed record Ready : Load;
        public sealed record Failed(string Reason) : Load;
    }
}

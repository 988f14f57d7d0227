using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>
/// Tracking a detached admin action (gateway restart / update) from the
/// settings page: one wait at a time, a concrete state to show at every
/// moment, and a Stalled state before the page spins forever.
///
/// Renderer-free, so every settings shell asks the very same questions
/// about a restart in flight.
/// </summary>
public sealed class GatewayActionRun
{
    private readonly Func<string, CancellationToken, Task<GatewayActionStatus>> _status;
    private CancellationTokenSource? _cts;

    /// <param name="status">Reads the status of one detached action by name.</param>
    public GatewayActionRun(Func<string, CancellationToken, Task<GatewayActionStatus>> status)
    {
        _status = status;
        Current = new Phase.Idle();
        Interval = TimeSpan.FromSeconds(2);
        Patience = TimeSpan.FromSeconds(90);
    }

    /// <summary>Where the run stands right now.</summary>
    public Phase Current { get; private set; }

    /// <summary>True while a run is waiting on or reporting a result.</summary>
    public bool IsBusy => Current is Phase.Running or Phase.Stalled;

    /// <summary>
    /// How often the tracker asks. Grows by 2.5× once the run is Stalled:
    /// on a server that keeps answering with nothing, the honest answer is
    /// to stop asking so often.
    /// </summary>
    public TimeSpan Interval { get; set; }

    /// <summary>
    /// How long the tracker waits without news of an exit before it says
    /// Stalled. Not a kill timer: the restart itself goes on.
    /// </summary>
    public TimeSpan Patience { get; set; }

    public event Action? Changed;
    public event Action<bool>? Finished;

    /// <param name="api"><see cref="GatewayActionsApi.StatusAsync"/> passed straight through.</param>
    public GatewayActionRun(GatewayActionsApi api)
        : this((name, ct) => api.StatusAsync(name, 200, ct)) { }

    private void Set(Phase p)
    {
        Current = p;
        // Changed fires on every Set, even when the new phase equals the old one, such as Idle
        // after Idle.
        Changed?.Invoke();
    }

    /// <summary>
    /// Launches an action and tracks it. Repeat calls while <see cref="IsBusy"/>
    /// are ignored: one in flight at a time.
    /// </summary>
    public Task Start(Func<CancellationToken, Task<string>> begin)
    {
        if (IsBusy)
            return Task.CompletedTask;
        Set(new Phase.Running());
        // Each run gets its own token source, so Reset cancels only the latest run. A previous run
        // has already returned by the time Start passes the IsBusy check.
        var cts = _cts = new CancellationTokenSource();
        return Run(begin, cts.Token);
    }

    private async Task Run(Func<CancellationToken, Task<string>> begin, CancellationToken ct)
    {
        string name;
        try
        {
            name = await begin(ct);
        }
        catch (Exception ex)
        {
            // A cancelled launch came from Reset, which has already set Idle. Returning quietly
            // keeps Failed from overwriting that, and no Finished event fires.
            if (ct.IsCancellationRequested)
                return;
            Set(new Phase.Failed(PagesRest.Reason(ex)));
            Finished?.Invoke(false);
            return;
        }

        // Patience counts from when begin returned a name, not from Start. A slow launch does not
        // eat into the 90 s.
        var started = DateTimeOffset.UtcNow;
        var sawRunning = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The wait comes before each poll, so the first status read is one Interval after
                // launch. Once Stalled, the default 2 s becomes 5 s.
                await Task.Delay(Current is Phase.Stalled ? Interval * 2.5 : Interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            GatewayActionStatus? status;
            try
            {
                status = await _status(name, ct);
                if (ct.IsCancellationRequested)
                    break;
            }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested)
                    break;
                // 404 here is not a network failure. It means the session holds
                // no record of the action we launched, so the page can no longer
                // follow it.
                if (PagesRest.Status(ex) == 404)
                {
                    // Untracked ends the loop without raising Finished. Listeners see it only
                    // through Changed.
                    Set(new Phase.Untracked());
                    break;
                }
                // A flaky tail poll must not end a long restart;
                // the next round asks again.
                status = null;
            }

            if (status is not null)
            {
                // sawRunning stays true for the rest of the run once any poll reports the action
                // running.
                if (status.Running)
                    sawRunning = true;

                // Settled once the action no longer runs and either reports an
                // exit code or was seen running before.
                if (!status.Running && (status.ExitCode.HasValue || sawRunning))
                {
                    // A stopped action with no exit code, but seen running earlier, counts as a
                    // success because the missing code reads as 0.
                    var ok = status.ExitCode.GetValueOrDefault() == 0;
                    Set(new Phase.Finished(ok, status.LastLine));
                    Finished?.Invoke(ok);
                    return;
                }
            }

            // Only Running moves to Stalled, so Changed fires once for the stall rather than on
            // every later round.
            if (Current is Phase.Running && DateTimeOffset.UtcNow - started > Patience)
                Set(new Phase.Stalled());
        }
    }

    /// <summary>Back to Idle: the page builds its own words around the phase.</summary>
    public void Reset()
    {
        // The loop sees the cancelled token and exits without touching Current. Idle set here
        // stays the last phase.
        _cts?.Cancel();
        _cts = null;
        Set(new Phase.Idle());
    }

    public abstract record Phase
    {
        public sealed record Idle : Phase;

        public sealed record Running : Phase;

        /// <summary>
        /// Still no exit after <see cref="GatewayActionRun.Patience"/>.
        /// The tracker keeps asking, more slowly; never a kill timer on the action.
        /// </summary>
        public sealed record Stalled : Phase;

        public sealed record Finished(bool Ok, string? LastLine) : Phase;

        /// <summary>
        /// The restart was launched but the session no longer knows its
        /// tracking record. The page must say the problem is on its side,
        /// never guess that the restart itself failed.
        /// </summary>
        public sealed record Untracked : Phase;

        public sealed record Failed(string Reason) : Phase;
    }
}

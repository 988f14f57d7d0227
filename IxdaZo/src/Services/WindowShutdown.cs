using IxdaZo.Shell;
using Taltedex.Core.Shell;

namespace IxdaZo.Services;

/// <summary>
/// Decides how the one main window shuts down. Keeping the decision in a WinUI-free type
/// makes the race testable.
///
/// The event contract has two paths into shutdown: X gets cancelled until cleanup
/// finishes and then closes; a close that did not go through that path (File > Exit)
/// reaches OnClosed first, so OnClosed claims shutdown when X did not, exactly once,
/// and then remembers the placement.
/// </summary>
internal sealed class WindowShutdown
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Continuations run asynchronously so that awaiting the walk path does not resume inline
    /// inside StopOwnersAsync. This completes or faults once owner cleanup ends.
    /// </summary>
    private readonly TaskCompletionSource _ownersStopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _closed;
    private Task? _fixtureRestored;

    /// <summary>A window-owned walk ended before its fixture changes were finished.</summary>
    internal sealed class WalkEnded : OperationCanceledException;

    internal bool IsClosing { get; private set; }

    /// <summary>Fires the moment shutdown has been claimed.</summary>
    internal CancellationToken StopToken => _stop.Token;

    /// <summary>Guards a post-await continuation against finishing on a closing window.</summary>
    /// <remarks>
    /// It throws on a closing window, after disposing <paramref name="unadopted"/> so a
    /// resource that no store has adopted yet is not left behind.
    /// </remarks>
    internal void RequireOpen(IDisposable? unadopted = null)
    {
        if (!IsClosing)
        {
            return;
        }
        unadopted?.Dispose();
        throw new WalkEnded();
    }

    /// <summary>
    /// A temporary fixture change is observable only by this walk until the supplied
    /// operation returns. Window shutdown waits for the restore instead of releasing
    /// the runner while a second owner could observe removed or replaced data.
    /// </summary>
    /// <remarks>Rollback intentionally runs after close is claimed: it is part of the
    /// temporary change, and shutdown must not report success until that restore has
    /// finished or failed.</remarks>
    internal async Task WithFixtureChangeAsync(
        Func<Task> change,
        Func<Task> visit,
        Func<Task> restore)
    {
        RequireOpen();
        // Only one fixture change may be active at a time. A nested or overlapping call throws
        // before it changes anything.
        if (_fixtureRestored is not null)
        {
            throw new InvalidOperationException("a fixture change is still active");
        }

        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Published before change runs, so a shutdown claimed during change or visit waits for
        // this restore. It suspends at once on release.
        _fixtureRestored = RestoreAfterWalkAsync();
        // Claiming shutdown releases the restore without waiting for visit to return. Restore
        // still waits until change has returned.
        using var stopGate = StopToken.Register(() => release.TrySetResult());
        try
        {
            try
            {
                await change();
            }
            finally
            {
                // Set in finally so a change that threw partway is still restored.
                changed.TrySetResult();
            }
            // Close may have been claimed while change ran. WalkEnded skips visit, but the finally
            // still restores.
            RequireOpen();
            await visit();
        }
        finally
        {
            release.TrySetResult();
            try
            {
                await _fixtureRestored;
            }
            finally
            {
                // Cleared even when restore throws, so a later fixture change is not blocked. The
                // restore failure still propagates to the caller.
                _fixtureRestored = null;
            }
        }

        async Task RestoreAfterWalkAsync()
        {
            await release.Task;
            await changed.Task;
            await restore();
        }
    }

    private void Claim()
    {
        // Set before Cancel so that RequireOpen inside a cancellation callback already sees the
        // window as closing.
        IsClosing = true;
        AppShutdown.StopNewWork();
        try
        {
            _stop.Cancel();
        }
        catch (AggregateException ex)
        {
            // Continue closing even if one registered callback threw.
            AppLog.Note("shutdown", "cancel window work: " + ShutdownPlan.Threw(ex));
        }
    }

    private async Task StopOwnersAsync(string why)
    {
        try
        {
            // Data must be restored before app-wide owners are released. A rollback failure is
            // only logged, so shutdown still proceeds.
            if (_fixtureRestored is { } restored)
            {
                try
                {
                    await restored;
                }
                catch (Exception ex)
                {
                    AppLog.Note("shutdown", "fixture rollback: " + ShutdownPlan.Threw(ex));
                }
            }
            await AppShutdown.RunAsync(why);
            _ownersStopped.TrySetResult();
        }
        catch (Exception ex)
        {
            // Faults the task the walk path awaits when a window close owns shutdown, so the walk
            // sees the failure too.
            _ownersStopped.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Window close path. Cancels the close first so async owners finish before the
    /// host Close().
    /// </summary>
    /// <remarks>
    /// When app shutdown has already started elsewhere, this path only cancels the close
    /// and leaves the rest to that shutdown.
    /// </remarks>
    internal async Task OnClosingAsync(Action cancel, Action close)
    {
        if (AppShutdown.Finished)
        {
            // The app is already quitting; let the close go ahead.
            return;
        }

        // Cancelled before any await, otherwise the host would close while owners still run.
        cancel();
        if (IsClosing || AppShutdown.Started)
        {
            // Shutdown has already been claimed; do not enter it a second time.
            return;
        }
        Claim();
        try
        {
            await StopOwnersAsync("window closing");
        }
        finally
        {
            // OnClosed may have run during cleanup, for example File > Exit; the window is then
            // already closed.
            if (!_closed)
            {
                close();
            }
        }
    }

    internal void OnClosed(Action remember)
    {
        _closed = true;
        // Read before Claim sets IsClosing.
        bool ownsExit = !IsClosing;
        if (ownsExit)
        {
            // File > Exit closes without going through OnClosingAsync; this path owns
            // cleanup only when the X path did not already start it.
            Claim();
        }
        AppLog.Note("app", "window closed");
        try
        {
            remember();
        }
        catch (Exception ex)
        {
            AppLog.Note("unhandled", $"window closed: {ShutdownPlan.Threw(ex)}");
            throw;
        }
        finally
        {
            if (ownsExit)
            {
                // OnClosed cannot delay an already-committed close, so owner cleanup
                // runs without being awaited.
                _ = StopOwnersAsync("window closed");
            }
        }
    }

    internal Task FinishWalkAsync(
        Func<Task> writeLog,
        Action exit)
    {
        // The walk exits the app only when it, not a window close, claimed shutdown.
        bool ownsExit = !IsClosing;
        if (ownsExit)
        {
            Claim();
        }
        return ShutdownPlan.FinishWalkAsync(
            writeLog,
            () => ownsExit ? StopOwnersAsync("walk done") : _ownersStopped.Task,
            () =>
            {
                // No exit when a window close owns shutdown or the window is already gone.
                if (!ownsExit || _closed)
                {
                    return;
                }
                AppLog.Note("app", "exiting after the walk");
                exit();
                AppLog.Note("app", "exit returned");
            });
    }
}

using Taltedex.Core;

namespace Taltedex.Core.Voice;

/// <summary>
/// Ties the memo session to the platform recorder: begin/end go to the recorder, and the recorder's
/// asynchronous callbacks come back as <see cref="MemoInput"/> values. The lifecycle logic lives in
/// <see cref="MemoRecorder"/> and is not reproduced here.
/// </summary>
public sealed class MemoCaptureLink : IMemoRecorder
{
    private readonly IMemoCapturing _capture;
    private readonly Func<double> _nowMs;
    private int _generation;

    public MemoCaptureLink(IMemoCapturing capture, Func<double> nowMs)
    {
        _capture = capture;
        _nowMs = nowMs;
        // Assigning replaces any earlier handler, so only this link receives the capture's events.
        capture.OnEvent = Captured;
    }

    private MemoSession? _session;

    /// <summary>The session belongs to the resource that owns this link; build the capture first.</summary>
    public void Attach(MemoSession session) => _session = session;

    private MemoSession Session => _session
        ?? throw new InvalidOperationException("Attach the MemoSession first.");

    /// <summary>Token of the take begun by this session, until it stops.</summary>
    public string? TakeId { get; private set; }

    /// <summary>The recorder's limit for this take, in seconds.</summary>
    public double Limit { get; private set; }

    /// <summary>A saved take: the action that made it, and its file.</summary>
    public event Action<MemoEndAction, MemoFile>? Saved;

    /// <summary>A save failed; reported for saving actions, not for a cancel.</summary>
    public event Action<MemoEndAction, string>? SaveFailed;

    /// <summary>A recorder-driven stop other than the limit, for the owner's terminal scheduling.</summary>
    public event Action<MemoCaptureEvent.Stopped>? Stopped;

    /// <summary>A live level, for the meter behind the record glyph.</summary>
    public event Action<double, double>? LevelChanged;

    /// <inheritdoc />
    public void Begin()
    {
        // A later Begin or a Reset bumps the generation, which marks this start as stale.
        int mine = ++_generation;
        _ = BeginStart(mine);
    }

    private async Task BeginStart(int mine)
    {
        // Lets Begin return to its caller before the capture is touched.
        await Task.Yield();
        try
        {
            var start = await _capture.BeginAsync();
            if (mine != _generation)
            {
                // A reset arrived while the microphone was deciding. Close that unadopted take.
                try { await _capture.EndAsync(start.Id, MemoEndAction.Cancel); } catch { }
                return;
            }
            TakeId = start.Id;
            Limit = start.Limit;
            Session.Input(new MemoInput.Started(_nowMs()));
            // If the session stays idle after the start, free the take so a later begin is possible.
            if (Session.State.Phase == MemoPhase.Idle && TakeId is { } refused)
            {
                TakeId = null;
                try { await _capture.EndAsync(refused, MemoEndAction.Cancel); } catch { }
            }
        }
        catch (Exception thrown)
        {
            // A reset arrived while the microphone was deciding: the reset owns the state now.
            if (mine != _generation) return;
            // An exception that is not a begin error is reported as StartFailed, with the
            // microphone reason worded by StartReason.
            var beginError = (thrown as MemoBeginException)?.Error ?? new MemoBeginError.StartFailed(MemoRecorder.StartReason(thrown));
            Session.Input(beginError.Input);
        }
    }

    /// <inheritdoc />
    public void End(MemoEndAction action)
    {
        string? id = TakeId;
        // With no take, the session still gets Ended(Cancel), so it leaves its phase.
        if (id is null) { Session.Input(new MemoInput.Ended(MemoEndAction.Cancel)); return; }
        // Cleared before ending, so a second End or a Reset cannot end the same take again.
        TakeId = null;
        var ending = _capture.EndAsync(id, action);
        _ = Ending(ending, action);
    }

    private async Task Ending(Task<MemoFile?> ending, MemoEndAction action)
    {
        try
        {
            var file = await ending;
            if (file is null)  // A cancelled take: nothing was saved.
            {
                Session.Input(new MemoInput.Ended(action));
                return;
            }
            if (action == MemoEndAction.Review)
            {
                // Review consumes the draft file, so report it before the session can remove it.
                Saved?.Invoke(action, file);
                Session.Input(new MemoInput.Ended(MemoEndAction.Review, file.Seconds));
                return;
            }
            // Reset the phase before reporting, so the owner sees Idle when it acts on the result.
            Session.Input(new MemoInput.Ended(action));
            Saved?.Invoke(action, file);
        }
        catch (Exception thrown)
        {
            // A failed end returns the session as a cancel. Only saving actions also raise
            // SaveFailed.
            Session.Input(new MemoInput.Ended(MemoEndAction.Cancel));
            if (action != MemoEndAction.Cancel) SaveFailed?.Invoke(action, MemoRecorder.Reason(thrown));
        }
    }

    /// <inheritdoc />
    public void Reset()
    {
        _generation++;            // invalidate any Begin awaiting now
        string? id = TakeId;
        if (id is null) return;   // Nothing we recorded; the session already went Idle.
        TakeId = null;
        _ = Abandon(id);
    }

    private async Task Abandon(string id)
    {
        try { await _capture.EndAsync(id, MemoEndAction.Cancel); } catch { }
    }

    private void Captured(MemoCaptureEvent e)
    {
        switch (e)
        {
            case MemoCaptureEvent.Level level:
                // Levels are dropped when no take is adopted or during Review.
                if (TakeId is null || Session.State.Phase == MemoPhase.Review) return;
                LevelChanged?.Invoke(level.Value, level.Seconds);
                // Ticks the session only when the whole second changes: 2.4 to 2.9 sends nothing,
                // 2.9 to 3.0 sends a tick.
                if (Math.Floor(level.Seconds) != Math.Floor(Session.State.Seconds))
                    Session.Input(new MemoInput.Tick(level.Seconds));
                break;
            case MemoCaptureEvent.Stopped stop:
                if (stop.Id != TakeId) break;  // an unadopted in-flight take
                // A mid-flight limit is ended by the owner, so keep the take until it answers.
                if (stop.Reason != MemoStopReason.Limit) TakeId = null;
                Session.RecorderStopped(stop.Reason, stop.Seconds);
                // A limit stop is not raised here, because the owner ends that take itself.
                if (stop.Reason != MemoStopReason.Limit) Stopped?.Invoke(stop);
                break;
        }
    }
}

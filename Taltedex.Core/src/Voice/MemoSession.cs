/*
 * Keeps the current gesture state and passes each input through MemoGesture.Reduce. It raises
 * Changed when the state moves, then runs the returned effects. Begin and End go to the recorder.
 * ConfirmDelete and every other effect go to the effect callback, and ConfirmDelete also asks the
 * host, whose answer comes back as a new input. The open flag records whether the recorder has
 * been begun and not yet ended.
 */
using System;

namespace Taltedex.Core.Voice;

// Drives the memo machine and resolves effects against the native recorder.
// Native completion events re-enter only through these Input calls.
public sealed class MemoSession
{
    private IMemoRecorder recorder;
    private Func<bool> sendOnRelease;
    private Action<MemoEffect> effect;
    private Action<double, bool, Action<bool>>? confirmDelete;
    /// <summary>
    /// Set to true by a Begin effect and to false by an End effect.
    /// </summary>
    private bool open;

    public MemoSession(
        IMemoRecorder recorder,
        Func<bool> sendOnRelease,
        Action<MemoEffect> effect,
        Action<double, bool, Action<bool>>? confirmDelete = null)
    {
        this.recorder = recorder;
        this.sendOnRelease = sendOnRelease;
        this.effect = effect;
        this.confirmDelete = confirmDelete;
        State = MemoGestureState.Idle;
    }

    public MemoGestureState State { get; private set; }

    public event Action<MemoGestureState>? Changed;

    public void Input(MemoInput input)
    {
        var before = State;
        // sendOnRelease is polled on every input, so a change to the setting applies to the next
        // gesture step.
        var (next, effects) = MemoGesture.Reduce(State, input, sendOnRelease());
        State = next;
        // State is assigned and Changed raised before any effect runs. A re-entrant Input from an
        // effect therefore reduces from the new state.
        if (next != before) Changed?.Invoke(next);
        foreach (var item in effects) Run(item);

        // If a Started input leaves the machine idle while the recorder is still open, the
        // recorder is ended with Cancel.
        if (input is MemoInput.Started && State.Phase == MemoPhase.Idle && open)
            Run(new MemoEffect.End(MemoEndAction.Cancel));
    }

    public MemoFinish RecorderStopped(MemoStopReason reason, double seconds)
    {
        var result = MemoPolicy.Finish(reason, seconds);
        // A default MemoFinish from the policy turns the stop into a Limit input carrying the
        // seconds. Any other result becomes NativeStopped.
        Input(result != default(MemoFinish)
            ? new MemoInput.NativeStopped()
            : new MemoInput.Limit(seconds));
        return result;
    }

    private void Run(MemoEffect e)
    {
        switch (e)
        {
            case MemoEffect.Begin:
                open = true;
                recorder.Begin();
                break;
            case MemoEffect.End end:
                open = false;
                recorder.End(end.Action);
                break;
            case MemoEffect.ConfirmDelete del:
                effect(e);
                // With no confirmDelete handler, the memo is kept at once, and Input is re-entered
                // synchronously.
                if (confirmDelete is null) Input(new MemoInput.DeleteKept());
                else confirmDelete(del.Seconds, del.Recording, yes =>
                    Input(yes ? (MemoInput)new MemoInput.DeleteConfirmed() : new MemoInput.DeleteKept()));
                break;
            default:
                effect(e);
                break;
        }
    }
}

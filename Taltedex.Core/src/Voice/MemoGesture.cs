/*
 * Turns each press-and-hold input into a new gesture state plus a list of effects for the host to
 * carry out, without acting itself. A press moves Idle to Pressing and asks to begin recording.
 * When the Started input arrives, the choice between Holding, Locked and Ending depends on what
 * the finger did meanwhile. Every End sets the Ending phase, and only the later Ended input
 * returns to Idle or enters Review. The local helpers read the state passed to Reduce, so each
 * call works on its own copy.
 */
namespace Taltedex.Core.Voice;

/// <summary>The press-and-hold voice memo gesture as a reducer, with its constants.</summary>
public static class MemoGesture
{
    /// <summary>
    /// A release while Holding less than this long after StartedAt (or DownAt if no start time
    /// came) locks the recording instead of ending it; a release at 600 ms locks, one at 1200 ms
    /// sends or drafts.
    /// </summary>
    public const double HoldSendMs = 1000;
    /// <summary>
    /// Minimum offset distance that counts as movement; DX 9 and DY -9 give about 12.7, so that
    /// press is not a tap and TapLocked stays false.
    /// </summary>
    public const double TapSlop = 12;
    /// <summary>
    /// Dragging up to DY -72 or beyond locks, and -40 or beyond only sets LockNear; negative values
    /// mean upward.
    /// </summary>
    public const double LockDY = -72, LockNearDY = -40;
    /// <summary>
    /// Deleting a recording of 10 seconds or more emits ConfirmDelete and waits, while 9.5 seconds
    /// is discarded at once.
    /// </summary>
    public const double DeleteConfirmSeconds = 10;

    /// <summary>Sliding this far left, 35% of the control width capped at 120.</summary>
    public static double CancelLine(double width) => -Math.Min(120, Math.Max(1, width) * 0.35);
    /// <summary>
    /// Euclidean length of the last stored offset, compared against TapSlop.
    /// </summary>
    private static bool Moved(MemoGestureState s) => Math.Sqrt(s.DX * s.DX + s.DY * s.DY) >= TapSlop;

    /// <summary>
    /// Inputs that match no arm return the state unchanged with no effects. sendOnRelease picks
    /// Send over Draft when a long hold is released or hits the limit while Holding.
    /// </summary>
    public static (MemoGestureState state, IReadOnlyList<MemoEffect> effects) Reduce(
        MemoGestureState state, MemoInput input, bool sendOnRelease)
    {
        // Arms are tried top to bottom and most are guarded by phase. An Up while Pressing only
        // records Released, and the outcome is decided when Started arrives.
        return input switch
        {
            MemoInput.Reset => Leave(Array.Empty<MemoEffect>()),

            MemoInput.Down d when state.Phase == MemoPhase.Idle
                => Phase(MemoGestureState.Idle with { Phase = MemoPhase.Pressing, DownAt = d.At, Width = d.Width }, new MemoEffect.Begin()),

            MemoInput.A11yOpen o when state.Phase == MemoPhase.Idle
                => Phase(MemoGestureState.Idle with { Phase = MemoPhase.Pressing, DownAt = o.At, Released = true, TapLocked = false }, new MemoEffect.Begin()),

            MemoInput.Move m when state.Phase is MemoPhase.Pressing or MemoPhase.Holding
            => Move(m),

            MemoInput.Up u => state.Phase switch
            {
                MemoPhase.Pressing => Phase(state with { Released = true }),
                MemoPhase.Holding when state.CancelArmed => End(MemoEndAction.Cancel),
                MemoPhase.Holding when u.At - (state.StartedAt ?? state.DownAt) < HoldSendMs
                    => Lock(state with { TapLocked = !Moved(state) }),
                MemoPhase.Holding => End(sendOnRelease ? MemoEndAction.Send : MemoEndAction.Draft),
                _ => (state, Array.Empty<MemoEffect>()),
            },

            MemoInput.PointerCancel => state.Phase switch
            {
                MemoPhase.Pressing => Phase(state with { Canceled = true }),
                MemoPhase.Holding => End(MemoEndAction.Draft),
                _ => (state, Array.Empty<MemoEffect>()),
            },

            MemoInput.Started st when state.Phase == MemoPhase.Pressing => state switch
            {
                _ when state.Canceled || (state.Released && state.CancelArmed) => End(MemoEndAction.Cancel, state with { StartedAt = st.At }),
                _ when state.Released => Lock(state with { StartedAt = st.At, TapLocked = !Moved(state) }),
                _ when state.DY <= LockDY && !state.CancelArmed => Lock(state with { StartedAt = st.At }),
                _ => Phase(state with { Phase = MemoPhase.Holding, StartedAt = st.At },
                           new MemoEffect.Haptic(MemoHaptic.Recording)),
            },

            MemoInput.BeginFailed b when state.Phase == MemoPhase.Pressing => b.Code switch
            {
                "permission-pending" => Leave(new MemoEffect[] { b.Granted == true ? new MemoEffect.Tip(MemoTip.NowHold) : new MemoEffect.Failed("permission-denied", null) }),
                "busy" or "canceled" => Leave(Array.Empty<MemoEffect>()),
                _ => Leave(new MemoEffect[] { new MemoEffect.Failed(b.Code, b.Message) }),
            },

            MemoInput.Tick t when state.IsRecording => Phase(state with { Seconds = t.Seconds }),

            MemoInput.Stop when state.Phase == MemoPhase.Locked => End(MemoEndAction.Review),

            MemoInput.Send when state.Phase == MemoPhase.Locked => End(MemoEndAction.Send),
            MemoInput.Send when state.Phase == MemoPhase.Review => Leave(new MemoEffect[] { new MemoEffect.SendReviewed() }),

            MemoInput.Delete when state.Phase is MemoPhase.Locked or MemoPhase.Review =>
                state.Seconds >= DeleteConfirmSeconds
                    ? Phase(state with { ConfirmingDelete = true }, new MemoEffect.ConfirmDelete(state.Seconds, state.Phase == MemoPhase.Locked))
                    : state.Phase == MemoPhase.Locked ? End(MemoEndAction.Cancel) : Leave(new MemoEffect[] { new MemoEffect.DiscardReviewed() }),

            MemoInput.DeleteConfirmed when state.ConfirmingDelete => state.Phase == MemoPhase.Locked
                ? End(MemoEndAction.Cancel) : Leave(new MemoEffect[] { new MemoEffect.DiscardReviewed() }),

            MemoInput.DeleteKept => Phase(state with { ConfirmingDelete = false }),

            MemoInput.Limit l when state.Phase == MemoPhase.Holding
                => End(state.CancelArmed ? MemoEndAction.Cancel : sendOnRelease ? MemoEndAction.Send : MemoEndAction.Draft, state with { Seconds = l.Seconds }),
            MemoInput.Limit l when state.Phase == MemoPhase.Locked
                => End(MemoEndAction.Review, state with { Seconds = l.Seconds }),

            MemoInput.NativeStopped when state.IsRecording || state.Phase == MemoPhase.Pressing
                => Leave(Array.Empty<MemoEffect>()),

            MemoInput.Leave => state.Phase switch
            {
                MemoPhase.Pressing => Phase(state with { Canceled = true }),
                _ when state.IsRecording => End(MemoEndAction.Draft),
                MemoPhase.Review => Leave(new MemoEffect[] { new MemoEffect.DraftReviewed() }),
                _ => (state, Array.Empty<MemoEffect>()),
            },

            // A Review ending moves into review, taking the finished memo's seconds when they arrive.
            MemoInput.Ended e when state.Phase == MemoPhase.Ending =>
                e.Action == MemoEndAction.Review
                    ? Phase(state with { Phase = MemoPhase.Review, Ending = null, Seconds = e.Seconds ?? state.Seconds })
                    : Leave(Array.Empty<MemoEffect>()),

            _ => (state, Array.Empty<MemoEffect>()),
        };

        (MemoGestureState state, IReadOnlyList<MemoEffect> effects) Move(MemoInput.Move move)
        {
            // With width 200 the line is -min(120, 70) = -70, so DX -80 arms cancel; with width
            // 500 the cap gives -120. A width below 1 is treated as 1.
            bool armed = move.DX <= CancelLine(state.Width);
            // CancelArmed and LockNear are recomputed on every move, so sliding back right disarms
            // cancel.
            MemoGestureState moved = state with { DX = move.DX, DY = move.DY, CancelArmed = armed, LockNear = move.DY <= LockNearDY };
            // Locking by drag happens here only while Holding; in Pressing the offset is kept and
            // checked when Started comes.
            if (state.Phase == MemoPhase.Holding && move.DY <= LockDY && !armed)
                return Lock(moved);
            // The haptic fires only on the move that first arms cancel, not on every move after
            // it.
            if (armed && !state.CancelArmed && state.Phase == MemoPhase.Holding)
                return Phase(moved, new MemoEffect.Haptic(MemoHaptic.CancelArmed));
            return Phase(moved);
        }

        (MemoGestureState state, IReadOnlyList<MemoEffect> effects) End(MemoEndAction action,
            MemoGestureState? patched = null) =>
            ((patched ?? state) with { Phase = MemoPhase.Ending, Ending = action, CancelArmed = false, ConfirmingDelete = false },
             new MemoEffect[] { new MemoEffect.End(action) });

        // Cross the line: it stays on and the finger is free.
        (MemoGestureState state, IReadOnlyList<MemoEffect> effects) Lock(MemoGestureState? patched = null) =>
            ((patched ?? state) with { Phase = MemoPhase.Locked, CancelArmed = false, LockNear = false },
             new MemoEffect[] { new MemoEffect.Haptic(MemoHaptic.Lock), new MemoEffect.FocusStatus() });
    }

    /// <summary>
    /// Keeps the given state and passes the effects through unchanged.
    /// </summary>
    internal static (MemoGestureState state, IReadOnlyList<MemoEffect> effects) Phase(MemoGestureState s, params MemoEffect[] effects) => (s, effects);
    /// <summary>
    /// Drops every field by returning to Idle, whatever the current state held.
    /// </summary>
    internal static (MemoGestureState state, IReadOnlyList<MemoEffect> effects) Leave(MemoEffect[] effects) => (MemoGestureState.Idle, effects);
}

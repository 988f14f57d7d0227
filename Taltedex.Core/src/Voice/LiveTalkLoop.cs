/*
 * Runs a live voice conversation as a pure state machine. LiveTalkLoop.Reduce takes the current
 * LiveTalkState and one LiveTalkInput, and returns the next state plus a list of effects for the
 * caller to carry out, such as opening the transport, starting the mic or playing audio. The state
 * is immutable and changes only through `with` copies, so the caller must pass each returned state
 * into the next call. Non-fatal disconnects reconnect until the retry budget is spent; after that
 * the loop either switches to classic voice or stops with a retry notice. LiveTalkResume turns the
 * latest turns into a text note.
 */
namespace Taltedex.Core.Voice;

/// <summary>
/// With MaxReconnects at 2 and ReconnectAttempts starting at 0, two non-fatal drops reconnect and
/// the third falls back or stops. Turns counts only final, non-blank user transcripts.
/// </summary>
public sealed record LiveTalkState(
    TalkStatus Status,
    int ReconnectAttempts = 0,
    int MaxReconnects = 2,
    bool IsMuted = false,
    bool IsDelegating = false,
    string? ActiveCallId = null,
    int Turns = 0,
    bool CanFallbackToClassic = true,
    TalkNotice? Notice = null)
{
    /// <summary>
    /// Reduce returns this value after End and after a classic fallback, which also clears mute,
    /// delegation and the reconnect count.
    /// </summary>
    public static readonly LiveTalkState Initial = new(TalkStatus.Idle);
}

public static class LiveTalkResume
{
    /// <summary>
    /// Returns an empty string when there are no turns. Otherwise it returns a header line followed
    /// by "Role: Text" lines for the last maxTurns turns, in their original order; with 10 turns
    /// and maxTurns 6, turns 5 to 10 are kept.
    /// </summary>
    public static string BuildNote(IReadOnlyList<TalkTurn> turns, int maxTurns = 6)
    {
        if (turns.Count == 0) return "";
        // The clamp keeps short lists whole: with 3 turns, 3 - 6 = -3 becomes 0, so nothing is
        // skipped.
        var tail = turns.Skip(Math.Max(0, turns.Count - maxTurns));
        return "Conversation resumed after brief reconnect:\n" + string.Join("\n", tail.Select(t => t.Role + ": " + t.Text));
    }
}

public static class LiveTalkLoop
{
    /// <summary>
    /// No-op results reuse the empty `effects` list. An input that matches no case returns the
    /// state unchanged.
    /// </summary>
    public static (LiveTalkState State, IReadOnlyList<LiveTalkEffect> Effects) Reduce(LiveTalkState state, LiveTalkInput input)
    {
        var effects = new List<LiveTalkEffect>();
        switch (input)
        {
            case LiveTalkInput.Connect:
                // Clears any leftover notice, such as one from a stopped session being retried.
                // ReconnectAttempts is not reset here.
                return (state with { Status = TalkStatus.Starting, Notice = null }, new[] { new LiveTalkEffect.OpenTransport() });

            case LiveTalkInput.Connected:
                // Resets the retry budget on every successful connect, so the budget applies to
                // each connection rather than the whole session. When muted, the mic is not
                // started.
                return (state with
                {
                    Status = state.IsMuted ? TalkStatus.Muted : TalkStatus.Listening,
                    ReconnectAttempts = 0,
                    Notice = null
                }, state.IsMuted
                    ? new LiveTalkEffect[] { new LiveTalkEffect.PlayChime(), new LiveTalkEffect.Haptic(TalkHaptic.Started) }
                    : new LiveTalkEffect[] { new LiveTalkEffect.StartMic(), new LiveTalkEffect.PlayChime(), new LiveTalkEffect.Haptic(TalkHaptic.Started) });

            case LiveTalkInput.Disconnected dc:
                // A drop while Idle is ignored, for example a late close after End has already
                // returned Initial.
                if (state.Status == TalkStatus.Idle) return (state, effects);
                // Example: the first drop raises attempts from 0 to 1, the second from 1 to 2, and
                // the third fails this check. A fatal drop skips retries entirely.
                if (!dc.Fatal && state.ReconnectAttempts < state.MaxReconnects)
                {
                    return (state with { Status = TalkStatus.Starting, ReconnectAttempts = state.ReconnectAttempts + 1 },
                        new LiveTalkEffect[] { new LiveTalkEffect.CloseTransport(), new LiveTalkEffect.FlushAudio(), new LiveTalkEffect.OpenTransport() });
                }
                // Fallback resets to Initial and passes the disconnect reason on to the classic
                // switch.
                if (state.CanFallbackToClassic)
                {
                    return (LiveTalkState.Initial, new LiveTalkEffect[]
                    {
                        new LiveTalkEffect.CloseTransport(),
                        new LiveTalkEffect.StopMic(),
                        new LiveTalkEffect.FlushAudio(),
                        new LiveTalkEffect.SwitchToClassic(dc.Reason)
                    });
                }
                // Keeps the counters and flags, but stops with a fatal LiveFailed notice that
                // offers Retry.
                return (state with
                {
                    Status = TalkStatus.Stopped,
                    Notice = new TalkNotice(TalkNoticeKind.LiveFailed, "Live Voice Disconnected", dc.Reason, null, TalkNoticeAction.Retry, true)
                }, new LiveTalkEffect[]
                {
                    new LiveTalkEffect.CloseTransport(),
                    new LiveTalkEffect.StopMic(),
                    new LiveTalkEffect.FlushAudio(),
                    new LiveTalkEffect.Haptic(TalkHaptic.Error)
                });

            case LiveTalkInput.UserSpeechStarted:
                // Barge-in: if the assistant is speaking, queued audio is flushed and the response
                // is cancelled before listening resumes.
                if (state.IsMuted || state.Status == TalkStatus.Idle) return (state, effects);
                var started = new List<LiveTalkEffect>();
                if (state.Status == TalkStatus.Speaking) { started.Add(new LiveTalkEffect.FlushAudio()); started.Add(new LiveTalkEffect.CancelResponse()); }
                return (state with { Status = TalkStatus.Listening }, started);

            case LiveTalkInput.UserSpeechStopped:
                // Only Listening moves to Thinking; a stop event in any other status is ignored.
                if (state.IsMuted || state.Status != TalkStatus.Listening) return (state, effects);
                return (state with { Status = TalkStatus.Thinking }, effects);

            case LiveTalkInput.UserTranscript tr:
                // Partial or blank transcripts leave the state unchanged.
                if (tr.IsFinal && !string.IsNullOrWhiteSpace(tr.Text))
                    return (state with { Turns = state.Turns + 1 }, effects);
                return (state, effects);

            case LiveTalkInput.AssistantAudio aud:
                if (state.Status == TalkStatus.Idle) return (state, effects);
                // Any status except Idle becomes Speaking, including Muted and Thinking.
                return (state with { Status = TalkStatus.Speaking }, new[] { new LiveTalkEffect.PlayPcm(aud.Pcm24k) });

            case LiveTalkInput.AssistantTextDelta:
                return (state, effects);

            case LiveTalkInput.AssistantDone:
                if (state.Status == TalkStatus.Idle) return (state, effects);
                // A pending delegation keeps the status at Thinking after the spoken reply ends.
                var after = state.IsDelegating ? TalkStatus.Thinking : (state.IsMuted ? TalkStatus.Muted : TalkStatus.Listening);
                return (state with { Status = after }, effects);

            case LiveTalkInput.DelegateRequest dr:
                // ActiveCallId holds one call, so a second request overwrites the first.
                return (state with { Status = TalkStatus.Thinking, IsDelegating = true, ActiveCallId = dr.CallId }, new[] { new LiveTalkEffect.RunDelegation(dr.CallId, dr.Prompt) });

            case LiveTalkInput.DelegateFinished df:
                // The result goes out under the input's CallId rather than ActiveCallId, and the
                // status is left unchanged.
                return (state with { IsDelegating = false, ActiveCallId = null }, new[] { new LiveTalkEffect.SendToolResult(df.CallId, df.Result) });

            case LiveTalkInput.MuteToggle:
                // The status is set directly whatever it was, so unmuting while Speaking jumps to
                // Listening and starts the mic.
                if (!state.IsMuted) return (state with { IsMuted = true, Status = TalkStatus.Muted }, new LiveTalkEffect[] { new LiveTalkEffect.StopMic(), new LiveTalkEffect.Haptic(TalkHaptic.Muted) });
                return (state with { IsMuted = false, Status = TalkStatus.Listening }, new LiveTalkEffect[] { new LiveTalkEffect.StartMic(), new LiveTalkEffect.Haptic(TalkHaptic.Listening) });

            case LiveTalkInput.Interrupt:
                // Works like barge-in but respects mute, and acts only while Speaking.
                if (state.Status == TalkStatus.Speaking)
                    return (state with { Status = state.IsMuted ? TalkStatus.Muted : TalkStatus.Listening },
                        new LiveTalkEffect[] { new LiveTalkEffect.FlushAudio(), new LiveTalkEffect.CancelResponse() });
                return (state, effects);

            case LiveTalkInput.End end:
                // Ends the conversation from any status; the mic stops before the transport
                // closes.
                return (LiveTalkState.Initial, new LiveTalkEffect[]
                {
                    new LiveTalkEffect.StopMic(),
                    new LiveTalkEffect.FlushAudio(),
                    new LiveTalkEffect.CloseTransport(),
                    new LiveTalkEffect.Haptic(TalkHaptic.Ended),
                    new LiveTalkEffect.RecordEnded(end.Reason)
                });
        }
        return (state, effects);
    }
}

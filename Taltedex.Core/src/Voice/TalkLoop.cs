using Taltedex.Core.Status;

namespace Taltedex.Core.Voice;

/// <summary>The conversation state machine of a hands-free talk session — a pure function:
/// given a state and one observed <see cref="TalkLoopInput"/>, return the next state and the
/// effects to perform.
///
/// Pure by design: no capture, no sockets, no UI, no dispatch queue. The driving loop feeds
/// inputs in and performs the returned effects, so every transition is a fast deterministic test.
///
/// Conventions:
///   - Recoverable one-shot failures (a failed transcribe or speech chunk) downgrade to a
///     <see cref="TalkNotice"/> and the loop continues; consecutive failures are counted and a run of
///     them stops (transcribe) or pauses (speech) the loop, carrying the notice.
///   - Barge-in (speech during speaking) stops speech and starts capturing at once: the talking
///     is the user's cue to take the floor.
public static class TalkLoop
{
    /// <summary>A run of this many transcribe failures ends the loop — a down transcribe endpoint
    /// must not spin the capture machine forever. A success resets the count.</summary>
    public const int MaxConsecutiveTranscribeFailures = 3;

    /// <summary>A run of this many speech failures pauses the loop — a dead TTS voice must not fail
    /// on every turn. A success resets the count. Kept distinct from
    /// <see cref="MaxConsecutiveTranscribeFailures"/>: speech failures come from a different dependency
    /// (TTS voice vs the transcribe endpoint) with different failure modes.</summary>
    public const int MaxConsecutiveSpeechFailures = 3;

    /// <summary>The transition function. States gate what each input means — an input that
    /// doesn't apply to the current state (a stale transcribe result, a speech event after an
    /// interruption) changes nothing, which is what makes out-of-order asynchronous results
    /// safe.</summary>
    public static (TalkLoopState State, IReadOnlyList<TalkLoopEffect> Effects) Reduce(TalkLoopState state, TalkLoopInput input)
    {
        // A fresh empty list serves every ignored input in this call.
        var effects = new List<TalkLoopEffect>();
        switch (input)
        {
            case TalkLoopInput.Start:
                if (state.Status is not (TalkStatus.Idle or TalkStatus.Stopped))
                {
                    return (state, effects); // already on or working — ignore
                }
                // Only Off and Stopped may start. Every field except SpeakReplies returns to its
                // zero, false or null value, so failure counts and Turns begin again. Status stays
                // Starting until Started arrives.
                return (new TalkLoopState(TalkStatus.Starting, false, false, state.SpeakReplies, 0, 0, 0, null), [new TalkLoopEffect.StartCapture()]);

            case TalkLoopInput.Started:
                // Only Starting is accepted. Any other status leaves the state
                // unchanged.
                if (state.Status != TalkStatus.Starting)
                {
                    return (state, effects); // ended, or already restarting
                }
                return (state with
                {
                    Status = TalkStatus.Listening,
                    HeardSpeech = false,
                    SilenceHint = false,
                    Notice = null,
                }, [new TalkLoopEffect.PlayChime(), new TalkLoopEffect.Haptic(TalkHaptic.Started)]);

            case TalkLoopInput.StartFailed failed:
                // This has no status gate: a start failure always lands in Stopped with its own
                // notice.
                return (state with
                {
                    Status = TalkStatus.Stopped,
                    Notice = failed.Notice,
                    HeardSpeech = false,
                }, [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Error)]);

            case TalkLoopInput.SpeechDetected:
                if (state.Status != TalkStatus.Listening)
                {
                    return (state, effects);
                }
                return (state with { HeardSpeech = true, SilenceHint = false }, effects);

            case TalkLoopInput.TakeReady take:
                if (state.Status != TalkStatus.Listening)
                {
                    return (state, effects);
                }
                // The streaming provider ends the turn with the words already assembled — submit
                // them straight away, no batch round trip.
                if (!string.IsNullOrWhiteSpace(take.LiveWords))
                {
                    // Whitespace-only input was excluded above, so the submitted text is never
                    // empty.
                    var text = take.LiveWords.Trim();
                    return (state with
                    {
                        Status = TalkStatus.Thinking,
                        HeardSpeech = false,
                        SilenceHint = false,
                        ConsecutiveTranscribeFailures = 0,
                        Turns = state.Turns + 1,
                        Notice = null,
                    }, [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.SubmitTurn(text), new TalkLoopEffect.Haptic(TalkHaptic.Sent)]);
                }
                // Turns is not counted here. Only a non-empty TranscribeDone counts this take.
                return (state with
                {
                    Status = TalkStatus.Transcribing,
                    HeardSpeech = false,
                    SilenceHint = false,
                }, [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.Transcribe(take.Wav)]);

            case TalkLoopInput.TranscribeDone done:
                if (state.Status != TalkStatus.Transcribing)
                {
                    return (state, effects); // stale (interrupted) result
                }
                var spoken = done.Text.Trim();
                // An empty transcript resets the failure run but is not a turn. Capture restarts,
                // and any notice stays.
                if (spoken.Length == 0)
                {
                    return (state with
                    {
                        Status = TalkStatus.Listening,
                        HeardSpeech = false,
                        ConsecutiveTranscribeFailures = 0,
                    }, [new TalkLoopEffect.StartCapture()]);
                }
                return (state with
                {
                    Status = TalkStatus.Thinking,
                    ConsecutiveTranscribeFailures = 0,
                    Turns = state.Turns + 1,
                    Notice = null,
                }, [new TalkLoopEffect.SubmitTurn(spoken), new TalkLoopEffect.Haptic(TalkHaptic.Sent)]);

            case TalkLoopInput.TranscribeFailed transcribeFailed:
                if (state.Status != TalkStatus.Transcribing)
                {
                    return (state, effects);
                }
                // Worked run: a count of 1 becomes 2, which is below 3, so the loop keeps
                // listening. A count of 2 becomes 3, which reaches the limit, so the loop stops. A
                // Fatal notice stops it on the first failure whatever the count.
                var failures = state.ConsecutiveTranscribeFailures + 1;
                if (transcribeFailed.Notice.Fatal || failures >= MaxConsecutiveTranscribeFailures)
                {
                    // The notice is forced Fatal even when the failure run itself was made of
                    // transient failures. For example, three non-fatal failures still end as a
                    // fatal stop.
                    return (state with
                    {
                        Status = TalkStatus.Stopped,
                        ConsecutiveTranscribeFailures = failures,
                        Notice = transcribeFailed.Notice with { Fatal = true },
                    }, [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Error)]);
                }
                // A transient hiccup: note it and keep listening for the user's next attempt.
                return (state with
                {
                    Status = TalkStatus.Listening,
                    ConsecutiveTranscribeFailures = failures,
                    Notice = transcribeFailed.Notice,
                }, [new TalkLoopEffect.StartCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Error)]);

            case TalkLoopInput.ReplyReady ready:
                // SettlingTurn also accepts the reply, so a turn that was submitted before an
                // auto-mute for a stranded finalize or partial is still delivered.
                if (state.Status is not (TalkStatus.Thinking or TalkStatus.SettlingTurn))
                {
                    return (state, effects);
                }
                var speakable = SpeechText.SanitizeForSpeech(ready.Text);
                // When speaking is off or the sanitized reply is empty, capture restarts with no
                // Speak effect, and the notice is left in place.
                if (!state.SpeakReplies || speakable.Length == 0)
                {
                    return (state with
                    {
                        Status = TalkStatus.Listening,
                        HeardSpeech = false,
                        SilenceHint = false,
                    }, [new TalkLoopEffect.StartCapture()]);
                }
                // ConsecutiveSpeechFailures is left as it is here. Only SpeechFinished resets it,
                // so failures on consecutive replies add up.
                return (state with { Status = TalkStatus.Speaking, Notice = null }, [new TalkLoopEffect.Speak(speakable)]);

            case TalkLoopInput.ReplyEmpty:
                if (state.Status is not (TalkStatus.Thinking or TalkStatus.SettlingTurn))
                {
                    return (state, effects);
                }
                return (state with
                {
                    Status = TalkStatus.Listening,
                    HeardSpeech = false,
                    SilenceHint = false,
                }, [new TalkLoopEffect.StartCapture()]);

            case TalkLoopInput.SpeechStarted:
                // SpeechStarted never changes anything, in any status.
                return (state, effects); // no state change

            case TalkLoopInput.SpeechFinished:
                if (state.Status != TalkStatus.Speaking)
                {
                    return (state, effects); // interruption already restarted capture
                }
                return (state with
                {
                    Status = TalkStatus.Listening,
                    HeardSpeech = false,
                    SilenceHint = false,
                    ConsecutiveSpeechFailures = 0,
                }, [new TalkLoopEffect.StartCapture()]);

            case TalkLoopInput.SpeechFailed speechFailed:
                if (state.Status != TalkStatus.Speaking)
                {
                    return (state, effects);
                }
                var speechFailures = state.ConsecutiveSpeechFailures + 1;
                if (speechFailed.Notice.Fatal || speechFailures >= MaxConsecutiveSpeechFailures)
                {
                    // A speech failure run pauses rather than stops, and the notice is kept
                    // exactly as given. A count of 2 becomes 3 and pauses; a count of 0 becomes 1
                    // and goes back to listening.
                    return (state with
                    {
                        Status = TalkStatus.Paused,
                        ConsecutiveSpeechFailures = speechFailures,
                        Notice = speechFailed.Notice,
                    }, [new TalkLoopEffect.StopSpeech(), new TalkLoopEffect.StopCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Error)]);
                }
                return (state with
                {
                    Status = TalkStatus.Listening,
                    ConsecutiveSpeechFailures = speechFailures,
                    Notice = speechFailed.Notice,
                }, [new TalkLoopEffect.StartCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Error)]);

            case TalkLoopInput.BargeIn:
                if (state.Status != TalkStatus.Speaking)
                {
                    return (state, effects); // already quiet: the previous speech ended
                }
                // The user started talking over a reply: cut speech and listen now.
                return (state with
                {
                    Status = TalkStatus.Listening,
                    HeardSpeech = true,
                    SilenceHint = false,
                }, [new TalkLoopEffect.StopSpeech(), new TalkLoopEffect.StartCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Listening)]);

            case TalkLoopInput.MuteToggle:
                if (state.Status == TalkStatus.Muted)
                {
                    return (state with
                    {
                        Status = TalkStatus.Listening,
                        HeardSpeech = false,
                        SilenceHint = false,
                        Notice = null,
                    }, [new TalkLoopEffect.StartCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Listening)]);
                }
                // Any other status, such as Starting, Transcribing, Waiting, Paused or Stopped,
                // leaves a mute toggle unchanged.
                if (state.Status is TalkStatus.Listening or TalkStatus.Thinking or TalkStatus.SettlingTurn or TalkStatus.Speaking)
                {
                    List<TalkLoopEffect> muteEffects = [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Muted)];
                    // StopSpeech is added only when a reply is being spoken.
                    if (state.Status == TalkStatus.Speaking)
                    {
                        muteEffects.Add(new TalkLoopEffect.StopSpeech());
                    }
                    return (state with { Status = TalkStatus.Muted, HeardSpeech = false, SilenceHint = false }, muteEffects);
                }
                return (state, effects);

            case TalkLoopInput.AutoMute autoMute:
                // Every other status can auto-mute, including Starting and Transcribing.
                if (state.Status is TalkStatus.Idle or TalkStatus.Muted or TalkStatus.Stopped or TalkStatus.Paused)
                {
                    return (state, effects);
                }
                List<TalkLoopEffect> autoMuteEffects = [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Muted)];
                if (state.Status == TalkStatus.Speaking)
                {
                    autoMuteEffects.Add(new TalkLoopEffect.StopSpeech());
                }
                // A stranded finalize still waits for its submitted turn; every other cause mutes.
                var autoMuteStatus = autoMute.Cause is TalkPauseCause.StrandedFinalize or TalkPauseCause.StrandedPartial
                    ? TalkStatus.SettlingTurn
                    : TalkStatus.Muted;
                return (state with { Status = autoMuteStatus, HeardSpeech = false, SilenceHint = false }, autoMuteEffects);

            case TalkLoopInput.SilenceHint:
                // The hint is given only while nothing has been heard in this capture. Once
                // HeardSpeech is set, it is suppressed until capture restarts.
                if (state.Status != TalkStatus.Listening || state.HeardSpeech)
                {
                    return (state, effects);
                }
                return (state with { SilenceHint = true }, effects);

            case TalkLoopInput.SilencePause:
                if (state.Status != TalkStatus.Listening)
                {
                    return (state, effects); // the user already broke the silence
                }
                // Long silence: don't leave the mic open forever. Pause holds the conversation;
                // the silence-paused notice tells the user how to continue.
                return (state with
                {
                    Status = TalkStatus.Paused,
                    HeardSpeech = false,
                    SilenceHint = false,
                    Notice = TalkNotice.SilencePaused(),
                }, [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Paused)]);

            case TalkLoopInput.Pause pause:
                if (state.Status is TalkStatus.Idle or TalkStatus.Stopped)
                {
                    return (state, effects); // nothing to pause
                }
                // Explicit pause unconditionally replaces the working status, so a late transcribe
                // result or reply for an interrupted take is ignored instead of restarting capture.
                List<TalkLoopEffect> pauseEffects = [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.StopSpeech(), new TalkLoopEffect.Haptic(TalkHaptic.Paused)];
                // The given notice replaces any earlier one, and a null notice clears it.
                return (state with { Status = TalkStatus.Paused, HeardSpeech = false, SilenceHint = false, Notice = pause.Notice }, pauseEffects);

            case TalkLoopInput.Resume:
                // Resuming from Stopped skips Starting and Started. Failure counts and Turns carry
                // over.
                if (state.Status is not (TalkStatus.Waiting or TalkStatus.Muted or TalkStatus.Paused or TalkStatus.Stopped))
                {
                    return (state, effects); // not paused
                }
                // Resume always restarts capture and clears any notice.
                return (state with { Status = TalkStatus.Listening, HeardSpeech = false, SilenceHint = false, Notice = null }, [new TalkLoopEffect.StartCapture(), new TalkLoopEffect.Haptic(TalkHaptic.Listening)]);

            case TalkLoopInput.SendNow:
                if (state.Status != TalkStatus.Listening)
                {
                    return (state, effects); // nothing to submit otherwise
                }
                // FlushCapture asks the capture to hand over its buffered take now instead of
                // waiting for the end of the turn. Quiet, no haptic.
                return (state, [new TalkLoopEffect.FlushCapture()]);

            case TalkLoopInput.StopCurrent:
                // Stop cuts speech or a working assistant turn, then listens again.
                if (state.Status == TalkStatus.Speaking)
                {
                    return (state with { Status = TalkStatus.Listening, HeardSpeech = false, SilenceHint = false }, [new TalkLoopEffect.StopSpeech(), new TalkLoopEffect.StartCapture()]);
                }
                // SettlingTurn and Transcribing are not stopped here and fall through unchanged.
                if (state.Status is TalkStatus.Waiting or TalkStatus.Thinking)
                {
                    return (state with { Status = TalkStatus.Listening, HeardSpeech = false, SilenceHint = false }, [new TalkLoopEffect.StopTurn(), new TalkLoopEffect.StartCapture()]);
                }
                return (state, effects); // nothing to stop

            case TalkLoopInput.SetSpeakReplies setSpeak:
                var next = new List<TalkLoopEffect>();
                // Turning speech off cuts a reply that is playing. Turning it on affects only the
                // next reply, with no haptic either way.
                if (!setSpeak.On && state.Status == TalkStatus.Speaking)
                {
                    next.Add(new TalkLoopEffect.StopSpeech());
                    next.Add(new TalkLoopEffect.StartCapture()); // quiet, but the loop keeps listening
                    return (state with { SpeakReplies = false, Status = TalkStatus.Listening }, next);
                }
                return (state with { SpeakReplies = setSpeak.On }, next);

            case TalkLoopInput.End end:
                // Off with a leftover notice still runs End, which clears that notice. Once End
                // runs, every stop effect is emitted whatever was active.
                if (state.Status == TalkStatus.Idle && state.Notice is null)
                {
                    return (state, effects); // nothing running
                }
                // Back to the initial state, keeping only the speak-replies preference.
                return (TalkLoopState.Initial with { SpeakReplies = state.SpeakReplies }, [new TalkLoopEffect.StopCapture(), new TalkLoopEffect.StopSpeech(), new TalkLoopEffect.StopTurn(), new TalkLoopEffect.Haptic(TalkHaptic.Ended), new TalkLoopEffect.RecordEnded(end.Reason)]);
        }
        // An input that matches no case leaves the state unchanged with no effects.
        return (state, effects);
    }
}

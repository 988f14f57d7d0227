/*
 * Drives one dictation take at a time through Idle, Starting, Recording and Transcribing, turning
 * capture events into published state snapshots and ending with either a Completed transcript or a
 * notice. StartAsync checks microphone permission, starts the capture and optional live words,
 * then moves to Recording; capture level and interruption events can end the take by calling
 * DoneAsync. DoneAsync prefers tidied live words; otherwise it reads the captured file, sends it
 * to the gateway for transcription and deletes the file afterwards. A generation counter, bumped
 * by each start and by Cancel, lets awaited steps notice they were abandoned and leave state
 * alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Voice
{
    // =====================================================================
    // Dictation lifecycle controller.
    //
    // The controller does not record audio itself. Capture is through
    // IDictationCapturing; Speech-to-Text transcription goes through
    // IVoiceGateway.TranscribeAsync(...).
    //
    // Contracts:
    //   IsActive       — any phase other than Idle
    //   IsActiveIn(s)  — active in that scope
    //   Cancel/Reset   — cancels any in-flight capture/transcription, wins
    //                    over late remote results, clears state to Idle.
    // =====================================================================

    public sealed class DictationController : IDisposable
    {
        public const double DefaultLimitSeconds = 120;
        /// <summary>
        /// Within this class this value serves only as the floor for the take limit in the
        /// constructor.
        /// </summary>
        public const double WarningThresholdSeconds = 10;

        // A permission prompt or a very quick start has no place in the HUD.
        // After this delay, Starting becomes visible; once Recording the same
        // bubble carries the stats.
        public const int StartingDelayMs = 250;

        // Recent-level frames fed to the bars.
        public const int LevelWindow = 120;

        private readonly IDictationCapturing _capture;
        /// <summary>
        /// Optional; when null, a take whose live words are blank but whose clip exists ends with a
        /// Speech-to-Text Unavailable warning instead of being transcribed.
        /// </summary>
        private readonly IVoiceGateway? _gateway;
        /// <summary>
        /// Optional; when null, takes skip the live-words start and finish steps.
        /// </summary>
        private readonly ILiveWordsListening? _liveWords;
        private readonly WordFixes _fixes;
        private readonly double _limitSeconds;

        private DictationPhase _phase = DictationPhase.Idle;
        private string? _scope;
        private string? _profile;
        /// <summary>
        /// _seconds, _level and _levels are written only by capture level events while Recording,
        /// and are cleared at each start and by ResetState.
        /// </summary>
        private double _seconds;
        private double _level;
        private readonly List<double> _levels = new();
        private LiveWordsText _liveWordsText = LiveWordsText.Empty;
        /// <summary>
        /// True only while a Starting phase has lasted past StartingDelayMs; it is cleared on
        /// Recording and on reset.
        /// </summary>
        private bool _startingShown;
        private int _generation;                    // monotonic identity of the current take
        /// <summary>
        /// Per-take token source linked to the caller's token; Cancel cancels it, while ResetState
        /// only disposes it.
        /// </summary>
        private CancellationTokenSource? _cts;

        public DictationController(IDictationCapturing capture, IVoiceGateway? gateway = null,
                                   ILiveWordsListening? liveWords = null, WordFixes? fixes = null,
                                   double limitSeconds = DefaultLimitSeconds)
        {
            _capture = capture;
            _gateway = gateway;
            _liveWords = liveWords;
            _fixes = fixes;
            // The limit never goes below the warning threshold: a requested 5 seconds becomes 10,
            // while the default 120 stays 120.
            _limitSeconds = Math.Max(WarningThresholdSeconds, limitSeconds);
            // Capture and live-words events stay subscribed for the controller's lifetime and are
            // removed only in Dispose, so each handler filters by phase instead.
            _capture.LevelChanged += OnCaptureLevel;
            _capture.PcmCaptured += OnCapturePcm;
            _capture.Interrupted += OnCaptureInterrupted;
            if (_liveWords != null) _liveWords.Changed += OnLiveWordsChanged;
        }

        // =================================================================
        // Observable surface
        // =================================================================

        public event Action<DictationState>? Changed;
        public event Action<double>? LevelChanged;             // 0…1 current effective level
        public event Action<string, string>? Completed;        // scope, transcript — and nothing more
        public event Action<string, MemoNotice>? NoticePosted; // notices the controller owns

        /// <summary>
        /// Each snapshot copies the level window into a new array, so listeners keep a stable view
        /// while later frames change the list.
        /// </summary>
        public DictationState State => new(_phase, _scope, _seconds, _limitSeconds, _level,
            _levels.ToArray(), _liveWordsText, _startingShown);

        // Active anywhere.
        public bool IsActive => _phase != DictationPhase.Idle;

        /// <summary>
        /// A take started under another scope counts for IsActive but not here; StartAsync still
        /// refuses a second take in any scope.
        /// </summary>
        public bool IsActiveIn(string scope) => IsActive && _scope == scope;

        // =================================================================
        // Starting
        // =================================================================

        /// <summary>
        /// Requests the microphone and begins capturing. At most one active take
        /// at a time. Emits a transient notice when microphone access is denied.
        /// Does not transcribe.
        /// </summary>
        public async Task StartAsync(string scope, string? profile = null, CancellationToken ct = default)
        {
            if (IsActive) return;                       // at most one active take, any scope

            // Denied posts the microphone notice without prompting, and Undetermined prompts once
            // and treats a refusal the same way; any other permission goes straight to starting.
            // Nothing is published before this check passes, so a denied start never leaves Idle.
            var permission = _capture.Permission;
            if (permission == MemoMicPermission.Denied)
            {
                PostMicDenied(scope);
                return;
            }
            if (permission == MemoMicPermission.Undetermined)
            {
                var granted = await _capture.RequestPermissionAsync();
                if (!granted)
                {
                    PostMicDenied(scope);
                    return;
                }
            }

            // Taking a new generation here marks every continuation of an earlier take as stale.
            var gen = ++_generation;
            // Any token source still held is cancelled before being replaced by one linked to the
            // caller's token, so either Cancel or the caller can stop the start.
            _cts?.Cancel();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _scope = scope;
            _profile = profile;
            _phase = DictationPhase.Starting;
            _seconds = 0;
            _level = 0;
            _levels.Clear();
            _liveWordsText = LiveWordsText.Empty;
            _startingShown = false;
            Publish();

            // Show "Starting…" only after a brief delay — a fast start never flashes it.
            _ = ShowStartingAfterDelayAsync(gen, _cts.Token);

            try
            {
                await _capture.StartAsync(_limitSeconds, _cts.Token);
                // A mismatch means Cancel ran during the capture start and already reset state, so
                // only the capture itself is stopped here.
                if (gen != _generation)
                {
                    // cancelled while the capture was starting — dump the take
                    await _capture.StopAsync(cancel: true);
                    return;
                }
                // Live words run *beside* the recording, from the same start
                // gesture — an unavailable recognizer is a silent miss.
                if (_liveWords != null && _liveWords.IsAvailable)
                    await _liveWords.StartAsync(_cts.Token);
                // Cancel ran while live words were starting; it already stopped the capture.
                if (gen != _generation) return;
                // The flag is cleared so the Recording snapshot does not report it, and the
                // delayed task, which requires phase Starting, can no longer set it.
                _phase = DictationPhase.Recording;
                _startingShown = false;
                Publish();
            }
            catch (OperationCanceledException)
            {
                // stopped mid-start (Cancel) — Cancel already returned the controller to Idle
                if (gen == _generation)
                {
                    // A matching generation means the cancellation came from the caller's linked
                    // token rather than from Cancel, so this path must stop the capture and reset
                    // on its own.
                    _ = StopAndDiscardQuietly();
                    ResetState();
                }
            }
            catch (DictationCaptureException ex)
            {
                // Stale failures are dropped; a permission denial at capture time gets the
                // settings notice, and other capture errors show their own message with a retry
                // action.
                if (gen != _generation) return;
                ResetState();
                if (ex.Error == DictationCaptureError.PermissionDenied)
                {
                    PostMicDenied(scope);
                }
                else
                {
                    NoticePosted?.Invoke(scope, new MemoNotice(
                        MemoNoticeTone.Error, "Couldn’t Dictate", ex.Message,
                        Action: MemoNoticeAction.RetryDictation));
                }
            }
            catch (Exception ex)
            {
                if (gen != _generation) return;
                // Unexpected errors also stop the capture in the background before the reset, and
                // VoicePlainWords turns them into plain wording.
                _ = StopAndDiscardQuietly();
                ResetState();
                var failure = VoicePlainWords.Plain(ex, "start dictation");
                NoticePosted?.Invoke(scope, new MemoNotice(
                    MemoNoticeTone.Error, "Couldn’t Dictate", failure.Message, failure.Detail,
                    Action: MemoNoticeAction.RetryDictation));
            }
        }

        // =================================================================
        // Recording -> transcribing
        // =================================================================

        /// <summary>
        /// Ends the take in place and raises Completed with the transcript —
        /// nothing is inserted, rendered or sent. The audio and the remote
        /// transcription exchange happen entirely within the controller.
        /// </summary>
        public async Task DoneAsync()
        {
            // Only a Recording take can finish, so repeated calls, such as the limit arriving both
            // as a level event and as an interruption, return here once the phase is Transcribing.
            if (_phase != DictationPhase.Recording || _scope is not { } scope) return;

            // Generation, profile and token are captured now because Cancel or ResetState can
            // clear the fields during any later await.
            var gen = _generation;
            var profile = _profile;
            var ct = _cts?.Token ?? CancellationToken.None;
            // The phase changes before the first await, so capture level, PCM and live-words
            // events that arrive from here on are ignored.
            _phase = DictationPhase.Transcribing;
            Publish();

            // Whatever live words the on-device recognizer already decoded ride along —
            // the capture clip is transcribed only as a fallback.
            string? liveResult = null;
            // When FinishAsync throws, the last text pushed through the live-words Changed event
            // stands in.
            if (_liveWords != null)
            {
                try { liveResult = await _liveWords.FinishAsync(ct); }
                catch (Exception) { liveResult = _liveWordsText.Text; }
            }

            DictationTake? take;
            try
            {
                // A failed stop ends the take with a retry notice; no file path is known, so
                // nothing is deleted.
                take = await _capture.StopAsync(cancel: false);
            }
            catch (Exception ex)
            {
                if (gen != _generation) return;
                ResetState();
                var failure = VoicePlainWords.Plain(ex, "finish dictation");
                NoticePosted?.Invoke(scope, new MemoNotice(
                    MemoNoticeTone.Error, "Couldn’t Dictate", failure.Message, failure.Detail,
                    Action: MemoNoticeAction.RetryDictation));
                return;
            }

            // Cancel ran during the stop and has already reset state, so only the clip is removed.
            if (gen != _generation)
            {
                TryDeleteFile(take?.FilePath);
                return;
            }

            try
            {
                // Candidates are tried in order: the FinishAsync result, the take's own live
                // words, then the last pushed text. Each is tidied and the first that stays
                // non-blank wins; for example, a blank finish result is skipped, and a take text
                // that tidies to nothing falls through to the pushed text.
                var liveText = new[] { liveResult, take?.LiveWords, _liveWordsText.Text }
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => LiveWordsTidy.Tidy(t!, _fixes))
                    .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
                if (!string.IsNullOrWhiteSpace(liveText))
                {
                    // State is reset before Completed is raised, so handlers see Idle and may
                    // start the next take at once; the gateway transcript path keeps the same
                    // order.
                    ResetState();
                    Completed?.Invoke(scope, liveText);
                    return;
                }

                // With no usable live words and no clip on disk there is nothing to transcribe.
                if (take is null || !File.Exists(take.FilePath))
                {
                    ResetState();
                    PostNoSpeech(scope);
                    return;
                }

                if (_gateway is null)
                {
                    ResetState();
                    NoticePosted?.Invoke(scope, new MemoNotice(
                        MemoNoticeTone.Warning, "Speech-to-Text Unavailable",
                        "Turn on Speech-to-Text on your gateway or enable Windows speech recognition.",
                        Action: MemoNoticeAction.VoiceSettings));
                    return;
                }

                var config = TalkConfig.Default;
                // A failed config read keeps TalkConfig.Default, and the take goes on.
                try { config = await _gateway.ConfigAsync(profile, ct); }
                catch (Exception) { /* config unknown — fall back to the default */ }
                // A stale take returns without touching state; the finally block still deletes the
                // clip.
                if (gen != _generation) return;

                if (!config.SttEnabled)
                {
                    ResetState();
                    NoticePosted?.Invoke(scope, new MemoNotice(
                        MemoNoticeTone.Warning, "Speech-to-Text Is Off",
                        "Turn on Speech-to-Text in Voice Settings to dictate with Taltedex.",
                        Action: MemoNoticeAction.VoiceSettings));
                    return;
                }

                var bytes = await File.ReadAllBytesAsync(take.FilePath, ct);
                if (bytes.Length <= 44)                     // a WAV header without a single sample
                {
                    ResetState();
                    PostNoSpeech(scope);
                    return;
                }

                // The whole clip goes out in one request with the capture's MIME type and the
                // take's profile, and the token lets Cancel abort the wait.
                var transcript = await _gateway.TranscribeAsync(bytes, take.Mime, profile, ct);
                if (gen != _generation) return;              // user cancelled while waiting

                var cleaned = LiveWordsTidy.Tidy(transcript, _fixes);
                ResetState();
                if (string.IsNullOrWhiteSpace(cleaned))
                {
                    PostNoSpeech(scope);
                    return;
                }
                Completed?.Invoke(scope, cleaned);
            }
            catch (OperationCanceledException)
            {
                // A cancellation with a matching generation came from the caller's linked token,
                // so the take resets here; a cancellation caused by Cancel was already reset
                // there.
                if (gen == _generation) ResetState();
            }
            catch (Exception ex)
            {
                if (gen != _generation) return;
                ResetState();
                var failure = VoicePlainWords.Plain(ex, "transcribe your dictation");
                NoticePosted?.Invoke(scope, new MemoNotice(
                    MemoNoticeTone.Error, "Couldn’t Dictate", failure.Message, failure.Detail,
                    Action: MemoNoticeAction.RetryDictation));
            }
            finally
            {
                // This runs on every exit from the transcription steps, including early returns
                // and stale takes, so the clip is removed whatever the outcome.
                TryDeleteFile(take?.FilePath);
            }
        }

        /// <summary>
        /// The generation is bumped first so that any awaited step which resumes sees a mismatch.
        /// Then the token and live words are cancelled, the capture is stopped and discarded
        /// without waiting, and state returns to Idle at once; while Idle the call does nothing.
        /// </summary>
        public void Cancel()
        {
            if (!IsActive) return;
            _generation++;                  // late remote STT results lose identity
            _cts?.Cancel();
            _liveWords?.Cancel();
            _ = StopAndDiscardQuietly();
            ResetState();
        }

        public void Reset() => Cancel();

        /// <summary>
        /// Callers do not await this, so every failure is swallowed here; a successful stop deletes
        /// the returned clip.
        /// </summary>
        private async Task StopAndDiscardQuietly()
        {
            try { TryDeleteFile((await _capture.StopAsync(cancel: true))?.FilePath); }
            catch (Exception) { /* nothing to discard */ }
        }

        // =================================================================
        // Delayed "Starting" exposure
        // =================================================================

        private async Task ShowStartingAfterDelayAsync(int gen, CancellationToken ct)
        {
            // Cancel ends the wait early. After a normal finish, ResetState disposes the source
            // without cancelling it, so the delay still completes and the generation and phase
            // check keeps it from publishing.
            try { await Task.Delay(StartingDelayMs, ct); }
            catch (OperationCanceledException) { return; }
            if (gen == _generation && _phase == DictationPhase.Starting && !_startingShown)
            {
                _startingShown = true;
                Publish();
            }
        }

        // =================================================================
        // Capture signals
        // =================================================================

        private void OnCaptureLevel(double level, double seconds)
        {
            if (_phase != DictationPhase.Recording) return;

            // Level is clamped to 0..1 and seconds are kept non-negative. The window keeps the
            // newest LevelWindow frames, so 125 frames trim the oldest 5 to leave 120.
            _level = Math.Clamp(level, 0, 1);
            _seconds = Math.Max(0, seconds);
            _levels.Add(_level);
            if (_levels.Count > LevelWindow) _levels.RemoveRange(0, _levels.Count - LevelWindow);

            LevelChanged?.Invoke(_level);
            Publish();

            // DoneAsync switches to Transcribing before its first await, so later level events
            // stop at the phase check and the take ends once.
            if (_seconds >= _limitSeconds)
                _ = DoneAsync();            // the take limit ends the take — transcription begins
        }

        private void OnCapturePcm(short[] pcm)
        {
            if (_phase != DictationPhase.Recording) return;
            // PCM reaches the recognizer only while Recording, tagged with the capture's sample
            // rate.
            _liveWords?.FeedPcm(pcm, _capture.SampleRate);
        }

        private void OnCaptureInterrupted(DictationCaptureError error, string message)
        {
            // Scope is read before Cancel clears it, so the notice still goes to the take's scope.
            if (!IsActive || _scope is not { } scope) return;

            // Limit finishes the take normally, though DoneAsync ignores it unless Recording; any
            // other error discards the take and posts a warning carrying the capture's message.
            if (error == DictationCaptureError.Limit)
            {
                _ = DoneAsync();            // the take limit ends the take — transcription begins
                return;
            }

            Cancel();
            NoticePosted?.Invoke(scope, new MemoNotice(
                MemoNoticeTone.Warning, "Dictation Stopped", message,
                Action: MemoNoticeAction.RetryDictation));
        }

        private void OnLiveWordsChanged(LiveWordsText text)
        {
            // Live text is kept only while Recording, so DoneAsync's fallback is the last text
            // pushed before Transcribing.
            if (_phase != DictationPhase.Recording) return;
            _liveWordsText = text;
            Publish();
        }

        // =================================================================
        // Notices the controller owns
        // =================================================================

        private void PostMicDenied(string scope) =>
            NoticePosted?.Invoke(scope, new MemoNotice(
                MemoNoticeTone.Warning, "Microphone Access Is Off",
                $"Turn on Microphone for {MemoNotice.AppName} in Settings to dictate.",
                Action: MemoNoticeAction.OpenSettings));

        private void PostNoSpeech(string scope) =>
            NoticePosted?.Invoke(scope, new MemoNotice(
                MemoNoticeTone.Warning, "No Speech Detected",
                "Nothing was heard. Try speaking a bit closer to the microphone."));

        // =================================================================
        // State plumbing
        // =================================================================

        private void ResetState()
        {
            // The token source is disposed without being cancelled; Cancel cancels it first when a
            // take is abandoned.
            _cts?.Dispose();
            _cts = null;
            _phase = DictationPhase.Idle;
            _scope = null;
            _profile = null;
            _seconds = 0;
            _level = 0;
            _levels.Clear();
            _liveWordsText = LiveWordsText.Empty;
            _startingShown = false;
            Publish();
        }

        private void Publish() => Changed?.Invoke(State);

        private static void TryDeleteFile(string? path)
        {
            // Empty paths, missing files and files that cannot be deleted right now are all
            // ignored.
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { /* still held by the capture path */ }
            catch (UnauthorizedAccessException) { }
        }

        public void Dispose()
        {
            // Cancel runs first so that an active take is discarded before the handlers are
            // detached.
            Cancel();
            _capture.LevelChanged -= OnCaptureLevel;
            _capture.PcmCaptured -= OnCapturePcm;
            _capture.Interrupted -= OnCaptureInterrupted;
            if (_liveWords != null) _liveWords.Changed -= OnLiveWordsChanged;
        }
    }
}

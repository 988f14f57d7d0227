/*
 * Runs one spoken conversation with a chat bot, using one of two engines. In the classic engine,
 * microphone takes are turned into text by on-device live words or by the gateway. The text is
 * sent as a turn through the chat bridge, and the reply is detected when the bridge raises Changed
 * and may then be spoken aloud. In the live engines, microphone PCM streams over a transport to a
 * realtime service, and server events are translated into loop inputs. Each engine keeps an
 * immutable state record, and every input goes through a reducer that returns the next state plus
 * effects, which RunClassicEffect or RunLiveEffect then execute. Every change publishes a fresh
 * TalkState snapshot, while the host drives time through Tick and the screen through
 * ScreenChanged.
 */
using Taltedex.Core.Chat;
using Taltedex.Core.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Voice;

/// <summary>
/// Disposable because the constructor subscribes to events on the injected capture, speaker,
/// live-words and system-event sources, and Dispose removes those subscriptions after clearing any
/// session.
/// </summary>
public sealed class TalkController : IDisposable
{
    private readonly ITalkCapturing _capture;
    private readonly ITalkSpeaker _speaker;
    private readonly IPreferences _prefs;
    /// <summary>
    /// Optional gateway; without it the config stays at TalkConfig.Default, classic transcription
    /// reports a notice, and live connections fail as fatal.
    /// </summary>
    private readonly IVoiceGateway? _gateway;
    /// <summary>
    /// Creates a fresh transport for each live connect; when null, StartAsync downgrades any live
    /// engine request to Classic.
    /// </summary>
    private readonly Func<ILiveVoiceTransport>? _liveFactory;
    private readonly ILiveWordsListening? _liveWords;
    private readonly IMemoSystemEvents? _systemEvents;
    private readonly VoiceEvents _events;
    /// <summary>
    /// Injected clock used for turn timestamps, echo timing, session records and the delegation
    /// deadline.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Counts unbroken listening silence for the classic loop; Tick advances it, and speech,
    /// resume, a new start and ClearSession reset it.
    /// </summary>
    private readonly SilenceClock _silence = new();

    private ITalkChatBridge? _chat;
    private TalkSession? _session;
    /// <summary>
    /// Both loop states are kept side by side, but Status, notices and most published fields read
    /// only the one matching _engine.
    /// </summary>
    private TalkLoopState _classic = TalkLoopState.Initial;
    private LiveTalkState _live = LiveTalkState.Initial;
    private ILiveVoiceTransport? _transport;
    /// <summary>
    /// Linked to the token passed to StartAsync; the async helpers read its token when they begin,
    /// so cancelling it abandons their work quietly.
    /// </summary>
    private CancellationTokenSource? _workCts;

    /// <summary>
    /// Scope of the screen the user is looking at; when it differs from the session scope, the away
    /// pill is shown.
    /// </summary>
    private string? _visibleScope;
    /// <summary>
    /// Caption for a finished session, set in FinishSessionRecord and cleared by StartAsync and
    /// Reset.
    /// </summary>
    private string? _endedCaption;
    private double _elapsedSeconds;
    private double _level;
    private LiveWordsText _liveWordsText = LiveWordsText.Empty;
    /// <summary>
    /// Text and time of the last reply played, used to drop microphone input that is just the
    /// speaker echoing the bot.
    /// </summary>
    private string? _lastBotSpokenText;
    private DateTimeOffset? _lastBotSpokenAt;
    /// <summary>
    /// Message id of the newest reply at submit time; a reply counts as new only when the bridge's
    /// newest id differs from this.
    /// </summary>
    private string? _watchedReplyId;
    /// <summary>
    /// True from turn submission until a reply, refusal, stop or failure is seen;
    /// CheckForCompletedReply does nothing while it is false.
    /// </summary>
    private bool _awaitingReply;
    private readonly List<TalkTurn> _turns = new();
    /// <summary>
    /// Engine of the current or last session; it can differ from the stored preference, because
    /// SetPreferredEngine only switches it while idle.
    /// </summary>
    private TalkEngine _engine;
    private string? _selectedRouteId;
    private List<TalkAudioRoute> _routes = new();

    /// <summary>
    /// Seeds SpeakReplies and the engine from stored preferences and subscribes all handlers at
    /// once, so events can arrive before any session starts.
    /// </summary>
    public TalkController(
        ITalkCapturing capture,
        ITalkSpeaker speaker,
        IPreferences prefs,
        IVoiceGateway? gateway = null,
        Func<ILiveVoiceTransport>? liveFactory = null,
        ILiveWordsListening? liveWords = null,
        IMemoSystemEvents? systemEvents = null,
        VoiceEvents? events = null,
        Func<DateTimeOffset>? now = null)
    {
        _capture = capture;
        _speaker = speaker;
        _prefs = prefs;
        _gateway = gateway;
        _liveFactory = liveFactory;
        _liveWords = liveWords;
        _systemEvents = systemEvents;
        // Falls back to the process-wide VoiceEvents log when none is injected.
        _events = events ?? VoiceEvents.Shared;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _classic = _classic with { SpeakReplies = TalkPrefs.SpeakReplies(prefs) };
        _engine = TalkPrefs.Engine(prefs);

        _capture.LevelChanged += OnLevelChanged;
        _capture.SpeechStarted += OnCaptureSpeechStarted;
        _capture.TakeCompleted += OnCaptureTakeCompleted;
        _capture.BargeInDetected += OnCaptureBargeIn;
        _capture.PcmCaptured += OnCapturePcm;
        _capture.Failed += OnCaptureFailed;
        // Capture and speaker share one level handler, so the published level is whichever source
        // reported last.
        _speaker.LevelChanged += OnLevelChanged;
        if (_liveWords is not null)
        {
            _liveWords.Changed += OnLiveWordsChanged;
        }
        if (_systemEvents is not null)
        {
            _systemEvents.Raised += OnSystemEvent;
        }
    }

    public event Action<TalkState>? StateChanged;
    public event Action<double>? LevelChanged;
    public event Action? ChimeRequested;
    public event Action<TalkHaptic>? HapticRequested;
    public event Action<VoiceChatRecord>? RecordCompleted;
    public event Action<string>? ReturnToChatRequested;
    public event Action<string>? RouteSelected;

    public TalkSession? Session => _session;
    public TalkEngine PreferredEngine => TalkPrefs.Engine(_prefs);
    public IReadOnlyList<TalkTurn> Turns => _turns;
    public VoiceEvents Events => _events;

    /// <summary>
    /// Idle means no session is running; IsActive and most guards below rely on this derived value.
    /// </summary>
    public TalkStatus Status => _engine.IsLive() ? _live.Status : _classic.Status;
    public bool IsActive => Status != TalkStatus.Idle;

    public bool IsActiveIn(string scope)
        => IsActive && _session?.Scope == scope;

    public string? ActiveScope => _session?.Scope;

    /// <summary>
    /// Builds a new snapshot on each read; Publish calls this after every change, so the getter
    /// should stay cheap.
    /// </summary>
    public TalkState CurrentState
    {
        get
        {
            var status = Status;
            string? scope = _session?.Scope;
            TalkNotice? notice = _engine.IsLive() ? _live.Notice : _classic.Notice;
            bool heard = !_engine.IsLive() && _classic.HeardSpeech;
            bool silenceHint = !_engine.IsLive() && _classic.SilenceHint;
            var route = ActiveRoute;
            // Uses "Taltedex" as the display name when no session provides one.
            var botName = _session?.BotName ?? "Taltedex";
            var dock = TalkDockState.Build(
                status, botName, _engine, _elapsedSeconds,
                _liveWordsText, _classic.SpeakReplies, heard, silenceHint, notice, route);
            // The pill appears only when the session scope and visible scope are both known and
            // differ, and the session is running or still has a notice to show.
            var pill = TalkDockState.AwayPill(
                scope is not null && _visibleScope is not null && _visibleScope != scope && (status != TalkStatus.Idle || notice is not null),
                status,
                scope ?? "",
                botName,
                _elapsedSeconds,
                notice);
            return new TalkState(
                status, _engine, scope, botName, _elapsedSeconds, _level,
                _liveWordsText, _classic.SpeakReplies, heard, silenceHint,
                notice, _endedCaption, route, _routes, dock, pill);
        }
    }

    /// <summary>
    /// Route choice order: the selected id, then a route flagged active, then the first route, then
    /// null for an empty list. Example: routes [A active, B] with selection "C" yields A.
    /// </summary>
    public TalkAudioRoute? ActiveRoute =>
        _routes.FirstOrDefault(r => r.Id == _selectedRouteId)
        ?? _routes.FirstOrDefault(r => r.IsActive)
        ?? _routes.FirstOrDefault();

    /// <summary>
    /// Copies the incoming list; a selection made earlier is kept even if the new list lacks it,
    /// and ActiveRoute then falls back.
    /// </summary>
    public void SetRoutes(IReadOnlyList<TalkAudioRoute> routes)
    {
        _routes = routes.ToList();
        if (_selectedRouteId is null)
        {
            // Seeds the selection only the first time, preferring the route the platform marks
            // active.
            _selectedRouteId = _routes.FirstOrDefault(r => r.IsActive)?.Id
                ?? _routes.FirstOrDefault()?.Id;
        }
        Publish();
    }

    public void SelectRoute(string routeId)
    {
        _selectedRouteId = routeId;
        // Rewrites IsActive so at most the matching route is flagged; an unknown id leaves none
        // flagged and ActiveRoute falls back to the first route.
        _routes = _routes.Select(r => r with { IsActive = r.Id == routeId }).ToList();
        RouteSelected?.Invoke(routeId);
        Publish();
    }

    public void ScreenChanged(string? visibleScope)
    {
        // Skips publishing when the visible scope has not changed.
        if (_visibleScope == visibleScope) return;
        _visibleScope = visibleScope;
        Publish();
    }

    public void RequestReturnToChat()
    {
        if (_session?.Scope is { } scope)
        {
            ReturnToChatRequested?.Invoke(scope);
        }
    }

    /// <summary>
    /// Always persists the preference, but a running session keeps its engine until the next
    /// StartAsync reads the preference again.
    /// </summary>
    public void SetPreferredEngine(TalkEngine engine)
    {
        TalkPrefs.SetEngine(_prefs, engine);
        if (!IsActive)
        {
            _engine = engine;
        }
        Publish();
    }

    public void SetSpeakReplies(bool on)
    {
        TalkPrefs.SetSpeakReplies(_prefs, on);
        // Classic sessions route the change through the reducer so it can react; under a live
        // engine the classic state is edited directly, since no classic loop is running.
        if (!_engine.IsLive())
        {
            DispatchClassic(new TalkLoopInput.SetSpeakReplies(on));
        }
        else
        {
            _classic = _classic with { SpeakReplies = on };
            Publish();
        }
    }

    /// <summary>
    /// Order matters: end any old session, reset per-session fields, replace the cancellation
    /// source, attach the chat, fetch config, pick the engine, create the session, then dispatch
    /// the first input.
    /// </summary>
    public async Task StartAsync(ITalkChatBridge chat, TalkEngine? requestedEngine = null, CancellationToken ct = default)
    {
        if (IsActive)
        {
            // An existing session is ended with Replaced before any field is reset, so its record
            // still reports its own elapsed time and turn count.
            End(TalkEnd.Replaced);
        }
        _endedCaption = null;
        _elapsedSeconds = 0;
        _level = 0;
        _liveWordsText = LiveWordsText.Empty;
        _turns.Clear();
        _silence.Reset();
        _awaitingReply = false;
        _lastBotSpokenText = null;
        _lastBotSpokenAt = null;
        // Cancels work left from an earlier session before linking a new source to the caller's
        // token.
        _workCts?.Cancel();
        _workCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        AttachChat(chat);

        TalkConfig config = TalkConfig.Default;
        if (_gateway is not null)
        {
            try
            {
                // A failing config fetch is only logged; the session continues with
                // TalkConfig.Default.
                config = await _gateway.ConfigAsync(chat.Profile, _workCts.Token);
            }
            catch (Exception ex)
            {
                _events.Record($"talk config fallback: {ex.GetType().Name}");
            }
        }

        // An explicit engine overrides the preference; each live engine drops to Classic when the
        // config does not offer it or no transport factory exists.
        var desired = requestedEngine ?? TalkPrefs.Engine(_prefs);
        if (desired == TalkEngine.GptLive && (!config.LiveOffered || _liveFactory is null))
        {
            desired = TalkEngine.Classic;
        }
        if (desired == TalkEngine.GrokLive && (!config.GrokOffered || _liveFactory is null))
        {
            desired = TalkEngine.Classic;
        }
        _engine = desired;

        // The session keeps the fetched config; TTS on/off and the voice name are read from it
        // later in SpeakClassicAsync.
        _session = new TalkSession(chat.Scope, chat.Profile, chat.BotName, desired, _now(), config);
        _visibleScope = chat.Scope;
        _events.Record($"talk start engine={desired.Key()}");

        // Classic needs gateway speech-to-text or available on-device live words; with neither,
        // the loop gets StartFailed with the SttOff notice and capture never starts.
        if (!desired.IsLive() && !config.SttEnabled && (_liveWords is null || !_liveWords.IsAvailable))
        {
            DispatchClassic(new TalkLoopInput.StartFailed(TalkNotice.SttOff()));
            return;
        }

        if (desired.IsLive())
        {
            // Records whether the classic engine could take over, by the same check used just
            // above.
            _live = LiveTalkState.Initial with
            {
                CanFallbackToClassic = config.SttEnabled || (_liveWords?.IsAvailable ?? false),
            };
            DispatchLive(new LiveTalkInput.Connect());
        }
        else
        {
            // Starts from a clean classic state, re-reading SpeakReplies in case it changed
            // between sessions.
            _classic = TalkLoopState.Initial with { SpeakReplies = TalkPrefs.SpeakReplies(_prefs) };
            DispatchClassic(new TalkLoopInput.Start());
        }
    }

    public void ToggleMute()
    {
        // Muting does nothing without an active session.
        if (!IsActive) return;
        if (_engine.IsLive()) DispatchLive(new LiveTalkInput.MuteToggle());
        else DispatchClassic(new TalkLoopInput.MuteToggle());
    }

    public void SendNow()
    {
        // Sending early applies only to the classic loop; live sessions ignore it.
        if (_engine.IsLive()) return;
        DispatchClassic(new TalkLoopInput.SendNow());
    }

    public void Interrupt()
    {
        if (_engine.IsLive()) DispatchLive(new LiveTalkInput.Interrupt());
        else DispatchClassic(new TalkLoopInput.StopCurrent());
    }

    public void StopCurrent() => Interrupt();

    /// <summary>
    /// Live sessions reconnect; a stopped classic session is restarted from scratch with the
    /// Classic engine, which clears turns and elapsed time; otherwise the silence clock restarts
    /// and the loop resumes.
    /// </summary>
    public async Task ResumeAsync()
    {
        if (_session is null || _chat is null) return;
        if (_engine.IsLive())
        {
            DispatchLive(new LiveTalkInput.Connect());
            return;
        }
        if (_classic.Status == TalkStatus.Stopped)
        {
            await StartAsync(_chat, TalkEngine.Classic);
            return;
        }
        _silence.Reset();
        DispatchClassic(new TalkLoopInput.Resume());
    }

    /// <summary>
    /// A loop that has stopped keeps its session while a notice is shown; dismissing that notice is
    /// what clears the session.
    /// </summary>
    public void DismissNotice()
    {
        if (_engine.IsLive())
        {
            _live = _live with { Notice = null };
            if (_live.Status == TalkStatus.Stopped) ClearSession();
        }
        else
        {
            _classic = _classic with { Notice = null };
            if (_classic.Status == TalkStatus.Stopped) ClearSession();
        }
        Publish();
    }

    /// <summary>
    /// Returns true only when the typed text was a stop word in the active scope and the session
    /// was ended; false tells the caller to send the text normally.
    /// </summary>
    public bool InterceptTypedSend(string scope, string typed)
    {
        if (!IsActiveIn(scope)) return false;
        if (!TalkStopWord.IsTypedStop(typed)) return false;
        End(TalkEnd.TypedStop);
        return true;
    }

    /// <summary>
    /// Classic only: a pending question auto-mutes the loop, and when the question clears the loop
    /// resumes only if it is still Waiting.
    /// </summary>
    public void NoteExternalQuestion(bool waiting)
    {
        if (!IsActive || _engine.IsLive()) return;
        if (waiting)
        {
            DispatchClassic(new TalkLoopInput.AutoMute(TalkPauseCause.Question));
            return;
        }
        if (_classic.Status == TalkStatus.Waiting)
        {
            DispatchClassic(new TalkLoopInput.Resume());
        }
    }

    /// <summary>
    /// Driven by the host's timer. Non-positive steps, idle and stopped sessions are ignored, and
    /// elapsed time freezes while Paused. Example: dt 0.5 while Listening adds 0.5 s to elapsed
    /// time and to the silence clock.
    /// </summary>
    public void Tick(double dtSeconds)
    {
        if (dtSeconds <= 0) return;
        var status = Status;
        if (status == TalkStatus.Idle || status == TalkStatus.Stopped) return;
        if (status != TalkStatus.Paused)
        {
            _elapsedSeconds += dtSeconds;
        }
        if (!_engine.IsLive())
        {
            // Silence is counted only while listening before any speech was heard in the current
            // take.
            bool listening = _classic.Status == TalkStatus.Listening && !_classic.HeardSpeech;
            var signal = _silence.Advance(dtSeconds, listening);
            if (signal == SilenceSignal.Hint) DispatchClassic(new TalkLoopInput.SilenceHint());
            else if (signal == SilenceSignal.Pause) DispatchClassic(new TalkLoopInput.SilencePause());
        }
        // Publishes on every tick, so subscribers see the elapsed time advance even when nothing
        // else changed.
        Publish();
    }

    public void End(TalkEnd reason = TalkEnd.User)
    {
        // Runs when a session is active or still held, for example a stopped session keeping a
        // notice, so End can still finish its record.
        if (!IsActive && _session is null) return;
        _events.Record($"talk end reason={reason}");
        if (_engine.IsLive()) DispatchLive(new LiveTalkInput.End(reason));
        else DispatchClassic(new TalkLoopInput.End(reason));
    }

    public void Reset()
    {
        // Ends a running session as SignedOut, then clears everything, including a lingering
        // stopped session and the ended caption.
        if (IsActive) End(TalkEnd.SignedOut);
        _endedCaption = null;
        ClearSession();
        Publish();
    }

    /// <summary>
    /// Stores the reducer's state and publishes before running effects, so listeners see the new
    /// state first; effects may dispatch again, nesting further reductions.
    /// </summary>
    private void DispatchClassic(TalkLoopInput input)
    {
        var (next, effects) = TalkLoop.Reduce(_classic, input);
        _classic = next;
        Publish();
        foreach (var effect in effects)
        {
            RunClassicEffect(effect);
        }
    }

    private void RunClassicEffect(TalkLoopEffect effect)
    {
        switch (effect)
        {
            case TalkLoopEffect.StartCapture:
                // Fire-and-forget; the helper catches its own failures and reports them back as
                // loop inputs.
                _ = StartClassicCaptureAsync();
                break;
            case TalkLoopEffect.StopCapture:
                _capture.Stop();
                _liveWords?.Cancel();
                break;
            case TalkLoopEffect.FlushCapture:
                // A synchronous flush yields the take directly, and it goes through the same echo
                // and stop-word filtering as a completed take.
                if (_capture.FlushNow() is { } take)
                {
                    HandleTake(take);
                }
                break;
            case TalkLoopEffect.Transcribe { Wav: var wav }:
                _ = TranscribeClassicAsync(wav);
                break;
            case TalkLoopEffect.SubmitTurn { Text: var text }:
                _ = SubmitClassicTurnAsync(text);
                break;
            case TalkLoopEffect.Speak { Text: var text }:
                _ = SpeakClassicAsync(text);
                break;
            case TalkLoopEffect.StopSpeech:
                _speaker.Stop();
                break;
            case TalkLoopEffect.StopTurn:
                // Clearing the flag first keeps a reply that arrives after the stop from being
                // spoken.
                _awaitingReply = false;
                if (_chat is not null)
                {
                    _ = _chat.StopTurnAsync();
                }
                break;
            case TalkLoopEffect.PlayChime:
                ChimeRequested?.Invoke();
                break;
            case TalkLoopEffect.Haptic { Kind: var kind }:
                HapticRequested?.Invoke(kind);
                break;
            case TalkLoopEffect.RecordEnded { Reason: var reason }:
                FinishSessionRecord(reason);
                break;
        }
    }

    /// <summary>
    /// Unmutes, disables barge-in while listening (SpeakClassicAsync re-enables it), starts capture
    /// and then live words, and reports Started only if the loop is still Starting or Paused, so a
    /// session ended meanwhile stays ended.
    /// </summary>
    private async Task StartClassicCaptureAsync()
    {
        var ct = _workCts?.Token ?? CancellationToken.None;
        try
        {
            _capture.IsMuted = false;
            _capture.BargeInEnabled = false;
            await _capture.StartAsync(ct);
            if (_liveWords is { IsAvailable: true })
            {
                _liveWordsText = LiveWordsText.Empty;
                await _liveWords.StartAsync(ct);
            }
            if (_classic.Status is TalkStatus.Starting or TalkStatus.Paused)
            {
                DispatchClassic(new TalkLoopInput.Started());
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (TalkCaptureException ex)
        {
            // A permission denial gets its dedicated notice; any other capture error becomes a
            // MicFailed notice offering Retry with auto-resume.
            var notice = ex.Error == TalkCaptureError.PermissionDenied
                ? TalkNotice.MicDenied()
                : new TalkNotice(
                    TalkNoticeKind.MicFailed,
                    "Couldn’t Use the Microphone",
                    ex.Message,
                    null,
                    TalkNoticeAction.Retry,
                    AutoResume: true);
            DispatchClassic(new TalkLoopInput.StartFailed(notice));
        }
        catch (Exception ex)
        {
            DispatchClassic(new TalkLoopInput.StartFailed(
                TalkNotice.FromFailure(VoicePlainWords.Plain(ex, "start the microphone"), true)));
        }
    }

    /// <summary>
    /// Sends a take to the gateway for speech-to-text and feeds the result through HandleHeardText;
    /// without a gateway the loop gets a notice that offers Retry but does not auto-resume.
    /// </summary>
    private async Task TranscribeClassicAsync(byte[] wav)
    {
        var ct = _workCts?.Token ?? CancellationToken.None;
        if (_gateway is null)
        {
            DispatchClassic(new TalkLoopInput.TranscribeFailed(new TalkNotice(
                TalkNoticeKind.SttOff,
                "Transcription Unavailable",
                "No voice gateway is connected.",
                null,
                TalkNoticeAction.Retry,
                AutoResume: false)));
            return;
        }
        try
        {
            var text = await _gateway.TranscribeAsync(wav, "audio/wav", _session?.Profile, ct);
            HandleHeardText(text);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            var failure = VoicePlainWords.Plain(ex, "transcribe what you said");
            var notice = TalkNotice.FromFailure(failure, false);
            DispatchClassic(new TalkLoopInput.TranscribeFailed(notice));
        }
    }

    /// <summary>
    /// Prefers on-device words when present. An echo is dropped without telling the loop, a stop
    /// phrase ends the session, and otherwise both the audio and the words go to the loop; with no
    /// words only the audio goes.
    /// </summary>
    private void HandleTake(TalkTake take)
    {
        if (!string.IsNullOrWhiteSpace(take.LiveWords))
        {
            var words = take.LiveWords.Trim();
            if (ShouldIgnoreAsEcho(words))
            {
                _events.Record("talk echo dropped (live words)");
                return;
            }
            if (TalkStopWord.IsStopPhrase(words, _session?.BotName))
            {
                End(TalkEnd.SpokenStop);
                return;
            }
            DispatchClassic(new TalkLoopInput.TakeReady(take.WavBytes, words));
            return;
        }
        DispatchClassic(new TalkLoopInput.TakeReady(take.WavBytes, null));
    }

    /// <summary>
    /// Blank text and echoes are reported as an empty transcription so the loop can move on; a stop
    /// phrase ends the session instead.
    /// </summary>
    private void HandleHeardText(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0 || ShouldIgnoreAsEcho(trimmed))
        {
            if (trimmed.Length > 0) _events.Record("talk echo dropped (gateway stt)");
            DispatchClassic(new TalkLoopInput.TranscribeDone(""));
            return;
        }
        if (TalkStopWord.IsStopPhrase(trimmed, _session?.BotName))
        {
            End(TalkEnd.SpokenStop);
            return;
        }
        DispatchClassic(new TalkLoopInput.TranscribeDone(trimmed));
    }

    /// <summary>
    /// Echo checks need both the last spoken text and its time; TalkEcho decides using the seconds
    /// since that time.
    /// </summary>
    private bool ShouldIgnoreAsEcho(string heard)
    {
        if (_lastBotSpokenText is null || _lastBotSpokenAt is null) return false;
        var elapsed = (_now() - _lastBotSpokenAt.Value).TotalSeconds;
        return TalkEcho.IsEcho(heard, _lastBotSpokenText, elapsed);
    }

    /// <summary>
    /// Records the user turn, notes the newest reply id before sending, and marks the reply as
    /// awaited. A refusal counts as an empty reply; otherwise the reply is checked at once in case
    /// it already finished, and later checks come from the bridge's Changed event.
    /// </summary>
    private async Task SubmitClassicTurnAsync(string text)
    {
        if (_chat is null) return;
        var ct = _workCts?.Token ?? CancellationToken.None;
        _turns.Add(new TalkTurn("user", text, _now()));
        _liveWordsText = LiveWordsText.Empty;
        _watchedReplyId = _chat.NewestReply()?.MessageId;
        _awaitingReply = true;
        Publish();
        try
        {
            var outcome = await _chat.SendTurnAsync(text, ct);
            if (outcome == SendOutcome.Refused)
            {
                _awaitingReply = false;
                DispatchClassic(new TalkLoopInput.ReplyEmpty());
                return;
            }
            CheckForCompletedReply();
        }
        catch (OperationCanceledException)
        {
            _awaitingReply = false;
        }
        catch (Exception ex)
        {
            _awaitingReply = false;
            var failure = VoicePlainWords.Plain(ex, "send your message");
            DispatchClassic(new TalkLoopInput.Pause(TalkPauseCause.Disconnected,
                TalkNotice.FromFailure(failure, false)));
        }
    }

    /// <summary>
    /// Accepts a reply only when awaiting, the bridge is idle, the newest reply is complete and its
    /// id differs from the watched one. Example: watched "m7" and newest "m7" means keep waiting;
    /// newest "m8" with text " Hi " yields the assistant turn "Hi".
    /// </summary>
    private void CheckForCompletedReply()
    {
        if (!_awaitingReply || _chat is null || _chat.IsBusy) return;
        var newest = _chat.NewestReply();
        if (newest is null || newest.Pending) return;
        if (newest.MessageId == _watchedReplyId) return;
        _awaitingReply = false;
        _watchedReplyId = newest.MessageId;
        var text = newest.Text.Trim();
        if (text.Length == 0)
        {
            DispatchClassic(new TalkLoopInput.ReplyEmpty());
            return;
        }
        _turns.Add(new TalkTurn("assistant", text, _now()));
        DispatchClassic(new TalkLoopInput.ReplyReady(text));
    }

    /// <summary>
    /// Sets the echo reference before playback, so input heard while speaking is filtered, and
    /// enables barge-in. Gateway TTS is used only when the session config enables it; otherwise a
    /// null delegate is passed to the speaker.
    /// </summary>
    private async Task SpeakClassicAsync(string text)
    {
        var ct = _workCts?.Token ?? CancellationToken.None;
        _lastBotSpokenText = text;
        _lastBotSpokenAt = _now();
        _capture.BargeInEnabled = true;

        Func<string, CancellationToken, Task<SpeechClip>>? tts = null;
        if (_gateway is not null && (_session?.Config.TtsEnabled ?? false))
        {
            tts = (t, token) => _gateway.SpeakAsync(t, _session.Config.VoiceName, _session.Profile, token);
        }

        try
        {
            DispatchClassic(new TalkLoopInput.SpeechStarted());
            var outcome = await _speaker.SpeakAsync(text, tts, ct);
            // The echo window is re-based to the end of playback, since the tail of the reply is
            // what the microphone may still catch.
            _lastBotSpokenAt = _now();
            // Outcomes other than Completed and Failed dispatch nothing; the loop learns of them
            // through its own inputs, such as a barge-in or a stop.
            if (outcome == TalkSpeechOutcome.Completed)
            {
                DispatchClassic(new TalkLoopInput.SpeechFinished());
            }
            else if (outcome == TalkSpeechOutcome.Failed)
            {
                DispatchClassic(new TalkLoopInput.SpeechFailed(new TalkNotice(
                    TalkNoticeKind.SpeechFailed,
                    "Couldn’t Play Reply",
                    "The voice reply couldn’t be played.",
                    null,
                    TalkNoticeAction.Resume,
                    AutoResume: false)));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            var failure = VoicePlainWords.Plain(ex, "play the voice reply");
            DispatchClassic(new TalkLoopInput.SpeechFailed(TalkNotice.FromFailure(failure, false)));
        }
    }

    /// <summary>
    /// Same pattern as DispatchClassic: store the state, publish, then run the effects in order,
    /// possibly re-entering.
    /// </summary>
    private void DispatchLive(LiveTalkInput input)
    {
        var (next, effects) = LiveTalkLoop.Reduce(_live, input);
        _live = next;
        Publish();
        foreach (var effect in effects)
        {
            RunLiveEffect(effect);
        }
    }

    private void RunLiveEffect(LiveTalkEffect effect)
    {
        switch (effect)
        {
            case LiveTalkEffect.OpenTransport:
                _ = OpenLiveTransportAsync();
                break;
            case LiveTalkEffect.CloseTransport:
                CloseLiveTransport();
                break;
            case LiveTalkEffect.StartMic:
                _ = StartLiveMicAsync();
                break;
            case LiveTalkEffect.StopMic:
                _capture.Stop();
                break;
            case LiveTalkEffect.PlayPcm { Pcm24k: var pcm }:
                // Chunks arrive at 24 kHz and are queued on the speaker.
                _speaker.PlayPcmChunk(pcm);
                break;
            case LiveTalkEffect.FlushAudio:
                _speaker.FlushPcm();
                break;
            case LiveTalkEffect.CancelResponse:
                if (_transport is not null)
                {
                    // Cancelling a response needs an open transport; without one the effect is
                    // dropped.
                    _ = SendControlQuietly(_transport, LiveVoiceWire.ResponseCancel());
                }
                break;
            case LiveTalkEffect.RunDelegation { CallId: var callId, Prompt: var prompt }:
                _ = RunLiveDelegationAsync(callId, prompt);
                break;
            case LiveTalkEffect.SendToolResult { CallId: var callId, Result: var result }:
                if (_transport is not null)
                {
                    // After the tool output, response.create is sent so the model continues
                    // speaking with the result.
                    _ = SendControlQuietly(_transport, LiveVoiceWire.FunctionCallOutput(callId, result));
                    _ = SendControlQuietly(_transport, LiveVoiceWire.ResponseCreate());
                }
                break;
            case LiveTalkEffect.SwitchToClassic { Reason: var reason }:
                FallbackToClassic(reason);
                break;
            case LiveTalkEffect.PlayChime:
                ChimeRequested?.Invoke();
                break;
            case LiveTalkEffect.Haptic { Kind: var kind }:
                HapticRequested?.Invoke(kind);
                break;
            case LiveTalkEffect.RecordEnded { Reason: var reason }:
                FinishSessionRecord(reason);
                break;
        }
    }

    /// <summary>
    /// Needs the gateway, factory, session and chat, otherwise it reports a fatal disconnect. The
    /// instructions embed the last 10 chat messages, with a limit of 4000 passed to
    /// BuildHistoryContext, plus a note from up to 6 earlier turns when reconnecting mid-session.
    /// </summary>
    private async Task OpenLiveTransportAsync()
    {
        var ct = _workCts?.Token ?? CancellationToken.None;
        if (_gateway is null || _liveFactory is null || _session is null || _chat is null)
        {
            DispatchLive(new LiveTalkInput.Disconnected("Live voice isn’t configured.", Fatal: true));
            return;
        }
        try
        {
            var voice = TalkPrefs.LiveVoice(_prefs, _engine);
            string history = LiveVoiceWire.BuildHistoryContext(_chat.RecentHistory(10), 4000);
            if (_turns.Count > 0)
            {
                var note = LiveTalkResume.BuildNote(_turns, 6);
                var merged = string.IsNullOrEmpty(history) ? note : $"{history}\n\n{note}";
                history = merged;
            }
            var instructions = LiveVoiceWire.DelegationPrompt(_session.BotName, history);
            VoiceLease? gptLease = null;
            GrokLiveSession? grokSession = null;
            if (_engine == TalkEngine.GrokLive)
            {
                grokSession = await _gateway.GrokSessionAsync(_session.Profile, voice, ct);
            }
            else
            {
                gptLease = await _gateway.LiveSessionAsync(_session.Profile, voice, ct);
            }

            // The transport is subscribed and stored before ConnectAsync, so early events are
            // handled and CloseLiveTransport can close a connect still in progress.
            var transport = _liveFactory();
            transport.EventReceived += OnLiveServerEvent;
            _transport = transport;
            await transport.ConnectAsync(_engine, gptLease, grokSession, instructions, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            var failure = VoicePlainWords.Plain(ex, "connect live voice");
            // Connection failures are fatal only when the failure is not retryable.
            DispatchLive(new LiveTalkInput.Disconnected(failure.Message, Fatal: !failure.Retryable));
        }
    }

    /// <summary>
    /// Live mic start only unmutes and starts capture; barge-in is left alone, and any failure
    /// other than cancellation is treated as fatal.
    /// </summary>
    private async Task StartLiveMicAsync()
    {
        var ct = _workCts?.Token ?? CancellationToken.None;
        try
        {
            _capture.IsMuted = false;
            await _capture.StartAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            var failure = VoicePlainWords.Plain(ex, "start the microphone");
            DispatchLive(new LiveTalkInput.Disconnected(failure.Message, Fatal: true));
        }
    }

    private void OnLiveServerEvent(LiveServerEvent ev)
    {
        switch (ev)
        {
            case LiveServerEvent.SessionReady:
                DispatchLive(new LiveTalkInput.Connected());
                break;
            case LiveServerEvent.SpeechStarted:
                DispatchLive(new LiveTalkInput.UserSpeechStarted());
                break;
            case LiveServerEvent.SpeechStopped:
                DispatchLive(new LiveTalkInput.UserSpeechStopped());
                break;
            case LiveServerEvent.UserTranscriptDelta d:
                // Deltas are appended to the pending text and trimmed, while the settled part is
                // kept unchanged.
                _liveWordsText = new LiveWordsText(_liveWordsText.Settled, (_liveWordsText.Pending + d.Text).Trim());
                Publish();
                break;
            // A final transcript clears the partial words; a stop phrase ends the session before
            // any turn is recorded, and blank finals are still dispatched but not recorded.
            case LiveServerEvent.UserTranscriptFinal f:
                _liveWordsText = LiveWordsText.Empty;
                if (!string.IsNullOrWhiteSpace(f.Text))
                {
                    if (TalkStopWord.IsStopPhrase(f.Text, _session?.BotName))
                    {
                        End(TalkEnd.SpokenStop);
                        break;
                    }
                    _turns.Add(new TalkTurn("user", f.Text, _now()));
                }
                DispatchLive(new LiveTalkInput.UserTranscript(f.Text, true));
                break;
            case LiveServerEvent.AssistantAudioDelta a:
                DispatchLive(new LiveTalkInput.AssistantAudio(a.Pcm24k));
                break;
            case LiveServerEvent.AssistantTextDelta t:
                DispatchLive(new LiveTalkInput.AssistantTextDelta(t.Text));
                break;
            case LiveServerEvent.AssistantDone done:
                if (!string.IsNullOrWhiteSpace(done.FullText))
                {
                    _turns.Add(new TalkTurn("assistant", done.FullText, _now()));
                }
                DispatchLive(new LiveTalkInput.AssistantDone(done.FullText));
                break;
            // Only the stop and ask-agent actions are handled; any other parsed action is ignored
            // and gets no tool result.
            case LiveServerEvent.FunctionCall fc:
            {
                var (action, prompt) = GrokLiveCalls.ParseCall(fc.Name, fc.ArgumentsJson);
                if (action == GrokAction.StopConversation)
                {
                    End(TalkEnd.SpokenStop);
                    break;
                }
                if (action == GrokAction.AskAgent)
                {
                    DispatchLive(new LiveTalkInput.DelegateRequest(fc.CallId, prompt));
                }
                break;
            }
            case LiveServerEvent.Error err:
                DispatchLive(new LiveTalkInput.Disconnected(err.Message, err.Fatal));
                break;
            case LiveServerEvent.Closed closed:
                // A plain close is non-fatal and gets a default message when the server gave no
                // reason.
                DispatchLive(new LiveTalkInput.Disconnected(closed.Reason ?? "Live voice connection closed.", Fatal: false));
                break;
        }
    }

    /// <summary>
    /// Sends the prompt as a chat turn, then polls every 150 ms for up to 45 s for a new, complete
    /// reply from an idle bridge. The reply is cleaned for speech before being returned as the tool
    /// result; on timeout a still-working message is returned instead.
    /// </summary>
    private async Task RunLiveDelegationAsync(string callId, string prompt)
    {
        if (_chat is null || string.IsNullOrWhiteSpace(prompt))
        {
            // A missing chat or blank prompt still answers the call, so the model is not left
            // waiting for a result.
            DispatchLive(new LiveTalkInput.DelegateFinished(callId, "Nothing to run."));
            return;
        }
        var ct = _workCts?.Token ?? CancellationToken.None;
        try
        {
            var before = _chat.NewestReply()?.MessageId;
            await _chat.SendTurnAsync(prompt, ct);
            var deadline = _now().AddSeconds(45);
            while (_now() < deadline && !ct.IsCancellationRequested)
            {
                var reply = _chat.NewestReply();
                if (!_chat.IsBusy && reply is not null && !reply.Pending && reply.MessageId != before)
                {
                    DispatchLive(new LiveTalkInput.DelegateFinished(callId, SpeechText.SanitizeForSpeech(reply.Text)));
                    return;
                }
                await Task.Delay(150, ct);
            }
            DispatchLive(new LiveTalkInput.DelegateFinished(callId, "The agent is still working on that."));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            var failure = VoicePlainWords.Plain(ex, "run that request");
            DispatchLive(new LiveTalkInput.DelegateFinished(callId, "Error: " + failure.Message));
        }
    }

    /// <summary>
    /// Switches the engine and the session record to Classic, resets the classic state with a
    /// notice explaining the fallback, and starts the classic loop.
    /// </summary>
    private void FallbackToClassic(string reason)
    {
        _events.Record($"talk fallback to classic: {reason}");
        _engine = TalkEngine.Classic;
        if (_session is not null)
        {
            _session = _session with { Engine = TalkEngine.Classic };
        }
        _classic = TalkLoopState.Initial with
        {
            SpeakReplies = TalkPrefs.SpeakReplies(_prefs),
            Notice = TalkNotice.LiveFallback(reason),
        };
        DispatchClassic(new TalkLoopInput.Start());
    }

    /// <summary>
    /// Clears the field and unsubscribes before disposing, so a second call does nothing and events
    /// raised during disposal are not handled.
    /// </summary>
    private void CloseLiveTransport()
    {
        var transport = _transport;
        if (transport is null) return;
        _transport = null;
        transport.EventReceived -= OnLiveServerEvent;
        _ = transport.DisposeAsync();
    }

    /// <summary>
    /// Control messages are best effort; send errors are dropped.
    /// </summary>
    private static async Task SendControlQuietly(ILiveVoiceTransport transport, string json)
    {
        try
        {
            await transport.SendControlAsync(json);
        }
        catch
        {
        }
    }

    private void OnLevelChanged(double level)
    {
        _level = level;
        LevelChanged?.Invoke(level);
    }

    /// <summary>
    /// Detected speech restarts the silence clock for both engines, but only the classic loop is
    /// told about it.
    /// </summary>
    private void OnCaptureSpeechStarted()
    {
        _silence.Reset();
        if (!_engine.IsLive()) DispatchClassic(new TalkLoopInput.SpeechDetected());
    }

    private void OnCaptureTakeCompleted(TalkTake take)
    {
        if (_engine.IsLive()) return;
        var merged = take;
        // A take with no words of its own borrows the live words shown so far.
        if (string.IsNullOrWhiteSpace(take.LiveWords) && !_liveWordsText.IsEmpty)
        {
            merged = take with { LiveWords = _liveWordsText.Text };
        }
        HandleTake(merged);
    }

    private void OnCaptureBargeIn()
    {
        if (!_engine.IsLive()) DispatchClassic(new TalkLoopInput.BargeIn());
    }

    /// <summary>
    /// Audio goes to the transport only for a live engine with an open, unmuted transport. It is
    /// resampled to 24 kHz and copied as 16-bit samples, so 1,024 samples become 2,048 bytes.
    /// Classic sessions feed the on-device recognizer instead.
    /// </summary>
    private void OnCapturePcm(short[] pcm)
    {
        if (_engine.IsLive() && _transport is { } transport && !_live.IsMuted)
        {
            var sampleRate = _capture.SampleRate;
            var out24 = sampleRate == 24_000 ? pcm : TalkWave.ResampleLinear(pcm, sampleRate, 24_000);
            var bytes = new byte[out24.Length * 2];
            Buffer.BlockCopy(out24, 0, bytes, 0, bytes.Length);
            _ = SendAudioQuietly(transport, bytes);
        }
        else if (!_engine.IsLive() && _liveWords is not null)
        {
            _liveWords.FeedPcm(pcm, _capture.SampleRate);
        }
    }

    /// <summary>
    /// Audio frames are best effort; a failed send is dropped without stopping capture.
    /// </summary>
    private static async Task SendAudioQuietly(ILiveVoiceTransport transport, byte[] bytes)
    {
        try
        {
            await transport.SendAudioAsync(bytes);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A live session treats any capture failure as a fatal disconnect using the raw message; a
    /// classic session pauses with a notice matched to the error kind.
    /// </summary>
    private void OnCaptureFailed(TalkCaptureError error, string message)
    {
        var notice = error switch
        {
            TalkCaptureError.PermissionDenied => TalkNotice.MicDenied(),
            TalkCaptureError.MeterStalled => new TalkNotice(
                TalkNoticeKind.MeterLost,
                "Microphone Stopped",
                message,
                null,
                TalkNoticeAction.Resume,
                AutoResume: false),
            _ => new TalkNotice(
                TalkNoticeKind.MicFailed,
                "Microphone Stopped",
                message,
                null,
                TalkNoticeAction.Resume,
                AutoResume: false),
        };
        if (_engine.IsLive())
        {
            DispatchLive(new LiveTalkInput.Disconnected(message, Fatal: true));
        }
        else
        {
            DispatchClassic(new TalkLoopInput.Pause(TalkPauseCause.Interrupted, notice));
        }
    }

    private void OnLiveWordsChanged(LiveWordsText text)
    {
        _liveWordsText = text;
        Publish();
    }

    /// <summary>
    /// Ignored when idle. An interruption mutes a live session, toggling only when not already
    /// muted, or pauses the classic loop; a lost device route pauses only classic sessions.
    /// </summary>
    private void OnSystemEvent(MemoSystemEvent ev)
    {
        if (!IsActive) return;
        switch (ev)
        {
            case MemoSystemEvent.InterruptionBegan:
                if (_engine.IsLive())
                {
                    if (!_live.IsMuted) DispatchLive(new LiveTalkInput.MuteToggle());
                }
                else
                {
                    DispatchClassic(new TalkLoopInput.Pause(TalkPauseCause.Interrupted, TalkNotice.Interrupted()));
                }
                break;
            case MemoSystemEvent.OldDeviceUnavailable:
                if (!_engine.IsLive())
                {
                    DispatchClassic(new TalkLoopInput.Pause(TalkPauseCause.RouteLost, TalkNotice.RouteLost()));
                }
                break;
        }
    }

    /// <summary>
    /// Each change to the chat may be the awaited reply finishing, so classic sessions check again.
    /// </summary>
    private void OnChatChanged()
    {
        if (!_engine.IsLive())
        {
            CheckForCompletedReply();
        }
    }

    private void AttachChat(ITalkChatBridge chat)
    {
        // Detaching first keeps at most one Changed subscription.
        DetachChat();
        _chat = chat;
        _chat.Changed += OnChatChanged;
    }

    private void DetachChat()
    {
        if (_chat is null) return;
        _chat.Changed -= OnChatChanged;
        _chat = null;
    }

    /// <summary>
    /// Snapshots the session, elapsed time and turn count before ClearSession drops the session; a
    /// record is raised only when a session existed.
    /// </summary>
    private void FinishSessionRecord(TalkEnd reason)
    {
        var session = _session;
        var elapsed = _elapsedSeconds;
        var turnCount = _turns.Count;
        _endedCaption = VoiceChatRecord.EndedCaption(elapsed);
        ClearSession();
        if (session is not null)
        {
            var record = new VoiceChatRecord(
                session.Scope,
                session.BotName,
                session.Engine,
                session.StartedAt,
                _now(),
                elapsed,
                turnCount,
                reason);
            RecordCompleted?.Invoke(record);
        }
        Publish();
    }

    /// <summary>
    /// Stops all session work and devices, but leaves turns, elapsed time and both loop states in
    /// place, so they stay readable after the end until StartAsync resets them.
    /// </summary>
    private void ClearSession()
    {
        _workCts?.Cancel();
        _workCts?.Dispose();
        _workCts = null;
        CloseLiveTransport();
        _capture.Stop();
        _speaker.Stop();
        _liveWords?.Cancel();
        DetachChat();
        _session = null;
        _awaitingReply = false;
        _liveWordsText = LiveWordsText.Empty;
        _level = 0;
        _silence.Reset();
    }

    private void Publish()
    {
        StateChanged?.Invoke(CurrentState);
    }

    public void Dispose()
    {
        // Clears the session before unsubscribing, so stopping the devices cannot raise events
        // into a half-torn-down controller.
        ClearSession();
        _capture.LevelChanged -= OnLevelChanged;
        _capture.SpeechStarted -= OnCaptureSpeechStarted;
        _capture.TakeCompleted -= OnCaptureTakeCompleted;
        _capture.BargeInDetected -= OnCaptureBargeIn;
        _capture.PcmCaptured -= OnCapturePcm;
        _capture.Failed -= OnCaptureFailed;
        _speaker.LevelChanged -= OnLevelChanged;
        if (_liveWords is not null)
        {
            _liveWords.Changed -= OnLiveWordsChanged;
        }
        if (_systemEvents is not null)
        {
            _systemEvents.Raised -= OnSystemEvent;
        }
    }
}

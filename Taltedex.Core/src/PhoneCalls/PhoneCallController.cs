/*
 * Runs the lifecycle of at most one outbound assistant-driven phone call for one account, and
 * keeps a capped, persisted history of finished calls. DialAsync checks the intent and setup,
 * publishes a Dialing record and asks the API to place the call. RefreshActiveAsync is then called
 * repeatedly to pull status, events and transcript, and it ends calls that stall or time out;
 * HangupAsync and the answer and instruction methods act on the same ActiveCall. Every end path
 * goes through FinalizeCall, which stamps the outcome, moves the record to the front of history
 * and saves it. Pending owner lines and local answers feed the transcript reader and are reset at
 * each dial and finalize.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// Coordinates Chat's one active app-owned Telnyx voice call.
/// </summary>
public sealed class PhoneCallController
{
    /// <summary>
    /// Raised after each change to the key, setup, active call or history; handlers run
    /// synchronously on whatever thread made the change.
    /// </summary>
    public event Action? Changed;

    private readonly string _accountId;
    private readonly ITelnyxApi _api;
    private readonly IPhoneKeyStore _keys;
    private readonly IPhoneHistoryStore _historyStore;
    private readonly IKeyValueStore? _setupStore;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Supplies the key sent with each dial request and is reset only after a dial succeeds, so its
    /// state survives a failed attempt into the next KeyFor call.
    /// </summary>
    private readonly PhoneStartRetry _retry = new();
    /// <summary>
    /// Newest-first list of finished calls, loaded from the history store at construction and
    /// trimmed to 50 entries by FinalizeCall.
    /// </summary>
    private readonly List<PhoneCallRecord> _history = [];
    /// <summary>
    /// Owner lines shown locally before the remote transcript has them; passed to
    /// PhoneTranscript.Read on each refresh and cleared when a call is dialed or finalized.
    /// </summary>
    private readonly List<PhoneTranscriptLine> _pendingOwnerLines = [];
    /// <summary>
    /// Owner answers keyed by tool call id with ordinal comparison, passed to the transcript reader
    /// together with the pending lines.
    /// </summary>
    private readonly Dictionary<string, string> _localAnswers = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds an empty setup until LoadSetup finds a stored one.
    /// </summary>
    private PhoneSetup _setup = new();

    public PhoneCallController(
        string accountId,
        ITelnyxApi api,
        IPhoneKeyStore keys,
        IPhoneHistoryStore historyStore,
        IKeyValueStore? setupStore = null,
        Func<DateTimeOffset>? clock = null)
    {
        _accountId = accountId;
        _api = api;
        _keys = keys;
        _historyStore = historyStore;
        _setupStore = setupStore;
        // Timestamps and the ring and connection caps all read this clock, which defaults to UTC
        // now.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        LoadSetup();
        _history.AddRange(_historyStore.Load(_accountId));
    }

    public string AccountId => _accountId;
    public PhoneSetup Setup => _setup;
    /// <summary>
    /// Reads the key store on every access, so a key saved or removed takes effect immediately.
    /// </summary>
    public bool HasApiKey => !string.IsNullOrWhiteSpace(_keys.ReadKey(_accountId));
    public bool IsReady => HasApiKey && _setup.HasRequiredFields;
    public PhoneCallRecord? ActiveCall { get; private set; }
    public IReadOnlyList<PhoneCallRecord> History => _history;

    public void SaveApiKey(string apiKey)
    {
        _keys.SaveKey(_accountId, apiKey);
        Changed?.Invoke();
    }

    public void RemoveApiKey()
    {
        _keys.DeleteKey(_accountId);
        Changed?.Invoke();
    }

    public void SaveSetup(PhoneSetup setup)
    {
        _setup = setup;
        // Without a setup store the new setup is kept only in memory.
        _setupStore?.Set(SetupStorageKey, setup.ToJson().ToJsonString());
        Changed?.Invoke();
    }

    public PhoneCallRecord? FindCall(string callId)
    {
        // The active call is checked first because a live call is not in history until it is
        // finalized.
        if (ActiveCall?.Id == callId) return ActiveCall;
        return _history.FirstOrDefault(c => c.Id == callId);
    }

    /// <summary>
    /// Syncs the assistant's recording setting, starts one outbound call, and
    /// returns once Telnyx has accepted the dial instruction.
    /// </summary>
    public async Task<PhoneCallRecord> DialAsync(PhoneStartIntent intent, CancellationToken ct = default)
    {
        // Only a call whose IsActive is true blocks dialing; an ended ActiveCall is simply
        // replaced.
        if (ActiveCall is { IsActive: true }) throw new InvalidOperationException("Another phone call is already in progress.");
        var key = _keys.ReadKey(_accountId);
        if (string.IsNullOrWhiteSpace(key)) throw new TelnyxException(TelnyxErrorKind.NoKey, "Add your Telnyx API key in Phone Settings first.");
        if (!_setup.HasRequiredFields) throw new InvalidOperationException("Finish Phone Settings (From number, Voice connection, and Assistant) before calling.");
        var to = PhoneFormatting.NormalizeDestination(intent.To) ?? throw new ArgumentException("Enter a valid phone number (for example, +15550100123).", nameof(intent));
        var goal = intent.Goal.Trim();
        if (goal.Length == 0) throw new ArgumentException("Describe what the call should accomplish.", nameof(intent));
        // A 1,500-character goal keeps its first 1,000 characters; the trimmed name is likewise
        // cut to 80.
        if (goal.Length > 1000) goal = goal[..1000];
        var name = intent.TargetName?.Trim();
        if (name is { Length: > 80 }) name = name[..80];

        // Lines and answers left from an earlier call are dropped so they cannot merge into this
        // call's transcript.
        _pendingOwnerLines.Clear();
        _localAnswers.Clear();
        var call = new PhoneCallRecord
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            AccountId = _accountId,
            To = to,
            TargetName = string.IsNullOrEmpty(name) ? null : name,
            Goal = goal,
            Voicemail = intent.Voicemail,
            State = PhoneCallState.Dialing,
            StartedAt = _clock(),
            ChatProfile = intent.ChatProfile,
            ChatSessionId = intent.ChatSessionId
        };
        // The Dialing record is published before any network call, so listeners see it and a
        // second DialAsync fails the IsActive check in the meantime.
        ActiveCall = call;
        Changed?.Invoke();

        try
        {
            // The recording setting is synced first; if that throws, no dial is sent and the catch
            // below ends the call.
            await _api.MatchRecordingAsync(key, _setup.AssistantId, _setup.RecordCalls, ct);
            var request = new PhoneDialRequest(
                to, _setup.FromNumber, _setup.ConnectionId, _setup.AssistantId,
                goal, call.TargetName, intent.Voicemail, _setup.OwnerName, _setup.RecordCalls,
                _retry.KeyFor(intent));
            var dialed = await _api.DialAsync(key, request, ct);
            _retry.Reset();
            // The control id kept here drives status, mute, hold and hangup, and the leg id drives
            // event lookups.
            ActiveCall = call with
            {
                State = PhoneCallState.Ringing,
                CallControlId = dialed.CallControlId,
                CallLegId = dialed.CallLegId
            };
            Changed?.Invoke();
            return ActiveCall;
        }
        catch (Exception ex)
        {
            var message = PhoneMessages.Format(ex, key);
            // Any failure, cancellation included, ends the call as CouldNotConnect and stores it
            // in history before the exception is rethrown.
            ActiveCall = FinalizeCall(call, PhoneOutcome.CouldNotConnect(message), PhoneLocalEnd.None, message);
            throw;
        }
    }

    /// <summary>
    /// Reads current call, transcript, and questions, then updates local state.
    /// Expected network failures preserve the last known state.
    /// </summary>
    public async Task<PhoneCallRecord?> RefreshActiveAsync(CancellationToken ct = default)
    {
        // Snapshot taken at entry; later checks compare it against ActiveCall because a hangup can
        // run while the awaits below are pending.
        var call = ActiveCall;
        if (call is not { IsActive: true }) return ActiveCall;
        var key = _keys.ReadKey(_accountId);
        // Without a key or control id nothing can be queried, so the record comes back unchanged.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(call.CallControlId)) return call;
        var now = _clock();

        var status = await _api.CallStatusAsync(key, call.CallControlId, ct);
        // Events need the leg id; without it voicemail detection and the verdict see an empty
        // list.
        var events = string.IsNullOrWhiteSpace(call.CallLegId)
            ? Array.Empty<PhoneCallEvent>()
            : await _api.CallEventsAsync(key, call.CallLegId, ct);
        // Once found, the conversation id stays on the record, so the lookup repeats only until it
        // first succeeds.
        var conversationId = call.ConversationId
                             ?? await _api.ConversationIdAsync(key, call.CallControlId, ct);
        var lines = call.Lines;
        var pending = call.PendingQuestion;
        var qas = call.QAs;

        // Without a conversation id the previous lines, pending question and QAs are kept.
        if (!string.IsNullOrWhiteSpace(conversationId))
        {
            var snapshot = PhoneTranscript.Read(
                await _api.MessagesAsync(key, conversationId, ct),
                _pendingOwnerLines, _localAnswers);
            lines = snapshot.Lines;
            pending = snapshot.PendingQuestion;
            qas = snapshot.QAs;
        }

        // Answer time keeps the first value found. For example, if no answer time exists yet and a
        // refresh at 10:00:20 sees state "connected", it records 10:00:20 and later refreshes keep
        // it. Any transcript line also counts as proof of an answer.
        var answeredAt = call.AnsweredAt
            ?? status?.AnsweredAt
            ?? (status?.State is "active" or "answered" or "connected" ? now : (DateTimeOffset?)null)
            ?? (lines.Count > 0 ? now : null);
        // Once set, the voicemail flag stays set; it turns on when any event's machine result
        // contains "machine", ignoring case.
        var voicemail = call.VoicemailDetected
                        || events.Any(e => e.MachineResult?.Contains("machine", StringComparison.OrdinalIgnoreCase) == true);

        // CPaaS states vary by destination and Telnyx can keep a stranded
        // leg in an ambiguous non-terminal state forever. A connected call
        // gets 30 real minutes; an unanswered one gets a 45 s ring cap.
        if (answeredAt is { } connected && now - connected >= TimeSpan.FromSeconds(30 * 60))
        {
            // The state gathered so far is written first because HangupAsync reads ActiveCall, so
            // the finalized record keeps the latest transcript.
            ActiveCall = call with { ConversationId = conversationId, AnsweredAt = answeredAt, Lines = lines, PendingQuestion = pending, QAs = qas };
            return await HangupAsync(PhoneLocalEnd.SafetyStop, ct);
        }
        // Example: a call started at 10:00:00 with no answer is hung up as RingTimeout on the
        // first refresh at or after 10:00:45, and HangupAsync turns that into NoAnswer.
        if (answeredAt is null && now - call.StartedAt >= TimeSpan.FromSeconds(45))
        {
            ActiveCall = call with { ConversationId = conversationId, Lines = lines, PendingQuestion = pending, QAs = qas };
            return await HangupAsync(PhoneLocalEnd.RingTimeout, ct);
        }
        // A record already in Ending state is also finalized here, using the LocalEnd that
        // HangupAsync stored on it.
        if (status is { IsAlive: false } || call.State == PhoneCallState.Ending)
        {
            var localEnd = call.LocalEnd;
            var outcome = PhoneVerdict.Derive(events, status, localEnd, lines, answeredAt.HasValue);
            var summary = call.Summary;
            if (!string.IsNullOrWhiteSpace(conversationId))
            {
                try
                {
                    // A null summary result keeps any earlier summary.
                    summary = (await _api.ConversationSummaryAsync(key, conversationId, ct))?.Summary ?? summary;
                }
                catch (Exception)
                {
                    // Conversation insights are optional; never let them stand
                    // between a finished call and its durable record.
                }
            }
            var final = call with
            {
                ConversationId = conversationId,
                AnsweredAt = answeredAt,
                Lines = lines,
                PendingQuestion = null,
                QAs = qas,
                Summary = summary,
                VoicemailDetected = voicemail || outcome.Kind == PhoneOutcomeKind.Voicemail
            };
            ActiveCall = FinalizeCall(final, outcome, call.LocalEnd);
            return ActiveCall;
        }

        // A hangup that started during the reads above owns the record now; its Ending or Ended
        // state is left in place.
        if (ActiveCall is not { } current || current.Id != call.Id
            || current.State is PhoneCallState.Ending or PhoneCallState.Ended)
            return ActiveCall;
        // OnHold is kept as ToggleHoldAsync set it; otherwise the state depends only on whether an
        // answer time is known.
        var state = call.State == PhoneCallState.OnHold ? PhoneCallState.OnHold
            : answeredAt.HasValue ? PhoneCallState.Connected : PhoneCallState.Ringing;
        ActiveCall = call with
        {
            State = state,
            ConversationId = conversationId,
            AnsweredAt = answeredAt,
            Lines = lines,
            PendingQuestion = pending,
            QAs = qas,
            VoicemailDetected = voicemail
        };
        Changed?.Invoke();
        return ActiveCall;
    }

    /// <summary>Records one local answer first, then durably tells the assistant.</summary>
    public async Task AnswerQuestionAsync(string toolCallId, string answer, CancellationToken ct = default)
    {
        // Blank answers, and calls without a key or conversation id, are ignored before any local
        // state changes.
        var text = answer.Trim();
        if (text.Length == 0) return;
        var call = ActiveCall;
        if (call is not { IsActive: true }) return;
        var key = _keys.ReadKey(_accountId);
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(call.ConversationId)) return;

        // Local state changes before the network send; if DeliverAnswerAsync throws, the answer
        // stays shown as pending and the exception reaches the caller.
        _localAnswers[toolCallId] = text;
        var local = new PhoneTranscriptLine(
            "you-" + Guid.NewGuid().ToString("N")[..8],
            PhoneSpeaker.You, text, _clock(), Pending: true);
        _pendingOwnerLines.Add(local);
        // The pending question is cleared and a question/answer pair appended only when this id
        // matches it; any other id is recorded only as a line and in _localAnswers.
        var pending = call.PendingQuestion?.ToolCallId == toolCallId
            ? null : call.PendingQuestion;
        var qas = call.PendingQuestion?.ToolCallId == toolCallId
            ? call.QAs.Append(new PhoneQA(call.PendingQuestion.Question, text)).ToList()
            : call.QAs;
        ActiveCall = call with
        {
            Lines = [.. call.Lines, local],
            PendingQuestion = pending,
            QAs = qas
        };
        Changed?.Invoke();

        await _api.DeliverAnswerAsync(key, call.ConversationId, toolCallId, text, ct);
    }

    /// <summary>Inserts a mid-call human instruction as a user-role message.</summary>
    public async Task TellAssistantAsync(string instruction, CancellationToken ct = default)
    {
        var text = instruction.Trim();
        if (text.Length == 0) return;
        var call = ActiveCall;
        if (call is not { IsActive: true }) return;
        var key = _keys.ReadKey(_accountId);
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(call.ConversationId)) return;

        var local = new PhoneTranscriptLine(
            "you-" + Guid.NewGuid().ToString("N")[..8],
            PhoneSpeaker.You, text, _clock(), Pending: true);
        _pendingOwnerLines.Add(local);
        // Unlike answers, instructions add only a transcript line and leave questions untouched.
        ActiveCall = call with
        {
            Lines = [.. call.Lines, local]
        };
        Changed?.Invoke();

        await _api.SendOwnerMessageAsync(key, call.ConversationId, text, ct);
    }

    public async Task ToggleMuteAsync(CancellationToken ct = default)
    {
        var call = ActiveCall;
        // Mute and hold need IsLive, not just IsActive, plus a control id and a key; otherwise
        // nothing happens.
        if (call is not { IsLive: true } || string.IsNullOrWhiteSpace(call.CallControlId)) return;
        var key = _keys.ReadKey(_accountId);
        if (string.IsNullOrWhiteSpace(key)) return;
        var next = !call.IsMuted;
        // The local flag flips only after the API call returns, so a failed request leaves IsMuted
        // as it was.
        await _api.SetMuteAsync(key, call.CallControlId, next, ct);
        ActiveCall = call with { IsMuted = next };
        Changed?.Invoke();
    }

    public async Task ToggleHoldAsync(CancellationToken ct = default)
    {
        var call = ActiveCall;
        if (call is not { IsLive: true } || string.IsNullOrWhiteSpace(call.CallControlId)) return;
        var key = _keys.ReadKey(_accountId);
        if (string.IsNullOrWhiteSpace(key)) return;
        var next = !call.IsOnHold;
        await _api.SetHoldAsync(key, call.CallControlId, next, ct);
        // Leaving hold always returns the call to Connected.
        ActiveCall = call with { State = next ? PhoneCallState.OnHold : PhoneCallState.Connected };
        Changed?.Invoke();
    }

    /// <summary>
    /// Hangs up through Telnyx, then derives the local outcome and records the call.
    /// A failed hangup request does not keep the call open locally.
    /// </summary>
    public async Task<PhoneCallRecord?> HangupAsync(PhoneLocalEnd localEnd = PhoneLocalEnd.YouHungUp, CancellationToken ct = default)
    {
        var call = ActiveCall;
        if (call is not { IsActive: true }) return ActiveCall;
        // Marking Ending first makes a refresh that is already in flight leave this record alone,
        // as the check after its reads shows.
        ActiveCall = call with { State = PhoneCallState.Ending, LocalEnd = localEnd };
        Changed?.Invoke();

        var key = _keys.ReadKey(_accountId);
        if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(call.CallControlId))
        {
            // Errors, cancellation included, are swallowed so that local finalization always runs.
            try { await _api.HangupAsync(key, call.CallControlId, ct); }
            catch (Exception)
            {
                // The call is still finalized locally below.
            }
        }

        // Outcome is decided locally. A RingTimeout on an unanswered call gives NoAnswer, a call
        // flagged as voicemail gives Voicemail, and anything else gives Finished.
        var outcome = localEnd == PhoneLocalEnd.RingTimeout && call.AnsweredAt is null
            ? PhoneOutcome.NoAnswer
            : call.VoicemailDetected ? PhoneOutcome.Voicemail : PhoneOutcome.Finished;
        // Finalizes the Ending copy stored above, which carries LocalEnd, not the entry snapshot.
        ActiveCall = FinalizeCall(ActiveCall!, outcome, localEnd);
        return ActiveCall;
    }

    /// <summary>
    /// Delivers unsent outcomes into their origin Chat profile/session.
    /// Failed deliveries remain pending and are retried on the next pass.
    /// </summary>
    public async Task<int> DeliverPendingResultsAsync(
        Func<string, string, string, Task<bool>> sendToChat,
        CancellationToken ct = default)
    {
        var delivered = 0;
        var key = _keys.ReadKey(_accountId);
        // An index loop lets each record be replaced in place with its new delivery state.
        for (var i = 0; i < _history.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var record = _history[i];
            if (record.ResultDelivery != PhoneResultDeliveryState.Pending) continue;
            if (string.IsNullOrWhiteSpace(record.ChatProfile) || string.IsNullOrWhiteSpace(record.ChatSessionId))
            {
                // Records with no origin profile or session are marked Skipped instead of being
                // sent.
                _history[i] = record with { ResultDelivery = PhoneResultDeliveryState.Skipped };
                continue;
            }
            var text = PhoneResultMessage.Format(record, key);
            // sendToChat receives the profile, the session id and the formatted text; a false
            // result leaves the record Pending for a later pass.
            if (await sendToChat(record.ChatProfile, record.ChatSessionId, text))
            {
                _history[i] = record with { ResultDelivery = PhoneResultDeliveryState.Delivered };
                delivered++;
            }
        }
        // History is saved and Changed raised only when at least one send succeeded.
        if (delivered > 0)
        {
            _historyStore.Save(_accountId, _history);
            Changed?.Invoke();
        }
        return delivered;
    }

    public bool DeleteCall(string callId)
    {
        // Removes every entry with that id and reports whether any was found.
        var removed = _history.RemoveAll(c => c.Id == callId) > 0;
        if (removed)
        {
            _historyStore.Save(_accountId, _history);
            Changed?.Invoke();
        }
        return removed;
    }

    public void ClearHistory()
    {
        _history.Clear();
        _historyStore.Clear(_accountId);
        Changed?.Invoke();
    }

    public async Task EndAllAsync()
    {
        // Waits for the hangup without a cancellation token, ending the call as YouHungUp.
        if (ActiveCall is { IsActive: true })
            await HangupAsync(PhoneLocalEnd.YouHungUp);
    }

    private PhoneCallRecord FinalizeCall(
        PhoneCallRecord call,
        PhoneOutcome outcome,
        PhoneLocalEnd localEnd,
        string? error = null)
    {
        // Results are queued only when setup allows it and the call knows its origin session;
        // otherwise the record is Skipped at once.
        var canDeliver = _setup.SendResultsToChat
                         && !string.IsNullOrWhiteSpace(call.ChatProfile)
                         && !string.IsNullOrWhiteSpace(call.ChatSessionId);
        var finalized = call with
        {
            State = PhoneCallState.Ended,
            EndedAt = call.EndedAt ?? _clock(),
            Outcome = outcome,
            LocalEnd = localEnd,
            PendingQuestion = null,
            Error = error ?? call.Error,
            ResultDelivery = canDeliver ? PhoneResultDeliveryState.Pending : PhoneResultDeliveryState.Skipped
        };
        // Removing the id and then inserting at the front keeps one entry per call, newest first;
        // the trim then drops the oldest, so 51 entries become 50.
        _history.RemoveAll(c => c.Id == finalized.Id);
        _history.Insert(0, finalized);
        if (_history.Count > 50)
            _history.RemoveRange(50, _history.Count - 50);
        // Each finalize saves the whole list and clears the per-call owner lines and answers.
        _historyStore.Save(_accountId, _history);
        _pendingOwnerLines.Clear();
        _localAnswers.Clear();
        Changed?.Invoke();
        return finalized;
    }

    /// <summary>
    /// The account id is part of the key, so each account has its own stored setup.
    /// </summary>
    private string SetupStorageKey => "phone.setup." + _accountId;

    private void LoadSetup()
    {
        var raw = _setupStore?.Get(SetupStorageKey);
        // A missing or empty stored value leaves the default setup in place.
        if (raw is not { Length: > 0 }) return;
        // The setup is replaced only when parsing yields a JsonNode; otherwise the default
        // remains.
        if (J.Parse(raw) is JsonNode node) _setup = PhoneSetup.FromJson(node);
    }
}

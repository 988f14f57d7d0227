using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Attachments;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using Taltedex.Core.Screen;
using Taltedex.Core.Sessions;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Voice;

namespace Taltedex.Core.Chat;

/// <summary>One open chat: resume on demand, stream events, submit, interrupt, rename, branch.</summary>
public sealed partial class ChatSession : IMemoChatSession, IAsyncDisposable

{
    /// <summary>Where a confirmed transcript belongs for the LOST submit it reconciles.</summary>
    internal static int LostSendPlace(IReadOnlyList<ChatMessage> messages, LostSends.Entry entry)
    {
        // With a known preceding row, the send goes before the first bubble whose row id is
        // larger. Example: After = 41 and rows 40, 41, 42 put it at the index of 42. Bubbles
        // without a row id count as 0, so they never match.
        if (entry.After is { } after && after > 0)
        {
            int placed = LostIndexWhere(messages, m => m.RowId.GetValueOrDefault() > after);
            if (placed >= 0) return placed;
        }
        else
        {
            // With no usable row (After null or 0), placement falls back to the first bubble
            // stamped later than the send. Bubbles without a timestamp never match.
            int placed = LostIndexWhere(messages, m => m.Timestamp is { } at && at > entry.At);
            if (placed >= 0) return placed;
        }
        // When nothing sorts after the send, it goes at the end.
        return messages.Count;
    }

    /// <summary>True when the transcript already holds what was typed for the gone submit.</summary>
    private static bool LostSendArrived(IReadOnlyList<ChatMessage> messages, LostSends.Entry entry)
    {
        // A user row counts as arrived when its text matches after whitespace is collapsed and it
        // is newer than the recorded row. With no recorded row, it must be stamped no more than 5
        // seconds before the send, which allows for clock drift between the two ends.
        string words = DisplayKey(entry.Text);
        return messages.Any(m =>
            m.Role == Role.User && m.RowId is { } a && DisplayKey(m.Text) == words &&
            (entry.After is { } b ? a > b
                : m.Timestamp is { } at && at >= entry.At.AddSeconds(-5)));
    }

    /// <summary>Collapses interior whitespace so the two ends compare as typed.</summary>
    internal static string DisplayKey(string text) =>
        string.Join(' ', text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Index of the bubble with <paramref name="id"/>, or -1.</summary>
    private static int LostIndexOf(IReadOnlyList<ChatMessage> messages, string id) =>
        LostIndexWhere(messages, m => m.Id == id);


    /// <summary>Index of the first bubble <paramref name="match"/> accepts, or -1.</summary>
    private static int LostIndexWhere(IReadOnlyList<ChatMessage> messages,
        Func<ChatMessage, bool> match)
    {
        for (int i = 0; i < messages.Count; i++) if (match(messages[i])) return i;
        return -1;
    }

    /// <summary>True when a send came back undelivered, so the card offers copy + retry.</summary>
    /// <remarks>A bubble still being sent has no <see cref="ChatMessage.Error"/>.</remarks>
    public static bool IsUndelivered(ChatMessage m) => m.Role == Role.User && m.Error != null && !m.IsPending;

    /// <summary>The user bubble with <paramref name="messageId"/> when it carries an error, else null.</summary>
    private ChatMessage? UndeliveredMessage(string messageId)
    {
        lock (_lock)
        {
            ChatMessage? found = _t.Messages.LastOrDefault(x => x.Id == messageId);
            return found != null && found.Role == Role.User && found.Error != null ? found : null;
        }
    }

    /// <summary>
    /// Drops an undelivered card and sends its text again as written. Nothing sent this
    /// way keeps the old bubble's files.
    /// </summary>
    /// <remarks>Null when <paramref name="messageId"/> isn't an undelivered card of this session.</remarks>
    public Task<SendOutcome>? SendAgain(string messageId)
    {
        ChatMessage? message = UndeliveredMessage(messageId);
        if (message == null) return null;
        // Only text parts are joined, one per line. Attachments are not sent again.
        string text = string.Join("\n", message.Parts.OfType<TextPart>().Select(p => p.Text));
        lock (_lock) _t.Remove(messageId);
        // The saved entry is cleared before the new send, so a restore cannot bring back the old
        // card.
        ClearLostSend(messageId);
        Changed?.Invoke();
        return SendAsync(text);
    }

    /// <summary>Drops an undelivered card and says nothing to the gateway.</summary>
    /// <remarks>False when <paramref name="messageId"/> isn't an undelivered card of this session.</remarks>
    public bool DeleteUndelivered(string messageId)
    {
        if (UndeliveredMessage(messageId) == null) return false;
        lock (_lock) _t.Remove(messageId);
        ClearLostSend(messageId);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Checks whether an undelivered bubble's submit reached this session's gateway.
    /// </summary>
    /// <remarks>
    /// Null when the answer isn't known: no stored id, the bubble is gone, or history unreadable.
    /// </remarks>
    public async Task<bool?> CheckDeliveryAsync(string messageId, CancellationToken ct = default)
    {
        if (StoredId.Length == 0) return null;
        ChatMessage message;
        long knownRow;
        lock (_lock)
        {
            IReadOnlyList<ChatMessage> all = _t.Messages;
            int index = LostIndexOf(all, messageId);
            if (index < 0) return null;
            message = all[index];
            // The highest row id before the bubble, or 0 when none has one. Only user rows past
            // this point can be the gone submit.
            knownRow = all.Take(index).Select(m => m.RowId ?? 0).DefaultIfEmpty(0).Max();
        }
        HistoryPage page;
        // Only the newest 24 rows are read, so a delivery further back than that reads as false.
        try { page = await _client.HistoryAsync(Profile, StoredId, 24, 0, ct); }
        catch (GatewayException) { return null; }
        // The bubble carries what was typed plus whatever attached.
        string sent = DisplayKey(_client.SentTitles.Prompt(message.Text) ?? message.Text);
        // A bubble that already has its own row id must match that exact row. Otherwise any newer
        // user row with the same collapsed text counts as delivered.
        bool delivered = page.Messages.Any(row =>
            (row.Role == Role.User && row.RowId is { } after &&
             (message.RowId is { } exact ? after == exact
                : after > knownRow && DisplayKey(row.Text) == sent)));
        if (delivered)
        {
            // The error is cleared before the saved send is forgotten, so a refresh in between
            // cannot restore it as lost.
            lock (_lock) _t.Revise(messageId, m => m with { Error = null });
            ClearLostSend(messageId);
            Changed?.Invoke();
            // Not awaited; the history reload runs in the background.
            RefreshQuietly();
        }
        return delivered;
    }

    /// <summary>
    /// Keyed by the bubble's local id, so a steer or send can find its memo.
    /// </summary>
    private readonly Dictionary<string, MemoSendContext> _memoSends = new(); // LocalId -> context



    public string Profile { get; }

    /// <summary>Stored id; survives gateway-side session replacement.</summary>
    public string StoredId { get; private set; }

    public string Title { get; private set; }



    /// <summary>Fires when the transcript or status changes.</summary>
    public event Action? Changed;

    /// <summary>Fires with the runtime id once a resume has bound one.</summary>
    public event Action<string>? RuntimeBound;



    /// <summary>True while the interrupt stands. A real finish clears it.</summary>
    public bool TurnInterrupted { get; private set; }

    /// <summary>Fires for each gateway event this chat applied to its transcript.</summary>
    public event Action<RpcEvent>? EventApplied;

    /// <summary>Fires with the new title after a rename.</summary>
    public event Action<string>? TitleChanged;

    /// <summary>Fires with the session info the gateway reports.</summary>
    public event Action<System.Text.Json.Nodes.JsonNode>? InfoChanged;

    public string? RuntimeId => _runtimeId;

    /// <summary>True when older history could not be fetched, so UI can show a retry.</summary>
    public bool OlderFailed { get; private set; }

    /// <summary>True when the first history read of the open failed.</summary>
    public bool OpenFailed { get; private set; }

    /// <summary>Fires when a failed open gets in on retry.</summary>
    public event Action? OpenRecovered;

    /// <summary>A send that came back as an error.</summary>
    public SendFailure? SendFailure { get; private set; }

    public void DismissSendFailure()
    {
        if (SendFailure == null) return;
        SendFailure = null;
        Changed?.Invoke();
    }

    /// <summary>True when the field holds text or attachments to send again.</summary>
    public static bool TryAgainSends(string fieldText, bool hasAttachments) =>
        fieldText.Trim().Length > 0 || hasAttachments;

    /// <summary>Records a refused send, unless the session problem already says to start a new chat.</summary>
    private void SetSendFailure(string reason) =>
        SendFailure = SessionProblem?.Primary == SessionProblemPrimary.NewChat ? null : SendFailure.Make(reason, null);

    /// <summary>Fires with the text handed back to the composer and why it wasn't sent.</summary>
    public event Action<string, string>? DraftReturned;

    /// <summary>
    /// What the composer is left holding when a send is withdrawn with text already in it.
    /// </summary>
    public static string ReturnedDraft(string typed, string returned) =>
        typed.Length == 0 ? returned
        : returned.Length > 0 && typed != returned && !typed.StartsWith(returned + "\n", StringComparison.Ordinal)
            ? returned + "\n" + typed : typed;

    /// <summary>Withdraws a refused send and hands its text back to the composer.</summary>
    private void RefuseSend(string localId, string draft, string text, string reason)
    {
        lock (_lock)
        {
            _t.Withdraw(localId);
            // Timing is dropped only when the withdrawn text was the timed prompt, so MarkTurn
            // cannot pin it on another bubble.
            if (_turnPrompt == text)
            {
                _turnPrompt = null;
                _turnStarted = null;
            }
        }
        SetSendFailure(reason);
        Changed?.Invoke();
        DraftReturned?.Invoke(draft, reason.Length == 0 ? NotSentWords : reason);
    }


    /// <summary>
    /// Fires when a run has ended. Takes whether the finish itself was reported by
    /// <c>session.info</c>.
    /// </summary>
    public event Action<bool>? TurnEnded;

    /// <summary>Fires once on interrupt.</summary>
    public event Action? Stopped;

    /// <summary>
    /// Announces <see cref="Busy"/> the moment it changes, so the sidebar can show who is
    /// working without opening anyone's session. Carries the new value.
    /// </summary>
    public event Action<bool>? RunningChanged;

    /// <summary>Fires with the previous and the new stored id when the gateway reports a different one.</summary>
    public event Action<string, string>? StoredIdResolved;

    /// <summary>Binary, so a change happens here rather than in every <see cref="Changed"/> subscriber.</summary>
    private int _reportedRunning;

    /// <summary>Re-emits <see cref="Busy"/> when it differs from what was last reported.</summary>
    private void ReportRunning()
    {
        // Exchange returns the last reported value, so RunningChanged fires only on a real change,
        // from any thread.
        int now = Busy ? 1 : 0;
        if (Interlocked.Exchange(ref _reportedRunning, now) != now) RunningChanged?.Invoke(now == 1);
    }

    /// <summary>
    /// Attachment ids in flight, under the bubble they belong to, so a Stop can interrupt the
    /// waits on their uploads.
    /// </summary>
    private readonly Dictionary<string, List<string>> _inFlightAttachments = new();

    /// <summary>
    /// Bumped by every stop. Read once at the top of a send, so a stop that lands while it is
    /// still running has moved the count since it read it.
    /// </summary>
    private int _stopEpoch;


    private readonly Transcript _t = new();

    /// <summary>Made once per session: every new session's local row ids start over.</summary>
    private readonly string _submitNonce = Guid.NewGuid().ToString("N");

    private readonly object _lock = new();

    private readonly object _externalGate = new();

    private readonly TaltedexClient _client;
    private readonly string _openedId;
    private AttachmentCenter? _sendingCenter;
    private ExternalTurn.Source? _externalWork;
    private int _externalEnds;
    private Task? _externalTask;
    private CancellationTokenSource? _externalStop;
    private int _externalGeneration;
    private volatile bool _openSettled;
    private volatile bool _closed;
    private DateTimeOffset? _newestStoredAt;
    private long? _newestRowId;
    private volatile OwnerWait? _waitingForOwner;
    private string? _ownerWaitSendId;
    private bool _ownerWaitCardDismissed;
    private string? _anchorId;
    private string? _anchorPromptKey;
    private string? _runtimeId;
    private long _nextOffset;
    private bool _stopPending;
    private DateTimeOffset? _turnStarted;
    private string? _turnPrompt;
    private DateTimeOffset? _resumeStarted;
    private bool _hasOlder = true;

    public const string StoppedBeforeSending = "Stopped before sending";
    public const string NotSentWords = "Your message wasn’t sent.";
    public const string UnconfirmedMark = "Delivery unconfirmed";
    public const string SignedOutWords = "Sign in again.";
    public const string CheckDeliveryWords = "Delivery Unconfirmed · Check";
    public const string CheckingDeliveryWords = "Checking Delivery…";
    public const string CheckDeliveryId = "chat.delivery-check";
    public const string CheckDeliveryHint = "Checks whether the computer running Taltedex got this message";
    public const string NotThereYetNotice = "The computer running Taltedex doesn’t have this message yet.";
    public const string CouldntCheckNotice = "Couldn’t check right now. Try again in a moment.";

    public static readonly TimeSpan StillWakingAfter = TimeSpan.FromSeconds(20);

    public TimeSpan ExternalPollInterval { get; set; } = ExternalTurn.DefaultPollInterval;
    public TimeSpan OwnerRetryInterval { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan OwnerWaitWindow { get; set; } = TimeSpan.FromSeconds(1200);
    public TimeSpan OwnerWaitShortWindow { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan LockedAfter { get; set; } = TimeSpan.FromSeconds(120);
    public TimeSpan ScreenSetupRuntimeWait { get; set; } = TimeSpan.FromSeconds(10);

    // Bounds the resume long-poll before a retry. Settable for tests.
    public TimeSpan ResumeTimeout { get; set; } = TimeSpan.FromSeconds(120);





    public ChatSession(TaltedexClient client, string profile, string storedId, string title)
    {
        _client = client;
        Profile = profile;
        StoredId = storedId;
        Title = title;
        _openedId = storedId;
        client.Rpc.Event += OnEvent;
        client.Rpc.Reconnected += OnReconnected;
        // Every Changed also checks whether Busy flipped.
        Changed += ReportRunning;
        // A thread's store hears each change, and a parent's busy routing hears its reply land.
        Changed += () => OnThreadChange?.Invoke();
        TurnEnded += _ => OnMainReplyLanded?.Invoke();
    }

    public TaltedexClient Client => _client;

    public string DraftScope => AttachmentCenter.Scope(_client.AccountId, Profile, StoredId);

    public string MediaSessionId => StoredId;

    /// <summary>Fires with the reason when an attachment send is handed back to the draft.</summary>
    public event Action<string?>? SendReturned;




    public IReadOnlyList<ChatMessage> Messages { get { lock (_lock) return _t.Messages.ToArray(); } }
    public bool Busy { get { lock (_lock) return _t.Busy; } }

    /// <summary>
    /// The status line for the caption: an owner wait, the turn's status, a slow resume, or
    /// work another client is doing. Null when there is nothing to report.
    /// </summary>
    public string? Status
    {
        get
        {
            lock (_lock)
            {
                // The owner wait comes first, then the turn's own status, then a slow resume, then
                // outside work.
                if (_waitingForOwner is { } waiting) return waiting.Status;
                if (_t.Status != null || _t.Busy) return _t.Status;
                if (_resumeStarted is { } resumingSince && _runtimeId == null)
                    return DateTimeOffset.Now - resumingSince >= StillWakingAfter ? "Still waking up…" : "Waking up…";
                if (ExternalWork.HasValue) return "Working…";
                return null;
            }
        }
    }

    /// <summary>
    /// How long the turn ran, keyed on the bubble it ran under. Null until this process
    /// timed the turn itself. In memory, so a chat opened again still wears its mark.
    /// </summary>
    public double? TurnSeconds(ChatMessage prompt)
    {
        // TurnMarks is shared by all sessions, so reads and writes lock on it.
        lock (TurnMarks) return TurnMarks.TryGetValue(MarkKey(prompt), out double seconds) ? seconds : null;
    }

    /// <summary>The bubble's row on the gateway when it has one, its text otherwise.</summary>
    private string MarkKey(ChatMessage prompt) =>
        $"{_client.AccountId}\x01{Profile}\x01{StoredId}\x01{prompt.RowId?.ToString() ?? prompt.Text}";

    /// <summary>True while older rows remain server-side.</summary>
    public bool HasOlder => _hasOlder;

    public async Task OpenAsync(CancellationToken ct = default)
    {
        bool runtimeOpened = StartedChats.Take(Profile, StoredId);
        IReadOnlyList<ChatMessage>? warm = _client.Cache?.Read(_client.AccountId, Profile, StoredId);
        // An empty cache read is ignored. The first history read fills the chat instead.
        if (warm != null && warm.Count > 0)
        {
            // Never replace a non-empty transcript with an empty cache read.
            lock (_lock) _t.ReplaceWithHistory(_client.SentTitles.Applied(warm));
            RestoreLostSends();
            Changed?.Invoke();
        }
        if (runtimeOpened && Messages.Count == 0)
        {
            // A freshly started chat has no history to read yet.
            _hasOlder = false;
            Changed?.Invoke();
            try { await ResumeAsync(ct); }
            catch (GatewayException) { }
            OpenSettled();
            return;
        }
        // History is what the user sees; resume warms a runtime for the next send.
        Task history = RefreshAsync(ct);
        Task<string> bind = ResumeAsync(ct);
        try { await history; }
        catch (GatewayException) { OpenFailed = true; throw; }
        try { await bind; } catch (GatewayException) { /* Next send retries. */ }
        OpenSettled();
    }

    /// <summary>Reads the newest messages and shows them at once. Every earlier page waits.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        HistoryPage page = await _client.HistoryAsync(Profile, StoredId, 24, 0, ct);
        // The offset is where LoadOlderAsync resumes paging.
        _nextOffset = page.NextOffset;
        _hasOlder = page.PossiblyTruncated;
        lock (_lock) _t.ReplaceWithHistory(_client.SentTitles.Applied(page.Messages));
        // The cache gets the rows as read, without titles applied.
        _client.Cache?.Write(_client.AccountId, Profile, StoredId, page.Messages);
        RestoreLostSends();
        Changed?.Invoke();
        NoteStoredRows(page);
    }

    /// <summary>
    /// Fetches one older page and prepends it. A no-op once everything is loaded,
    /// so the window can just ask on scroll.
    /// </summary>
    public async Task LoadOlderAsync(CancellationToken ct = default)
    {
        if (!_hasOlder) return;
        HistoryPage page;
        try
        {
            // Older pages are 60 rows; the first page is 24.
            page = await _client.HistoryAsync(Profile, StoredId, 60, _nextOffset, ct);
            OlderFailed = false;
        }
        catch (GatewayException)
        {
            OlderFailed = true;
            Changed?.Invoke();
            throw;
        }
        _nextOffset = page.NextOffset;
        // An empty page means there is nothing left to show, whatever the server's flag says.
        _hasOlder = page.PossiblyTruncated && page.Messages.Count > 0;
        lock (_lock) _t.PrependHistory(_client.SentTitles.Applied(page.Messages));
        Changed?.Invoke();
    }

    /// <summary>Resume gate: one resume at a time, later callers join its result.</summary>
    private readonly SemaphoreSlim _resumeGate = new(1, 1);

    /// <returns>Runtime id.</returns>
    private async Task<string> ResumeAsync(CancellationToken ct)
    {
        // Serialises resumes. A caller that waited finds the runtime set by the one before and
        // returns it without a second call.
        await _resumeGate.WaitAsync(ct);
        try
        {
            if (_runtimeId != null) return _runtimeId;
            // Keeps the earliest start across retries, so the "Still waking up…" threshold in
            // Status counts from the first attempt.
            DateTimeOffset began = _resumeStarted ?? DateTimeOffset.Now;
            _resumeStarted ??= began;
            // The mark waits on its own because this call usually answers before it comes due.
            using var slow = new Timer(_ => Changed?.Invoke(), null,
                StillWakingAfter + TimeSpan.FromMilliseconds(50), Timeout.InfiniteTimeSpan);
            try
            {
                JsonNode res;
                try
                {
                    // A timed-out or no-longer-live resume is tried once more.
                    try { res = await Resume(ct); }
                    catch (GatewayException e) when (e.Code is "timeout" or "offline"
                        || e.RpcCode == 4007 && e.Message.Contains("no longer live"))
                    { res = await Resume(ct); }
                }
                catch (GatewayException e) { NoteResumeFailed(e); throw; }
                // Clears a reopen or new-chat problem before the result is read. Changed fires
                // below.
                NoteResumed();
                _runtimeId = J.Text(res, "session_id")
                    ?? throw new GatewayException("rpc", "The gateway didn't open the chat.");
                // The gateway may report a stored id other than the one this chat was opened by.
                string? resumed = J.Text(res, "session_key") ?? J.Text(res, "resumed");
                // The replacement id is adopted and reported with the old one. This is why
                // StoredId has a private setter rather than being readonly.
                if (resumed != null && resumed != StoredId)
                {
                    string previous = StoredId;
                    StoredId = resumed;
                    StoredIdResolved?.Invoke(previous, resumed);
                }
                // A snapshot taken while the gateway is still resuming sets no running or idle
                // state. Only its prompts are grafted in.
                if (GraftInflight(res, J.Str(res, "status") == "resuming")) RefreshQuietly();
                Changed?.Invoke();
                RuntimeBound?.Invoke(_runtimeId);
                if (J.Obj(res, "info") is { } info)
                {
                    Cwd = J.Str(info, "cwd") ?? Cwd;
                    InfoChanged?.Invoke(info);
                }
                return _runtimeId!;
            }
            finally { _resumeStarted = null; }
        }
        finally { _resumeGate.Release(); }
    }

    /// <summary>Passes the STORED id on purpose, never <see cref="RuntimeId"/>: that is the whole point of resuming.</summary>
    private Task<JsonNode> Resume(CancellationToken ct) => _client.Rpc.RequestAsync("session.resume",
        new JsonObject { ["session_id"] = StoredId, ["cols"] = 96,
            ["source"] = "desktop",
            // History is read separately, so the resume answers without it.
            ["defer_history"] = true,
            ["omit_messages"] = true,
            // Routes session.resume to the named profile instead of the active one.
            ["profile"] = Profile },
        ResumeTimeout, ct);

    /// <summary>
    /// Waits for a gateway runtime, joining a resume already under way.
    /// </summary>
    public Task<string> EnsureRuntimeAsync(CancellationToken ct = default) => ResumeAsync(ct);

    /// <summary>
    /// Forgets the gateway runtime so the next send resumes the session again on a fresh one.
    /// </summary>
    public void ForgetRuntime() => _runtimeId = null;

    /// <summary>True when a failed call may still have reached the gateway.</summary>
    internal static bool MayHaveGoneOut(GatewayException e) => e.Code == "timeout" || e.IsConnectionLost;

    /// <summary>
    /// Leaves the send as possibly sent, so the user can copy or send again.
    /// </summary>
    private SendOutcome MarkUnconfirmed(string localId)
    {
        // The bubble stays, marked unconfirmed, and the send is saved for a later check.
        lock (_lock) _t.MarkFailed(localId, UnconfirmedMark);
        NoteLostSend(localId, false);
        Changed?.Invoke();
        return SendOutcome.Unconfirmed;
    }

    private Task<JsonNode> Submit(string runtime, string text, CancellationToken ct, bool queued = false,
        JsonObject? extra = null, string? localId = null)
    {
        var p = new JsonObject { ["session_id"] = runtime, ["text"] = text, ["profile"] = Profile };
        if (localId != null) p["submission_id"] = AuthorityWire.SubmissionId(_submitNonce, localId);
        if (queued) p["queued"] = true;
        if (extra != null)
            foreach ((string key, JsonNode? value) in extra) p[key] = value?.DeepClone();
        // Submit allows 30 minutes (1800 s) before timing out.
        return _client.Rpc.RequestAsync("prompt.submit", p, TimeSpan.FromSeconds(1800), ct);
    }

    /// <summary>Submits again while the gateway reports it busy, for up to six seconds.</summary>
    private async Task<JsonNode> RetryBusy(string runtime, string text, CancellationToken ct, bool queued = false,
        string? localId = null)
    {
        DateTimeOffset until = DateTimeOffset.UtcNow.AddSeconds(6);
        while (true)
        {
            // The 150 ms pause comes before every attempt, including the first.
            await Task.Delay(150, ct);
            try { return await Submit(runtime, text, ct, queued, null, localId); }
            catch (GatewayException e) when (e.RpcCode == 4009 && DateTimeOffset.UtcNow < until) { }
        }
    }

    /// <summary>
    /// Marks the prompt this client has just sent as a steer, before the steer call goes out.
    /// Returns the id the bubble goes by for <see cref="RedirectAsync"/>.
    /// </summary>
    public string BeginSteer(string shown)
    {
        string id;
        lock (_lock) id = _t.BeginSteer(shown);
        Changed?.Invoke();
        return id;
    }

    /// <summary>Redirects the running turn without interrupting it.</summary>
    /// <returns>The result, plus whether the gateway said it cannot redirect at all.</returns>
    public async Task<(SteerOutcome Result, bool Retire)> RedirectAsync(string localId, string text)
    {
        // A steer racing a stale runtime gets one retry on a fresh resume.
        GatewayException? failure = null;
        // Two attempts at most. Only a stale runtime (4001) earns the second one.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string runtime;
            try { runtime = await ResumeAsync(CancellationToken.None); }
            catch (GatewayException) { break; }
            try
            {
                JsonNode? r = await _client.Rpc.RequestAsync("session.redirect",
                    new JsonObject { ["session_id"] = runtime, ["text"] = text,
                        ["profile"] = Profile },
                    TimeSpan.FromSeconds(20));
                string status = J.Str(r, "status") ?? "";
                if (status == "redirected")
                {
                    lock (_lock) _t.SteerTaken(localId);
                    Changed?.Invoke();
                    return (SteerOutcome.Redirected, false);
                }
                if (status == "queued")
                {
                    lock (_lock) _t.SteerNextTurn(localId);
                    Changed?.Invoke();
                    return (SteerOutcome.NextTurn, false);
                }
                // Any other status means the gateway did not take the text.
                failure = null;
                break;
            }
            catch (GatewayException e)
            {
                failure = e;
                if (e.RpcCode == 4001) { _runtimeId = null; continue; }
                break;
            }
        }
        lock (_lock) _t.SteerFailed(localId);
        Changed?.Invoke();
        // Steering is retired only when the gateway lacks the method (-32601, JSON-RPC's
        // method-not-found) or answers 4010.
        bool retire = failure is { RpcCode: -32601 or 4010 };
        return (SteerOutcome.Failed, retire);
    }

    /// <summary>True while a turn runs that is not already unwinding from a stop.</summary>
    public bool CanSteerNow { get { lock (_lock) return _t.Busy && !_t.StopUnwinding; } }

    /// <summary>Inserts a local-only row.</summary>
    public string AddLocalRow(Role role, ChatPart part)
    {
        string id;
        lock (_lock) id = _t.AddLocal(role, part);
        Changed?.Invoke();
        return id;
    }

    /// <summary>Replaces a local row's part.</summary>
    public void UpdateLocalRow(string id, ChatPart part)
    {
        lock (_lock) _t.ReplaceLocal(id, part);
        Changed?.Invoke();
    }

    /// <exception cref="GatewayException">The gateway refused the call; its message is meant to be shown as is.</exception>
    public async Task<JsonNode?> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default)
    {
        string runtime = await ResumeAsync(ct);
        // This overload writes session_id and profile into the caller's object.
        parameters["session_id"] = runtime;
        parameters["profile"] = Profile;
        return await _client.Rpc.RequestAsync(method, parameters, timeout, ct);
    }

    /// <summary>
    /// Calls the gateway for this session; a runtime the gateway no longer knows is resumed
    /// once and the call repeated.
    /// </summary>
    public async Task<JsonNode?> CallAsync(string method, JsonObject parameters, TimeSpan timeout, SessionNeed need,
        CancellationToken ct = default)
    {
        // With no runtime, ResumeFirst resumes and Required refuses. Any other need sends the call
        // without a session_id.
        if (_runtimeId == null)
        {
            if (need == SessionNeed.ResumeFirst) await ResumeAsync(ct);
            else if (need == SessionNeed.Required)
                throw new GatewayException("loading", "This chat is still loading. Try again when it is ready.");
        }
        bool resumed = false;
        while (true)
        {
            string? runtime = _runtimeId;
            // Cloned on every pass, so the caller's parameters are never changed and each attempt
            // gets nodes with no parent.
            JsonObject call = parameters.DeepClone().AsObject();
            if (runtime != null) call["session_id"] = runtime;
            call["profile"] = Profile;
            try { return await _client.Rpc.RequestAsync(method, call, timeout, ct); }
            catch (GatewayException e) when (e.RpcCode == 4001 && !resumed && runtime != null)
            {
                resumed = true;
                _runtimeId = null;
                try { await ResumeAsync(ct); }
                catch (GatewayException) { ExceptionDispatchInfo.Throw(e); }
            }
        }
    }

    public async Task<string> RenameAsync(string title, CancellationToken ct = default)
    {
        string typed = title.Trim();
        JsonNode? r = await CallAsync("session.title", new JsonObject { ["title"] = typed },
            TimeSpan.FromSeconds(20), ct);
        Title = J.Text(r, "title") ?? typed;
        TitleChanged?.Invoke(Title);
        return Title;
    }

    /// <summary>Picking the same emoji again takes the reaction back off, as Slack and Telegram both do.</summary>
    public async Task ReactAsync(string messageId, string emoji, CancellationToken ct = default)
    {
        ChatMessage? message; lock (_lock) message = _t.Messages.LastOrDefault(x => x.Id == messageId);
        if (message == null) return;
        IReadOnlyList<MessageReaction> before = message.Reactions ?? Array.Empty<MessageReaction>();
        string? mine = before.FirstOrDefault(r => r.IsMine)?.Emoji;
        // Picking the emoji already marked as mine sends null, which takes the reaction off.
        string? chosen = emoji == mine ? null : emoji;
        // Shown before the gateway answers, and restored from before if the call fails.
        lock (_lock) _t.SetReactions(messageId, MessageReactions.Applying(before, chosen, "user", null));   // at once
        Changed?.Invoke();
        try
        {
            var p = new JsonObject { ["emoji"] = chosen, ["author"] = "user" };
            // The gateway row when it has one, the role otherwise.
            if ((message.ReactionRow ?? message.RowId) is { } row) p["row_id"] = row;
            else p["newest_role"] = message.Role == Role.User ? "user" : "assistant";
            JsonNode? r = await CallAsync("message.react", p, TimeSpan.FromSeconds(10), ct);
            // The count the gateway read back, which is the one the badge should show.
            lock (_lock) _t.SetReactions(messageId, MessageReactions.Decode(J.Get(r, "reactions")));
        }
        catch (GatewayException)
        {
            lock (_lock) _t.SetReactions(messageId, before);
            Changed?.Invoke();
            throw;
        }
        Changed?.Invoke();
    }

    /// <summary>Refreshes history and swallows gateway errors.</summary>
    private async Task RefreshQuietly()
    {
        try { await RefreshAsync(); } catch (GatewayException) { }
    }

    private void OnEvent(RpcEvent e)
    {
        // Checked before the session filter, since this event names the runtime in its payload.
        if (e.Type == "session.reclaimed" && J.Text(e.Payload, "session_id") == _runtimeId)
        {
            _runtimeId = null;
            return;
        }
        if (e.SessionId.Length == 0 || e.SessionId != _runtimeId || e.Type == "hq.replay_truncated")
        {
            if (e.Type == "hq.replay_truncated" && e.SessionId == _runtimeId) RefreshQuietly();
            return;
        }
        // A stop asked for before the turn began is sent as an interrupt when the reply starts.
        // The flag is cleared first so this happens once. The request is not awaited.
        if (_stopPending && e.Type == "message.start" && _runtimeId is { } runtime)
        {
            _stopPending = false;
            _ = _client.Rpc.RequestAsync("session.interrupt",
                new JsonObject { ["session_id"] = runtime, ["profile"] = Profile }, TimeSpan.FromSeconds(40));
        }
        // A failed resume drops the runtime, so the next call resumes afresh.
        if (e.Type == "session.resume_progress" && J.Str(e.Payload, "status") == "failed")
        {
            _runtimeId = null;
            return;
        }
        if (e.Type == "session.info" && e.Payload is JsonObject info)
        {
            Cwd = J.Str(info, "cwd") ?? Cwd;
            InfoChanged?.Invoke(info);
        }
        NoteCacheWarmth(e.Payload);
        Transcript.Outcome outcome;
        lock (_lock) outcome = _t.Apply(e);
        EventApplied?.Invoke(e);
        if (outcome == Transcript.Outcome.Problem)
        {
            string? problem;
            lock (_lock) problem = _t.ProblemText;
            RaiseProblem(problem ?? "");
            return;
        }
        if (outcome == Transcript.Outcome.None)
        {
            // The gateway reports idle while this transcript has no running turn. Listeners still
            // hear that a run ended.
            if (e.Type == "session.info" && J.Bool(e.Payload, "running") == false && !Busy) TurnEnded?.Invoke(true);
            return;
        }
        // Recorded before Changed, so the redraw can already show the turn's duration.
        if (outcome == Transcript.Outcome.TurnEnded) MarkTurn();
        EndExternalIfOursRuns();
        Changed?.Invoke();
        if (outcome == Transcript.Outcome.TurnEnded)
        {
            TurnInterrupted = false;
            TurnEnded?.Invoke(e.Type == "session.info");
            RefreshQuietly();
        }
    }

    private void OnReconnected(bool restarted)
    {
        // After a gateway restart the old runtime cannot be activated, so it goes straight to a
        // resume.
        if (restarted) _runtimeId = null;
        _ = Task.Run(async () =>
        {
            bool read = false;
            try
            {
                if (_runtimeId is { } runtime)
                {
                    try
                    {
                        JsonNode snapshot = await _client.Rpc.RequestAsync("session.activate",
                            new JsonObject { ["session_id"] = runtime, ["cols"] = 96, ["omit_messages"] = true,
                                ["profile"] = Profile },
                            TimeSpan.FromSeconds(30));
                        // Either step may settle or end a turn. History is reloaded only when one
                        // did, or after a restart.
                        read |= EndOwnTurnIfAnotherRuns(snapshot);
                        read |= GraftInflight(snapshot);
                    }
                    catch (GatewayException e) when (e.RpcCode is 4001 or 4007)
                    {
                        _runtimeId = null;
                    }
                }
                await ResumeAsync(CancellationToken.None);
                if (restarted | read) await RefreshAsync();
            }
            catch (GatewayException) { }
        });
    }

    /// <summary>Records how long the finished turn ran, under its prompt bubble.</summary>
    private void MarkTurn()
    {
        // Only turns this process timed itself, with their prompt remembered, get a mark.
        if (_turnStarted is not { } started || _turnPrompt is not { } prompt) return;
        _turnStarted = null;
        ChatMessage? bubble;
        lock (_lock) bubble = _t.Messages.LastOrDefault(m => m.Role == Role.User && m.Text == prompt);
        if (bubble == null) return;
        double seconds = (DateTimeOffset.Now - started).TotalSeconds;
        lock (TurnMarks)
        {
            TurnMarks[MarkKey(bubble)] = seconds;
            // Stored under both the row key and the text key, so the mark is found before and
            // after the bubble gets its row id.
            TurnMarks[MarkKey(bubble with { RowId = null })] = seconds;
            while (TurnMarks.Count > 400) TurnMarks.Remove(TurnMarks.Keys.First());
        }
    }

    public ValueTask DisposeAsync()
    {
        // Set first, so outside-work loops and their follow-up reads stop at their next check.
        _closed = true;
        EndExternalWork("screen off");
        _client.Rpc.Event -= OnEvent;
        _client.Rpc.Reconnected -= OnReconnected;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Owns the saved sends. Settable, because tests build the session before the store exists;
    /// without one, nothing is remembered.
    /// </summary>
    public LostSends? LostSends { get; set; }

    /// <summary>What a saved send is filed under: this chat's stored id, when it has one.</summary>
    private string? LostSendChatId =>
        StoredId.Length > 0 ? StoredId : null;

    /// <summary>Saves this send where a later connection can find it; see <see cref="LostSends"/>.</summary>
    internal void NoteLostSend(string localId, bool memo)
    {
        LostSends? store = LostSends;
        // Memo sends and chats without a stored id are never saved.
        if (store == null || memo || LostSendChatId is not { } chatId) return;
        // The newest row before the send, so a later read can tell where it belongs.
        LostSends.Entry entry;
        lock (_lock)
        {
            IReadOnlyList<ChatMessage> live = _t.Messages;
            int at = LostIndexOf(live, localId);
            // Only user bubbles still in the transcript are saved.
            if (at < 0 || live[at].Role != Role.User) return;
            // Max over nullable rows gives null when none of the earlier bubbles has a row id. A
            // first bubble gets 0 instead, meaning it belongs before everything. A null After
            // makes placement and arrival fall back to timestamps.
            long? after = live.Take(at).Select(m => m.RowId).Where(r => r != null).Max()
                ?? (at == 0 ? 0 : default(long?));
            entry = new LostSends.Entry(localId, live[at].Text,
                live[at].Timestamp ?? DateTimeOffset.Now, after);
        }
        store.Note(_client.AccountId, Profile, chatId, entry);
    }

    internal void ClearLostSend(string messageId)
    {
        LostSends? store = LostSends;
        if (store != null && LostSendChatId is { } chatId) store.Clear(_client.AccountId, Profile, chatId, messageId);
    }

    /// <summary>Forgets the saved sends the transcript shows as delivered.</summary>
    public void SettleLostSends()
    {
        if (LostSends is not { } store || LostSendChatId is not { } chatId) return;
        foreach (LostSends.Entry entry in store.Entries(_client.AccountId, Profile, chatId))
        {
            bool settled;
            lock (_lock)
            {
                IReadOnlyList<ChatMessage> live = _t.Messages;
                int at = LostIndexOf(live, entry.Id);
                // A bubble still on screen is settled once its error is gone. A bubble no longer
                // shown is settled only if the transcript holds a matching delivered row.
                settled = at >= 0 ? live[at].Error == null : LostSendArrived(live, entry);
            }
            if (settled) store.Clear(_client.AccountId, Profile, chatId, entry.Id);
        }
    }

    /// <summary>
    /// Folds the saved sends into the freshly loaded transcript, so a send swallowed by a dead
    /// connection still has its bubble after the client restarts. Returns true when it added one.
    /// </summary>
    public bool RestoreLostSends()
    {
        if (LostSends is not { } store || LostSendChatId is not { } chatId) return false;
        // Settled first, so a send the history now shows is not brought back as lost.
        SettleLostSends();
        int restored = 0;
        var relocated = new List<(string Old, string New)>();
        lock (_lock)
        {
            foreach (LostSends.Entry entry in store.Entries(_client.AccountId, Profile, chatId))
            {
                // A saved send whose bubble is already present is left alone; only missing ones
                // are added back.
                if (LostIndexOf(_t.Messages, entry.Id) >= 0) continue;   // the client that sent it kept its id
                // Restored bubbles get a "local-user-lost-" id plus 8 hex characters. The store is
                // rekeyed so later clears and checks find the new id.
                string id = entry.Id.StartsWith("local-user-lost-", StringComparison.Ordinal)
                    ? entry.Id : "local-user-lost-" + Guid.NewGuid().ToString("N")[..8];
                var message = new ChatMessage(id, Role.User,
                    new ChatPart[] { new TextPart(entry.Text) },
                    entry.At, null, false, false, false, UnconfirmedMark);
                // Restored where it was typed rather than at the end.
                _t.Insert(message, LostSendPlace(_t.Messages, entry));
                restored++;
                if (id != entry.Id) relocated.Add((entry.Id, id));
            }
        }
        // The store is rekeyed after the transcript lock is released.
        foreach ((string old, string now) in relocated) store.Rekey(_client.AccountId, Profile, chatId, old, now);
        return restored > 0;
    }

    /// <summary>Where a saved send goes in the transcript.</summary>
    public int LostSendPlace(LostSends.Entry entry) { lock (_lock) return LostSendPlace(_t.Messages, entry); }

    // Attachment sends

    private void StopAttachmentSends()
    {
        // A stop both bumps the epoch seen by sends in progress and interrupts the upload waits
        // they are blocked on.
        Interlocked.Increment(ref _stopEpoch);
        List<string> sending;
        lock (_inFlightAttachments) sending = _inFlightAttachments.Values.SelectMany(x => x).ToList();
        if (sending.Count > 0) _sendingCenter?.InterruptWaits(sending);
    }

    /// <summary>The bubble's view of a staged attachment, before the gateway has it.</summary>
    private static MessageAttachment LocalAttachment(DraftAttachment a)
    {
        AttachmentKind kind = a.Kind switch
        {
            DraftKind.Image => AttachmentKind.Image,
            DraftKind.Link => AttachmentKind.Link,
            _ => AttachmentKind.File,
        };
        return new MessageAttachment(kind, new AttachmentSource.Local(a.Id, a.LocalFile), a.Name,
            a.PixelWidth, a.PixelHeight, a.ByteSize <= 0 ? null : (long?)a.ByteSize,
            a.Kind == DraftKind.Image ? a.GatewayPath : null);
    }

    /// <summary>Sends text with attachments; without attachments it is a plain send.</summary>
    public async Task SendAsync(string text, IReadOnlyList<DraftAttachment> attachments, AttachmentCenter center,
        CancellationToken ct = default)
    {
        if (attachments.Count == 0)
        {
            await SendAsync(text, ct, false, null);
            return;
        }
        SendFailure = null;
        ClearProblemForSend();
        _sendingCenter = center;
        // The epoch is read before anything is staged, so a stop at any later point shows as a
        // changed count.
        int epoch = Volatile.Read(ref _stopEpoch);
        List<string> ids = attachments.Select(a => a.Id).ToList();
        ChatMessage local;
        lock (_lock)
        {
            local = _t.AddLocalUser(AttachmentSender.BubbleText(text, attachments),
                [.. attachments.OrderBy(a => a.Kind != DraftKind.Image ? 1 : 0)
                    .Select(a => new AttachmentPart(LocalAttachment(a)))]);
            _t.BeginPreparing(local.Id);
        }
        _stopPending = false;
        Changed?.Invoke();
        // Registered before the uploads are awaited, so a stop can interrupt those waits.
        lock (_inFlightAttachments) _inFlightAttachments[local.Id] = ids;
        try
        {
            (AttachedSend? sent, string? reason) = await AttachForSendAsync(attachments, local.Id, epoch, center, ct);
            if (sent == null)
            {
                Withdraw(local.Id, center, text, attachments, reason);
                return;
            }
            string prompt = AttachmentSender.PromptText(text, sent.FileRefs,
                attachments.Any(a => a.Kind == DraftKind.Image));
            lock (_lock) _t.EndPreparing(local.Id);
            bool submitted = false;
            OwnerWaitRun wait = BeginOwnerWaitRun(local.Id);
            try
            {
                string runtime = _runtimeId ?? await ResumeAsync(ct);
                bool resumed = false;
                JsonNode reply;
                while (true)
                {
                    try
                    {
                        // Set before the call, so a timeout or drop that follows counts as
                        // possibly delivered rather than as a refusal.
                        submitted = true;
                        reply = await SubmitWithAsync(runtime, prompt, sent, local.Id, ct);
                        break;
                    }
                    catch (GatewayException e) when (e.Code == "rpc")
                    {
                        // Reset because an rpc error is an answer from the gateway, so the submit
                        // was not taken.
                        submitted = false;
                        (OwnerStep step, string why) = await OwnerRefusalAsync(wait, e, sent.Photos.Count > 0);
                        switch (step)
                        {
                            case OwnerStep.Retry:
                                // An owner wait may outlast the runtime. The runtime may also be
                                // replaced once more after a successful wait.
                                resumed = false;
                                // A wait that lost the runtime resumes and attaches the photos to
                                // the new one before submitting again.
                                if (_runtimeId == null)
                                {
                                    string again = await ResumeAsync(ct);
                                    if (await ReattachPhotosAsync(sent, again) is { } failed)
                                    {
                                        Withdraw(local.Id, center, text, attachments, failed);
                                        return;
                                    }
                                }
                                runtime = _runtimeId ?? await ResumeAsync(ct);
                                continue;
                            case OwnerStep.Stopped:
                                await DetachPhotosAsync(sent);
                                Withdraw(local.Id, center, text, attachments, null);
                                return;
                            case OwnerStep.Locked:
                                await DetachPhotosAsync(sent);
                                Withdraw(local.Id, center, text, attachments, why);
                                ShowChatLocked(why);
                                return;
                            // The gateway took the prompt but could not confirm the owner ran it.
                            // The bubble keeps the gateway copies and shows the unconfirmed mark.
                            case OwnerStep.Unconfirmed:
                                FinishAttachmentSend(sent, attachments, local.Id, center);
                                lock (_lock) _t.MarkFailed(local.Id, UnconfirmedMark);
                                Changed?.Invoke();
                                return;
                            case OwnerStep.Refuse:
                                await DetachPhotosAsync(sent);
                                Withdraw(local.Id, center, text, attachments, why);
                                return;
                        }
                        // NotOwner falls through to here. Only a stale runtime (4001 or 4007) is
                        // resumed, once, with photos reattached. Any other refusal goes to the
                        // outer catch and the send is withdrawn.
                        if (e.RpcCode is not (4001 or 4007) || resumed) throw;
                        resumed = true;
                        _runtimeId = null;
                        string fresh = await ResumeAsync(ct);
                        if (await ReattachPhotosAsync(sent, fresh) is { } lost)
                        {
                            Withdraw(local.Id, center, text, attachments, lost);
                            return;
                        }
                        runtime = fresh;
                    }
                }
                EndOwnerWait(wait);
                lock (_lock) _t.MarkSent(local.Id, J.Int(reply, "user_row_id"));
                Changed?.Invoke();
                FinishAttachmentSend(sent, attachments, local.Id, center);
            }
            catch (GatewayException e)
            {
                EndOwnerWait(wait);
                center.SendEnded(ids);
                // A timeout or drop after the submit went out keeps the bubble as unconfirmed.
                // Withdrawing it could lose a message the gateway did receive.
                if (submitted && (e.Code is "timeout" or "offline"))
                {
                    lock (_lock) _t.MarkFailed(local.Id, UnconfirmedMark);
                    Changed?.Invoke();
                    return;
                }
                // Photos are detached from the runtime before the draft is handed back, so a later
                // send does not carry them twice.
                await DetachPhotosAsync(sent);
                Withdraw(local.Id, center, text, attachments, e.Message);
            }
        }
        finally
        {
            // Runs on every exit, so neither the preparing state nor the in-flight entry outlives
            // the send.
            lock (_lock) _t.EndPreparing(local.Id);
            lock (_inFlightAttachments) _inFlightAttachments.Remove(local.Id);
        }
    }

    /// <summary>Takes the bubble back and returns the text and attachments to the draft.</summary>
    private void Withdraw(string localId, AttachmentCenter center, string text,
        IReadOnlyList<DraftAttachment> attachments, string? reason)
    {
        lock (_lock) _t.Withdraw(localId);
        if (reason != null) SetSendFailure(reason);
        // The draft gets each attachment's latest state from the center when it still has one.
        List<DraftAttachment> current = attachments.Select(a => center.Item(a.Id) ?? a).ToList();
        center.SendEnded(attachments.Select(a => a.Id));
        center.ReturnToDraft(DraftScope, Profile, text, current, true);
        Changed?.Invoke();
        SendReturned?.Invoke(reason);
    }

    /// <summary>
    /// Waits for the uploads and attaches each file to the runtime. Null with a reason when the
    /// send cannot go on, null with no reason when it was stopped.
    /// </summary>
    private async Task<(AttachedSend? Sent, string? Reason)> AttachForSendAsync(
        IReadOnlyList<DraftAttachment> attachments, string localId, int epoch, AttachmentCenter center,
        CancellationToken ct)
    {
        // True once any stop has landed since this send read the epoch.
        bool StopRequested() => Volatile.Read(ref _stopEpoch) != epoch;

        List<string> ids = attachments.Select(o => o.Id).ToList();
        var staged = new Dictionary<string, StagedFile>();
        foreach (DraftAttachment a in attachments)
        {
            StagedFile uploaded;
            try { uploaded = await center.AwaitUploadedAsync(a.Id, true); }
            catch (AttachmentUploadException e)
            {
                center.SendEnded(ids);
                // A failure caused by a stop hands the draft back with no reason shown.
                return (null, StopRequested() ? null : e.Reason);
            }
            if (StopRequested())
            {
                center.SendEnded(ids);
                return (null, null);
            }
            staged[a.Id] = uploaded;
            // The bubble learns each image's gateway path as soon as the upload lands.
            if (a.Kind == DraftKind.Image) SetUploadedPath(localId, a.Id, uploaded.Path);
        }
        bool resumed = false;
        AttachedSend sent;
        while (true)
        {
            string runtime;
            try { runtime = _runtimeId ?? await ResumeAsync(ct); }
            catch (GatewayException e)
            {
                center.SendEnded(ids);
                return (null, StopRequested() ? null : e.Message);
            }
            // A fresh AttachedSend for every pass, so a retry after a stale runtime starts from an
            // empty set.
            sent = new AttachedSend { ViaAuthority = AttachmentSender.IsAuthority(_client.Rpc) };
            bool stale = false;
            foreach (DraftAttachment a in attachments)
            {
                if (StopRequested())
                {
                    await DetachPhotosAsync(sent);
                    center.SendEnded(ids);
                    return (null, null);
                }
                if (!staged.TryGetValue(a.Id, out StagedFile file)) continue;
                if (a.Kind == DraftKind.Link)
                {
                    if (a.RefText is { } link) sent.FileRefs.Add(link);
                    continue;
                }
                AttachmentSender.Attached? attached;
                AttachmentSender.AttachFailure failed;
                // Images sent via authority travel as bytes inside the submit's attachments list.
                // They are never added to Photos, so detach and reattach skip them.
                if (a.Kind == DraftKind.Image && sent.ViaAuthority)
                {
                    byte[]? data = null;
                    try { data = await File.ReadAllBytesAsync((center.Item(a.Id) ?? a).LocalFile, ct); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                    // A missing, unreadable or empty local file ends the send.
                    if (data == null || data.Length <= 0)
                    {
                        center.SendEnded(ids);
                        return (null, "This attachment is no longer on this PC.");
                    }
                    (attached, string? mime, failed) =
                        await AttachmentSender.AttachImageBytesAsync(_client.Rpc, runtime, data, a.Name, Profile, ct);
                    if (attached != null)
                        sent.SubmitAttachments.Add(new JsonObject { ["path"] = attached.StoredPath, ["mime"] = mime });
                }
                else if (a.Kind == DraftKind.Image)
                {
                    (attached, failed) =
                        await AttachmentSender.AttachImageAsync(_client.Rpc, runtime, file.Path, a.Name, Profile, ct);
                }
                else
                {
                    (attached, failed) =
                        await AttachmentSender.AttachFileAsync(_client.Rpc, runtime, file.Path, a.Name, Profile, ct);
                }
                if (attached != null)
                {
                    if (a.Kind == DraftKind.Image)
                    {
                        sent.Photos.Add((a.Id, attached.StoredPath));
                        sent.StoredPaths[a.Id] = attached.StoredPath;
                        // The bubble's path is updated only when the gateway stored the image
                        // somewhere new.
                        if (attached.StoredPath != file.Path) SetUploadedPath(localId, a.Id, attached.StoredPath);
                    }
                    else
                    {
                        if (attached.RefText != null) sent.FileRefs.Add(attached.RefText);
                        // A file is known by the path in its reference text when that can be read,
                        // otherwise by the stored path.
                        sent.StoredPaths[a.Id] =
                            (attached.RefText != null ? AttachmentSender.RefPath(attached.RefText) : null)
                            ?? attached.StoredPath;
                        // The staging folder is released only after the gateway reports it kept
                        // its own copy. Folders are released once the send finishes.
                        if (AttachmentStager.StagedCopyReleased(attached.Uploaded, attached.StoredPath, file.Folder))
                            sent.ReleasedFolders.Add(file.Folder);
                    }
                }
                else
                {
                    // A stale runtime gets one fresh resume and a second pass.
                    if (failed.Stale && !resumed)
                    {
                        stale = true;
                        break;
                    }
                    await DetachPhotosAsync(sent);
                    center.SendEnded(ids);
                    return (null, StopRequested() ? null : failed.Reason);
                }
            }
            // Only one stale pass is allowed; the second stale failure returns its reason.
            if (!stale) break;
            resumed = true;
            // Clearing the runtime makes the next pass resume a fresh one.
            _runtimeId = null;
        }
        // Checked once more after attaching, so a stop during the last attach still withdraws the
        // send.
        if (StopRequested())
        {
            await DetachPhotosAsync(sent);
            center.SendEnded(ids);
            return (null, null);
        }
        return (sent, null);
    }

    private Task<JsonNode> SubmitOnceAsync(string runtime, string text, AttachedSend sent, string localId,
        CancellationToken ct)
    {
        var p = new JsonObject { ["session_id"] = runtime, ["text"] = text, ["profile"] = Profile,
            ["submission_id"] = AuthorityWire.SubmissionId(_submitNonce, localId) };
        if (sent.SubmitAttachments.Count > 0) p["attachments"] = sent.SubmitAttachments.DeepClone();
        return _client.Rpc.RequestAsync("prompt.submit", p, TimeSpan.FromSeconds(1800), ct);
    }

    /// <summary>Submits, retrying while the gateway reports it busy for up to six seconds.</summary>
    private async Task<JsonNode> SubmitWithAsync(string runtime, string text, AttachedSend sent, string localId,
        CancellationToken ct)
    {
        DateTimeOffset until = DateTimeOffset.UtcNow.AddSeconds(6);
        while (true)
        {
            // Unlike RetryBusy, the first attempt goes out at once. After that, retries on busy
            // (4009) are spaced 150 ms apart until six seconds have passed, then the error is
            // thrown.
            try { return await SubmitOnceAsync(runtime, text, sent, localId, ct); }
            catch (GatewayException e) when (e.RpcCode == 4009 && DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(150, ct);
            }
        }
    }

    /// <summary>Attaches the photos again to a fresh runtime. Returns why it failed, or null.</summary>
    private async Task<string?> ReattachPhotosAsync(AttachedSend sent, string runtime)
    {
        // Authority sends carry image bytes with the submit, so there is nothing to attach again.
        if (sent.ViaAuthority) return null;
        var attached = new List<(string DraftId, string Path)>();
        foreach ((string draftId, string path) in sent.Photos)
        {
            (AttachmentSender.Attached? again, AttachmentSender.AttachFailure failed) =
                await AttachmentSender.AttachImageAsync(_client.Rpc, runtime, path,
                    MediaKinds.NameOfPath(path, true), Profile, default);
            if (again != null)
            {
                attached.Add((draftId, again.StoredPath));
                sent.StoredPaths[draftId] = again.StoredPath;
            }
            else
            {
                // On failure, Photos is cut down to what the new runtime already has. The detach
                // then removes only those.
                sent.Photos = attached;
                await DetachPhotosAsync(sent);
                return failed.Reason;
            }
        }
        sent.Photos = attached;
        return null;
    }

    private async Task DetachPhotosAsync(AttachedSend sent)
    {
        // Detaching needs the current runtime; without one, or with no photos, nothing is sent.
        if (sent.Photos.Count == 0 || sent.ViaAuthority || _runtimeId is not { } runtime) return;
        foreach (var (_, path) in sent.Photos)
            await AttachmentSender.DetachImageAsync(_client.Rpc, runtime, path, Profile);
    }

    /// <summary>Notes on the bubble where the gateway stored one draft attachment.</summary>
    private void SetUploadedPath(string localId, string draftId, string path)
    {
        lock (_lock)
        {
            _t.Revise(localId, m => m with
            {
                Parts = [.. m.Parts.Select(p =>
                    p is AttachmentPart { Attachment.Source: AttachmentSource.Local local } part
                        && local.DraftId == draftId
                        ? new AttachmentPart(part.Attachment with { UploadedPath = path })
                        : p)],
            });
        }
    }

    /// <summary>Points the sent bubble at the gateway copies and releases the drafts.</summary>
    private void FinishAttachmentSend(AttachedSend sent, IReadOnlyList<DraftAttachment> attachments, string localId,
        AttachmentCenter center)
    {
        foreach (DraftAttachment d in attachments)
        {
            if (!sent.StoredPaths.TryGetValue(d.Id, out string? stored) || d.Kind == DraftKind.Link) continue;
            DraftAttachment current = center.Item(d.Id) ?? d;
            // The media cache is seeded from the local file, so the sent bubble can show it before
            // any download. Links are skipped.
            if (File.Exists(current.LocalFile))
                center.Media.Seed(Profile, stored, current.LocalFile, d.Name, d.Kind == DraftKind.Image);
        }
        lock (_lock)
        {
            _t.Revise(localId, m => m with
            {
                Parts = [.. m.Parts.Select(p =>
                    p is AttachmentPart { Attachment.Source: AttachmentSource.Local local } part
                        && sent.StoredPaths.TryGetValue(local.DraftId, out string? gatewayPath)
                        ? new AttachmentPart(part.Attachment with
                            { Source = new AttachmentSource.Gateway(gatewayPath), UploadedPath = null })
                        : p)],
            });
        }
        Changed?.Invoke();
        List<string> ids = attachments.Select(a => a.Id).ToList();
        center.SendEnded(ids);
        center.Release(ids);
        // Folder releases are not awaited.
        foreach (string folder in sent.ReleasedFolders) _ = center.Stager.ReleaseAsync(folder, Profile);
    }

    // Branch and rewind

    /// <summary>
    /// Branches the chat at <paramref name="messageId"/>, or the whole stored chat when it is null.
    /// </summary>
    public async Task<ChatBranchResult> BranchAsync(string? messageId, CancellationToken ct = default)
    {
        JsonNode? result;
        if (messageId != null)
        {
            // Branch counts are taken from a settled transcript, so a running reply blocks it.
            if (Busy) throw new GatewayException("branch", "Stop the current reply before branching from it.");
            ChatMessage target = Messages.FirstOrDefault(m => m.Id == messageId)
                ?? throw new GatewayException("branch", "This message isn't in the chat anymore.");
            if (target.Id.StartsWith("local-", StringComparison.Ordinal) && target.RowId == null)
                throw new GatewayException("branch", "This message isn't saved on your gateway yet.");
            IReadOnlyList<ChatMessage> all = Messages;
            // With older rows still unloaded, up to 500 rows are read so the count covers the chat
            // as stored.
            if (_hasOlder) all = (await _client.HistoryAsync(Profile, StoredId, 500, 0, ct)).Messages;
            string? anchor = all.Any(m => m.Id == messageId) ? messageId
                : target.RowId is { } row ? all.LastOrDefault(m => m.RowId == row)?.Id : null;
            if (anchor == null || RewindParams.BranchCount(anchor, all) is not { } count)
                throw new GatewayException("branch", "This message isn't saved on your gateway yet.");
            result = await CallAsync("session.branch", new JsonObject { ["count"] = count },
                TimeSpan.FromSeconds(60), SessionNeed.ResumeFirst, ct);
        }
        else
        {
            var p = new JsonObject { ["cols"] = 96, ["source"] = "desktop", ["parent_session_id"] = StoredId,
                ["profile"] = Profile };
            if (Cwd is { Length: > 0 } cwd) p["cwd"] = cwd;
            try
            {
                result = await _client.Rpc.RequestAsync("session.branch_stored", p, TimeSpan.FromSeconds(60), ct);
            }
            catch (GatewayException e) when (e.RpcCode == -32601
                || e.Message.Contains("method not found", StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains("unknown method", StringComparison.OrdinalIgnoreCase))
            {
                // Older gateways: create a new session seeded with the history instead.
                IReadOnlyList<ChatMessage> history = (await _client.HistoryAsync(Profile, StoredId, 500, 0, ct)).Messages;
                var messages = new JsonArray();
                // Only user and assistant rows with visible content seed the new session.
                foreach (ChatMessage m in history.Where(m => m.Role is Role.User or Role.Assistant))
                {
                    string blocks = MessageMenu.Blocks(m);
                    if (blocks.Length > 0)
                        messages.Add(new JsonObject
                            { ["role"] = m.Role == Role.User ? "user" : "assistant", ["content"] = blocks });
                }
                if (messages.Count == 0)
                    throw new GatewayException("branch", "Nothing to branch — send a message first.");
                p["messages"] = messages;
                result = await _client.Rpc.RequestAsync("session.create", p, TimeSpan.FromSeconds(60), ct);
            }
        }
        string? runtime = J.Text(result, "session_id");
        // The stored id falls back to the runtime id. An answer with neither is refused.
        string stored = J.Text(result, "stored_session_id") ?? runtime
            ?? throw new GatewayException("branch", "Taltedex answered the branch in a shape this app doesn't read.");
        return new ChatBranchResult(stored, runtime);
    }

    public string? Cwd { get; private set; }

    public bool CanRewind(string messageId)
    {
        ChatMessage? message = Messages.FirstOrDefault(m => m.Id == messageId);
        return message != null && ChatActionRules.CanRewind(message);
    }

    /// <summary>Sends the prompt of the last reply again in its place.</summary>
    public bool Regenerate(Action<string> onFailed)
    {
        if (Busy) return false;
        IReadOnlyList<ChatMessage> messages = Messages;
        if (ChatActionRules.RegeneratePrompt(messages) is not { } index
            || !ChatActionRules.CanRewind(messages[index])) return false;
        return RewindSubmit(index, messages[index].Text, onFailed);
    }

    /// <summary>Replaces a prompt with new text and sends it from there.</summary>
    public bool Edit(string messageId, string text, Action<string> onFailed)
    {
        IReadOnlyList<ChatMessage> messages = Messages;
        int index = IndexOf(messages, messageId);
        if (index < 0 || !ChatActionRules.CanRewind(messages[index])) return false;
        if (text.Trim().Length == 0) return false;
        string? edited = ChatActionRules.EditedText(messages[index], text);
        // Unchanged text counts as handled, and nothing is sent.
        if (edited == null) return true;
        return RewindSubmit(index, edited, onFailed);
    }

    /// <summary>Sends a prompt again from where it stands, dropping what came after it.</summary>
    public bool Rewind(string messageId, Action<string> onFailed)
    {
        IReadOnlyList<ChatMessage> messages = Messages;
        int index = IndexOf(messages, messageId);
        if (index < 0 || !ChatActionRules.CanRewind(messages[index])) return false;
        return RewindSubmit(index, messages[index].Text, onFailed);
    }

    /// <summary>The send the latest rewind started.</summary>
    public Task? RewindSend { get; private set; }

    private static int IndexOf(IReadOnlyList<ChatMessage> messages, string id)
    {
        for (int i = 0; i < messages.Count; i++) if (messages[i].Id == id) return i;
        return -1;
    }

    private bool RewindSubmit(int index, string text, Action<string> onFailed)
    {
        IReadOnlyList<ChatMessage> snapshot;
        JsonObject extra;
        ChatMessage local;
        lock (_lock)
        {
            // Checked again under the lock, because the caller found the index on a copy that may
            // be stale. Rewind needs a row the gateway knows.
            if (index >= _t.Messages.Count || _t.Messages[index].RowId is not { } row) return false;
            if (_t.Busy) _t.Stop();
            // Row ids are collected before KeepFirst cuts the transcript, so the rewind call sees
            // every row.
            List<long> rows = _t.Messages.Where(m => m.RowId != null).Select(m => m.RowId!.Value).ToList();
            extra = RewindParams.Make(row, rows);
            snapshot = _t.KeepFirst(index);
            local = _t.AddLocalUser(text);
        }
        _stopPending = false;
        TurnInterrupted = false;
        // Timed like a fresh turn, so MarkTurn records its duration under the new bubble.
        _turnStarted = DateTimeOffset.Now;
        _turnPrompt = text;
        Changed?.Invoke();
        RewindSend = SendRewindAsync(local.Id, text, extra, snapshot, onFailed);
        return true;
    }

    // Work another client is doing in this chat

    public ExternalTurn.Source? ExternalWork { get { lock (_externalGate) return _externalWork; } }

    public bool ExternalWorking => ExternalWork.HasValue;

    /// <summary>How many times outside work was seen to end.</summary>
    public int ExternalEnds => Volatile.Read(ref _externalEnds);

    public event Action<bool>? ExternalWorkChanged;

    private bool ExternalChecksAllowed => !Busy || _waitingForOwner != null;

    /// <summary>Starts watching for outside work unless a watch already runs.</summary>
    public void CheckExternalWork(string why)
    {
        // Checked before taking the gate, and again inside, so a close between the two starts
        // nothing.
        if (_closed || !_openSettled || !ExternalChecksAllowed) return;
        lock (_externalGate)
        {
            if (_externalTask != null || _closed) return;
            // Each watch owns a generation. Ending or restarting bumps it, and a loop whose
            // generation moved exits at its next check.
            int generation = ++_externalGeneration;
            var stop = new CancellationTokenSource();
            _externalStop = stop;
            _externalTask = Task.Run(() => ExternalWorkLoopAsync(why, generation, stop.Token));
        }
    }

    public void EndExternalWork(string why)
    {
        lock (_externalGate)
        {
            _externalGeneration++;
            _externalStop?.Cancel();
            _externalStop = null;
            _externalTask = null;
        }
        SetExternalWork(null, why, false);
    }

    private void EndExternalIfOursRuns()
    {
        if (ExternalWork.HasValue && Busy && _waitingForOwner == null) EndExternalWork("a turn of ours started");
    }

    private bool ExternalCurrent(int generation, CancellationToken stop) =>
        !_closed && !stop.IsCancellationRequested && generation == Volatile.Read(ref _externalGeneration);

    private async Task ExternalWorkLoopAsync(string why, int generation, CancellationToken stop)
    {
        int round = 0;
        try
        {
            while (ExternalCurrent(generation, stop) && ExternalChecksAllowed)
            {
                // The first round judges the transcript as loaded. Later rounds reload history
                // first.
                if (round > 0)
                {
                    await RefreshQuietly();
                    if (!ExternalCurrent(generation, stop) || !ExternalChecksAllowed) break;
                }
                round++;
                ExternalTurn.Source? verdict = await ExternalVerdictAsync(stop);
                if (!ExternalCurrent(generation, stop)) return;
                SetExternalWork(verdict, round == 1 ? why : $"read {round}", true);
                // No outside work seen: the watch ends, and a new one starts on the next trigger.
                if (verdict == null) return;
                await Task.Delay(ExternalPollInterval, stop);
            }
            if (ExternalCurrent(generation, stop) && ExternalWork.HasValue)
                SetExternalWork(null, Busy ? "a turn of ours started" : "screen off", false);
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_externalGate)
            {
                // Only the current watch clears the slot. A newer one may already have taken it.
                if (generation == _externalGeneration) _externalTask = null;
            }
        }
    }

    /// <summary>Asks the working ledger first; without one, judges from the history.</summary>
    private async Task<ExternalTurn.Source?> ExternalVerdictAsync(CancellationToken stop)
    {
        switch (await AskLedgerAsync(stop))
        {
            case ExternalTurn.LedgerKind.Working:
                return ExternalTurn.Source.Ledger;
            case ExternalTurn.LedgerKind.Idle:
                return null;
            default:
                DateTimeOffset? newest;
                lock (_externalGate) newest = _newestStoredAt;
                return ExternalTurn.HistoryUnfinished(Messages, newest, DateTimeOffset.UtcNow)
                    ? ExternalTurn.Source.History : null;
        }
    }

    private async Task<ExternalTurn.LedgerKind> AskLedgerAsync(CancellationToken stop)
    {
        string key = _client.AccountId;
        // A 404 is remembered per account for MissingRecheck. Until then the ledger is skipped and
        // history decides.
        if (ExternalTurn.LedgerMissingSince.TryGetValue(key, out DateTimeOffset since)
            && DateTimeOffset.UtcNow - since < ExternalTurn.MissingRecheck)
            return ExternalTurn.LedgerKind.Missing;
        // The opened id is kept too, because the gateway may have replaced the stored id since.
        var ids = new HashSet<string>(StringComparer.Ordinal) { StoredId, _openedId };
        string profile = Profile.Length == 0 ? "default" : Profile;
        try
        {
            JsonNode? working = await _client.Session.GetJsonAsync("/api/plugins/ixdazo-push/sessions/working",
                [new KeyValuePair<string, string>("profile", profile)], TimeSpan.FromSeconds(10), stop);
            ExternalTurn.LedgerMissingSince.TryRemove(key, out _);
            return ExternalTurn.LedgerNames(working, ids, profile)
                ? ExternalTurn.LedgerKind.Working : ExternalTurn.LedgerKind.Idle;
        }
        catch (GatewayException e) when (e.Status == 404)
        {
            ExternalTurn.LedgerMissingSince[key] = DateTimeOffset.UtcNow;
            return ExternalTurn.LedgerKind.Missing;
        }
        catch (GatewayException) { return ExternalTurn.LedgerKind.Failed; }
        catch (HttpRequestException) { return ExternalTurn.LedgerKind.Failed; }
    }

    private void SetExternalWork(ExternalTurn.Source? source, string why, bool readAfter)
    {
        ExternalTurn.Source? previous;
        lock (_externalGate)
        {
            // Setting the same value does nothing, so no event and no refresh follow.
            if (source == _externalWork) return;
            previous = _externalWork;
            _externalWork = source;
            // Counted so SleepForOwnerAsync can wake as soon as outside work ends.
            if (source == null && previous != null) Interlocked.Increment(ref _externalEnds);
        }
        Changed?.Invoke();
        if (previous.HasValue != source.HasValue) ExternalWorkChanged?.Invoke(source.HasValue);
        if (source == null && previous != null && readAfter && !_closed) RefreshQuietly();
    }

    /// <summary>Notes the newest stored row; a newer one starts a check for outside work.</summary>
    private void NoteStoredRows(HistoryPage page)
    {
        bool moved = false;
        lock (_externalGate)
        {
            // Either a newer timestamp or a higher row id means fresh rows arrived.
            if (page.NewestStoredAt is { } at && (_newestStoredAt is not { } seen || at > seen))
            {
                _newestStoredAt = at;
                moved = true;
            }
            if (page.NewestRowId is { } row && (_newestRowId is not { } known || row > known))
            {
                _newestRowId = row;
                moved = true;
            }
        }
        if (moved) CheckExternalWork("new rows");
    }

    private void OpenSettled()
    {
        _openSettled = true;
        CheckExternalWork("open");
    }

    // Voice memos

    public MemoAccountStores? MemoStores { get; set; }

    public IMemoGateway? MemoGateway { get; set; }

    public MemoUploadState? MemoUploads { get; set; }

    public string? MemoBotName { get; set; }

    private string BotName => MemoBotName is { Length: > 0 } name ? name : Title;

    public event Action<string, string>? MemoDraftReturned;

    public string MemoScope => DraftScope;

    public MemoFile? MemoDraft => !MemoStoresAreMine ? null : MemoStores!.Drafts?.Draft(DraftScope);

    public void SetMemoDraft(MemoFile memo)
    {
        if (!MemoStoresAreMine) return;
        MemoStores!.Drafts?.Set(memo, DraftScope);
    }

    /// <summary>True when the memo stores belong to this chat's account.</summary>
    public bool MemoStoresAreMine => MemoStores is { } stores && stores.AccountId == _client.AccountId;

    public IReadOnlyCollection<string> MemoSendIds
    {
        get { lock (_memoSends) return _memoSends.Keys.ToArray(); }
    }

    /// <summary>True while a memo of the current stop epoch is still being staged.</summary>
    public bool MemoStaging
    {
        get
        {
            int epoch = Volatile.Read(ref _stopEpoch);
            lock (_memoSends) return _memoSends.Values.Any(c => !c.Submitted && c.Epoch == epoch);
        }
    }

    private MemoSendContext? Memo(string localId)
    {
        lock (_memoSends) return _memoSends.GetValueOrDefault(localId);
    }

    private MemoUploader Uploader() =>
        new(MemoGateway ?? throw new MemoSendException("Couldn’t reach this chat."), MemoUploads);

    public Task<SendOutcome> SendMemoAsync(MemoFile memo, string typed, bool queued = false)
    {
        ChatMessage local;
        // The bubble shows the memo at once. Its text becomes the real prompt once the upload
        // lands.
        lock (_lock) local = _t.AddLocalUser(MemoText.Optimistic(memo.Path, typed));
        _stopPending = false;
        TurnInterrupted = false;
        _turnStarted = DateTimeOffset.Now;
        var context = new MemoSendContext(memo, typed, Volatile.Read(ref _stopEpoch), _client.AccountId, false);
        lock (_memoSends) _memoSends[local.Id] = context;
        Changed?.Invoke();
        return RunMemoSendAsync(local.Id, context, queued);
    }

    private SendOutcome MarkMemoUnconfirmed(string localId)
    {
        MemoSendFinished(localId, MemoSendOutcome.Unconfirmed);
        lock (_lock) _t.MarkFailed(localId, UnconfirmedMark);
        NoteLostSend(localId, true);
        Changed?.Invoke();
        return SendOutcome.Unconfirmed;
    }

    /// <summary>
    /// Uploads the memo and returns the prompt to send. Null with a reason when it failed,
    /// null with no reason when it was stopped or withdrawn.
    /// </summary>
    private async Task<(string? Prompt, string? Reason)> StageAsync(string localId, MemoSendContext context)
    {
        // Captured once, so the upload and a later ForgetStage use the same id even if the gateway
        // replaces it.
        string storedId = StoredId;
        context.StoredId = storedId;
        StagedMemo staged;
        try
        {
            staged = await Uploader().StageAsync(context.Memo, Profile, storedId, MemoAttachAsync,
                context.Staging.Token);
        }
        catch (OperationCanceledException)
        {
            if (Memo(localId) != null) WithdrawStoppedMemo(localId);
            return (null, null);
        }
        catch (Exception e) when (e is MemoSendException or GatewayException)
        {
            // A missing context means the memo was already retired elsewhere, so nothing is
            // reported.
            if (Memo(localId) == null) return (null, null);
            if (Volatile.Read(ref _stopEpoch) != context.Epoch)
            {
                WithdrawStoppedMemo(localId);
                return (null, null);
            }
            return (null, (e as MemoSendException)?.Reason ?? MemoUploader.Words(e, "send the voice memo"));
        }
        if (Memo(localId) == null) return (null, null);
        if (Volatile.Read(ref _stopEpoch) != context.Epoch)
        {
            WithdrawStoppedMemo(localId);
            return (null, null);
        }
        string prompt = MemoText.Prompt(staged.Reference, context.Typed);
        lock (_lock) _t.Revise(localId, m => m with { Parts = [new TextPart(prompt)] });
        // A steer is not timed as a turn, so only plain sends set the prompt MarkTurn looks for.
        if (!context.Steer) _turnPrompt = prompt;
        if (staged.GatewayPath is { } gatewayPath && MemoStoresAreMine)
        {
            MemoStores!.Cache?.Alias(gatewayPath, context.Memo.Path);
            MemoStores.Shapes?.Link(context.Memo.Path, gatewayPath);
        }
        context.GatewayPath = staged.GatewayPath;
        // From here on the memo counts as sent, not staging, for MemoStaging and stops.
        context.Submitted = true;
        if (staged.TranscriptFailure is { } failure && MemoStoresAreMine)
            MemoSessionNotice.Post(new MemoSessionNoticeInfo(MemoSessionNoticeKind.NoTranscript, DraftScope,
                failure, BotName));
        Changed?.Invoke();
        return (prompt, null);
    }

    /// <summary>Attaches a memo file to the runtime, resuming once if the runtime went stale.</summary>
    public async Task<JsonNode> MemoAttachAsync(JsonObject parameters, CancellationToken ct)
    {
        // Attach calls resume first when there is no runtime. A stale runtime (4001) gets one more
        // resume.
        if (_runtimeId == null) await ResumeAsync(ct);
        bool resumed = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            string runtime = _runtimeId ?? throw new MemoSendException("Couldn’t reach this chat.");
            var call = new JsonObject { ["session_id"] = runtime };
            foreach ((string key, JsonNode? value) in parameters) call[key] = value?.DeepClone();
            try { return await _client.Rpc.RequestAsync("file.attach", call, TimeSpan.FromSeconds(30), ct); }
            catch (GatewayException e) when (e.RpcCode == 4001 && !resumed)
            {
                resumed = true;
                _runtimeId = null;
                await ResumeAsync(ct);
            }
        }
    }

    /// <summary>True when a memo sent now would steer the running turn.</summary>
    public bool MemoSteers(string typed, bool redirectUnsupported)
    {
        ChatMessage? pending;
        lock (_lock) pending = _t.Messages.LastOrDefault(m => m.Role == Role.User && m.IsPending);
        // A plain memo still uploading takes the next memo as a new send rather than a steer.
        bool staging = pending != null && Memo(pending.Id) is { } memo && !memo.Submitted && !memo.Steer;
        return CanSteerNow && !staging && !redirectUnsupported && !SteerRule.IsSlashCommand(typed.Trim());
    }

    public string BeginMemoSteer(MemoFile memo, string typed)
    {
        string id = BeginSteer(MemoText.Optimistic(memo.Path, typed));
        lock (_memoSends)
            _memoSends[id] = new MemoSendContext(memo, typed, Volatile.Read(ref _stopEpoch), _client.AccountId, true);
        return id;
    }

    /// <summary>The prompt to steer with, or null and whether the steer was stopped rather than refused.</summary>
    public async Task<(string? Prompt, bool Stopped)> StageMemoSteerAsync(string localId)
    {
        MemoSendContext? context = Memo(localId);
        if (context == null) return (null, true);
        (string? prompt, string? reason) = await StageAsync(localId, context);
        if (prompt != null) return (prompt, false);
        return (null, reason == null);
    }

    public void MemoSteerTaken(string localId) => MemoSendFinished(localId, MemoSendOutcome.Acknowledged);

    public void MemoSteerNotTaken(string localId)
    {
        lock (_memoSends) _memoSends.Remove(localId);
        lock (_lock) _t.SteerFailed(localId);
        Changed?.Invoke();
    }

    private void RefuseMemo(string localId, string reason)
    {
        string typed = MemoSendFinished(localId, MemoSendOutcome.Refused) ?? "";
        lock (_lock) _t.Withdraw(localId);
        SetSendFailure(reason);
        Changed?.Invoke();
        MemoDraftReturned?.Invoke(typed, reason.Length == 0 ? NotSentWords : reason);
    }

    private void WithdrawStoppedMemo(string localId)
    {
        MemoSendContext? context = Memo(localId);
        string? typed = MemoSendFinished(localId, MemoSendOutcome.Withdrawn);
        if (typed == null) return;
        lock (_lock)
        {
            if (context?.Steer == true) _t.SteerFailed(localId);
            else _t.Withdraw(localId);
        }
        Changed?.Invoke();
        MemoDraftReturned?.Invoke(typed, StoppedBeforeSending);
    }

    /// <summary>
    /// Stops every memo still staging. True when the newest prompt was one of them, so the stop
    /// counts as stopping the turn.
    /// </summary>
    public bool MemoStopWhileStaging()
    {
        List<KeyValuePair<string, MemoSendContext>> staging;
        lock (_memoSends)
            staging = _memoSends.Where(p => !p.Value.Submitted).OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        if (staging.Count == 0) return false;
        string? anchor;
        lock (_lock) anchor = _t.Messages.LastOrDefault(m => m.Role == Role.User)?.Id;
        // The stop counts as stopping the turn only when the newest user bubble is a plain memo
        // still staging.
        bool latest = anchor != null && staging.Any(p => p.Key == anchor && !p.Value.Steer);
        // Bumped before cancelling, so StageAsync sees the stop whichever way its upload ends.
        Interlocked.Increment(ref _stopEpoch);
        foreach ((string localId, MemoSendContext context) in staging)
        {
            context.Staging.Cancel();
            WithdrawStoppedMemo(localId);
        }
        if (!latest) return false;
        Stopped?.Invoke();
        return true;
    }

    /// <summary>Retires a memo send and returns what was typed with it, or null when it was already gone.</summary>
    public string? MemoSendFinished(string localId, MemoSendOutcome outcome)
    {
        MemoSendContext? context;
        lock (_memoSends)
        {
            // Removal makes retiring idempotent. A second call returns null and touches nothing.
            if (!_memoSends.Remove(localId, out context)) return null;
        }
        MemoAccountStores? stores = MemoStores;
        // When the stores now belong to another account, only the memo's path record is dropped.
        if (stores == null || stores.AccountId != context.AccountId)
        {
            stores?.Paths.Remove(context.Memo.Path);
            return context.Typed;
        }
        if (outcome is MemoSendOutcome.Acknowledged or MemoSendOutcome.Unconfirmed)
        {
            if (outcome == MemoSendOutcome.Acknowledged && MemoGateway != null)
                Uploader().ForgetStage(context.Memo.Path, context.StoredId);
            if (context.GatewayPath is { } gatewayPath) stores.Cache?.Adopt(context.Memo.Path, gatewayPath);
        }
        else
        {
            // Refused or withdrawn memos go back into the draft slot.
            SetMemoDraft(context.Memo);
        }
        return context.Typed;
    }

    public void MemoQueueItemRemoved(MemoFile memo) => SetMemoDraft(memo);

    public void MemoQueueItemDiscarded(MemoFile memo) => MemoStores?.Paths.Remove(memo.Path);

    public void MemoQueueLeaving(IReadOnlyList<MemoDraft> memos)
    {
        if (memos.Count == 0) return;
        if (!MemoStoresAreMine || MemoStores!.Drafts is not { } drafts)
        {
            foreach (MemoDraft draft in memos) MemoStores?.Paths.Remove(draft.Memo.Path);
            return;
        }
        drafts.Restore(memos, DraftScope);
        MemoSessionNotice.Post(new MemoSessionNoticeInfo(MemoSessionNoticeKind.SavedAsDraft, DraftScope, null,
            BotName));
    }

    // Waiting for the session's owner

    public OwnerWait? WaitingForOwner => _waitingForOwner;

    public OwnerWait? OwnerWaitNotice => !_ownerWaitCardDismissed ? _waitingForOwner : null;

    public void DismissOwnerWait()
    {
        if (_ownerWaitCardDismissed) return;
        _ownerWaitCardDismissed = true;
        Changed?.Invoke();
    }

    public Task CancelOwnerWaitAsync() => _waitingForOwner != null ? StopAsync() : Task.CompletedTask;

    public SessionProblem? SessionProblem { get; private set; }

    public void DismissSessionProblem()
    {
        if (SessionProblem == null) return;
        SessionProblem = null;
        Changed?.Invoke();
    }

    /// <summary>The <c>reason</c> field of a refusal's JSON body, if any.</summary>
    internal static string? RefusalReason(GatewayException e)
    {
        if (e.Body is not { Length: > 0 } body) return null;
        try
        {
            // A body that is not JSON, or has no string reason, gives null.
            return JsonNode.Parse(body) is JsonObject o && o["reason"] is JsonValue v
                && v.TryGetValue(out string? reason) ? reason : null;
        }
        catch (JsonException) { return null; }
    }

    public static bool IsOwnedElsewhere(GatewayException e) =>
        RefusalReason(e) == "SESSION_NOT_OWNED" || TurnErrors.Owned.Test(e.Message);

    public static bool IsOwnerBusy(GatewayException e) => RefusalReason(e) == "SESSION_OWNER_BUSY";

    public static bool IsOwnerUnconfirmed(GatewayException e) => RefusalReason(e) == "SESSION_OWNER_UNCONFIRMED";

    public static bool IsChatLocked(GatewayException e)
    {
        // A profile mismatch counts as locked whether the reason comes in the body or as the whole
        // message.
        if (e.RpcCode == 4001 && (RefusalReason(e) == "profile_mismatch" || e.Message == "profile_mismatch"))
            return true;
        return e.RpcCode == 4090 && IsOwnerBusy(e) && TurnErrors.HandOffRefused.Test(e.Message);
    }

    public static bool WaitsForOwner(GatewayException e) =>
        e.RpcCode == 4090 && (IsOwnedElsewhere(e) || IsOwnerBusy(e));

    private static string SourceLabel(string source)
    {
        string key = source.Trim().ToLowerInvariant();
        if (SourceLabels.TryGetValue(key, out string? label)) return label;
        // Sources not in the table are title-cased word by word: "my_bot-two" becomes "My Bot
        // Two".
        return string.Join(" ", key.Split(new[] { '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    public static OwnerWait OwnerWaitOf(GatewayException e)
    {
        // Checked in this order: busy owner, then a CLI opener, then a messaging source, else
        // another window.
        if (IsOwnerBusy(e)) return OwnerWait.RunningReply;
        if (OneShot.IsMatch(e.Message)) return OwnerWait.BackgroundTask;
        Match messaging = Messaging.Match(e.Message);
        if (messaging.Success)
            return OwnerWait.MessagingTurn(messaging.Groups[1].Success ? SourceLabel(messaging.Groups[1].Value) : null);
        return OwnerWait.OtherWindow;
    }

    /// <summary>The pause before the next try: grows after the third try, up to four times the interval.</summary>
    public TimeSpan OwnerPause(int tries) =>
        OwnerRetryInterval * Math.Min(Math.Pow(1.5, Math.Max(0, tries - 3)), 4);

    private OwnerWaitRun BeginOwnerWaitRun(string localId)
    {
        _ownerWaitCardDismissed = false;
        return new OwnerWaitRun(localId, Volatile.Read(ref _stopEpoch));
    }

    private void EndOwnerWait(OwnerWaitRun run)
    {
        // A run that never started waiting has nothing to clear.
        if (run.Deadline == null) return;
        run.Deadline = null;
        // The shared notice is cleared only by the send that put it up.
        if (_ownerWaitSendId == run.LocalId)
        {
            _waitingForOwner = null;
            _ownerWaitSendId = null;
        }
        Changed?.Invoke();
    }

    private bool StoppedSince(OwnerWaitRun run) => Volatile.Read(ref _stopEpoch) != run.Epoch;

    /// <summary>Decides what a refused submit does next, waiting for the owner where that is the answer.</summary>
    private async Task<(OwnerStep Step, string Reason)> OwnerRefusalAsync(OwnerWaitRun run, GatewayException e,
        bool photos)
    {
        // The order matters. Lock, unconfirmed and photo refusals are answered before any waiting
        // starts.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool locked = IsChatLocked(e);
        // The hand-off clock runs only while refusals keep coming back locked. Any other refusal
        // resets it.
        run.HandOffRefusedSince = locked ? run.HandOffRefusedSince ?? now : null;
        // A profile mismatch locks at once. A refused hand-off (4090) locks only after LockedAfter
        // of refusals in a row.
        if (locked && (e.RpcCode != 4090 || now - run.HandOffRefusedSince >= LockedAfter))
        {
            EndOwnerWait(run);
            return (OwnerStep.Locked, e.Message);
        }
        if (e.RpcCode == 4090 && IsOwnerUnconfirmed(e))
        {
            EndOwnerWait(run);
            return (OwnerStep.Unconfirmed, e.Message);
        }
        // A send with photos is refused rather than made to wait while the owner is busy.
        if (e.RpcCode == 4090 && IsOwnerBusy(e) && photos)
        {
            EndOwnerWait(run);
            return (OwnerStep.Refuse, e.Message);
        }
        if (!WaitsForOwner(e))
        {
            EndOwnerWait(run);
            return (OwnerStep.NotOwner, e.Message);
        }
        if (run.Deadline == null)
        {
            OwnerWait wait = OwnerWaitOf(e);
            // A plain other window gets OwnerWaitShortWindow (30 s by default). Other owners get
            // OwnerWaitWindow (1200 s).
            run.Deadline = now + (wait.Kind == OwnerWaitKind.OtherWindow ? OwnerWaitShortWindow : OwnerWaitWindow);
            _ownerWaitSendId = run.LocalId;
            _waitingForOwner = wait;
            Changed?.Invoke();
            // Starts the outside-work watch, whose end wakes the sleep below early.
            CheckExternalWork("send waits for the owner");
        }
        if (now >= run.Deadline)
        {
            EndOwnerWait(run);
            RefreshQuietly();
            return (OwnerStep.Refuse, e.Message);
        }
        run.Tries++;
        await SleepForOwnerAsync(OwnerPause(run.Tries), run);
        if (StoppedSince(run))
        {
            EndOwnerWait(run);
            return (OwnerStep.Stopped, "");
        }
        // Holds the retry until the link is open again, polling every 100 ms. Sign-out, a stop or
        // the deadline end the wait.
        while (_client.Rpc.State != ConnectionState.Open)
        {
            if (_client.Rpc.State == ConnectionState.SignedOut)
            {
                EndOwnerWait(run);
                return (OwnerStep.Refuse, SignedOutWords);
            }
            if (StoppedSince(run))
            {
                EndOwnerWait(run);
                return (OwnerStep.Stopped, "");
            }
            if (DateTimeOffset.UtcNow >= run.Deadline)
            {
                EndOwnerWait(run);
                return (OwnerStep.Refuse, e.Message);
            }
            await Task.Delay(TimeSpan.FromMilliseconds(100));
        }
        return (OwnerStep.Retry, "");
    }

    internal static bool KeepsWaitingWhileAway(DateTimeOffset? deadline, DateTimeOffset now, GatewayException e) =>
        deadline is { } until && now < until && GatewayException.LinkAwayForNow(e);

    private async Task<OwnerStep> OwnerLinkAwayAsync(OwnerWaitRun run, GatewayException e)
    {
        if (!KeepsWaitingWhileAway(run.Deadline, DateTimeOffset.UtcNow, e))
        {
            EndOwnerWait(run);
            return OwnerStep.NotOwner;
        }
        await Task.Delay(OwnerRetryInterval);
        if (StoppedSince(run))
        {
            EndOwnerWait(run);
            return OwnerStep.Stopped;
        }
        return OwnerStep.Retry;
    }

    /// <summary>Sleeps for the pause, waking early when outside work ends, a stop lands or the user signs out.</summary>
    private async Task SleepForOwnerAsync(TimeSpan pause, OwnerWaitRun run)
    {
        int ends = ExternalEnds;
        DateTimeOffset until = DateTimeOffset.UtcNow + pause;
        // Sleeps in steps of at most 250 ms, so outside work ending, a stop or a sign-out cut the
        // pause short.
        while (ExternalEnds == ends && !StoppedSince(run) && _client.Rpc.State != ConnectionState.SignedOut)
        {
            TimeSpan left = until - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero) return;
            TimeSpan step = TimeSpan.FromMilliseconds(250);
            await Task.Delay(left < step ? left : step);
        }
    }

    private void ShowChatLocked(string detail)
    {
        SendFailure = null;
        // The send failure is cleared so the locked card is the only one shown.
        SessionProblem = SessionProblem.ChatLocked(detail);
        Changed?.Invoke();
    }

    private void WithdrawStoppedSend(string localId, string draft, string text)
    {
        lock (_lock)
        {
            _t.Withdraw(localId);
            if (_turnPrompt == text)
            {
                _turnPrompt = null;
                _turnStarted = null;
            }
        }
        Changed?.Invoke();
        DraftReturned?.Invoke(draft, StoppedBeforeSending);
    }

    internal void RaiseProblem(string words)
    {
        SessionProblem? problem = SessionProblem.Make(words, BotName, false, null);
        if (problem == null || problem == SessionProblem) return;
        SessionProblem = problem;
        Changed?.Invoke();
    }

    private void ClearProblemForSend()
    {
        if (SessionProblem == null) return;
        SessionProblem = null;
        Changed?.Invoke();
    }

    private void NoteResumeFailed(GatewayException e)
    {
        if (IsChatLocked(e))
        {
            ShowChatLocked(e.Message);
            return;
        }
        // Only a timeout turns into a reopen problem. Other failures leave the current problem as
        // it is.
        if (e.Code != "timeout") return;
        SessionProblem = SessionProblem.ReopenFailed(true);
        Changed?.Invoke();
    }

    private void NoteResumed()
    {
        // Only a reopen or new-chat problem is cleared by a resume. Changed is left to the caller.
        if (SessionProblem is not { } problem || !problem.Reopen && problem.Primary != SessionProblemPrimary.NewChat)
            return;
        SessionProblem = null;
    }

    /// <summary>Clears the problem card, resumes when needed, and reloads a chat whose open failed.</summary>
    public async Task RetryAfterProblemAsync()
    {
        bool reopen = SessionProblem?.Reopen ?? false;
        SessionProblem = null;
        Changed?.Invoke();
        if (reopen || _runtimeId == null)
        {
            try { await ResumeAsync(CancellationToken.None); }
            catch (GatewayException) { }
        }
        // History is reloaded only when the open failed or nothing is shown yet.
        if (!OpenFailed && Messages.Count != 0) return;
        try { await RefreshAsync(CancellationToken.None); }
        catch (GatewayException) { return; }
        if (!OpenFailed) return;
        OpenFailed = false;
        OpenRecovered?.Invoke();
    }

    // Screen setup

    /// <summary>The runtime id, starting a resume and waiting up to <paramref name="limit"/> for it.</summary>
    public async Task<string> ScreenSetupRuntimeAsync(TimeSpan? limit = null)
    {
        if (_runtimeId is { } ready) return ready;
        using var cancel = new CancellationTokenSource();
        // The resume runs in the background while this loop polls every 50 ms. Leaving cancels a
        // resume still waiting at the gate.
        _ = Task.Run(async () =>
        {
            try { await ResumeAsync(cancel.Token); }
            catch (Exception) { }
        });
        try
        {
            DateTimeOffset end = DateTimeOffset.UtcNow + (limit ?? ScreenSetupRuntimeWait);
            while (DateTimeOffset.UtcNow < end)
            {
                if (_runtimeId is { } runtime) return runtime;
                await Task.Delay(50);
            }
            return _runtimeId ?? throw new ScreenSetupError(ScreenSetupFailure.NotReady, null);
        }
        finally { cancel.Cancel(); }
    }

    public async Task<(string RefText, string RuntimeId)> AttachScreenSetupAsync(string name, string dataUrl,
        CancellationToken ct = default)
    {
        bool resumed = false;
        while (true)
        {
            string runtime = await ScreenSetupRuntimeAsync();
            var call = new JsonObject { ["session_id"] = runtime, ["name"] = name, ["data_url"] = dataUrl,
                ["profile"] = Profile };
            try
            {
                return (ScreenSetupAttach.RefText(
                    await _client.Rpc.RequestAsync("file.attach", call, TimeSpan.FromSeconds(120), ct)), runtime);
            }
            catch (GatewayException e) when (e.Code == "rpc" && e.RpcCode == 4001 && !resumed)
            {
                resumed = true;
                _runtimeId = null;
            }
            catch (GatewayException e)
            {
                throw new ScreenSetupError(ScreenSetupFailure.Installer, e.Code == "rpc" ? e.Message : null);
            }
            catch (ScreenSetupError) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                throw new ScreenSetupError(ScreenSetupFailure.Installer, null);
            }
        }
    }

    // The turn the gateway reports as running

    public SentTitles SentTitles => _client.SentTitles;

    private void AnchorTurn(string localId, string sent)
    {
        lock (_lock)
        {
            _anchorId = localId;
            _anchorPromptKey = DisplayKey(sent);
        }
    }

    /// <summary>
    /// Takes in a snapshot's running state and the prompts it reports in flight or queued,
    /// adding bubbles for any this transcript lacks. True when the snapshot settled a turn.
    /// </summary>
    internal bool GraftInflight(JsonNode snapshot, bool resuming = false)
    {
        if (snapshot is not JsonObject) return false;
        // While the gateway is still resuming, neither running nor idle is taken from the
        // snapshot.
        bool running = J.Bool(snapshot, "running") == true && !resuming;
        bool idle = J.Bool(snapshot, "running") == false && !resuming;
        string? cleared = null;
        bool settled = false;
        lock (_lock)
        {
            if (running && !TurnInterrupted)
            {
                // A turn adopted from outside has no known prompt, so any old anchor is dropped
                // until the inflight prompt is matched.
                if (!_t.Busy)
                {
                    _anchorId = null;
                    _anchorPromptKey = null;
                }
                _t.AdoptRunning(true);
            }
            else if (idle)
            {
                settled = _t.SettleAway();
            }
            if (J.Get(snapshot, "inflight") is JsonObject inflight && J.Text(inflight, "user") is { } user)
            {
                string key = DisplayKey(user);
                // Steer bubbles never stand for the running prompt. Queued bubbles do only when
                // their text matches.
                ChatMessage? last = _t.Messages.LastOrDefault(m => m.Role == Role.User
                    && !m.Id.StartsWith("local-user-steer-", StringComparison.Ordinal)
                    && (!m.Id.StartsWith("local-user-queued-", StringComparison.Ordinal) || IsPrompt(m, key)));
                if (last == null || !IsPrompt(last, key))
                {
                    // The missing prompt is added, shown under its title when it has one, and
                    // stamped with the gateway's start time.
                    string grafted = _t.AddGrafted("local-user-inflight-", SentTitles.Title(user) ?? user.Trim(),
                        TurnStartedAt(snapshot));
                    if (running)
                    {
                        _anchorId = grafted;
                        _anchorPromptKey = key;
                    }
                }
                else
                {
                    if (running)
                    {
                        _anchorId = last.Id;
                        _anchorPromptKey = key;
                    }
                    // The gateway has this prompt in flight, so an unconfirmed local send was
                    // delivered. Its error and saved entry are cleared.
                    if (last.Id.StartsWith("local-", StringComparison.Ordinal) && last.Error == UnconfirmedMark)
                    {
                        _t.Revise(last.Id, m => m with { Error = null });
                        cleared = last.Id;
                    }
                }
            }
            if (J.Get(snapshot, "queued") is JsonObject queued && J.Text(queued, "user") is { } next)
            {
                string key = DisplayKey(next);
                // Only the last three bubbles are searched, so a queued prompt already shown is
                // not added twice.
                if (!_t.Messages.TakeLast(3).Any(m => m.Role == Role.User && IsPrompt(m, key)))
                    _t.AddGrafted("local-user-queued-", SentTitles.Title(next) ?? next.Trim(), DateTimeOffset.Now);
            }
        }
        if (cleared != null) ClearLostSend(cleared);
        Changed?.Invoke();
        if (settled) TurnEnded?.Invoke(true);
        return settled;
    }

    private static DateTimeOffset TurnStartedAt(JsonNode snapshot)
    {
        // turn_started_at is in Unix seconds and may be fractional: 12.5 becomes 12500 ms. A
        // missing, non-numeric or non-positive value, or one past the last date (sent in
        // milliseconds), falls back to now.
        if (J.Get(snapshot, "turn_started_at") is not JsonValue value
            || !value.TryGetValue(out double seconds) || !(seconds > 0)
            || seconds * 1000 > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
            return DateTimeOffset.Now;
        return DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000));
    }

    /// <summary>True when <paramref name="bubble"/> shows the prompt with <paramref name="key"/>.</summary>
    private bool IsPrompt(ChatMessage bubble, string key) =>
        DisplayKey(bubble.Text) == key
        || SentTitles.Prompt(bubble.Text) is { } prompt && DisplayKey(prompt) == key
        || bubble.Id == _anchorId && _anchorPromptKey == key;

    /// <summary>Ends this client's turn when the snapshot shows a different prompt running.</summary>
    private bool EndOwnTurnIfAnotherRuns(JsonNode snapshot)
    {
        if (J.Bool(snapshot, "running") != true || J.Get(snapshot, "inflight") is not JsonObject inflight
            || J.Text(inflight, "user") is not { } user) return false;
        string key = DisplayKey(user);
        lock (_lock)
        {
            if (!_t.Busy || _anchorId is not { } anchor
                || _t.Messages.LastOrDefault(m => m.Id == anchor) is not { } bubble) return false;
            // The anchored bubble's own text, or the prompt it stands for, matches what is
            // running. In that case the turn is still ours.
            if (DisplayKey(bubble.Text) == key) return false;
            string mine = _anchorPromptKey ?? DisplayKey(SentTitles.Prompt(bubble.Text) ?? bubble.Text);
            if (mine == key) return false;
            _t.EndTurnAway(anchor);
            _anchorId = null;
            _anchorPromptKey = null;
        }
        Changed?.Invoke();
        return true;
    }

    private static readonly Regex OneShot = new(@"opened by cli\b");

    /// <summary>
    /// The optional group takes a source after "gateway:", e.g. "opened by gateway:telegram." gives
    /// "telegram". It must be followed by whitespace, a period or the end.
    /// </summary>
    private static readonly Regex Messaging = new(@"opened by gateway(?::([A-Za-z0-9_\-]+))?(?=[\s.]|$)");

    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["acp"] = "ACP",
        ["api_server"] = "API",
        ["bluebubbles"] = "iMessage",
        ["cli"] = "CLI",
        ["codex"] = "Codex",
        ["desktop"] = "Desktop",
        ["discord"] = "Discord",
        ["email"] = "Email",
        ["gateway"] = "Gateway",
        ["kanban"] = "Kanban",
        ["local"] = "Local",
        ["matrix"] = "Matrix",
        ["mattermost"] = "Mattermost",
        ["oneshot"] = "One-shot",
        ["photon"] = "Photon",
        ["qqbot"] = "QQ",
        ["signal"] = "Signal",
        ["slack"] = "Slack",
        ["sms"] = "SMS",
        ["telegram"] = "Telegram",
        ["tui"] = "TUI",
        ["webhook"] = "Webhook",
        ["weixin"] = "WeChat",
        ["whatsapp"] = "WhatsApp",
        ["yuanbao"] = "Yuanbao",
        ["homeassistant"] = "Home Assistant",
        ["wecom"] = "WeCom",
        ["dingtalk"] = "DingTalk",
        ["feishu"] = "Feishu",
    };

    // In insertion order, so the cap in MarkTurn removes the oldest marks.
    private static readonly OrderedDictionary<string, double> TurnMarks = new();

    /// <summary>
    /// What one attachment send placed on the gateway. This is enough to submit, detach or
    /// reattach, and to point the bubble at the copies.
    /// </summary>
    private sealed class AttachedSend
    {
        public bool ViaAuthority;
        public List<(string DraftId, string Path)> Photos = new();
        public List<string> FileRefs = new();
        public List<string> ReleasedFolders = new();
        public Dictionary<string, string> StoredPaths = new();
        public JsonArray SubmitAttachments = new();
    }

    /// <summary>
    /// One send's owner wait. Epoch is the stop count at its start, and Deadline stays null until
    /// the first owner refusal.
    /// </summary>
    private sealed class OwnerWaitRun
    {
        public readonly string LocalId;
        public readonly int Epoch;
        public DateTimeOffset? Deadline;
        public int Tries;
        public DateTimeOffset? HandOffRefusedSince;
        /// <summary>True once the submit went out, so a failure may still have reached the gateway.</summary>
        public bool Submitted;

        public OwnerWaitRun(string localId, int epoch)
        {
            LocalId = localId;
            Epoch = epoch;
        }

        public bool Waiting => Deadline.HasValue;
    }

    private enum OwnerStep
    {
        NotOwner,
        Retry,
        Refuse,
        Locked,
        Unconfirmed,
        Stopped,
    }

}

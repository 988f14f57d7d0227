using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Net;

namespace Taltedex.Core.Chat;

// What a chat needs to take part in side threads (see ThreadStore): the parent's busy routing and
// context note hooks, a thread's own flags, and whether a window is watching.
public sealed partial class ChatSession
{
    private bool? _isBotChat;

    /// <summary>True while a window shows this chat.</summary>
    public bool Observing { get; set; }

    /// <summary>One short line for whoever shows this chat, such as "… is back in the main chat."</summary>
    public Action<string>? OnNotice { get; set; }

    /// <summary>The bot's name as this chat says it.</summary>
    public string EffectiveBotName => BotName;

    /// <summary>Whether this is the bot's own chat; unless told, a chat titled "Bot Chat".</summary>
    public bool IsBotChat
    {
        get => _isBotChat ?? Title == "Bot Chat";
        set => _isBotChat = value;
    }

    /// <summary>The prompt cache's warm-until time (unix seconds) the gateway last reported.</summary>
    public double? CacheWarmUntil { get; private set; }

    /// <summary>True for a side thread's own session.</summary>
    public bool IsThread { get; set; }

    /// <summary>False once threads are switched off here: a thread never opens threads of its own.</summary>
    public bool SupportsThreads { get; private set; } = true;

    /// <summary>Switches threads off for this chat, and with them its busy routing.</summary>
    public void DisableThreads()
    {
        SupportsThreads = false;
        OnBusyThreadSend = null;
        ShouldRouteToBusyThread = null;
        ConsumeThreadContextNote = null;
        RestoreThreadContextNote = null;
    }

    /// <summary>True while a thread store keeps this session for its panel.</summary>
    public bool ThreadHold { get; set; }

    /// <summary>
    /// The thread store let this session go. With no window showing it and no reply running,
    /// nothing will read it again, so it stops listening.
    /// </summary>
    public void EndThreadHold()
    {
        ThreadHold = false;
        if (!Observing && !Busy) _ = DisposeAsync();
    }

    /// <summary>Raised on every change, for the thread store's panel.</summary>
    public Action? OnThreadChange { get; set; }

    /// <summary>Takes a send meant for this chat into its busy thread; false when none could start.</summary>
    public Func<BusyThreadPayload, bool>? OnBusyThreadSend { get; set; }

    /// <summary>Whether the next send goes to the busy thread instead of this chat.</summary>
    public Func<bool>? ShouldRouteToBusyThread { get; set; }

    /// <summary>Hands out, once, what the side threads brought back, for the next prompt.</summary>
    public Func<string?>? ConsumeThreadContextNote { get; set; }

    /// <summary>Puts a consumed note back when its send did not go out.</summary>
    public Action<string?>? RestoreThreadContextNote { get; set; }

    /// <summary>Raised when this chat's own reply has landed.</summary>
    public Action? OnMainReplyLanded { get; set; }

    /// <summary>What went wrong in this chat, for a thread's card; null when nothing did.</summary>
    public string? ThreadProblem => SendFailure?.Reason ?? SessionProblem?.Title;

    /// <summary>
    /// A thread's reply comes in while no window shows it: the runtime is bound now, so the
    /// reply streams into this session.
    /// </summary>
    public void ListenOffScreen()
    {
        if (_runtimeId != null || _closed) return;
        _ = Task.Run(async () =>
        {
            try { await ResumeAsync(CancellationToken.None); }
            catch (GatewayException) { }
        });
    }

    /// <summary>
    /// Sends while this chat is busy: the bubble stays here and the message goes to the busy
    /// thread, which says so once. Without a thread to take it, it is an ordinary send.
    /// </summary>
    public async Task<SendOutcome> SendWithThreadRoutingAsync(string text, string? display = null)
    {
        if (OnBusyThreadSend is not { } route || ShouldRouteToBusyThread?.Invoke() != true)
            return await SendAsync(text, display: display);
        string id = AddLocalRow(Role.User, new TextPart(display ?? text));
        OwnerWait? reason = _waitingForOwner ?? (ExternalWorking ? OwnerWait.BackgroundTask : null);
        if (!route(new BusyThreadPayload(text, display, null, id, reason)))
        {
            lock (_lock) _t.Remove(id);
            return await SendAsync(text, display: display);
        }
        OnNotice?.Invoke(ThreadRules.BusyNotice);
        return SendOutcome.Sent;
    }

    /// <summary>
    /// A send routed into a thread came back: the thread could not start. Its bubble goes, and
    /// the text returns to the composer with the reason.
    /// </summary>
    public void ThreadSendCameBack(string text, string why)
    {
        lock (_lock)
        {
            if (_t.Messages.LastOrDefault(m => m.Role == Role.User && m.Text == text
                    && m.Id.StartsWith(Transcript.LocalRowPrefix, StringComparison.Ordinal)) is { } routed)
                _t.Remove(routed.Id);
        }
        SetSendFailure(why);
        Changed?.Invoke();
        DraftReturned?.Invoke(text, why.Length == 0 ? NotSentWords : why);
    }

    /// <summary>
    /// Whether this chat can take a message again: no reply of ours or anyone's runs here. With
    /// <paramref name="checkServer"/> the gateway's working ledger is asked too, for a reply this
    /// client has no stream of.
    /// </summary>
    public async Task<bool> ProbeMainAvailabilityAsync(bool checkServer, CancellationToken ct = default)
    {
        if (Busy || ExternalWorking || _waitingForOwner != null) return false;
        if (!checkServer) return true;
        return await AskLedgerAsync(ct) != ExternalTurn.LedgerKind.Working;
    }

    /// <summary>Carries the prompt cache's warm-until time across the usage reports.</summary>
    private void NoteCacheWarmth(System.Text.Json.Nodes.JsonNode? payload)
    {
        if (payload is System.Text.Json.Nodes.JsonObject o && o.ContainsKey("usage"))
            CacheWarmUntil = PromptCacheClock.MergeWarmUntil(CacheWarmUntil, payload);
    }
}

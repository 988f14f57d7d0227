using System.Text.Json.Nodes;
using Taltedex.Core.Model;
using Taltedex.Core.Net;

namespace Taltedex.Core.Chat;

// Plain sends, stop, rewind sends and memo sends: the prompt paths that don't carry attachments.
public sealed partial class ChatSession
{
    /// <summary>Sends this process counted as taken by the gateway.</summary>
    private int _acceptedSends;

    /// <summary>How many sends the gateway has taken from this chat object.</summary>
    public int AcceptedSends => Volatile.Read(ref _acceptedSends);

    /// <summary>
    /// Sends <paramref name="text"/> as the next prompt. <paramref name="display"/> is what the
    /// bubble shows when it differs from what the model receives; <paramref name="queued"/> asks
    /// the gateway to hold it behind a running turn. A refused send withdraws the bubble and hands
    /// the text back through <see cref="DraftReturned"/>.
    /// </summary>
    public async Task<SendOutcome> SendAsync(string text, CancellationToken ct = default, bool queued = false,
        string? display = null)
    {
        SendFailure = null;
        ClearProblemForSend();
        string shown = display ?? text;
        // What the side threads brought back rides along with this one send only.
        string? note = ConsumeThreadContextNote?.Invoke();
        string prompt = note is { Length: > 0 } ? ThreadContextNote.Appended(text, note) : text;
        if (prompt != shown) _client.SentTitles.Note(prompt, shown);
        ChatMessage local;
        lock (_lock) local = _t.AddLocalUser(shown);
        _stopPending = false;
        TurnInterrupted = false;
        // Timed as a turn, so MarkTurn can pin its duration on this bubble.
        _turnStarted = DateTimeOffset.Now;
        _turnPrompt = shown;
        Changed?.Invoke();
        OwnerWaitRun run = BeginOwnerWaitRun(local.Id);
        try
        {
            (JsonNode? reply, OwnerStep step, string why) = await SubmitPromptAsync(run, prompt, queued, ct);
            if (reply == null)
            {
                // The gateway took it but could not confirm the owner ran it.
                if (step == OwnerStep.Unconfirmed) return MarkUnconfirmed(local.Id);
                RestoreThreadContextNote?.Invoke(note);
                if (step == OwnerStep.Stopped)
                {
                    WithdrawStoppedSend(local.Id, text, shown);
                    return SendOutcome.NotSent;
                }
                RefuseSend(local.Id, text, shown, why);
                if (step == OwnerStep.Locked) ShowChatLocked(why);
                return SendOutcome.Refused;
            }
            EndOwnerWait(run);
            Accepted(local.Id, prompt, reply);
            return SendOutcome.Sent;
        }
        catch (GatewayException e)
        {
            EndOwnerWait(run);
            // A timeout or drop after the submit went out may have delivered it, so the bubble
            // stays as unconfirmed rather than handing back a message the gateway may have.
            if (run.Submitted && MayHaveGoneOut(e)) return MarkUnconfirmed(local.Id);
            RestoreThreadContextNote?.Invoke(note);
            RefuseSend(local.Id, text, shown, e.Message);
            return e.IsNotConnected ? SendOutcome.NotConnected : SendOutcome.Refused;
        }
    }

    /// <summary>Marks a bubble as taken by the gateway and anchors the running turn on it.</summary>
    private void Accepted(string localId, string prompt, JsonNode? reply)
    {
        AnchorTurn(localId, prompt);
        lock (_lock) _t.MarkSent(localId, J.Int(reply, "user_row_id"));
        Interlocked.Increment(ref _acceptedSends);
        Changed?.Invoke();
    }

    /// <summary>
    /// Submits the prompt behind <see cref="OwnerWaitRun.LocalId"/>: waits out refusals from the
    /// chat's owner, retries while the gateway is busy and resumes a stale runtime once. The
    /// gateway's answer, or null with the step that ended the send. Other gateway failures are
    /// thrown, with <see cref="OwnerWaitRun.Submitted"/> telling whether the submit went out.
    /// </summary>
    private async Task<(JsonNode? Reply, OwnerStep Step, string Why)> SubmitPromptAsync(OwnerWaitRun run,
        string prompt, bool queued, CancellationToken ct)
    {
        string runtime = _runtimeId ?? await ResumeAsync(ct);
        bool resumed = false;
        while (true)
        {
            if (StoppedSince(run))
            {
                EndOwnerWait(run);
                return (null, OwnerStep.Stopped, "");
            }
            try
            {
                run.Submitted = true;
                try { return (await Submit(runtime, prompt, ct, queued, null, run.LocalId), OwnerStep.Retry, ""); }
                catch (GatewayException e) when (e.RpcCode == 4009)
                {
                    // The gateway is busy for a moment: a few quick retries before giving up.
                    return (await RetryBusy(runtime, prompt, ct, queued, run.LocalId), OwnerStep.Retry, "");
                }
            }
            catch (GatewayException e) when (e.Code == "rpc")
            {
                // An rpc error is the gateway's answer, so the submit was not taken.
                run.Submitted = false;
                (OwnerStep step, string why) = await OwnerRefusalAsync(run, e, false);
                if (step == OwnerStep.Retry)
                {
                    resumed = false;
                    runtime = _runtimeId ?? await ResumeAsync(ct);
                    continue;
                }
                if (step != OwnerStep.NotOwner) return (null, step, why);
                // Only a stale runtime (4001 or 4007) is resumed, once.
                if (e.RpcCode is not (4001 or 4007) || resumed) throw;
                resumed = true;
                _runtimeId = null;
                runtime = await ResumeAsync(ct);
            }
            catch (GatewayException e) when (run.Waiting && !MayHaveGoneOut(e))
            {
                // The link went away during a wait for the owner: the wait rides it out.
                run.Submitted = false;
                OwnerStep step = await OwnerLinkAwayAsync(run, e);
                if (step == OwnerStep.NotOwner) throw;
                if (step == OwnerStep.Stopped) return (null, step, "");
                runtime = _runtimeId ?? await ResumeAsync(ct);
            }
        }
    }

    /// <summary>
    /// Stops the running reply. Attachment and memo sends still preparing are withdrawn, a send
    /// waiting for the chat's owner ends its wait, and a stop that lands before the reply starts
    /// is sent again when it does.
    /// </summary>
    public async Task StopAsync()
    {
        bool waiting = _waitingForOwner != null;
        // Bumps the stop epoch, which every send and owner wait in progress checks.
        StopAttachmentSends();
        bool memoStopped = MemoStopWhileStaging();
        // The reply running now is the owner's, not ours: only our waiting send is withdrawn.
        if (waiting) return;
        bool running;
        bool beforeStart;
        lock (_lock)
        {
            running = _t.Busy;
            beforeStart = _t.Messages.LastOrDefault(m => m.Role == Role.User)?.IsPending == true;
            if (running) _t.Stop();
        }
        if (!running)
        {
            if (memoStopped) Changed?.Invoke();
            return;
        }
        TurnInterrupted = true;
        Changed?.Invoke();
        if (!memoStopped) Stopped?.Invoke();
        // The prompt may not have reached the gateway yet, so the interrupt also waits for the
        // reply to start.
        _stopPending = beforeStart || _runtimeId == null;
        if (_runtimeId is not { } runtime) return;
        try
        {
            await _client.Rpc.RequestAsync("session.interrupt",
                new JsonObject { ["session_id"] = runtime, ["profile"] = Profile }, TimeSpan.FromSeconds(40));
        }
        catch (GatewayException) { }
    }

    /// <summary>
    /// Sends a rewound prompt: the gateway drops the rows from the anchor on and renumbers the
    /// ones that stay. A failure puts the transcript back as it was and reports the reason.
    /// </summary>
    private async Task SendRewindAsync(string localId, string text, JsonObject extra,
        IReadOnlyList<ChatMessage> snapshot, Action<string> onFailed)
    {
        bool submitted = false;
        try
        {
            string runtime = _runtimeId ?? await ResumeAsync(CancellationToken.None);
            JsonNode reply;
            try
            {
                submitted = true;
                reply = await Submit(runtime, text, CancellationToken.None, false, extra, localId);
            }
            catch (GatewayException e) when (e.Code == "rpc" && e.RpcCode is 4001 or 4007)
            {
                // A stale runtime gets one fresh resume.
                submitted = false;
                _runtimeId = null;
                runtime = await ResumeAsync(CancellationToken.None);
                submitted = true;
                reply = await Submit(runtime, text, CancellationToken.None, false, extra, localId);
            }
            IReadOnlyDictionary<long, long?> survivors = RewindParams.SurvivorMap(reply);
            lock (_lock)
            {
                // The rows that stay take the ids the gateway renumbered them to.
                foreach (ChatMessage m in _t.Messages.ToList())
                    if (m.RowId is { } row && survivors.TryGetValue(row, out long? now))
                        _t.Revise(m.Id, x => x with { RowId = now });
            }
            Accepted(localId, text, reply);
        }
        catch (GatewayException e)
        {
            if (submitted && MayHaveGoneOut(e))
            {
                MarkUnconfirmed(localId);
                return;
            }
            lock (_lock) _t.Restore(snapshot);
            if (_turnPrompt == text)
            {
                _turnPrompt = null;
                _turnStarted = null;
            }
            Changed?.Invoke();
            onFailed(e.Message);
        }
    }

    /// <summary>Uploads a memo, then submits the prompt that names it.</summary>
    private async Task<SendOutcome> RunMemoSendAsync(string localId, MemoSendContext context, bool queued)
    {
        (string? prompt, string? reason) = await StageAsync(localId, context);
        if (prompt == null)
        {
            // No reason means it was stopped or withdrawn, and that path already handed it back.
            if (reason == null) return SendOutcome.NotSent;
            RefuseMemo(localId, reason);
            return SendOutcome.Refused;
        }
        OwnerWaitRun run = BeginOwnerWaitRun(localId);
        try
        {
            (JsonNode? reply, OwnerStep step, string why) =
                await SubmitPromptAsync(run, prompt, queued, CancellationToken.None);
            if (reply == null)
            {
                switch (step)
                {
                    case OwnerStep.Stopped:
                        WithdrawStoppedMemo(localId);
                        return SendOutcome.NotSent;
                    case OwnerStep.Unconfirmed:
                        return MarkMemoUnconfirmed(localId);
                }
                RefuseMemo(localId, why);
                if (step == OwnerStep.Locked) ShowChatLocked(why);
                return SendOutcome.Refused;
            }
            EndOwnerWait(run);
            MemoSendFinished(localId, MemoSendOutcome.Acknowledged);
            Accepted(localId, prompt, reply);
            return SendOutcome.Sent;
        }
        catch (GatewayException e)
        {
            EndOwnerWait(run);
            if (run.Submitted && MayHaveGoneOut(e)) return MarkMemoUnconfirmed(localId);
            RefuseMemo(localId, e.Message);
            return e.IsNotConnected ? SendOutcome.NotConnected : SendOutcome.Refused;
        }
    }
}

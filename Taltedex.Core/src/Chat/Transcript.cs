using Taltedex.Core.Attachments;
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using Taltedex.Core.Transcripts;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Chat;

/// <summary>
/// The ordered bubble stream the conversation renders from. It is mutated only by
/// the main actor; server events are fire-and-forget dispatches that land on it (the
/// simplicity pivot — no overlapping awaits on one shared list). History and live
/// events converge on the same entries: a server transcript row carries a RowId, and
/// completion matches the still-streaming bubble to it instead of adding a duplicate.
/// </summary>
public sealed class Transcript
{
    private readonly List<ChatMessage> _messages = [];
    private string? _liveId;
    private bool _sealed;   // the live bubble already took content; the next text opens a new one
    private bool _stopped;  // a /stop landed — trailing server events are stale
    private bool _stoppedTerminalPending;
    private int _localSeq;
    private long _lastSeq = -1;
    private string? _preparingId;

    // A stopped prompt with the replies it had produced, kept so later history
    // loads can merge them back under the right user row.
    private sealed class InterruptedTurn(
        ChatMessage anchor, List<ChatMessage> replies, long? precedingRow)
    {
        public readonly string OriginalAnchorId = anchor.Id;
        public ChatMessage Anchor = anchor;
        public readonly List<ChatMessage> Replies = replies;
        public long? PrecedingRow = precedingRow;
        public bool AmbiguousPrompt;
        public long? NextUserRow;
    }

    private readonly List<InterruptedTurn> _interruptedTurns = [];
    private readonly HashSet<string> _endedAway = [];
    private readonly Dictionary<string, (string? Sealed, bool Streaming)> _steers = [];

    /// Local-only stand-ins for rows the history router prefixes or suffixes.
    public const string LostPrefix = "local-user-lost-";
    public const string InflightPrefix = "local-user-inflight-";
    public const string QueuedPrefix = "local-user-queued-";
    public const string LocalRowPrefix = "local-row-";

    public IReadOnlyList<ChatMessage> Messages => _messages;
    public bool Busy { get; private set; }
    public string? Status { get; private set; }

    public void ReplaceWithHistory(IReadOnlyList<ChatMessage> page)
    {
        // Local rows survive a reload only while a turn runs, when they carry an error, or as
        // local notes. Lost echoes, rows ended away and rows owned by an interrupted turn are left
        // out. The last group comes back through MergeInterrupted, so keeping them here would show
        // them twice.
        var local = _messages.Where(m =>
            m.Id.StartsWith("local-")
            && (Busy || m.Error != null || m.Id.StartsWith(LocalRowPrefix))
            && !m.Id.StartsWith(LostPrefix, StringComparison.Ordinal)
            && !_endedAway.Contains(m.Id)
            && !_interruptedTurns.Any(t => t.Anchor.Id == m.Id
                || t.Replies.Any(r => r.Id == m.Id)))
            .ToList();
        // While busy, the sent prompt is dropped once the page's last user row is that prompt. The
        // match is by saved row when known, else by text, but never when the text match is an
        // interrupted turn's anchor, since that row is the stopped prompt.
        if (Busy
            && local.FirstOrDefault(m => m.Role == Role.User && m.Error == null) is { } sent
            && page.LastOrDefault(m => m.Role == Role.User) is { } stored
            && (sent.RowId is { } sentRow
                ? stored.RowId == sentRow
                : stored.Text == sent.Text
                    && !_interruptedTurns.Any(t => t.Anchor.Id == stored.Id
                        || t.Anchor.RowId is not null && t.Anchor.RowId == stored.RowId)))
            local.Remove(sent);
        // Inflight or queued echoes whose text the page's recent user rows already
        // carry have landed; drop them so they don't render twice.
        var recentUsers = page.TakeLast(8).Where(m => m.Role == Role.User)
            .Select(m => SentTitles.Flat(m.Text)).ToHashSet();
        // Texts are compared after SentTitles.Flat, and only user rows among the last eight page
        // rows count.
        local.RemoveAll(m => (m.Id.StartsWith(InflightPrefix, StringComparison.Ordinal)
            || m.Id.StartsWith(QueuedPrefix, StringComparison.Ordinal))
            && recentUsers.Contains(SentTitles.Flat(m.Text)));
        // This load consumes the marks.
        _endedAway.Clear();
        // Anchor and replies are refreshed from the current rows before those rows are cleared, so
        // changes made since the stop reach the merge.
        foreach (var turn in _interruptedTurns)
        {
            turn.Anchor = _messages.FirstOrDefault(m => m.Id == turn.Anchor.Id) ?? turn.Anchor;
            for (var i = 0; i < turn.Replies.Count; i++)
                turn.Replies[i] = _messages.FirstOrDefault(m => m.Id == turn.Replies[i].Id)
                    ?? turn.Replies[i];
            var end = _messages.FindIndex(m => m.Id == turn.Anchor.Id);
            if (end < 0) continue;
            var next = _messages.Skip(end + 1).Where(m => m.Role == Role.User).ToList();
            // A later user row with the same text would make the text fallback in MergeInterrupted
            // ambiguous, so the fallback is switched off for this turn and stays off.
            turn.AmbiguousPrompt |= next.Any(m => m.Text == turn.Anchor.Text);
            // The first user row after the anchor becomes the fallback insert point; ??= keeps the
            // first one recorded.
            turn.NextUserRow ??= next.FirstOrDefault()?.RowId;
        }
        // The order matters: the page goes first, interrupted turns are merged into it, and
        // surviving local rows are appended last.
        _messages.Clear();
        _messages.AddRange(page);
        foreach (var turn in _interruptedTurns) MergeInterrupted(turn);
        _messages.AddRange(local);
    }

    /// A settled historical turn may have grown server-side since this snapshot.
    /// Grafting local replies before the next user row repairs only that suffix.
    private void MergeInterrupted(InterruptedTurn turn)
    {
        var anchor = _messages.FindIndex(m => m.Role == Role.User
            ? (turn.Anchor.RowId is { } saved ? m.RowId == saved : m.Id == turn.Anchor.Id)
            : false);
        if (anchor < 0 && turn.Anchor.RowId is null && !turn.AmbiguousPrompt)
        {
            // After eviction an unsaved turn has no identity. Text alone cannot prove
            // a repeated "continue" belongs to this anchor, so only a uniquely positioned
            // duplicate is accepted.
            var candidates = _messages.Select((m, i) => (m, i))
                .Where(x => x.m.Role == Role.User && x.m.Text == turn.Anchor.Text
                    && x.m.RowId is { } row
                    && (turn.PrecedingRow is not { } preceding || row > preceding))
                .ToList();
            // Zero or several candidates leave the anchor unfound, so it is inserted as a row of
            // its own.
            if (candidates.Count == 1) anchor = candidates[0].i;
        }
        if (anchor < 0)
        {
            // When the anchor is not in the page, a saved anchor goes before the first row with a
            // higher row id. An unsaved one goes before the user row recorded as following it.
            // Otherwise it goes at the end.
            var insert = turn.Anchor.RowId is { } row
                ? _messages.FindIndex(m => m.RowId is { } stored && stored > row)
                : turn.NextUserRow is { } next
                    ? _messages.FindIndex(m => m.Role == Role.User && m.RowId == next)
                    : -1;
            if (insert < 0) insert = _messages.Count;
            _messages.Insert(insert, turn.Anchor);
            anchor = insert;
        }
        else turn.Anchor = _messages[anchor];
        // The turn's replies span from the anchor to the next user row, or to the end.
        var end = _messages.FindIndex(anchor + 1, m => m.Role == Role.User);
        if (end < 0) end = _messages.Count;
        MergeReplies(turn.Replies, anchor + 1, end);
    }

    private void MergeReplies(List<ChatMessage> replies, int start, int end)
    {
        var matches = Enumerable.Repeat(-1, replies.Count).ToArray();
        var claimed = new HashSet<int>();
        void Match(Func<ChatMessage, ChatMessage, bool> accepts, bool unboundOnly)
        {
            for (var shown = 0; shown < replies.Count; shown++)
            {
                var settled = replies[shown];
                if (matches[shown] >= 0 || unboundOnly && settled.RowId is not null) continue;
                for (var candidate = start; candidate < end; candidate++)
                    if (!claimed.Contains(candidate)
                        && _messages[candidate].Role == Role.Assistant
                        && accepts(settled, _messages[candidate]))
                    {
                        matches[shown] = candidate;
                        claimed.Add(candidate);
                        break;
                    }
            }
        }
        // Three passes run from strictest to loosest, and each shown row is claimed at most once:
        // first identity by id or saved row, then a text prefix in either direction, then any
        // blank assistant row. The looser passes bind only replies with no row id, so a saved
        // reply matches its own row or nothing.
        Match((settled, message) => message.Id == settled.Id
            || settled.RowId is not null && message.RowId == settled.RowId, false);
        Match((settled, message) => settled.Text.Length > 0 && message.Text.Length > 0
            && (message.Text.StartsWith(settled.Text, StringComparison.Ordinal)
                || settled.Text.StartsWith(message.Text, StringComparison.Ordinal)),
            true);
        Match((_, message) => string.IsNullOrWhiteSpace(message.Text), true);
        for (var i = 0; i < replies.Count; i++)
        {
            if (matches[i] < 0) continue;
            var loaded = _messages[matches[i]];
            var settled = replies[i];
            // A loaded row that has text, or a reply with none, is kept unless the reply's text
            // extends it; then only the suffix is added. Example: loaded "Hel" with reply "Hello"
            // gives "Hello"; loaded "Hello" with reply "Hel" stays "Hello". A blank loaded row
            // takes the reply's parts whole.
            var updated = !string.IsNullOrWhiteSpace(loaded.Text)
                    || string.IsNullOrWhiteSpace(settled.Text)
                ? (settled.Text.StartsWith(loaded.Text, StringComparison.Ordinal)
                    ? WithFinalText(loaded, settled.Text) : loaded)
                : loaded with { Parts = settled.Parts };
            // Revision goes above both sides so a renderer keyed on it sees the merged row as new.
            // replies[i] is rebound so the next load starts from the merged row.
            replies[i] = updated with {
                Interrupted = settled.Interrupted, IsStreaming = false,
                Revision = Math.Max(settled.Revision, loaded.Revision) + 1 };
            _messages[matches[i]] = replies[i];
        }
        // Unmatched replies go in before the next matched reply, or at the end of the range.
        // Positions in matches were taken before these inserts, so offset counts the rows already
        // inserted. Example: replies A, B, C with only B matched at 5 and end 7: A goes to 5,
        // which shifts B to 6, and C goes to 7 + 1 = 8.
        var offset = 0;
        for (var i = 0; i < replies.Count; i++)
        {
            if (matches[i] >= 0) continue;
            var next = Array.FindIndex(matches, i + 1, m => m >= 0);
            _messages.Insert((next < 0 ? end : matches[next]) + offset++, replies[i]);
        }
    }

    /// Insert a settled row where the page proves it belongs.
    public void Insert(ChatMessage message, int index)
    {
        // An index past the end appends, and a negative one inserts at the front.
        if (index >= _messages.Count) { _messages.Add(message); return; }
        _messages.Insert(Math.Max(0, index), message);
    }

    public void PrependHistory(IReadOnlyList<ChatMessage> older)
    {
        // Duplicates are judged by id only.
        var have = _messages.Select(m => m.Id).ToHashSet();
        _messages.InsertRange(0, older.Where(m => !have.Contains(m.Id)));
    }

    public ChatMessage AddLocalUser(string text) => AddLocalUser(text, []);

    /// An attach is optimistic too: the image joins its bubble at once, beside the
    /// text, so a slow upload never reads "the send thrashed".
    public ChatMessage AddLocalUser(string text, IReadOnlyList<ChatPart> attachments)
    {
        // Attachments come before the text part. Clearing the stop lets the new turn's server
        // events apply again.
        var message = new ChatMessage($"local-user-{++_localSeq}", Role.User,
            [.. attachments, new TextPart(text)], DateTimeOffset.Now, IsPending: true);
        _messages.Add(message);
        _stopped = false;
        Busy = true;
        Status = null;
        return message;
    }

    public void BeginPreparing(string localId) => _preparingId = localId;
    public void EndPreparing(string localId)
    { if (_preparingId == localId) _preparingId = null; }

    public void MarkSent(string localId, long? userRowId)
    {
        EndPreparing(localId);
        // A null row id keeps any row id already saved.
        Update(localId, m => m with { IsPending = false, RowId = userRowId ?? m.RowId });
        // A detached prompt can outlive the ordinary local anchor, but its uploaded
        // user row still lets the history router identify the correct ghost anchor.
        foreach (var turn in _interruptedTurns.Where(t => t.OriginalAnchorId == localId))
            turn.Anchor = turn.Anchor with
            {
                IsPending = false, RowId = userRowId ?? turn.Anchor.RowId
            };
    }

    public void MarkFailed(string localId, string error)
    {
        EndPreparing(localId);
        Update(localId, m => m with { IsPending = false, Error = error });
        Busy = false;
        Status = null;
    }

    /// A /stop raced the pre-turn requests. The user anchor was never rendered;
    /// an empty assistant half may have been and must not survive as a ghost.
    public void Withdraw(string localId)
    {
        EndPreparing(localId);
        _messages.RemoveAll(m => m.Id == localId);
        // The withdrawn prompt's interrupted record goes too, so no later history load merges it
        // back.
        _interruptedTurns.RemoveAll(t => t.OriginalAnchorId == localId);
        if (_lastStoppedTurn?.OriginalAnchorId == localId) _lastStoppedTurn = null;
        Busy = false;
        Status = null;
    }

    public void Remove(string id) => _messages.RemoveAll(m => m.Id == id);
    public void Revise(string id, Func<ChatMessage, ChatMessage> change)
        => Update(id, change);

    /// The regenerate/edit anchor: keep the first <paramref name="keep"/> rows,
    /// drop the rest. Returns the rows as they were so a failed anchor can restore them.
    public IReadOnlyList<ChatMessage> KeepFirst(int keep)
    {
        var dropped = _messages.ToList();
        // keep must not be negative, since RemoveRange throws for a negative index. The returned
        // snapshot is the full list before trimming.
        if (keep < _messages.Count) _messages.RemoveRange(keep, _messages.Count - keep);
        // A live reply the anchor dropped must not keep folding server events
        // into a bubble that is no longer on screen.
        if (_liveId != null && _messages.All(m => m.Id != _liveId))
        { _liveId = null; _sealed = false; }
        return dropped;
    }

    public void Restore(IReadOnlyList<ChatMessage> snapshot)
    {
        _messages.Clear();
        _messages.AddRange(snapshot);
        _liveId = null;
        _sealed = false;
        Busy = false;
        Status = null;
    }

    /// /stop: the live bubble is marked interrupted and the turn that was in
    /// flight is kept so later history loads can merge its replies back.
    public void Stop()
    {
        // A second stop changes nothing, so the turn recorded by the first one is kept.
        if (_stopped)
            return;
        _lastStoppedTurn = null;
        if (_liveId != null) Update(_liveId, m => m with { IsStreaming = false, Interrupted = true });
        var userIndex = _messages.FindLastIndex(m => m.Role == Role.User);
        // Only the turn that was in flight unwinds in place. When this Stop call
        // retired no server turn, the current prompt is plain history; matching
        // another same-text prompt's settled reply would mutate the wrong run.
        if (Busy && userIndex >= 0)
        {
            // Only local assistant bubbles with content count; a bubble that opened but got
            // nothing is not kept as a reply.
            var results = _messages.Skip(userIndex + 1)
                .Where(m => m.Id.StartsWith("local-assistant-")
                    && m.Parts.Count > 0).ToList();
            // The highest row id before the prompt bounds the text fallback in MergeInterrupted.
            // Max over nullable longs skips nulls and yields null when no earlier row is saved.
            var preceding = _messages.Take(userIndex).Max(m => m.RowId);
            _lastStoppedTurn = new(_messages[userIndex], results, preceding);
            _interruptedTurns.Add(_lastStoppedTurn);
        }
        _liveId = null;
        _stopped = true;
        // A terminal event for the stopped run is still owed. Until it lands, an error with no
        // live bubble is not reported as a problem, and a late interrupted completion extends the
        // stopped reply.
        _stoppedTerminalPending = true;
        Busy = false;
        Status = null;
    }

    /// Attach: a server session that reports a running turn makes this one busy
    /// again and lifts an earlier stop. An idle report changes nothing.
    public void AdoptRunning(bool running)
    {
        // _stoppedTerminalPending is left as it is, so a late terminal event of the stopped run is
        // still recognised.
        if (!running) return;
        Busy = true;
        _stopped = false;
    }

    /// A fork/resume stamp: a local user-role row carrying the boundary text,
    /// its id built from the given prefix.
    public string AddGrafted(string prefix, string text, DateTimeOffset at)
    {
        var message = new ChatMessage($"{prefix}{++_localSeq}", Role.User,
            [new TextPart(text)], at);
        _messages.Add(message);
        return message.Id;
    }

    /// Leaving a busy turn: seal the streaming bubble now, so server events that
    /// still land open a new bubble instead of rewriting this one. Cold (no running
    /// turn, no open bubble) → false.
    public bool SettleAway()
    {
        if (!Busy || _liveId == null)
            return false;
        Settle();
        return true;
    }

    /// Leave a turn behind: the live bubble stops streaming, and the anchor with
    /// the local replies that follow it are dropped on the next history load.
    public void EndTurnAway(string anchorId)
    {
        if (_liveId != null) Update(_liveId, m => m with { IsStreaming = false });
        _liveId = null;
        _sealed = false;
        var at = _messages.FindIndex(m => m.Id == anchorId);
        if (at < 0) return;
        _endedAway.Add(anchorId);
        // Only local assistant bubbles up to the next user row are marked; saved rows come back
        // from history.
        foreach (var reply in _messages.Skip(at + 1)
            .TakeWhile(m => m.Role != Role.User))
            if (reply.Id.StartsWith("local-assistant-", StringComparison.Ordinal))
                _endedAway.Add(reply.Id);
    }

    public string? ProblemText { get; private set; }

    public Outcome Apply(RpcEvent e)
    {
        // Events without a sequence number are always applied. _lastSeq starts at -1, so a first
        // event numbered 0 is accepted.
        if (e.Seq is { } n)
        {
            if (n <= _lastSeq) return Outcome.None; // replay overlap: already rendered
            _lastSeq = n;
        }
        var p = e.Payload;
        switch (e.Type)
        {
            case "message.start":
                if (_stopped) return Outcome.None;
                Busy = true;
                OpenBubble();
                return Outcome.Changed;
            case "message.delta":
                if (_stopped) return Outcome.None;
                AppendText(HistoryFold.Coerce(J.Get(p, "text")), reasoning: false);
                return Outcome.Changed;
            case "reasoning.delta":
                if (_stopped) return Outcome.None;
                AppendText(HistoryFold.Coerce(J.Get(p, "text")), reasoning: true);
                return Outcome.Changed;
            case "reasoning.available":
                if (_stopped) return Outcome.None;
                // The safety net when deltas carried none (providers without streaming
                // reasoning deltas): the whole block arrives at once, so it lands as the
                // reasoning part of a bubble that has no text yet.
                var whole = HistoryFold.Coerce(J.Get(p, "text"));
                // Once the bubble has text the block is ignored. Otherwise it replaces any
                // reasoning part and goes first.
                Update(Live(), m => m.Text.Length > 0 ? m
                    : m with { Parts = new List<ChatPart> { new ReasoningPart(whole) }
                        .Concat(m.Parts.Where(x => x is not ReasoningPart)).ToList() });
                return Outcome.Changed;
            case "thinking.delta":
                if (_stopped) return Outcome.None;
                var thought = HistoryFold.Coerce(J.Get(p, "text")).Trim();
                // A blank thought still shows the generic label.
                Status = thought is { Length: > 0 } ? thought : "Thinking…";
                return Outcome.Changed;
            case "tool.generating":
                if (_stopped) return Outcome.None;
                var generating = J.Text(p, "name");
                Status = generating is not null ? $"Writing {generating} call…" : null;
                return Outcome.Changed;
            case "message.interim":
                // Mid-turn text the model emitted alongside tool calls: it finalizes
                // the current bubble, which then seals so the next beat gets its own.
                if (_stopped) return Outcome.None;
                var interim = HistoryFold.Coerce(J.Get(p, "text"));
                if (interim.Length > 0)
                    Update(Live(), m => WithFinalText(m, interim));
                Update(Live(), m => m with { IsStreaming = false });
                _sealed = true;
                return Outcome.Changed;
            case "tool.start":
                if (_stopped) return Outcome.None;
                ToolStart(p);
                return Outcome.Changed;
            case "tool.complete":
                ToolComplete(p); // still lands after /stop: the tool DID run
                return Outcome.Changed;
            case "message.complete":
                return Complete(p);
            case "session.info":
                // Idle IS the authoritative end of the turn: when no turn runs, the
                // turn is over — whatever message.complete or error events did or
                // didn't arrive. The bubble seals now, or it streams forever.
                if (J.Bool(p, "running") == false && Busy && _liveId != null)
                {
                    Settle();
                    return Outcome.TurnEnded;
                }
                return Outcome.None;
            case "error":
                // The message field may be an object carrying its own message; without one, its
                // JSON text is shown.
                var err = J.Get(p, "message") is JsonObject em
                    ? (J.Text(em, "message") ?? em.ToJsonString()) : J.Text(p, "message");
                // An error with no live bubble (still preparing, or idle) is not a
                // turn failure to render in the stream; it is reported as a problem,
                // unless a stopped turn's terminal event is still owed.
                if (_preparingId is not null && _liveId is null || !Busy && _liveId is null)
                {
                    if (!_stoppedTerminalPending)
                    {
                        ProblemText = err ?? ""; return Outcome.Problem;
                    }
                }
                // The match is anchored at the start and ignores case. Stop() returns early if
                // already stopped, and the turn is still reported as ended.
                if (err != null && System.Text.RegularExpressions.Regex.IsMatch(
                        err, @"^(Turn cancelled|Session no longer running) before the agent was ready",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // The cancel beat its own loop to start: the server never ran
                    // the turn, so its message.complete will never be sent — close
                    // here too, or the bubble is forever "streaming" and the send
                    // button stuck on stop. The expected outcome of
                    // stop-while-sending, not a red failure.
                    Stop();
                    return Outcome.TurnEnded;
                }
                if (_stopped) return Outcome.None; // a stopped turn's coda can't un-stop it
                AddSystem(err ?? "Something went wrong.", error: true);
                Settle();
                return Outcome.TurnEnded;
            case "status.update":
                var kind = J.Str(p, "kind");
                // Any other kind leaves the status as it was.
                Status = kind is "compacting" or "compressing" ? "Summarizing the chat…"
                    : kind is "compacted" or "ready" ? null : Status;
                return Outcome.Changed;
        }
        return Outcome.None;
    }

    private Outcome Complete(JsonNode? p)
    {
        var text = HistoryFold.Coerce(J.Get(p, "text"));
        var status = J.Str(p, "status");
        var userRow = J.Int(J.Obj(p, "persisted_turn"), "user_row_id");
        var userAt = _messages.FindLastIndex(m => m.Role == Role.User);
        // A completion that names an earlier prompt's row belongs to that prompt,
        // not to the turn now running.
        if (userRow is { } row && userAt >= 0 && _messages[userAt].RowId != row)
        {
            // The completion belongs to an earlier prompt when an interrupted turn or an earlier
            // user row carries that row id. A row id that no shown prompt carries falls through
            // and completes the current turn.
            var interrupted = _interruptedTurns.LastOrDefault(t => t.Anchor.RowId == row);
            if (interrupted is not null
                || _messages.Take(userAt).Any(m => m.Role == Role.User && m.RowId == row))
            {
                // A detached prompt is no longer the active turn, but its late
                // completion must still enrich the transcript row it owns. Replacing
                // the active carrier here would put the answer below the next prompt.
                if (status == "interrupted" && interrupted is not null)
                    ExtendStopped(interrupted, text);
                // Only the latest stop's own completion clears the owed terminal event.
                if (interrupted is not null && interrupted == _lastStoppedTurn)
                    _stoppedTerminalPending = false;
                return Outcome.Changed;
            }
        }
        // The stopped turn's own late interrupted completion while a new turn runs:
        // it enriches the stopped reply and leaves the live bubble open.
        if (!_stopped && Busy && userRow is null
            && status == "interrupted" && _stoppedTerminalPending)
        {
            if (_lastStoppedTurn is { } returned)
                ExtendStopped(returned, text);
            _stoppedTerminalPending = false;
            return Outcome.Changed;
        }
        // After a stop, every completion ends the turn and clears the owed terminal event.
        if (_stopped)
        {
            _stoppedTerminalPending = false;
            // An interrupted reply may extend only its own run: a user row id that
            // names another prompt is skipped.
            if (status == "interrupted" && _lastStoppedTurn is { } turn
                && (userRow is null || turn.Anchor.RowId is null
                    || turn.Anchor.RowId == userRow))
                ExtendStopped(turn, text);
            return Outcome.TurnEnded;
        }
        // Live() opens a new bubble if the last one was sealed, so final text after an interim
        // lands below it.
        if (text.Length > 0) Update(Live(), m => WithFinalText(m, text));
        // final_assistant_row_id wins over a top-level row_id.
        var rowId = J.Int(J.Obj(p, "persisted_turn"), "final_assistant_row_id")
            ?? J.Int(p, "row_id");
        // Error is set to null for any status other than "error", which clears a failure the
        // bubble showed before.
        if (_liveId != null)
            Update(_liveId, m => m with
            {
                RowId = rowId ?? m.RowId,
                Error = status == "error" ? J.Text(p, "error") ?? "The reply failed." : null
            });
        Settle();
        return Outcome.TurnEnded;
    }

    /// Show content from the stopped run's persisted reply when it extends what
    /// the stopped bubble already shows.
    private void ExtendStopped(InterruptedTurn turn, string text)
    {
        if (turn.Replies.Count == 0) return;
        var last = turn.Replies[^1];
        var shown = _messages.FirstOrDefault(m => m.Id == last.Id) ?? last;
        // Only a strict extension of non-empty shown text is applied, and only to the last reply.
        // Example: shown "The ans" with persisted "The answer is 4" is extended; "The" or "A
        // different" leaves it alone.
        if (shown.Text.Length == 0 || text.Length <= shown.Text.Length
            || !text.StartsWith(shown.Text, StringComparison.Ordinal)) return;
        turn.Replies[^1] = WithFinalText(shown, text) with { Revision = shown.Revision + 1 };
        var index = _messages.FindIndex(m => m.Id == shown.Id);
        if (index >= 0) _messages[index] = turn.Replies[^1];
    }

    private void Settle()
    {
        // Running tool calls close as done, with "Result unavailable" when they have no summary,
        // so no spinner outlives the turn.
        if (_liveId != null)
            Update(_liveId, m => m with { IsStreaming = false,
                Parts = m.Parts.Select(x => x is ToolPart { Call.State: ToolState.Running } tool
                    ? new ToolPart(tool.Call with { State = ToolState.Done,
                        Summary = tool.Call.Summary ?? "Result unavailable" }) : x).ToList() });
        _liveId = null;
        _sealed = false;
        Busy = false;
        Status = null;
    }

    /// A complete supersedes the stream: an extension appends its suffix, and a
    /// diverging final text replaces the text parts — unless the bubble holds tool
    /// rows, which keep the streamed text as it is.
    private static ChatMessage WithFinalText(ChatMessage m, string text)
    {
        var prior = m.Text;
        // An empty final text never clears what streamed.
        if (text == prior || text.Length == 0) return m;
        var parts = m.Parts.ToList();
        // Example: prior "Hel", final "Hello". "lo" joins the last part when that part is text;
        // otherwise it becomes a new text part after the tools or reasoning.
        if (text.StartsWith(prior, StringComparison.Ordinal))
        {
            var suffix = text[prior.Length..];
            var i = parts.FindLastIndex(x => x is TextPart);
            if (i >= 0 && i == parts.Count - 1)
                parts[i] = new TextPart(((TextPart)parts[i]).Text + suffix);
            else parts.Add(new TextPart(suffix));
        }
        else if (!parts.Any(x => x is ToolPart))
        {
            parts.RemoveAll(x => x is TextPart);
            parts.Add(new TextPart(text));
        }
        else return m;
        return m with { Parts = parts };
    }

    private InterruptedTurn? _lastStoppedTurn;

    public bool StopUnwinding => _stopped && Busy;

    /// Mid-run steer: the user's wish is shown at once as a pending bubble. A live
    /// bubble still taking content is sealed first, so the rest of the run opens
    /// below the steer; the seal is remembered so it can be undone when the server
    /// does not take the steer into this turn.
    public string BeginSteer(string shown)
    {
        // Only a bubble still taking content is sealed. Its streaming flag is recorded so Unseal
        // can restore exactly that state.
        var sealedId = _liveId != null && !_sealed ? _liveId : null;
        var sealedStreaming = sealedId != null
            && _messages.Find(m => m.Id == sealedId) is { IsStreaming: true };
        if (sealedId != null)
        {
            Update(sealedId, m => m with { IsStreaming = false });
            _sealed = true;
        }
        var bubble = new ChatMessage($"local-user-steer-{++_localSeq}", Role.User,
            [new TextPart(shown)], DateTimeOffset.Now, IsPending: true);
        _messages.Add(bubble);
        _steers[bubble.Id] = (sealedId, sealedStreaming);
        return bubble.Id;
    }

    /// `steer.taken`: the points reached the model before the turn ended — the
    /// bubble holds as the user's own message and is no longer pending.
    public void SteerTaken(string id)
    {
        _steers.Remove(id);
        Update(id, m => m with { IsPending = false });
    }

    /// `steer.next_turn`: too late to bend this answer in flight — the server
    /// queued the points as the next turn's ask, and the bubble moves to the end
    /// of the timeline.
    public void SteerNextTurn(string id)
    {
        Unseal(id);
        // This takes the last occurrence, matching Update's lookup; the revision bump marks the
        // move.
        var at = _messages.FindLastIndex(m => m.Id == id);
        if (at < 0) return;
        var moved = _messages[at];
        _messages.RemoveAt(at);
        _messages.Add(moved with { IsPending = false, Revision = moved.Revision + 1 });
    }

    /// `steer.failed`: nothing consumed the points — withdraw the bubble.
    public void SteerFailed(string id)
    {
        Unseal(id);
        _messages.RemoveAll(m => m.Id == id);
    }

    // Reopen the run the steer sealed — but only while this turn still owns it
    // (nothing settled in between and no newer bubble opened after): reopening a
    // detached bubble would resurrect a settled live carrier.
    private void Unseal(string id)
    {
        if (!_steers.Remove(id, out var seal) || seal.Sealed is not { } sealedId)
            return;
        // The seal entry is removed either way. Reopening happens only while this same live bubble
        // is still sealed in a running turn.
        if (Busy && _liveId == sealedId && _sealed)
        {
            _sealed = false;
            if (seal.Streaming)
                Update(sealedId, m => m with { IsStreaming = true });
        }
    }

    /// Local note or failure — not a transcript row, lives until dismissed.
    public string AddLocal(Role role, ChatPart part)
    {
        // The local-row prefix keeps these rows across history reloads.
        var message = new ChatMessage($"{LocalRowPrefix}{++_localSeq}", role, [part],
            DateTimeOffset.Now);
        _messages.Add(message);
        return message.Id;
    }

    public void ReplaceLocal(string id, ChatPart part)
    {
        // A null part deletes the row.
        if (part is null) { _messages.RemoveAll(m => m.Id == id); return; }
        Update(id, m => m with { Parts = [part] });
    }

    /// <summary>
    /// An error note keeps its text in Error, which lets it survive history reloads; a plain note
    /// survives only while busy.
    /// </summary>
    public void AddSystem(string text, bool error = false)
        => _messages.Add(new ChatMessage($"local-system-{++_localSeq}", Role.System,
            [new TextPart(text)], DateTimeOffset.Now, null, false, false, false, error ? text : null));

    private string OpenBubble()
    {
        var message = new ChatMessage($"local-assistant-{++_localSeq}", Role.Assistant,
            [], DateTimeOffset.Now, null, IsStreaming: true);
        _messages.Add(message);
        _liveId = message.Id;
        _sealed = false;
        Status = null;
        return message.Id;
    }

    private string Live() => _liveId is null || _sealed ? OpenBubble() : _liveId;

    private void AppendText(string chunk, bool reasoning)
    {
        // Empty chunks return before Live(), so they never open a bubble.
        if (chunk.Length == 0) return;
        Busy = true;
        Status = null; // the model is talking again — the streaming cursor says so
        Update(Live(), m =>
        {
            var parts = m.Parts.ToList();
            // A chunk joins the last part only when that part is the same kind; alternating
            // reasoning and text starts a new part each time.
            if (parts.Count > 0 && reasoning && parts[^1] is ReasoningPart r)
                parts[^1] = new ReasoningPart(r.Text + chunk);
            else if (parts.Count > 0 && !reasoning && parts[^1] is TextPart t)
                parts[^1] = new TextPart(t.Text + chunk);
            else parts.Add(reasoning ? new ReasoningPart(chunk) : new TextPart(chunk));
            return m with { Parts = parts };
        });
    }

    private void ToolStart(JsonNode? p)
    {
        // A synthesized id is unknown to the server, so only a completion carrying no id can
        // settle this call.
        var id = J.Text(p, "tool_id") ?? $"tool-{++_localSeq}";
        var call = new ToolCall(id, J.Text(p, "name") ?? "tool",
            HistoryFold.ArgsText(J.Get(p, "args")) ?? J.Text(p, "args_text")
            ?? J.Text(p, "preview") ?? J.Text(p, "context"),
            null, ToolState.Running,
            ArgsJson: HistoryFold.ArgsJson(J.Get(p, "args")) ?? J.Text(p, "args_text"));
        Status = null; // a tool is running — the status line retires; the bullet tells
        Update(Live(), m =>
        {
            var parts = m.Parts.ToList();
            var existing = parts.FindIndex(x => x is ToolPart tp && tp.Call.Id == id);
            // A repeated start for the same id resets the part to running with the new arguments.
            if (existing >= 0) parts[existing] = new ToolPart(call); // resume: running again
            else parts.Add(new ToolPart(call));
            return m with { Parts = parts };
        });
    }

    private void ToolComplete(JsonNode? p)
    {
        var id = J.Text(p, "tool_id");
        // Newest bubble first: the call with this id settles, or — when the event
        // carries no id — the latest call still running.
        for (var i = _messages.Count - 1; i >= 0; i--)
        {
            var m = _messages[i];
            // Only the first matching part in the newest matching bubble settles. A completion
            // whose id matches no part changes nothing.
            var hit = m.Parts.ToList().FindIndex(x => x is ToolPart tp
                && (tp.Call.Id == id || (id is null && tp.Call.State == ToolState.Running)));
            if (hit >= 0)
            {
                var call = ((ToolPart)m.Parts[hit]).Call;
                var failed = J.Get(p, "error") is { } errNode
                    && HistoryFold.Coerce(errNode).Length > 0;
                var result = J.Get(p, "result");
                var summary = J.Text(p, "summary") ?? J.Text(p, "result_text")
                    ?? HistoryFold.Summary(result is JsonValue ? J.AsString(result) : result?.ToJsonString());
                var parts = m.Parts.ToList();
                parts[hit] = new ToolPart(call with
                {
                    State = failed ? ToolState.Failed : ToolState.Done,
                    Summary = failed ? HistoryFold.Coerce(J.Get(p, "error")) : summary,
                    DurationSeconds = J.Num(p, "duration_s"),
                    // The stream omits preview/args on complete — keep the live values
                    // so the structured view doesn't collapse to a bare row on settle.
                    ArgsText = call.ArgsText ?? HistoryFold.ArgsText(J.Get(p, "args")),
                    ArgsJson = call.ArgsJson ?? HistoryFold.ArgsJson(J.Get(p, "args")),
                    ResultText = HistoryFold.Bounded(failed
                        ? HistoryFold.Coerce(J.Get(p, "error"))
                        : result is JsonValue ? J.AsString(result) : result?.ToJsonString()
                            ?? J.Text(p, "result_text"))
                });
                // A recognised image result replaces the tool part entirely.
                if (GeneratedImages.FromComplete(call.Id, call.Name,
                    p, failed) is { } generated)
                    parts[hit] = generated;
                // This bypasses Update, so the revision is bumped here.
                _messages[i] = m with { Parts = parts, Revision = m.Revision + 1 };
                return;
            }
        }
    }

    /// Reactions land after the row (a separate call).
    public void SetReactions(string id, IReadOnlyList<MessageReaction> reactions)
        => Update(id, m => m with { Reactions = reactions });

    private void Update(string id, Func<ChatMessage, ChatMessage> change)
    {
        // The last row with the id wins, and a missing id is a no-op. A change that returns the
        // same instance leaves the revision alone.
        var at = _messages.FindLastIndex(m => m.Id == id);
        if (at < 0) return;
        var current = _messages[at];
        var changed = change(current);
        if (!ReferenceEquals(current, changed))
            _messages[at] = changed with { Revision = current.Revision + 1 };
    }

    public enum Outcome
    {
        None,
        Changed,
        TurnEnded,
        Problem
    }
}

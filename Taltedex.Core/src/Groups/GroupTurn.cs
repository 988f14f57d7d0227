using System.Text.Json.Nodes;

using Taltedex.Core.Net;

namespace Taltedex.Core.Groups;

/// <summary>
/// Sends one seat's turn via the gateway's continuity path. Walks past history,
/// pulls the expected row, decides when the seat has answered.
/// </summary>
public sealed class GroupTurn
{
    public GroupTurn(IGroupGateway client, GroupSignals signals, GroupTiming? timing = null)
    {
        Client = client;
        Signals = signals;
        Timing = timing ?? GroupTiming.Standard;
    }

    public IGroupGateway Client { get; }
    public GroupSignals Signals { get; }
    public GroupTiming Timing { get; set; }

    /// <summary>0 = still working, 1 = produced a reply, 2 = done without one.</summary>
    public enum HarvestKind { Busy, Reply, Nothing }

    /// <summary>What a finished seat left behind: its reply text, or nothing.</summary>
    public sealed record Harvest(HarvestKind Kind, string? Text = null)
    {
        public static readonly Harvest Busy = new(HarvestKind.Busy);
        public static readonly Harvest Nothing = new(HarvestKind.Nothing);
    }

    /// <summary>
    /// Maps a failure to the text shown for a turn. A turn failure keeps its own reason. An rpc or
    /// timeout code, or a lost or absent connection, uses the gateway's plain reason. "offline"
    /// gets a fixed message because the send may or may not have landed. Anything else falls back
    /// to the exception message.
    /// </summary>
    public static string Reason(Exception error) => error switch
    {
        GroupTurnException t => t.Reason,
        GatewayException g when g.Code is "rpc" or "timeout" || g.IsConnectionLost || g.IsNotConnected =>
            g.PlainReason,
        GatewayException { Code: "offline" } => "The connection dropped before your gateway answered. Check that it went through, then try again.",
        _ => error.Message,
    };

    /// <summary>True only for a gateway error frame — the one proof a send never landed.</summary>
    private static bool IsRpc(Exception e, out GatewayException? rpc)
    {
        rpc = e as GatewayException;
        return rpc is { Code: "rpc" };
    }

    /// <summary>
    /// "No longer live" — the sole answer that mints a replacement. 4001, "not in
    /// memory" and "session not found" all count.
    /// </summary>
    public static bool IsGone(Exception error)
    {
        if (!IsRpc(error, out var rpc)) return false;
        // Lowercased first, so both phrases match in any case.
        var message = rpc!.Message.ToLowerInvariant();
        return rpc.RpcCode == 4001 || message.Contains("not in memory") || message.Contains("session not found");
    }

    /// <summary>
    /// True when the gateway says the session is absent: an error frame with code
    /// 4007, or 4001 whose message or body reason is "not_found".
    /// </summary>
    public static bool IsAbsent(GatewayException error)
    {
        if (error.Code != "rpc") return false;
        if (error.RpcCode == 4007) return true;
        if (error.RpcCode != 4001) return false;
        if (error.Message == "not_found") return true;
        var body = error.Body;
        // The body is parsed only when present. A body with no "not_found" reason does not count
        // as absent.
        return body is not null && GroupMember.Str(J.Parse(body), "reason") == "not_found";
    }

    /// <summary>
    /// Resumes a session by id or title under the given profile and reads its
    /// state, with or without its messages.
    /// </summary>
    public async Task<GroupSessionState> ReadAsync(string target, string profile, bool messages)
    {
        var p = new JsonObject
        {
            ["session_id"] = target,
            ["profile"] = profile,
        };
        // The key is left off entirely when messages are wanted.
        if (!messages) p["omit_messages"] = true;
        // An unparseable answer surfaces as an rpc-coded GatewayException rather than a null
        // state.
        var state = GroupSessionState.Parse(
            await Client.CallAsync("session.resume", p, Timing.Call))
            ?? throw new GatewayException("rpc", "Missing group runtime");
        return state;
    }

    private async Task<GroupSessionState?> TryReadAsync(string target, string profile, bool messages)
    {
        // Any failure, cancellation included, becomes null. Callers read null as "unknown", never
        // as an outcome.
        try { return await ReadAsync(target, profile, messages); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The most recent real reply at or after the baseline, passes last. A pass is a
    /// word a model reaches for when there is nothing to say, so it only stands when
    /// no turn produced a real reply too.
    /// </summary>
    public static string? Pick(IReadOnlyList<GroupSessionState.Row> rows, int before)
    {
        string? pass = null;
        // Walks newest to oldest down to the baseline, which is clamped to 0. With 10 rows and
        // before = 7, only rows 9, 8 and 7 are examined.
        for (int i = rows.Count - 1; i >= Math.Max(0, before); i--)
        {
            var row = rows[i];
            if (row.Role != "assistant") continue;
            var text = row.Text.Trim();
            if (text.Length == 0) continue;
            if (GroupPrompt.IsPass(text))
                pass ??= text;
            else
                return text;
        }
        return pass;
    }

    /// <summary>
    /// The session this seat should answer from: an existing one found by its
    /// stored id or title, or a new one when none of them is there.
    /// </summary>
    public async Task<GroupSessionState> EnsureSessionAsync(
        GroupRoom room, string thread, GroupSeat seat, string idempotencyKey, Action<string> save)
    {
        // With RoomId "r1" and thread "t" this gives "Group: r1" and "Group: r1 · t". Name stands
        // in only when RoomId is null.
        var roomTitle = "Group: " + (room.RoomId ?? room.Name);
        var title = roomTitle + " · " + thread;
        var known = room.Sessions.GetValueOrDefault(GroupKeys.SessionKey(thread, seat.Key));

        // Try the identities this seat may already hold, most specific first. A seat
        // id stored for the whole room is only adopted while no thread names this seat.
        bool taken = room.Sessions.Keys.Any(k =>
            k.StartsWith("thread:", StringComparison.Ordinal) && k.EndsWith("::" + seat.Key, StringComparison.Ordinal));
        // The room-wide id is skipped once any "thread:…::seat" key exists, so a thread-specific
        // seat never falls back to it.
        var adopted = taken ? null : room.Sessions.GetValueOrDefault(seat.Key);
        // Order is stored thread id, thread title, then room-wide id and room title. A null id is
        // dropped, and empty strings are skipped by the loop.
        var titles = new[] { known, title }
            .OfType<string>().ToList();
        if (adopted is not null) titles.AddRange(new[] { adopted, roomTitle });
        foreach (var target in titles.Where(t => t.Length > 0))
        {
            // Retried once when the gateway answers 4007 saying the session is no
            // longer live. Any other absence moves on to the next identity.
            for (int attempt = 0; ; )
            {
                // Captured before the increment, so the 4007 retry happens at most once per
                // identity.
                var attempted = attempt;
                attempt++;
                try
                {
                    var found = await ReadAsync(target, seat.Name, false);
                    // The stored id the gateway reported wins; otherwise a title lookup
                    // keeps the id on file and an id lookup keeps that id.
                    var kept = found.Stored ?? (target == title || target == roomTitle ? known : target);
                    if (kept is not null) save(kept);
                    found.Stored = kept;
                    return found;
                }
                catch (GatewayException g) when (IsAbsent(g))
                {
                    if (attempted == 0 && g.RpcCode == 4007
                        && g.Message.Contains("no longer live", StringComparison.OrdinalIgnoreCase))
                        continue;
                    break;
                }
                catch (OperationCanceledException) { throw GroupTurnException.Cancelled(); }
                catch (Exception e)
                {
                    // Never treat an unverified lookup as proof of loss.
                    throw new GroupTurnException(GroupTurnFailure.Check,
                        $"Couldn’t check {seat.Display}'s group session ({Reason(e)}) — not starting a new one");
                }
            }
        }

        // Rebuilt for each call, but the retry carries the same idempotency key as the first
        // attempt.
        JsonObject CreateRequest() => new JsonObject
        {
            ["profile"] = seat.Name,
            ["title"] = title,
            ["hidden"] = true,
            ["room_plumbing"] = true,
            ["follow_profile_config"] = true,
            ["idempotency_key"] = idempotencyKey,
        };

        GroupSessionState result;
        JsonNode? created;
        bool retry = false;
        try { created = await Client.CallAsync("session.create", CreateRequest(), Timing.Call); }
        catch (GatewayException c) when (c.Code is "offline" or "timeout") { created = null; retry = true; }
        if (retry) created = await Client.CallAsync("session.create", CreateRequest(), Timing.Call);
        result = GroupSessionState.Parse(created) ?? throw new GroupTurnException(
            GroupTurnFailure.NotSent, $"The gateway did not start a session for {seat.Display}.");
        // A stored id in the create reply overrides whatever Parse found.
        result.Stored = GroupMember.Str(created!, "stored_session_id") ?? result.Stored;
        // Fresh makes RunAsync prepend the fresh-thread context to the prompt.
        result.Fresh = true;
        if (result.Stored is not null) save(result.Stored);
        return result;
    }

    /// <summary>
    /// Runs one seat's turn and returns its reply, or null when it finished without one.
    /// <paramref name="onAccepted"/> reports the session once the turn is in, or
    /// may have landed. Everything before then is provably not-sent.
    /// </summary>
    public async Task<string?> RunAsync(
        GroupRoom room, string thread, GroupSeat seat, string basePrompt,
        IReadOnlyList<string> freshContext,
        Func<bool> isCurrent, Action<string> save,
        Action<string, string?> onRuntime, Action<int, string?> onAccepted,
        Action<bool> onWaiting)
    {
        GroupSessionState session;
        try
        {
            // A new lowercase GUID per turn serves as the create idempotency key.
            session = await EnsureSessionAsync(
                room, thread, seat, Guid.NewGuid().ToString().ToLowerInvariant(), save);
        }
        catch (GroupTurnException) { throw; }
        catch (Exception e) { throw new GroupTurnException(GroupTurnFailure.NotSent, Reason(e)); }
        if (!isCurrent()) throw GroupTurnException.Cancelled();
        var prompt = session.Fresh ? GroupPrompt.AddFreshThreadContext(basePrompt, freshContext) : basePrompt;

        // Reads go through the stored id when there is one, else through the runtime id.
        var stored = session.Stored ?? session.Runtime;
        var runtime = session.Runtime;
        // The baseline comes off a read that also names the retained error present
        // before the send, so an old error is never taken for this turn's outcome.
        int before;
        string? staleError;
        try
        {
            var fresh = await ReadAsync(stored, seat.Name, true);
            runtime = fresh.Runtime;
            // Rows at index >= before belong to this turn. Pick and the timeout both carry this
            // baseline.
            before = fresh.Rows.Count;
            staleError = fresh.RetainedKey;
        }
        catch (Exception e) { throw new GroupTurnException(GroupTurnFailure.NotSent, Reason(e)); }
        if (!isCurrent()) throw GroupTurnException.Cancelled();
        onRuntime(runtime, session.Stored);

        // Stamped before the send, so the first wait covers everything after it.
        var submitted = DateTimeOffset.UtcNow;

        // Exactly one resend, and only when the gateway says the session is gone:
        // the session is read again and the prompt goes to its current runtime.
        async Task SendAsync(string id)
        {
            // A timeout or dropped connection after the request went out may have landed,
            // so it is waited on like an accepted turn rather than reported as not sent.
            try
            {
                await Client.CallAsync("prompt.submit", new JsonObject
                {
                    ["session_id"] = id,
                    ["profile"] = seat.Name,
                    ["text"] = prompt,
                }, Timing.Call);
            }
            catch (GatewayException g) when (Chat.ChatSession.MayHaveGoneOut(g)) { }
        }
        try
        {
            bool gone = false;
            // The first send targets the runtime from the baseline read, not the one from
            // EnsureSessionAsync.
            try { await SendAsync(runtime); }
            catch (Exception e) when (IsGone(e)) { gone = true; }
            if (gone)
            {
                var fresh = await ReadAsync(stored, seat.Name, false);
                runtime = fresh.Runtime;
                onRuntime(runtime, session.Stored);
                // A failure of this second send also lands in NotSent below. There is no third
                // try.
                await SendAsync(runtime);
            }
        }
        catch (Exception e) { throw new GroupTurnException(GroupTurnFailure.NotSent, Reason(e)); }

        // Reached only after submit returned or may have landed. Every earlier exit threw NotSent.
        onAccepted(before, session.Stored);

        var since = submitted;
        var now = DateTimeOffset.UtcNow;
        // Both limits start after the send. If Base were 5 minutes and HardCap 30, a seat busy the
        // whole time would time out at 30 minutes, not 35.
        var deadline = now + Timing.Base;
        var hardStop = now + Timing.HardCap;
        bool waiting = false;
        try
        {
        while (true)
        {
            if (!isCurrent()) throw GroupTurnException.Cancelled();
            // True on a signal for this runtime, otherwise false once Poll elapses.
            bool signalled = await Signals.WaitAsync(runtime, Timing.Poll, since);
            // Each poll is answered against everything it may have missed since the
            // previous one. A transient read failure never ends the wait.
            since = DateTimeOffset.UtcNow;
            if (!isCurrent()) throw GroupTurnException.Cancelled();
            var state = await TryReadAsync(stored, seat.Name, false);
            // After a wake-up, a session still reported busy gets a few short
            // settles before it is judged.
            if (signalled)
                for (int day = 0; state is not null && state.Busy && day < Timing.SettleChecks; day++)
                {
                    await Task.Delay(Timing.Settle);
                    state = await TryReadAsync(stored, seat.Name, false);
                }
            // A session that looks done, or whose busy state is unknown, is read
            // again with its messages.
            if (state is not null && (!state.Busy || !state.BusyKnown))
                state = await TryReadAsync(stored, seat.Name, true);
            if (!isCurrent()) throw GroupTurnException.Cancelled();
            if (state is not null)
            {
                // The gateway can arm a fresh instance after an interrupt; a changed
                // runtime id is taken as it is reported.
                if (state.Runtime != runtime)
                {
                    runtime = state.Runtime;
                    onRuntime(runtime, session.Stored);
                }
                if (state.WaitingOnUser != waiting)
                {
                    waiting = state.WaitingOnUser;
                    onWaiting(waiting);
                }
                if (!state.Busy)
                {
                    // Replies are picked only from a session reported not busy.
                    var reply = Pick(state.Rows, before);
                    if (reply is not null) return reply;
                    // A retained error ends the turn only when it differs from the
                    // one the session held before the send.
                    var error = state.RetainedError;
                    if (error is not null && state.RetainedKey != staleError)
                        throw new GroupTurnException(GroupTurnFailure.Failed, error);
                    // A woken turn is already known to be done, with nothing to say.
                    if (signalled) return null;
                }
                else
                {
                    // A seat that is visibly working pushes the deadline out,
                    // clamped to the hard cap.
                    deadline = Min(hardStop, DateTimeOffset.UtcNow + Timing.Base);
                }
                // A seat that has stopped to put a question to its owner is waiting on
                // a person, not on the model — that is never the time to be charged
                // for, however long it takes to be looked at or answered.
                if (state.WaitingOnUser)
                    deadline = Min(hardStop, DateTimeOffset.UtcNow + Timing.Base);
            }

            // Checked after every poll, even when the read failed. The timeout carries the
            // baseline and stored id.
            if (DateTimeOffset.UtcNow >= deadline)
                throw new GroupTurnException(GroupTurnFailure.TimedOut, "", before, session.Stored);
        }
        }
        finally
        {
            // Clears a waiting indicator on every exit, cancellation and timeout included.
            if (waiting) onWaiting(false);
        }
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>
    /// Whether a seat has finished since the app last looked, and what it said.
    /// Reads the same way a turn asks about itself, so an old idle reply is never
    /// mistaken for the answer to the turn in front of it.
    /// </summary>
    public async Task<Harvest> HarvestAsync(GroupStranded marker, string profile)
    {
        var stored = marker.Stored;
        GroupSessionState? idle = stored is null ? null
            : await TryReadAsync(stored, profile, false);
        // No stored id, a failed read or a busy session all report Busy, never Nothing.
        if (idle is null) return Harvest.Busy;
        if (idle.Busy) return Harvest.Busy;

        // Messages are read only once the session is confirmed idle, and busy is checked again on
        // this read.
        var finished = await TryReadAsync(stored!, profile, true);
        if (finished is null) return Harvest.Busy;
        if (finished.Busy) return Harvest.Busy;

        var answer = Pick(finished.Rows, marker.Before);
        // Pick may return a pass. A pass harvests as Nothing, not as a reply.
        return answer is not null && !GroupPrompt.IsPass(answer)
            ? new Harvest(HarvestKind.Reply, answer) : Harvest.Nothing;
    }
}

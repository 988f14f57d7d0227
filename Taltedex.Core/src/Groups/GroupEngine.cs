/*
 * Coordinates group conversations. Send appends a user entry to a room's log and queues its
 * thread, and one drive task per room drains that queue. For each thread, RoundsAsync runs up to
 * three rounds in which seated members take turns through GroupTurn, and each member sees only the
 * entries past its own per-thread watermark. Held members have their cursor advanced, and their
 * entries are kept for replay. A member whose run times out is marked stranded, and a harvest task
 * polls for its late reply while the room is idle. The pending, drives, failed, harvests and
 * retrying maps are keyed by room Guid. The room's Epoch ties every await back to the drive that
 * started it.
 */
namespace Taltedex.Core.Groups;

/// <summary>
/// Runs group rooms: per-room serialized rounds, stop and resume, per-member
/// watermarks, and @mention routing.
/// </summary>
public sealed class GroupEngine
{
    /// <summary>UI hook: a member's reply has been delivered to the log.</summary>
    public Action<GroupRoom, GroupMessage, GroupSeat>? OnReply { get; set; }

    /// <summary>UI hook: a runtime started serving a room's work.</summary>
    public Action<string, string, string, string>? OnRuntime { get; set; }

    /// <summary>UI hook: a retried entry still got no answer; gives the room key,
    /// the entry id and the reason.</summary>
    public Action<string, string, string>? OnRetryFailed { get; set; }

    /// <summary>Signal watching; starts with the engine.</summary>
    public GroupSignals Signals { get; } = new();

    /// <summary>
    /// Signals starts watching as soon as the engine is built. Shutdown is the only place in this
    /// class that stops it again.
    /// </summary>
    public GroupEngine(GroupStore store, IGroupGateway client, GroupTiming? timing = null)
    {
        Store = store;
        Client = client;
        Turn = new GroupTurn(client, Signals, timing ?? GroupTiming.Standard);
        Signals.Start(client);
    }

    public GroupStore Store { get; }
    public IGroupGateway Client { get; }
    public GroupTurn Turn { get; }

    /// <summary>
    /// Whether a room is focused; an arriving reply marks unfocused rooms unread.
    /// </summary>
    public Func<string, bool> IsFocused { get; set; } = _ => false;

    /// <summary>Auto-retries in flight.</summary>
    private readonly HashSet<string> retrying = new();

    /// <summary>Entry ids with a retry in flight.</summary>
    public IReadOnlySet<string> Retrying => retrying;

    /// <summary>
    /// Exposes the same live set as Retrying, not a copy.
    /// </summary>
    public IReadOnlySet<string> AllRetrying => retrying;

    /// <summary>
    /// Threads queued for a round, per room.
    /// </summary>
    private readonly Dictionary<Guid, List<string>> pending = new();

    /// <summary>
    /// Holds one drive task per room while it runs; QueueDrive never starts a second drive while
    /// one is registered here.
    /// </summary>
    private readonly Dictionary<Guid, Task> drives = new();
    /// <summary>
    /// Holds the member keys whose turn threw. It is reset on every QueueDrive call, so a failing
    /// member stays silent only until the next send or retry.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<string>> failed = new();

    /// <summary>Re-collects replies stranded when the app went away and came back.</summary>
    private readonly Dictionary<Guid, (Task Task, CancellationTokenSource Cancel)> harvests = new();

    /// <summary>
    /// Keys of the form "uid|epoch|member", so a Held activity is recorded once per member per
    /// epoch. After 512 keys, the set is reset to just the newest key.
    /// </summary>
    private HashSet<string> heldNoted = new();
    /// <summary>
    /// Set by Shutdown. Code resuming after an await checks it before touching the store.
    /// </summary>
    private bool closed;

    /// <summary>
    /// Drive tasks are not cancelled here. They see closed, or IsCurrent returning false, and leave
    /// without writing to the store.
    /// </summary>
    public void Shutdown()
    {
        closed = true;
        foreach (var (_, cancel) in harvests.Values) cancel.Cancel();
        drives.Clear();
        harvests.Clear();
        pending.Clear();
        failed.Clear();
        retrying.Clear();
        Store.EndAllRounds();
        Signals.Stop();
    }

    /// <summary>
    /// Stop and each new drive bump Epoch, so work started under an older epoch gets false and
    /// aborts.
    /// </summary>
    private bool IsCurrent(Guid uid, int epoch) => !closed && Store.Room(uid)?.Epoch == epoch;
    /// <summary>
    /// Wall-clock Unix milliseconds, used for entry timestamps, holds and expiry checks.
    /// </summary>
    private static double NowMs => Math.Round((double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    // ─── Public actions ────────────────────────────────────

    public bool IsDriving(string key)
    {
        // Returns true only while a DriveAsync task is registered for the room's uid.
        var room = Store.Room(key);
        return room != null && drives.ContainsKey(room.Uid);
    }

    /// <summary>The app came back: re-walk every queue and collect whatever came in meanwhile.</summary>
    public void Wake()
    {
        Signals.WakeAll();
        CollectLateReplies();
    }

    /// <summary>Start collecting replies for idle rooms with stranded members.</summary>
    public void CollectLateReplies()
    {
        // Skips hosted rooms, rooms with a round running (each round harvests on its own) and
        // rooms that already have a harvest.
        foreach (var room in Store.Rooms.ToList())
            if (!room.IsHosted && room.Stranded.Count > 0 && !room.Running && !harvests.ContainsKey(room.Uid))
                StartHarvest(room.Uid);
    }

    /// <summary>Forget a removed room's queued work and late-reply collection.</summary>
    public void RoomRemoved(GroupRoom room)
    {
        // A drive that is still running is not stopped here. It ends once Store.Key no longer
        // resolves the uid.
        pending.Remove(room.Uid);
        failed.Remove(room.Uid);
        if (harvests.Remove(room.Uid, out var harvest)) harvest.Cancel.Cancel();
        Signals.WakeAll();
    }

    /// <summary>Post one entry and run a round. <paramref name="entryId"/> is idempotent.</summary>
    public GroupSendOutcome Send(string raw, string key, string? replyThread = null, string? entryId = null)
    {
        // Whitespace-only input trims to empty and is ignored.
        var text = raw.Trim();
        if (closed || text.Length == 0 || Store.Room(key) == null) return GroupSendOutcome.Ignored.Instance;
        if (Store.Room(key)!.IsHosted) return GroupSendOutcome.Ignored.Instance;
        // Slash commands are refused rather than posted to the log.
        if (GroupPrompt.IsSlashCommand(text)) return new GroupSendOutcome.Refused(new RoomSendRefusal.SlashCommand());

        // Descriptors are refreshed first, so the room and its seats are read again afterwards.
        Store.RefreshDescriptors(key);
        var room = Store.Room(key);
        if (room == null) return GroupSendOutcome.Ignored.Instance;
        var seats = Store.Seated(room);
        // At least one seat must be able to drive, or nobody could answer.
        if (!seats.Any(s => s.CanDrive))
            return new GroupSendOutcome.Refused(new RoomSendRefusal.NoMembers(room.Name));

        // An empty or null reply thread starts a new thread.
        var thread = string.IsNullOrEmpty(replyThread) ? GroupKeys.NewThreadId() : replyThread;
        // A caller-supplied entryId is used as given. The text is compacted to 8000 before it goes
        // into the log.
        var entry = new GroupMessage(entryId ?? GroupKeys.NewEntryId(), NowMs,
            GroupAuthor.You, GroupPrompt.Compact(text, 8000).Item1, thread);
        var mentions = GroupMentions.Parse(text, seats);
        var stamp = new GroupHold(entry.At, entry.Id, thread);
        // Holds are always recomputed. With HoldDetection off, no new hold is added, but any
        // existing hold missing from the computed set is dropped.
        Store.Update(key, r =>
        {
            r.Log.Add(entry);
            var next = GroupHolds.Apply(r.Holds, mentions, text, stamp,
                new ValueList<string>([.. seats.Select(s => s.Key)]));
            if (r.HoldDetection) r.Holds = next;
            else if (r.Holds.Count > 0)
                r.Holds = r.Holds.Where(kv => next.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        }, notice: true);
        // Queued only after the update, so the round finds the entry already in the log.
        QueueDrive(room.Uid, thread);
        Store.Record(GroupActivityKind.Queued, key, thread: thread);
        return new GroupSendOutcome.Sent(entry.Id ?? "");
    }

    /// <summary>Send "@all resume" to the most recently held thread, or the newest one.</summary>
    public void ResumeAll(string key)
    {
        var room = Store.Room(key);
        if (room == null || room.IsHosted) return;
        // Picks the newest hold that names a thread. If there is none, it uses the last log
        // entry's thread, and if both are null, Send starts a new thread.
        var thread = room.Holds.Values.OrderByDescending(h => h.At).Select(h => h.Thread).OfType<string>().FirstOrDefault();
        thread ??= room.Log.Count > 0 ? room.Log[^1].Thread : null;
        Send("@all resume", key, thread);
    }

    /// <summary>Run the round again for an undelivered entry. Its error is cleared now
    /// and set again if delivery still fails.</summary>
    public void Retry(string entryId, string key)
    {
        if (closed) return;
        var room = Store.Room(key);
        if (room == null || room.IsHosted) return;
        var entry = room.Log.FirstOrDefault(e => e.Id == entryId);
        // Does nothing for an unknown entry or one already being retried. RoundsAsync removes the
        // id from retrying when its thread's rounds end.
        if (entry == null || retrying.Contains(entryId)) return;
        retrying.Add(entryId);
        // The undelivered mark is cleared now. RoundsAsync sets it again if no member takes the
        // turn.
        Store.Update(key, r => r.Undelivered.Remove(entryId));
        QueueDrive(room.Uid, entry.ThreadKey);
        Store.Record(GroupActivityKind.Queued, key, thread: entry.ThreadKey);
    }

    /// <summary>Remove one entry from a messageboard room, keeping watermarks, holds and
    /// stranded markers aligned with the shortened log.</summary>
    public void DeleteEntry(string entryId, string key)
    {
        var room = Store.Room(key);
        if (room == null || room.IsHosted) return;
        Store.Update(key, r =>
        {
            var index = r.Log.FindIndex(e => e.Id == entryId);
            if (index < 0) return;
            // Removed keeps only the 64 most recent entry keys.
            r.Removed = r.Removed.Append(GroupSnapshot.EntryKey(r.Log[index])).TakeLast(64).ToList();
            r.Log.RemoveAt(index);
            // Watermarks are log indices, so any cursor past the removed entry shifts down by one.
            // For example, in a log of 5 with index 2 removed, a cursor of 4 becomes 3, while a
            // cursor of 2 stays 2 and now points at the former index 3.
            foreach (var (name, value) in r.Watermarks.ToList())
                if (value > index) r.Watermarks[name] = value - 1;
            r.Undelivered.Remove(entryId);
            foreach (var (name, held) in r.HeldMessages.ToList())
                r.HeldMessages[name] = held.Where(id => id != entryId).ToList();
            r.SyncRevision++;
        }, notice: true);
    }

    // ─── The chain ─────────────────────────────────────────

    private void QueueDrive(Guid uid, string thread)
    {
        // A new send or retry gives previously failed members another chance.
        failed[uid] = new();
        var queue = pending.TryGetValue(uid, out var q) ? q : pending[uid] = new();
        // A thread is queued at most once, and the running loop picks up any thread added while it
        // works.
        if (!queue.Contains(thread)) queue.Add(thread);
        if (closed || drives.ContainsKey(uid)) return;
        var key = Store.Key(uid);
        if (key == null) return;
        // A round harvests stranded members itself, so a separate harvest would overlap it.
        if (harvests.Remove(uid, out var running)) running.Cancel.Cancel();
        // Each new drive gets a fresh epoch, which turns any leftover work from an earlier epoch
        // stale.
        Store.SetRuntime(key, r => r.Epoch++);
        // DriveAsync yields before its loop, so this assignment happens before the loop can reach
        // drives.Remove. Otherwise, a stale task could stay registered.
        drives[uid] = DriveAsync(uid);
    }

    private async Task DriveAsync(Guid uid)
    {
        await Task.Yield();
        while (!closed && pending.TryGetValue(uid, out var queue) && queue.Count > 0)
        {
            // Threads are served first in, first out, and the epoch is read again for each one.
            var thread = queue[0];
            queue.RemoveAt(0);
            var key = Store.Key(uid);
            if (key == null) break;
            var room0 = Store.Room(key);
            if (room0 == null) break;
            var epoch = room0.Epoch;
            Store.SetRuntime(key, r => r.Running = true);
            await RoundsAsync(uid, thread, epoch);
        }
        // After Shutdown, the store and maps are left alone.
        if (closed) return;
        drives.Remove(uid);
        var endKey = Store.Key(uid);
        if (endKey != null && Store.Room(endKey) is { } room)
        {
            // Running is cleared only if nothing more is queued.
            if (room.Running && (!pending.TryGetValue(uid, out var rest) || rest.Count == 0))
                Store.SetRuntime(endKey, r => { r.Running = false; r.Turn = null; });
            // Members who timed out get a late-reply collection once the room is idle.
            if (room.Stranded.Count > 0) StartHarvest(uid);
        }
        // Work may have been queued after the loop ended; restart the drive if so.
        if (pending.TryGetValue(uid, out var left) && left.Count > 0) QueueDrive(uid, left[0]);
    }

    // ─── Routing ───────────────────────────────────────────

    /// <summary>Who answers an entry, in order.</summary>
    public static List<GroupSeat> Responders(IReadOnlyList<GroupMessage> log, IReadOnlyList<GroupSeat> seats)
    {
        // The anchor is the last user entry. Mentions are gathered from it and from every later
        // entry, including member replies. For example, for [user "@bob hi", alice "@carol?"] only
        // bob and carol answer, in seat order. With no user entry, no mention, or an everyone
        // mention, all seats answer.
        var anchor = -1;
        for (var i = log.Count - 1; i >= 0; i--) if (log[i].From.Kind == GroupAuthorKind.User) { anchor = i; break; }
        var mentioned = new HashSet<string>();
        var everyone = false;
        if (anchor >= 0)
            foreach (var open in log.Skip(anchor))
            {
                var parsed = GroupMentions.Parse(open.Text, seats);
                everyone |= parsed.Everyone;
                mentioned.UnionWith(parsed.Mentioned);
            }
        if (everyone || mentioned.Count == 0) return seats.ToList();
        return seats.Where(s => mentioned.Contains(s.Key)).ToList();
    }

    /// <summary>
    /// Round 1 answers the entry; every later round answers the members' own replies until
    /// someone has nothing to add. At most 3 rounds, 2 continuations and 10 posts.
    /// </summary>
    private async Task RoundsAsync(Guid uid, string thread, int epoch)
    {
        // A single tally covers every round of the thread. Posted counts against the cap of 10.
        var tally = new Tally();
        var continuations = 0;
        var exitKind = GroupActivityKind.Settled;
        var cancelled = false;
        for (var round = 0; round < 3; round++)
        {
            if (!IsCurrent(uid, epoch)) { cancelled = true; break; }
            // Late replies of stranded members are pulled in first, so they are part of this
            // round's deltas.
            await HarvestOnceAsync(uid);
            if (!IsCurrent(uid, epoch) || Store.Room(uid) is not { } room) { cancelled = true; break; }
            var seats = Store.Seated(room);
            // Responders are filtered to seats that can drive and rotated by round number.
            // Stranded members are then removed, since their earlier run may still answer.
            var responders = Rotate(
                Responders(room.Log.Where(e => e.ThreadKey == thread).ToList(), seats)
                    .Where(s => s.CanDrive).ToList(),
                round)
                .Where(s => !room.Stranded.ContainsKey(s.Key)).ToList();

            var spoke = 0;
            var stopRounds = false;
            foreach (var seat in responders)
            {
                if (!IsCurrent(uid, epoch)) { cancelled = true; stopRounds = true; break; }
                // Reaching 10 posts ends the rounds with Capped.
                if (tally.Posted >= 10) { exitKind = GroupActivityKind.Capped; stopRounds = true; break; }
                switch (await MemberAsync(uid, thread, seat, epoch, tally))
                {
                    case MemberResult.Spoke: tally.Posted++; spoke++; break;
                    case MemberResult.Aborted: cancelled = true; stopRounds = true; break;
                    default: break;
                }
                if (stopRounds) break;
            }
            if (stopRounds) break;
            // Nobody spoke. Members mentioned by another member who have not posted since get a
            // continuation turn, up to two continuations in all.
            if (spoke == 0)
            {
                if (Store.Room(uid) is not { } unanswered) { cancelled = true; break; }
                var unansweredSeats = Store.Seated(unanswered);
                var owed = Unaddressed(
                    unanswered.Log.Where(e => e.ThreadKey == thread).ToList(), unansweredSeats);
                // continuations is only incremented when something is owed, because the &&
                // short-circuits.
                if (owed.Count > 0 && ++continuations <= 2 && tally.Posted < 10)
                {
                    foreach (var seat in unansweredSeats.Where(s =>
                        s.CanDrive && owed.Contains(s.Key) && !unanswered.Stranded.ContainsKey(s.Key)))
                    {
                        if (!IsCurrent(uid, epoch) || tally.Posted >= 10) break;
                        switch (await MemberAsync(uid, thread, seat, epoch, tally))
                        {
                            case MemberResult.Spoke: tally.Posted++; spoke++; break;
                            case MemberResult.Aborted: cancelled = true; stopRounds = true; break;
                            default: break;
                        }
                        if (stopRounds) break;
                    }
                    if (stopRounds) break;
                }
                if (spoke == 0)
                {
                    // Settles when nothing is owed, or when a continuation was allowed yet still
                    // drew no reply. Otherwise a cap was hit and the rounds end as Capped.
                    if (owed.Count == 0 || (continuations <= 2 && tally.Posted < 10)) break;
                    exitKind = GroupActivityKind.Capped;
                    break;
                }
            }
            // Finishing the third round with someone still speaking counts as Capped.
            if (round == 2) exitKind = GroupActivityKind.Capped;
        }

        if (closed) return;
        var key = Store.Key(uid);
        if (key == null) return;
        // Collects the ids of the user entries in this thread. These are the entries whose retry
        // and undelivered state this run settles.
        var sends = (Store.Room(key)?.Log ?? [])
            .Where(e => e.ThreadKey == thread && e.From.Kind == GroupAuthorKind.User)
            .Select(e => e.Id).OfType<string>().ToList();
        // A stop already recorded Stopped and set StoppedEpoch to the current Epoch, so Cancelled
        // is recorded only for other causes.
        if (cancelled || !IsCurrent(uid, epoch))
        {
            // A stop has already recorded its own activity.
            if (Store.Room(key)?.StoppedEpoch != Store.Room(key)?.Epoch)
                Store.Record(GroupActivityKind.Cancelled, key, thread: thread);
            retrying.ExceptWith(sends);
            return;
        }
        Store.Record(exitKind, key, thread: thread);
        if (sends.Count > 0)
        {
            var newest = sends[^1];
            var wasRetry = retrying.Contains(newest);
            // No member took the turn and at least one failed. The newest user entry is marked
            // undelivered with the last failure reason, and the UI hears of it only when that
            // entry was being retried.
            if (tally.Took == 0 && tally.Failures > 0)
            {
                Store.Update(key, r => r.Undelivered[newest] = tally.Reason);
                if (wasRetry) OnRetryFailed?.Invoke(key, newest, tally.Reason);
            }
            else if (tally.Took > 0 && Store.Room(key)?.Undelivered.Count > 0)
                Store.Update(key, r =>
                {
                    // Once any member took the turn, every user entry in the thread is cleared
                    // from Undelivered.
                    foreach (var id in sends) r.Undelivered.Remove(id);
                });
        }
        retrying.ExceptWith(sends);
        // If more threads are queued, Running stays set for DriveAsync's next iteration.
        if (!pending.TryGetValue(uid, out var remaining) || remaining.Count == 0)
            Store.SetRuntime(key, r => { r.Running = false; r.Turn = null; });
    }

    /// <summary>
    /// Spoke means a reply was posted. Silent covers nothing unseen, a hold, a pass, a failure or a
    /// timeout. Aborted ends every remaining round.
    /// </summary>
    private enum MemberResult { Spoke, Silent, Aborted }

    /// <summary>
    /// Took counts held turns and accepted runs. Attempted counts runs started. Failures and Reason
    /// keep the count and the last failure reason.
    /// </summary>
    private sealed class Tally
    {
        public int Posted, Took, Attempted, Failures;
        public string Reason = "";
    }

    /// <summary>One member's turn in a round.</summary>
    private async Task<MemberResult> MemberAsync(Guid uid, string thread, GroupSeat seat, int epoch, Tally tally)
    {
        var key = Store.Key(uid);
        if (key == null) return MemberResult.Aborted;
        var room = Store.Room(key);
        if (room == null) return MemberResult.Aborted;
        // A member that threw earlier in this queued work is skipped.
        if (failed.TryGetValue(uid, out var f) && f.Contains(seat.Key)) return MemberResult.Silent;

        var markKey = GroupKeys.WatermarkKey(thread, seat.Key);
        // The stored cursor is clamped to [0, Log.Count].
        var mark = Math.Max(0, Math.Min(room.Watermarks.GetValueOrDefault(markKey), room.Log.Count));
        var unseen = room.Log.Skip(mark).Where(e => e.ThreadKey == thread).ToList();
        // Without unseen entries in this thread, the member is not run at all.
        if (unseen.Count == 0) return MemberResult.Silent;

        if (room.Holds.ContainsKey(seat.Key))
        {
            // Held: move the cursor to the end without running, and remember the
            // entries so resuming replays them.
            var ids = unseen.Select(e => e.Id).OfType<string>().ToList();
            Store.Update(key, r =>
            {
                // The cursor moves to the end of the whole log, not only this thread.
                r.Watermarks[markKey] = r.Log.Count;
                var held = r.HeldMessages.GetValueOrDefault(seat.Key) ?? [];
                foreach (var id in ids) if (!held.Contains(id)) held.Add(id);
                // At most 200 held ids are kept, and the oldest are dropped first.
                if (held.Count > 200) held.RemoveRange(0, held.Count - 200);
                r.HeldMessages[seat.Key] = held;
            });
            var heldKey = $"{uid}|{epoch}|{seat.Key}";
            if (heldNoted.Add(heldKey))
            {
                if (heldNoted.Count > 512) heldNoted = new HashSet<string> { heldKey };
                Store.Record(GroupActivityKind.Held, key, seat.Key, thread: thread);
            }
            // Counted as taken, so a held room does not mark the entry undelivered.
            tally.Took++;
            return MemberResult.Silent;
        }

        // Held entries already behind the cursor are replayed now that the member is no longer
        // held.
        var heldIds = new HashSet<string>(room.HeldMessages.GetValueOrDefault(seat.Key) ?? []);
        var revealed = room.Log.Take(mark)
            .Where(e => e.ThreadKey == thread && e.Id != null && heldIds.Contains(e.Id));
        // Replayed and unseen entries are merged by timestamp. The original position breaks ties,
        // so equal stamps keep their order.
        var visible = revealed
            .Concat(unseen)
            .Select((e, i) => (e, i))
            .OrderBy(p => p.e.At).ThenBy(p => p.i)
            .Select(p => p.e).ToList();
        var seats = Store.Seated(room);
        var acts = Store.Labels(seats);
        var prompt = GroupPrompt.Build(room.Name, seats, seat,
            GroupPrompt.DeltaLines(visible, seat.Name, acts));
        // Full-log context, for when the member has no session for this thread yet.
        var context = GroupPrompt.FreshThreadContext(room.Log, seat.Name, acts, thread);
        // Snapshot of the log when the prompt was built. After the run, the cursor goes just past
        // this anchor, so entries added meanwhile stay unseen for the member's next turn.
        var anchorId = room.Log.Count > 0 ? room.Log[^1].Id : null;
        var anchorCount = room.Log.Count;
        var sessionKey = GroupKeys.SessionKey(thread, seat.Key);
        // Marks whose turn it is, so StopAsync knows whom to interrupt.
        Store.SetRuntime(key, r => r.Turn = new GroupTurnState(seat.Key, thread));
        Store.Record(GroupActivityKind.Working, key, seat.Key, thread: thread);
        tally.Attempted++;

        string? reply = null;
        var accepted = false;
        (int Before, string Stored)? strandedBefore = null;
        try
        {
            // Callbacks store the session, report the runtime, and record an Asking marker once
            // the run is accepted. They also flag when the run waits on the user, but only while
            // this seat still holds the turn.
            reply = await Turn.RunAsync(room, thread, seat, prompt, context, () => IsCurrent(uid, epoch),
                stored =>
                {
                    if (Store.Key(uid) is { } k) Store.Update(k, r => r.Sessions[sessionKey] = stored);
                },
                (runtime, stored) =>
                {
                    if (Store.Key(uid) is { } k) OnRuntime?.Invoke(k, runtime, seat.Name, stored);
                },
                (before, stored) =>
                {
                    accepted = true;
                    if (Store.Key(uid) is { } k) Store.Update(k, r =>
                        r.Asking[seat.Key] = new GroupAsking(
                            before, thread, NowMs, stored, markKey, anchorId, anchorCount));
                },
                waiting =>
                {
                    if (Store.Key(uid) is { } k) Store.SetRuntime(k, r =>
                    {
                        if (r.Turn?.Name == seat.Key) r.Turn = r.Turn with { WaitingOnUser = waiting };
                    });
                });
        }
        catch (GroupTurnException cancelled) when (cancelled.Kind == GroupTurnFailure.Cancelled)
        {
            // A cancelled run leaves no Asking marker behind and ends the rounds.
            if (Store.Key(uid) is { } k) Store.Update(k, r => r.Asking.Remove(seat.Key));
            return MemberResult.Aborted;
        }
        catch (GroupTurnException timeout) when (timeout.Kind == GroupTurnFailure.TimedOut)
        {
            // A timeout still counts as accepted, so the cursor advances. The stranded marker
            // keeps what the harvest needs to fetch the late reply.
            accepted = true;
            strandedBefore = (timeout.Before, timeout.Stored);
        }
        catch (Exception ex)
        {
            // Any other failure is recorded, and the member is skipped for the rest of this work.
            // Only a GroupTurnException of kind Failed also advances the cursor; otherwise,
            // accepted keeps whatever the callback set.
            var reason = GroupTurn.Reason(ex);
            if (Store.Key(uid) is { } key2) Store.Record(GroupActivityKind.Failed, key2, seat.Key, reason, thread);
            failed.TryGetValue(uid, out var ff);
            (ff ??= failed[uid] = new()).Add(seat.Key);
            tally.Reason = reason;
            tally.Failures++;
            if (ex is GroupTurnException { Kind: GroupTurnFailure.Failed }) accepted = true;
        }

        if (closed) return MemberResult.Aborted;
        if (Store.Key(uid) is not { } landedKey || Store.Room(landedKey) is not { } landed)
            return MemberResult.Aborted;
        if (landed.Asking.Count > 0) Store.Update(landedKey, r => r.Asking.Remove(seat.Key));
        // A stop or new drive during the run aborts before the cursor moves.
        if (landed.Epoch != epoch) return MemberResult.Aborted;
        if (landed.Turn?.Name == seat.Key) Store.SetRuntime(landedKey, r => r.Turn = null);
        // An unaccepted run leaves the cursor in place, so the same entries are offered again.
        if (!accepted) return MemberResult.Silent;
        tally.Took++;

        var text = (reply ?? "").Trim();
        // An empty reply or a pass does not count as speaking.
        var spoke = text.Length > 0 && !GroupPrompt.IsPass(text);
        var delivered = visible.Select(e => e.Id).OfType<string>().ToHashSet();
        GroupMessage? posted = null;
        Store.Update(landedKey, r =>
        {
            // The anchor is found by id so deletions during the run do not shift it. If it is
            // gone, the stored count is used: with an anchor at index 7, the cursor becomes 8. The
            // cursor never moves backwards.
            var anchorAt = anchorId != null ? r.Log.FindLastIndex(e => e.Id == anchorId) : -1;
            var anchorIndex = anchorId != null && anchorAt >= 0 ? anchorAt : Math.Min(anchorCount, r.Log.Count) - 1;
            r.Watermarks[markKey] = Math.Max(r.Watermarks.GetValueOrDefault(markKey), anchorIndex + 1);
            // Replayed held entries that were just shown are forgotten.
            if (r.HeldMessages.TryGetValue(seat.Key, out var revealedIds))
            {
                revealedIds = revealedIds.Where(id => !delivered.Contains(id)).ToList();
                if (revealedIds.Count == 0) r.HeldMessages.Remove(seat.Key);
                else r.HeldMessages[seat.Key] = revealedIds;
            }
            if (strandedBefore is { } stranded)
                r.Stranded[seat.Key] = new GroupStranded(
                    stranded.Before, thread, NowMs, stranded.Stored);
            if (!spoke) return;
            // The timestamp is at least 1 ms after the last entry, so timestamp order matches log
            // order.
            var entry = new GroupMessage(GroupKeys.NewEntryId(),
                Math.Max(NowMs, (r.Log.Count > 0 ? r.Log[^1].At : 0) + 1),
                new GroupAuthor(GroupAuthorKind.Member, seat.Name, null, null),
                GroupPrompt.Compact(text, 8000).Item1, thread);
            if (!IsDuplicate(entry, r.Log)) { r.Log.Add(entry); posted = entry; }
            // Push the cursor past the member's own replies in this thread so they
            // aren't part of its next delta.
            var hole = r.Watermarks.GetValueOrDefault(markKey);
            // For example, with a cursor of 8 where log[8] is this member's reply in this thread,
            // the cursor becomes 9. Only consecutive own replies at the cursor are skipped.
            while (hole < r.Log.Count && r.Log[hole].From.Kind == GroupAuthorKind.Member
                    && r.Log[hole].From.Name == seat.Name && r.Log[hole].ThreadKey == thread) hole++;
            r.Watermarks[markKey] = hole;
        }, notice: spoke);
        if (strandedBefore != null)
        {
            Store.Record(GroupActivityKind.TimedOut, landedKey, seat.Key, thread: thread);
            return MemberResult.Silent;
        }
        if (posted != null)
        {
            Store.Record(GroupActivityKind.Replied, landedKey, seat.Key, thread: thread);
            Arrived(posted, landedKey, seat);
            return MemberResult.Spoke;
        }
        // A failed member already recorded Failed, so no Passed is added.
        if (!failed.TryGetValue(uid, out var ff2) || !ff2.Contains(seat.Key))
            Store.Record(GroupActivityKind.Passed, landedKey, seat.Key, thread: thread);
        return MemberResult.Silent;
    }

    /// <summary>
    /// Only the last log entry is compared: same member name, thread and text within 600000 ms. For
    /// example, an identical reply 5 minutes later is dropped, but after 11 minutes it is posted.
    /// </summary>
    public static bool IsDuplicate(GroupMessage entry, IReadOnlyList<GroupMessage> log)
    {
        if (log.Count == 0) return false;
        var last = log[^1];
        return last.From.Kind == GroupAuthorKind.Member && last.From.Name == entry.From.Name
            && last.ThreadKey == entry.ThreadKey && last.Text == entry.Text
            && entry.At - last.At < 600000;
    }

    /// <summary>
    /// Marks the room unread unless it is focused, then tells the UI about the reply.
    /// </summary>
    private void Arrived(GroupMessage entry, string key, GroupSeat seat)
    {
        var room = Store.Room(key);
        if (room == null) return;
        // Unfocused rooms are marked unread before the UI is told.
        if (!IsFocused(key)) Store.SetUnread(key, true);
        OnReply?.Invoke(room, entry, seat);
    }

    // ─── Stop / resume / retry ──────────────────────────────

    /// <summary>Halt the room's rounds, hold its members and interrupt the member on turn.</summary>
    public async Task<bool> StopAsync(string key)
    {
        var room = Store.Room(key);
        // A missing or hosted room reports success without doing anything.
        if (room == null) return true;
        if (room.IsHosted) return true;
        var uid = room.Uid;
        var onTurn = room.Turn;
        var thread = onTurn?.Thread ?? (room.Log.Count > 0 ? room.Log[^1].Thread : null);
        // Queued threads are dropped so nothing runs after the stop.
        pending[uid] = new();
        var seats = Store.Seated(room);
        // Epoch + holds under one gate: no drive can slip a round between them.
        var stamp = new GroupHold(NowMs, null, thread);
        Store.Update(key, r =>
        {
            // The epoch bump makes the running drive stale. StoppedEpoch stops RoundsAsync from
            // also recording Cancelled.
            r.Epoch++; r.StoppedEpoch = r.Epoch; r.Running = false; r.Turn = null;
            // Every seat is held, and TryAdd keeps any hold already present.
            if (r.HoldDetection)
                foreach (var s in seats) r.Holds.TryAdd(s.Key, stamp);
        });
        Store.Record(GroupActivityKind.Stopped, key, thread: thread);
        Signals.WakeAll();
        if (onTurn is not { } turn) return true;
        if (seats.FirstOrDefault(s => s.Key == turn.Name) is not { } seat) return true;
        // A member with any thread-scoped session key, of the form "thread:…::name", is never
        // interrupted through its member-wide session.
        var interrupted = room.Sessions.Keys.Any(k =>
            k.StartsWith("thread:", StringComparison.Ordinal) && k.EndsWith("::" + turn.Name, StringComparison.Ordinal));
        var runtime = room.Sessions.GetValueOrDefault(GroupKeys.SessionKey(turn.Thread, turn.Name))
            ?? (interrupted ? null : room.Sessions.GetValueOrDefault(turn.Name));
        if (runtime == null) return true;
        // Returns whatever InterruptAsync reports. True is returned earlier when nobody was on
        // turn or no session was found.
        return await GroupInterrupt.InterruptAsync(Client, seat.Name, runtime);
    }

    /// <summary>
    /// Periodically collect replies of stranded members, for as long as the hard cap
    /// plus a minute.
    /// </summary>
    private void StartHarvest(Guid uid)
    {
        if (harvests.ContainsKey(uid)) return;
        var every = Turn.Timing.HarvestEvery;
        // Polls for HardCap plus a minute. For example, a HardCap of 600 s with HarvestEvery at 30
        // s gives ceil(660/30) = 22 tries. Intervals under 1 s are counted as 1 s.
        var tries = (int)Math.Ceiling((Turn.Timing.HardCap.TotalSeconds + 60) / Math.Max(1, every.TotalSeconds));
        var cancel = new CancellationTokenSource();
        // HarvestRunAsync yields first, so the entry is stored before it can remove itself.
        harvests[uid] = (HarvestRunAsync(uid, every, tries, cancel), cancel);
    }

    private async Task HarvestRunAsync(Guid uid, TimeSpan every, int tries, CancellationTokenSource cancel)
    {
        await Task.Yield();
        for (var t = 0; t < tries; t++)
        {
            try { await Task.Delay(every, cancel.Token); }
            catch (OperationCanceledException) { break; }
            if (cancel.IsCancellationRequested || closed) break;
            var room = Store.Room(uid);
            // A running round harvests on its own, so polling stops.
            if (room == null || room.Running) break;
            await HarvestOnceAsync(uid);
            room = Store.Room(uid);
            if (room == null || room.Stranded.Count <= 0) break;
        }
        // Only removes its own entry, since a newer harvest may have replaced it.
        if (harvests.TryGetValue(uid, out var entry) && entry.Cancel == cancel) harvests.Remove(uid);
    }

    private async Task HarvestOnceAsync(Guid uid)
    {
        if (Store.Room(uid) is not { Stranded.Count: > 0 }) return;
        var seats = Store.Seated(Store.Room(uid)!);
        // The expiry is the same HardCap plus 60 s window as StartHarvest, in milliseconds.
        var expiry = (Turn.Timing.HardCap.TotalSeconds + 60) * 1000;
        // Oldest markers go first. The copy lets the loop update Stranded while iterating.
        foreach (var (memberKey, marker) in Store.Room(uid)!.Stranded.OrderBy(kv => kv.Value.At).ToList())
        {
            var seat = seats.FirstOrDefault(s => s.Key == memberKey);
            // Markers for seats that are gone, cannot drive, or have expired are discarded without
            // asking.
            if (seat == null || !seat.CanDrive || NowMs - marker.At >= expiry)
            {
                if (Store.Key(uid) is { } k) Store.Update(k, r => r.Stranded.Remove(memberKey));
                continue;
            }
            var result = await Turn.HarvestAsync(marker, seat.Name);
            if (closed) return;
            if (Store.Key(uid) is not { } key) return;
            switch (result.Kind)
            {
                // Busy keeps the marker for a later try.
                case GroupTurn.HarvestKind.Busy:
                    continue;
                case GroupTurn.HarvestKind.Nothing:
                    Store.Update(key, r =>
                    {
                        // Removed only if the marker is unchanged, since a newer timeout may have
                        // replaced it during the await.
                        if (r.Stranded.GetValueOrDefault(memberKey) == marker) r.Stranded.Remove(memberKey);
                    });
                    continue;
                case GroupTurn.HarvestKind.Reply:
                    GroupMessage? posted = null;
                    Store.Update(key, r =>
                    {
                        // A replaced marker means this reply belongs to an older run and is
                        // dropped.
                        if (r.Stranded.GetValueOrDefault(memberKey) != marker) return;
                        r.Stranded.Remove(memberKey);
                        var entry = new GroupMessage(GroupKeys.NewEntryId(),
                            Math.Max(NowMs, (r.Log.Count > 0 ? r.Log[^1].At : 0) + 1),
                            new GroupAuthor(GroupAuthorKind.Member, seat.Name, null, null),
                            GroupPrompt.Compact(result.Text, 8000).Item1, marker.Thread);
                        if (IsDuplicate(entry, r.Log)) return;
                        r.Log.Add(entry); posted = entry;
                    }, notice: true);
                    if (posted != null)
                    {
                        Store.Record(GroupActivityKind.Delivered, key, memberKey, thread: marker.Thread);
                        Arrived(posted, key, seat);
                    }
                    continue;
                default:
                    continue;
            }
        }
    }

    /// <summary>The seats shifted by the round number, so each round starts with another member.</summary>
    public static List<GroupSeat> Rotate(IReadOnlyList<GroupSeat> seats, int round)
    {
        // For example, [A,B,C] in round 1 becomes [B,C,A], and round 3 wraps back to offset 0.
        if (seats.Count <= 1) return seats.ToList();
        var offset = round % seats.Count;
        var rotated = new List<GroupSeat>();
        rotated.AddRange(seats.Skip(offset));
        rotated.AddRange(seats.Take(offset));
        return rotated;
    }

    /// <summary>
    /// Keys of members mentioned by another member who have not posted since.
    /// </summary>
    public static List<string> Unaddressed(IReadOnlyList<GroupMessage> log, IReadOnlyList<GroupSeat> seats)
    {
        // Only member entries count, and self-mentions are skipped. For example, given A "@B",
        // then B posting, then A "@C", B has posted after its last mention, so the result is [C].
        // Keys come back in order of first mention.
        var citedAt = new Dictionary<string, int>();
        var order = new List<string>();
        var lastPost = new Dictionary<string, int>();
        for (var i = 0; i < log.Count; i++)
        {
            var entry = log[i];
            if (entry.From.Kind != GroupAuthorKind.Member) continue;
            var author = seats.FirstOrDefault(s => s.Name == entry.From.Name)?.Key;
            foreach (var key in GroupMentions.Parse(entry.Text, seats).Mentioned)
            {
                if (author == null || author == key) continue;
                if (!citedAt.ContainsKey(key)) order.Add(key);
                citedAt[key] = i;
            }
            if (author != null) lastPost[author] = i;
        }
        return order.Where(key => citedAt.TryGetValue(key, out var cited)
            && (!lastPost.TryGetValue(key, out var spoke) || spoke <= cited)).ToList();
    }
}

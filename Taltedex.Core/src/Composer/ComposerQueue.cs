using Taltedex.Core.Chat;

namespace Taltedex.Core.Composer;

/// <summary>One message waiting for its turn. Pure data, like the queue it sits in.</summary>
/// <remarks>
/// A second send while a turn runs is held here. The host owns the actual Steer/Send/Stop calls and
/// feeds back what happened, the same split the completion gate uses, so the rules (FIFO, park on
/// failure, steer on success, nothing lost) are decided in one place and tested without a window or a bridge.
///
/// What it deliberately does NOT model:
/// * waiting for the Stopped echo. The next message goes on turn-end and the echo becomes a rule, not a trigger.
/// * undo. Remove returns the text so the composer can restore it into the editor.
/// </remarks>
public sealed record QueuedMessage(
    string Id,
    string Text,
    string Display = null,
    bool Hidden = false,
    int AttachmentCount = 0,
    string AttachedLabel = null,
    // What SendAsync gets instead of a rebuild: a parked image must still be the image when it is finally sent.
    object Payload = null);

/// <summary>The composer's send queue: FIFO, parking, steering, and the clear/send race.</summary>
public sealed class ComposerQueue
{
    /// <summary>
    /// Send order: index 0 is the head. Guarded by _lock, and every event is raised after the lock
    /// is released.
    /// </summary>
    private readonly List<QueuedMessage> _items = new();
    /// <summary>Ids of queued messages being steered into the running reply right now.</summary>
    private readonly HashSet<string> _steering = new();

    private readonly IQueueHost _host;
    private readonly object _lock = new();
    private CancellationTokenSource _drain;
    private int _counter;
    /// <summary>Bumped the instant Stopped is observed. A typed steer's outcome arrives asynchronously and
    /// <see cref="Parked"/> means "send after this reply", a destination that no longer exists once the reply
    /// is dead, so the stale landing has to put its row back into the lane and park it.</summary>
    private int _stopEpoch;
    private Task _typedSteers = Task.CompletedTask;

    public ComposerQueue(IQueueHost host) => _host = host;

    public event Action Changed;
    /// <summary>One honest sentence when a steer fell back to the queue.</summary>
    public event Action<string> Notice;
    /// <summary>A message left the lane without sending: <c>discarded</c> is true for Discard (it is gone,
    /// so its parked image payload must be freed), false for the Remove that hands it back to an editor.</summary>
    public event Action<QueuedMessage, bool> Taken;

    public IReadOnlyList<QueuedMessage> Items { get { lock (_lock) return _items.ToArray(); } }

    /// <summary>Stopped, or a delivery fell back. True means turn-ends are ignored and nothing sends.</summary>
    public bool Parked { get; private set; }

    /// <summary>
    /// Every rule matches rows by this id, never by text, so two rows with identical text stay
    /// distinct.
    /// </summary>
    private string NextId() => $"queued-{Interlocked.Increment(ref _counter)}-{Random.Shared.Next():x}";

    /// <summary>The queued message currently held in the composer for editing, or null.</summary>
    public string EditingId { get; private set; }

    /// <summary>Once a redirect has been reported unsupported, stop offering it.</summary>
    public bool RedirectUnsupported { get; private set; }

    /// <summary>When set, the next send goes into the lane instead of steering the running reply.</summary>
    public bool QueuesNextSend { get; set; }

    /// <summary>Whether this message is being steered into the running reply right now.</summary>
    public bool IsSending(string id)
    {
        lock (_lock) return _steering.Contains(id);
    }

    /// <summary>Whether a typed send should steer the running reply instead of joining the lane: plain text
    /// only, never a command, and only while the reply can take it.</summary>
    public bool SteersTyped(string text, string display, int attachments)
    {
        var trimmed = text.Trim();
        return _host.Busy && _host.CanSteerNow && !RedirectUnsupported && display == null && attachments == 0 &&
               trimmed.Length > 0 && !SteerRule.IsSlashCommand(trimmed);
    }

    public void Send(string text, string display = null, int attachments = 0, string attachedLabel = null, object payload = null, bool steer = true)
    {
        // The flag is used up by every call, even an empty send that returns below.
        bool lane = QueuesNextSend;
        QueuesNextSend = false;
        // Whitespace-only text still goes when it carries an attachment or a payload.
        if (text.Trim().Length == 0 && attachments == 0 && payload == null)
            return;

        if (!lane && steer && SteersTyped(text, display, attachments))
        {
            SteerTyped(text);
            return;
        }

        bool deferred;
        QueuedMessage row;
        lock (_lock)
        {
            // A send joins the lane while a reply runs, or when unparked rows are already waiting,
            // so it cannot overtake them. In a parked, idle lane it goes straight out ahead of the
            // parked rows and unparks them.
            deferred = _host.Busy || (_items.Count > 0 && !Parked);
            Parked = false;
            row = new QueuedMessage(NextId(), text, display, false, attachments, attachedLabel, payload);
            if (deferred) _items.Add(row);
        }
        if (deferred)
        {
            Changed?.Invoke();
            // Idle but deferred means older rows were waiting, so the head drains now and the new
            // row waits at the tail.
            if (!_host.Busy) DrainHead();
            return;
        }
        Changed?.Invoke();
        // A direct send was never in the lane. NotSent does not add it there, and any outcome
        // other than Sent parks the lane.
        _ = Deliver(row, queued: false);
    }

    /// <summary>
    /// Queue a message the model receives but nothing draws as a user prompt (Goals.ContinuationPrompt).
    /// Normal FIFO rules: it drains after whatever is already ahead of it, and never while a turn runs.
    /// </summary>
    public void EnqueueHidden(string text, string display)
    {
        lock (_lock) _items.Add(new QueuedMessage(NextId(), text, display, Hidden: true));
        Changed?.Invoke();
        if (!_host.Busy) DrainHead();
    }

    private async Task Deliver(QueuedMessage message, bool queued)
    {
        SendOutcome outcome;
        // A host that throws counts as Refused, which parks the lane.
        try { outcome = await _host.SendAsync(message, queued); }
        catch (Exception) { outcome = SendOutcome.Refused; }

        if (queued && outcome is not (SendOutcome.Sent or SendOutcome.Unconfirmed))
        {
            // A drained row that was not sent goes back to the head, not the tail, so order holds.
            // An unconfirmed one may have gone out, so it is not sent again.
            // The id check stops it being added twice.
            lock (_lock) if (_items.All(m => m.Id != message.Id)) _items.Insert(0, message);
            Park();
            Changed?.Invoke();
            return;
        }
        // Park does nothing on an empty lane, so a failed direct send with nothing waiting leaves
        // the lane unparked.
        if (outcome != SendOutcome.Sent)
            Park();
    }

    /// <summary>
    /// The turn ended. A confirmed end drains the head at once; an unconfirmed one waits
    /// <see cref="DrainFallback"/> first.
    /// </summary>
    public void TurnEnded(bool confirmed)
        => ScheduleDrain(confirmed ? TimeSpan.Zero : DrainFallback);

    /// <summary>How long a turn-end waits before the next message goes: enough for the reply itself to land,
    /// so the transcript reads in order instead of the next user row arriving mid-stream.</summary>
    public TimeSpan DrainFallback { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// A turn was stopped. Everything stops going, so what is still in flight cannot pull the queue forward.
    /// </summary>
    public void Stopped()
    {
        // Before anything else: a typed steer still in flight has to recognise its outcome as predating this stop.
        Interlocked.Increment(ref _stopEpoch);
        Park();
    }

    public void Park()
    {
        lock (_lock)
        {
            // This is the only place Parked becomes true, and only with rows waiting. Removals
            // clear it once the lane empties.
            if (_items.Count == 0 || Parked) return;
            Parked = true;
            // Cancelling the pending drain keeps a delayed turn-end from sending after the park.
            _drain?.Cancel();
            _drain = null;
        }
        Changed?.Invoke();
    }

    /// <summary>Send the head after <paramref name="delay"/>. A later call cancels the pending one.</summary>
    public void ScheduleDrain(TimeSpan delay)
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            if (_items.Count == 0 || Parked) return;
            // Only the latest schedule survives. An unconfirmed end (1.5 s) followed by a
            // confirmed one drains at once, and the earlier timer is cancelled.
            _drain?.Cancel();
            _drain = cts = new CancellationTokenSource();
        }
        // Even a zero delay drains off the caller's thread.
        _ = Task.Run(async () =>
        {
            try
            {
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // A cancel can land after the delay completes but before the drain, so the token is
            // checked again.
            if (cts.IsCancellationRequested) return;
            DrainHead();
        });
    }

    /// <summary>Send the head if there is one, the lane is not parked and nothing is running.</summary>
    public void DrainHead()
    {
        QueuedMessage row;
        lock (_lock)
        {
            // Busy is checked again under the lock. A drain scheduled at turn-end does nothing if
            // a new turn has already started.
            if (_items.Count == 0 || Parked || _host.Busy) return;
            // A held head IS the message being edited: sending it would discard the edit.
            if (_items[0].Id == EditingId) return;
            _drain?.Cancel();
            _drain = null;
            row = _items[0];
            // The row leaves the lane before delivery. Deliver puts it back at the head when it
            // was not sent.
            _items.RemoveAt(0);
        }
        Changed?.Invoke();
        _ = Deliver(row, queued: true);
    }

    // -- the card button -------------------------------------------------------------------------

    /// <summary>Move a message to the head and send it next, stopping the running turn first if there is one.</summary>
    public void SendNow(string id)
    {
        bool running;
        lock (_lock)
        {
            // An unknown id, such as a row already drained or removed, does nothing.
            var i = _items.FindIndex(m => m.Id == id);
            if (i < 0) return;
            var row = _items[i];
            _items.RemoveAt(i);
            _items.Insert(0, row);
            running = _host.Busy;
        }
        if (running)
        {
            // The head is already the row being sent when the stop lands.
            _host.Stop();
            // Send-now is an explicit request, so it clears a park even when the lane had been
            // paused.
            lock (_lock) Parked = false;
            Changed?.Invoke();
            // Stop() is fire-and-forget, so the head drains now if the turn is already over and otherwise on its end.
            ScheduleDrain(TimeSpan.Zero);
            return;
        }
        lock (_lock) Parked = false;
        Changed?.Invoke();
        DrainHead();
    }

    /// <summary>Whether the card can be steered into the running reply now. Hidden automatic continuations
    /// are never steered; they sit in the lane and drain.</summary>
    public bool CanSteer(string id)
    {
        lock (_lock)
        {
            if (!_host.Busy || RedirectUnsupported || _steering.Contains(id) || id == EditingId) return false;
            var m = _items.Find(i => i.Id == id);
            return m != null && SteerRule.Steerable(m);
        }
    }

    /// <summary>Whether the clicked send button should deliver this lane message now: an idle lane drains
    /// next, an active lane only when the message can be steered.</summary>
    public bool CanSendNow(QueuedMessage item) => !_host.Busy || CanSteer(item.Id);

    public async Task SendNowFromCard(string id)
    {
        // While busy, a card that cannot be steered does nothing here. CanSendNow is the check the
        // caller makes first.
        if (_host.Busy) { if (CanSteer(id)) await SteerQueued(id); }
        else SendNow(id);
    }

    /// <summary>Redirect the running reply with this exact message, without waiting for the end. Returns true
    /// when the redirect reached the run. On false the row stays in the lane where it was.</summary>
    public async Task<bool> SteerQueued(string id)
    {
        QueuedMessage row;
        lock (_lock)
        {
            row = _items.Find(m => m.Id == id);
            // Only one queued steer runs at a time. Any steer in flight refuses another.
            if (!_host.Busy || _steering.Count > 0 || row == null || id == EditingId || !SteerRule.Steerable(row)) row = null;
            else _steering.Add(id);
        }
        // If the reply ended meanwhile, the card falls back to a normal send-now. A refusal while
        // busy leaves the row untouched.
        if (row == null) { if (!_host.Busy) SendNow(id); return false; }
        Changed?.Invoke();

        try
        {
            // The user sees Display, while the model receives the exact Text.
            var local = _host.BeginSteer(row.Display ?? row.Text);
            var (outcome, unsupported) = await _host.FinishSteerAsync(local, row.Text);
            if (unsupported) RedirectUnsupported = true;
            // On failure the row was never removed, so it keeps its place. The finally block still
            // clears the sending mark.
            if (outcome == SteerOutcome.Failed)
            {
                Notice?.Invoke("Couldn’t add this to the running reply. It’ll send after this reply.");
                return false;
            }
            // Only this row leaves the lane, by id, never another message that happens to use the same text.
            lock (_lock)
            {
                _items.RemoveAll(m => m.Id == id);
                // A successful steer leaves the lane parked only while rows remain.
                if (_items.Count == 0) Parked = false;
            }
            return true;
        }
        finally
        {
            lock (_lock) _steering.Remove(id);
            Changed?.Invoke();
        }
    }

    /// <summary>Steer the running reply with typed text. Outcomes are chained so they land in order; a failed
    /// one puts the text back in the lane.</summary>
    public void SteerTyped(string text)
    {
        // BeginSteer runs at once on the caller's thread, so local echoes appear in typing order
        // even while earlier outcomes are pending.
        var local = _host.BeginSteer(text);
        // A typed steer's outcome can land after a Stop that already parked the lane, and at that moment
        // Parked means "send after this reply": which no longer exists, and the row is not in the lane at all.
        int epoch = Volatile.Read(ref _stopEpoch);
        lock (_lock)
        {
            var previous = _typedSteers;
            // Chaining on the previous task keeps the outcomes ordered without blocking the caller.
            _typedSteers = Task.Run(async () =>
            {
                try { await previous; } catch (Exception) { }
                var (outcome, unsupported) = await _host.FinishSteerAsync(local, text);
                if (unsupported) RedirectUnsupported = true;
                if (outcome != SteerOutcome.Failed) return;
                // The failed text comes back as a new row at the tail with a fresh id.
                NotTaken(new QueuedMessage(NextId(), text), epoch);
            });
        }
    }

    /// <summary>A steer failed and its message goes back into the lane. When a stop happened meanwhile the lane
    /// is parked; otherwise it drains if the turn already ended, or says it will send after this reply.</summary>
    private void NotTaken(QueuedMessage row, int epoch)
    {
        if (Volatile.Read(ref _stopEpoch) != epoch)
        {
            // The reply is dead: there is no reply to send after.
            lock (_lock) _items.Add(row);
            Park();
            Changed?.Invoke();
            return;
        }
        // A failed steer means "send after this reply", so the lane is unparked for the row to
        // drain at turn-end.
        lock (_lock) { _items.Add(row); Parked = false; }
        Changed?.Invoke();
        if (_host.Busy) Notice?.Invoke("Couldn’t add this to the running reply. It’ll send after this reply.");
        else DrainHead();
    }

    /// <summary>Steer with a message whose prompt is still being prepared (an upload). Chained behind earlier
    /// typed steers; a withdrawn one does nothing, and a failed or empty one goes back into the lane
    /// with its payload.</summary>
    public Task SteerStaged(string local, Task<(string Prompt, bool Withdrawn)> staged, string typed, object payload, Action<bool> taken)
    {
        int epoch = Volatile.Read(ref _stopEpoch);
        lock (_lock)
        {
            var previous = _typedSteers;
            _typedSteers = Task.Run(async () =>
            {
                // The staged prompt is awaited before the previous steer, so an upload prepares
                // alongside earlier steers while outcomes still land in order.
                string prompt;
                bool withdrawn;
                try { (prompt, withdrawn) = await staged; }
                catch (Exception) { (prompt, withdrawn) = (null, false); }
                try { await previous; } catch (Exception) { }
                if (withdrawn) return;
                // A null prompt counts as a failure: the typed text and its payload return to the
                // lane.
                if (prompt != null)
                {
                    var (outcome, unsupported) = await _host.FinishSteerAsync(local, prompt);
                    if (unsupported) RedirectUnsupported = true;
                    if (outcome != SteerOutcome.Failed) { taken(true); return; }
                }
                // The caller hears false before the row re-enters the lane.
                taken(false);
                NotTaken(new QueuedMessage(NextId(), typed, Payload: payload), epoch);
            });
            return _typedSteers;
        }
    }

    // -- the card buttons ------------------------------------------------------------------------

    /// <summary>Pull a message out for editing in the composer, returning its exact sendable text.</summary>
    public string Remove(string id)
    {
        QueuedMessage item;
        lock (_lock)
        {
            item = _items.Find(m => m.Id == id);
            if (item == null) return null;
            _items.Remove(item);
            if (_items.Count == 0) Parked = false;
        }
        Changed?.Invoke();
        Taken?.Invoke(item, false);
        // A hidden row still leaves the lane and raises Taken, but hands nothing back to the
        // editor.
        return item.Hidden ? null : (item.Display ?? item.Text);
    }

    /// <summary>The delete button, and the composer's empty-discard confirmation.</summary>
    public void Discard(string id)
    {
        bool wasEditing;
        QueuedMessage item;
        lock (_lock)
        {
            item = _items.Find(m => m.Id == id);
            if (item == null)
                return;
            _items.Remove(item);
            wasEditing = EditingId == id;
            // Discarding the held row ends its edit.
            if (wasEditing) EditingId = null;
            if (_items.Count == 0) Parked = false;
        }
        Changed?.Invoke();
        Taken?.Invoke(item, true);
        // The held editing head was the only thing stopping the drain.
        if (wasEditing && !_host.Busy) DrainHead();
    }

    /// <summary>Remove a message from the lane without handing it back or reporting it taken.</summary>
    public void Drop(string id)
    {
        lock (_lock)
        {
            // Raises no Taken, so listeners that free payloads are not told.
            if (_items.RemoveAll(m => m.Id == id) == 0) return;
            if (_items.Count == 0) Parked = false;
        }
        Changed?.Invoke();
    }

    /// <summary>Whether the row's edit control should be offered at all. Tagged rows (<c>Display</c>) are
    /// never editable: their queued <c>Text</c> is the expansion, which would be replayed to the model
    /// as the user's raw words.</summary>
    public bool CanEdit(string id)
    {
        lock (_lock)
        {
            var item = _items.Find(m => m.Id == id);
            return item != null && !item.Hidden && item.Display == null
                && !_steering.Contains(id);
        }
    }

    /// <summary>Take one message back for editing in place: the card keeps its position and becomes the
    /// composer. Only one message can be edited at a time; while held it can neither drain nor
    /// steer. Returns the text to load, or null when there is nothing editable.</summary>
    public string BeginEdit(string id)
    {
        string text;
        lock (_lock)
        {
            // Only one edit at a time. Beginning the same id again returns its text again.
            if (EditingId != null && EditingId != id)
                return null;
            var item = _items.Find(m => m.Id == id);
            if (item == null || item.Hidden || item.Display != null || _steering.Contains(id))
                return null;
            EditingId = id;
            text = item.Text;
        }
        Changed?.Invoke();
        return text;
    }

    /// <summary>Commit an edited row before it is sent.</summary>
    public bool SaveEdit(string id, string text)
    {
        bool changed;
        lock (_lock)
        {
            var index = _items.FindIndex(m => m.Id == id);
            changed = index >= 0;
            // The row keeps its id, position and payload. When it is already gone, the edit still
            // ends and false is returned.
            if (changed) _items[index] = _items[index] with { Text = text };
        }
        EndEdit();
        return changed;
    }

    /// <summary>Abandon the current edit without changing the queued message. Must run before the restored
    /// draft is sent, otherwise it would be deferred behind the held head.</summary>
    public void EndEdit()
    {
        lock (_lock)
        {
            if (EditingId == null)
                return;
            EditingId = null;
        }
        Changed?.Invoke();
        // Ending the edit releases the held head, so it drains when idle.
        if (!_host.Busy) DrainHead();
    }

    /// <summary>Let a parked queue with messages in it drain again.</summary>
    public void Resume()
    {
        lock (_lock)
        {
            if (!Parked || _items.Count == 0) return;
            Parked = false;
        }
        Changed?.Invoke();
        if (!_host.Busy) DrainHead();
    }

    /// <summary>
    /// Send the head when the empty-return rule says the next queued message goes now (idle, not parked,
    /// something waiting). False when it does not.
    /// </summary>
    public bool SendNextQueued()
    {
        int count;
        lock (_lock) count = _items.Count;
        if (EmptyReturnRule.Decide(_host.Busy, count, Parked, true) != EmptyReturn.SendNext) return false;
        DrainHead();
        return true;
    }

    /// <summary>
    /// The same verdict, acted on. Every Enter site calls this, so they agree on what an empty composer
    /// with a queue means, and a queue emptied between key and action falls through cleanly instead of
    /// acting on nothing. Nothing happens while a message is held for editing.
    /// </summary>
    public EmptyReturn EmptyReturnNow(bool canAct = true)
    {
        QueuedMessage head;
        int count;
        lock (_lock)
        {
            // A held edit blocks every verdict, including sending the head now.
            if (EditingId != null) return EmptyReturn.Nothing;
            count = _items.Count;
            head = count > 0 ? _items[0] : null;
        }
        var decision = EmptyReturnRule.Decide(_host.Busy, count, Parked, canAct);
        switch (decision)
        {
            // SendNextQueued reads the count again, so a lane emptied after the decision sends
            // nothing.
            case EmptyReturn.SendNext: SendNextQueued(); break;
            case EmptyReturn.SendNowHead:
                if (head != null) SendNow(head.Id);
                break;
        }
        return decision;
    }
}

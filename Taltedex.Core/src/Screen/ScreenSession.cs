/*
 * Runs one remote-screen panel for a single profile. It reads the screen's status over RPC and,
 * once that status says the screen is supported, installed and running, attaches a viewer stream
 * that reports frames and carries pointer and key input. It also takes, hands back or
 * force-releases the control lease. Status reads and attaches are posted to the captured
 * synchronization context through Spawn. Two generation counters make replies from a superseded
 * read or attach drop themselves. Each state change funnels through Changed, which records holds,
 * fires control notices and calls Report then OnChange. Leave or LeaveConfirming ends the session
 * once, after which most entry points return at once.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Screen;

public sealed class ScreenSession
{
    /// <summary>
    /// These titles are carried by Conn.Error. ReadHealth recognises the no-picture error by the
    /// exact NoPictureMac title, so it can rewrite that error's detail as the health report
    /// changes.
    /// </summary>
    public const string StreamEnded = "Screen Stopped";
    public const string ControlTakenText = "Another viewer took control. Watching only.";
    public const string NoPictureMac = "The Mac hasn’t sent a picture yet";
    public const string NoPicture = "The screen hasn’t sent a picture yet";

    /// <summary>
    /// This is a monotonic starting point for the default Now clock. Uptime gives seconds since
    /// type initialisation, so wall-clock changes do not shift the failure and eviction windows.
    /// </summary>
    private static readonly long Uptime0 = System.Diagnostics.Stopwatch.GetTimestamp();

    private static double Uptime() => System.Diagnostics.Stopwatch.GetElapsedTime(Uptime0).TotalSeconds;

    /// <summary>
    /// Profile names the screen in every RPC and is one of the keys Handle accepts pushed events
    /// on. Name only feeds Caption.
    /// </summary>
    public string Profile { get; }
    public string Name { get; }

    /// <summary>
    /// Status is the last parsed reading. Lease is tracked beside it so that an older lease inside
    /// a later status cannot overwrite a newer one (see Apply and ApplyLease).
    /// </summary>
    public ScreenStatus? Status { get; private set; }
    public ScreenLease? Lease { get; private set; }
    public ScreenViewer? Viewer { get; private set; }
    public bool Unavailable { get; private set; }
    /// <summary>
    /// A null StatusFailure means no failure. An empty string means the read timed out with nothing
    /// to say, which CurrentPhase shows as NoAnswer(null).
    /// </summary>
    public string? StatusFailure { get; private set; }
    /// <summary>The Mac's report, when it is the Mac speaking; <c>null</c> otherwise.</summary>
    public MacScreen? Mac { get; private set; }
    /// <summary>
    /// Health is the raw JSON from the health reader and Mac is its parsed form. They are read on a
    /// timer only while a Mac screen is on view.
    /// </summary>
    public JsonNode? Health { get; private set; }
    /// <summary>
    /// ErrorLine holds the message of a failed Start or lease call. A later success or DismissError
    /// clears it.
    /// </summary>
    public string? ErrorLine { get; private set; }
    /// <summary>
    /// BusyWith is non-null while a Start or lease call is in flight. It rejects a second call, and
    /// while it is Give it also stops pointer input.
    /// </summary>
    public Busy? BusyWith { get; private set; }
    /// <summary>
    /// Framebuffer comes from the status geometry only while unknown. After that, the size the
    /// stream reports replaces it.
    /// </summary>
    public (int Width, int Height)? Framebuffer { get; private set; }
    /// <summary>
    /// Left is one-way. Depart sets it, and every async continuation rechecks it after an await.
    /// </summary>
    public bool Left { get; private set; }

    /// <summary>
    /// Connection starts Idle and OnView starts true, so the first attachable status attaches
    /// straight away.
    /// </summary>
    public Conn Connection { get; private set; } = new Conn.Idle();
    public bool OnView { get; private set; } = true;

    /// <summary>
    /// These three callbacks are cleared by Depart. Report is kept and is invoked just before
    /// OnChange on each Changed.
    /// </summary>
    public Action? OnChange { get; set; }
    public Action<byte[], int, int>? OnFrame { get; set; }
    public Action<Notice>? OnNotice { get; set; }
    public Action<ScreenSession>? Report { get; set; }

    // Hand-backs are ordered against everything that follows the same stream: a fresh attach
    // would otherwise be rejected, and a later forced hand-back would arrive first and be erased.
    private Task _detachedWrites = Task.CompletedTask;
    /// <summary>
    /// This queue feeds Type, which drains it a batch at a time.
    /// </summary>
    private readonly ScreenTyper _typer = new();

    private readonly Environment _env;

    // Captured where the shell builds the panel (the main thread) so the work that follows always
    // runs there, whatever runs it.
    private readonly SynchronizationContext? _main = SynchronizationContext.Current;
    /// <summary>
    /// The stream calls this back to ask whether it is running on the thread that built the
    /// session.
    /// </summary>
    private readonly int _mainThread = System.Environment.CurrentManagedThreadId;

    private ScreenStream? _stream;
    /// <summary>
    /// Each status read captures the current value. A reply that finds a different value was
    /// superseded and is ignored.
    /// </summary>
    private int _statusGeneration;
    /// <summary>
    /// Detach and Depart bump this counter. RunAttach and every stream callback compare against the
    /// value captured at attach time, so a replaced stream's events do nothing.
    /// </summary>
    private int _attachGeneration;
    /// <summary>
    /// These sources hold the pending timer or loop of each kind. Null means none is pending, and
    /// Cancel returns null so `x = Cancel(x)` clears the handle.
    /// </summary>
    private CancellationTokenSource? _statusTimer;
    private CancellationTokenSource? _retryTask;
    private CancellationTokenSource? _pauseTask;
    private CancellationTokenSource? _healthTask;
    private CancellationTokenSource? _typeTask;
    /// <summary>
    /// This is the Now() reading when the current stream was dialled, in seconds. It measures how
    /// soon a control-taken close followed the dial.
    /// </summary>
    private double _dialedAt;
    /// <summary>
    /// This counts control-taken closes that each came within EvictionWindow of their dial. Once it
    /// exceeds MaxEvictions, the session stops reattaching.
    /// </summary>
    private int _rapidEvictions;
    /// <summary>
    /// This holds the time of the first quiet failure. A second failure inside FailureWindow turns
    /// into an error instead of another retry.
    /// </summary>
    private double? _lastFailureAt;
    /// <summary>
    /// This allows one fresh-ticket reattach per streak. StreamReady and a manual or signalled
    /// attach reset it.
    /// </summary>
    private bool _ticketRetried;
    /// <summary>
    /// This is true while a quiet retry after an unexpected end is pending or running. If that
    /// attach fails, its error carries no detail line.
    /// </summary>
    private bool _autoRetry;
    /// <summary>
    /// This is the Holding value Changed last saw, so control notices fire only on the edge.
    /// </summary>
    private bool _wasHolding;
    /// <summary>
    /// These are the button bits last sent while holding. Nonzero means a button may still be down,
    /// so ReleaseMessages adds an all-up pointer event.
    /// </summary>
    private byte _mask;
    /// <summary>
    /// This is the last pointer position. Release and clear messages reuse it, and it is clamped
    /// when the framebuffer shrinks.
    /// </summary>
    private (int X, int Y)? _pointer;
    /// <summary>
    /// Each typing run captures this token. StopTyping bumps it so the running loop exits without
    /// stopping a newer one.
    /// </summary>
    private int _typeToken;
    /// <summary>
    /// _seeded limits the cached-status shortcut to the first Open. _unverifiedSeed marks a status
    /// taken from that cache but not yet confirmed by the gateway.
    /// </summary>
    private bool _seeded;
    private bool _unverifiedSeed;

    public ScreenSession(string profile, string name, Environment environment)
    {
        Profile = profile;
        Name = name;
        _env = environment;
    }

    public bool Holding => ScreenWire.Holds(Lease, Viewer);

    /// <summary>
    /// Held is a saved hold from an earlier viewer that ScreenHolds still matches to the current
    /// lease. HandBack can release it by its stored id.
    /// </summary>
    public SavedHold? Held => ScreenHolds.HeldBefore(_env.Holds.Saved(_env.AccountId, Profile), Lease, Viewer);

    /// <summary>
    /// Another viewer holds control only when a human holds the lease and it is neither this
    /// viewer's hold nor a saved one.
    /// </summary>
    public bool OtherHolds => Lease?.Holder == ScreenHolder.Human && !Holding && Held is null;

    public bool IsMac => Status?.IsMac == true;

    /// <summary>
    /// A non-Mac screen can always be taken. A Mac can be taken only once its health report says
    /// input is ready.
    /// </summary>
    public bool CanTake => IsMac ? Mac?.InputReady == true : true;

    /// <summary>
    /// Input needs a live stream, the lease held by this viewer, and no hand-back in flight.
    /// </summary>
    public bool CanSendInput => Connection is Conn.Live && Holding && BusyWith != Busy.Give && _stream != null;

    public ScreenTone Tone => ScreenWire.Tone(Unavailable, StatusWithLease, Viewer);

    public string Label => ScreenWire.ScreenLabel(Status);

    /// <summary>
    /// Without a stream, a default pacing object is returned so callers never see null.
    /// </summary>
    public ScreenPacing Pacing => _stream?.Pacing ?? new ScreenPacing();

    /// <summary>
    /// Attaching needs a status that is supported, installed and running, and the feature must not
    /// be marked unavailable.
    /// </summary>
    private bool CanAttach => Status is { } s && !Unavailable && s.Supported && s.Installed && s.Running;

    private ScreenStatus? StatusWithLease
    {
        get
        {
            // This returns the status with the separately kept lease swapped in, so Tone judges
            // the freshest lease rather than the one the status arrived with.
            var s = Status;
            if (s == null) return null;
            var l = Lease;
            return l == null ? s : s with { Lease = l };
        }
    }

    // How it looks right now — the page asks this instead of sorting three signals itself.
    public Phase CurrentPhase
    {
        get
        {
            // The checks go in order: unavailability first, then no status, then the status flags.
            // Only a fully running screen consults Connection. For example, a running status with
            // Connection Idle reads as Attaching, and with Error it reads as Ended with that
            // error's title and detail.
            if (Unavailable) return new Phase.FallbackTo(Fallback.Unavailable);
            if (Status is not { } s)
            {
                // An empty failure string becomes NoAnswer with no message. With no failure at
                // all, the read is still pending, so the phase is Connecting.
                return StatusFailure is { } f ? new Phase.NoAnswer(f.Length == 0 ? null : f) : new Phase.Connecting();
            }
            if (!s.Supported) return new Phase.FallbackTo(Fallback.Unsupported);
            if (!s.Installed) return new Phase.Missing();
            if (!s.Running)
            {
                // A stopped screen with a blocker falls back; without one, it simply shows as Off.
                return s.Blocker != null ? new Phase.FallbackTo(Fallback.Blocked) : new Phase.Off();
            }
            return Connection switch
            {
                Conn.Live => new Phase.Live(),
                Conn.Error e => new Phase.Ended(e.Title, e.Detail),
                _ => new Phase.Attaching(),
            };
        }
    }

    // Who is in control, as the page words it.
    public string Caption
    {
        get
        {
            // The order matters: this viewer's hold, then a remembered earlier hold, then another
            // human, and otherwise the bot.
            if (Holding) return "You are in control";
            if (Held != null) return "You were in control";
            if (Lease?.Holder == ScreenHolder.Human) return "Another viewer is in control";
            // With an empty Name, "The bot" is used.
            return (Name.Length == 0 ? "The bot" : Name) + " is in control";
        }
    }

    private void Note(string line) => _env.Note?.Invoke(line);

    // Runs `work` where the panel's awaits resume (the main thread).
    private void Spawn(Func<Task> work)
    {
        // With a captured context, the work is posted to it. Without one, it runs on the thread
        // pool.
        if (_main != null)
        {
            _main.Post(_ => { _ = work(); }, null);
        }
        else
        {
            _ = Task.Run(work);
        }
    }

    private static CancellationTokenSource? Cancel(CancellationTokenSource? task)
    {
        // Cancelling a source that is already disposed is ignored. The return value lets the
        // caller clear its field in the same statement.
        try { task?.Cancel(); } catch (ObjectDisposedException) { }
        return null;
    }

    // True once the delay has lapsed; false the moment the wait is cancelled.
    private static async Task<bool> Sleep(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
            // Task.Delay can finish just as cancellation is requested, so the token is checked
            // again before reporting the delay as lapsed.
            return !ct.IsCancellationRequested;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public void Open()
    {
        // Open reads the status, arms the StatusWait timer and may seed from a cached status.
        // After Leave it does nothing.
        if (Left) return;
        // The shortcut applies only on the first open, with nothing read yet. A cached running
        // status is applied unverified and attached at once. RunAttach's observe reply then
        // confirms it, or its failure forces a real read.
        if (!_seeded && Status == null && StatusFailure == null && !Unavailable)
        {
            var cached = _env.CachedStatus(Profile);
            if (cached?.Supported == true && cached.Installed && cached.Running)
            {
                _seeded = true;
                // Bumping the generation drops any read already in flight, so it cannot overwrite
                // the seed.
                _statusGeneration++;
                _statusTimer = Cancel(_statusTimer);
                _unverifiedSeed = true;
                Note("open on the known status");
                Apply(cached);
                AfterStatus();
                return;
            }
        }
        _seeded = true;
        _statusGeneration++;
        var token = _statusGeneration;
        StatusFailure = null;
        Changed();
        // This cancel is not assigned because _statusTimer is replaced a few steps later.
        Cancel(_statusTimer);
        var wait = _env.Timing.StatusWait;
        var timer = new CancellationTokenSource();
        _statusTimer = timer;
        // After StatusWait, if this read is still the current one and nothing has arrived,
        // StatusFailure becomes empty. The phase then turns from Connecting to NoAnswer(null).
        Spawn(async () =>
        {
            if (!await Sleep(wait, timer.Token)) return;
            if (token != _statusGeneration || Status != null || Unavailable || StatusFailure != null) return;
            Note("status never arrived");
            StatusFailure = "";
            Changed();
        });
        Spawn(() => ReadStatus(token));
    }

    // An in-place recheck of the connection: nothing is cleared, so a status that already arrived
    // keeps its lines while this asks again.
    public void Refresh()
    {
        // Refresh bumps the generation and reads quietly. Unreadable replies and ordinary errors
        // then leave StatusFailure alone, but an unavailable error still applies.
        if (Left) return;
        _statusGeneration++;
        var token = _statusGeneration;
        Spawn(() => ReadStatus(token, true));
    }

    private async Task ReadStatus(int token, bool quiet = false)
    {
        try
        {
            var result = await _env.Client.CallAsync("display.status",
                ScreenWire.ProfileParams(Profile), ScreenWire.StatusTimeout);
            if (token != _statusGeneration || Left) return;  // that read is stale: let its reply pass.
            var status = ScreenStatus.Parse(result);
            if (status == null)
            {
                // Only a non-quiet read with no status yet shows the unreadable-answer line.
                // Otherwise the panel keeps what it has.
                if (!quiet && Status == null) StatusFailure = "The gateway’s answer could not be read";
                Changed();
                return;
            }
            // A good reading clears unavailability, failure, the wait timer and the seed mark
            // before it is applied. AfterStatus then attaches or detaches.
            Unavailable = false;
            StatusFailure = null;
            _statusTimer = Cancel(_statusTimer);
            _unverifiedSeed = false;
            Apply(status);
            AfterStatus();
        }
        catch (Exception e)
        {
            // A stale read, a read after Leave, and cancellation all end silently.
            if (token != _statusGeneration || Left || IsCancellation(e)) return;
            if (ScreenWire.IsUnavailable(e))
            {
                Note("unavailable");
                _statusTimer = Cancel(_statusTimer);
                Unavailable = true;
                Status = null;
                Lease = null;
                Viewer = null;
                StatusFailure = null;
                Detach();
                Connection = new Conn.Idle();
            }
            else if (!quiet && Status == null && !Unavailable)
            {
                // Only a first, non-quiet read surfaces an error. A gateway timeout maps to the
                // empty failure, which shows as NoAnswer with no message.
                _statusTimer = Cancel(_statusTimer);
                StatusFailure = e is Net.GatewayException { Code: "timeout" } ? "" : ScreenWire.Message(e);
            }
            Changed();
        }
    }

    private static bool IsCancellation(Exception error) => error is OperationCanceledException;

    private void ApplyAuthoritative(ScreenStatus next)
    {
        // A pushed, observed or started status is authoritative. Bumping the generation makes any
        // read started earlier arrive stale.
        _statusGeneration++;
        _unverifiedSeed = false;
        Unavailable = false;
        StatusFailure = null;
        _statusTimer = Cancel(_statusTimer);
        Apply(next);
    }

    private void Apply(ScreenStatus next)
    {
        Status = next;
        // The lease inside a status is taken only when it is not older than the one already held.
        if (next.Lease != null && !next.Lease.IsOlder(Lease)) Lease = next.Lease;
        // The status geometry fills Framebuffer only while it is unknown. The stream's own size
        // replaces it later.
        Framebuffer ??= ScreenWire.Size(next.Geometry);
    }

    private void ApplyLease(ScreenLease next)
    {
        if (next.IsOlder(Lease)) return;
        Lease = next;
    }

    private void AfterStatus()
    {
        if (CanAttach)
        {
            // An attach starts only from Idle, on view, with no quiet retry pending, because the
            // retry timer attaches by itself.
            if (Connection is Conn.Idle && OnView && _retryTask == null) Attach(true);
        }
        else
        {
            // A screen that can no longer be attached drops its stream and returns to Idle.
            Detach();
            Connection = new Conn.Idle();
        }
        SyncHealth();
        Changed();
    }

    // ---- pushed events -------------------------------------------------

    public void Handle(string type, JsonNode? payload, string? about = null)
    {
        // Events are filtered to this profile. The explicit `about`, or else the payload's profile
        // field, must equal Profile. Failing that, profile_key must match Status.ProfileKey or
        // Profile. For example, a payload for another profile whose profile_key equals this
        // Status.ProfileKey is still accepted.
        if (Left) return;
        var profile = ScreenJson.Str(payload, "profile_key");
        if ((about ?? ScreenJson.Str(payload, "profile")) != Profile
            && (profile == null || (profile != Status?.ProfileKey && profile != Profile)))
        {
            return;
        }
        switch (type)
        {
            case "display.status":
                if (ScreenStatus.Parse(payload) is not { } status) return;
                ApplyAuthoritative(status);
                AfterStatus();
                // A pushed status on a visible Mac also triggers one immediate health read rather
                // than waiting for the timer.
                if (IsMac && OnView) Spawn(ReadHealth);
                break;
            case "display.lease":
                if (ScreenLease.Parse(payload?["lease"]) is not { } lease) return;
                // A pushed lease goes through ApplyLease, so an older lease is ignored, but
                // Changed still runs.
                ApplyLease(lease);
                Changed();
                break;
        }
    }

    // ---- connection ----------------------------------------------------

    public void GatewayReconnected()
    {
        if (Left) return;
        Note("gateway back");
        // With no status yet, the status is read again from scratch, unless the feature is known
        // to be unavailable.
        if (Status == null)
        {
            if (!Unavailable) Open();
            return;
        }
        // The attach counts as a signal. Eviction and ticket counters reset, but the failure time
        // is kept so a prior failure still counts.
        if (OnView && CanAttach) Attach(true, true);
    }

    public void ResumeSignal()
    {
        // ResumeSignal refreshes health and reattaches when the screen is attachable and not
        // already live or attaching.
        if (Left || !OnView) return;
        if (Status == null && !Unavailable)
        {
            Open();
            return;
        }
        SyncHealth();
        if (!CanAttach || Connection is Conn.Live or Conn.Attaching) return;
        Attach(true, true);
    }

    // The button asks for a fresh attach and nothing else: what the stream was showing stays on
    // screen until a new picture arrives.
    public void Reconnect() => Attach(false);

    private void Attach(bool auto, bool signal = false)
    {
        if (Left || !OnView || !CanAttach) return;
        // A manual or signalled attach starts a fresh streak. Evictions and the ticket retry
        // reset, and a manual one also forgets the last failure time.
        if (!auto || signal)
        {
            _rapidEvictions = 0;
            _lastFailureAt = signal ? _lastFailureAt : null;
            _ticketRetried = false;
        }
        // A manual attach is never treated as a quiet retry, so a failure shows its reason.
        if (!auto) _autoRetry = false;
        _retryTask = Cancel(_retryTask);
        // The old viewer is kept because its id goes with the observe call and into the reclaim
        // decision below.
        var prior = Viewer;
        Detach();  // this stream (if any) dies without handing anything back: the hold is id-matched.
        // The generation is read after Detach has bumped it, so only this attach's callbacks
        // match.
        var generation = _attachGeneration;
        Connection = new Conn.Attaching();
        Note("attach");
        Changed();
        Spawn(() => RunAttach(generation, prior));
    }

    private async Task RunAttach(int generation, ScreenViewer? prior)
    {
        ScreenObserved observed;
        try
        {
            var result = await _env.Client.CallAsync("display.observe",
                ScreenWire.ObserveParams(Profile, prior?.Id), ScreenWire.ObserveTimeout);
            if (generation != _attachGeneration || Left) return;
            // An unreadable reply is raised as an rpc error, so it takes the same failure path as
            // a gateway error.
            observed = ScreenObserved.Parse(result)
                ?? throw new Net.GatewayException("rpc", "The gateway’s answer could not be read.");

            // The seed mark is captured first because ApplyAuthoritative clears it.
            var seeded = _unverifiedSeed;
            ApplyAuthoritative(observed.Status);
            // If the confirmed status says the seed was wrong, AfterStatus settles the state
            // instead of dialling.
            if (seeded && !CanAttach)
            {
                AfterStatus();
                return;
            }

            var minted = observed.Viewer;
            Viewer = minted;
            Changed();

            // A reclaim is decided twice. A positive first check is confirmed against a freshly
            // read status before the lease is acquired for the new viewer id.
            if (ScreenHolds.ShouldReclaim(prior, minted, Lease, _env.Holds.Own(_env.AccountId, Profile)))
            {
                // A failed status read returns null here, which skips the reclaim without failing
                // the attach.
                var statusResult = await Try(() => _env.Client.CallAsync(
                    "display.status", ScreenWire.ProfileParams(Profile), ScreenWire.StatusTimeout));
                if (generation != _attachGeneration || Left) return;
                if (statusResult != null && ScreenStatus.Parse(statusResult) is { } fresh)
                {
                    ApplyAuthoritative(fresh);
                    if (ScreenHolds.ShouldReclaim(prior, minted, Lease, _env.Holds.Own(_env.AccountId, Profile)))
                    {
                        var held = await Try(() => _env.Client.CallAsync("display.lease.acquire",
                            ScreenWire.AcquireParams(Profile, minted.Id), ScreenWire.LeaseTimeout));
                        // A hand-back confirmed while this round trip ran keeps its lease: calling
                        // back in here would reclaim the stream we just gave away.
                        if (Left)
                        {
                            // When Leave came in during the acquire, the just-acquired lease is
                            // released again and its saved hold forgotten.
                            if (held != null) Release(minted.Id, true);
                            return;
                        }
                        if (ScreenLease.Parse(held?["lease"]) is { } lease)
                        {
                            Note("lease reclaimed");
                            ApplyLease(lease);
                        }
                        Changed();
                        // If another attach replaced this one while the lease call ran, this
                        // attach stops here without dialling.
                        if (generation != _attachGeneration) return;
                    }
                }
            }

            // The dial itself cannot be cancelled. A stale or departed result is closed instead.
            var dialed = await _env.Dial(observed.Path, observed.Ticket, CancellationToken.None);
            if (generation != _attachGeneration || Left)
            {
                dialed.Close(false);
                return;
            }

            _dialedAt = _env.Now();
            var timing = _env.Timing;
            // Every callback captures this attach's generation. Frames, readiness and endings from
            // a replaced stream are therefore ignored.
            var stream = new ScreenStream(
                dialed,
                (width, height) => StreamReady(generation, width, height),
                (image, width, height, _) => StreamFrame(generation, image, width, height),
                end => StreamEndedWith(generation, end),
                timing.StuckAfter, timing.FirstPictureWait, timing.PingEvery, _env.Now,
                OnMain,  // task-creating hops (the flush and the take-over) belong on the main dispatcher.
                () => System.Environment.CurrentManagedThreadId == _mainThread, _env.Note)
            {
                FlushClock = timing.FlushClock,
            };
            _stream = stream;
            stream.Start();
        }
        catch (Exception e)
        {
            // A replaced attach, a departed session and cancellation end quietly.
            if (generation != _attachGeneration || Left || IsCancellation(e)) return;
            if (_unverifiedSeed)
            {
                // The seeded status was not a confirmed reading: one real read decides whether
                // the failure was the stream's (reason line, retry) or the status's (reason line).
                Note("known status was stale: reading it");
                _unverifiedSeed = false;
                Status = null;
                Framebuffer = null;
                Connection = new Conn.Idle();
                Open();
                return;
            }
            Note("attach failed");
            // A failed quiet retry shows only the title. A manual attach shows the gateway's
            // message as a sentence.
            var retryable = _autoRetry;
            _autoRetry = false;
            Connection = new Conn.Error(StreamEnded, retryable ? null : ScreenWire.Sentence(ScreenWire.Message(e)));
            Changed();
            // A quiet status re-read follows, so a screen that stopped is reflected in the phase.
            Refresh();
        }
    }

    private static async Task<JsonNode?> Try(Func<Task<JsonNode?>> call)
    {
        // Any failure becomes null. Callers treat null as "skip this step".
        try { return await call(); } catch (Exception) { return null; }
    }

    private Task OnMain(Action action)
    {
        // With no captured context, the action runs inline and the returned task is already
        // complete.
        if (_main == null)
        {
            action();
            return Task.CompletedTask;
        }
        // Continuations run asynchronously, so code awaiting this task does not resume inside the
        // posted callback.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _main.Post(_ =>
        {
            // The task completes even if the action throws. The exception itself surfaces on the
            // context.
            try { action(); } finally { done.TrySetResult(); }
        }, null);
        return done.Task;
    }

    private void StreamReady(int generation, int width, int height)
    {
        if (generation != _attachGeneration || Left) return;
        // A stream that came up resets the ticket retry, so a later expired ticket gets its own
        // fresh attempt.
        _ticketRetried = false;
        Framebuffer = (width, height);
        Changed();
    }

    private void StreamFrame(int generation, byte[] image, int width, int height)
    {
        if (generation != _attachGeneration || Left) return;
        if (Framebuffer is not { } f || f.Width != width || f.Height != height)
        {
            Framebuffer = (width, height);
            // The pointer is clamped into the new frame. For example, (1919, 1079) becomes (1279,
            // 719) when the size changes to 1280×720.
            _pointer = _pointer is { } p ? (Math.Min(p.X, width - 1), Math.Min(p.Y, height - 1)) : null;
            // Before the stream is live, the transition below calls Changed anyway, so the size
            // change is not announced twice.
            if (Connection is Conn.Live) Changed();
        }
        // The presenter decides whether this frame paints; the session only reports that one
        // arrived (the stream's pacing timer).
        OnFrame?.Invoke(image, width, height);
        // The first frame turns the connection Live. Later frames only pass through.
        if (Connection is Conn.Live) return;
        Connection = new Conn.Live();
        _autoRetry = false;
        Note("live");
        // When this viewer already holds control, an all-up pointer clears any buttons left down
        // on the remote side.
        if (Holding) ClearButtons();
        OnNotice?.Invoke(Notice.Live);
        Changed();
    }

    private void StreamEndedWith(int generation, ScreenStreamEnd end)
    {
        if (generation != _attachGeneration || Left) return;
        // The stream is gone, so the button mask and any pending typing are dropped before the
        // close is classified.
        _stream = null;
        _mask = 0;
        StopTyping();
        int? code = null;
        var reason = "";
        if (end is ScreenStreamEnd.Closed closed)
        {
            code = closed.Code;
            reason = closed.Reason ?? "";
        }
        Note("close " + (code?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"));
        if (end is ScreenStreamEnd.NoPicture)
        {
            _retryTask = Cancel(_retryTask);
            _lastFailureAt = null;
            _autoRetry = false;
            Connection = new Conn.Error(IsMac ? NoPictureMac : NoPicture,
                IsMac ? NoPictureReason(Health) : null);
            Changed();
            Refresh();
            if (IsMac) Spawn(ReadHealth);
            return;
        }
        // A close counts as control taken by its code or by the reason text. Each such close
        // within EvictionWindow of its own dial adds to the count. With the defaults (10 s, max
        // 3), the first three rapid evictions reattach and the fourth becomes an error.
        if (code == ScreenWire.Close.ControlTaken || reason.Contains("control-taken", StringComparison.Ordinal))
        {
            var now = _env.Now();
            _rapidEvictions = now - _dialedAt < _env.Timing.EvictionWindow ? _rapidEvictions + 1 : 1;
            OnNotice?.Invoke(Notice.ControlTaken);
            if (_rapidEvictions > _env.Timing.MaxEvictions)
            {
                Connection = new Conn.Error(ControlTakenText, null);
            }
            else
            {
                Connection = new Conn.Idle();
                Attach(true);
            }
        }
        else if (code == ScreenWire.Close.Ticket)
        {
            // The ticket is single-use and expires: one fresh ticket, attached at once, and then
            // the failure surfaces as it always did.
            if (!_ticketRetried)
            {
                // This stays set until StreamReady. A second ticket close before any stream comes
                // up therefore ends with an error.
                _ticketRetried = true;
                Connection = new Conn.Idle();
                Attach(true);
            }
            else
            {
                _retryTask = Cancel(_retryTask);
                _lastFailureAt = null;
                _autoRetry = false;
                Connection = new Conn.Error(StreamEnded, null);
            }
        }
        else if (code == ScreenWire.Close.NotRunning)
        {
            // The first not-running close only goes Idle, so the following status re-read can
            // reattach. A second one inside FailureWindow becomes an error.
            var now = _env.Now();
            _retryTask = Cancel(_retryTask);
            if (_lastFailureAt is { } last && now - last < _env.Timing.FailureWindow)
            {
                _lastFailureAt = null;
                Connection = new Conn.Error(StreamEnded, null);
            }
            else
            {
                _lastFailureAt = now;
                Connection = new Conn.Idle();
            }
        }
        else
        {
            UnexpectedEnd();
        }
        // Every ending except no-picture announces the change and re-reads the status quietly. An
        // Idle connection is reattached by AfterStatus if the screen is still attachable.
        Changed();
        Refresh();
    }

    // The Screen’s own reason under the no-picture line. Checks run only on a Mac; an absent
    // check says nothing rather than invent.
    public static string? NoPictureReason(JsonNode? health)
    {
        // The reasons are tried in a fixed order: paused, capture error, screen permission,
        // locked, then the generic asleep line.
        var helper = health?["helper"];
        // Paused is checked first, and in its own words because it is the user's doing, not
        // the OS's: the capture the user stopped is also reported as its capture_error.
        if (ScreenJson.Bool(helper, "paused") == true)
        {
            return "Resume sharing from Taltedex HQ Screen’s menu on the Mac.";
        }
        // The capture error is reduced to plain text first. If nothing is left, the next checks
        // run.
        if (ScreenJson.Str(helper, "capture_error") is { } failure
            && ScreenWire.Plain(failure) is { Length: > 0 } line)
        {
            return ScreenWire.Sentence(line);
        }
        // Only an explicit false on the permission flag counts. A missing value falls through.
        if (ScreenJson.Bool(helper?["tcc"], "screen") == false)
        {
            return "Allow Screen Recording for Taltedex HQ Screen on the Mac.";
        }
        if (ScreenJson.Bool(helper, "locked") == true)
        {
            return "The Mac is locked, and its display may be asleep. Wake it, then click Reconnect.";
        }
        return "Its display may be asleep. Wake the Mac, then click Reconnect.";
    }

    // A stream that never opened, kept retrying: the failure window makes two bad opens in a
    // row an error, with one quiet retry inside it first.
    private void UnexpectedEnd()
    {
        // For example, with a 10 s window: an end at t=100 schedules a retry one RetryDelay later.
        // If that stream ends at t=105 it becomes an error, but at t=115 it gets another quiet
        // retry.
        var now = _env.Now();
        if (_lastFailureAt is { } last && now - last < _env.Timing.FailureWindow)
        {
            _lastFailureAt = null;
            _autoRetry = false;
            Connection = new Conn.Error(StreamEnded, null);
            return;
        }
        _lastFailureAt = now;
        Connection = new Conn.Attaching();
        _autoRetry = true;
        var delay = _env.Timing.RetryDelay;
        // The previous retry is cancelled without assignment because _retryTask is replaced right
        // after.
        Cancel(_retryTask);
        var retry = new CancellationTokenSource();
        _retryTask = retry;
        Spawn(async () =>
        {
            if (!await Sleep(delay, retry.Token)) return;
            // The handle is cleared only if no newer retry has replaced it, so AfterStatus's
            // pending-retry check stays accurate.
            if (_retryTask == retry) _retryTask = null;
            // The retry gives up quietly to Idle when the panel is hidden or the screen is no
            // longer attachable.
            if (!OnView || !CanAttach)
            {
                Connection = new Conn.Idle();
                Changed();
                return;
            }
            Attach(true);
        });
    }

    // Stopping the stream hands the hold back when one is held: leaving must not strand it.
    private void Detach()
    {
        // Bumping the generation first turns any callback still coming from the old stream into a
        // no-op.
        _attachGeneration++;
        StopTyping();
        if (_stream is { } stream)
        {
            stream.Stop(false, ReleaseMessages());
            // The stream's write completion is chained onto earlier ones only while holding. Later
            // releases wait on the combined task, so they land after these writes.
            if (Holding) _detachedWrites = Task.WhenAll(_detachedWrites, stream.WritesEnded);
        }
        _stream = null;
        _mask = 0;
    }

    // A glance at another chat is not a reason to tear a stream down and rebuild it on return,
    // and a window resize arrives in bursts; misses wait, then pause.
    public void SetOnView(bool visible, bool immediately = false)
    {
        if (Left) return;
        // Any visibility change cancels a pending pause. Coming back within PauseDelay therefore
        // keeps the stream without reattaching.
        _pauseTask = Cancel(_pauseTask);
        if (visible)
        {
            if (OnView) return;
            OnView = true;
            Note("resume");
            ResumeSignal();
            return;
        }
        if (!OnView) return;
        if (immediately)
        {
            Pause();
            return;
        }
        // Hiding waits PauseDelay before pausing. Without waiting, a brief glance away or a burst
        // of resizes would each tear the stream down.
        var delay = _env.Timing.PauseDelay;
        var pause = new CancellationTokenSource();
        _pauseTask = pause;
        Spawn(async () =>
        {
            if (!await Sleep(delay, pause.Token)) return;
            if (_pauseTask == pause) _pauseTask = null;
            Pause();
        });
    }

    private void Pause()
    {
        // Pausing drops the stream and any quiet retry and stops health polling. An error stays on
        // screen, while other states go Idle so that resuming reattaches.
        if (!OnView || Left) return;
        OnView = false;
        Note("pause");
        _retryTask = Cancel(_retryTask);
        _autoRetry = false;
        Detach();
        if (Connection is not Conn.Idle && CanAttach && !IsError) Connection = new Conn.Idle();
        _healthTask = Cancel(_healthTask);
        Changed();
    }

    private bool IsError => Connection is Conn.Error;

    // ---- control -------------------------------------------------------

    public void Start()
    {
        // A status in the start reply is applied as authoritative, and Connection is reset to Idle
        // so AfterStatus attaches at once. Without one, a quiet re-read follows.
        if (Left || BusyWith != null) return;
        BusyWith = Busy.Start;
        Changed();
        Spawn(async () =>
        {
            try
            {
                var result = await _env.Client.CallAsync("display.start",
                    ScreenWire.ProfileParams(Profile), ScreenWire.StartTimeout);
                if (Left) return;
                BusyWith = null;
                ErrorLine = null;
                if (ScreenStatus.Parse(result) is { } status)
                {
                    ApplyAuthoritative(status);
                    Connection = new Conn.Idle();
                    AfterStatus();
                }
                else
                {
                    Changed();
                    Refresh();
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        });
    }

    public void TakeOver()
    {
        // Taking over needs a viewer and a screen ready for input. After the lease is acquired,
        // the stream is attached unless it is already live or attaching.
        if (Left || BusyWith != null || Viewer is not { } viewer || !CanTake) return;
        LeaseCall(Busy.Take, ScreenWire.AcquireParams(Profile, viewer.Id),
            "display.lease.acquire", session =>
            {
                if (session.Connection is not Conn.Live and not Conn.Attaching) session.Attach(false);
            });
    }

    public void HandBack()
    {
        if (Left || BusyWith != null) return;
        if (Holding && Viewer is { } viewer)
        {
            // While holding, the hand-back first sends button releases and waits for the stream to
            // drain. Queued input therefore cannot reach the screen after control is returned.
            var drain = ReleaseButtons();
            LeaseCall(Busy.Give, ScreenWire.ReleaseParams(Profile, viewer.Id, false),
                "display.lease.release", null, drain);
        }
        else if (Held is { } held)
        {
            // A remembered earlier hold is released by its saved id, after detached writes finish.
            // On success, the saved record is forgotten.
            LeaseCall(Busy.Give, ScreenWire.ReleaseParams(Profile, held.Id, true), "display.lease.release",
                session => session._env.Holds.Forget(session._env.AccountId, session.Profile),
                _detachedWrites);
        }
    }

    public void ForceHandBack()
    {
        if (Left || BusyWith != null) return;
        // The force release sends no viewer id, releasing whoever holds the lease.
        LeaseCall(Busy.Force, ScreenWire.ReleaseParams(Profile, null, true), "display.lease.release");
    }

    private void LeaseCall(Busy kind, JsonObject parameters, string method,
        Action<ScreenSession>? then = null, Task? drain = null)
    {
        // The viewer and the lease holder are snapshotted before any drain. After the drain, the
        // hand-back goes ahead only if both are unchanged.
        var viewer = Viewer;
        var holder = Lease?.ViewerHash;
        BusyWith = kind;
        Changed();
        Spawn(async () =>
        {
            try
            {
                if (drain != null)
                {
                    await drain;
                    if (Left) return;
                    if (Viewer != viewer || Lease is not { Holder: ScreenHolder.Human } l
                        || l.ViewerHash != holder)
                    {
                        // The world moved under the drain — a reclaim on the same viewer, or the
                        // human's hold ending: the snapshot only means something while the same
                        // human still holds it.
                        BusyWith = null;
                        Changed();
                        return;
                    }
                }
                var result = await _env.Client.CallAsync(method, parameters, ScreenWire.LeaseTimeout);
                if (Left) return;
                BusyWith = null;
                ErrorLine = null;
                // A lease in the reply goes through ApplyLease. The follow-up action runs before
                // Changed, so its effect is included in the same update.
                if (ScreenLease.Parse(result["lease"]) is { } lease) ApplyLease(lease);
                Note(Holding ? "lease mine" : "lease changed");
                then?.Invoke(this);
                Changed();
            }
            catch (Exception e)
            {
                Fail(e);
            }
        });
    }

    private void Fail(Exception error)
    {
        // Any failure clears BusyWith. Cancellation does so without setting an error line.
        if (Left) return;
        BusyWith = null;
        if (!IsCancellation(error)) ErrorLine = ScreenWire.Message(error);
        Changed();
    }

    public void DismissError()
    {
        if (ErrorLine == null) return;
        ErrorLine = null;
        Changed();
    }

    // ---- input ---------------------------------------------------------

    public void SendPointer(byte mask, int x, int y)
    {
        if (BusyWith == Busy.Give) return;  // a keystroke raced the confirmation: nothing is sent.
        // The position is recorded even when nothing is sent, so later release or clear messages
        // use the latest point.
        _pointer = (x, y);
        if (!CanSendInput || _stream is not { } stream) return;
        // Only the low three button bits are remembered. The message itself carries the mask as
        // given.
        _mask = (byte)(mask & 0x07);
        stream.Send(RfbMessage.Pointer(mask, x, y));
    }

    public void SendKeys(IEnumerable<byte[]> messages)
    {
        // Key messages are sent in order only when input is allowed. Otherwise they are silently
        // dropped.
        if (!CanSendInput || _stream is not { } stream) return;
        foreach (var message in messages) stream.Send(message);
    }

    // Queues the text and sends it a batch at a time; a new call while one is open extends the
    // same typing.
    public void Type(string text, IReadOnlyCollection<ScreenKeys.Modifier>? mods = null)
    {
        if (!CanSendInput || text.Length == 0) return;
        _typer.Add(text, mods ?? Array.Empty<ScreenKeys.Modifier>());
        // If a typing loop is already running, it picks up the added text.
        if (_typeTask != null) return;
        _typeToken++;
        var token = _typeToken;
        var task = new CancellationTokenSource();
        _typeTask = task;
        Spawn(async () =>
        {
            // Each pass sends one batch and then yields, so other posted work can run between
            // batches. The loop ends when input stops being possible or the queue empties.
            while (!task.IsCancellationRequested && token == _typeToken && CanSendInput && !_typer.IsEmpty)
            {
                SendKeys(_typer.Next());
                await Task.Yield();
            }
            // A changed token means another StopTyping or run took over, and stopping here would
            // cancel that run.
            if (token != _typeToken) return;
            StopTyping();
        });
    }

    private void StopTyping()
    {
        // Bumping the token ends the running loop at its next check. The queue is emptied as well.
        _typeToken++;
        _typeTask = Cancel(_typeTask);
        _typer.Cancel();
    }

    public int TypingBacklog => _typer.Count;

    public bool Paste(string text)
    {
        // Only an empty paste returns false. A clipboard paste sends its messages directly, and
        // typed text goes through the typing queue.
        switch (ScreenKeys.Paste(text, IsMac))
        {
            case ScreenPaste.Empty: return false;
            case ScreenPaste.Clipboard clipboard: SendKeys(clipboard.Messages); break;
            case ScreenPaste.Typed typed: Type(typed.Text); break;
            default: break;
        }
        return true;
    }

    // ---- buttons -------------------------------------------------------

    private List<byte[]> ReleaseMessages() =>
        _mask != 0 && Holding && (_pointer ?? Centre) is { } point
            ? [RfbMessage.Pointer(0, point.X, point.Y)]
            : new List<byte[]>();

    /// <summary>
    /// Release and clear messages fall back to the frame centre when no pointer position is known.
    /// For example, 1920×1080 gives (960, 540). With no framebuffer either, nothing is sent.
    /// </summary>
    private (int X, int Y)? Centre => Framebuffer is { } f ? (f.Width / 2, f.Height / 2) : null;

    private Task ReleaseButtons()
    {
        // Whatever the rest of the batch still holds must not land behind the hand-back's messages.
        StopTyping();
        foreach (var message in ReleaseMessages()) _stream?.Send(message);
        _mask = 0;
        // With no stream, only earlier detached writes are awaited. Otherwise the stream's drain
        // before the hand-back is awaited too.
        return _stream == null ? _detachedWrites : Task.WhenAll(_detachedWrites, _stream.DrainBeforeHandBack());
    }

    private void ClearButtons()
    {
        // The all-up pointer event is sent only when input is possible and a point is known.
        if (!CanSendInput || _stream is not { } stream || (_pointer ?? Centre) is not { } point) return;
        _mask = 0;
        stream.Send(RfbMessage.Pointer(0, point.X, point.Y));
    }

    // ---- the display's view of itself -----------------------------------

    // Only worth reading while the Mac is the one that is showing it, and only as long as somebody
    // is looking.
    private void SyncHealth()
    {
        // Polling runs only for a visible Mac before Leave. In any other case the loop is
        // cancelled.
        if (!IsMac || !OnView || Left)
        {
            _healthTask = Cancel(_healthTask);
            return;
        }
        // At most one polling loop runs at a time.
        if (_healthTask != null) return;
        var every = _env.Timing.HealthEvery;
        var task = new CancellationTokenSource();
        _healthTask = task;
        Spawn(async () =>
        {
            while (!task.IsCancellationRequested)
            {
                await ReadHealth();
                if (Left) return;
                // A slow environment doubles the interval, for example from 15 s to 30 s.
                if (!await Sleep(_env.Slow() ? every * 2 : every, task.Token)) return;
            }
        });
    }

    private async Task ReadHealth()
    {
        JsonNode? raw;
        // A failed health read is skipped silently, and the next poll tries again.
        try { raw = await _env.Health.ReadAsync(); }
        catch (Exception) { return; }
        if (Left) return;
        var mac = MacScreen.Parse(raw);
        // Several views sit on this same state: only a real difference goes out.
        var unchanged = mac == Mac && JsonNode.DeepEquals(raw, Health);
        Health = raw;
        Mac = mac;
        // A Mac no-picture error whose detail no longer matches the new health gets its reason
        // rewritten in place.
        if (Connection is Conn.Error error && error.Title == NoPictureMac && error.Detail != NoPictureReason(raw))
        {
            Connection = new Conn.Error(NoPictureMac, NoPictureReason(raw));
            Changed();
        }
        else if (!unchanged)
        {
            Changed();
        }
    }

    public void Leave()
    {
        // Depart returns null after the first Leave, so a second call does nothing.
        if (Depart() is not { } departure) return;
        var (leave, stream, buttons) = departure;
        switch (leave)
        {
            // Closing while holding stops the stream with its hand-back flag set and the button
            // releases, then clears the record of this viewer's own hold.
            case ScreenLeave.CloseHandsBack:
                stream?.Stop(true, buttons);
                _env.Holds.ClearOwn(_env.AccountId, Profile);
                break;
            case ScreenLeave.Release held:
                stream?.Stop(false, buttons);
                // A remembered hold is released by its id in the background and forgotten once
                // that succeeds.
                Release(held.Id, true);
                break;
            default:
                // With nothing to hand back, the stream is simply stopped without messages.
                stream?.Stop(false, null);
                break;
        }
    }

    // The same departure with evidence — what matters is what happened to the hold and to the
    // stream, not what it costs to wait for them.
    public async Task LeaveConfirming(TimeSpan? wait = null, CancellationToken ct = default)
    {
        // By default, the release confirmation is given 1.5 s.
        var limit = wait ?? TimeSpan.FromMilliseconds(1500);
        // The viewer id is read before Depart, because it is confirmed after the stream has
        // closed.
        var viewerId = Viewer?.Id;
        if (Depart() is not { } departure) return;
        var (leave, stream, buttons) = departure;
        switch (leave)
        {
            case ScreenLeave.CloseHandsBack:
                _env.Holds.ClearOwn(_env.AccountId, Profile);
                if (stream is not null) await stream.StopAndWait(true, buttons);
                // The confirmation release runs only after the stream has stopped and its messages
                // were written.
                if (viewerId is { } id) await ConfirmReleased(id, limit, ct);
                break;
            case ScreenLeave.Release held:
                stream?.Stop(false, buttons);
                await ConfirmReleased(held.Id, limit, ct);
                break;
            default:
                stream?.Stop(false, null);
                break;
        }
    }

    private (ScreenLeave leave, ScreenStream? stream, List<byte[]> buttons)? Depart()
    {
        if (Left) return null;
        // The departure kind is decided while the stream and hold are still in place. Button
        // releases are built only when there is something to hand back.
        var leave = ScreenHolds.Leave(Holding, _stream != null && Connection is Conn.Live, Viewer,
            _env.Holds.Saved(_env.AccountId, Profile));
        var buttons = leave is ScreenLeave.Nothing ? new List<byte[]>() : ReleaseMessages();
        Left = true;
        Note("leave");
        // Each pending timer and loop is cancelled. Left, set just before, stops any continuation
        // that still runs.
        foreach (var task in new[] { _statusTimer, _retryTask, _pauseTask, _healthTask })
        {
            Cancel(task);
        }
        _attachGeneration++;
        StopTyping();
        var stream = _stream;
        _stream = null;
        // The view callbacks are dropped so nothing reaches a closed panel. Report stays set, but
        // Changed returns early once Left.
        OnChange = null;
        OnFrame = null;
        OnNotice = null;
        return (leave, stream, buttons);
    }

    private async Task ConfirmReleased(string id, TimeSpan wait, CancellationToken ct)
    {
        // A release is confirmed only when the reply carries a lease that is no longer this
        // viewer's human hold. A missing reply, a failure or the same holder leaves the saved
        // records in place.
        var hash = ScreenWire.ViewerHash(id);
        JsonNode? result;
        try
        {
            // Detached writes are awaited first, so the release cannot overtake input still being
            // written.
            await _detachedWrites.WaitAsync(ct);
            result = await _env.Client.CallAsync("display.lease.release",
                ScreenWire.ReleaseParams(Profile, id, true), wait, ct);
        }
        catch (Exception) { result = null; }

        var lease = ScreenLease.Parse(result?["lease"]);
        if (lease == null || (lease.Holder == ScreenHolder.Human && lease.ViewerHash == hash))
        {
            Note("hand-back not confirmed");
            return;
        }
        var holds = _env.Holds;
        var account = _env.AccountId;
        var profile = Profile;
        // Only records whose id matches are removed, so a newer hold saved meanwhile survives.
        if (holds.Saved(account, profile)?.Id == id) holds.Forget(account, profile);
        if (holds.Own(account, profile)?.Id == id) holds.ClearOwn(account, profile);
    }

    // Sent off the caller: a blocking release from the panel's own thread would freeze it for
    // its whole wait.
    private void Release(string id, bool forget)
    {
        var client = _env.Client;
        var holds = _env.Holds;
        var account = _env.AccountId;
        var profile = Profile;
        // The pending writes are captured now. The release waits only for writes queued before it.
        var drained = _detachedWrites;
        Spawn(async () =>
        {
            await drained;
            try
            {
                await client.CallAsync("display.lease.release", ScreenWire.ReleaseParams(profile, id, true),
                    ScreenWire.LeaseTimeout);
            }
            catch (Exception) { return; }
            // On failure, or when forgetting was not asked for, the saved records are left as they
            // are.
            if (!forget) return;
            if (holds.Saved(account, profile)?.Id == id) holds.Forget(account, profile);
            if (holds.Own(account, profile)?.Id == id) holds.ClearOwn(account, profile);
        });
    }

    // ---- change bookkeeping --------------------------------------------

    private void Changed()
    {
        if (Left) return;
        // Every change first records the current lease and viewer with the hold store, so a later
        // session can find the hold.
        _env.Holds.Note(Lease, Viewer, _env.AccountId, Profile);
        var holding = Holding;
        // Notices fire only when Holding flips. Gaining control clears buttons on a live stream,
        // and losing it drops the mask and pending typing.
        if (holding != _wasHolding)
        {
            _wasHolding = holding;
            if (holding)
            {
                if (Connection is Conn.Live) ClearButtons();
                OnNotice?.Invoke(Notice.ControlStarted);
            }
            else
            {
                _mask = 0;
                StopTyping();
                OnNotice?.Invoke(Notice.ControlEnded);
            }
        }
        // Report runs before OnChange on each change.
        Report?.Invoke(this);
        OnChange?.Invoke();
    }

    /// <summary>
    /// Busy names the call in flight. Give also blocks pointer input.
    /// </summary>
    public enum Busy { Take, Give, Force, Start }

    /// <summary>
    /// Conn is the stream state. Error carries a title and an optional detail line.
    /// </summary>
    public abstract record Conn
    {
        public sealed record Idle : Conn;
        public sealed record Attaching : Conn;
        public sealed record Live : Conn;
        public sealed record Error(string Title, string? Detail) : Conn;
    }

    /// <summary>
    /// The view receives these notices through OnNotice, each on its own transition.
    /// </summary>
    public enum Notice { ControlStarted, ControlEnded, ControlTaken, Live }

    public enum Fallback { Unsupported, Unavailable, Blocked }

    /// <summary>
    /// Phase is what CurrentPhase yields, one case per panel state.
    /// </summary>
    public abstract record Phase
    {
        public sealed record Connecting : Phase;
        public sealed record NoAnswer(string? Message) : Phase;
        public sealed record FallbackTo(Fallback Kind) : Phase;
        public sealed record Missing : Phase;
        public sealed record Off : Phase;
        public sealed record Attaching : Phase;
        public sealed record Live : Phase;
        public sealed record Ended(string Title, string? Detail) : Phase;
    }

    /// <summary>
    /// The TimeSpan values are waits. The double values are seconds compared against Now() or
    /// passed to the stream.
    /// </summary>
    public sealed record Timing
    {
        public TimeSpan StatusWait { get; init; } = TimeSpan.FromSeconds(20);
        public TimeSpan PauseDelay { get; init; } = TimeSpan.FromSeconds(1);
        public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// FailureWindow bounds two quiet failures in a row. EvictionWindow measures a
        /// control-taken close from its dial.
        /// </summary>
        public double FailureWindow { get; init; } = 10;
        public double EvictionWindow { get; init; } = 10;
        public int MaxEvictions { get; init; } = 3;
        public TimeSpan HealthEvery { get; init; } = TimeSpan.FromSeconds(15);
        /// <summary>
        /// These two are seconds the stream uses to decide it is stuck or that no first picture
        /// came.
        /// </summary>
        public double StuckAfter { get; init; } = 8;
        public double FirstPictureWait { get; init; } = 20;
        public TimeSpan PingEvery { get; init; } = TimeSpan.FromSeconds(20);
        /// <summary>
        /// This clock is handed to the stream as its flush timer.
        /// </summary>
        internal TimeProvider FlushClock { get; init; } = TimeProvider.System;
    }

    public sealed record Environment
    {
        public required IScreenRpc Client { get; init; }
        /// <summary>
        /// Dial takes the observed path and ticket and returns the socket the stream runs on.
        /// </summary>
        public required Func<string, string, CancellationToken, Task<IScreenSocket>> Dial { get; init; }
        public required ScreenHolds Holds { get; init; }
        public required IScreenHealthReader Health { get; init; }
        public required string AccountId { get; init; }
        public Timing Timing { get; init; } = new();
        /// <summary>
        /// Now gives seconds on a monotonic clock by default, and the failure and eviction windows
        /// rely on it.
        /// </summary>
        public Func<double> Now { get; init; } = Uptime;
        /// <summary>
        /// Slow doubles the health polling interval when it returns true.
        /// </summary>
        public Func<bool> Slow { get; init; } = () => false;
        /// <summary>
        /// CachedStatus returns null by default, so Open always reads before attaching.
        /// </summary>
        public Func<string, ScreenStatus?> CachedStatus { get; init; } = _ => null;
        public Action<string>? Note { get; init; }
    }
}

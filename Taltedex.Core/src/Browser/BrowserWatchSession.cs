/*
 * Keeps one view of a remote browser session open over a socket and redials after interruptions
 * until the session ends or the viewer stops. SetShown(true) calls Connect, which bumps _dials and
 * starts RunSocketAsync. That loop hands each server message to Service.Post and awaits its
 * handling before reading the next, so Handle and Show see messages in arrival order. Every
 * background task captures its dial number and checks IsDial before acting, so Disconnect, Stop or
 * a newer dial quietly retires older work. A close seen by the loop goes to Closed and a thrown
 * failure to ScheduleRetry; Stop and Finish set flags that are never cleared.
 */
using System.Diagnostics;

namespace Taltedex.Core.Browser;

public sealed class BrowserWatchSession
{
    private readonly string _viewer;

    private readonly object _gate = new();
    /// <summary>
    /// Input made while the link is down waits here, in order, until a State message says whether
    /// it may be sent.
    /// </summary>
    private readonly PendingTyping _pending = new(400);
    /// <summary>
    /// Seconds between frames actually shown, trimmed to the newest 240 entries in Show.
    /// </summary>
    private readonly List<double> _intervals = [];

    private BrowserWatchLink _link;
    private BrowserViewState? _view;
    private IBrowserSocket? _socket;
    private CancellationTokenSource? _workCts;
    private CancellationTokenSource? _retryCts;
    private CancellationTokenSource? _watchdogCts;
    private BrowserFrameDecoder? _decoder;
    /// <summary>
    /// Counter bumped by every Connect and Disconnect; async work compares its captured value
    /// against this to know it is still current.
    /// </summary>
    private int _dials;
    /// <summary>
    /// Failed tries since the last State message; it grows the retry delay and makes Connect report
    /// Reconnecting rather than Connecting.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// Set when the server ends the stream as unresponsive; the link then reads Stalled until the
    /// next State message clears it.
    /// </summary>
    private bool _stalled;
    private bool _shown;
    private bool _stopped;

    // When frames may next be acknowledged.
    private long _nextAckTicks = Stopwatch.GetTimestamp();
    // Last thing heard on the socket. Silence drops the link even without a close.
    private long _lastInbound = Stopwatch.GetTimestamp();
    private double? _lastShown;
    private int _shownFrames;

    /// <summary>
    /// Interval between watchdog checks; a socket is closed once nothing has arrived for longer
    /// than WatchdogSilence.
    /// </summary>
    public static TimeSpan WatchdogEvery { get; set; } = TimeSpan.FromSeconds(5);
    public static TimeSpan WatchdogSilence { get; set; } = TimeSpan.FromSeconds(25);

    // The most recent view size wanted. Resent once when a socket opens.
    private (int width, int height, double scale)? _wantedView;

    public BrowserService Service { get; }
    public string RowId { get; }
    public string Base { get; }
    public string Profile { get; }
    public string Name { get; }

    public BrowserWatchLink Link
    {
        get { lock (_gate) return _link; }
        private set
        {
            var changed = false;
            // The comparison and the write happen under _gate, but the note and OnChange run after
            // the lock is released.
            lock (_gate) { if (_link != value) { _link = value; changed = true; } }
            if (changed)
            {
                Service.Note?.Invoke($"watch link {value.ToString().ToLowerInvariant()}");
                OnChange?.Invoke();
            }
        }
    }

    public BrowserViewState? View
    {
        get { lock (_gate) return _view; }
        private set
        {
            var changed = false;
            lock (_gate) { if (_view != value) { _view = value; changed = true; } }
            if (changed) OnChange?.Invoke();
        }
    }

    public (BrowserSize Image, string Tab)? Page { get; private set; }
    public bool Ended { get; private set; }
    public BrowserPacing? Pacing { get; private set; }

    public BrowserControlState? Control => View?.Control;
    /// <summary>
    /// Derived from the latest view: Mine means this viewer holds control as a person, Waiting
    /// means it has asked and not yet got it, and SomeoneElse means a person other than this viewer
    /// holds or awaits it.
    /// </summary>
    public bool Mine => Control is { Mine: true, State: BrowserControl.Person };
    public bool Waiting => Control is { Mine: true, State: BrowserControl.Waiting };
    public bool SomeoneElse => Control is { Mine: false, State: not BrowserControl.Bot };

    public Action? OnChange { get; set; }
    public Action<BrowserDecodedImage, BrowserFrame>? OnFrame { get; set; }
    public Action<string, bool>? OnNotice { get; set; }
    public Action<string>? OnCopied { get; set; }
    public Action? OnShutDown { get; set; }

    public BrowserWatchSession(BrowserService service, string rowId, string @base, string profile, string name)
    {
        Service = service;
        RowId = rowId;
        Base = @base;
        Profile = profile;
        Name = name;
        // Read from, or first written to, the preferences store, so the same viewer identity is
        // sent in every Hello.
        _viewer = BrowserWire.ViewerId(service.Prefs);
        service.Register(this);
    }

    /// <summary>Viewer closed: stop, and tell whoever is showing this session not to.</summary>
    public void ShutDown()
    {
        Stop();
        OnShutDown?.Invoke();
    }

    public void SetShown(bool on)
    {
        lock (_gate)
        {
            // Repeating the current value does nothing, and nothing reconnects after Stop; turning
            // the view on resets the attempt count so the first dial is not delayed as a retry.
            if (on == _shown || _stopped) return;
            _shown = on;
            if (on) _attempt = 0;
        }
        if (on) Connect(); else Disconnect();
    }

    public void LinkRestored()
    {
        bool restart;
        lock (_gate)
        {
            // BrowserLinkRule decides from the shown, stopped, ended, socket and pending-retry
            // flags; when it says yes, the waiting retry is cancelled and the dial happens at
            // once.
            restart = BrowserLinkRule.WatchDialsNow(_shown, _stopped, Ended, _socket != null, _retryCts != null);
            if (restart) { CancelCts(ref _retryCts); _attempt = 0; }
        }
        if (!restart) return;
        Service.Note?.Invoke("watch link restored: dialing now");
        Connect();
    }

    public void Stop()
    {
        IBrowserSocket? socket = null;
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            // A viewer holding or waiting for control takes the socket away from Disconnect so it
            // can send Give before closing; otherwise Disconnect closes it with code 1000.
            if (Mine || Waiting)
            {
                socket = _socket;
                _socket = null;
            }
        }
        socket?.CloseAfter(BrowserClientMessage.Give.Instance.ToJson(), null);
        Disconnect();
        Service.Note?.Invoke("watch stopped");
    }

    private void Disconnect()
    {
        IBrowserSocket? socket;
        BrowserFrameDecoder? decoder;
        lock (_gate)
        {
            // Bumping the dial counter here retires the receive loop, decoder callbacks, watchdog
            // and any delayed acknowledgements of the current socket.
            _dials++;
            CancelCts(ref _retryCts);
            CancelCts(ref _watchdogCts);
            CancelCts(ref _workCts);
            decoder = _decoder;
            _decoder = null;
            socket = _socket;
            _socket = null;
        }
        decoder?.Close();
        socket?.Close(1000);
        if (Link != BrowserWatchLink.Idle) Link = BrowserWatchLink.Idle;
    }

    public bool Send(BrowserClientMessage message, int? epoch = null)
    {
        IBrowserSocket? socket;
        bool sendImmediately;
        lock (_gate)
        {
            socket = _socket;
            // Give and Take are held back until the link is Live; the false return tells the
            // caller nothing was sent.
            sendImmediately = socket != null && !(_link != BrowserWatchLink.Live && message is BrowserClientMessage.Give or BrowserClientMessage.Take);
        }
        if (!sendImmediately) return false;

        _ = socket!.SendTextAsync(message.ToJson(epoch));
        return true;
    }

    public void SetViewSize(double width, double height, double scale)
    {
        var wanted = BrowserWire.ViewSize(width, height, scale);
        lock (_gate)
        {
            // An unchanged size after clamping is not resent; a new size is kept even with no
            // socket, and RunSocketAsync sends it once the next socket opens.
            if (_wantedView is { } previous && previous.width == wanted.width && previous.height == wanted.height && previous.scale == wanted.scale) return;
            _wantedView = wanted;
        }
        SendView();
    }

    private void SendView()
    {
        IBrowserSocket? socket;
        (int width, int height, double scale)? wanted;
        lock (_gate)
        {
            socket = _socket;
            wanted = _wantedView;
        }
        if (socket == null || wanted is not { } size) return;
        _ = socket.SendTextAsync(new BrowserClientMessage.View(size.width, size.height, size.scale).ToJson());
    }

    public void Take()
    {
        OnNotice?.Invoke("", false); // clear a try-again notice
        Send(BrowserClientMessage.Take.Instance);
    }

    public void Give() => Send(BrowserClientMessage.Give.Instance);
    public void Follow() => Send(BrowserClientMessage.Follow.Instance);
    public void ShowTab(string id) => Send(new BrowserClientMessage.Tab(id));

    public void Input(BrowserInput input)
    {
        // Input is dropped unless this viewer holds control as a person and the control state
        // carries an epoch.
        if (!Mine || Control?.Epoch is not { } epoch) return;

        bool queue;
        // Once anything is queued, later input queues too, so a restored link cannot send new keys
        // ahead of older ones.
        lock (_gate) queue = !_pending.IsEmpty || _link != BrowserWatchLink.Live || _socket == null;
        if (queue)
        {
            PendingTypingOutcome outcome;
            lock (_gate) outcome = _pending.Add(input);
            switch (outcome)
            {
                case PendingTypingOutcome.First:
                    OnNotice?.Invoke("Reconnecting… What you type is sent when it’s back.", false);
                    break;
                case PendingTypingOutcome.Full:
                    OnNotice?.Invoke("That’s too much to keep while reconnecting. Type the rest once it’s back.", true);
                    break;
            }
            return;
        }
        Send(new BrowserClientMessage.Input(input), epoch);
    }

    private void SendTyped(BrowserViewState state)
    {
        // While still waiting for control the queue is kept for a later State message.
        if (state.Control is { Mine: true, State: BrowserControl.Waiting }) return;
        List<BrowserInput> inputs;
        lock (_gate) inputs = _pending.Take();
        if (inputs.Count == 0) return;

        // Queued input goes out with the epoch of the new state; if control is no longer held, it
        // is discarded and the person is told.
        if (state.Control is { Mine: true, State: BrowserControl.Person, Epoch: { } epoch })
            foreach (var input in inputs) Send(new BrowserClientMessage.Input(input), epoch);
        else
            OnNotice?.Invoke("What you typed while reconnecting wasn’t sent: " + Name + " has its browser back.", true);
    }

    private void Connect()
    {
        int dial;
        CancellationTokenSource cts;
        BrowserWatchLink link;
        var unreachable = false;
        lock (_gate)
        {
            // Nothing dials while hidden, after Stop, or once the session has ended.
            if (!_shown || _stopped || Ended) return;
            // A service that is already shut down ends the session instead of dialing.
            if (Service.IsShutDown)
            {
                unreachable = true;
                dial = 0; cts = null!; link = BrowserWatchLink.Idle;
            }
            else
            {
                _dials++;
                dial = _dials;
                // Stalled wins over Reconnecting; a first dial with no page seen yet reports
                // Connecting.
                link = _stalled ? BrowserWatchLink.Stalled
                    : _attempt > 0 || Page != null ? BrowserWatchLink.Reconnecting
                    : BrowserWatchLink.Connecting;
                CancelCts(ref _workCts);
                cts = _workCts = new CancellationTokenSource();
            }
        }
        if (unreachable)
        {
            Finish();
            return;
        }
        Link = link;
        // A row identifier that is not a valid browser identifier gives an empty path here.
        var path = BrowserWire.WatchPath(RowId, Base) ?? "";
        _ = RunSocketAsync(dial, path, cts);
    }

    private async Task RunSocketAsync(int dial, string path, CancellationTokenSource cts)
    {
        try
        {
            var ticket = new[] { new KeyValuePair<string, string?>("profile", Profile) };
            var socket = await Service.Gateway.PluginSocketAsync(path, ticket, BrowserWire.MaxMessage, cts.Token).ConfigureAwait(false);
            // The dial is checked again under _gate before the socket is installed, because
            // Disconnect may run between these two checks.
            if (!IsDial(dial)) { socket.Close(1000); return; }

            var decoder = MakeDecoder(dial);
            lock (_gate)
            {
                if (_dials != dial || _stopped) { socket.Close(1000); decoder.Close(); return; }
                _socket = socket;
                _decoder = decoder;
                // Both clocks restart so the watchdog and acknowledgement pacing do not carry over
                // from an earlier socket.
                _nextAckTicks = _lastInbound = Stopwatch.GetTimestamp();
            }

            _ = socket.SendTextAsync(new BrowserClientMessage.Hello(_viewer).ToJson());
            SendView();
            StartWatchdog(dial, socket);

            // Stays 1006, the abnormal-closure code, unless the receive returns null and the
            // socket reports its own close code.
            var closeCode = 1006;
            while (!cts.IsCancellationRequested)
            {
                var text = await socket.ReceiveTextAsync(cts.Token).ConfigureAwait(false);
                if (!IsDial(dial)) return;
                if (text == null) { closeCode = socket.CloseCode; break; }
                Volatile.Write(ref _lastInbound, Stopwatch.GetTimestamp());
                if (BrowserServerMessage.Parse(text) is not { } message) continue;

                var over = false;
                // Handling runs through Service.Post; awaiting this result keeps one message in
                // flight and lets a final Ended stop the loop.
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Service.Post(() =>
                {
                    try { over = IsDial(dial) && Handle(message, socket, decoder); }
                    finally { done.TrySetResult(over); }
                });
                if (await done.Task.ConfigureAwait(false)) return;
            }

            if (IsDial(dial)) Service.Post(() => { if (IsDial(dial)) Closed(closeCode); });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!IsDial(dial)) return;
            // A missing plugin ends the session for good rather than retrying.
            if (BrowserService.IsMissing(ex))
            {
                Service.Note?.Invoke("watch ended: plugin missing");
                Service.Post(() => { if (IsDial(dial)) Finish(); });
                return;
            }
            Service.Note?.Invoke($"watch socket failed ({ex.GetType().Name})");
            // A gateway error with a message shows that message; any other failure shows a generic
            // hint.
            var message = ex is Taltedex.Core.Net.GatewayException g && g.Message.Length > 0 ? g.Message
                : "Check your connection, then try again.";
            Service.Post(() =>
            {
                if (!IsDial(dial)) return;
                IBrowserSocket? s; BrowserFrameDecoder? d;
                // The socket and decoder are torn down inside the posted step so the dial check
                // and teardown happen together.
                lock (_gate) { s = _socket; _socket = null; d = _decoder; _decoder = null; CancelCts(ref _watchdogCts); }
                d?.Close();
                s?.Close(1000);
                OnNotice?.Invoke(message, false);
                ScheduleRetry();
            });
        }
    }

    private BrowserFrameDecoder MakeDecoder(int dial)
    {
        return new BrowserFrameDecoder(
            decoded: (frame, image) => Service.Post(() => Show(frame, image, dial)),
            skipped: seq => Service.Post(() =>
            {
                if (!IsDial(dial)) return;
                IBrowserSocket? s; lock (_gate) s = _socket;
                if (s != null) _ = s.SendTextAsync(new BrowserClientMessage.Ack(seq).ToJson());
            }),
            failed: () => Service.Post(() =>
            {
                if (!IsDial(dial)) return;
                IBrowserSocket? s; lock (_gate) s = _socket;
                // A decoding failure closes the socket with 4000, which Closed does not treat as
                // final, so it leads to a retry.
                s?.Close(4000);
            }),
            Service.ImageDecoder
        );
    }

    private bool Handle(BrowserServerMessage message, IBrowserSocket socket, BrowserFrameDecoder decoder)
    {
        if (message is BrowserServerMessage.State s)
        {
            // A State message proves the link works, so the retry count and stalled flag reset
            // before the link turns Live.
            lock (_gate) { _attempt = 0; _stalled = false; }
            View = s.View;
            Link = BrowserWatchLink.Live;
            SendTyped(s.View);
            return false;
        }
        if (message is BrowserServerMessage.Frame f) { decoder.Push(f.Data); return false; }
        if (message is BrowserServerMessage.Ping) { _ = socket.SendTextAsync(BrowserClientMessage.Pong.Instance.ToJson()); return false; }
        if (message is BrowserServerMessage.Error er) { OnNotice?.Invoke(er.Message, true); return false; }
        if (message is BrowserServerMessage.Copied c) { OnCopied?.Invoke(c.Text); return false; }
        if (message is BrowserServerMessage.Ended e)
        {
            // An unresponsive or errored stream only closes the socket, leaving reconnection to
            // the normal close path; unresponsive also marks the link Stalled.
            if (e.Reason == "unresponsive")
            {
                lock (_gate) _stalled = true;
                Service.Note?.Invoke("watch stalled: unresponsive");
                socket.Close(1000);
                return false;
            }
            if (e.Reason == "error")
            {
                Service.Note?.Invoke("watch reconnecting: gateway stream error");
                socket.Close(1000);
                return false;
            }
            // Any other end reason is final, and returning true stops the receive loop.
            Finish();
            return true;
        }
        return false;
    }

    private void Show(BrowserFrame frame, BrowserDecodedImage image, int dial)
    {
        IBrowserSocket? socket;
        BrowserFrameDecoder? decoder;
        // Frames decoded for an older dial or after the socket left are dropped without being
        // shown or acknowledged.
        lock (_gate) { if (_dials != dial || _socket == null) return; socket = _socket; decoder = _decoder; }
        OnFrame?.Invoke(image, frame);

        var size = new BrowserSize(frame.Width, frame.Height);
        // OnChange fires only when the image size or tab differs from the previous frame.
        var pageChanged = Page is not { } page || page.Image != size || page.Tab != frame.Tab;
        Page = (size, frame.Tab);

        // The screen's own pace, distinct from the server's arrival pace: what the person perceives.
        var now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        if (_lastShown is { } previous)
        {
            _intervals.Add(now - previous);
            if (_intervals.Count > 240) _intervals.RemoveRange(0, _intervals.Count - 240);
        }
        _lastShown = now;
        _shownFrames++;
        // Pacing is rebuilt every fifteenth shown frame from the kept intervals.
        if (_shownFrames % 15 == 0)
            Pacing = BrowserPacing.From(_intervals, _shownFrames, decoder?.Stats.MainThreadDecodes ?? 0);

        if (pageChanged) OnChange?.Invoke();

        // Acknowledgements leave no faster than one per frame interval; a burst of
        // frames has its acknowledgements spread out rather than sent all at once.
        long nowTicks = Stopwatch.GetTimestamp();
        var interval = (long)(BrowserWire.FrameInterval.TotalSeconds * Stopwatch.Frequency);
        // Example with 33 ms spacing: frames shown at 0, 1 and 2 ms release acknowledgements at 0,
        // 33 and 66 ms, and the next free slot becomes 99 ms.
        long release = Math.Max(nowTicks, _nextAckTicks);
        _nextAckTicks = release + interval;
        var ack = new BrowserClientMessage.Ack(frame.Seq).ToJson();
        if (release > nowTicks)
        {
            var delayMs = (release - nowTicks) * 1000.0 / Stopwatch.Frequency;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMilliseconds(delayMs)).ConfigureAwait(false);
                // A delayed acknowledgement is skipped if its dial was retired during the wait.
                if (IsDial(dial)) await socket.SendTextAsync(ack).ConfigureAwait(false);
            });
        }
        else _ = socket.SendTextAsync(ack);
    }

    private void StartWatchdog(int dial, IBrowserSocket socket)
    {
        CancellationTokenSource wd;
        lock (_gate) { CancelCts(ref _watchdogCts); wd = _watchdogCts = new CancellationTokenSource(); }
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (!wd.IsCancellationRequested)
            {
                try { await Task.Delay(WatchdogEvery, wd.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                if (!IsDial(dial)) return;
                // Nothing heard on the socket is a dead link, whatever the page still says:
                // dropping it names the interruption rather than freezing.
                if (Stopwatch.GetElapsedTime(Volatile.Read(ref _lastInbound)) > WatchdogSilence)
                {
                    Service.Note?.Invoke("watch socket silent; reconnecting");
                    socket.Close(1000);
                    return;
                }
            }
        });
    }

    private void Closed(int code)
    {
        // The socket is already closed; clearing it and the decoder stops Send and Show from using
        // them.
        BrowserFrameDecoder? d; lock (_gate) { _socket = null; d = _decoder; _decoder = null; CancelCts(ref _watchdogCts); } d?.Close();

        // Close code 4404 ends the session; every other code retries.
        if (code == 4404) { Finish(); return; }
        ScheduleRetry();
    }

    private void ScheduleRetry()
    {
        double wait;
        CancellationTokenSource retry;
        int dial;
        BrowserWatchLink link;
        lock (_gate)
        {
            if (_stopped || Ended) return;
            _attempt++;
            link = _stalled ? BrowserWatchLink.Stalled : BrowserWatchLink.Reconnecting;
            // The wait grows with the attempt count through BrowserReconnect.Delay, and the dial
            // number is captured so a later Connect or Disconnect voids this retry.
            wait = BrowserReconnect.Delay(_attempt);
            dial = _dials;
            CancelCts(ref _retryCts);
            retry = _retryCts = new CancellationTokenSource();
        }
        Link = link;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(wait), retry.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            var due = false;
            // The retry dials only if nothing newer has dialed, stopped or ended the session, and
            // it is still the retry on record.
            lock (_gate) { if (_dials == dial && !_stopped && !Ended && _retryCts == retry) { _retryCts = null; due = true; } }
            if (due) Service.Post(Connect);
        });
    }

    private void Finish()
    {
        // Ended is never cleared, so Connect and ScheduleRetry refuse to run afterwards; queued
        // input is dropped because it can never be sent.
        lock (_gate) { Ended = true; _pending.Clear(); }
        View = null; Page = null;
        Disconnect();
        Service.Note?.Invoke("watch ended");
        OnChange?.Invoke();
    }

    /// <summary>
    /// Work tied to a dial is current only while no later dial or disconnect has happened and Stop
    /// has not run.
    /// </summary>
    private bool IsDial(int dial) { lock (_gate) return _dials == dial && !_stopped; }

    private static void CancelCts(ref CancellationTokenSource? cts)
    {
        if (cts == null) return;
        // Cancel and Dispose each tolerate a source that is already disposed, and the field is
        // cleared so it is never cancelled twice.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        try { cts.Dispose(); } catch (ObjectDisposedException) { }
        cts = null;
    }

    // ── Headless driving (for verification) ──────────────────────────────────

    internal void DebugReceive(BrowserServerMessage message)
    {
        // Mirrors Handle without a socket: frames and pings are ignored, and unresponsive or error
        // endings change nothing.
        if (message is BrowserServerMessage.State s) { View = s.View; Link = BrowserWatchLink.Live; SendTyped(s.View); }
        else if (message is BrowserServerMessage.Copied c) OnCopied?.Invoke(c.Text);
        else if (message is BrowserServerMessage.Error er) OnNotice?.Invoke(er.Message, true);
        else if (message is BrowserServerMessage.Ended e && e.Reason is not ("unresponsive" or "error")) Finish();
    }

    internal IReadOnlyList<BrowserInput> DebugPending { get { lock (_gate) return [.. _pending.Items]; } }
    internal int DebugDials { get { lock (_gate) return _dials; } }
    internal int DebugAttempt { get { lock (_gate) return _attempt; } }
    internal bool DebugRetrying { get { lock (_gate) return _retryCts != null; } }
    internal bool IsStopped { get { lock (_gate) return _stopped; } }
}

using Taltedex.Core.Net;

namespace Taltedex.Core.Terminal;

/// A terminal session, whatever the computer around it is doing.
///
/// One connection, one computer, one shell. It keeps one from the moment it is told
/// to: it dials, reads what the shell has said since it last spoke, says it again if
/// the socket goes away, and reports where it has got to. The surface draws from two
/// streams and a phase, and has no other exchange with the network.
///
/// No timer drives it. It says nothing until it is sent something, a shell exits, the
/// computer says nothing for [QuietLimit] while it is open, or the network drops. A
/// shell that prints nothing and has nothing asked of it for the whole limit is taken
/// to be gone, and the socket is dialled fresh.
public sealed class TerminalConnection
{
    /// Opens a socket to the computer, asking with the given query.
    public delegate Task<ITerminalSocket> Dial(
        IReadOnlyList<KeyValuePair<string, string>> query,
        CancellationToken ct);

    /// How long the computer may stay silent, while a socket is open, before the
    /// connection takes the line for dead and dials again. The shell is not asked to
    /// prove anything in that time; a term that wants to escapes the waiting through
    /// [CameBack], when the device wakes.
    public static TimeSpan QuietLimit { get; set; } = TimeSpan.FromSeconds(45);

    /// After this many failures running, the screen says the computer cannot be
    /// reached rather than going on saying that it is connecting.
    public static int GiveUpAfter { get; set; } = 8;

    /// How long to wait before the next dial, given how many have failed in a row.
    public static Func<int, TimeSpan> Backoff { get; set; } =
        failures => TimeSpan.FromMilliseconds(500 * (1 << Math.Min(Math.Max(failures - 1, 0), 4)));

    public string Session { get; }

    public TerminalConnection(string session, Dial dial)
    {
        Session = session;
        _dial = dial;
    }

    // Everything below runs on whichever thread the caller asks from, and the
    // socket's own reader. [_lock] is the queue they all come down.
    private readonly object _lock = new();

    private readonly Dial _dial;

    private ITerminalSocket? _socket;
    private CancellationTokenSource? _runner;
    private Phase _phase = new Phase.Connecting();

    /// The window the device last showed, as you would name it to write one.
    private (int Cols, int Rows) _size = (80, 24);

    /// What the computer was last told, so a paint that moved nothing says nothing.
    private (int Cols, int Rows) _sentSize;

    /// What was typed while no shell was there to take it, to be given over once one
    /// is. Held no longer than [MaxWaiting] bytes.
    private readonly List<byte> _waiting = new();
    public const int MaxWaiting = 1 << 16;

    private volatile bool _dialNow;
    private volatile bool _closed;
    private DateTime _heard = DateTime.UtcNow;

    public Phase CurrentPhase { get { lock (_lock) return _phase; } }

    /// How far along the computer's scrollback has been shown, which is what the
    /// server is asked to resume from on the next dial.
    public long Shown { get; private set; }

    /// The shell name there is. Empty until a shell has been there.
    public string Shell { get; private set; } = "";

    public int Failures { get; private set; }

    public event Action<Phase>? PhaseChanged;
    public event Action<byte[]>? Output;
    /// The caught-up point moved backwards, so what was drawn is nothing the server
    /// has kept and the surface clears before taking the next bytes.
    public event Action? Reset;
    /// Says what the computer is being asked and what it answered.
    public event Action<string>? Trace;

    private void SetPhase(Phase next)
    {
        lock (_lock)
        {
            // Phases are records and compare by value. Live after Live raises nothing, but
            // Ended(0) after Ended(null) does.
            if (_phase == next) return;
            _phase = next;
        }
        // Raised outside the lock, so a handler that waits on another thread does not hold up
        // Send, Resize or the reader.
        PhaseChanged?.Invoke(next);
    }

    /// Start keeping the session, with the window the device has now.
    public void Start(int cols, int rows)
    {
        // Record the size first, so the first dial's query carries this window even when a run is
        // already going.
        Resize(cols, rows);
        CancellationToken token;
        lock (_lock)
        {
            // Start runs once. A second call only resizes, and a call after Stop does nothing,
            // because Stop is final.
            if (_runner != null || _closed) return;
            _runner = new CancellationTokenSource();
            token = _runner.Token;
        }
        _ = Task.Run(() => RunAsync(token));
    }

    /// For good. The screen is going.
    public void Stop()
    {
        // Set before taking the lock so the run loop, the reader and the watcher see it even while
        // they are mid-await.
        _closed = true;
        ITerminalSocket? socket;
        lock (_lock)
        {
            _runner?.Cancel();
            _runner = null;
            socket = _socket;
            _socket = null;
        }
        // Closed outside the lock, so whatever the socket does on close is not done while holding
        // up Send and Resize.
        socket?.Close();
    }

    /// What the device was typed, as raw bytes, which is what the protocol says is
    /// text and what only the shell knows it isn't.
    public void Send(byte[] data)
    {
        if (data.Length == 0) return;
        lock (_lock)
        {
            switch (_phase)
            {
                // This guarded case must stay above the next one, which also matches Live. Live
                // without a socket falls through and is held.
                case Phase.Live when _socket != null:
                    _socket.Send(new TerminalFrame.Binary(data));
                    break;
                case Phase.Live or Phase.Connecting or Phase.Reconnecting:
                    Hold(data);
                    break;
            }
            // Stopped and Ended typed at get nothing, rather than waited on for a
            // computer that isn't answering. Holding them instead would mean an Ended
            // screen whose next move was controlled by a stray byte that arrived later.
        }
    }

    /// The window the device has now.
    public void Resize(int cols, int rows)
    {
        // A zero or negative size is ignored and the last good size stays.
        if (cols <= 0 || rows <= 0) return;
        lock (_lock)
        {
            _size = (cols, rows);
            SendSize();
        }
    }

    /// End the shell. Under a session manager that is not an end: the next dial
    /// comes up under a clean shell rather than being told the last one has gone.
    public void EndShell()
    {
        // Outside Live the request is dropped, not held for the next shell.
        lock (_lock)
            if (_phase is Phase.Live && _socket != null)
                _socket.Send(new TerminalFrame.Text("{\"type\":\"end\"}"));
    }

    /// The device opened this session again after setting it down, having been away
    /// for [away]. A connection that was already shown ending or stopping is left
    /// where it is. For one still going, the pause between dials is ended early: a
    /// wake is the time it is least reasonable to make anyone wait out a backoff.
    public void CameBack(TimeSpan away)
    {
        // A gap of five seconds or less is treated as no gap.
        if (_closed || away <= TimeSpan.FromSeconds(5)) return;
        ITerminalSocket? socket;
        lock (_lock)
        {
            if (_phase is Phase.Ended or Phase.Stopped) return;
            // Read and cleared by PauseAsync, which ends the current or next backoff at once.
            _dialNow = true;
            socket = _socket;
        }
        // A connection that still has a socket open can have died while the radio
        // was off, and a socket's being open says nothing about whether one side
        // still hears the other. Dial again rather than wait to learn.
        socket?.Close();
    }

    private void Hold(byte[] data)
    {
        // A chunk that would overflow is dropped whole and earlier bytes are kept. With 65,000
        // held, a 600-byte paste is dropped, but a later 500-byte one still fits.
        if (_waiting.Count + data.Length <= MaxWaiting)
            _waiting.AddRange(data);
    }

    private void SendSize()
    {
        // Outside Live nothing is sent. Ready calls this again, so a size changed while offline
        // still reaches the shell.
        if (_phase is not Phase.Live || _socket == null) return;
        if ((_size.Cols, _size.Rows) == (_sentSize.Cols, _sentSize.Rows)) return;
        // Marked sent before sending, so a repeated paint of the same size is never sent twice.
        _sentSize = _size;
        _socket.Send(new TerminalFrame.Text(TerminalWire.Resize(_size.Cols, _size.Rows)));
    }

    /// Keep the session. Dial; read while the socket does; go again while there is
    /// still a session to keep; say what the computer last said when there is not.
    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_closed)
        {
            ITerminalSocket? opened = null;
            try
            {
                (int cols, int rows) size;
                lock (_lock) size = _size;
                // Shown is the resume point. After a fresh start it is 0 and the server decides
                // what to replay.
                var socket = await _dial(TerminalWire.Query(Session, size.cols, size.rows, Shown), ct);
                opened = socket;
                // Stop came while the dial was in flight, so the new socket is closed and never
                // stored.
                if (ct.IsCancellationRequested || _closed) { socket.Close(); return; }
                // What the device is now is answered before a single byte is heard
                // back: a paint that came with the dial is not told a second time,
                // and a state that changed while the dial was going is the next one
                // said rather than this one foregone.
                lock (_lock)
                {
                    _socket = socket;
                    _sentSize = _size;
                }
                // Silence is counted from this socket's start, not from the last word on the
                // previous one.
                _heard = DateTime.UtcNow;
                // Linked so the watcher ends with this socket's read as well as with the whole
                // run.
                using var watch = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _ = WatchAsync(socket, watch.Token);
                // ReadAsync returns only once the connection is closed. Every other end comes as
                // an exception.
                try { await ReadAsync(socket, ct); }
                finally { watch.Cancel(); }
            }
            catch (GatewayException e) when (e.Code == "session-ended")
            {
                _closed = true;
                lock (_lock) if (_socket == opened) _socket = null;
                opened?.Close();
                // After Stop nothing is shown, and a phase already shown ending keeps the code the
                // shell gave it.
                if (!ct.IsCancellationRequested && CurrentPhase is not Phase.Ended)
                    SetPhase(new Phase.Ended(null));
                return; // this machine had nothing to give back, and there is no point asking again
            }
            catch (Exception)
            {
                // A dial that failed, or a socket that broke mid-session, is the
                // same question: do it again, after a backoff that is allowed to
                // happen this time.
            }
            // Cleared only if it is still this socket. Stop may already have taken it, and a dial
            // that failed leaves opened null.
            lock (_lock) if (_socket == opened) _socket = null;
            if (ct.IsCancellationRequested || _closed) return;

            var ending = TerminalWire.EndingFor(opened?.CloseCode, opened?.CloseReason, opened?.RefusedStatus);
            Trace?.Invoke("socket ended: " + TerminalWire.Describe(
                opened?.CloseCode, opened?.RefusedStatus, ending));
            // Closed whichever way the read ended. A dial that failed has no socket, so this does
            // nothing.
            opened?.Close();
            switch (ending.Kind)
            {
                default:
                    // Never retried: a wrong address or credential fails the same
                    // way every time, and dialling again only says so more noisily.
                    SetPhase(new Phase.Stopped(ending));
                    return;
                case TerminalWire.EndingKind.Ended:
                    // A phase already shown ending keeps the code the shell gave it.
                    if (CurrentPhase is not Phase.Ended)
                        SetPhase(new Phase.Ended(null));
                    return;
                // Matches the kind whose value is zero. Section order does not matter here, and
                // `default:` above catches every kind not named.
                case default(TerminalWire.EndingKind):
                    if (CurrentPhase is Phase.Ended) return;
                    // Counts failures since the last Ready, which resets it to zero.
                    Failures++;
                    if (CurrentPhase is Phase.Live)
                    {
                        // The screen said the computer was on; a socket that has
                        // dropped says nothing about whether it is now, and nothing
                        // is typed at one to find out.
                        SetPhase(new Phase.Reconnecting());
                    }
                    // The give-up limit applies only before the first Ready. Once a session has
                    // been Live, Reconnecting retries with no limit.
                    if (CurrentPhase is Phase.Connecting && Failures >= GiveUpAfter)
                    {
                        // A first dial that will not make one is shown for what it
                        // is after a while, rather than said to be a line to a
                        // computer forever.
                        SetPhase(new Phase.Stopped(new TerminalWire.Ending(
                            TerminalWire.EndingKind.Unreachable, null)));
                        return;
                    }
                    // Backoff doubles from 500 ms and is capped at 8 s. Failures 1, 2, 3, 4 and 5+
                    // wait 0.5, 1, 2, 4 and 8 s.
                    await PauseAsync(Backoff(Failures), ct);
                    break;
            }
            opened = null;
        }
    }

    /// Wait [delay], but not at the cost of not listening: a reason the network may
    /// have changed - coming back from a radio being off - says so, and the pause is
    /// over. It looks a quarter of a second at a time, so a wake is heard nearly as
    /// soon as it happens.
    private async Task PauseAsync(TimeSpan delay, CancellationToken ct)
    {
        var until = DateTime.UtcNow + delay;
        while (DateTime.UtcNow < until && !_dialNow && !ct.IsCancellationRequested)
        {
            try
            {
                // Each slice is 1–250 ms, so a wake ends the pause within about a quarter second.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(250,
                    Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds))), ct);
            }
            catch (OperationCanceledException) { return; }
        }
        // Cleared on every normal exit, so one wake shortens one pause only.
        _dialNow = false;
    }

    private async Task ReadAsync(ITerminalSocket socket, CancellationToken ct)
    {
        while (true)
        {
            var frame = await socket.ReceiveAsync(ct);
            // Frames that arrive after Stop are dropped unseen.
            if (_closed) return;
            _heard = DateTime.UtcNow;
            switch (frame)
            {
                case TerminalFrame.Binary shell:
                    // Shown counts only shell bytes; control frames do not move it.
                    Shown += shell.Data.Length;
                    Output?.Invoke(shell.Data);
                    break;
                case TerminalFrame.Text control:
                    // A frame that names nothing is said nothing rather than being
                    // allowed to fail the session: a server a version ahead of this
                    // client is not a reason to stop showing the computer.
                    switch (TerminalWire.Parse(control.Value))
                    {
                        case TerminalWire.Message.Ready ready:
                            // Any difference resets, not only a backwards one. For example, Shown
                            // 10,000 with Ready at 0 clears the screen before the replay.
                            if (ready.Offset != Shown) Reset?.Invoke();
                            Shown = ready.Offset;
                            Shell = ready.Shell;
                            Failures = 0;
                            Phase? raised = null;
                            lock (_lock)
                            {
                                // Live is set under the same lock as the flush, so no new input
                                // is sent ahead of what was held.
                                if (_phase is not Phase.Live)
                                {
                                    _phase = new Phase.Live();
                                    raised = _phase;
                                }
                                if (_waiting.Count > 0)
                                {
                                    // Held input goes in one frame, ahead of the size.
                                    socket.Send(new TerminalFrame.Binary(_waiting.ToArray()));
                                    _waiting.Clear();
                                }
                                // Compares with the size set at dial time, so it sends only if the
                                // window changed during the dial.
                                SendSize();
                            }
                            if (raised != null) PhaseChanged?.Invoke(raised);
                            break;
                        case TerminalWire.Message.Exit exit:
                            SetPhase(new Phase.Ended(exit.Code));
                            break;
                    }
                    break;
            }
        }
    }

    /// The connection is an open socket, which can be one nothing is reading, and no
    /// other sign of one is guaranteed here - the receive does not read for it, and
    /// sending is the thing being done when the loss is learned. A shell that prints
    /// nothing and asks nothing of it for [QuietLimit] is not evidence of a dead
    /// socket, so nothing is typed at it; the silence is what would be allowed and
    /// does not happen. Any word shortens that. The socket is closed choosing it,
    /// which un-parks the receive with a reason the reader does not read as an exit.
    private async Task WatchAsync(ITerminalSocket socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Check period is a third of the limit, capped at 5 s: 45 s checks every 5 s, and 6 s
            // every 2 s. A dead line is closed within limit plus one period.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(5, QuietLimit.TotalSeconds / 3)), ct); }
            catch (OperationCanceledException) { break; }
            if (DateTime.UtcNow - _heard > QuietLimit)
            {
                Trace?.Invoke($"no word from the computer in {QuietLimit.TotalSeconds:0} s; dialling again");
                // Closing un-parks the pending receive, and RunAsync dials again.
                socket.Close();
                return;
            }
        }
    }

    // ---------------------------------------------------------------------- phases

    /// Where the connection is. The surface draws a phase and nothing more.
    public abstract record Phase
    {
        /// Running, and not yet connected. The first dial, or one after a gap too
        /// long for one to be held open, which is said as if it were the first.
        public sealed record Connecting : Phase;

        /// Connected, with a shell behind it.
        public sealed record Live : Phase;

        /// Running, with a connection behind it that was dropped. Separate from
        /// [Connecting] because that is said once and this is said over and over,
        /// and because a screen that holds live data shows it stale rather than
        /// blanking the way [Connecting] does.
        public sealed record Reconnecting : Phase;

        /// The shell ended, with the status it named on its way down, if any.
        public sealed record Ended(int? Code) : Phase;

        /// Running but never going to connect, and said as such with what the device
        /// did about it.
        public sealed record Stopped(TerminalWire.Ending Ending) : Phase;
    }
}

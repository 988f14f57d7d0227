using System.Diagnostics;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Browser;

/// <summary>
/// The activity stream behind the browser's activity log: one WebSocket to the plugin's activity route, open while
/// anybody is listening and the browser page is in the foreground. Every frame carries the whole current row list;
/// it replaces Rows and the listeners are notified through the service's dispatch. The channel owns its connection,
/// its reconnects and its rows, so a surface stays a listener: it subscribes, reads Rows, and unsubscribes.
///
/// Lifecycle. Idle with nobody listening. The first subscriber dials. After the last one leaves the socket is closed
/// once Linger has passed; the rows are kept and dropped on the next dial if they are older than Retain. A socket
/// that stays quiet longer than Silence is closed and redialed, and failed connections back off 1, 2, 4, 8, then 10 s.
/// </summary>
public sealed class BrowserActivityChannel {
  /// <summary>
  /// A weak reference, so the channel never keeps the service alive; once it is gone, Post runs
  /// work inline and Note drops messages.
  /// </summary>
  private readonly WeakReference<BrowserService> _service;
  private readonly object _gate = new();
  private readonly Dictionary<Guid, Action> _listeners = new();

  /// <summary>
  /// Bumped by every Connect and Close. Async work captures the value it started with and stops
  /// touching state once the two differ.
  /// </summary>
  private int _generation;
  private IBrowserSocket? _socket;
  private CancellationTokenSource? _workCts;
  private CancellationTokenSource? _lingerCts;
  private CancellationTokenSource? _retryCts;
  private CancellationTokenSource? _watchdogCts;
  private int _attempt;
  private DateTimeOffset? _retainedAt;
  /// <summary>
  /// A Stopwatch timestamp, written by the read loop and read by the watchdog without the gate,
  /// hence the Volatile accesses.
  /// </summary>
  private long _lastInbound = Stopwatch.GetTimestamp();
  private bool _shutDown;
  private bool _foreground = true;

  /// <summary>The current rows, oldest first; empty whenever nothing is connected or buffered.</summary>
  public IReadOnlyList<BrowserRow> Rows { get; private set; } = Array.Empty<BrowserRow>();

  /// <summary>Whether the stream is currently connected.</summary>
  public bool Connected { get; private set; }

  /// <summary>Invoked after the listeners on every publication.</summary>
  public Action? OnRowsChanged { get; set; }

  /// <summary>How long the idle stream survives after its last listener leaves — a flicker over screens must not
  /// cost a server connection.</summary>
  public static TimeSpan Linger { get; set; } = TimeSpan.FromSeconds(3);

  /// <summary>How long rows kept from a closed stream survive; older ones are dropped when the stream dials again.</summary>
  public static TimeSpan Retain { get; set; } = TimeSpan.FromMinutes(3);

  /// <summary>How long an open socket may go without an inbound message before it is closed and redialed.</summary>
  public static TimeSpan Silence { get; set; } = TimeSpan.FromSeconds(45);

  /// <summary>The check cadence of the Silence deadline.</summary>
  public static TimeSpan WatchEvery { get; set; } = TimeSpan.FromSeconds(5);

  /// <summary>When the link returns, an open socket that has been quiet longer than this is replaced.</summary>
  public static TimeSpan QuietOnRestore { get; set; } = TimeSpan.FromSeconds(25);

  public BrowserActivityChannel(BrowserService service) {
    _service = new WeakReference<BrowserService>(service);
  }

  /// <summary>Registers interest and opens the stream on the first registration. The listener runs after each
  /// publication (state or rows); cancel through the returned subscription — several may be held at once.</summary>
  public BrowserSubscription Subscribe(Action listener) {
    Guid id = Guid.NewGuid();
    bool begin;
    lock (_gate) {
      _listeners[id] = listener;
      // Nobody was listening — but the last one may have left within the linger window. Reviving that window is the
      // same as never letting it close: without this, subscribing inside linger would never dial.
      if (_listeners.Count == 1 && _lingerCts is not null) {
        _lingerCts.Cancel();
        _lingerCts.Dispose();
        _lingerCts = null;
        // A socket or an unfinished dial means the stream is still up, so it is simply kept.
        bool alive = _socket is not null || _workCts is not null;
        if (!alive) {
          // No connection and nothing dialing: dial now instead of waiting out a pending backoff.
          CancelCts(ref _retryCts);
          begin = true;
        } else begin = false;
      } else begin = _listeners.Count == 1;
    }
    if (begin) Begin();
    return new BrowserSubscription(() => Unsubscribe(id));
  }

  private void Unsubscribe(Guid id) {
    CancellationTokenSource linger;
    lock (_gate) {
      // A duplicate cancel fails the Remove and returns; only the departure of the last listener
      // starts the linger.
      if (!_listeners.Remove(id) || _listeners.Count > 0) return;
      // Close after a short delay rather than immediately: a transient "last listener" must not cost a reconnect.
      CancelCts(ref _lingerCts);
      linger = _lingerCts = new CancellationTokenSource();
    }
    TimeSpan wait = Linger;
    _ = Task.Run(async () => {
      try { await Task.Delay(wait, linger.Token).ConfigureAwait(false); }
      catch (OperationCanceledException) { return; }
      bool closeNow = false;
      // The timer only acts if it is still the current linger and nobody came back; a resubscribe
      // or a newer linger replaces or clears _lingerCts.
      lock (_gate) if (ReferenceEquals(_lingerCts, linger) && _listeners.Count == 0) { _lingerCts = null; closeNow = true; }
      if (closeNow) Post(Close);
    });
  }

  /// <summary>The foreground gate: the stream sits out while another page is showing and reconnects when the
  /// browser page comes back.</summary>
  public void SetForeground(bool on) {
    bool begin, close;
    lock (_gate) {
      _foreground = on;
      begin = on && _listeners.Count > 0;
      close = !on;
    }
    // Going to the background closes the stream even with listeners; the rows are kept under the
    // Retain rule.
    if (begin) Begin(); else if (close) Close();
  }

  /// <summary>Stops the channel for good: drops every listener, closes the stream and clears the rows.</summary>
  public void Shutdown() {
    lock (_gate) {
      _shutDown = true;
      CancelCts(ref _lingerCts);
      _listeners.Clear();
    }
    Close();
    // Cleared after Close so Shutdown leaves no retained rows, unlike an ordinary close.
    Rows = Array.Empty<BrowserRow>();
  }

  /// <summary>Link availability returned. An open socket that has been quiet too long is closed so it reconnects now;
  /// a closed socket waiting out backoff is dialled immediately instead of after its remaining wait; with nothing
  /// open or dialing, the cached plugin verdict is forgotten and the stream begins again.</summary>
  public void LinkRestored() {
    IBrowserSocket? stale = null;
    bool revive = false;
    bool dialNow = false;
    lock (_gate) {
      if (_shutDown || !_foreground || _listeners.Count == 0) return;
      // Closing the stale socket ends its read loop, which runs Lost and redials through the
      // backoff.
      if (_socket is not null && ElapsedSinceInbound() > QuietOnRestore) stale = _socket;
      else if (_socket is null && _workCts is null && _retryCts is not null) {
        CancelCts(ref _retryCts);
        // Reset so a failure right after this dial waits 1 s again rather than the grown backoff.
        _attempt = 0;
        revive = true;
      }
      else if (_socket is null && _workCts is null) dialNow = true;
    }
    if (stale is not null) {
      Note("activity link restored: quiet socket replaced");
      stale.Close(1000);
    } else if (revive) {
      Note("activity link restored: dialing now");
      Connect();
    } else if (dialNow) {
      // Forgetting the verdict makes the next plugin lookup ask again instead of reusing a "not
      // ready" answer.
      if (_service.TryGetTarget(out BrowserService? svc)) svc.ForgetPlugin();
      Begin();
    }
  }

  private void Begin() {
    lock (_gate) {
      // Already open or dialing is a no-op, so repeated foreground or subscribe calls never start
      // a second dial.
      if (_shutDown || !_foreground || _socket is not null || _workCts is not null) return;
      if (_retainedAt is { } since) {
        // Rows closed 4 minutes ago are dropped with Retain at 3 minutes; rows closed 2 minutes
        // ago stay on screen until the first frame replaces them.
        if (DateTimeOffset.UtcNow - since > Retain) Rows = Array.Empty<BrowserRow>();
      }
      _retainedAt = null;
    }
    Connect();
  }

  private void Close() {
    bool publish = false;
    lock (_gate) {
      // Superseding the generation makes an in-flight dial, read loop, watchdog or retry timer see
      // itself as stale and stop.
      _generation++;
      CancelCts(ref _retryCts);
      CancelCts(ref _watchdogCts);
      CancelCts(ref _workCts);     // the connect may still be acquiring the plugin — its result is discarded under the gate
      _socket?.Close(1000);
      _socket = null;
      // The rows stay while nobody listens; the moment is remembered so the next dial can drop them once they are
      // older than Retain. With nothing to remember, nothing lingers.
      if (Rows.Count > 0) _retainedAt = DateTimeOffset.UtcNow;
      _attempt = 0;
      if (Connected) { Connected = false; publish = true; }
    }
    if (publish) Publish();
  }

  private void Connect() {
    int mine;
    CancellationTokenSource cts;
    lock (_gate) {
      if (_shutDown || !_foreground) return;
      // A new dial supersedes any older attempt: an old event must not close or mutate the generation that is
      // already entitled to publish.
      _generation++;
      mine = _generation;
      CancelCts(ref _workCts);
      cts = _workCts = new CancellationTokenSource();
    }
    _ = RunConnectAsync(mine, cts);
  }

  private async Task RunConnectAsync(int mine, CancellationTokenSource cts) {
    try {
      if (!_service.TryGetTarget(out BrowserService? service)) return;
      BrowserPluginInfo info = await service.PluginAsync(false, TimeSpan.FromSeconds(4), cts.Token).ConfigureAwait(false);
      // Checked after every await: Close or a newer Connect may have run meanwhile.
      if (!IsCurrent(mine)) return;
      if (info.Setup != BrowserSetup.Ready) {
        // No usable plugin: end this attempt quietly without scheduling a retry.
        lock (_gate) if (_generation == mine) ClearWorkLocked(cts);
        return;
      }
      var socket = await service.Gateway.PluginSocketAsync(
        info.Base + "/activity", Array.Empty<KeyValuePair<string, string>>(), 256000, cts.Token).ConfigureAwait(false);
      if (!IsCurrent(mine)) { socket.Close(1000); return; }
      lock (_gate) {
        // A superseded connection (the stream was closed while dialing) is closed, not adopted.
        if (_generation != mine) { socket.Close(1000); return; }
        _socket = socket;
        // Restarting the clock here means Silence counts from this open, not from the previous
        // socket's last frame.
        Volatile.Write(ref _lastInbound, Stopwatch.GetTimestamp());
      }
      StartWatchdog(mine, socket);
      Note("activity socket open");
      while (!cts.IsCancellationRequested) {
        string? message = await socket.ReceiveTextAsync(cts.Token).ConfigureAwait(false);
        if (!IsCurrent(mine)) return;
        // Null means the socket closed; leaving the loop reaches Lost and its backoff.
        if (message is null) break;
        Volatile.Write(ref _lastInbound, Stopwatch.GetTimestamp());
        // An oversized frame is skipped.
        if (message.Length > 256000) continue;
        JsonNode? doc = J.Parse(message);
        if (doc is null) continue;
        List<BrowserRow>? parsed = BrowserRow.ParseList(doc);
        if (parsed is null) continue;
        // Each frame is the whole list: it replaces the rows rather than appending to them.
        lock (_gate) {
          if (_generation != mine) return;
          // The backoff resets only on a parsed frame, so a socket that opens and dies without one
          // keeps growing the wait.
          _attempt = 0;
          Rows = parsed;
          // Connected turns true on the first valid frame, not when the socket opens.
          Connected = true;
        }
        // Listeners run through the service's dispatch, outside the gate.
        Post(Publish);
      }
      if (IsCurrent(mine)) Lost(mine);
    } catch (OperationCanceledException) {
    } catch (Exception ex) {
      if (!IsCurrent(mine)) return;
      // A missing plugin ends the attempt like a not-ready plugin: quietly and with no retry.
      if (BrowserService.IsMissing(ex)) {
        lock (_gate) if (_generation == mine) ClearWorkLocked(cts);
        return;
      }
      // A 405 on the upgrade means the plugin lacks the route, a 5xx means the server failed: forget the cached
      // plugin verdict so the next attempt checks again.
      if (ex is GatewayException { Status: >= 500 or 405 } && _service.TryGetTarget(out BrowserService? svc))
        svc.ForgetPlugin();
      Note($"activity socket failed ({ex.GetType().Name})");
      Lost(mine);
    }
  }

  /// <summary>Redials a socket that has gone quiet, such as a dead socket whose close event never came.</summary>
  private void StartWatchdog(int mine, IBrowserSocket socket) {
    CancellationTokenSource wd;
    lock (_gate) {
      CancelCts(ref _watchdogCts);
      wd = _watchdogCts = new CancellationTokenSource();
    }
    _ = Task.Run(async () => {
      while (!wd.IsCancellationRequested) {
        try { await Task.Delay(WatchEvery, wd.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { break; }
        if (!IsCurrent(mine)) return;
        if (ElapsedSinceInbound() > Silence) {
          Note("activity socket silent: redialing");
          socket.Close(1000);
          // The read loop sees the close and runs Lost, which schedules the redial.
          break;
        }
      }
    });
  }

  /// <summary>Drops the dead connection under the gate and schedules the next attempt with a short backoff. The row
  /// set survives (a flapping link keeps its last reply on screen meanwhile).</summary>
  private void Lost(int mine) {
    double wait;
    CancellationTokenSource retry;
    bool publish = false;
    lock (_gate) {
      // Only the generation that owns the connection may tear it down and schedule a retry.
      if (_generation != mine || _shutDown) return;
      CancelCts(ref _watchdogCts);
      _socket?.Close(1000);
      _socket = null;
      // Cancel the read loop's work so its receive does not outlive the close.
      CancelCts(ref _workCts);
      if (Connected) { Connected = false; publish = true; }
      // 1, 2, 4, 8, then 10 s — a dead network backs off rather than retrying every second forever.
      wait = Math.Min(10, Math.Pow(2, _attempt));
      _attempt++;
      CancelCts(ref _retryCts);
      retry = _retryCts = new CancellationTokenSource();
    }
    if (publish) Post(Publish);
    _ = Task.Run(async () => {
      try { await Task.Delay(TimeSpan.FromSeconds(wait), retry.Token).ConfigureAwait(false); }
      catch (OperationCanceledException) { return; }
      bool begin = false;
      // The retry fires only if nothing closed, redialed or replaced it meanwhile and someone is
      // still listening in the foreground.
      lock (_gate) if (_generation == mine && !_shutDown && _listeners.Count > 0 && _foreground
                       && ReferenceEquals(_retryCts, retry)) { _retryCts = null; begin = true; }
      if (begin) Connect();
    });
  }

  private void Publish() {
    Action[] listeners;
    // A snapshot, so listeners run outside the gate and may subscribe or unsubscribe while being
    // called.
    lock (_gate) listeners = _listeners.Values.ToArray();
    foreach (Action listener in listeners) listener();
    OnRowsChanged?.Invoke();
  }

  private void Post(Action work) {
    if (_service.TryGetTarget(out BrowserService? svc)) svc.Post(work); else work();
  }

  private void Note(string message) {
    if (_service.TryGetTarget(out BrowserService? svc)) svc.Note?.Invoke(message);
  }

  /// <summary>
  /// Also false after Shutdown, so stale work stops even when no new generation followed.
  /// </summary>
  private bool IsCurrent(int mine) { lock (_gate) return _generation == mine && !_shutDown; }

  /// <summary>Releases an attempt's work source if it is still the current one; the caller holds the gate.</summary>
  private void ClearWorkLocked(CancellationTokenSource cts) {
    if (ReferenceEquals(_workCts, cts)) { _workCts.Dispose(); _workCts = null; }
  }

  /// <summary>Elapsed time since the last inbound message.</summary>
  private TimeSpan ElapsedSinceInbound() => Stopwatch.GetElapsedTime(Volatile.Read(ref _lastInbound));

  /// <summary>Cancels first, so awaiters on the token wake, then disposes and clears the reference.</summary>
  private static void CancelCts(ref CancellationTokenSource? cts) {
    // The field is cleared first, so the same source is never cancelled or disposed twice through
    // it.
    CancellationTokenSource? c = cts; cts = null;
    if (c is null) return;
    try { c.Cancel(); } catch (ObjectDisposedException) { }
    try { c.Dispose(); } catch (ObjectDisposedException) { }
  }

  /// <summary>The current backoff step.</summary>
  internal int DebugAttempt { get { lock (_gate) return _attempt; } }

  /// <summary>Whether a reconnect is scheduled.</summary>
  internal bool DebugRetrying { get { lock (_gate) return _retryCts is not null; } }

  /// <summary>Whether an attempt is mid-dial.</summary>
  internal bool DebugDialing { get { lock (_gate) return _workCts is not null; } }

  internal bool DebugOpen { get { lock (_gate) return _socket is not null; } }
  internal int DebugListeners { get { lock (_gate) return _listeners.Count; } }

  /// <summary>Test hook: publishes the given rows and state as if they had arrived.</summary>
  internal void DebugPublish(IReadOnlyList<BrowserRow> rows, bool connected = true) {
    lock (_gate) { Rows = rows; Connected = connected; }
    Publish();
  }
}

/// <summary>Handle that removes one listener when cancelled or disposed.</summary>
public sealed class BrowserSubscription : IDisposable {
  private Action? _cancel;

  public BrowserSubscription(Action cancel) {
    _cancel = cancel;
  }

  /// <summary>Remove the callback once. Later disposes are no-ops on the same instance.</summary>
  public void Cancel() {
    // The exchange lets exactly one caller, even concurrent ones, run the cancel.
    Action? cancel = Interlocked.Exchange(ref _cancel, null);
    cancel?.Invoke();
  }

  public void Dispose() => Cancel();
}

/*
 * The store's live half: while the board is on screen, the event tail runs for the board in view.
 * Events that change the board's counts re-read the board and the board list, at most once per
 * EventCoalesce; every batch is raised as LiveEvents so an open task can re-read itself. Without
 * a dialer, or once the gateway refuses the tail, the store lives on its poll alone.
 */
namespace Taltedex.Core.Kanban;

public sealed partial class KanbanStore
{
    readonly Func<IReadOnlyList<KeyValuePair<string, string>>, CancellationToken, Task<IKanbanEventsSocket>>? _dial;
    CancellationTokenSource? _events;
    readonly object _liveGate = new();
    bool _liveReading, _liveAgain;

    /// <summary>Every duration the store schedules.</summary>
    public KanbanStoreTiming Timing => _timing;

    /// <summary>True while the event socket is open.</summary>
    public bool EventsLive { get; private set; }

    /// <summary>Raised, off the UI thread, for each frame of live events.</summary>
    public event System.Action<KanbanLiveBatch>? LiveEvents;

    /// <summary>The gateway link is back: re-read everything and restart the tail.</summary>
    public void GatewayReady()
    {
        if (!_visible) return;
        RefreshAll(force: true);
        StartEvents();
    }

    /// <summary>(Re)starts the tail for the board in view; the cursor starts at the board's
    /// latest event, so only what happens after the snapshot arrives.</summary>
    void StartEvents()
    {
        StopEvents();
        if (_dial is null) return;
        var cts = _events = new CancellationTokenSource();
        var board = Slug;
        var loop = new KanbanEventsLoop(_dial, _timing);
        _ = Task.Run(() => loop.RunAsync(board, Board?.LatestEventId, f => OnFrame(board, f), Live, cts.Token));

        void Live(bool on)
        {
            if (cts.IsCancellationRequested || EventsLive == on) return;
            EventsLive = on;
            Raise();
        }
    }

    void StopEvents()
    {
        _events?.Cancel();
        _events = null;
        if (EventsLive) { EventsLive = false; Raise(); }
    }

    void OnFrame(string board, KanbanEventsWire.Frame frame)
    {
        if (frame.Events.Count == 0) return;
        if (frame.Events.Any(e => e.ChangesBoardCounts)) _ = LiveReadAsync();
        var ids = frame.Events.Select(e => e.TaskId).OfType<string>().Distinct().ToList();
        // A frame that names no task counts as board-wide.
        LiveEvents?.Invoke(new KanbanLiveBatch(board, frame.Events.Any(e => e.TaskId is null) ? [] : ids));
    }

    /// <summary>One read at a time; events that land during it earn one more read after the
    /// coalescing window.</summary>
    async Task LiveReadAsync()
    {
        lock (_liveGate)
        {
            if (_liveReading) { _liveAgain = true; return; }
            _liveReading = true;
        }
        try
        {
            while (true)
            {
                await ReadBoardAsync();
                await ReadBoardsAsync();
                await Task.Delay(_timing.EventCoalesce);
                lock (_liveGate)
                {
                    if (!_liveAgain) { _liveReading = false; return; }
                    _liveAgain = false;
                }
            }
        }
        catch (System.Exception)
        {
            lock (_liveGate) { _liveReading = false; _liveAgain = false; }
        }
    }
}

/*
 * Shows one task of the current board in a side panel, loads it with `_store.Api`, and keeps it
 * fresh through a timed poll loop plus live event batches that are coalesced into at most one read
 * in flight. Every change rebuilds `_page` from scratch in `Render`, except while the user types
 * or dictates; then the rebuild is deferred and caught up when focus leaves the box or dictation
 * ends. User edits become named steps that `KanbanDetailWrites` runs against this panel through
 * `IKanbanDetailHost`, which hands back the current task/board/epoch context, the shared busy set
 * and the render and read callbacks. `Start` must be called before any polling, live refresh or
 * dictation handling, and `Stop` undoes all of it. Both `Stop` and the in-place `Open` bump
 * `_epoch`, so answers, upload progress and dictation results that arrive late for an older
 * context are dropped.
 */
using System.IO;
using System.Runtime.InteropServices;
using IxdaZo.Shell;
using IxdaZo.Controls;
using System.Text.Json.Nodes;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Taltedex.Core;
using Taltedex.Core.Kanban;
using Taltedex.Core.Voice;
using IxdaZo.Features.Voice;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.Windows.Storage.Pickers;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace IxdaZo.Features.Kanban;

/// One task, open in the board's side panel. Comments are how the user
/// talks to the bot.
sealed class KanbanTaskPanel : UserControl, IKanbanDetailHost
{
    /// <summary>
    /// Shared with the board page; `Slug`, `AccountId`, `Api`, `Timing` and `ReadOnlyGateway` are
    /// read fresh on every use, so a board switch in the store shows up in the next read or render.
    /// </summary>
    readonly KanbanStore _store;
    readonly KanbanPage _board;
    /// <summary>
    /// Not readonly: `Open` swaps the task in place when a linked task is clicked, instead of
    /// building a new panel.
    /// </summary>
    string _taskId;

    /// <summary>
    /// Taken on the constructing thread. Handlers for dictation, live events, connection changes
    /// and upload progress can fire elsewhere, so they queue their UI work through this queue.
    /// </summary>
    readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// Null until the first successful read; `Render` then shows either the loading ring or
    /// `_error`.
    /// </summary>
    KanbanTaskDetail? _detail;
    /// <summary>
    /// Set only when a read fails while nothing is loaded yet. Once a detail exists, later failures
    /// keep the last good detail on screen.
    /// </summary>
    string? _error;
    readonly KanbanAttachmentFlow _attach;
    readonly KanbanDetailWrites _writes;
    (bool Available, string Text) _log = (false, "");
    /// <summary>
    /// Keys of operations in flight. Keys used here are "move", "assign", "priority", "body",
    /// "comment", "requeue", "estimate", "upload" and "attachment-&lt;id&gt;". The same set is
    /// handed to the write flow as `IKanbanDetailHost.Busy`, and `Render` reads it to disable
    /// buttons and show spinners.
    /// </summary>
    readonly HashSet<string> _busy = [];
    /// <summary>
    /// The tab the user picked. `History` falls back to Comments when the tab has no data, but it
    /// does not overwrite this value, so the pick comes back once the data does.
    /// </summary>
    Feed _feed = Feed.Comments;
    /// <summary>
    /// Null when not editing. Otherwise this is the live draft of the description, which may be
    /// empty when the user starts from "Add a Description".
    /// </summary>
    string? _editing;
    /// <summary>
    /// The model's answer once an estimate succeeds. From then on the estimate button shows this
    /// text and stays disabled until `Open` clears it.
    /// </summary>
    string? _estimate;
    /// <summary>
    /// A fraction that is multiplied by 100 for the progress bar. Null means no bar is shown: no
    /// upload is running, or `StartProgress` gave no starting value.
    /// </summary>
    double? _uploadProgress;
    /// <summary>
    /// The normalized comment draft. It is the source of truth over the text box, which is
    /// re-filled from it whenever the box is reused or re-created.
    /// </summary>
    string _comment = "";

    /// <summary>
    /// Cancels the running poll loop. It is replaced by `Start` and whenever the run state flips in
    /// `ReadAsync`, and nulled by `Stop`.
    /// </summary>
    CancellationTokenSource? _poll;
    /// <summary>
    /// The pending trailing-edge wait of the live coalescer. At most one exists at a time.
    /// </summary>
    CancellationTokenSource? _liveCoalesce;
    bool _liveSubscribed;
    /// <summary>
    /// Set when a relevant batch arrives and cleared when a read starts. A burst of batches
    /// collapses into this one bit.
    /// </summary>
    bool _liveDirty;
    /// <summary>
    /// True while a live-triggered read runs, so a second read never overlaps it.
    /// </summary>
    bool _liveRunning;
    /// <summary>
    /// `TickCount64` when the last read started (live) or succeeded (any read). The coalescing
    /// window is measured from this value.
    /// </summary>
    long? _lastLiveReadTick;
    // Bumps when the panel moves to another task.
    int _generation;
    /// <summary>
    /// The client whose RPC connection state is observed. It is kept so exactly that handler can be
    /// detached later.
    /// </summary>
    TaltedexClient? _watched;

    /// <summary>
    /// The comment controls are built once and reused across renders, so focus, caret, handlers and
    /// the dictation views survive each `_page` rebuild.
    /// </summary>
    TextBox? _commentBox;
    Button? _dictate;
    Button? _send;
    HyperlinkButton? _requeue;
    DictationRowView? _dictationRow;
    MemoNoticeCardView? _dictationNotice;
    MemoNotice? _dictationNoticeData;
    /// <summary>
    /// The scope the current dictation was started under. After `_epoch` moves, `DictationScope` no
    /// longer equals it, and this field is the only way left to find and cancel that dictation.
    /// </summary>
    string? _dictationScope;
    bool _dictationSubscribed;

    /// <summary>
    /// Set when `Render` was skipped because the user was typing. The LostFocus handlers and
    /// `SyncDictationUI` run the deferred rebuild.
    /// </summary>
    bool _pendingRender;
    /// <summary>
    /// The description editor, present only while editing. `Render` nulls it before rebuilding, and
    /// `Description` sets it again.
    /// </summary>
    TextBox? _bodyBox;
    /// <summary>
    /// Bumped by `Stop` and `Open`. It is part of `DictationScope` and of `IKanbanDetailHost.Now`,
    /// and it gates late upload progress and upload finish work.
    /// </summary>
    int _epoch;

    /// <summary>
    /// The scrolling content. `Render` clears it and refills it on every rebuild.
    /// </summary>
    readonly StackPanel _page = new() { Spacing = 8, Padding = new(16, 4, 16, 24) };
    readonly NoticeLine _notice = new();

    /// <summary>
    /// Builds the fixed chrome: a close/title/more bar above a scroll area, with the notice line
    /// overlaid on the scroll area. It renders once, which shows the loading ring, but does no
    /// loading itself; the host must call `Start`.
    /// </summary>
    public KanbanTaskPanel(KanbanStore store, string taskId, KanbanPage board)
    {
        _store = store;
        _taskId = taskId;
        _board = board;
        // `AttachmentState` is passed as a method, so the flow gets a fresh snapshot of task,
        // epoch, connection and upload state each time it asks.
        _attach = new KanbanAttachmentFlow(AttachmentState);
        _writes = new KanbanDetailWrites(this);
        AutomationProperties.SetAutomationId(this, "kanban.task");

        var close = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle"),
        };
        AutomationProperties.SetName(close, "Close Task");
        AutomationProperties.SetAutomationId(close, "kanban.task.close");
        // Closing is the board's job; this panel only asks for it.
        close.Click += (_, _) => _board.CloseTask();

        var more = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle"),
            Flyout = MoreMenu(),
        };
        AutomationProperties.SetName(more, "More");

        var heading = PageKit.Text("Task", 14, bold: true);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.VerticalAlignment = VerticalAlignment.Center;

        var bar = new Grid { Padding = new(8, 8, 8, 4) };
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.Children.Add(close);
        Grid.SetColumn(heading, 1);
        bar.Children.Add(heading);
        Grid.SetColumn(more, 2);
        bar.Children.Add(more);

        var layout = new Grid();
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        layout.Children.Add(bar);

        var scroll = new ScrollViewer
        {
            Content = _page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        Grid.SetRow(scroll, 1);
        layout.Children.Add(scroll);

        // The notice shares row 1 with the scroll area and is added after it, so it draws over the
        // top of the content instead of pushing it down.
        _notice.Bar.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(_notice.Bar, 1);
        layout.Children.Add(_notice.Bar);

        Content = layout;
        // Escape anywhere in the panel cancels dictation, but only dictation that belongs to this
        // panel. In any other case the key is left unhandled and keeps its usual meaning.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Escape || !IsDictatingHere) return;
            e.Handled = true;
            CancelDictationHere();
        };
        Render();
    }

    /// <summary>
    /// Null until the first detail arrives. Every write method returns early in that case.
    /// </summary>
    KanbanTask? Task => _detail?.Task;
    bool Running => Task?.Status == "running";

    /// <summary>
    /// Scopes dictation to account, board, task and epoch. For example, "kanban|a1|main|t7|0"
    /// becomes "kanban|a1|main|t9|1" after `Open("t9")`, so a transcript finishing for t7 no longer
    /// matches and is dropped.
    /// </summary>
    string DictationScope => $"kanban|{_store.AccountId}|{_store.Slug}|{_taskId}|{_epoch}";
    bool IsDictatingHere => DictationFeature.Controller.IsActiveIn(DictationScope);

    /// <summary>
    /// Calling this again replaces the poll loop instead of adding a second one. The live and
    /// dictation subscriptions are guarded by flags, so they are never doubled.
    /// </summary>
    public void Start()
    {
        _poll?.Cancel();
        var cts = _poll = new CancellationTokenSource();
        Watch(AppState.Client);
        if (!_liveSubscribed)
        {
            _store.LiveEvents += OnLiveEvents;
            _liveSubscribed = true;
        }
        SubscribeDictation();
        // Fire and forget: the loop runs until `cts` is cancelled by `Stop`, by another `Start`,
        // or by a run-state restart in `ReadAsync`.
        _ = PollAsync(cts.Token);
    }

    public void Stop()
    {
        // The epoch moves first, so upload progress, upload finishes and dictation results still
        // in flight already see a stale context when they land.
        _epoch++;
        _busy.Remove("upload");
        _uploadProgress = null;
        StopDictation();
        _poll?.Cancel();
        _poll = null;
        StopLive();
        Watch(null);
        _notice.Clear();
    }

    /// <summary>
    /// Dictation is cancelled before the handlers are detached. Otherwise its final `Changed` event
    /// could not reach this panel to update the row.
    /// </summary>
    void StopDictation()
    {
        CancelDictationHere();
        UnsubscribeDictation();
        ClearDictationNotice();
    }

    void SubscribeDictation()
    {
        // The flag keeps repeated `Start` calls from adding the handlers twice. `SyncDictationUI`
        // then brings the row and buttons up to date with dictation that may already be running.
        if (_dictationSubscribed) return;
        _dictationSubscribed = true;
        var controller = DictationFeature.Controller;
        controller.Changed += OnDictationChanged;
        controller.Completed += OnDictationCompleted;
        controller.NoticePosted += OnDictationNoticePosted;
        SyncDictationUI(controller.State);
    }

    void UnsubscribeDictation()
    {
        if (!_dictationSubscribed) return;
        _dictationSubscribed = false;
        var controller = DictationFeature.Controller;
        controller.Changed -= OnDictationChanged;
        controller.Completed -= OnDictationCompleted;
        controller.NoticePosted -= OnDictationNoticePosted;
    }

    /// <summary>
    /// Two scopes are checked: the current `DictationScope`, and the one remembered at start. After
    /// `Stop` or `Open` has bumped `_epoch`, only the remembered scope still identifies the
    /// dictation this panel began.
    /// </summary>
    void CancelDictationHere()
    {
        var controller = DictationFeature.Controller;
        if (IsDictatingHere || (_dictationScope is { } scope && controller.IsActiveIn(scope)))
            controller.Cancel();
        _dictationScope = null;
    }

    void ClearDictationNotice()
    {
        _dictationNoticeData = null;
        _dictationNotice?.Update(null);
    }

    /// <summary>
    /// An old notice is cleared before the gate, so a retry that is refused does not leave a stale
    /// card. `CanDictate` gets: whether the gateway is read-only, whether a client exists, whether
    /// a comment is being sent, whether dictation runs elsewhere, and whether it already runs here.
    /// </summary>
    void StartDictation()
    {
        ClearDictationNotice();
        var controller = DictationFeature.Controller;
        if (!KanbanCommentDraft.CanDictate(
                _store.ReadOnlyGateway,
                AppState.Client is not null,
                Sending(),
                controller.IsActive && !IsDictatingHere,
                IsDictatingHere))
            return;
        // The scope is remembered so `CancelDictationHere` can still find this dictation after the
        // epoch moves.
        _dictationScope = DictationScope;
        DictationFeature.StartDictation(DictationScope);
    }

    /// <summary>
    /// The controller may raise this off the UI thread, so the update is queued.
    /// </summary>
    void OnDictationChanged(DictationState state) =>
        _ui.TryEnqueue(() => SyncDictationUI(state));

    /// <summary>
    /// `active` is true only for dictation aimed at this exact scope. When it ends and a rebuild
    /// was deferred, the rebuild runs now, because `Typing` counts dictation as typing.
    /// </summary>
    void SyncDictationUI(DictationState state)
    {
        var active = state.TargetScope == DictationScope && state.IsActive;
        _dictationRow?.Update(state, active);
        UpdateCommentButtons();
        if (!active && _pendingRender && !Typing) Render();
    }

    /// <summary>
    /// The scope is checked twice: once on arrival, and again on the UI thread, because `Open` or
    /// `Stop` may have moved the epoch while the work was queued.
    /// </summary>
    void OnDictationCompleted(string scope, string text)
    {
        if (scope != DictationScope) return;
        _ui.TryEnqueue(() =>
        {
            if (scope != DictationScope) return;
            if (_commentBox is not null)
            {
                // With a comment field present, the transcript goes in at the caret and the draft
                // is read back from the field.
                DictationFeature.InsertAtCaret(_commentBox, text);
                _comment = KanbanCommentDraft.Normalize(_commentBox.Text);
                _commentBox.Focus(FocusState.Programmatic);
            }
            else
            {
                // Without a field, the text goes into the draft at its end position, with 0 as the
                // third argument. `Item1` of the returned pair is the new draft.
                var inserted = KanbanCommentDraft.InsertDictation(_comment, _comment.Length, 0, text).Item1;
                _comment = KanbanCommentDraft.Normalize(inserted);
            }
            UpdateCommentButtons();
        });
    }

    /// <summary>
    /// The notice is also stored, so a comment field that is built or re-created later can show it
    /// again through `Update(_dictationNoticeData)`.
    /// </summary>
    void OnDictationNoticePosted(string scope, MemoNotice notice)
    {
        if (scope != DictationScope) return;
        _ui.TryEnqueue(() =>
        {
            if (scope != DictationScope) return;
            _dictationNoticeData = notice;
            _dictationNotice?.Update(notice);
        });
    }

    void OnDictationNoticeAction(MemoNoticeAction action)
    {
        // The card is dismissed before acting, so a Retry that posts a new notice is not hidden
        // behind the old one.
        ClearDictationNotice();
        switch (action)
        {
            case MemoNoticeAction.OpenSettings:
                VoiceMemosFeature.OpenMicrophoneSettings();
                break;
            case MemoNoticeAction.VoiceSettings:
                SettingsWindows.Show("voice");
                break;
            case MemoNoticeAction.Retry:
                StartDictation();
                break;
        }
    }

    /// <summary>
    /// Any pending trailing refresh is dropped even when the panel was never subscribed.
    /// </summary>
    void StopLive()
    {
        CancelLiveRefresh();
        if (!_liveSubscribed) return;
        _store.LiveEvents -= OnLiveEvents;
        _liveSubscribed = false;
    }

    /// <summary>
    /// Runs on whatever thread the store raises events on. Batches for other boards are ignored.
    /// </summary>
    void OnLiveEvents(KanbanLiveBatch batch)
    {
        if (batch.Board != _store.Slug) return;
        // An empty id list counts as board-wide and always refreshes. Otherwise the batch matters
        // when it names this task or any task it waits on or holds up, because the link chips show
        // those tasks' states.
        bool related = batch.TaskIds.Count == 0
            || batch.TaskIds.Contains(_taskId)
            || (_detail is not null
                && (_detail.Parents.Any(batch.TaskIds.Contains)
                    || _detail.Children.Any(batch.TaskIds.Contains)));
        if (!related) return;
        _ui.TryEnqueue(MarkLiveRefresh);
    }

    /// <summary>
    /// The subscription is checked again on the UI thread, since `Stop` may have run between the
    /// event and this queued call.
    /// </summary>
    void MarkLiveRefresh()
    {
        if (!_liveSubscribed) return;
        _liveDirty = true;
        PumpLiveRefresh();
    }

    /// <summary>
    /// Clearing `_liveDirty` here means batches noted before an `Open` are not replayed for the new
    /// task.
    /// </summary>
    void CancelLiveRefresh()
    {
        _liveCoalesce?.Cancel();
        _liveCoalesce?.Dispose();
        _liveCoalesce = null;
        _liveDirty = false;
    }

    // Leading edge: the first batch starts immediately. Additional batches set
    // one dirty bit and arm a single trailing pass for the remaining window.
    void PumpLiveRefresh()
    {
        // Nothing to do without a pending batch. While a read runs, the dirty bit waits for that
        // read's `finally` to call back here.
        if (!_liveDirty || _liveRunning || !_liveSubscribed) return;
        long interval = (long)_store.Timing.EventCoalesce.TotalMilliseconds;
        long now = Environment.TickCount64;
        if (_lastLiveReadTick is { } previous && now - previous < interval)
        {
            // `Math.Max(1, ...)` keeps the delay positive when the window has all but run out.
            var remaining = TimeSpan.FromMilliseconds(Math.Max(1, interval - (now - previous)));
            _liveCoalesce?.Cancel();
            _liveCoalesce?.Dispose();
            var trailing = _liveCoalesce = new CancellationTokenSource();
            _ = WaitAndPumpLiveAsync(remaining, trailing);
            return;
        }

        _liveCoalesce?.Cancel();
        _liveCoalesce?.Dispose();
        _liveCoalesce = null;
        _liveDirty = false;
        _liveRunning = true;
        // The window is counted from when this read starts, not from when it ends.
        _lastLiveReadTick = now;
        _ = RunLiveRefreshAsync();
    }

    /// <summary>
    /// The delay is cancelled whenever a newer trailing wait replaces this one. A cancelled wait
    /// does nothing at all.
    /// </summary>
    async Task WaitAndPumpLiveAsync(TimeSpan wait, CancellationTokenSource cts)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(wait, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Only this wait's own token source is released. If a newer wait has already replaced it,
        // that one is left alone.
        if (ReferenceEquals(_liveCoalesce, cts))
        {
            _liveCoalesce.Dispose();
            _liveCoalesce = null;
        }
        PumpLiveRefresh();
    }

    /// <summary>
    /// Reads the task, and also the log when the Log tab is showing, since other tabs do not
    /// display it.
    /// </summary>
    async Task RunLiveRefreshAsync()
    {
        try
        {
            if (!_liveSubscribed) return;
            await ReadAsync();
            if (_feed == Feed.Log) await ReadLogAsync();
        }
        finally
        {
            // The flag is cleared and the pump is called again even after a failure, so batches
            // that arrived during the read get their own pass.
            _liveRunning = false;
            PumpLiveRefresh();
        }
    }

    /// <summary>
    /// The reference check keeps the handler from being attached twice to the same client.
    /// Switching clients moves the handler from the old client to the new one.
    /// </summary>
    void Watch(TaltedexClient? client)
    {
        if (ReferenceEquals(client, _watched)) return;
        if (_watched is not null) _watched.Rpc.StateChanged -= LinkChanged;
        _watched = client;
        if (client is not null) client.Rpc.StateChanged += LinkChanged;
    }

    /// <summary>
    /// Connection state feeds `AttachmentState`, which decides whether Add Attachment is offered,
    /// so any change triggers a rebuild.
    /// </summary>
    void LinkChanged(Taltedex.Core.Rpc.ConnectionState _) => _ui.TryEnqueue(Render);

    public void Reload() => _ = ReadAsync();

    /// <summary>
    /// Each pass reads the detail, then the log, then waits. On the Log tab the wait is 3 s while
    /// the task runs and 15 s otherwise. On other tabs it is `PollWhenLive` when live events flow,
    /// and 30 s when they do not.
    /// </summary>
    async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await ReadAsync();
            await ReadLogAsync();
            var wait = _feed == Feed.Log ? TimeSpan.FromSeconds(Running ? 3 : 15)
                : _store.EventsLive ? _store.Timing.PollWhenLive
                : TimeSpan.FromSeconds(30);
            // Cancellation ends the loop during its wait instead of surfacing as an error.
            try { await System.Threading.Tasks.Task.Delay(wait, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The context is taken before the await. If `_writes.Holds` rejects it afterwards, the answer
    /// belongs to an earlier task or epoch and is dropped without rendering.
    /// </summary>
    async Task ReadAsync()
    {
        var at = ((IKanbanDetailHost)this).Now;
        var wasRunning = Running;
        try
        {
            var detail = await _store.Api.TaskAsync(at.TaskId, at.Board);
            if (!_writes.Holds(at)) return;
            _detail = detail;
            _error = null;
            // A successful read from any source restarts the live coalescing window, so a poll
            // read just before a batch delays the live read.
            _lastLiveReadTick = Environment.TickCount64;
        }
        catch (Exception ex)
        {
            if (!_writes.Holds(at)) return;
            // A failure after a good load keeps the old detail silently. Only a panel with nothing
            // to show gets an error card.
            if (_detail is null) _error = KanbanRest.Reason(ex);
        }
        Render();

        // A task that just started running deserves the log's 3s cadence, and
        // one that just stopped does not keep it.
        if (Running != wasRunning && _poll is { } cts)
        {
            // This can cancel the very loop that called `ReadAsync`. That loop finishes its
            // current `ReadLogAsync`, then its delay throws on the cancelled token and it exits.
            // The check on `_poll` keeps a stopped panel from starting a loop.
            cts.Cancel();
            var fresh = _poll = new CancellationTokenSource();
            _ = RestartLogPollAsync(fresh.Token);
        }
    }

    /// <summary>
    /// The detail was just read by the caller, so only the log is read first. After that it waits,
    /// then reads both, at the same cadence as `PollAsync`.
    /// </summary>
    async Task RestartLogPollAsync(CancellationToken ct)
    {
        await ReadLogAsync();
        while (!ct.IsCancellationRequested)
        {
            var wait = _feed == Feed.Log ? TimeSpan.FromSeconds(Running ? 3 : 15)
                : _store.EventsLive ? _store.Timing.PollWhenLive
                : TimeSpan.FromSeconds(30);
            try { await System.Threading.Tasks.Task.Delay(wait, ct); }
            catch (OperationCanceledException) { break; }
            await ReadAsync();
            await ReadLogAsync();
        }
    }

    /// <summary>
    /// Failures are swallowed: the log keeps its last value, and the tab stays as it was.
    /// </summary>
    async Task ReadLogAsync()
    {
        var at = ((IKanbanDetailHost)this).Now;
        try
        {
            var fetched = await _store.Api.LogAsync(at.TaskId, at.Board);
            // Rebuilds only when the fetched value differs from the stored one and the context
            // still holds.
            if (_writes.Holds(at) && fetched != _log) { _log = fetched; Render(); }
        }
        catch (Exception) { }
    }

    // ---- Navigation between tasks. ----

    /// Open the task panel for `id` on the store's current board. Used by
    /// this panel's own cross-task links.
    void Open(string id)
    {
        // Dictation and its notice belong to the old task, so they are cancelled before `_taskId`
        // and `_epoch` move.
        CancelDictationHere();
        ClearDictationNotice();
        _taskId = id;
        // Both counters move. `_generation` counts only task switches, while `_epoch` also moves
        // on `Stop`. Writes and reads still in flight compare against these values and are
        // dropped.
        _generation++;
        _epoch++;
        _detail = null; _error = null; _editing = null; _estimate = null;
        _comment = "";
        _busy.Clear();
        _notice.Clear();
        _feed = Feed.Comments;
        _log = (false, "");
        // The draft and the field are emptied together, so the reused field cannot feed the old
        // task's text back into `_comment`.
        if (_commentBox is not null) _commentBox.Text = "";
        _pendingRender = false;
        CancelLiveRefresh();
        // The old task's content is removed at once, so the loading ring replaces it instead of
        // stale details.
        _page.Children.Clear();
        Render();
        // Restarts the poll loop under the new id. The live subscription stays, but
        // `CancelLiveRefresh` above dropped its pending work.
        Start();
    }

    void Show(string text) => _notice.Show(text);

    /// <summary>
    /// Hands a single step to the shared write flow, which owns busy keys, stale checks, alerts and
    /// re-reads.
    /// </summary>
    void Run(
        string key,
        Func<KanbanApi, string, Task> write,
        Action? done = null,
        KanbanDetailStep? next = null) =>
        _writes.Run(Step(key, write, done, next));

    /// <summary>
    /// `_store.Api` is captured when the step is built, while the board slug comes from the flow
    /// when the step runs. `done` runs after the write, and `next` chains a follow-up step.
    /// </summary>
    KanbanDetailStep Step(
        string key,
        Func<KanbanApi, string, Task> write,
        Action? done = null,
        KanbanDetailStep? next = null)
    {
        var api = _store.Api;
        return new(key, board => write(api, board), done, next);
    }

    // ---- IKanbanDetailHost: context + UI seams for the write flow. ----
    KanbanDetailContext IKanbanDetailHost.Now => new(_taskId, _store.Slug, _epoch);
    /// <summary>
    /// Counts only task switches through `Open`, unlike the epoch, which also moves on `Stop`.
    /// </summary>
    int IKanbanDetailHost.Opened => _generation;
    bool IKanbanDetailHost.ReadOnly => _store.ReadOnlyGateway;
    ISet<string> IKanbanDetailHost.Busy => _busy;
    void IKanbanDetailHost.Changed() => Render();
    void IKanbanDetailHost.Notice(string text) => Show(text);
    /// <summary>
    /// Shows a failure dialog over this panel; when `retry` is given, the dialog can run it again.
    /// </summary>
    Task IKanbanDetailHost.Alert(string title, string reason, Func<Task>? retry) =>
        PageKit.FailedAsync(XamlRoot, title, reason, retry);
    Task IKanbanDetailHost.ReadTask() => ReadAsync();
    Task IKanbanDetailHost.ReadBoard() => _store.ReadBoardAsync();
    void IKanbanDetailHost.Log(string text) => AppLog.Note("kanban", text);

    // ---- Writes. Each reads the server's answer and renders it. ----

    void Move(string to)
    {
        var task = Task;
        if (task is null || to == task.Status) return;
        if (KanbanModel.IsLocked(to)) { Show(KanbanModel.LockedReason(to)); return; }
        var id = task.Id;
        // The id is copied out of `task` so the write targets this task even if `_detail` is
        // replaced before the step runs.
        Run("move", (api, board) => api.PatchAsync(id, new() { ["status"] = to }, board));
    }

    void Assign(string profile)
    {
        var task = Task;
        // A missing assignee compares as "", which is also what the Nobody menu item sends, so
        // choosing Nobody on an unassigned task does nothing.
        if (task is null || profile == (task.Assignee ?? "")) return;
        var id = task.Id;
        Run("assign", (api, board) => api.ReassignAsync(id, profile, board));
    }

    void SetPriority(int value)
    {
        var task = Task;
        // A missing priority counts as 0, so choosing None on a task without one sends nothing.
        if (task is null || value == (task.Priority ?? 0)) return;
        var id = task.Id;
        Run("priority", (api, board) => api.PatchAsync(id, new() { ["priority"] = value }, board));
    }

    void SaveBody()
    {
        // The draft is captured now, so typing after Save is not part of this write. `done` leaves
        // edit mode.
        if (Task is not { } task || _editing is not string text) return;
        var id = task.Id;
        Run("body", (api, board) => api.PatchAsync(id, new() { ["body"] = text }, board),
            () => _editing = null);
    }

    void SendComment(bool requeue)
    {
        // Refused while dictation runs here, when there is no task, or when `CanSend` rejects the
        // draft or a send is already running.
        if (Task is not { } task || IsDictatingHere || !KanbanCommentDraft.CanSend(_comment, Sending())) return;
        var body = KanbanCommentDraft.Body(_comment);
        var id = task.Id;
        // The busy key is "requeue" or "comment", and `Sending()` checks both. With requeue, a
        // "restart" reclaim step is chained after the comment, and its notice confirms both.
        Run(requeue ? "requeue" : "comment", (api, board) => api.CommentAsync(id, body, board),
            () =>
            {
                // The draft and the field are cleared together, so the next `CommentBoxOnce`
                // cannot restore the sent text.
                _comment = "";
                if (_commentBox is not null) _commentBox.Text = "";
            },
            requeue
                ? Step("restart", (api, board) => api.ReclaimAsync(id, board),
                    () => Show("Note posted. The task starts again with it."))
                : null);
    }

    void Reclaim()
    {
        var task = Task;
        if (task is null) return;
        var id = task.Id;
        Run("reclaim", (api, board) => api.ReclaimAsync(id, board));
    }

    /// <summary>
    /// `said` is filled by the write and copied into `_estimate` by `done`. The button then shows
    /// the answer instead of its label.
    /// </summary>
    void RunEstimate()
    {
        if (Task is not { } task) return;
        var id = task.Id;
        string? said = null;
        Run("estimate", async (api, board) => said = await api.EstimateAsync(id, board),
            () => _estimate = said);
    }

    void CopyText(string text, string what)
    {
        PageKit.Copy(text);
        Show(KanbanCopy.Copied(what));
    }

    /// <summary>
    /// A cancelled prompt (null) or blank input does nothing. "7" sets priority 7, while "-1" or
    /// "2.5" shows the whole-number notice and sends nothing.
    /// </summary>
    async Task AskPriorityAsync()
    {
        if (Task is not { } task) return;
        var entered = (await PageKit.PromptAsync(
            XamlRoot, "Priority", "Higher numbers are picked up first.",
            (task.Priority ?? 0).ToString(), "Set", "0"))?.Trim();
        if (string.IsNullOrEmpty(entered)) return;
        if (!int.TryParse(entered, out var value) || value < 0)
        {
            Show("Priority is a whole number, 0 or more");
            return;
        }
        SetPriority(value);
    }

    // ---- Attachments. Pick, then upload with progress. ----

    KanbanAttachmentState AttachmentState()
    {
        var client = AppState.Client;
        return new(
            Task?.Id, _store.Slug, _epoch, _store.ReadOnlyGateway,
            client is not null && client.AccountId == _store.AccountId
                && client.Rpc.State == Taltedex.Core.Rpc.ConnectionState.Open,
            _busy.Contains("upload"));
    }

    /// <summary>
    /// The flow picks, then uploads. Its outcome is mapped to an action that runs at once: a notice
    /// for a read-only gateway, a rebuild when no window exists, a log note when the task or board
    /// changed during the pick, and nothing otherwise.
    /// </summary>
    async Task AddAttachmentAsync(KanbanAttachmentSource source) => (await _attach.RunAsync(
        source,
        choice => PickAsync(choice),
        async (target, pick) => await UploadAsync(target, pick)) switch
    {
        KanbanAttachmentOutcome.ReadOnly => (Action)(() => Show(
            "Changes are off for this gateway.")),
        KanbanAttachmentOutcome.Cancelled => Render,
        KanbanAttachmentOutcome.ContextChanged => () => AppLog.Note("kanban",
            "attachment pick dropped: the task or board changed"),
        _ => () => { },
    })();

    /// The picker belongs to the app's main window.
    async Task<KanbanAttachmentPick?> PickAsync(KanbanAttachmentChoice choice)
    {
        // Without a main window there is nothing to attach the picker to, so the pick yields null.
        if (App.Window is not { } window) return null;
        var picker = new FileOpenPicker(window.AppWindow.Id)
        {
            ViewMode = choice.Thumbnails ? PickerViewMode.Thumbnail : PickerViewMode.List,
            SuggestedStartLocation = choice.Start == KanbanPickerStart.PicturesLibrary
                ? PickerLocationId.PicturesLibrary
                : PickerLocationId.DocumentsLibrary,
        };
        foreach (var type in choice.FileTypes) picker.FileTypeFilter.Add(type);
        try
        {
            var file = await picker.PickSingleFileAsync();
            // Null when the user cancels or the file has no usable path. Picker failures are
            // logged and also yield null.
            return file?.Path is not { Length: > 0 }
                ? null
                : new KanbanAttachmentPick(file!.Path, Path.GetFileName(file.Path));
        }
        catch (Exception ex) { AppLog.Error("kanban", ex); return null; }
    }

    /// <summary>
    /// "upload" goes into `_busy` before the try, so both exits reach `FinishUpload`. `epoch` pins
    /// the context the upload was started for.
    /// </summary>
    async Task<bool> UploadAsync(KanbanAttachmentTarget target, KanbanAttachmentPick pick)
    {
        var epoch = target.Epoch;
        _busy.Add("upload");
        try
        {
            // The file size seeds the starting progress. A file that vanished since the pick makes
            // `FileInfo.Length` throw, which ends in the failure dialog below.
            _uploadProgress = KanbanAttachmentFlow.StartProgress(new FileInfo(pick.Path).Length);
            Render();

            await _store.Api.AddAttachmentAsync(
                target.TaskId,
                pick.Path,
                KanbanAttachmentUpload.SendName(pick.Name),
                target.Board,
                progress: (sent, total) => _ui.TryEnqueue(() =>
                {
                    // A re-opened panel has a new epoch; late progress from
                    // the old one is dropped.
                    if (epoch == _epoch && _uploadProgress is not null
                        && KanbanAttachmentFlow.Fraction(sent, total) is { } value) _uploadProgress = value;
                    else return;
                    Render();
                }));

            // Clears the busy key and the bar before the re-read, so the rebuilt list offers Add
            // again.
            FinishUpload(epoch);
            // A panel that was stopped or switched during the upload gets no re-read and no
            // notice.
            if (epoch != _epoch) return true;
            await ReadAsync();
            Show("Attachment Added");
            return true;
        }
        catch (Exception ex)
        {
            FinishUpload(epoch);
            // `gone` marks a failure that means the task or board no longer exists. In that case
            // both are re-read after the dialog, so the panel and board reflect it.
            var (reason, gone) = KanbanAttachmentFlow.Reason(ex);
            // Only the extension is logged, never the file name.
            AppLog.Note("kanban", "attachment failed (" + Path.GetExtension(pick.Name) + ")");
            if (epoch != _epoch) return false;
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Add Attachment", reason);
            if (gone)
            {
                await ReadAsync();
                await _store.ReadBoardAsync();
            }
            return false;
        }
    }

    /// <summary>
    /// A finish for an older epoch leaves the busy set and bar alone; `Open` or `Stop` already
    /// cleared those.
    /// </summary>
    void FinishUpload(int epoch)
    {
        if (epoch != _epoch) return;
        _busy.Remove("upload");
        _uploadProgress = null;
        Render();
    }

    async Task OpenAttachmentAsync(KanbanAttachment attachment)
    {
        var key = "attachment-" + attachment.Id;
        // `HashSet.Add` returns false when this attachment is already downloading, so a second
        // click is ignored.
        if (!_busy.Add(key)) return;
        var at = ((IKanbanDetailHost)this).Now;
        Render();
        try
        {
            // Files land under `AppPaths.Root` in "kanban-files/<attachment id>/". The name goes
            // through `SendName`, and "attachment" is used when that yields nothing.
            var folder = Path.Combine(AppPaths.Root, "kanban-files", attachment.Id);
            Directory.CreateDirectory(folder);
            var name = KanbanAttachmentUpload.SendName(attachment.Filename);
            var path = Path.Combine(folder, name is { Length: > 0 } ? name : "attachment");
            await _store.Api.AttachmentAsync(attachment.Id, at.Board, path);
            // Hands the downloaded file to the system's default app for its type.
            await Launcher.LaunchFileAsync(await StorageFile.GetFileFromPathAsync(path));
        }
        catch (Exception ex)
        {
            // Errors are shown only if the panel still shows the same task context.
            if (_writes.Holds(at)) Show(KanbanRest.Reason(ex));
        }
        finally { _busy.Remove(key); Render(); }
    }

    // ---- Rendering. ----

    MenuFlyout MoreMenu()
    {
        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            if (Task is not { } task) return;
            // An untitled task copies its id, matching the title shown on the page.
            menu.Items.Add(MenuItem("Copy Title", "\uE8C8", () =>
                CopyText(task.Title.Length == 0 ? task.Id : task.Title, "title")));
            menu.Items.Add(MenuItem("Copy Task ID", "\uE8C8", () => CopyText(task.Id, "task ID")));
            menu.Items.Add(new MenuFlyoutSeparator());
            // Archive and delete go through the board page, which owns confirmation and closing
            // the panel.
            menu.Items.Add(MenuItem("Archive", "\uE7B8", () => _ = _board.ArchiveAsync(task)));
            var delete = MenuItem("Delete", "\uE74D", () => _ = _board.ConfirmDeleteAsync(task));
            delete.Foreground = PageKit.Critical;
            menu.Items.Add(delete);
        };
        return menu;
    }

    /// <summary>
    /// `glyph` may be null, as for "Other Number…", which gets no icon.
    /// </summary>
    static MenuFlyoutItem MenuItem(string text, string? glyph, Action run)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (glyph is not null) item.Icon = new FontIcon { Glyph = glyph };
        item.Click += (_, _) => run();
        return item;
    }

    /// True while keyboard focus is in a text box the user is typing in.
    /// Rebuilding over it would move the caret and eat keystrokes.
    bool Typing
    {
        get
        {
            // Any focus state except `Unfocused` counts, including programmatic focus after a
            // dictation insert.
            if (_commentBox is not null && _commentBox.FocusState != FocusState.Unfocused) return true;
            if (_bodyBox is not null && _bodyBox.FocusState != FocusState.Unfocused) return true;
            return IsDictatingHere;
        }
    }

    /// <summary>
    /// Rebuilds the whole page from `_detail` and the panel's state, in a fixed order from the
    /// status button down to the estimate link.
    /// </summary>
    void Render()
    {
        // The deferral applies only once a page is on screen. The first load, or an error, always
        // renders.
        if (Typing && _detail is not null && _page.Children.Count > 0)
        {
            // The rebuild waits until the box lets go.
            _pendingRender = true;
            UpdateCommentButtons();
            return;
        }

        _pendingRender = false;
        // The editor reference is dropped so `Typing` ignores a box that is no longer shown.
        // `Description` sets it again if editing continues.
        _bodyBox = null;
        _page.Children.Clear();

        if (_detail is not { } detail)
        {
            if (_error is { } fail)
            {
                // A failed load is not a spinner that never resolves.
                var stack = new StackPanel { Spacing = 4 };
                stack.Children.Add(PageKit.Text("Couldn’t Load This Task", 14));
                stack.Children.Add(PageKit.Text("Check your connection, then try again.", 12, color: PageKit.Critical));
                stack.Children.Add(PageKit.Text(fail, 12, color: PageKit.Secondary));
                _page.Children.Add(PageKit.Card(stack));
            }
            else
            {
                var rest = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new(0, 40, 0, 0),
                };
                rest.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18 });
                rest.Children.Add(PageKit.Text("Loading…", 14, color: PageKit.Secondary));
                _page.Children.Add(rest);
            }
            return;
        }

        var task = detail.Task;
        // One `now` for the whole rebuild keeps every relative time on the page consistent.
        var now = DateTimeOffset.Now;

        _page.Children.Add(StatusButton(task));

        // Selectable, so it can be quoted elsewhere.
        var title = PageKit.Text(task.Title.Length == 0 ? task.Id : task.Title, 20, bold: true);
        title.IsTextSelectionEnabled = true;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        AutomationProperties.SetAutomationId(title, "kanban.task.title");
        _page.Children.Add(title);

        if (KanbanModel.MadeLine(task, now, PageKit.BotName) is { } made)
            _page.Children.Add(PageKit.Text(made, 13, color: PageKit.Secondary));

        NowBlock(task, now);

        // The spinner shows while that write runs; the value button stays usable.
        _page.Children.Add(FactRow("Assigned To", AssignButton(task), _busy.Contains("assign")));
        _page.Children.Add(FactRow("Priority", PriorityButton(task), _busy.Contains("priority")));

        if (detail.Parents.Count > 0)
        {
            _page.Children.Add(PageKit.Header("Waiting On"));
            _page.Children.Add(Links(detail.Parents, detail));
        }

        if (detail.Children.Count > 0)
        {
            _page.Children.Add(PageKit.Header("Holding Up"));
            _page.Children.Add(Links(detail.Children, detail));
        }

        // Only a non-empty result gets its own section.
        if (task.Result is { Length: > 0 } result)
        {
            _page.Children.Add(PageKit.Header("Result"));
            _page.Children.Add(Folded(result, KanbanTextPart.Result));
        }

        Description(task);

        // While the task runs, the working card shows the latest update instead.
        if (!Running && KanbanModel.LatestUpdate(task) is { } latest)
        {
            _page.Children.Add(PageKit.Header("Latest Update"));
            _page.Children.Add(Folded(latest, KanbanTextPart.LatestUpdate));
        }

        if (task.LastFailureError is { Length: > 0 } failure)
        {
            _page.Children.Add(PageKit.Header("Last Error"));
            var text = PageKit.Text(failure, 12, color: PageKit.Critical);
            text.FontFamily = new FontFamily("Consolas");
            text.IsTextSelectionEnabled = true;
            _page.Children.Add(PageKit.TintedCard(text, PageKit.Red, 10));
        }

        // The tabs and comment field come before attachments and details, so conversation stays
        // near the top.
        History(detail, now);

        // A null list hides the section. An empty list still shows it, with the Add button and a
        // hint.
        if (detail.Attachments is { } attached) Attachments(attached);
        Details(task);

        // Estimating asks a model; the button says what it did.
        var estimate = new HyperlinkButton
        {
            Content = _estimate ?? (_busy.Contains("estimate") ? "Estimating…" : "Estimate Effort"),
            IsEnabled = !_busy.Contains("estimate") && _estimate is null,
            Margin = new(0, 8, 0, 0),
        };
        estimate.Click += (_, _) => RunEstimate();
        _page.Children.Add(estimate);
        if (_estimate is null)
            _page.Children.Add(PageKit.Text(
                "Asks a model for a rough size of the work.", 12, color: PageKit.Secondary));
    }

    /// <summary>
    /// Builds a pill-shaped drop-down whose menu lists the columns the task may move to, with the
    /// current one checked.
    /// </summary>
    FrameworkElement StatusButton(KanbanTask task)
    {
        // Every column except `archived`. The set comes from the board's own
        // columns; locked ones are left out unless the task is already there.
        var columns = _store.Board?.Columns.Select(c => c.Name).Where(n => n != "archived")
            ?? KanbanModel.StatusOrder;
        // For example, a task already in a locked column still sees that column listed and
        // checked, but cannot pick any other locked one.
        var choosable = columns.Where(n => n == task.Status || !KanbanModel.IsLocked(n));

        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        label.Children.Add(PageKit.Dot(PageKit.Tone(task.Status)));
        label.Children.Add(PageKit.Text(KanbanModel.Label(task.Status), 13, true, null, false));

        var menu = new MenuFlyout();
        foreach (var name in choosable)
        {
            var item = new RadioMenuFlyoutItem
            {
                Text = KanbanModel.Label(name),
                IsChecked = name == task.Status,
                GroupName = "status",
            };
            item.Click += (_, _) => Move(name);
            menu.Items.Add(item);
        }

        // One status color at rising opacities for rest, hover and pressed. It is set as local
        // resources so only this button's theme brushes change.
        var chip = PageKit.Tone(task.Status);
        var wash = new SolidColorBrush(chip) { Opacity = 0.13 };
        var washHigh = new SolidColorBrush(chip) { Opacity = 0.20 };
        var washPressed = new SolidColorBrush(chip) { Opacity = 0.26 };
        var border = new SolidColorBrush(chip) { Opacity = 0.30 };
        var borderHigh = new SolidColorBrush(chip) { Opacity = 0.44 };

        var button = new DropDownButton
        {
            Content = label,
            Flyout = menu,
            IsEnabled = !_busy.Contains("move"),
            CornerRadius = new(14),
            Background = wash,
            BorderBrush = border,
            BorderThickness = new(1),
        };
        button.Resources["ButtonBackgroundPointerOver"] = washHigh;
        button.Resources["ButtonBackgroundPressed"] = washPressed;
        button.Resources["ButtonBorderBrushPointerOver"] = borderHigh;
        button.Resources["ButtonBorderBrushPressed"] = borderHigh;
        AutomationProperties.SetName(button, "Status: " + KanbanModel.Label(task.Status) + ". Change");
        AutomationProperties.SetAutomationId(button, "kanban.task.status");
        return button;
    }

    // ---- Now: what is happening with this task, and what can be done. ----

    void NowBlock(KanbanTask task, DateTimeOffset now)
    {
        // The quick move is offered only when the model names one and its target is not locked.
        var quick = KanbanModel.QuickMove(task.Status) is { } p && !KanbanModel.IsLocked(p.Status)
            ? p : ((string Move, string Label)?)null;
        var diagnostics = task.Diagnostics ?? [];
        // A ready task with no one assigned and no default bot will not start.
        var quietCase =
            task.Status == "ready"
            && task.Assignee is null
            && _store.Fallback.Length == 0;

        if (task.Status == "running")
            _page.Children.Add(WorkingCard(task, now));

        // A blocked task should say so even when no rule fired — the rule only
        // exists for tasks the system stopped, and a human blocks one too.
        if (diagnostics.Count == 0 && task.Status == "blocked")
            _page.Children.Add(Callout("warning",
                KanbanModel.BlockReason(task.BlockKind),
                "The bot stopped and is waiting. Add a comment with what it needs, then unblock it.",
                [], quick));

        for (var i = 0; i < diagnostics.Count; i++)
        {
            var diag = diagnostics[i];
            // Only reclaim, unblock and CLI-hint actions become buttons. An unblock is dropped
            // when the quick move already goes to "ready", so two buttons never do the same move.
            var actions = diag.Actions.Where(a => a.Kind is "reclaim" or "unblock" or "cli_hint"
                && !(a.Kind == "unblock" && quick?.Move == "ready")).ToList();
            // A repeated diagnostic shows its count, e.g. "Stalled ×3" when `Count` is 3. Only the
            // first callout carries the quick-move button.
            _page.Children.Add(Callout(diag.Severity,
                diag.Title + (diag.Count > 1 ? $" ×{diag.Count}" : ""),
                diag.Detail, actions, i == 0 ? quick : null));
        }

        if (quietCase)
            _page.Children.Add(Callout(
                "warning", "Won’t Run Yet",
                "No one is assigned and this board has no default bot. Assign it to a bot below.",
                [], null));

        // Callouts already carry the quick move when diagnostics exist or the task is blocked, so
        // the stand-alone button appears only in the calm case. The return skips the status line
        // below.
        if (quick is not null && diagnostics.Count == 0 && task.Status != "blocked")
        {
            if (task.Status == "done" && task.CompletedAt is { } finished)
            {
                // Done reads as a finished result, not as "nothing is wrong".
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.Children.Add(new FontIcon { Glyph = "\uE930", FontSize = 22, Foreground = PageKit.Success });
                var words = new StackPanel { Spacing = 2 };
                words.Children.Add(PageKit.Text("Finished", 13, bold: true));
                words.Children.Add(PageKit.Text(
                    KanbanModel.When(finished, null), 12, color: PageKit.Secondary));
                Grid.SetColumn(words, 1);
                row.Children.Add(words);
                var result = PrimaryButton(quick.Value, false);
                Grid.SetColumn(result, 2);
                row.Children.Add(result);
                _page.Children.Add(PageKit.TintedCard(row, PageKit.Green));
            }
            else
            {
                // The status line is given no bot name here, unlike the fallback line below.
                if (KanbanModel.StatusLine(task.Status, null) is { Length: > 0 } said)
                    _page.Children.Add(PageKit.Text(said, 13, color: PageKit.Secondary));
                _page.Children.Add(PrimaryButton(quick.Value, prominent: true));
            }
            return;
        }

        // The last resort: with no quick move, no callout and no working card, a plain status line
        // still says where the task stands.
        if (quick is null && task.Status != "running"
            && diagnostics.Count == 0 && !quietCase
            && KanbanModel.StatusLine(task.Status, task.Assignee is null ? null : PageKit.BotName(task.Assignee))
                is { Length: > 0 } line)
            _page.Children.Add(PageKit.Text(line, 13, color: PageKit.Secondary));
    }

    /// <summary>
    /// While any move runs, the label reads "Moving…" and the button is disabled, across every
    /// callout that shows it.
    /// </summary>
    Button PrimaryButton((string Move, string Label) move, bool prominent)
    {
        var button = PageKit.Push(_busy.Contains("move") ? "Moving…" : move.Label, () => Move(move.Move), prominent);
        button.IsEnabled = !_busy.Contains("move");
        button.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(button, "kanban.task.primary");
        return button;
    }

    /// <summary>
    /// The green card shown while the task runs: the bot's face, who is working, how long, a
    /// spinner, and the latest update under a divider.
    /// </summary>
    FrameworkElement WorkingCard(KanbanTask task, DateTimeOffset now)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        if (task.Assignee is not null)
        {
            var badge = PageKit.Face(task.Assignee, 40);
            badge.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(badge);
        }
        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(PageKit.Text(KanbanCopy.WorkingOnIt(task.Assignee is null ? null : PageKit.BotName(task.Assignee)), 13, bold: true));
        var since = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
        };
        since.Children.Add(PageKit.Dot(PageKit.Green, 6));
        // Time is counted from the current run's start, falling back to the task's first start.
        since.Children.Add(PageKit.Text(KanbanCopy.SoFar(
            KanbanModel.RunningFor(task.CurrentRunStartedAt ?? task.StartedAt, now)),
            12, bold: true, color: PageKit.Success));
        words.Children.Add(since);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var spinner = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
        Grid.SetColumn(spinner, 2);
        row.Children.Add(spinner);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(row);
        if (KanbanModel.LatestUpdate(task) is { } update)
        {
            // The latest update, under a divider.
            stack.Children.Add(new Border
            {
                Height = 1, Background = PageKit.Brush("DividerStrokeColorDefaultBrush"),
            });
            stack.Children.Add(PageKit.Text("Latest Update", 12, bold: true, color: PageKit.Secondary));
            stack.Children.Add(Folded(update, KanbanTextPart.WorkingUpdate));
        }

        var card = PageKit.TintedCard(stack, PageKit.Green);
        AutomationProperties.SetAutomationId(card, "kanban.task.working");
        return card;
    }

    /// <summary>
    /// `severity` "error" paints red; any other value paints orange. `primary` adds the quick-move
    /// button ahead of the diagnostic's own actions.
    /// </summary>
    FrameworkElement Callout(
        string severity, string title, string detail,
        IReadOnlyList<KanbanDiagnosticAction> actions, (string Move, string Label)? primary)
    {
        var tone = severity == "error" ? PageKit.Red : PageKit.Orange;
        var mark = severity == "error" ? PageKit.Critical : PageKit.Caution;
        var stack = new StackPanel { Spacing = 8 };

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(new FontIcon
        {
            Glyph = severity == "error" ? "\uEA39" : "\uE7BA",
            FontSize = 14,
            Foreground = mark,
        });
        heading.Children.Add(PageKit.Text(title, 13, bold: true, color: mark));
        stack.Children.Add(heading);

        if (detail.Length > 0)
        {
            // For example, a 250-character detail first shows 180 characters plus "…", and the
            // toggle swaps in the full text. `open` lives per callout and resets on each rebuild.
            const int fold = 180;
            bool open = false;
            // A reason can run long; shown whole it would push everything else
            // off the panel, so it folds.
            var body = PageKit.Text(detail.Length > fold ? detail[..fold] + "…" : detail, 13);
            stack.Children.Add(body);
            if (detail.Length > fold)
            {
                var toggle = new HyperlinkButton
                {
                    Content = "Show More",
                    Padding = new(0),
                };
                toggle.Click += (_, _) =>
                {
                    open = !open;
                    body.Text = open ? detail : detail[..fold] + "…";
                    toggle.Content = open ? "Show Less" : "Show More";
                };
                stack.Children.Add(toggle);
            }
        }

        if (primary is not null || actions.Count > 0)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (primary is { } move) row.Children.Add(PrimaryButton(move, prominent: true));
            foreach (var action in actions)
            {
                // A CLI hint names its command in the label, so the user knows what will be
                // copied.
                var label = action.Kind == "cli_hint" && action.Command is not null
                    ? action.Label + " (Copies " + action.Command + ")"
                    : action.Label;
                row.Children.Add(PageKit.Push(label, () =>
                {
                    switch (action.Kind)
                    {
                        case "reclaim": Reclaim(); break;
                        case "unblock": Move("ready"); break;
                        // Covers cli_hint: it copies the command, or the label when there is no
                        // command.
                        default: CopyText(action.Command ?? action.Label, "command"); break;
                    }
                }));
            }
            stack.Children.Add(row);
        }

        return PageKit.TintedCard(stack, tone);
    }

    /// <summary>
    /// Three columns: the label, a spinner while `busy`, and the value. The middle column is Auto,
    /// so it takes no width when empty.
    /// </summary>
    static FrameworkElement FactRow(string label, FrameworkElement value, bool busy)
    {
        var row = new Grid { ColumnSpacing = 12, Margin = new(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var key = PageKit.Text(label, 13, color: PageKit.Secondary);
        key.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(key);
        if (busy)
        {
            var spinner = new ProgressRing { IsActive = true, Width = 12, Height = 12 };
            Grid.SetColumn(spinner, 1);
            row.Children.Add(spinner);
        }
        Grid.SetColumn(value, 2);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// The "nobody" wording names the board's fallback bot when one is set. The menu lists every
    /// profile, plus a nobody item that sends "".
    /// </summary>
    FrameworkElement AssignButton(KanbanTask task)
    {
        var nobody = KanbanModel.NobodyWords(_store.Fallback.Length == 0 ? "" : PageKit.BotName(_store.Fallback));
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (task.Assignee is { } who)
        {
            var badge = PageKit.Face(who, 18);
            badge.VerticalAlignment = VerticalAlignment.Center;
            label.Children.Add(badge);
        }
        label.Children.Add(PageKit.Text(task.Assignee is null ? nobody : PageKit.BotName(task.Assignee), 13, false, null, false));

        var menu = new MenuFlyout();
        foreach (var profile in _store.Profiles)
        {
            var name = profile.Name;
            var item = new RadioMenuFlyoutItem
            {
                Text = PageKit.BotName(name),
                IsChecked = name == task.Assignee,
                GroupName = "assign",
            };
            item.Click += (_, _) => Assign(name);
            menu.Items.Add(item);
        }
        var none = new RadioMenuFlyoutItem
        {
            Text = nobody, IsChecked = task.Assignee is null, GroupName = "assign",
        };
        none.Click += (_, _) => Assign("");
        menu.Items.Add(none);

        var button = new DropDownButton { Content = label, Flyout = menu };
        AutomationProperties.SetName(button,
            "Assigned To: " + (task.Assignee is null ? nobody : PageKit.BotName(task.Assignee)) + ". Change");
        AutomationProperties.SetAutomationId(button, "kanban.task.assign");
        return button;
    }

    FrameworkElement PriorityButton(KanbanTask task)
    {
        var priority = task.Priority ?? 0;
        var menu = new MenuFlyout();
        // Presets plus the current value, deduplicated and sorted. A priority of 7 gives 0, 1, 2,
        // 3, 5, 7, 10, and 0 is shown as "None".
        foreach (var value in new[] { 0, 1, 2, 3, 5, 10, priority }.Distinct().Order())
        {
            var item = new RadioMenuFlyoutItem
            {
                Text = value == 0 ? "None" : value.ToString(),
                IsChecked = value == priority,
                GroupName = "priority",
            };
            item.Click += (_, _) => SetPriority(value);
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(MenuItem("Other Number…", null, () => _ = AskPriorityAsync()));

        var label = priority == 0
            ? (object)"None"
            : new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    new FontIcon
                    {
                        // The icon turns to the caution color at priority 3 and above.
                        Glyph = "\uE7C1", FontSize = 12,
                        Foreground = priority >= 3 ? PageKit.Caution : PageKit.Secondary,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    PageKit.Text(priority.ToString(), 13, false, null, false),
                },
            };

        var button = new DropDownButton { Content = label, Flyout = menu };
        ToolTipService.SetToolTip(button, "Priority · Higher Goes First");
        AutomationProperties.SetName(button, "Priority: " + (priority == 0 ? "None" : priority.ToString())
            + ", higher goes first. Change");
        AutomationProperties.SetAutomationId(button, "kanban.task.priority");
        return button;
    }

    /// Linked tasks, each a button that opens it here.
    FrameworkElement Links(IReadOnlyList<string> ids, KanbanTaskDetail detail)
    {
        var stack = new StackPanel { Spacing = 2 };
        foreach (var id in ids)
        {
            // The board's own copy gives the status color. A task missing from the loaded board
            // gets a gray dot and no chip.
            var linked = _store.Board?.Task(id);
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(PageKit.Dot(linked is null ? PageKit.Rgb(142, 142, 147) : PageKit.Tone(linked.Status)));
            // Prefers the title sent with the detail, then the board's copy, then the bare id.
            var title = PageKit.Text(detail.LinkTitles.GetValueOrDefault(id) ?? linked?.Title ?? id, 13);
            title.MaxLines = 2;
            Grid.SetColumn(title, 1);
            row.Children.Add(title);
            if (linked is not null)
            {
                var chip = new Border
                {
                    Child = PageKit.Text(KanbanModel.Label(linked.Status), 11.5, true, PageKit.StatusBrush(linked.Status), false),
                    CornerRadius = new(10),
                    Padding = new(7, 2, 7, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(PageKit.Tone(linked.Status)) { Opacity = 0.12 },
                };
                Grid.SetColumn(chip, 2);
                row.Children.Add(chip);
            }
            var target = id;
            var button = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Style = PageKit.Style("QuietButtonStyle"),
            };
            button.Click += (_, _) => Open(target);
            stack.Children.Add(button);
        }
        return PageKit.Card(stack, padding: 4);
    }

    /// Height of one folded line.
    const double FoldLineHeight = 21;

    /// <summary>
    /// Renders markdown into a height-capped window with a Show More/Show Less toggle that appears
    /// only when the content overflows.
    /// </summary>
    static FrameworkElement Folded(string text, KanbanTextPart part)
    {
        double fold = KanbanText.FoldLines(part) * FoldLineHeight;
        var stack = new StackPanel { Spacing = 4 };

        var body = new StackPanel();
        MarkdownRenderer.Render(KanbanText.Markdown(text), body);

        // The body sits in a window capped at the fold height, so a long
        // result cannot push the rest of the panel out of the way.
        var window = new ScrollViewer
        {
            Content = body,
            MaxHeight = fold,
            IsTabStop = false,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The id is derived from the part name in lower case, e.g. ".result".
        AutomationProperties.SetAutomationId(window, "kanban.task.text." + part.ToString().ToLowerInvariant());
        stack.Children.Add(window);

        var toggle = new HyperlinkButton
        {
            Content = "Show More",
            Padding = new(0),
            Visibility = Visibility.Collapsed,
        };
        toggle.Click += (_, _) =>
        {
            // `expanded` is true when the window is currently capped, so the click lifts the cap.
            // The next click restores it and scrolls back to the top, so the visible lines are the
            // first ones.
            var expanded = !double.IsPositiveInfinity(window.MaxHeight);
            window.MaxHeight = expanded ? double.PositiveInfinity : fold;
            toggle.Content = expanded ? "Show Less" : "Show More";
            if (!expanded) window.ChangeView(null, 0, null, true);
        };

        // The toggle only earns its place when there is something past the fold.
        body.SizeChanged += (_, _) =>
        {
            // The toggle stays visible while expanded, and appears when folded only if the body is
            // more than one pixel taller than the cap; that pixel absorbs rounding.
            toggle.Visibility = double.IsPositiveInfinity(window.MaxHeight)
                || body.ActualHeight > fold + 1 ? Visibility.Visible : Visibility.Collapsed;
        };
        stack.Children.Add(toggle);
        return stack;
    }

    /// <summary>
    /// Adds the description header with Edit, or with Cancel and Save, followed by either the
    /// editor or the folded text.
    /// </summary>
    void Description(KanbanTask task)
    {
        var header = new Grid();
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(PageKit.Header("Description"));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Bottom,
        };
        if (_editing is null)
        {
            // Edit is offered only for a non-empty body. An empty body gets the "Add a
            // Description" link below instead.
            if ((task.Body ?? "").Length > 0)
            {
                var copy = PageKit.Quiet("Edit", () =>
                {
                    _editing = task.Body ?? "";
                    Render();
                });
                AutomationProperties.SetAutomationId(copy, "kanban.task.edit");
                buttons.Children.Add(copy);
            }
        }
        else
        {
            var cancel = PageKit.Quiet("Cancel", () => { _editing = null; Render(); });
            AutomationProperties.SetAutomationId(cancel, "kanban.task.cancel");
            buttons.Children.Add(cancel);
            var save = PageKit.Push("Save", SaveBody, true);
            // Save is disabled while the body write runs. Cancel stays usable.
            save.IsEnabled = !_busy.Contains("body");
            buttons.Children.Add(save);
        }
        Grid.SetColumn(buttons, 1);
        header.Children.Add(buttons);
        _page.Children.Add(header);

        if (_editing is not null)
        {
            var box = new TextBox
            {
                AcceptsReturn = true, Text = _editing, TextWrapping = TextWrapping.Wrap,
                Height = 180,
            };
            _bodyBox = box;
            // Running the deferred rebuild on focus loss lets live updates catch up once the user
            // leaves the box.
            box.LostFocus += (_, _) => { if (_pendingRender) Render(); };
            AutomationProperties.SetName(box, "Description");
            AutomationProperties.SetAutomationId(box, "kanban.task.body");
            // Every keystroke goes into `_editing`, so a rebuild that re-creates the box keeps the
            // typed text.
            box.TextChanged += (_, _) => _editing = box.Text;
            var save = new KeyboardAccelerator { Key = VirtualKey.Enter, Modifiers = VirtualKeyModifiers.Control };
            save.Invoked += (_, e) => { e.Handled = true; SaveBody(); };
            // Ctrl+Enter saves. Hidden placement keeps the shortcut from showing in a tooltip.
            box.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
            box.KeyboardAccelerators.Add(save);
            _page.Children.Add(box);
        }
        else
        {
            // Only the Markdown mode shows the body. Any other mode shows a link that starts
            // editing from an empty draft.
            var view = KanbanText.Description(task.Body, null);
            if (view is { Mode: KanbanDescriptionMode.Markdown })
            {
                _page.Children.Add(PageKit.Card(Folded(task.Body!, KanbanTextPart.Description)));
            }
            else
            {
                var open = new HyperlinkButton { Content = "Add a Description" };
                open.Click += (_, _) => { _editing = ""; Render(); };
                _page.Children.Add(open);
            }
        }
    }

    /// <summary>
    /// Adds the feed tabs and the selected feed's content. Comments is always a tab; the other tabs
    /// appear only when they have data.
    /// </summary>
    void History(KanbanTaskDetail detail, DateTimeOffset now)
    {
        var tabs = new List<Feed> { Feed.Comments };
        if (detail.Events.Count > 0) tabs.Add(Feed.Activity);
        if (detail.Runs.Count > 0) tabs.Add(Feed.Runs);
        if (_log is { Available: true, Text.Length: > 0 }) tabs.Add(Feed.Log);
        // An unavailable tab falls back to Comments for this rebuild only; `_feed` keeps the
        // user's choice.
        var feed = tabs.Contains(_feed) ? _feed : Feed.Comments;

        if (tabs.Count > 1)
        {
            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 4, Margin = new(0, 14, 0, 4),
            };
            foreach (var option in tabs)
            {
                var label = option switch
                {
                    Feed.Comments => KanbanCopy.CommentsTab(detail.Comments.Count),
                    Feed.Activity => "Activity",
                    Feed.Runs => "Runs",
                    _ => "Log",
                };
                var chip = new ToggleButton { Content = label, IsChecked = option == feed };
                chip.Click += (_, _) =>
                {
                    // Leaving Comments removes the comment field from the page, so dictation into
                    // it is cancelled first.
                    if (option != Feed.Comments) CancelDictationHere();
                    _feed = option;
                    Render();
                    // The log is fetched at once instead of waiting for the next poll.
                    if (option == Feed.Log) _ = ReadLogAsync();
                };
                bar.Children.Add(chip);
            }
            AutomationProperties.SetName(bar, "Task history");
            _page.Children.Add(bar);
        }
        else
            _page.Children.Add(PageKit.Header("Comments"));

        var stack = new StackPanel { Spacing = 10 };
        switch (feed)
        {
            case Feed.Comments:
                foreach (var comment in detail.Comments)
                {
                    var row = new Grid { ColumnSpacing = 10 };
                    row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    // "desktop" marks comments posted from this app, shown as "You" with a generic
                    // icon instead of a bot face.
                    row.Children.Add(comment.Author == "desktop"
                        ? new FontIcon
                        {
                            Glyph = "\uE77B", FontSize = 22,
                            Foreground = PageKit.Tertiary, VerticalAlignment = VerticalAlignment.Top,
                        }
                        : PageKit.Face(comment.Author, 24));
                    var words = new StackPanel { Spacing = 3 };
                    var who = new TextBlock { FontSize = 13 };
                    who.Inlines.Add(new Run
                    {
                        Text = comment.Author == "desktop" ? "You" : PageKit.BotName(comment.Author),
                        FontWeight = FontWeights.SemiBold,
                    });
                    who.Inlines.Add(new Run
                    {
                        Text = "  " + KanbanModel.Ago(comment.CreatedAt, now),
                        Foreground = PageKit.Tertiary, FontSize = 12,
                    });
                    words.Children.Add(who);
                    words.Children.Add(Folded(comment.Body, KanbanTextPart.Comment));
                    Grid.SetColumn(words, 1);
                    row.Children.Add(words);
                    stack.Children.Add(row);
                }
                stack.Children.Add(CommentBox());
                break;

            case Feed.Activity:
                // Newest first.
                foreach (var ev in detail.Events.Reverse())
                {
                    // The model turns each event into a label and a text, using the event's kind
                    // and payload and bot display names.
                    var (label, text) = KanbanModel.ActivityLine(
                        ev.Kind, ev.Payload, KanbanModel.EventText(ev.Kind, ev.Payload), PageKit.BotName);
                    stack.Children.Add(FeedRow(EventGlyph(ev.Kind), EventTone(ev.Kind), label, text,
                        KanbanModel.Ago(ev.CreatedAt, now), failed: false));
                }

                break;

            case Feed.Runs:
                // Newest first, as for activity. A run is red when failed, accent when live, green
                // otherwise, and its time is taken from its end, or its start while it has no end.
                foreach (var run in detail.Runs.Reverse())
                {
                    var failed = KanbanModel.RunFailed(run);
                    var glyph = failed ? "\uEB90" : (KanbanModel.RunLive(run) ? "\uF16A" : "\uE930");
                    var tone = failed ? PageKit.Critical
                        : KanbanModel.RunLive(run) ? PageKit.Accent : PageKit.Success;
                    stack.Children.Add(FeedRow(glyph, tone, KanbanModel.RunWords(run, PageKit.BotName),
                        run.Error ?? run.Summary, KanbanModel.Ago(run.EndedAt ?? run.StartedAt, now),
                        failed));
                }

                break;

            case Feed.Log:
                // Monospaced and selectable, so lines can be copied out.
                var log = PageKit.Text(_log.Text, 11.5);
                log.FontFamily = new FontFamily("Consolas");
                log.IsTextSelectionEnabled = true;
                stack.Children.Add(new Border
                {
                    Child = log,
                    Padding = new(10),
                    CornerRadius = new(8),
                    Background = PageKit.Brush("SubtleFillColorSecondaryBrush"),
                    BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush"),
                    BorderThickness = new(1),
                });
                break;
        }
        _page.Children.Add(PageKit.Card(stack));

        // A hint only on Comments.
        if (feed == Feed.Comments)
            _page.Children.Add(PageKit.Text(Running
                ? "The bot reads new comments while it works."
                : "Comments are part of what the bot reads when it picks this up.", 12, color: PageKit.Secondary));
    }

    /// <summary>
    /// Unknown kinds fall back to the secondary color.
    /// </summary>
    static Brush EventTone(string kind) => kind switch
    {
        "completed" or "done" => PageKit.Success,
        "blocked" => PageKit.Caution,
        "crashed" or "failed" => PageKit.Critical,
        "claimed" or "started" or "running"
            or "spawned" => PageKit.Accent,
        _ => PageKit.Secondary,
    };

    /// <summary>
    /// Unknown kinds fall back to a default glyph.
    /// </summary>
    static string EventGlyph(string kind) => kind switch
    {
        "created" => "\uE710",
        "comment" or "commented" => "\uE8BD",
        "assigned" or "reassigned" => "\uE77B",
        "completed" or "done" => "\uE73E",
        "blocked" => "\uE783",
        "claimed" or "started" or "running" => "\uE768",
        "crashed" or "failed" => "\uE711",
        _ => "\uEA3A",
    };

    /// One line of the audit trail: a tinted mark, what happened, and when.
    static FrameworkElement FeedRow(string glyph, Brush tone, string label, string? detail,
        string when, bool failed)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new() { Width = new(20) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var mark = new FontIcon { Glyph = glyph, FontSize = 13, Foreground = tone };
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new(0, 2, 0, 0);
        row.Children.Add(mark);

        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(PageKit.Text(label, 13, color: failed ? PageKit.Critical : null));
        if (detail is { Length: > 0 })
            words.Children.Add(PageKit.Text(detail, 12, color: failed ? PageKit.Critical : PageKit.Secondary));
        Grid.SetColumn(words, 1);
        row.Children.Add(words);

        var ago = PageKit.Text(when, 12, false, PageKit.Tertiary, false);
        Grid.SetColumn(ago, 2);
        row.Children.Add(ago);
        return row;
    }

    /// <summary>
    /// Builds the comment area. On a COMException it drops every cached comment control and builds
    /// them again, once.
    /// </summary>
    FrameworkElement CommentBox()
    {
        // A field still held by an old parent can fail to move; it is made
        // anew once.
        try { return CommentBoxOnce(); }
        catch (COMException ex)
        {
            // Logs where each control was still attached, and the HRESULT, before starting over.
            AppLog.Note("kanban", $"comment field kept its old place ({Holder(_commentBox)}, {Holder(_dictate)}, {Holder(_send)}, {Holder(_requeue)}): {ex.HResult:X8}; made anew");
            _commentBox = null;
            _dictate = null;
            _send = null;
            _requeue = null;
            _dictationRow = null;
            _dictationNotice = null;
            // The draft survives in `_comment` and the notice in `_dictationNoticeData`, so the
            // fresh controls come back filled. A second failure is not caught here.
            return CommentBoxOnce();
        }
    }

    /// <summary>
    /// Names the logical and the visual parent types, for the log line above.
    /// </summary>
    static string Holder(FrameworkElement? element)
    {
        if (element is null) return "none";
        return (element.Parent?.GetType().Name ?? "no parent")
            + "/" + (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element)?.GetType().Name
                ?? "no visual parent");
    }

    /// <summary>
    /// The controls are created only on first use; later calls detach them from the previous page's
    /// panels and place them again.
    /// </summary>
    FrameworkElement CommentBoxOnce()
    {
        if (_commentBox is null)
        {
            _commentBox = new TextBox
            {
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 140,
            };
            AutomationProperties.SetAutomationId(_commentBox, "kanban.task.comment");
            var dictate = new Button
            {
                Content = new FontIcon { Glyph = "\uE720", FontSize = 14 },
                VerticalAlignment = VerticalAlignment.Bottom,
                Style = PageKit.Style("QuietButtonStyle"),
            };
            _dictate = dictate;
            AutomationProperties.SetAutomationId(_dictate, "kanban.task.dictate");
            AutomationProperties.SetName(_dictate, "Dictate");
            ToolTipService.SetToolTip(_dictate, "Dictate");
            var send = new Button
            {
                Content = new FontIcon { Glyph = "\uE724", FontSize = 14 },
                VerticalAlignment = VerticalAlignment.Bottom,
                Style = PageKit.Style("AccentButtonStyle"),
            };
            _send = send;
            AutomationProperties.SetAutomationId(_send, "kanban.task.send");
            var requeue = new HyperlinkButton { Content = "Post and Start Over" };
            _requeue = requeue;
            AutomationProperties.SetAutomationId(_requeue, "kanban.task.requeue");
            _dictationRow = new DictationRowView();
            _dictationRow.CancelClicked += () => CancelDictationHere();
            _dictationRow.DoneClicked += () =>
            {
                if (IsDictatingHere) _ = DictationFeature.Controller.DoneAsync();
            };
            _dictationNotice = new MemoNoticeCardView();
            _dictationNotice.ActionClicked += OnDictationNoticeAction;
            _dictationNotice.DismissClicked += ClearDictationNotice;
            _commentBox.TextChanged += (_, _) =>
            {
                _comment = KanbanCommentDraft.Normalize(_commentBox.Text);
                UpdateCommentButtons();
            };
            // Escape during dictation cancels it. Enter during dictation is swallowed. Otherwise
            // `OnReturn` decides from the draft, whether a send runs, Shift and key repeat: allow
            // the newline, send, or swallow the key.
            _commentBox.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == VirtualKey.Escape && IsDictatingHere)
                {
                    e.Handled = true;
                    CancelDictationHere();
                    return;
                }
                if (e.Key != VirtualKey.Enter) return;
                if (IsDictatingHere) { e.Handled = true; return; }
                bool shift = InputKeyboardSource
                    .GetKeyStateForCurrentThread(VirtualKey.Shift)
                    .HasFlag(CoreVirtualKeyStates.Down);
                var action = KanbanCommentDraft.OnReturn(_comment, Sending(), shift, e.KeyStatus.WasKeyDown);
                if (action == KanbanCommentDraft.ReturnAction.NewLine) return;
                e.Handled = true;
                if (action == KanbanCommentDraft.ReturnAction.Post)
                    SendComment(false);
            };
            // Losing focus runs any rebuild that was deferred while the user typed.
            _commentBox.LostFocus += (_, _) => { if (_pendingRender) Render(); };
            dictate.Click += (_, _) => StartDictation();
            send.Click += (_, _) => SendComment(false);
            requeue.Click += (_, _) => SendComment(true);
        }
        // A XAML element can have only one parent, so each control is removed from the old page's
        // panel before it is added to a new one.
        StripFromParent(_commentBox, _dictate!, _send!, _requeue!, _dictationRow!, _dictationNotice!);
        // The text is written only when it differs, so the caret does not jump in a field already
        // showing the draft.
        if (KanbanCommentDraft.FieldDiffers(_commentBox.Text, _comment))
            _commentBox.Text = _comment;
        // The prompt and the Send button's name change while the task runs, since comments then
        // reach the working bot.
        _commentBox.PlaceholderText = Running ? "Message the bot working on this" : "Add a comment";
        AutomationProperties.SetName(_send, Running ? "Send" : "Comment");
        _dictationRow!.Update(DictationFeature.Controller.State, IsDictatingHere);
        _dictationNotice!.Update(_dictationNoticeData);
        UpdateCommentButtons();

        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(_commentBox);
        Grid.SetColumn(_dictate, 1);
        row.Children.Add(_dictate!);
        Grid.SetColumn(_send, 2);
        row.Children.Add(_send!);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(_dictationNotice!);
        stack.Children.Add(_dictationRow!);
        stack.Children.Add(row);
        stack.Children.Add(_requeue!);
        return stack;
    }

    /// <summary>
    /// Tries the logical parent first, then the visual parent. Only `Panel` parents are handled.
    /// </summary>
    static void StripFromParent(params FrameworkElement[] elements)
    {
        foreach (var element in elements)
        {
            if (element.Parent is Panel panel) panel.Children.Remove(element);
            else if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element) is Panel visualParent)
                visualParent.Children.Remove(element);
        }
    }

    /// <summary>
    /// Covers both ways of posting a comment, plain and with restart.
    /// </summary>
    bool Sending() => _busy.Contains("comment") || _busy.Contains("requeue");

    /// <summary>
    /// Nothing to update until `CommentBoxOnce` has built the controls.
    /// </summary>
    void UpdateCommentButtons()
    {
        if (_send is null || _requeue is null) return;
        bool dictating = IsDictatingHere;
        bool hasWords = KanbanCommentDraft.Body(_comment).Length > 0;
        _send.IsEnabled = !dictating && KanbanCommentDraft.CanSend(_comment, Sending());
        if (_dictate is not null)
        {
            var controller = DictationFeature.Controller;
            // Dictation is hidden outright on a read-only gateway, not just disabled.
            _dictate.Visibility = _store.ReadOnlyGateway ? Visibility.Collapsed : Visibility.Visible;
            _dictate.IsEnabled = KanbanCommentDraft.CanDictate(
                _store.ReadOnlyGateway,
                AppState.Client is not null,
                Sending(),
                controller.IsActive && !dictating,
                dictating);
        }
        // Post-and-restart needs the task running and words to send.
        _requeue.Visibility = Running && hasWords
            ? Visibility.Visible : Visibility.Collapsed;
        _requeue.IsEnabled = !Sending() && !dictating;
    }

    /// <summary>
    /// Lists attachments as buttons that download and open the file, followed by either Add
    /// Attachment or upload progress.
    /// </summary>
    void Attachments(IReadOnlyList<KanbanAttachment> attachments)
    {
        _page.Children.Add(PageKit.Header("Attachments"));
        var stack = new StackPanel { Spacing = 2 };
        foreach (var attachment in attachments)
        {
            var row = new Grid { ColumnSpacing = 11 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var chip = new Border
            {
                Width = 28, Height = 28, CornerRadius = new(7),
                Background = PageKit.AccentWash(0.11),
                Child = new FontIcon
                {
                    Glyph = FileGlyph(attachment.Filename), FontSize = 14,
                    Foreground = PageKit.Accent, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            row.Children.Add(chip);
            var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(PageKit.Text(attachment.Filename, 13, true, null, false));
            // A missing or zero size shows no size line.
            if (attachment.Size is { } size and > 0)
                words.Children.Add(PageKit.Text(Taltedex.Core.Workspace.WorkspaceRoot.FileSize(size), 11.5, false, PageKit.Tertiary, false));
            Grid.SetColumn(words, 1);
            row.Children.Add(words);

            // While this file's download is in flight its arrow spins, so a
            // click does not read as nothing happening.
            var pending = _busy.Contains("attachment-" + attachment.Id);
            var glyph = pending ? (FrameworkElement)new ProgressRing
            {
                IsActive = true, Width = 14, Height = 14,
            } : new FontIcon { Glyph = "\uE76C", FontSize = 11, Foreground = PageKit.Tertiary, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(glyph, 2);
            row.Children.Add(glyph);

            var button = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Style = PageKit.Style("QuietButtonStyle"),
            };
            button.Click += (_, _) => _ = OpenAttachmentAsync(attachment);
            stack.Children.Add(button);
        }

        // `CanOffer` decides from a fresh snapshot. When it refuses, neither the Add button nor
        // the upload progress is shown.
        if (KanbanAttachmentFlow.CanOffer(AttachmentState()))
        {
            if (_busy.Contains("upload"))
            {
                // While an upload runs, Add is not offered again.
                var note = new StackPanel
                {
                    Spacing = 6, Padding = new(8, 6, 8, 6),
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 10,
                            Children =
                            {
                                new ProgressRing { IsActive = true, Width = 16, Height = 16 },
                                PageKit.Text("Adding…", 13, color: PageKit.Secondary),
                            },
                        },
                    },
                };
                if (_uploadProgress is { } fraction)
                {
                    // The bar works in percent: a fraction of 0.42 shows 42.
                    var bar = new ProgressBar { Value = fraction * 100, Maximum = 100 };
                    AutomationProperties.SetName(bar, "Upload progress");
                    note.Children.Add(bar);
                }
                AutomationProperties.SetAutomationId(note, "kanban.task.adding");
                stack.Children.Add(note);
            }
            else
            {
                var add = new Button
                {
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 10,
                        Children =
                        {
                            new FontIcon { Glyph = "\uECC8", FontSize = 18, Foreground = PageKit.Accent },
                            PageKit.Text("Add Attachment", 13, true, PageKit.Accent, false),
                        },
                    },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Style = PageKit.Style("QuietButtonStyle"),
                    Flyout = AttachmentMenu(),
                };
                AutomationProperties.SetName(add, "Add Attachment");
                AutomationProperties.SetAutomationId(add, "kanban.task.add-attachment");
                stack.Children.Add(add);
            }
        }

        _page.Children.Add(PageKit.Card(stack, padding: 4));
        // The hint shows only while nothing is attached.
        if (attachments.Count == 0)
            _page.Children.Add(PageKit.Text(
                "Files you add here go to the bot with the task.", 12, color: PageKit.Secondary));
    }

    /// <summary>
    /// One item per choice the attachment flow offers. Each click queues the add at low priority
    /// instead of starting it inside the click handler.
    /// </summary>
    MenuFlyout AttachmentMenu()
    {
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        foreach (var choice in KanbanAttachmentFlow.Choices)
        {
            var source = choice.Source;
            var item = MenuItem(choice.Label, choice.Glyph, () => _ui.TryEnqueue(
                DispatcherQueuePriority.Low,
                () => _ = AddAttachmentAsync(source)));
            AutomationProperties.SetName(item, choice.Label);
            AutomationProperties.SetAutomationId(item, choice.AutomationId);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// The extension is matched without its dot and in lower case, so "Report.PDF" matches "pdf".
    /// Any other extension, or none, gets a default glyph.
    /// </summary>
    static string FileGlyph(string name) =>
        Path.GetExtension(name).TrimStart('.').ToLowerInvariant() switch
        {
            "png" or "jpg" or "gif" or "jpeg" or "heic" or "webp" => "\uEB9F",
            "pdf" => "\uEA90",
            "csv" or "xlsx" or "numbers" => "\uE80A",
            "zip" or "tar" or "gz" => "\uF012",
            "mov" or "mp4" or "m4v" => "\uE714",
            "mp3" or "m4a" or "wav" => "\uE8D6",
            _ => "\uE8A5",
        };

    /// <summary>
    /// Adds the facts card. Optional rows appear only when the task has their value, while Model
    /// and Task ID always show.
    /// </summary>
    void Details(KanbanTask task)
    {
        _page.Children.Add(PageKit.Header("Details"));
        var stack = new StackPanel { Spacing = 6 };

        // A `mono` value is selectable and set in Consolas, as the Task ID row is.
        void Row(string label, string value, bool mono = false)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.Children.Add(PageKit.Text(label, 13, false, PageKit.Secondary, false));
            var text = PageKit.Text(value, 13);
            text.TextAlignment = TextAlignment.Right;
            text.IsTextSelectionEnabled = mono;
            if (mono) text.FontFamily = new("Consolas");
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            stack.Children.Add(row);
        }

        if (task.CreatedAt is { } created)
            Row("Created", KanbanModel.When(created, null));
        if (task.CreatedBy is { Length: > 0 } creator)
            Row("Created By", PageKit.BotName(creator));
        // The finish time is shown only while the task is done.
        if (task.Status == "done" && task.CompletedAt is { } done)
            Row("Finished", KanbanModel.When(done, null));
        if (task.ConsecutiveFailures is { } failures and > 0)
            Row("Failed Runs in a Row", failures.ToString());
        // Shows the override as "model · effort" when both are set, and "The bot’s own" when there
        // is no override.
        Row("Model", task.ModelOverride is { } model
            ? model + (task.ReasoningEffort is { } effort ? " · " + effort : "")
            : "The bot’s own");
        // A click copies the workspace path.
        if (task.WorkspacePath is { Length: > 0 } workspace)
        {
            var pathStack = new StackPanel { Spacing = 2 };
            pathStack.Children.Add(PageKit.Text("Workspace", 13));
            var pathText = PageKit.Text(workspace, 12, color: PageKit.Secondary);
            pathText.FontFamily = new FontFamily("Consolas");
            pathStack.Children.Add(pathText);
            var copy = new Button
            {
                Content = pathStack,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Style = PageKit.Style("QuietButtonStyle"),
            };
            ToolTipService.SetToolTip(copy, "Copies the path");
            copy.Click += (_, _) => CopyText(workspace, "path");
            stack.Children.Add(copy);
        }
        Row("Task ID", task.Id, mono: true);

        _page.Children.Add(PageKit.Card(stack));
    }

    /// <summary>
    /// The declaration order is also the order of the tabs in `History`.
    /// </summary>
    enum Feed { Comments, Activity, Runs, Log }
}

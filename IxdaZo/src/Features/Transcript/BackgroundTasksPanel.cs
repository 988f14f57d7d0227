/*
 * Shows the agent's running background processes in a chat card. A background loop fetches the
 * list from the gateway and posts each result to the UI thread. There, ApplyFetched stamps timing,
 * prunes per-id state, writes process claims to the store, and rebuilds the tree only when
 * something visible changed. Rebuild throws away the whole element tree and re-creates one of
 * three layouts from _processes and _selectedId: the narrow list, the narrow drill-in detail, or
 * the wide list/detail grid. Between rebuilds a one-second timer rewrites only the elapsed and
 * freshness labels recorded during the last build. Per-id maps and sets outlive rebuilds, so
 * selection, fold and stopping state last until a fetch stops reporting that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxdaZo.Services;
using Taltedex.Core.Activity;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Core;

namespace IxdaZo.Features.Transcript;

/// <summary>
/// The chat's background tasks panel — one row per background process the
/// agent currently owns:
///
///   • Narrow window: a single calm column of rows (headline, elapsed time,
///     freshest output), and drill-in REPLACES that column (back →
///     "All Background Tasks") with the full detail: status, timing, output,
///     watch terms, folder and the complete command, plus Copy Output and
///     Copy Command.
///   • Wide window (≥ 600 px): a click-the-row master/detail pair — the
///     detail pane refreshed live (elapsed timer ticking every second,
///     repainted on every poll that brought new output).
///   • App-owned polling every <see cref="PollInterval"/> while attached and
///     the agent is busy or processes are still running. The runtime's own
///     read decides each process's headline + detail — this panel renders
///     what it hands back.
/// </summary>
public sealed class BackgroundTasksPanel : UserControl
{
    /// <summary>Below this the card renders the single calm column; at or
    /// above it it renders the click-the-row master/detail pair.</summary>
    public const double WideWidth = 600;

    /// <summary>Output lines shown in the detail view before it folds behind a
    /// "Show All N Lines" toggle.</summary>
    public const int FoldedOutputLines = 12;

    /// <summary>Command lines shown in the detail view before it folds behind a
    /// "Show Full Command (N Lines)" toggle (a shorter fold than the output
    /// because a command is fixed reading, not something that streams in).</summary>
    public const int FoldedCommandLines = 6;

    /// <summary>How often an attached panel re-polls the runtime.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>The running subset of the panel's most recent fetch, as a raw
    /// list — the model the badge counts and the turn-end bar lists are built
    /// on. Raw (NOT de-duped by headline): de-dupe is a per-surface display
    /// choice and belongs to those callers, never to this source.</summary>
    public IReadOnlyList<BackgroundProcess> RunningProcesses => _processes;

    /// <summary>Fires after the running set is applied and the panel has
    /// finished reacting (the chat page uses this to repaint anything keyed
    /// off <see cref="RunningProcesses"/>).</summary>
    public event Action? ProcessesChanged;

    /// <summary>
    /// Supplies the runtime id, client, profile, messages and busy flag for every fetch and kill;
    /// its events are subscribed only while attached.
    /// </summary>
    private readonly ChatSession _session;
    /// <summary>
    /// Receives the process claims on every applied fetch, written under a lock on this same
    /// object; its RuntimeId is the last fallback when neither the caller nor the session has one.
    /// </summary>
    private readonly ActivityStore _store;

    /// <summary>Whole control: the card content host.</summary>
    private readonly Grid _host = new();

    /// <summary>Marshals poll results back onto the UI thread.</summary>
    private readonly DispatcherQueue? _ui;

    /// <summary>Master/detail focused row id, resolved against the fetched
    /// set on every poll and rebuild.</summary>
    private string? _selectedId;

    /// <summary>
    /// Width class of the last layout; OnSizeChanged compares the new class against it to decide
    /// whether to rebuild, and Rebuild overwrites it from the width it actually used.
    /// </summary>
    private bool _wide;
    /// <summary>
    /// Width recorded at the last size-driven rebuild; it is the baseline for the 24 px resize
    /// threshold and the fallback width when ActualWidth is still zero.
    /// </summary>
    private double _lastWidth;
    /// <summary>
    /// Gates polling: EnsurePolling, both session handlers and every loop iteration check it, so
    /// detaching stops new work even before cancellation lands.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Set once a fetch returns null. Nothing shown here resets it, so EnsurePolling refuses to
    /// start for the rest of this panel's life.
    /// </summary>
    private bool _unsupported;
    /// <summary>
    /// Cancellation source of the current loop; StopPolling cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Current loop task; while it is not completed, EnsurePolling will not start a second loop.
    /// </summary>
    private Task? _pollTask;

    /// <summary>The last fetch, running-only — the source the badges and the
    /// turn-end bar count.</summary>
    private List<BackgroundProcess> _processes = [];

    /// <summary>Timing per process, refreshed on every fetch — owned here so
    /// a turn's transcript rebuilds don't reset every headline's elapsed age.</summary>
    private readonly Dictionary<string, BackgroundTaskTiming> _timing = new(StringComparer.Ordinal);

    /// <summary>Last observed output tail per process, for derived freshness —
    /// runtimes serving the read may not carry an age, so growth is observed
    /// here: the first sighting of new output stamps "now".</summary>
    private readonly Dictionary<string, string> _lastTails = new(StringComparer.Ordinal);

    /// <summary>Ids whose stop request is in flight — the row's Stop control
    /// reads "Stopping…", disabled, until the next fetch settles the truth.</summary>
    private readonly HashSet<string> _stopping = new(StringComparer.Ordinal);

    /// <summary>Ids whose output is expanded past
    /// <see cref="FoldedOutputLines"/>, each behind its own Show All N Lines
    /// toggle. The value survives the panel's rebuild-on-every-change churn.</summary>
    private readonly HashSet<string> _expandedOutput = new(StringComparer.Ordinal);

    /// <summary>Ids whose command is expanded past
    /// <see cref="FoldedCommandLines"/>, each behind its own Show Full
    /// Command (N Lines) toggle.</summary>
    private readonly HashSet<string> _expandedCommand = new(StringComparer.Ordinal);

    /// <summary>Ticking TextBlocks per row id (elapsed + freshness), refreshed by the
    /// one-second ticker without rebuilding the rows.</summary>
    private readonly Dictionary<string, (TextBlock Elapsed, TextBlock Detail)> _rowTickTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// Elapsed label of the detail view on screen, set by BuildDetailView and nulled by Rebuild, so
    /// the ticker never writes into a detail view that is gone.
    /// </summary>
    private TextBlock? _detailTimer;
    /// <summary>
    /// Meta label of the detail view on screen; same lifetime as _detailTimer.
    /// </summary>
    private TextBlock? _detailMeta;

    /// <summary>Elapsed + freshness ticker for the rows and the detail pane.</summary>
    private DispatcherQueueTimer? _tickTimer;

    // ─────────────────────────────────────────────────────── attach / api ───

    public BackgroundTasksPanel(ChatSession session, ActivityStore store)
    {
        // The constructor only wires state and handlers; no fetch happens until SetAttached(true).
        _session = session;
        _store = store;
        // Falls back to the calling thread's queue when the control has none. Poll results and
        // session events are posted through this queue, so the panel has to be constructed on the
        // UI thread.
        _ui = DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        Content = _host;
        AutomationProperties.SetAutomationId(this, "chat.background.list");
        SizeChanged += OnSizeChanged;
                // The ticker starts on Loaded only if processes are already known, and stops on
                // Unloaded. UpdateTicker also checks IsLoaded, so an unloaded panel keeps no
                // timer.
                Loaded += (_, _) => UpdateTicker();
                Unloaded += (_, _) => StopTicker();
    }

    /// <summary>Begin or end app-owned polling. The polling host calls this
    /// the instant it attaches or parks the panel. Detach cancels the poll
    /// and releases ticker resources.</summary>
    public void SetAttached(bool on)
    {
        // Repeated calls with the same value return here, which keeps the session events from
        // being subscribed twice.
        if (_attached == on) return;
        _attached = on;
        if (on)
        {
            // Subscribing before EnsurePolling means a runtime that binds later, or an agent that
            // turns busy later, can still start the loop when the first attempt finds no runtime.
            _session.Changed += OnSessionStateChanged;
            _session.RuntimeBound += OnRuntimeBound;
            EnsurePolling();
        }
        else
        {
            // Unsubscribe first, so a session event queued during detach finds _attached false and
            // does nothing.
            _session.Changed -= OnSessionStateChanged;
            _session.RuntimeBound -= OnRuntimeBound;
            StopPolling();
            StopTicker();
            // Detach also releases live progress rings in the current tree, the same release
            // Rebuild does before clearing it.
            UiTree.DeactivateProgressRings(_host);
        }
    }

    /// <summary>Start polling when the panel is attached, the runtime is
    /// supported and bound, and no live poll is running.</summary>
    public void EnsurePolling()
    {
        // Each guard returns quietly: a detached panel, a runtime that cannot list processes, or
        // shutdown all mean no loop.
        if (!_attached || _unsupported || AppShutdown.Stopping) return;
        // A loop that is still running is reused; this makes repeated session events cheap.
        if (_pollTask is { IsCompleted: false }) return;
        // Without a runtime there is nothing to ask. OnRuntimeBound calls back here once one is
        // bound.
        if (_session.RuntimeId is null) return;
        // The loop receives this token directly, so it keeps watching its own source even after
        // StopPolling clears the field or a newer loop replaces it.
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        _pollTask = Task.Run(() => BackgroundPollLoopAsync(cts.Token));
    }

    private void StopPolling()
    {
        // Both fields are cleared before cancelling, so EnsurePolling can start a fresh loop
        // immediately while the old one winds down on its cancelled token.
        var cts = _pollCts;
        _pollCts = null;
        _pollTask = null;
        if (cts is null) return;
        // Cancel and Dispose each swallow ObjectDisposedException, so a second StopPolling on an
        // already disposed source cannot throw.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        try { cts.Dispose(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A session change restarts polling only when there is something to watch: a busy agent or
    /// processes still listed. The work is posted to the UI queue so _processes and the poll fields
    /// are read on the UI thread.
    /// </summary>
    private void OnSessionStateChanged() => _ui?.TryEnqueue(() =>
    {
        if (_attached && !AppShutdown.Stopping && (_session.Busy || _processes.Count > 0))
            EnsurePolling();
    });

    /// <summary>
    /// A newly bound runtime restarts polling even when the agent is idle, so the first fetch can
    /// discover processes that were already running on it.
    /// </summary>
    private void OnRuntimeBound(string _) => _ui?.TryEnqueue(() =>
    {
        if (_attached && !AppShutdown.Stopping) EnsurePolling();
    });

    private async Task BackgroundPollLoopAsync(CancellationToken ct)
    {
        // The first pass fetches at once and later passes wait PollInterval first. Attaching at 0
        // s fetches at 0, 5, 10 s, and so on.
        bool first = true;
        try
        {
            while (!ct.IsCancellationRequested && _attached && !_unsupported && !AppShutdown.Stopping)
            {
                if (!first) await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                first = false;
                // State is checked again after the delay, because detach, shutdown or an
                // unsupported result can arrive during those five seconds.
                if (ct.IsCancellationRequested || !_attached || _unsupported || AppShutdown.Stopping) break;
                var runtimeId = _session.RuntimeId;
                // Losing the runtime ends the loop; OnRuntimeBound starts a new one when a runtime
                // binds again.
                if (string.IsNullOrEmpty(runtimeId)) break;
                IReadOnlyList<BackgroundProcess>? fetched;
                try
                {
                    fetched = await BackgroundProcessesApi.ListProcessesAsync(
                        _session.Client, runtimeId, _session.Profile, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (GatewayException)
                {
                    // On a failed fetch the loop ends if nothing is listed and the agent is idle.
                    // Otherwise `continue` retries, and because first is already false the retry
                    // waits a full PollInterval.
                    if (_processes.Count == 0 && !_session.Busy) return;
                    continue;
                }
                catch (Exception)
                {
                    // Any other failure gets the same rule as a gateway error: give up when there
                    // is nothing to watch, otherwise retry after the interval.
                    if (_processes.Count == 0 && !_session.Busy) return;
                    continue;
                }
                if (ct.IsCancellationRequested || AppShutdown.Stopping) break;
                if (fetched is null)
                {
                    // A null list marks the runtime as unable to list processes. The panel is
                    // cleared through an empty apply and the loop ends for good.
                    _unsupported = true;
                    DispatchApply([], runtimeId);
                    return;
                }
                // Only running processes are kept, so a process that exits simply vanishes from
                // the panel on the next fetch.
                var running = fetched.Where(p => p.IsRunning).ToList();
                DispatchApply(running, runtimeId);
                // With nothing running and the agent idle, the loop stops. OnSessionStateChanged
                // restarts it when the agent becomes busy again.
                if (running.Count == 0 && !_session.Busy) break;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clearing the task field lets EnsurePolling start a new loop once this one has ended
            // for any reason, unless a newer loop already owns the field.
            if (_pollCts is { } live && live.Token == ct) _pollTask = null;
        }
    }

    /// <summary>
    /// ApplyFetched touches UI elements and per-id state, so fetch results from the pool thread are
    /// always posted to the UI queue rather than applied directly.
    /// </summary>
    private void DispatchApply(List<BackgroundProcess> running, string runtimeId)
    {
        if (_ui is null || AppShutdown.Stopping) return;
        _ui.TryEnqueue(() =>
        {
            // Shutdown is checked again when the posted work runs, because it may have started
            // while the work was queued.
            if (AppShutdown.Stopping) return;
            ApplyFetched(running, runtimeId);
        });
    }

    /// <summary>Diff the fetched running set into the rendered rows, the
    /// per-process timing clocks, and (wide) the selected row. A row never
    /// walks its own status — gone from the read means gone from the panel —
    /// and the selected row is resolved by its ID against the fetched set on
    /// every poll.</summary>
    public void ApplyFetched(IReadOnlyList<BackgroundProcess> fetched, string? runtimeId = null)
    {
        // Only the last 300 messages are handed to transcript matching, which bounds the cost per
        // poll. With 1000 messages, the first 700 are skipped.
        var transcriptTail = _session.Messages;
        var recentMessages = transcriptTail.Count > 300
            ? (IReadOnlyList<ChatMessage>)transcriptTail.Skip(transcriptTail.Count - 300).ToList()
            : transcriptTail;
        var now = DateTimeOffset.UtcNow;
        // Stamp each process with its matching transcript turn, computed once
        // per poll off the most recent messages.
        var processes = new List<BackgroundProcess>(fetched.Count);
        // Each fetched process is replaced by its WithTranscriptMatch result against those
        // messages before any comparison or rendering.
        foreach (var p in fetched) processes.Add(p.WithTranscriptMatch(recentMessages));
        // The set of live ids drives all the pruning below.
        var ids = new HashSet<string>(processes.Select(j => j.Id), StringComparer.Ordinal);
        var changed = false;
        foreach (var job in processes)
        {
            // Freshness is derived in order. The server's LastOutputAt wins when present.
            // Otherwise, if a tail was seen before and the new tail is non-empty and different,
            // the stamp is now. Otherwise the previous stamp stays. Example: tail "a" on first
            // sight gives no stamp; "ab" next poll is stamped now; "ab" again keeps that stamp, so
            // its age grows.
            _lastTails.TryGetValue(job.Id, out var sawTail);
            DateTimeOffset? sawOutput = _timing.TryGetValue(job.Id, out var old) ? old.OutputChangedAt : null;
            DateTimeOffset? derived = job.LastOutputAt is { } server ? server
                : (sawTail is not null && job.OutputTail != sawTail && !string.IsNullOrEmpty(job.OutputTail))
                    ? now
                    : sawOutput;
            // Only a change in the output stamp counts as a timing change; the fresh observation
            // time written on every fetch does not force a rebuild by itself.
            if (derived != sawOutput) changed = true;
            // A null tail is stored as the empty string, so the first non-empty tail after it
            // counts as new output.
            _lastTails[job.Id] = job.OutputTail ?? "";
            // The timing entry is rebuilt from scratch on every fetch from now and the derived
            // stamp.
            _timing[job.Id] = new BackgroundTaskTiming(now, derived);
        }
        // Every per-id map and set is cut back to the ids this fetch reported. Fold, stopping and
        // selection state therefore end with the process, and the maps never outgrow the current
        // set.
        foreach (var k in _lastTails.Keys.Where(k => !ids.Contains(k)).ToList()) _lastTails.Remove(k);
        foreach (var k in _timing.Keys.Where(k => !ids.Contains(k)).ToList()) _timing.Remove(k);
        _stopping.IntersectWith(ids);
        _expandedOutput.IntersectWith(ids);
        _expandedCommand.IntersectWith(ids);
        if (_selectedId is not null && !ids.Contains(_selectedId)) _selectedId = null;
        // The claims go to the first runtime id available: the one the fetch used, then the
        // session's, then the store's.
        var persistRuntime = runtimeId ?? _session.RuntimeId ?? _store.RuntimeId;
        if (!string.IsNullOrEmpty(persistRuntime))
        {
            // The store is written under its own lock. Claims are sent on every applied fetch, one
            // per listed id, even when nothing changed.
            lock (_store)
            {
                _store.SetProcessClaims(
                    persistRuntime!,
                    _session.Profile,
                    _session.StoredId,
                    processes.Select(job => new ActivityStore.ProcessClaim(job.Id, true)));
            }
        }

        // SequenceEqual compares the lists in order using the element type's Equals, so a
        // reordered list also counts as changed.
        var changedList = !_processes.SequenceEqual(processes);
        _processes = processes;
        // With neither the list nor any output stamp changed, the existing tree is kept, which
        // preserves scroll position and text selection; the ticker still advances the labels.
        if (!changedList && !changed) return;
        Rebuild();
        UpdateTicker();
        // Listeners are notified only after the rebuild and ticker update, so they see the panel
        // already in its new state.
        ProcessesChanged?.Invoke();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only a change of width class, or a wide-mode change of more than 24 px, rebuilds. Narrow
        // layouts do not depend on width.
        var w = e.NewSize.Width;
        bool wide = w >= WideWidth;
        // _lastWidth moves only when a rebuild happens, so small drifts add up. From 700 px, 720
        // does nothing but 730 rebuilds and the list column is recomputed.
        bool resized = wide && Math.Abs(w - _lastWidth) > 24;
        if (wide != _wide || resized)
        {
            _wide = wide;
            _lastWidth = w;
            Rebuild();
        }
    }

    // ─────────────────────────────────────────────────────── ticker ───────

    private void UpdateTicker()
    {
                // The ticker runs only while the panel is loaded and has processes to time; any
                // other state stops it.
                if (!IsLoaded || _processes.Count == 0 || AppShutdown.Stopping) { StopTicker(); return; }
        // At most one timer exists; later calls while it runs change nothing.
        if (_tickTimer is not null) return;
        if (_ui is null) return;
        _tickTimer = _ui.CreateTimer();
        _tickTimer.Interval = TimeSpan.FromSeconds(1);
        _tickTimer.Tick += (_, _) => TickTimers();
        _tickTimer.Start();
    }

    private void StopTicker()
    {
        if (_tickTimer is null) return;
        _tickTimer.Stop();
        _tickTimer = null;
    }

    /// <summary>One beat: repaint every ticking elapsed label and, for the selected
    /// process, the detail header — without rebuilding any rows. Labels here go
    /// through the same pure readers the rows hang off.</summary>
    private void TickTimers()
    {
            // The ticker stops itself once the list empties, so an idle panel does no per-second
            // work.
            if (AppShutdown.Stopping || _processes.Count == 0) { StopTicker(); return; }
        var now = DateTimeOffset.UtcNow;
        foreach (var job in _processes)
        {
            _timing.TryGetValue(job.Id, out var timing);
            // An empty string stands in when no elapsed time can be computed, which matches what
            // BuildRow renders.
            var elapsed = job.ElapsedSeconds(timing?.ObservedAt, now) is { } s ? BackgroundProcess.FormatDuration(s) : "";
            if (_rowTickTargets.TryGetValue(job.Id, out var row))
            {
                // Text is written only when it differs, so a tick that changes nothing assigns no
                // labels.
                if (row.Elapsed.Text != elapsed) row.Elapsed.Text = elapsed;
                // The row detail is recomputed every tick because its freshness text depends on
                // now.
                var rowDetail = ComposeDetail(job, timing, now) ?? "";
                if (row.Detail.Text != rowDetail) row.Detail.Text = rowDetail;
            }
            // Only the selected process feeds the detail labels; they are null whenever no detail
            // view is on screen.
            if (job.Id == _selectedId)
            {
                if (_detailTimer is not null && _detailTimer.Text != elapsed) _detailTimer.Text = elapsed;
                if (_detailMeta is not null)
                {
                    var meta = ComposeMetaLine(job, timing, now) ?? "";
                    // Visibility follows the text, so a meta line that becomes non-empty between
                    // rebuilds appears without a rebuild.
                    _detailMeta.Visibility = meta.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    if (_detailMeta.Text != meta) _detailMeta.Text = meta;
                }
            }
        }
    }

    // ─────────────────────────────────────────────────────── build ────────

    /// <summary>(Re)build the card's content from the current rows: narrow →
    /// the single calm column, or that column with the chosen row's detail
    /// REPLACING it (back link at top); wide → list | detail panes.</summary>
    public void Rebuild()
    {
        // The old card content is about to be unparented wholesale; release
        // any live ProgressRing in rows/detail so it stops registering as a
        // live layout surface.
        UiTree.DeactivateProgressRings(_host);
        // Everything built before is discarded, including column and row definitions left by a
        // wide layout.
        _host.Children.Clear();
        _host.ColumnDefinitions.Clear();
        _host.RowDefinitions.Clear();
        // Tick targets and detail labels are reset along with the tree, so the ticker never writes
        // into detached elements.
        _rowTickTargets.Clear();
        _detailTimer = null;
        _detailMeta = null;

        if (_processes.Count == 0) return; // nothing running → invisible

        // Before the first layout ActualWidth is 0, so the width seen at the last size-driven
        // rebuild is used; that starts at 0, which means narrow.
        var width = ActualWidth > 0 ? ActualWidth : _lastWidth;
        bool wide = width >= WideWidth;
        // Kept in sync here so OnSizeChanged compares against the layout actually built.
        _wide = wide;
        // The wide layout always opens on a selection, defaulting to the first process. Narrow
        // keeps null and shows the list.
        if (wide && _selectedId is null) _selectedId = _processes[0].Id;

        var selected = _selectedId is null ? null : _processes.FirstOrDefault(p => p.Id == _selectedId);
            // A selection whose id is not in the current list is dropped; in narrow mode that
            // returns to the list.
            if (selected is null) _selectedId = null;

        var now = DateTimeOffset.UtcNow;
        if (wide)
        {
            // Master/detail (≈38%, clamped; divider between; both panes
            // scroll so neither overflows the window).
            double listW = Math.Clamp(Math.Round(width * 0.38), 230, 300);
            _host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(listW) });
            // The Auto middle column holds the 1 px divider and its 8 px side margins.
            _host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var listScroll = new ScrollViewer
            {
                Content = BuildList(wide: true, now),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 360,
            };
            _host.Children.Add(listScroll);

            var divider = new Border
            {
                Width = 1,
                Margin = new Thickness(8, 2, 8, 2),
                Background = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            };
            Grid.SetColumn(divider, 1);
            _host.Children.Add(divider);

            // The right pane shows a placeholder when nothing is selected, and the selected
            // process's full detail otherwise.
            FrameworkElement detail = selected is null
                ? new TextBlock
                {
                    Text = "Choose a background task to see its output.",
                    FontSize = 12,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12),
                }
                : BuildDetailView(selected, now);
            var detailScroll = new ScrollViewer
            {
                Content = detail,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 360,
            };
            Grid.SetColumn(detailScroll, 2);
            _host.Children.Add(detailScroll);
            return;
        }

        // Narrow with a selection: the detail replaces the list entirely instead of sitting beside
        // it.
        if (selected is not null)
        {
            // Narrow: drill-in REPLACES the list — back control, then the
            // complete detail.
            var stack = new StackPanel { Spacing = 6 };
            // The back label counts processes. With 3 running it reads "‹ All 3 Background Tasks";
            // with one it drops the number.
            var back = new HyperlinkButton
            {
                Content = _processes.Count == 1 ? "‹ All Background Tasks" : $"‹ All {_processes.Count} Background Tasks",
                Padding = new Thickness(4, 2, 4, 2),
                FontSize = 12,
            };
            AutomationProperties.SetAutomationId(back, "chat.background.back");
            // Clearing the selection and rebuilding brings back the plain list.
            back.Click += (_, _) => { _selectedId = null; Rebuild(); };
            stack.Children.Add(back);
            stack.Children.Add(BuildDetailView(selected, now));
            _host.Children.Add(new ScrollViewer
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 360,
            });
            return;
        }

        // Narrow with no selection: the plain list, capped 40 px shorter than the other layouts.
        _host.Children.Add(new ScrollViewer
        {
            Content = BuildList(wide: false, now),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 320,
        });
    }

    /// <summary>One row per process the runtime reports, selectable (wide)
    /// or drill-in (narrow).</summary>
    private FrameworkElement BuildList(bool wide, DateTimeOffset now)
    {
        var stack = new StackPanel { Spacing = 4 };
        // One running process renders one row.
        foreach (var job in _processes)
        {
            // Selection fill is drawn only in wide mode and the chevron only in narrow mode, since
            // only narrow rows navigate away.
            stack.Children.Add(BuildRow(job, picked: wide && job.Id == _selectedId, drillIn: !wide, now));
        }
        return stack;
    }

    /// <summary>One row's content stack (pane rows differ from the list only
    /// in chevron + selection fill). The headline reads from line one and the
    /// freshness line shows whenever there is something to say.</summary>
    private FrameworkElement BuildRow(BackgroundProcess job, bool picked, bool drillIn, DateTimeOffset now)
    {
        // A process with a stop in flight loses its ring and output preview and shows "Stopping…"
        // instead.
        var stopping = _stopping.Contains(job.Id);
        _timing.TryGetValue(job.Id, out var timing);
        // Elapsed is computed the same way the ticker computes it, so the first tick after a build
        // does not change the text.
        var elapsed = job.ElapsedSeconds(timing?.ObservedAt, now) is { } secs ? BackgroundProcess.FormatDuration(secs) : "";
        var detailLine = ComposeDetail(job, timing, now);

        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 6, 6),
            Background = picked
                ? ThemeBrushes.Get("HQPressedBrush")
                : ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
        };
        AutomationProperties.SetAutomationId(row, "chat.background.row." + job.Id);

        // Star column for the tappable body, Auto column for the ⋯ button.
        var content = new Grid { ColumnSpacing = 4 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stack = new StackPanel { Spacing = 4 };
        // Title columns are ring, headline, elapsed and chevron. A missing ring or chevron leaves
        // its Auto column at zero width.
        var titleRow = new Grid { ColumnSpacing = 6 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (!stopping)
        {
            var ring = new ProgressRing
            {
                IsActive = true,
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            titleRow.Children.Add(ring);
        }
        var title = new TextBlock
        {
            Text = job.Headline,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        AutomationProperties.SetAutomationId(title, "chat.background.title");
        Grid.SetColumn(title, 1);
        titleRow.Children.Add(title);
        var tickElapsed = new TextBlock
        {
            Text = elapsed,
            FontSize = 11.5,
            FontFamily = Res<FontFamily>("CodeFont"),
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        };
        Grid.SetColumn(tickElapsed, 2);
        titleRow.Children.Add(tickElapsed);
        if (drillIn)
        {
            var chevron = new FontIcon
            {
                Glyph = "\uE76C", // Forward chevron glyph
                FontSize = 10,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(chevron, 3);
            titleRow.Children.Add(chevron);
        }
        stack.Children.Add(titleRow);

        var tickDetail = new TextBlock
        {
            Text = detailLine ?? "",
            FontSize = 11.5,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            Margin = new Thickness(20, 0, 0, 0),
            Visibility = string.IsNullOrEmpty(detailLine) ? Visibility.Collapsed : Visibility.Visible,
        };
        AutomationProperties.SetAutomationId(tickDetail, "chat.background.detail");
        stack.Children.Add(tickDetail);
        // Registers this row's live labels for the ticker; each rebuild re-creates them.
        _rowTickTargets[job.Id] = (tickElapsed, tickDetail);

        // The output preview appears only when there is a freshest line and no stop in flight;
        // otherwise a single status line takes its place.
        if (!stopping && job.LastLine.Length > 0)
        {
            // Earlier preview lines above the freshest line, so the freshest
            // line keeps the glanceable slot.
            var outputStack = new StackPanel { Spacing = 2 };
            if (job.EarlierPreviewLines.Count > 0)
            {
                outputStack.Children.Add(new TextBlock
                {
                    Text = string.Join("\n", job.EarlierPreviewLines),
                    FontFamily = Res<FontFamily>("CodeFont"),
                    FontSize = 11,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 2,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            var output = new TextBlock
            {
                Text = job.LastLine,
                FontFamily = Res<FontFamily>("CodeFont"),
                FontSize = 11.5,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
            };
            AutomationProperties.SetAutomationId(output, "chat.background.output");
            outputStack.Children.Add(output);
            var block = new Border
            {
                Child = outputStack,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(20, 2, 2, 0),
                Background = ThemeBrushes.Get("HQPromptCardBrush"),
                BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"),
                BorderThickness = new Thickness(1),
            };
            stack.Children.Add(block);
        }
        else
        {
            var output = new TextBlock
            {
                Text = stopping ? "Stopping…" : job.StatusLine,
                FontSize = 11.5,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(20, 0, 4, 0),
            };
            AutomationProperties.SetAutomationId(output, "chat.background.output");
            stack.Children.Add(output);
        }

        // The whole row body is a transparent Button, so it is one click and keyboard target. The
        // ⋯ button sits beside it, not inside it, so the menu never triggers a row click.
        var body = new Button();
        body.Content = stack;
        body.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        body.BorderThickness = new Thickness(0);
        body.Padding = new Thickness(0);
        body.HorizontalAlignment = HorizontalAlignment.Stretch;
        body.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // A plain row tap selects the row (wide) or drills into it (narrow);
        // the ⋯ menu holds the per-process actions.
        var jobId = job.Id;
        // The same handler serves both modes: Rebuild decides from the width whether the selection
        // highlights a row or replaces the list.
        body.Click += (_, _) => { _selectedId = jobId; Rebuild(); };
        // The accessible name is the headline plus ", running", followed by " for " and the
        // elapsed text when one is known.
        AutomationProperties.SetName(body, job.Headline + ", running" + (elapsed.Length == 0 ? "" : " for " + elapsed));
        content.Children.Add(body);

        // Disabled while stopping, so a second stop cannot be sent from this row.
        var more = BuildMoreButton(job, stopping);
        more.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(more, 1);
        content.Children.Add(more);

        row.Child = content;
        return row;
    }

    /// <summary>The per-row ⋯ menu: View Details · Copy Output · Copy Command ·
    /// Stop Task. Copy Output only when there IS output; the whole button is
    /// disabled while a stop is already in flight.</summary>
    private Button BuildMoreButton(BackgroundProcess job, bool stopping)
    {
        var flyout = new MenuFlyout();

        var detail = new MenuFlyoutItem
        {
            Text = "View Details",
            Icon = new FontIcon { Glyph = "\uE946" }, // Info glyph
        };
        var jobId = job.Id;
        detail.Click += (_, _) => { _selectedId = jobId; Rebuild(); };
        flyout.Items.Add(detail);

        // The output is captured as it stood at the last rebuild. Copy Output copies that text
        // even if newer output has arrived since.
        if (job.CleanOutput.Length > 0)
        {
            var output = job.CleanOutput;
            var copyOutput = new MenuFlyoutItem
            {
                Text = "Copy Output",
                Icon = new FontIcon { Glyph = "\uE8C8" }, // Copy glyph
            };
            copyOutput.Click += (_, _) => SafeClipboard.TrySetText(output);
            flyout.Items.Add(copyOutput);
        }

        // Copy Command is always offered, even when the command is empty.
        var fullCommand = job.EffectiveCommand;
        var copyCommand = new MenuFlyoutItem
        {
            Text = "Copy Command",
            Icon = new FontIcon { Glyph = "\uE756" }, // Command-prompt glyph
        };
        copyCommand.Click += (_, _) => SafeClipboard.TrySetText(fullCommand);
        flyout.Items.Add(copyCommand);

        var stop = new MenuFlyoutItem
        {
            Text = "Stop Task",
            Icon = new FontIcon { Glyph = "\uE71A" }, // Stop glyph
            Foreground = ThemeBrushes.Get("HQRedBrush"),
        };
        // The returned task is discarded; StopProcessAsync reports failures through its own
        // dialog.
        stop.Click += (_, _) => _ = StopProcessAsync(jobId);
        flyout.Items.Add(stop);

        var button = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 12 }, // more-horizontal
            Flyout = flyout,
            IsEnabled = !stopping,
            Padding = new Thickness(6, 2, 6, 2),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetName(button, "Task Actions");
        AutomationProperties.SetAutomationId(button, "chat.background.more");
        return button;
    }

    /// <summary>The detail view: the COMPLETE headline, a status row (running
    /// or stopping, live elapsed time, Stop), one refreshed meta line (detail,
    /// start time, freshness, PID), the stripped output with Copy, the watch
    /// terms, the bot's note, the folder, and the FULL stripped command with
    /// Copy. The elapsed and meta labels are live TextBlocks the ticker
    /// refreshes without rebuilding the view.</summary>
    private FrameworkElement BuildDetailView(BackgroundProcess job, DateTimeOffset now)
    {
        // The detail view reads the same stopping flag and timing as the row, so both show the
        // same state.
        var stopping = _stopping.Contains(job.Id);
        _timing.TryGetValue(job.Id, out var timing);
        var elapsed = job.ElapsedSeconds(timing?.ObservedAt, now) is { } secs ? BackgroundProcess.FormatDuration(secs) : "";

        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(4, 2, 4, 6) };
        AutomationProperties.SetAutomationId(stack, "chat.background.detail-view");
        var jobId = job.Id;
        var title = new TextBlock
        {
            Text = job.FullHeadline,
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        AutomationProperties.SetAutomationId(title, "chat.background.detail.title");
        stack.Children.Add(title);
        // Status + elapsed + stop (while the request is in flight it shows
        // "Stopping…", disabled).
        var statusRow = new Grid { ColumnSpacing = 8 };
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var status = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        status.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = "● ",
            Foreground = ThemeBrushes.Get(stopping ? "HQOrangeBrush" : "HQGreenBrush"),
        });
        status.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = stopping ? "Stopping…" : "Running",
            FontWeight = FontWeights.SemiBold,
        });
        statusRow.Children.Add(status);
        // Stored in the field so the ticker can refresh the elapsed time without rebuilding the
        // view.
        _detailTimer = new TextBlock
        {
            Text = elapsed,
            FontSize = 12,
            FontFamily = Res<FontFamily>("CodeFont"),
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(_detailTimer, 1);
        statusRow.Children.Add(_detailTimer);
        var stopBtn = new Button
        {
            Content = stopping ? "Stopping…" : "Stop",
            IsEnabled = !stopping,
            FontSize = 12,
            Padding = new Thickness(10, 3, 10, 3),
            CornerRadius = new CornerRadius(6),
            Foreground = ThemeBrushes.Get("HQRedBrush"),
        };
        AutomationProperties.SetName(stopBtn, "Stop Task");
        AutomationProperties.SetAutomationId(stopBtn, "chat.background.detail.stop");
        // Same stop path as the ⋯ menu; the button is disabled while the stop is in flight.
        stopBtn.Click += (_, _) => _ = StopProcessAsync(jobId);
        Grid.SetColumn(stopBtn, 2);
        statusRow.Children.Add(stopBtn);
        stack.Children.Add(statusRow);

        // The always-refreshed meta line: detail, started, freshness, PID.
        var meta = ComposeMetaLine(job, timing, now) ?? "";
        // Stored in the field so the ticker can refresh freshness and collapse or show the line as
        // its text changes.
        _detailMeta = new TextBlock
        {
            Text = meta,
            FontSize = 11.5,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = meta.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_detailMeta, "chat.background.detail.meta");
        stack.Children.Add(_detailMeta);
        var cleaned = job.CleanOutput;
        // Output: its own labeled section WITH a Copy link (otherwise no way
        // to lift a long output tail off the screen), and one expand/fold
        // control — Show All N Lines.
        var outputStack = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
        // Passing null instead of an action drops the Copy link when there is no output to copy.
        outputStack.Children.Add(BuildSectionHeader("Output",
            cleaned.Length > 0 ? (Action)(() => SafeClipboard.TrySetText(cleaned)) : null,
            copyAutomationId: "chat.background.copy-output", copyLabel: "Copy Output"));
        if (cleaned.Length == 0)
        {
            // With no output, the status line, or "Stopping…", fills the output card so the
            // section is never blank.
            var empty = new TextBlock
            {
                Text = stopping ? "Stopping…" : job.StatusLine,
                FontFamily = Res<FontFamily>("CodeFont"),
                FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
            };
            AutomationProperties.SetAutomationId(empty, "chat.background.detail.output");
            outputStack.Children.Add(CodeCard(empty));
        }
        else
        {
            // Splitting on '\n' counts a trailing newline as one more, empty, line.
            var lines = cleaned.Split('\n');
            bool output = lines.Length > FoldedOutputLines;
            bool shown = _expandedOutput.Contains(jobId);
            var visible = output && !shown
                ? string.Join("\n", lines[(lines.Length - FoldedOutputLines)..])
                : cleaned;
            var outputBlock = new TextBlock
            {
                Text = visible,
                FontFamily = Res<FontFamily>("CodeFont"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            AutomationProperties.SetAutomationId(outputBlock, "chat.background.detail.output");
            outputStack.Children.Add(CodeCard(outputBlock));
            if (output)
            {
                var toggle = new HyperlinkButton
                {
                    Content = shown ? "Show Less" : $"Show All {lines.Length} Lines",
                    FontSize = 12,
                    Padding = new Thickness(0, 2, 0, 2),
                };
                AutomationProperties.SetAutomationId(toggle, "chat.background.output-toggle");
                // HashSet.Add returns false when the id is already present, which flips it to
                // removal; one handler both expands and folds.
                toggle.Click += (_, _) => { if (!_expandedOutput.Add(jobId)) _expandedOutput.Remove(jobId); Rebuild(); };
                outputStack.Children.Add(toggle);
            }
        }
        stack.Children.Add(outputStack);
        // The Watching section appears only when there are watch terms or a hit.
        var watch = ComposeWatchLine(job);
        if (!string.IsNullOrEmpty(watch))
        {
            var watchStack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
            watchStack.Children.Add(SectionTitle("Watching"));
            watchStack.Children.Add(new TextBlock
            {
                Text = watch,
                FontSize = 12,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
            stack.Children.Add(watchStack);
        }
        if (!string.IsNullOrEmpty(job.BotNote))
        {
            var note = new TextBlock
            {
                Text = job.BotNote,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            stack.Children.Add(CodeCard(note));
        }
        if (!string.IsNullOrEmpty(job.Cwd))
        {
            var folderStack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
            folderStack.Children.Add(SectionTitle("Folder"));
            folderStack.Children.Add(new TextBlock
            {
                Text = job.Cwd,
                FontFamily = Res<FontFamily>("CodeFont"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
            stack.Children.Add(folderStack);
        }
        // Trimming first means a whitespace-only command leaves out the whole Command section.
        var fullCmd = job.EffectiveCommand.Trim();
        if (fullCmd.Length > 0)
        {
            // Command: its own labeled section WITH Copy, folded to the first
            // FoldedCommandLines lines behind a Show Full Command (N Lines)
            // control.
            var cmdStack = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
            // Copy always takes the full trimmed command, even while the view is folded.
            cmdStack.Children.Add(BuildSectionHeader("Command", () => SafeClipboard.TrySetText(fullCmd),
                copyAutomationId: "chat.background.copy-command", copyLabel: "Copy Command"));
            var lines = fullCmd.Split('\n');
            bool tooLong = lines.Length > FoldedCommandLines;
            bool shown = _expandedCommand.Contains(jobId);
            var visible = tooLong && !shown
                ? string.Join("\n", lines[..FoldedCommandLines])
                : fullCmd;
            var command = new TextBlock
            {
                Text = visible,
                FontFamily = Res<FontFamily>("CodeFont"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            AutomationProperties.SetAutomationId(command, "chat.background.detail.command");
            cmdStack.Children.Add(CodeCard(command));
            if (tooLong)
            {
                var toggle = new HyperlinkButton
                {
                    Content = shown ? "Show Less" : $"Show Full Command ({lines.Length} Lines)",
                    FontSize = 12,
                    Padding = new Thickness(0, 2, 0, 2),
                };
                AutomationProperties.SetAutomationId(toggle, "chat.background.command-toggle");
                toggle.Click += (_, _) => { if (!_expandedCommand.Add(jobId)) _expandedCommand.Remove(jobId); Rebuild(); };
                cmdStack.Children.Add(toggle);
            }
            stack.Children.Add(cmdStack);
        }
        return stack;
    }

    // ─────────────────────────────────────────────────────── actions ──────

    /// <summary>Kill the process on the gateway, mark it stopping, then re-read so the row
    /// drops off once it actually exits. A failure leaves it running and a dialog says so.</summary>
    private async Task StopProcessAsync(string processId)
    {
        // With no runtime bound the stop is silently skipped, and no stopping mark is set.
        var runtimeId = _session.RuntimeId;
        if (string.IsNullOrEmpty(runtimeId)) return;
        // The mark and the immediate rebuild disable both Stop controls before the network call
        // starts.
        _stopping.Add(processId);
        Rebuild(); // the row reads "Stopping…" until the read settles it
        ProcessesChanged?.Invoke();
        try
        {
            // This kill call is given no cancellation token, so detaching does not abort a stop
            // that is in flight.
            var killed = await BackgroundProcessesApi.KillProcessAsync(
                _session.Client, runtimeId, processId, _session.Profile);
            // A false result clears the mark. A success leaves it in place, and the row stays
            // "Stopping…" until a fetch no longer lists the id.
            if (!killed)
            {
                _stopping.Remove(processId); // nothing changed it — back to honest "running"
                await ShowStopFailureAsync("Your gateway couldn’t stop this task.");
            }
        }
        catch (GatewayException ex)
        {
            _stopping.Remove(processId);
            AppLog.Note("activity", "process.kill failed: " + ex.Code);
            await ShowStopFailureAsync(ex.PlainReason);
        }
        catch (Exception ex)
        {
            _stopping.Remove(processId);
            AppLog.Note("activity", "process.kill failed: " + ex.GetType().Name);
            await ShowStopFailureAsync("Your gateway couldn’t stop this task.");
        }
        // Re-read so the stopped process leaves the list.
        try
        {
            // The runtime id is read again because the binding can change while the kill is
            // awaited.
            var rid = _session.RuntimeId;
            if (rid is not null)
            {
                // No ConfigureAwait(false) is used here, so when started from a click this resumes
                // on the UI thread and can call ApplyFetched directly.
                var fetched = await BackgroundProcessesApi.ListProcessesAsync(
                    _session.Client, rid, _session.Profile);
                // A null list is skipped here rather than marking the runtime unsupported as the
                // poll loop does.
                if (fetched is not null)
                    ApplyFetched(fetched.Where(p => p.IsRunning).ToList(), rid);
            }
        }
        catch (Exception) { /* best-effort; the next scheduled poll catches up */ }
        // ApplyFetched skips its rebuild when the list is unchanged, and clearing a stopping mark
        // is not a change it detects. This rebuild is what reverts a failed stop's row to
        // "running".
        Rebuild(); // the row reverts if the stop did not land
        ProcessesChanged?.Invoke();
    }

    private async Task ShowStopFailureAsync(string reason)
    {
        // Without a XamlRoot the panel is not in a window, so the failure is shown to no one; the
        // log note above is still written.
        if (XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            Title = "Couldn’t Stop the Task",
            Content = new TextBlock { Text = reason, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        };
        await SafeDialog.ShowAsync(XamlRoot, dialog);
    }

    // ─────────────────────────────────────────────────────── pure rows ────

    /// <summary>The bottom-detail line shown on every row: the runtime's detail
    /// line when it sent one, plus the plain-English time since the output last
    /// changed. The PID lives ONLY in the meta line of the detail view.
    /// Null when there is nothing to say yet.</summary>
    private static string? ComposeDetail(BackgroundProcess job, BackgroundTaskTiming? timing, DateTimeOffset now)
    {
        // The runtime's detail line comes first, then freshness. The panel's observed stamp is
        // preferred over the server's LastOutputAt, which is used only when no stamp was derived;
        // a detail "building" with a stamp gives "building · " followed by the freshness text.
        var parts = new List<string>(2);
        if (!string.IsNullOrEmpty(job.DetailLine)) parts.Add(job.DetailLine!);
        if (timing?.OutputChangedAt is { } changed) parts.Add(BackgroundProcess.FormatFreshness(changed, now));
        else if (job.LastOutputAt is { } last) parts.Add(BackgroundProcess.FormatFreshness(last, now));
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>The detail view's refreshable meta line: detail line, started,
    /// freshness, PID. Null when none is readable — the meta field collapses.</summary>
    private static string? ComposeMetaLine(BackgroundProcess job, BackgroundTaskTiming? timing, DateTimeOffset now)
    {
        // Same order as the row detail line, with the start time inserted and the PID added last,
        // all joined with " · ".
        var parts = new List<string>(4);
        if (!string.IsNullOrEmpty(job.DetailLine)) parts.Add(job.DetailLine!);
        if (job.StartDate(timing?.ObservedAt) is { } started)
        {
            var startedLocal = started.ToLocalTime();
            // A start on today's local date shows only the short time; an earlier start shows the
            // short date and time. Both formats follow the current culture.
            var startedStamp = startedLocal.Date == DateTimeOffset.Now.Date
                ? startedLocal.ToString("t")   // short time
                : startedLocal.ToString("g");  // short date + time
            parts.Add("Started " + startedStamp);
        }
        if (timing?.OutputChangedAt is { } changed) parts.Add(BackgroundProcess.FormatFreshness(changed, now));
        else if (job.LastOutputAt is { } last) parts.Add(BackgroundProcess.FormatFreshness(last, now));
        // The PID appears only here; row lines never show it.
        if (job.Pid is { } p) parts.Add($"PID {p}");
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>The Watching section's body: the watch terms whenever the
    /// process has them, and the matched line text when a watch term hit.
    /// Null when there is neither.</summary>
    private static string? ComposeWatchLine(BackgroundProcess job)
    {
        var lines = new List<string>(2);
        // Terms are joined on one line, and a hit goes on a second line prefixed "Matched: ".
        if (job.WatchPatterns.Count > 0) lines.Add(string.Join(" · ", job.WatchPatterns));
        if (!string.IsNullOrEmpty(job.WatchHit)) lines.Add("Matched: " + job.WatchHit);
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>
    /// Title on the left with an optional Copy link on the right; a null onCopy leaves out the
    /// link.
    /// </summary>
    private static Grid BuildSectionHeader(string title, Action? onCopy, string copyAutomationId, string copyLabel)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(SectionTitle(title));
        if (onCopy is not null)
        {
            // The visible link just says "Copy"; copyLabel gives screen readers which content it
            // copies.
            var copy = new HyperlinkButton { Content = "Copy", FontSize = 12, Padding = new Thickness(4, 0, 4, 0) };
            AutomationProperties.SetName(copy, copyLabel);
            AutomationProperties.SetAutomationId(copy, copyAutomationId);
            copy.Click += (_, _) => onCopy();
            Grid.SetColumn(copy, 1);
            grid.Children.Add(copy);
        }
        return grid;
    }

    /// <summary>
    /// Shared style for the section labels (Output, Watching, Folder, Command).
    /// </summary>
    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Rounded, subtly filled frame used for output, the status fallback, the bot note and the
    /// command.
    /// </summary>
    private static Border CodeCard(UIElement child) => new()
    {
        Child = child,
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10, 8, 10, 8),
        Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
    };

    /// <summary>
    /// Resource lookup shared by every font reference in this file.
    /// </summary>
    private static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}
